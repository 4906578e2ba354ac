/*
 * Development panel that wraps the live settlement systems once enabled by the command-line switch
 * or by SetSessionMode. Bootstrap creates one persistent host. Its Start coroutine loads the
 * SettlementSandbox scene and polls until the commander is ready, then InitializeVillage fills the
 * warehouse and keeps it topped up, widens the build zone, skips the tutorial, starts the seasons
 * and saves. Ready gates every action and is cleared whenever the scene changes or the warehouse
 * disappears, so returning to the scene runs initialization again. The panel adds two-resident
 * cottage families near the storehouse, previews weather and saves; Update autosaves every 15
 * unscaled seconds, and quit or pause also save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Development-only visual verification panel.  It deliberately wraps the
    /// production systems instead of supplying demo-only logic: family counts
    /// come from the village household registry, every candidate house is passed
    /// through the normal footprint/path/site-parcel validator, and the shared
    /// autosave persists sites, households, residents, relationships, economy
    /// and scene.  Normal gameplay never instantiates this class without its
    /// explicit switch.
    /// </summary>
    public sealed class VisualSandbox2D : MonoBehaviour
    {
        /// <summary>
        /// Null means no session choice was made, so Enabled falls back to the command line; it is
        /// reset on subsystem registration so a value from an earlier play session does not carry
        /// over when statics survive.
        /// </summary>
        static bool? sessionMode;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSessionMode() { sessionMode = null; }

        /// <summary>
        /// Matched exactly, with ordinal comparison, against each command-line argument.
        /// </summary>
        public const string Switch = "-visualSandbox";
        /// <summary>
        /// Every sandbox item is refilled up to this count; for example, a count of 9200 gets 800
        /// added.
        /// </summary>
        public const int ResourceReserve = 10000;

        ItemInventory2D stockpile;
        GameObject canvasRoot;
        GameObject panel;
        TMP_Text populationText;
        TMP_Text statusText;
        Button[] levelButtons;
        /// <summary>
        /// Set while Replenish adds stock, so a Changed notification raised during that add cannot
        /// start a nested refill.
        /// </summary>
        bool replenishing;
        /// <summary>
        /// Unscaled time of the next autosave; every Save pushes it 15 seconds ahead.
        /// </summary>
        float saveAt;
        /// <summary>
        /// Localization key of the last save result, shown under the message until Announce clears
        /// it.
        /// </summary>
        string saveStatus;
        /// <summary>
        /// Living level (1 to 4) applied to families added by the panel's add buttons.
        /// </summary>
        int selectedLevel = 1;
        /// <summary>
        /// Kept as a delegate so Update re-evaluates the localized text every frame instead of
        /// freezing one string.
        /// </summary>
        Func<string> message = () => "";

        public static bool Enabled
        {
            // A session property cannot be toggled in Editor Play Mode; retain
            // the process switch as a fallback for standalone verification runs.
            get
            {
                // A session value, including false, overrides the command-line switch.
                return sessionMode ?? Array.Exists(Environment.GetCommandLineArgs(),
                    static x => string.Equals(x, Switch, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Mirrors the choice into PrototypeAccess; enabling creates a host only if none exists,
        /// and disabling turns off every instance before its deferred Destroy, which also runs
        /// OnDestroy to release the warehouse.
        /// </summary>
        public static void SetSessionMode(bool enabled)
        {
            sessionMode = enabled;
            PrototypeAccess.Enabled = enabled;
            if (enabled)
            {
                if (FindAnyObjectByType<VisualSandbox2D>() == null)
                    Bootstrap();
            }
            else
            {
                foreach (var instance in FindObjectsByType<VisualSandbox2D>())
                {
                    instance.enabled = false;
                    Destroy(instance.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs automatically after the first scene load and again from SetSessionMode; the early
        /// return keeps at most one host.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (!Enabled || FindAnyObjectByType<VisualSandbox2D>() != null)
                return;

            // Keep the sandbox responsive when opened behind the editor.  UI
            // text is also refreshed on unscaled time, independent of physics.
            Application.runInBackground = true;
            var host = new GameObject("Persistent visual sandbox");
            // The host must survive the scene load that Start performs.
            DontDestroyOnLoad(host);
            host.AddComponent<VisualSandbox2D>();
        }

        /// <summary>
        /// True from the end of InitializeVillage until Start sees a different scene or a lost
        /// warehouse.
        /// </summary>
        public bool Ready { get; private set; }
        public ItemInventory2D Warehouse => stockpile;

        /// <summary>
        /// Clearing saveStatus stops an older save result from appearing under a new message.
        /// </summary>
        void Announce(Func<string> text)
        {
            message = text;
            saveStatus = null;
        }

        /// <summary>
        /// After one frame, loads the sandbox scene if needed, then polls every 0.2 real seconds so
        /// it can reinitialize whenever the scene is entered again.
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            if (SceneManager.GetActiveScene().name != "SettlementSandbox")
                yield return SceneManager.LoadSceneAsync("SettlementSandbox");
            while (true)
            {
                string scene = SceneManager.GetActiveScene().name;
                bool settlement = scene == "SettlementSandbox";
                // A destroyed warehouse compares equal to null in Unity, so a scene reload forces
                // initialization to run again.
                if (!settlement || stockpile == null) Ready = false;
                // Initialization waits until a CommanderController2D exists and reports Ready.
                if (settlement && !Ready &&
                    FindAnyObjectByType<TopDownActionRPG.Commander.CommanderController2D>()?.Ready == true)
                {
                    InitializeVillage();
                    // With -villageLifeDemo, the demo is prepared 2 real seconds after
                    // initialization.
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-villageLifeDemo") >= 0)
                    {
                        yield return new WaitForSecondsRealtime(2f);
                        VillageLifeDemo2D.Prepare(this);
                    }
                    // With -visualSandboxPrepare, the process exits with code 0 right after
                    // initialization and any demo preparation.
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-visualSandboxPrepare") >= 0)
                    {
                        // Deterministic startup/prepare baseline for verifier runs.
                        Application.Quit(0);
                        yield break;
                    }
                }

                // The tools canvas is visible only while Ready.
                if (canvasRoot != null) canvasRoot.SetActive(Ready);
                yield return new WaitForSecondsRealtime(.2f);
            }
        }

        /// <summary>
        /// Fails with an exception when the warehouse or content asset is missing; Ready must be
        /// set before Save because Save refuses to run otherwise, and the panel is built once and
        /// then reused.
        /// </summary>
        void InitializeVillage()
        {
            // The warehouse target is the already-present generated storehouse
            // inventory, keeping economy, family housing and campfire sharing in
            // one visible source of truth.
            stockpile = FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            var content = ArtResources.Load<VisualSandboxContent>("VisualSandboxContent");
            if (stockpile == null || content?.items == null)
                throw new InvalidOperationException("Visual sandbox content/warehouse missing");
            PrototypeAccess.Enabled = true;
            CampaignSession.RegisterItems(content.items);

            // The visual sandbox deliberately creates a roomier settlement than
            // the normal campaign opening.  Widen the restored containment
            // border to the full generated building grid rather than replacing
            // the player's own outer leisure/defense zones with hardcoded ones.
            var grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            var zones = FindAnyObjectByType<SettlementZoneMap2D>();
            // Only VillageBuild zones are replaced, keeping their name and type but taking the
            // grid's world bounds; other zones pass through unchanged.
            if (grid != null && zones != null)
                zones.Configure(zones.Zones.Select(z => z.Type == SettlementZoneType.VillageBuild
                    ? new SettlementZoneDefinition(z.DisplayName, z.Type, grid.WorldBounds) : z).ToArray());
            // Storage limits are lifted before the refill so 10000 of each item fits; OnDestroy
            // restores them.
            stockpile.IgnoreStorageLimits = true;
            // Removing the handler first prevents a double subscription when initialization runs
            // again for the same warehouse.
            stockpile.Changed -= Replenish;
            stockpile.Changed += Replenish;
            foreach (var item in content.items)
                Replenish(item, stockpile.GetCount(item));

            // Thousands of debug materials may exceed a normal model's weighted
            // safety limit.  Rebuild only the derived burden baseline after the
            // explicit content load; no material cost is reduced or refunded.
            stockpile.Accounting?.Reconcile();
            // The sandbox intentionally bypasses the tutorial, so its first
            // player frame should already be interactive. Trigger only the
            // tutorial's existing terminal beat and clear its prompt.
            var story = FindAnyObjectByType<TopDownActionRPG.Story.StoryDialogueController2D>();
            story?.CompleteImmediatelyForTesting();
            if (story != null) story.HideTutorialHint();
            // Skip the opening tutorial and its one-shot default camera version.
            CampaignSession.CompleteCommanderCameraTutorial();
            // Complete the same bootstrap the campaign uses.
            SettlementSeasons.StartAfterSettlement(CampaignSession.State);
            // Set before BuildPanel and Save, since Save returns false while Ready is false.
            Ready = true;
            if (canvasRoot == null) BuildPanel();
            canvasRoot.SetActive(true);
            Save();
        }

        /// <summary>
        /// Adds the shortfall below ResourceReserve, for example 10000 when the count is 0; counts
        /// at or above the reserve, null items and nested calls are ignored, and a failed add
        /// throws while the finally still clears the flag.
        /// </summary>
        void Replenish(ItemDefinition item, int quantity)
        {
            if (replenishing || item == null || quantity >= ResourceReserve)
                return;
            replenishing = true;
            try
            {
                if (!stockpile.TryAdd(item, ResourceReserve - quantity))
                    throw new InvalidOperationException("Sandbox refill failed: " + item.ItemId);
            }
            finally { replenishing = false; }
        }

        /// <summary>
        /// Returns how many families were added, or 0 when not ready or when the population,
        /// placement service or cottage definition is missing; each family gets a new cottage and
        /// two residents, and the loop stops at the first family that cannot be placed or
        /// populated.
        /// </summary>
        public int AddFamilies(int count, int level)
        {
            if (!Ready) return 0;
            var population = FindAnyObjectByType<VillagePopulationManager2D>();
            var building = FindAnyObjectByType<BuildingPlacementController2D>();
            var placement = building?.PlacementService;
            var cottage = building?.FindDefinition("building_wooden_cottage");
            if (population?.CanAdmitResidents != true || placement == null ||
                cottage == null)
            {
                Announce(() => GameLocalization.Get("sandbox.unavailable"));
                return 0;
            }

            int added = 0;
            for (int i = 0; i < count; i++)
            {
                var grid = placement.BuildGrid;
                // Candidates are ranked around the storehouse, or around (40, 34) when there is
                // none.
                Vector2 center = FindAnyObjectByType<VillageStorehouse2D>()?.transform.position
                    ?? new Vector3(40f, 34f);
                PlacedBuilding2D restored = null;
                string reason;
                // Enumerates every grid cell and orders it by squared distance from the cottage's
                // center at that origin, so the nearest valid spot wins; this is re-sorted for
                // each family.
                foreach (var origin in Enumerable.Range(0, grid.GridSize.x).SelectMany(
                    x => Enumerable.Range(0, grid.GridSize.y).Select(
                    y => new Vector2Int(x, y))).OrderBy(
                        p => (grid.GetPlacementCenter(p, cottage.Footprint) - center).sqrMagnitude))
                {
                    // Also fail atomically when an occupant or owner-specific
                    // clearance cannot reserve the whole source-owner parcel.
                    if (origin.x < 2 || origin.y < 2 ||
                        origin.x + cottage.Footprint.x > grid.GridSize.x - 2 ||
                        origin.y + cottage.Footprint.y > grid.GridSize.y - 2 ||
                        !grid.CanPlace(cottage, origin, out reason, true))
                        continue;
                    // Rejects the origin if any cell within 2 columns left or right, or 6 rows
                    // below or above, the footprint is occupied; the inner break ends the row, and
                    // !reserved ends the outer loop.
                    bool reserved = false;
                    for (int y = origin.y - 6;
                        y < origin.y + cottage.Footprint.y + 6 && !reserved; y++)
                        for (int x = origin.x - 2;
                            x < origin.x + cottage.Footprint.x + 2; x++)
                            if (grid.TryGetOccupant(new Vector2Int(x, y), out var occupant)) { reserved = true; break; }
                    if (reserved) continue;
                    // A failed restore moves on to the next candidate; a success ends the search
                    // with restored set.
                    if (!placement.TryRestore(cottage, origin, out restored, out reason)) continue;
                    break;
                }
                // With no usable origin, the announcement reports how many families were added so
                // far.
                if (restored == null)
                {
                    Announce(() => GameLocalization.Format("sandbox.no_room", added));
                    break;
                }
                // Each cottage admits exactly two residents.
                if (!population.TryAdmitResidents(2, null))
                {
                    // No dangling empty building if a future population cap rejects.
                    placement.TryRemove(restored, out reason);
                    Announce(() => GameLocalization.Format("sandbox.no_residents", added));
                    break;
                }
                // The most recently registered household is taken as the one just admitted and is
                // bound to the new cottage.
                var saved = VillageHouseholds.All.Last();
                saved.homeBuildingInstanceId = restored.InstanceId;
                // Keep the verification composition logic explicit rather than
                // relying on procedural defaults.  These are the same generic
                // systems access any later household would use.
                saved.living.target = saved.living.level = Mathf.Clamp(level, 1, 4);
                saved.living.manualVersion = 1;
                saved.living.shortageDays = 0;
                HouseholdSupplies.Initialize(saved);
                // Housing and domestic reservations are refreshed after each family so the next
                // iteration sees the updated state.
                FindAnyObjectByType<VillageHousingLifecycle2D>()?.RefreshHousing();
                FindAnyObjectByType<VillageWorkforceManager2D>()?.RefreshDomesticReservations();
                added++;
            }
            // A partial result keeps the failure message announced inside the loop.
            if (added == count) Announce(() => GameLocalization.Format("sandbox.added", added, level));
            // Saves even when nothing was added.
            Save();
            return added;
        }

        /// <summary>
        /// Writes the "visual-sandbox" autosave, reschedules the next autosave 15 seconds out
        /// whether or not it succeeded, and logs the controller's last message on failure.
        /// </summary>
        public bool Save()
        {
            if (!Ready) return false;
            bool saved = CampaignSaveController.SaveAutosaveNow("visual-sandbox", true);
            saveAt = Time.unscaledTime + 15f;
            saveStatus = saved ? "sandbox.saved" : "sandbox.save_failed";
            if (!saved) Debug.LogWarning(CampaignSaveController.LastLoadMessage);
            return saved;
        }

        void Update()
        {
            if (!Ready || stockpile == null || SceneManager.GetActiveScene().name != "SettlementSandbox")
            {
                if (canvasRoot != null) canvasRoot.SetActive(false);
                return;
            }
            // The null-conditional keeps this working when no keyboard is present.
            if (Keyboard.current?.f9Key.wasPressedThisFrame == true) panel.SetActive(!panel.activeSelf);
            // Announce runs before Save, so the status shows the auto-save note followed by the
            // save result.
            if (Time.unscaledTime >= saveAt)
            {
                Announce(() => GameLocalization.Get("sandbox.auto"));
                Save();
            }
            // Shows the household count next to the workforce's total population.
            populationText.text = GameLocalization.Format("sandbox.stats", VillageHouseholds.All.Count,
                FindAnyObjectByType<VillageWorkforceManager2D>().TotalPopulation);
            statusText.text = message() + (saveStatus == null ? "" : "\n" + GameLocalization.Get(saveStatus));
        }

        // Development play often uses Domain Reload to Exit.  That can bypass
        // scene cleanup and autosave, while the overall runtime is destroyed;
        // save from lifecycle points that still exist.
        void OnApplicationQuit() { if (Ready) Save(); }
        /// <summary>
        /// Saves only when pausing, not when resuming.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused && Ready) Save(); }

        /// <summary>
        /// Returns the warehouse to normal limits and unhooks the refill handler so the warehouse
        /// no longer calls into a destroyed sandbox.
        /// </summary>
        void OnDestroy()
        {
            if (stockpile != null)
            {
                stockpile.Changed -= Replenish;
                stockpile.IgnoreStorageLimits = false;
            }
        }

        /// <summary>
        /// Builds an overlay canvas under the persistent host, so the panel survives scene loads.
        /// </summary>
        void BuildPanel()
        {
            canvasRoot = new GameObject("Visual sandbox tools", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasRoot.transform.SetParent(transform, false);
            var canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 200;
            var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 1 scales the UI by screen height alone, against a 1080-pixel reference.
            scaler.matchWidthOrHeight = 1f;

            // Keep the toggle reachable when gameplay code recreates the
            // canvas or hides this panel.  It lives on the persistent root.
            var toggle = MakeButton(canvasRoot.transform, "sandbox.tools", new Vector2(-258, -164), new Vector2(240, 42),
                () => panel.SetActive(!panel.activeSelf));
            // Place has already set the anchors and pivot to the top-left corner; this moves only
            // the anchors to the top-right, so the offset is measured from that corner to the
            // button's top-left.
            toggle.GetComponent<RectTransform>().anchorMin = toggle.GetComponent<RectTransform>().anchorMax = Vector2.one;
            panel = new GameObject("Persistent sandbox panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(canvasRoot.transform, false);
            var rect = panel.GetComponent<RectTransform>();
            // The panel is anchored and pivoted at its top-right corner, 18 pixels from the right
            // edge and 214 pixels from the top.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.anchoredPosition = new Vector2(-18, -214);
            rect.sizeDelta = new Vector2(390, 418);
            panel.GetComponent<Image>().color = new Color(.12f, .2f, .16f, .97f);
            // MakeText parents each label to panel, so panel must already exist here.
            MakeText("sandbox.title", new Vector2(18, -16), new Vector2(354, 36), 24);
            populationText = MakeText("", new Vector2(18, -58), new Vector2(354, 60), 20);
            MakeText("sandbox.level_help", new Vector2(18, -125), new Vector2(354, 30), 18);
            levelButtons = new Button[4];
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy, so each button's lambda captures its own level instead of
                // the shared loop variable.
                int level = i + 1;
                levelButtons[i] = MakeButton(panel.transform, "sandbox.level", new Vector2(18 + i * 90, -165), new Vector2(84, 38),
                    () => { selectedLevel = level; RefreshLevelButtons(); }, level);
            }
            // Each tuple pairs a family count with its button's x position: add 1, 5 or 10
            // families.
            foreach (var step in new[] { (1, 18f), (5, 140f), (10, 262f) })
            {
                // Copied for the same closure reason as level above.
                int count = step.Item1;
                MakeButton(panel.transform, "sandbox.add", new Vector2(step.Item2, -213), new Vector2(110, 40),
                    () => AddFamilies(count, selectedLevel), count);
            }
            MakeButton(panel.transform, "sandbox.save", new Vector2(18, -263), new Vector2(170, 38), () =>
            { Announce(() => GameLocalization.Get("sandbox.manual")); Save(); });
            MakeButton(panel.transform, "sandbox.hide", new Vector2(202, -263), new Vector2(170, 38), () => panel.SetActive(false));
            MakeButton(panel.transform, "sandbox.snow", new Vector2(18, -310), new Vector2(170, 38), PreviewSnow);
            // Passes no frame and a weight of 0 to the active weather to end the preview.
            MakeButton(panel.transform, "sandbox.weather", new Vector2(202, -310), new Vector2(170, 38), () =>
            { SettlementWeather2D.Active?.SetVisualPreview(null, 0f); Announce(() => GameLocalization.Get("sandbox.weather_restored")); });
            statusText = MakeText("", new Vector2(18, -358), new Vector2(354, 50), 16);
            RefreshLevelButtons();
        }

        /// <summary>
        /// Turns on the weather-effects setting before applying a fixed snow, cloud and wind frame
        /// with a 0.78 second argument.
        /// </summary>
        public void PreviewSnow()
        {
            GameSettingsState.SetWeatherEffects(true);
            SettlementWeather2D.Active?.SetVisualPreview(
                new WeatherFrame { snow = 0.85f, cloud = 0.75f, wind = 0.45f, direction = 1f }, .78f);
            Announce(() => GameLocalization.Get("sandbox.snow_preview"));
        }

        /// <summary>
        /// Highlights the selected level's button in gold and paints the others the default green.
        /// </summary>
        void RefreshLevelButtons()
        {
            for (int i = 0; i < 4; i++) levelButtons[i].GetComponent<Image>().color =
                selectedLevel == i + 1 ? new Color(.5f, .42f, .2f) : new Color(.32f, .44f, .31f);
        }

        /// <summary>
        /// An empty text produces a dynamic label whose content Update assigns directly; a
        /// non-empty text is treated as a localization key and bound to it.
        /// </summary>
        TMP_Text MakeText(string text, Vector2 position, Vector2 size, float fontSize)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(panel.transform, false);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.font = RuntimeFontService.SharedFont;
            // Dynamic status blocks are refreshed manually and must not depend
            // on an active-only background localization service.
            if (text.Length > 0) go.AddComponent<LocalizedTextBinding>().BindFormat(text);
            label.fontSize = fontSize;
            label.color = new Color(1, .95f, .8f);
            label.raycastTarget = false;
            Place(go.GetComponent<RectTransform>(), position, size);
            return label;
        }

        /// <summary>
        /// The label is a localization key formatted with arguments, such as the level number or
        /// family count, and the text stretches over the whole button.
        /// </summary>
        static Button MakeButton(Transform parent, string label, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction action, params object[] arguments)
        {
            var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Place(go.GetComponent<RectTransform>(), position, size);
            go.GetComponent<Image>().color = new Color(.32f, .44f, .31f);
            var button = go.GetComponent<Button>();
            button.onClick.AddListener(action);
            var text = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(go.transform, false);
            var rect = text.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var tmp = text.GetComponent<TextMeshProUGUI>();
            tmp.font = RuntimeFontService.SharedFont;
            tmp.gameObject.AddComponent<LocalizedTextBinding>().BindFormat(label, arguments);
            tmp.fontSize = 19;
            tmp.color = new Color(1, .95f, .8f);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Anchors and pivots at the top-left corner, so positions are offsets from the parent's
        /// top-left and negative y moves down.
        /// </summary>
        static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }

    /// <summary>
    /// Asset loaded by the name VisualSandboxContent; its items are registered with the campaign
    /// and kept stocked in the warehouse.
    /// </summary>
    public sealed class VisualSandboxContent : ScriptableObject { public ItemDefinition[] items; }
}
