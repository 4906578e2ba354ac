/*
 * Runs a step-by-step village walkthrough card and a topic handbook over the commander view.
 * Configure captures the commander with its starting camera position and zoom, builds both panels
 * on one overlay canvas and draws once. After that, Update polls twice a second of unscaled time:
 * it tests each unmet requirement of the current step against the live scene through Observed,
 * records the ones that hold, and redraws. The steps, current step, recorded facts and enabled,
 * collapsed and finished flags live in the campaign session's guide state and are read and moved
 * through VillageGuideRules. Game pauses are held under two separate owners, the controller for
 * the welcome step and the handbook object while it is open, and OnDestroy releases both.
 */
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Farming;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement.Guidance
{
    /// <summary>
    /// The village guide: a walkthrough card at the bottom right that shows the current step, its
    /// checklist and the dock card it points at, and the handbook of topics that F1 opens (the
    /// book card, asking for no topic, opens the command book). Facts are recorded by the
    /// commander (designations, the stock window) and observed here twice a second; a step moves
    /// on when the player presses Next with its facts met, or skips it. The welcome step holds the
    /// game paused until Begin.
    /// </summary>
    public sealed class VillageGuideController2D : MonoBehaviour
    {
        /// <summary>
        /// The most recently configured controller. Record and IsHandbookOpen reach the scene
        /// through it, and OnDestroy clears it only if it still points here.
        /// </summary>
        static VillageGuideController2D active;
        CommanderController2D commander;
        VillageWorkforceManager2D workforce;
        SettlementDailyUpkeep2D upkeep;
        /// <summary>
        /// Reused buffer that Assigned refills on each check, so no summary is allocated per poll.
        /// </summary>
        readonly VillageWorkforceManager2D.GradeSummary grades = new VillageWorkforceManager2D.GradeSummary();
        TMP_FontAsset font;
        Canvas canvas;
        RectTransform card, handbook;
        TextMeshProUGUI cardTitle, cardBody, cardFacts, topicTitle, topicBody;
        Button next, skip, expand, resume;
        string topic;
        /// <summary>
        /// Deadline in Time.unscaledTime, which advances regardless of Time.timeScale, so the
        /// half-second polling does not depend on game speed.
        /// </summary>
        float nextCheck;
        /// <summary>
        /// Captured in Configure; camera_move and camera_zoom compare the live camera with these
        /// two values.
        /// </summary>
        Vector2 startCamera;
        float startZoom;

        /// <summary>
        /// Null until the campaign session is initialized; Refresh then hides the card and Update
        /// skips the fact checks.
        /// </summary>
        static VillageGuideState State => CampaignSession.IsInitialized ? CampaignSession.State.villageGuide : null;
        /// <summary>
        /// A guide text by its key under "guide.": while the founding walkthrough runs, the
        /// founding wording part 004 keeps under "opening." where it has one.
        /// </summary>
        static string Text(string key)
        {
            // For key "step.welcome.title" it first tries "opening.step.welcome.title". A result
            // equal to the lookup key counts as no entry, and the founding text is used only when
            // state.founding is true; otherwise the "guide." key is used.
            string founding = "opening." + key, text = GameLocalization.Get(founding);
            return State?.founding == true && text != founding ? text : GameLocalization.Get("guide." + key);
        }

        public static bool IsHandbookOpen => active != null && active.handbook != null && active.handbook.gameObject.activeSelf;

        /// <summary>Marks a checklist fact as done; repeats and facts no step asks for are ignored.</summary>
        public static void Record(string fact)
        {
            // The rules store the fact even when no controller exists; a redraw happens only when
            // they report a new fact and a controller is live.
            if (VillageGuideRules.Record(State, fact) && active != null) active.Refresh();
        }

        /// <summary>
        /// Any other order maps to null, which is passed on to Record unchanged.
        /// </summary>
        public static void RecordDesignation(ResourceWorkOrder order) => Record(order switch
        {
            ResourceWorkOrder.Fell => "mark_trees",
            ResourceWorkOrder.Mine => "mark_stone",
            ResourceWorkOrder.Gather => "mark_berries",
            _ => null
        });

        /// <summary>The dock card the current step points at, while the walkthrough card shows.</summary>
        public string SuggestedDock => CardShown ? VillageGuideRules.Current(State).Action switch
        {
            "work" or "orders" or "stock" or "research" => VillageGuideRules.Current(State).Action,
            "farm" => "build_field",
            "build_study" or "build_home" or "build_storehouse" or "build_well" => "build",
            _ => null
        } : null;

        /// <summary>Screen pixels the walkthrough card takes from the right edge; 0 while hidden.</summary>
        public float WorkClearancePixels => CardShown ? (card.rect.width + 16f) * canvas.scaleFactor : 0f;

        /// <summary>
        /// False before Build has run, and while the guide is collapsed or turned off.
        /// </summary>
        bool CardShown => card != null && card.gameObject.activeSelf;

        /// <summary>
        /// Update, Observed and Refresh use the commander, canvas and widgets assigned here.
        /// </summary>
        public void Configure(CommanderController2D owner)
        {
            commander = owner;
            active = this;
            startCamera = owner.CameraPosition;
            startZoom = owner.Zoom;
            // Resolved once; every label and button that Build creates uses this font.
            font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            Build();
            Refresh();
        }

        /// <summary>
        /// Opens the handbook on a topic. Asked for none, as the book card asks, it opens the
        /// command book where the scene holds a working one, since Tab does not in commander mode.
        /// </summary>
        public void OpenHandbook(string id)
        {
            // Does nothing while the commander reports a modal open.
            if (handbook == null || commander.IsModalOpen) return;
            // Only a null id looks for the command book. Without an enabled one, the handbook
            // opens on the first topic instead.
            var book = id == null ? FindAnyObjectByType<SettlementCommandBookUI>() : null;
            if (book != null && book.enabled) { book.Toggle(); return; }
            handbook.gameObject.SetActive(true);
            // The pause is keyed on the handbook object, so it is independent of the welcome-step
            // pause keyed on this controller; CloseHandbook and OnDestroy release it.
            GameTime.Pause(handbook.gameObject);
            ShowTopic(id ?? VillageGuideRules.Topics[0]);
        }

        void CloseHandbook()
        {
            handbook.gameObject.SetActive(false);
            GameTime.Release(handbook.gameObject);
            // Redraws so the card reflects a Resume or restart chosen in the handbook.
            Refresh();
        }

        void ShowTopic(string id)
        {
            topic = id;
            topicTitle.text = GameLocalization.Get("guide.topic." + id);
            topicBody.text = Text("topic." + id + ".body");
            var state = State;
            // Resume brings back a walkthrough that was ended early; once it is finished it
            // restarts from the first step.
            resume.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(state != null && state.finished ? "guide.restart" : "guide.resume");
            // Clickable only while the walkthrough is turned off. With no state it stays disabled,
            // which keeps the Resume handler from reading a null state.
            resume.interactable = state != null && !state.enabled;
        }

        void Update()
        {
            var keys = UnityEngine.InputSystem.Keyboard.current;
            if (IsHandbookOpen)
            {
                // While the handbook is open, Escape or F1 closes it and the rest of Update is
                // skipped, so no facts are polled.
                if (keys?.escapeKey.wasPressedThisFrame == true || keys?.f1Key.wasPressedThisFrame == true) CloseHandbook();
                return;
            }
            // F1 passes the first topic rather than null, so it always opens the handbook and
            // never the command book.
            if (keys?.f1Key.wasPressedThisFrame == true) { OpenHandbook(VillageGuideRules.Topics[0]); return; }
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .5f;
            var state = State;
            // Still redraws, so the card hides and the welcome pause is released once the guide is
            // off.
            if (state == null || !state.enabled) { Refresh(); return; }
            // Only the current step's requirements are tested. Facts are recorded straight through
            // the rules, and the one Refresh below redraws them all together.
            foreach (string fact in VillageGuideRules.Current(state).Requirements)
                if (!state.facts.Contains(fact) && Observed(fact)) VillageGuideRules.Record(state, fact);
            Refresh();
        }

        /// <summary>Facts the guide can see in the village itself.</summary>
        bool Observed(string fact)
        {
            // Looked up lazily and cached. If none exists they stay null, and the labor and food
            // facts report false.
            workforce ??= FindAnyObjectByType<VillageWorkforceManager2D>();
            upkeep ??= FindAnyObjectByType<SettlementDailyUpkeep2D>();
            var selected = commander.Selected;
            // Deferred query over operational buildings with housing; it is evaluated only by the
            // cases that use it.
            var homes = SettlementSceneIndex.Buildings.Where(b => b != null && b.IsOperational && b.HousingCapacity > 0);
            switch (fact)
            {
                // Holds once the camera is more than one world unit from where it stood at
                // Configure.
                case "camera_move": return Vector2.Distance(commander.CameraPosition, startCamera) > 1f;
                case "camera_zoom": return !Mathf.Approximately(commander.Zoom, startZoom);
                case "select_home": return selected != null && selected.GetComponent<PlacedBuilding2D>()?.HousingCapacity > 0;
                case "select_villager": return selected != null && selected.GetComponent<VillageResident2D>() != null;
                case "lumberjack": return Assigned(VillageLaborRole.Lumberjack);
                case "miner": return Assigned(VillageLaborRole.Miner);
                case "builder": return Assigned(VillageLaborRole.Builder);
                case "hunter": return Assigned(VillageLaborRole.Hunter);
                case "scholar": return Assigned(VillageLaborRole.Scholar);
                case "study_built": return Studies().Any();
                // Met either by newspapers already in stock or by a study with a
                // newspaper-producing recipe queued.
                case "paper_ordered": return CampaignSession.State.GetItemCount(ResearchBooks.Newspaper) > 0
                    || Studies().Any(s => s.QueuedRecipe?.Outputs.Any(o => o.item?.ItemId == ResearchBooks.Newspaper) == true);
                case "paper_ready":
                    var farming = SettlementResearch.Definitions.FirstOrDefault(d => d.ResearchId == ResearchProgression.Farming);
                    // Sums the farming research's newspaper costs; costs of 2 and 1 need 3. If the
                    // research or its newspaper cost is missing, needed is 0 and the fact stays
                    // false.
                    int needed = farming?.Costs?.Where(c => c.item?.ItemId == ResearchBooks.Newspaper).Sum(c => c.quantity) ?? 0;
                    return needed > 0 && CampaignSession.State.GetItemCount(ResearchBooks.Newspaper) >= needed;
                case "farming_unlocked": return ResearchProgression.Unlocked(ResearchProgression.Farming);
                case "first_home": return homes.Any();
                // Met by a home for which FindHome returns no household.
                case "spare_home": return homes.Any(h => VillageHouseholds.FindHome(h.InstanceId) == null);
                // With no households at all this is false, so an empty village does not count as
                // housed.
                case "founders_housed": return VillageHouseholds.All.Count > 0 && VillageHouseholds.All.All(h => !string.IsNullOrEmpty(h.homeBuildingInstanceId));
                case "storehouse_built": return Built("building_storehouse");
                case "well_built": return Built("building_well");
                case "food_delivered": return upkeep != null && upkeep.CurrentFood > 0;
                // With a daily requirement of 5, at least 10 food is needed; a requirement of 0
                // never passes.
                case "food_reserve": return upkeep != null && upkeep.CurrentDailyRequirement > 0 && upkeep.CurrentFood >= upkeep.CurrentDailyRequirement * 2;
                case "field_planted": return FindObjectsByType<FarmPlot2D>().Any(p => p.Crop != null);
                case "founding_stable": return CampaignSession.State.foundingCamp?.settled == true;
                default: return false;
            }
        }

        bool Assigned(VillageLaborRole role)
        {
            if (workforce == null) return false;
            workforce.FillGradeSummary(grades);
            // Scans grades 0 to 3 of the role's row; any assigned count above zero passes.
            for (int grade = 0; grade < 4; grade++) if (grades.Assigned[(int)role, grade] > 0) return true;
            return false;
        }

        /// <summary>Finished workstations that write newspapers.</summary>
        static System.Collections.Generic.IEnumerable<ProductionWorkstation2D> Studies() => FindObjectsByType<ProductionWorkstation2D>()
            .Where(s => s.GetComponentInParent<PlacedBuilding2D>()?.IsOperational == true
                && s.Recipes.Any(r => r?.Outputs != null && r.Outputs.Any(o => o.item?.ItemId == ResearchBooks.Newspaper)));

        /// <summary>
        /// Matches the definition id among operational buildings only, so an unfinished site does
        /// not count.
        /// </summary>
        static bool Built(string id) => SettlementSceneIndex.Buildings.Any(b => b != null && b.IsOperational && b.Definition?.BuildingId == id);

        void Refresh()
        {
            var state = State;
            bool shown = state != null && state.enabled;
            // The card and the expand tab are never active together, and both hide while the guide
            // is off.
            card.gameObject.SetActive(shown && !state.collapsed);
            expand.gameObject.SetActive(shown && state.collapsed);
            // The welcome step keeps the game paused until the player begins.
            if (shown && VillageGuideRules.Current(state).Id == "welcome") GameTime.Pause(this);
            else GameTime.Release(this);
            if (!shown) return;
            var steps = VillageGuideRules.For(state);
            var step = VillageGuideRules.Current(state);
            // A negative index is clamped to 0, so the progress line reads at least step 1 of the
            // total.
            int index = Mathf.Max(0, VillageGuideRules.Index(state));
            cardTitle.text = GameLocalization.Format("guide.progress", index + 1, steps.Length) + "\n"
                + Text("step." + step.Id + ".title");
            cardBody.text = Text("step." + step.Id + ".body");
            // Each requirement gets its own line: "✓ " before its text once recorded, "○ " while
            // pending.
            cardFacts.text = string.Join("\n", step.Requirements.Select(f => (state.facts.Contains(f) ? "✓ " : "○ ") + Text("fact." + f)));
            // Enabled only when every requirement is recorded; a step with no requirements is
            // enabled at once.
            next.interactable = step.Requirements.All(state.facts.Contains);
            next.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(
                step.Id == "welcome" ? "guide.start" : index == steps.Length - 1 ? "guide.finish" : "guide.next");
            // Skip is hidden on steps with no requirements, where Next is already enabled.
            skip.gameObject.SetActive(step.Requirements.Length > 0);
        }

        void Advance(bool skipping)
        {
            // Redraws only when the rules report that the step actually moved.
            if (VillageGuideRules.Advance(State, skipping)) Refresh();
        }

        void Build()
        {
            var root = new GameObject("Village Guide", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw by sorting order, so this draws over ones with a lower order.
            canvas.sortingOrder = 710;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against 1200 by 675, weighing width and height equally.
            scaler.referenceResolution = new Vector2(1200, 675);
            scaler.matchWidthOrHeight = .5f;
            Color paper = SettlementPixelUi.Paper, action = new Color(.65f, .48f, .25f);

            // Walkthrough card, anchored 16 units in from the bottom-right corner.
            card = SettlementPanelWidgets.Box(root.transform, new Vector2(300, 300), Vector2.zero, paper, "Village Guide Card");
            card.anchorMin = card.anchorMax = card.pivot = new Vector2(1, 0);
            card.anchoredPosition = new Vector2(-16, 96);
            cardTitle = Label(card, new Vector2(276, 44), new Vector2(0, 120), 15);
            cardBody = Label(card, new Vector2(276, 110), new Vector2(0, 38), 12);
            cardFacts = Label(card, new Vector2(276, 70), new Vector2(0, -58), 12);
            cardBody.alignment = cardFacts.alignment = TextAlignmentOptions.TopLeft;
            // Left blank; Refresh writes its label for the current step.
            next = SettlementPanelWidgets.Button(card, font, new Vector2(90, 28), new Vector2(-95, -126), "", () => Advance(false), new Vector2(4, 2), action, "Guide Next");
            skip = SettlementPanelWidgets.Button(card, font, new Vector2(90, 28), new Vector2(0, -126), GameLocalization.Get("guide.skip"), () => Advance(true), new Vector2(4, 2), action, "Guide Skip");
            // Dismiss turns the guide off without finishing it; the handbook's Resume button turns
            // it back on.
            SettlementPanelWidgets.Button(card, font, new Vector2(90, 28), new Vector2(95, -126), GameLocalization.Get("guide.dismiss"), () => { State.enabled = false; Refresh(); }, new Vector2(4, 2), action, "Guide Dismiss");
            SettlementPanelWidgets.Button(card, font, new Vector2(26, 22), new Vector2(132, 132), "–", () => { State.collapsed = true; Refresh(); }, new Vector2(2, 2), action, "Guide Collapse");
            expand = SettlementPanelWidgets.Button(root.transform, font, new Vector2(180, 28), Vector2.zero, GameLocalization.Get("guide.title"), () => { State.collapsed = false; Refresh(); }, new Vector2(4, 2), action, "Guide Expand");
            var tab = (RectTransform)expand.transform;
            tab.anchorMin = tab.anchorMax = tab.pivot = new Vector2(1, 0);
            // Same anchors and offset as the card, so the tab appears where the card was when
            // collapsed.
            tab.anchoredPosition = new Vector2(-16, 96);

            // Handbook: topics down the left, the chosen topic's text on the right.
            handbook = SettlementPanelWidgets.Box(root.transform, new Vector2(820, 520), Vector2.zero, paper, "Village Handbook");
            Label(handbook, new Vector2(300, 30), new Vector2(-250, 236), 18).text = GameLocalization.Get("guide.title");
            var topics = VillageGuideRules.Topics;
            for (int i = 0; i < topics.Length; i++)
            {
                // A fresh local on each pass, so every topic button's closure opens its own topic.
                string id = topics[i];
                SettlementPanelWidgets.Button(handbook, font, new Vector2(190, 26), new Vector2(-300, 200 - i * 30), GameLocalization.Get("guide.topic." + id), () => ShowTopic(id), new Vector2(4, 2), action, "Topic " + id);
            }
            topicTitle = Label(handbook, new Vector2(560, 30), new Vector2(100, 200), 17);
            topicBody = Label(handbook, new Vector2(560, 380), new Vector2(100, 0), 13);
            topicTitle.alignment = topicBody.alignment = TextAlignmentOptions.TopLeft;
            resume = SettlementPanelWidgets.Button(handbook, font, new Vector2(180, 30), new Vector2(-60, -230), "", () =>
            {
                var state = State;
                // Restart returns to the first step of this state's list and clears the
                // acknowledged steps; recorded facts are kept.
                if (state.finished) { state.finished = false; state.stepId = VillageGuideRules.For(state)[0].Id; state.acknowledgedSteps.Clear(); }
                state.enabled = true; state.collapsed = false;
                CloseHandbook();
            }, new Vector2(4, 2), action, "Guide Resume");
            SettlementPanelWidgets.Button(handbook, font, new Vector2(160, 30), new Vector2(130, -230), GameLocalization.Get("guide.save"), () => { CloseHandbook(); CampaignSaveLibraryPanel.Open(); }, new Vector2(4, 2), action, "Guide Save");
            SettlementPanelWidgets.Button(handbook, font, new Vector2(200, 30), new Vector2(310, -230), GameLocalization.Get("guide.close"), CloseHandbook, new Vector2(4, 2), action, "Close Village Handbook");
            // Hidden from the start, so IsHandbookOpen stays false until a topic is opened.
            handbook.gameObject.SetActive(false);
        }

        TextMeshProUGUI Label(RectTransform parent, Vector2 size, Vector2 position, int points)
        {
            var label = SettlementPanelWidgets.Label(parent, font, size, position, "", points);
            // All guide labels use the settlement ink colour.
            label.color = SettlementPixelUi.Ink;
            return label;
        }

        void OnDestroy()
        {
            // Releases both pause owners, so destroying the guide during the welcome step or with
            // the handbook open does not leave the game paused.
            GameTime.Release(this);
            if (handbook != null) GameTime.Release(handbook.gameObject);
            if (active == this) active = null;
        }
    }
}
