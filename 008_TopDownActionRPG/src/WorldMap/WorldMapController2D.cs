/*
 * Runs the world map as a modal layer over the local settlement camera. Scrolling out past a pull
 * boundary, or a focus request, opens it. Update then animates a 0.6-second transition, handles
 * keyboard, wheel and middle-drag panning, and finally hands the saved camera position and zoom
 * back to the commander. The open/closing/transition fields and the zoom, pull and center values
 * are shared by every focus method, Update and ApplyTransition. Regional atlas art is painted on a
 * background task and swapped in once it matches the current seed and season. WorldMapData holds
 * the per-cell terrain grids and site points the controller centers on.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldEvents;

namespace TopDownActionRPG.WorldMap
{
    public sealed class WorldMapController2D : MonoBehaviour
    {
        /// <summary>
        /// Set by Open and cleared by FinishClose and OnDestroy, so IsOpen reports whether any
        /// controller currently has the map up.
        /// </summary>
        static WorldMapController2D active;
        /// <summary>
        /// Pull is counted in wheel notches up to 4. At full pull the local overview scale is 1 + 4
        /// * .03 = 1.12, and the map zoom is multiplied by 1 + 4 * .054 = 1.216.
        /// </summary>
        const float BoundaryNotches = 4f, LocalBoundaryStep = .03f, MapBoundaryStep = .054f;
        /// <summary>
        /// Commander zoom captured on Open and restored by FinishClose. It also decides whether a
        /// scroll-driven close returns with full local pull.
        /// </summary>
        float localZoom;
        float zoom = 1f;
        float openingScale = 1f;
        float returnScale = 1f;
        /// <summary>
        /// End point of the opening transition. Every Focus method must set these after calling
        /// Open, because Open resets them to zoom 1 at the map middle.
        /// </summary>
        float focusZoom = 1f;
        Vector2 focusCenter = Vector2.one * .5f;
        Vector2 center = Vector2.one * .5f;
        TopDownActionRPG.Commander.CommanderController2D commander;
        PixelPerfectPresentationCamera presentation;
        Texture2D texture;
        /// <summary>
        /// At most one paint runs at a time. paintSeed and paintSeason record its inputs so a
        /// result that no longer matches is dropped. drawnSeason -1 means no seasonal art has been
        /// applied yet.
        /// </summary>
        Task<byte[]> painting;
        int paintSeason = -1, paintSeed, drawnSeason = -1;
        bool open, closing, dragging;
        int selectedSite = -1;
        /// <summary>
        /// Transition progress from 0 to 1. Update advances it, and ApplyTransition eases it with
        /// SmoothStep.
        /// </summary>
        float transition;
        /// <summary>
        /// localPull accumulates outward notches at the local camera; mapPull accumulates inward
        /// notches at the map's maximum zoom of 4. closeZoom, closingScale and closingAlpha
        /// snapshot the view when a close begins.
        /// </summary>
        float localPull, mapPull, closeZoom, closingScale, closingAlpha;
        Vector2 previousPointer, closeCenter;
        int generatedSeed;
        WorldMapState boundState;

        public static bool IsOpen => active != null && active.open;
        public WorldMapData Data { get; private set; }
        public WorldMapView View { get; private set; }
        /// <summary>
        /// True for the whole close animation, and during opening until transition reaches 1. Input
        /// and most focus transforms wait while it holds.
        /// </summary>
        public bool IsTransitioning => open && (closing || transition < 1f);
        public float MapZoom => zoom * (1f + mapPull * MapBoundaryStep);
        public Vector2 LocalCameraPosition { get; private set; }
        public bool RegionalArtReady => Data?.atlas != null && drawnSeason >= 0;

        void UpdateRegionalArt()
        {
            if (Data?.atlas == null) return;
            // Only two art variants exist. When the fourth season of each four-season cycle is
            // reached, the season is 3; every other season maps to 0.
            int season = (commander.Clock.CurrentDay - 1) / SettlementSeasons.DaysPerSeason % 4 == 3 ? 3 : 0;
            if (painting != null && painting.IsCompleted)
            {
                var finished = painting;
                // The field is cleared before the result is read, so the check below can start a
                // replacement paint in the same call.
                painting = null;
                var pixels = finished.GetAwaiter().GetResult();
                // A paint started before a regeneration or a season change is discarded here.
                // drawnSeason then still differs from season, so a fresh paint starts below.
                if (paintSeed == generatedSeed && season == paintSeason)
                {
                    // The pixel buffer is loaded raw, so it must hold exactly cols*48 by rows*48
                    // RGBA32 texels. Apply with makeNoLongerReadable releases the CPU copy.
                    var seasonArt = new Texture2D(Data.atlas.cols * 48, Data.atlas.rows * 48, TextureFormat.RGBA32, false);
                    seasonArt.filterMode = FilterMode.Point;
                    seasonArt.wrapMode = TextureWrapMode.Clamp;
                    seasonArt.name = "Regional atlas";
                    seasonArt.LoadRawTextureData(pixels);
                    seasonArt.Apply(false, true);
                    View.SetRelief(seasonArt);
                    // The old texture is destroyed only after the view has been given the new one.
                    Destroy(texture);
                    texture = seasonArt;
                    drawnSeason = season;
                }
            }
            if (painting == null && drawnSeason != season)
            {
                paintSeason = season;
                paintSeed = generatedSeed;
                painting = RegionalCampaign.PaintAsync(paintSeed, season);
            }
        }

        /// <summary>
        /// Must run before Open or Update, since both dereference commander and presentation.
        /// </summary>
        public void Configure(TopDownActionRPG.Commander.CommanderController2D owner)
        {
            commander = owner;
            presentation = Camera.main.GetComponent<PixelPerfectPresentationCamera>();
        }

        public bool FocusFaction(string id)
        {
            // Site indices are faction indices shifted by one. An unknown id gives IndexOf -1,
            // which becomes 0 and is rejected; site 0 is never a faction.
            int site = System.Array.IndexOf(TopDownActionRPG.Settlement.FactionRelations.Neighbors, id) + 1;
            if (site <= 0 || closing) return false;
            if (!open) Open();
            // Open can refuse, for example while another modal is up or the commander is tactical,
            // so open is checked again.
            if (!open) return false;
            selectedSite = site;
            focusZoom = 2f;
            View.MapRect.GetComponent<WorldMapBanditView>()?.ClearSelection();
            // The focus point sits 0.16 UV to the right of the site itself.
            focusCenter = Data.sites[site] + new Vector2(.16f, 0f);
            mapPull = 0f;
            zoom = focusZoom; center = focusCenter;
            View.HighlightSite(site); RefreshInfo();
            // Right after Open, ApplyTransition animates toward focusZoom and focusCenter, so
            // setting the transform directly here would jump over the animation.
            if (!IsTransitioning) View.SetTransform(zoom, center);
            return true;
        }

        internal void FocusRegion(Vector2 uv)
        {
            if (!open || IsTransitioning || WorldEventInbox2D.IsOpen) return;
            selectedSite = -1; View.HighlightSite(-1); View.MapRect.GetComponent<WorldMapBanditView>()?.ClearSelection();
            focusCenter = center = uv;
            mapPull = 0f;
            focusZoom = zoom = 2f;
            ClampCenter();
            View.SetTransform(zoom, center);
            RefreshInfo();
        }

        public void FocusArmy()
        {
            // Army position is sampled at the absolute campaign minute. For example, day 3 at
            // minute 600 gives 2 * 1440 + 600 = 3480.
            WorldArmyJourney journey = CampaignSession.State.worldMap.army;
            if (journey == null) return;
            if (!open) Open();
            if (!open) return;
            SettlementClock2D clock = commander.Clock;
            focusCenter = WorldArmyTravel.Position(journey,
                (clock.CurrentDay - 1) * 1440d + clock.MinuteOfDay);
            mapPull = 0f;
            focusZoom = 2f;
            zoom = focusZoom; center = focusCenter;
            View.Info.text = GameLocalization.Get("world.army_source");
            View.MapRect.GetComponent<WorldMapBanditView>()?.ClearSelection();
            if (!IsTransitioning) View.SetTransform(zoom, center);
        }

        public void FocusBandits()
        {
            BanditCampState camp = CampaignSession.State.worldMap.banditCamp;
            if (camp == null || closing) return;
            if (!open) Open();
            if (!open) return;
            selectedSite = -1; View.HighlightSite(-1);
            var raid = camp.raid;
            bool observing = raid != null && (raid.phase == BanditRaidPhase.Inbound || raid.phase == BanditRaidPhase.Returning);
            // An inbound or returning raid is followed along its journey; otherwise the camp's
            // first approach road point is used. An outbound or returning clearing overrides both.
            focusCenter = observing
                ? WorldArmyTravel.Position(raid.phase == BanditRaidPhase.Returning ? raid.returnJourney : raid.journey,
                    (commander.Clock.CurrentDay - 1) * 1440d + commander.Clock.MinuteOfDay)
                : RegionalRoadNetwork.Point(camp.approach[0]);
            var clearing = camp.clearing;
            observing = clearing != null && (clearing.phase == BanditClearingPhase.Outbound ||
                clearing.phase == BanditClearingPhase.Returning);
            if (observing)
                focusCenter = WorldArmyTravel.Position(clearing.phase == BanditClearingPhase.Returning
                    ? clearing.returnJourney : clearing.journey,
                    (commander.Clock.CurrentDay - 1) * 1440d + commander.Clock.MinuteOfDay);
            mapPull = 0f;
            focusZoom = 2f;
            zoom = focusZoom; center = focusCenter;
            View.Info.text = BanditThreatText.Description(camp);
            View.MapRect.GetComponent<WorldMapBanditView>()?.SelectCamp();
            if (!IsTransitioning) View.SetTransform(zoom, center);
        }

        public void FocusCaravan(string id)
        {
            var state = CampaignSession.State.worldMap;
            var journey = state?.caravans.Find(j => j.id == id);
            var trade = Object.FindAnyObjectByType<SettlementTradeController2D>();
            if (journey == null || trade == null || closing) return;
            if (!open) Open();
            if (!open) return;
            selectedSite = -1; View.HighlightSite(-1);
            // Caravans are positioned by the trade controller's AbsoluteMinute rather than the
            // settlement clock, so focusing fails when no trade controller exists.
            focusCenter = WorldCaravanTravel.Position(journey, trade.AbsoluteMinute);
            mapPull = 0f;
            focusZoom = 2f;
            zoom = focusZoom; center = focusCenter;
            View.Info.text = WorldCaravanTravel.Description(journey, trade.AbsoluteMinute);
            View.MapRect.GetComponent<WorldMapBanditView>()?.ClearSelection();
            if (!IsTransitioning) View.SetTransform(zoom, center);
        }

        public void Toggle() { if (open) Close(); else Open(); }

        /// <summary>
        /// Returns true when the wheel input was consumed here, so the caller should not also zoom
        /// the local camera. Pull only builds while the local zoom is at or above 2.499.
        /// </summary>
        public bool HandleLocalScroll(float wheel)
        {
            if (commander.Zoom < 2.499f)
            {
                localPull = 0f;
                return false;
            }
            float steps = ScrollSteps(wheel);
            if (wheel > 0f)
            {
                // Zooming in first unwinds any built-up pull. Without pull the caller keeps the
                // notch.
                if (localPull <= 0f) return false;
                localPull = Mathf.Max(0f, localPull - steps);
                return true;
            }
            if (wheel == 0f) return false;
            // Pull is checked before it is added. On Windows, raw -120 notches move 0 → 1 → 2 → 3
            // → 4, and only the fifth notch opens the map.
            if (localPull >= BoundaryNotches - .001f)
            {
                Open();
                if (open)
                {
                    // Entering from a scroll starts fully zoomed in at site 0. This overrides the
                    // zoom-1 focus that Open just set, so the transition is reapplied.
                    zoom = 4f;
                    center = Data.sites[0];
                    ClampCenter();
                    focusZoom = zoom;
                    focusCenter = center;
                    ApplyTransition();
                }
            }
            else localPull = Mathf.Min(BoundaryNotches, localPull + steps);
            return true;
        }

        static float ScrollSteps(float wheel)
        {
            // Mouse wheel streams are platform-specific (Windows: ±120, macOS: ±1).
            // Read InputSystem's configured behavior so one visible notch never
            // crosses the local/global boundary instantly.
            float unit = UnityEngine.InputSystem.InputSystem.settings.scrollDeltaBehavior ==
                UnityEngine.InputSystem.InputSettings.ScrollDeltaBehavior.KeepPlatformSpecificInputRange &&
                Application.platform == RuntimePlatform.WindowsPlayer ? 120f : 1f;
            // One notch is capped at one step, so a single large delta cannot jump the whole
            // boundary. A raw 120 on Windows counts as 1, and a 0.5 delta elsewhere counts as 0.5.
            return Mathf.Min(Mathf.Abs(wheel) / unit, 1f);
        }

        public void Open()
        {
            // No-op while the commander is not ready, a modal is open or tactical mode is active.
            if (open || !commander.Ready || commander.IsModalOpen || commander.IsTactical) return;
            Object.FindAnyObjectByType<BuildingPlacementController2D>()?.ExitBuildMode();
            commander.CancelResourceDesignationMode();
            var state = CampaignSession.State.worldMap ?? (CampaignSession.State.worldMap = new WorldMapState());
            state.EnsureInitialized(CampaignSession.State.campaignId);
            state.UpgradeRegion();
            // The regional campaign is advanced to the current absolute minute before the map
            // shows it.
            RegionalCampaign.Advance(state, (commander.Clock.CurrentDay - 1) * 1440 +
                (int)commander.Clock.MinuteOfDay);
            BanditThreatRules.Ensure(state, BanditThreatSettingsAsset.Rules);
            if (View == null)
            {
                // The view hierarchy is built once and then only toggled active.
                var rect = new GameObject("World Map", typeof(RectTransform));
                rect.transform.SetParent(transform, false);
                View = rect.AddComponent<WorldMapView>();
                View.Build(this);
            }
            View.gameObject.SetActive(true);
            // Geography is rebuilt when it is not bound to this state object, when the seed
            // changed, or when atlas presence disagrees with generatorVersion >= 2.
            if (Data == null || boundState != state || generatedSeed != state.seed ||
                (Data.atlas != null) != (state.generatorVersion >= 2))
                Generate(state);
            // Local camera values are captured here and restored by FinishClose.
            LocalCameraPosition = commander.CameraPosition;
            localZoom = commander.Zoom;
            openingScale = presentation.OverviewScale;
            localPull = 0f;
            mapPull = 0f;
            returnScale = 1f;
            active = this;
            open = true; closing = false; transition = 0f; zoom = 1f; center = Vector2.one * .5f; dragging = false;
            focusZoom = 1f; focusCenter = Vector2.one * .5f;
            selectedSite = -1; View.HighlightSite(-1);
            RefreshInfo();
            // Forces layout so viewport and fit sizes are current before the first transition
            // transform.
            Canvas.ForceUpdateCanvases();
            ApplyTransition();
            // World atlas and raid state are campaign facts. Persist once on entry.
            CampaignSaveController.RequestAutosave(.75f);
        }

        void Generate(WorldMapState state)
        {
            var geography = WorldCaravanTravel.Geography(state);
            var image = WorldMapGenerator.Render(geography);
            // Any previous texture is destroyed before the new render replaces it.
            if (texture != null) Destroy(texture);
            texture = image;
            Data = geography;
            generatedSeed = state.seed;
            boundState = state;
            // Resetting drawnSeason makes UpdateRegionalArt start painting for the new seed. An
            // in-flight paint for the old seed fails the seed check and is dropped.
            drawnSeason = -1;
            View.Present(texture, Data, state.seed);
            UpdateRegionalArt();
        }

        public void Regenerate()
        {
            if (!open || IsTransitioning || WorldEventInbox2D.IsOpen) return;
            if (WorldCaravanTravel.BlocksRegeneration(CampaignSession.State.worldMap))
            { View.Info.text = GameLocalization.Get("world.route_busy"); return; }
            var state = CampaignSession.State.worldMap;
            int seed;
            // The loop guarantees the new seed differs from the current one.
            do seed = WorldMapState.NewSeed(); while (seed == state.seed);
            // Capture runs while the old seed is still set on the state.
            RegionalCampaign.Capture(state);
            state.seed = seed;
            // A player-requested redraw is a concrete region switch. Create that
            // region's streaming atlas at once.
            state.generatorVersion = 2;
            state.initialized = true;
            RegionalCampaign.Advance(state, (commander.Clock.CurrentDay - 1) * 1440 +
                (int)commander.Clock.MinuteOfDay);
            // The bandit camp is cleared so Ensure creates one for the new region.
            state.banditCamp = null;
            BanditThreatRules.Ensure(state, BanditThreatSettingsAsset.Rules);
            Generate(state);
            center = Vector2.one * .5f; zoom = 1f; mapPull = 0f; selectedSite = -1;
            RefreshInfo();
            View.SetTransform(zoom, center);
            CampaignSaveController.RequestAutosave(.75f);
        }

        // Save/load beside an opened battle modal must not leave a stale overworld opening animation.
        public void CloseForBattle()
        {
            if (!open) return;
            if (WorldEventInbox2D.IsOpen) WorldEventInbox2D.Active.Close();
            // Skips the animation entirely and restores the local camera with no leftover pull
            // scale.
            localPull = 0f; returnScale = 1f; FinishClose();
        }
        public void Close() => BeginClose(false);

        void BeginClose(bool fromScroll)
        {
            if (!open || closing) return;
            // Leaving the world map while a dispatch card floats above it would
            // resurrect it on the next frame and combine a second modal with
            // the battle scene being assembled beneath it.
            if (WorldEventInbox2D.IsOpen) WorldEventInbox2D.Active.Close();
            // The map is scaled uniformly, so the x scale is taken as the current zoom.
            closeZoom = View.MapRect.localScale.x;
            // The close fit's inverse uses the live viewport instead of assuming
            // the opening panel. Otherwise the final return handoff is one frame
            // too high whenever the two modal rectangles differ.
            closeCenter = Vector2.one * .5f - new Vector2(
                View.MapRect.anchoredPosition.x / View.FitSize.x,
                View.MapRect.anchoredPosition.y / View.FitSize.y) / closeZoom;
            closingScale = presentation.OverviewScale;
            closingAlpha = View.Group.alpha;
            // A scroll close from a zoomed-out local camera resumes at full pull with scale 1.12.
            // Because localPull stays at 4, one outward notch reopens the map.
            localPull = fromScroll && localZoom >= 2.499f
                ? BoundaryNotches : 0f;
            returnScale = 1f + localPull * LocalBoundaryStep;
            closing = true; transition = 0f; dragging = false;
        }

        void FinishClose()
        {
            open = false; closing = false; active = null;
            presentation.SetOverviewScale(returnScale);
            commander.SetCamera(LocalCameraPosition, localZoom);
            View.gameObject.SetActive(false);
        }

        void Update()
        {
            // While closed, the overview scale eases toward the pull target with a 0.06 s time
            // constant. At 60 fps each frame covers about 24% of the remaining gap, and it snaps
            // once within 1e-5.
            if (!open)
            {
                if (presentation == null || commander == null) return;
                if (commander.Zoom < 2.499f)
                    localPull = 0f;
                float target = 1f + localPull * LocalBoundaryStep;
                float next = Mathf.Lerp(presentation.OverviewScale, target,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime / .06f));
                presentation.SetOverviewScale(Mathf.Abs(next - target) < .00001f ? target : next);
                return;
            }
            // The atlas is derived state. Regenerate it when the bound save's
            // generator version no longer matches the drawn map.
            if (boundState != null && (Data.atlas != null) !=
                (boundState.generatorVersion >= 2)) Generate(boundState);
            UpdateRegionalArt();
            // Escape closes the topmost modal only. After World Events closes, this
            // LastClosedFrame check prevents the same Escape from reaching below.
            if (!WorldEventInbox2D.IsOpen && WorldEventInbox2D.LastClosedFrame != Time.frameCount &&
                UnityEngine.InputSystem.Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                Close();
            // The full transition takes 0.6 s of unscaled time, and input is ignored until it
            // ends. A close only finishes after ApplyTransition has shown its final frame.
            if (IsTransitioning)
            {
                transition = Mathf.Min(1f, transition + Time.unscaledDeltaTime / .6f);
                ApplyTransition();
                if (closing && transition >= 1f) FinishClose();
                return;
            }
            if (commander.IsTactical) { Close(); return; }
            var playable = CampaignSession.State?.worldMap;
            View.Randomize.interactable = !WorldEventInbox2D.IsOpen && !WorldCaravanTravel.BlocksRegeneration(playable);
            var mouse = UnityEngine.InputSystem.Mouse.current;
            var keys = UnityEngine.InputSystem.Keyboard.current;
            if (keys != null && !WorldEventInbox2D.IsOpen)
            {
                float dx = (keys.dKey.isPressed || keys.rightArrowKey.isPressed ? 1f : 0f) -
                    (keys.aKey.isPressed || keys.leftArrowKey.isPressed ? 1f : 0f);
                float dy = (keys.wKey.isPressed || keys.upArrowKey.isPressed ? 1f : 0f) -
                    (keys.sKey.isPressed || keys.downArrowKey.isPressed ? 1f : 0f);
                Vector2 movement = new Vector2(dx, dy);
                // Diagonals are normalized and frame time is capped at 0.1 s. The speed is 0.5 UV
                // per second divided by zoom, so at zoom 2 the view pans a quarter of the map per
                // second.
                center += movement.normalized * Mathf.Min(Time.unscaledDeltaTime, .1f) * .5f / MapZoom;
            }
            if (mouse != null)
            {
                var screen = mouse.position.ReadValue();
                bool overMap = View.PointerOnMap(screen) &&
                    !View.Region.OverPanel(screen) && !WorldEventInbox2D.PointerOverPanel(screen);
                // Inward notches zoom by 1.18 until zoom 4, then build mapPull; the notch after
                // full pull closes the map. Outward notches first unwind mapPull before zooming
                // out, down to zoom 1.
                if (overMap && mouse.scroll.ReadValue().y != 0f)
                {
                    float wheel = mouse.scroll.ReadValue().y;
                    Vector2 anchor = View.PointerUV(screen);
                    float previous = MapZoom;
                    // Leaving the far end is symmetric with entering it: the first opposed
                    // notches ease the outer fit back down, and only the same spent gesture
                    // that began at minimum zoom can close the map.
                    if (wheel < 0f && mapPull > 0f) mapPull = Mathf.Max(0f, mapPull - ScrollSteps(wheel));
                    else if (wheel > 0f && zoom >= 4f - .001f)
                    {
                        if (mapPull >= BoundaryNotches - .001f) { BeginClose(true); return; }
                        mapPull = Mathf.Min(BoundaryNotches, mapPull + ScrollSteps(wheel));
                    }
                    else
                    zoom = Mathf.Clamp(zoom * (wheel > 0f ? 1.18f : 1 / 1.18f), 1f, 4f);
                    // UV - (UV - center) * oldZoom / newZoom is invariant when projected
                    // through the rigid fit-to-clamp transform; drag remains rigid too.
                    center = anchor - (anchor - center) * previous / MapZoom;
                }
                var viewport = View.ViewportPoint(screen);
                if (overMap && mouse.middleButton.isPressed)
                {
                    // The first pressed frame only records the pointer. Later frames convert the
                    // viewport pixel delta to UV through FitSize and zoom.
                    if (dragging) center -= new Vector2(
                        (viewport.x - previousPointer.x) / View.FitSize.x,
                        (viewport.y - previousPointer.y) / View.FitSize.y) / MapZoom;
                    dragging = true; previousPointer = viewport;
                }
                else dragging = false;
            }
            if (!WorldEventInbox2D.IsCardOpen) ClampCenter();
            View.SetTransform(MapZoom, center);
        }

        void ClampCenter()
        {
            // exposed is half the visible map fraction on each axis. With the viewport equal to
            // FitSize at zoom 2 it is .25, so the center stays within [.25, .75]; at zoom 1 it
            // reaches .5 and locks to the middle.
            Vector2 exposed = new Vector2(View.Viewport.rect.width / View.FitSize.x, View.Viewport.rect.height / View.FitSize.y) / (2f * MapZoom);
            center.x = exposed.x >= .5f ? .5f : Mathf.Clamp(center.x, exposed.x, 1f - exposed.x);
            center.y = exposed.y >= .5f ? .5f : Mathf.Clamp(center.y, exposed.y, 1f - exposed.y);
        }

        void ApplyTransition()
        {
            // Opening fades in from zoom 6 at site 0 toward the focus while the overview scale
            // goes from openingScale to 3.5. Closing reverses this toward zoom 6 at site 0, fading
            // from the captured alpha and easing to returnScale.
            float eased = Mathf.SmoothStep(0f, 1f, transition);
            View.Group.alpha = closing ? closingAlpha * (1f - eased) : eased;
            // Controls stay disabled until the transition completes and throughout closing.
            View.Group.interactable = !closing && transition >= 1f;
            View.Randomize.interactable = !closing && transition >= 1f && !WorldEventInbox2D.IsOpen &&
                !WorldCaravanTravel.BlocksRegeneration(CampaignSession.State.worldMap);
            View.SetTransform(closing ? Mathf.Lerp(closeZoom, 6f, eased) : Mathf.Lerp(6f, focusZoom, eased),
                closing ? Vector2.Lerp(closeCenter, Data.sites[0], eased) : Vector2.Lerp(Data.sites[0], focusCenter, eased));
            presentation.SetOverviewScale(closing ? Mathf.Lerp(closingScale, returnScale, eased) : Mathf.Lerp(openingScale, 3.5f, eased));
        }

        public void SetSpeed(float speed)
        {
            if (!open || IsTransitioning || WorldEventInbox2D.IsOpen || commander.IsTactical) return;
            Object.FindAnyObjectByType<SettlementSimulationSpeed2D>()?.SetSpeed(speed);
        }
        public void SelectSite(int index)
        {
            View.MapRect.GetComponent<WorldMapBanditView>()?.ClearSelection();
            if (IsTransitioning) return;
            // Site 0 is not a faction, so selecting it closes the map.
            if (index == 0) { Close(); return; }
            if (WorldEventInbox2D.IsCardOpen) WorldEventInbox2D.Active.Close();
            View.HighlightSite(index); selectedSite = index; RefreshInfo();
            // Faction selection is a playable target too: focus its gateway on the regional atlas.
            if (Data?.atlas != null) View.Region.Select(RegionalAtlas.Gateways[index]);
        }

        public void RefreshInfo()
        {
            if (View?.Info == null) return;
            // Site 0 or no selection shows the legend, the regional one when an atlas exists.
            // Faction sites map to Neighbors[site - 1].
            if (selectedSite <= 0) { View.Info.text = GameLocalization.Get(Data?.atlas != null ? "regional.legend" : "world.legend"); return; }
            string id = TopDownActionRPG.Settlement.FactionRelations.Neighbors[selectedSite - 1];
            var relation = TopDownActionRPG.Settlement.FactionRelations.Find(TopDownActionRPG.Settlement.SettlementTrade.State, id);
            View.Info.text = TopDownActionRPG.Settlement.FactionRelations.Name(id) + "· " + (relation != null && relation.contacted
                ? GameLocalization.Format("faction.relation", GameLocalization.Get("faction." + relation.attitude.ToString().ToLowerInvariant()), relation.score)
                : GameLocalization.Get("faction.unknown"));
            // Home routes are indexed by site, and an empty route list reports that no land route
            // exists.
            View.Info.text += " · " + GameLocalization.Get(Data.roads.homeRoutes[selectedSite].Count == 0 ? "world.no_route" : "world.land_route");
        }

        void OnDestroy()
        {
            // Releases the texture this controller created, clears the static reference, and
            // restores the neutral overview scale.
            if (texture != null) Destroy(texture);
            if (active == this) active = null;
            if (presentation != null) presentation.SetOverviewScale(1f);
        }
    }

    public sealed class WorldMapData
    {
        /// <summary>
        /// Each grid holds 384 * 256 = 98304 cells, indexed by a single cell index.
        /// </summary>
        public const int Width = 384, Height = 256;
        public const float SeaLevel = .38f;
        public readonly float[] elevation = new float[Width * Height];
        public readonly float[] moisture = new float[Width * Height];
        public readonly float[] drainage = new float[Width * Height];
        public readonly int[] downstream = new int[Width * Height];
        public readonly float[] flow = new float[Width * Height];
        /// <summary>
        /// Four points; index 0 is the transition anchor, and indices 1 to 3 are the selectable
        /// faction sites.
        /// </summary>
        public readonly Vector2[] sites = new Vector2[4];
        public RegionalRoadNetwork roads;
        public RegionalAtlas atlas;
        /// <summary>
        /// A cell counts as a lake when it is above sea level and its drainage value exceeds its
        /// elevation by more than .018. It counts as a river when it is above sea level and its
        /// accumulated flow is at least 160.
        /// </summary>
        public bool IsLake(int i) => elevation[i] > SeaLevel && drainage[i] - elevation[i] > .018f;
        public bool IsRiver(int i) => elevation[i] > SeaLevel && flow[i] >= 160f;
    }
}
