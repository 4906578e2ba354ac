/*
 * Shows a modal chart for picking one of the camps that ExpeditionService exposes and sending the
 * expedition squad to it. The component builds its own overlay canvas in code and keeps references
 * to the labels and clickable rectangles that Refresh rewrites later. Open takes the interaction
 * from PlayerActionCoordinator2D, disables the sandbox overlay and pauses GameTime, and Close
 * undoes each of these, so every successful Open must be matched by a Close. While the chart is
 * open, Update polls the mouse and keyboard directly: a click on a camp marker selects that camp,
 * a click on the depart area tries to depart, and Escape closes the chart. Refresh also runs on
 * every CampaignSession.Changed event while the component is enabled, even when the chart is
 * closed.
 */
using System.Collections.Generic;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Expedition
{
    /// <summary>
    /// Allows only one instance per GameObject, and the canvas it builds is parented under this
    /// object's transform.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettlementCommandTableUI : MonoBehaviour
    {
        /// <summary>
        /// Any of these left unassigned in the scene is looked up with FindAnyObjectByType in
        /// Awake.
        /// </summary>
        [Header("Services")]
        [SerializeField] private ExpeditionService expeditionService;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        [SerializeField] private SettlementSandboxOverlay sandboxOverlay;

        [Header("Presentation")]
        [SerializeField] private TMP_FontAsset bodyFont;
        [SerializeField] private TMP_FontAsset displayFont;
        /// <summary>
        /// Root of the generated canvas and holder of the GameTooltipController;
        /// RebuildVisualHierarchy destroys it and creates a new one.
        /// </summary>
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private TextMeshProUGUI selectedCampLabel;
        [SerializeField] private TextMeshProUGUI selectedCampDetail;
        [SerializeField] private TextMeshProUGUI companyLabel;
        [SerializeField] private TextMeshProUGUI companyMembersLabel;
        [SerializeField] private TextMeshProUGUI consequenceLabel;
        [SerializeField] private TextMeshProUGUI siegeRulesLabel;
        /// <summary>
        /// Each index is both a marker on the map and the camp index passed to ExpeditionService,
        /// so click handling and tooltip registration depend on this order.
        /// </summary>
        [SerializeField] private RectTransform[] campAreas = System.Array.Empty<RectTransform>();
        /// <summary>
        /// Parallel to campAreas: label i sits inside marker i and shows camp i.
        /// </summary>
        [SerializeField] private TextMeshProUGUI[] campLabels = System.Array.Empty<TextMeshProUGUI>();
        [SerializeField] private RectTransform departArea;
        [SerializeField] private TextMeshProUGUI departLabel;
        /// <summary>
        /// Index into campAreas and camp index for the service; Refresh clamps it into
        /// 0..campAreas.Length-1, which gives 0 when there are no areas.
        /// </summary>
        private int selectedCamp;
        private bool isOpen;
        /// <summary>
        /// True only when Open acquired the coordinator, so Close ends only an interaction that
        /// this chart began.
        /// </summary>
        private bool ownsInteraction;
        /// <summary>
        /// Lets Close restore the overlay's earlier enabled state instead of forcing it on.
        /// </summary>
        private bool overlayWasEnabled;
        private static readonly Color Table = Hex("36291F"); private static readonly Color Leather = Hex("6B4930"); private static readonly Color Parchment = Hex("E2C994");
        private static readonly Color ParchmentShade = Hex("C7A86C"); private static readonly Color Ink = Hex("2C2A2A"); private static readonly Color Good = Hex("48765A");
        private static readonly Color Warning = Hex("AA6E35"); private static readonly Color Danger = Hex("9B4943");
        /// <summary>
        /// Taken from an existing visualRoot in Awake or created by RebuildVisualHierarchy; every
        /// tooltip call checks it for null.
        /// </summary>
        private GameTooltipController tooltipController;
        /// <summary>Presentation-only token for the targeting object that opened the camp chart.</summary>
        private ExpeditionCommandTable2D activeCommandTable;

        public bool IsOpen => isOpen;
        /// <summary>
        /// The heading font falls back to the body font; the whole canvas is always rebuilt, so
        /// existing labels are discarded and recreated with the new services and fonts.
        /// </summary>
        public void Configure(ExpeditionService service, PlayerActionCoordinator2D coordinator, SettlementSandboxOverlay overlay, TMP_FontAsset textFont, TMP_FontAsset headingFont)
        { expeditionService = service; actionCoordinator = coordinator; sandboxOverlay = overlay; bodyFont = textFont; displayFont = headingFont != null ? headingFont : textFont; RebuildVisualHierarchy(); }

        /// <summary>Updates the fonts used by labels built later and by the tooltip.</summary>
        public void ConfigureFonts(TMP_FontAsset textFont, TMP_FontAsset headingFont)
        {
            bodyFont = textFont;
            displayFont = headingFont != null ? headingFont : textFont;
            // With no visualRoot the tooltip still receives the font, together with a null canvas.
            var canvas = visualRoot != null ? visualRoot.GetComponent<Canvas>() : null;
            tooltipController?.Configure(canvas, bodyFont);
        }
        /// <summary>
        /// Fills in missing service references, then either rebuilds the canvas or reuses the
        /// tooltip on the existing one, and hides the canvas in both cases.
        /// </summary>
        private void Awake()
        { if (expeditionService == null) expeditionService = FindAnyObjectByType<ExpeditionService>(); if (actionCoordinator == null) actionCoordinator = FindAnyObjectByType<PlayerActionCoordinator2D>(); if (sandboxOverlay == null) sandboxOverlay = FindAnyObjectByType<SettlementSandboxOverlay>();
            if (visualRoot == null
                || consequenceLabel == null
                || siegeRulesLabel == null
                || visualRoot.GetComponent<GameTooltipController>() == null)
            {
                // Scene wiring can be incomplete in prototype/editor instances.
                // Build from this controller so the owned overlay is always
                // active when this component itself is active.
                RebuildVisualHierarchy();
            }
            else
            {
                // Reuse path, taken only when the root, both required labels and the tooltip
                // controller are all present.
                tooltipController = visualRoot.GetComponent<GameTooltipController>();
                tooltipController.Configure(visualRoot.GetComponent<Canvas>(), bodyFont);
            }
            // Hidden on both paths, so only Open makes the chart visible.
            visualRoot?.SetActive(false); }
        /// <summary>
        /// Removing the handler before adding it keeps a single Refresh subscription even if
        /// OnEnable runs more than once.
        /// </summary>
        private void OnEnable() { CampaignSession.Changed -= Refresh; CampaignSession.Changed += Refresh; }
        /// <summary>
        /// Closing here releases the pause, the overlay and the coordinator so a disabled component
        /// does not keep holding them.
        /// </summary>
        private void OnDisable() { CampaignSession.Changed -= Refresh; if (isOpen) Close(); }
        /// <summary>
        /// Runs only while open; the tooltip updates first, Escape wins over clicks in the same
        /// frame, and camp markers are tested before the depart area.
        /// </summary>
        private void Update()
        {
            if (!isOpen) return;
            UpdateTooltip();
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Close(); return; }
            // Only a press in this frame counts, so holding the button does not select or depart
            // again.
            Mouse mouse = Mouse.current; if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            Vector2 point = mouse.position.ReadValue();
            // The first marker that contains the point wins; selecting only refreshes the display
            // and never departs.
            for (int i = 0; i < campAreas.Length; i++) if (Contains(campAreas[i], point)) { selectedCamp = i; Refresh(); return; }
            if (Contains(departArea, point)) TryDepart();
        }

        /// <summary>
        /// Returns true without any side effects when already open, and false when there is no
        /// canvas to show.
        /// </summary>
        public bool Open()
        {
            if (isOpen || visualRoot == null)
                return isOpen;

            // The chart is also a Building Targeting participant. If another
            // modal interaction owns the coordinator, do not pause gameplay or
            // hide the sandbox; this prevents a second UI from opening behind it.
            if (actionCoordinator != null && !actionCoordinator.TryBeginInteraction(this))
                return false;

            // Set only after the coordinator accepted the interaction; with no coordinator there
            // is nothing to end later.
            ownsInteraction = actionCoordinator != null;
            // Captured before the overlay is disabled, otherwise Close would always restore it as
            // disabled.
            overlayWasEnabled = sandboxOverlay != null && sandboxOverlay.enabled;
            if (sandboxOverlay != null)
                sandboxOverlay.enabled = false;
            // The pause is keyed by this component, and Close releases it with the same key.
            GameTime.Pause(this);
            isOpen = true;
            visualRoot.SetActive(true);
            // Refreshes after showing the canvas so the labels match the current campaign state.
            Refresh();
            return true;
        }

        /// <summary>
        /// Opens the orc-camp chart while remembering which command table requested
        /// it, so that a departure can be handed back to that table.
        /// </summary>
        public bool Open(ExpeditionCommandTable2D sourceTable)
        {
            // Stored before Open so it is available once the chart is up; if the chart is already
            // open this replaces the earlier table.
            activeCommandTable = sourceTable;
            bool opened = Open();
            // A refused or impossible open clears the reference so a later departure cannot be
            // handed to a table that never opened the chart.
            if (!opened && !isOpen)
                activeCommandTable = null;
            return opened;
        }
        public void Close()
        {
            if (!isOpen)
                return;

            // Clearing the flag first makes any nested Close call during this teardown return at
            // once.
            isOpen = false;
            // The tooltip is hidden before its canvas is deactivated.
            tooltipController?.HideImmediate();
            visualRoot?.SetActive(false);
            GameTime.Release(this);
            if (sandboxOverlay != null)
                sandboxOverlay.enabled = overlayWasEnabled;
            // The coordinator is released only when this chart took it in Open.
            if (ownsInteraction)
            {
                actionCoordinator?.EndInteraction(this);
                ownsInteraction = false;
            }
        }

        /// <summary>
        /// Can also be run from the Inspector context menu in edit mode, where DestroyImmediate is
        /// used because Destroy is for play mode.
        /// </summary>
        [ContextMenu("Rebuild Visual Hierarchy")]
        public void RebuildVisualHierarchy()
        {
            if (visualRoot != null) { if (Application.isPlaying) Destroy(visualRoot); else DestroyImmediate(visualRoot); }
            // The Image on the root is the stretched backdrop behind the whole chart.
            var root = new GameObject("Command Table Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(Image));
            // The Screen Space Overlay canvas with a sorting order of 850 is drawn above overlay
            // canvases that have a lower order.
            root.transform.SetParent(transform, false); var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 850;
            tooltipController = root.AddComponent<GameTooltipController>();
            tooltipController.Configure(canvas, bodyFont);
            // Scales against a 960×540 reference with width and height weighted equally, so the
            // fixed pixel layout below keeps its proportions.
            var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(960f, 540f); scaler.matchWidthOrHeight = .5f;
            visualRoot = root; var rect = root.GetComponent<RectTransform>(); Stretch(rect); root.GetComponent<Image>().color = new Color(Table.r, Table.g, Table.b, .97f);
            // The leather frame is centred, the map is shifted left and the orders panel, placed
            // below, sits on the right at x = 300; all positions are offsets from the parent's
            // centre.
            var leather = Panel(rect, "Leather Map Frame", new Vector2(900f, 500f), Vector2.zero, Leather); var map = Panel(leather, "Western March Map", new Vector2(610f, 440f), new Vector2(-125f, -5f), Parchment);
            Label(map, GameLocalization.Get("campaign.western_border"), 26f, true, Ink, new Vector2(520f, 42f), new Vector2(0f, 182f)); Label(map, GameLocalization.Get("expedition.border_road"), 10f, false, new Color(Ink.r,Ink.g,Ink.b,.7f), new Vector2(300f,24f), new Vector2(0,150));
            // Three route segments run from the village point to camp 1, then to camp 2 and camp
            // 3; their end points match the positions array below.
            Line(map, new Vector2(-225f, -135f), new Vector2(-60f, 5f)); Line(map, new Vector2(-60f, 5f), new Vector2(105f, 92f)); Line(map, new Vector2(105f, 92f), new Vector2(225f, 125f));
            Label(map, GameLocalization.Get("expedition.village_name"), 11f, true, Good, new Vector2(120f,24f), new Vector2(-225f,-155f));
            // The order of these positions sets the camp indices, and the arrays are resized to
            // match, so the chart always has three markers.
            var positions = new[] { new Vector2(-60f,5f), new Vector2(105f,92f), new Vector2(225f,125f) }; campAreas = new RectTransform[positions.Length]; campLabels = new TextMeshProUGUI[positions.Length];
            // Markers are numbered from 1 for display; the first marker is tinted Warning and the
            // others Danger.
            for (int i = 0; i < positions.Length; i++) { var area = Panel(map, $"Camp Marker {i+1}", new Vector2(126f,64f), positions[i], i == 0 ? Warning : Danger); campAreas[i] = area; campLabels[i] = Label(area, GameLocalization.Format("expedition.camp_number", i + 1), 10f, true, Color.white, new Vector2(112f,48f), Vector2.zero); }
            // The siege rules box is a child of the map, not of the orders panel.
            var orders = Panel(leather, "Expedition Orders", new Vector2(245f,440f), new Vector2(300f,-5f), ParchmentShade); var siegeArea = Panel(map, "Siege Rules", new Vector2(340f, 98f), new Vector2(110f, -151f), ParchmentShade);
            siegeRulesLabel = Label(siegeArea, GameLocalization.Get("expedition.siege_rules"), 12f, false, Ink, new Vector2(316f, 82f), Vector2.zero);
            Label(orders, GameLocalization.Get("expedition.title"), 20f, true, Ink, new Vector2(210f,34f), new Vector2(0f,184f)); selectedCampLabel = Label(orders, GameLocalization.Get("expedition.choose_target"), 13f, true, Ink, new Vector2(205f,42f), new Vector2(0,132)); selectedCampDetail = Label(orders, GameLocalization.Get("expedition.map_hint"), 10f, false, Ink, new Vector2(205f,92f), new Vector2(0,67));
            companyLabel = Label(orders, GameLocalization.Get("expedition.squad"), 12f, true, Ink, new Vector2(205f,28f), new Vector2(0,2)); companyMembersLabel = Label(orders, GameLocalization.Get("expedition.no_unit"), 9f, false, Ink, new Vector2(205f,96f), new Vector2(0,-62));
            consequenceLabel = Label(orders, GameLocalization.Get("expedition.default_consequence"), 9f, true, Warning, new Vector2(205f,38f), new Vector2(0,-127));
            departArea = Panel(orders, "Depart Button", new Vector2(205f,62f), new Vector2(0f,-176f), Good); departLabel = Label(departArea, GameLocalization.Get("expedition.depart"), 12f, true, Color.white, new Vector2(185f,42f), Vector2.zero);
            for (int campIndex = 0; campIndex < campAreas.Length; campIndex++)
            {
                // A per-iteration copy is needed because all lambdas would otherwise share the for
                // variable and read its final value, 3, which is past the last marker.
                int captured = campIndex;
                tooltipController.Register(campAreas[campIndex], () => BuildCampTooltip(captured));
            }
            // Tooltip content is built by callbacks at hover time, so it reflects the current
            // state without waiting for a Refresh.
            tooltipController.Register(companyMembersLabel.rectTransform, BuildSquadTooltip);
            tooltipController.Register(departArea, BuildDepartureTooltip);
            // New instances must remain inert until the owner opens them.
            root.SetActive(Application.isPlaying && isOpen);
        }
        /// <summary>
        /// Can run while the chart is closed and updates labels regardless; the consequence label
        /// is set first and then replaced by the blocking reason when departure is not possible.
        /// </summary>
        public void Refresh()
        {
            Set(siegeRulesLabel, GameLocalization.Get("expedition.siege_rules"));
            // With no service, every camp reads as Locked and unknown below.
            if (expeditionService == null) expeditionService = FindAnyObjectByType<ExpeditionService>(); selectedCamp = Mathf.Clamp(selectedCamp, 0, Mathf.Max(0, campAreas.Length - 1));
            // Each camp label shows the name and status, or an unknown-camp text when the service
            // has no camp at that index.
            for (int i = 0; i < campLabels.Length; i++) { var camp = expeditionService?.GetCamp(i); var campStatus = expeditionService != null ? expeditionService.GetCampStatus(i) : CampProgressStatus.Locked; Set(campLabels[i], camp != null ? $"{camp.DisplayName}\n{FormatStatus(campStatus)}" : GameLocalization.Get("expedition.unknown_camp")); }
            var selected = expeditionService?.GetCamp(selectedCamp); var status = expeditionService != null ? expeditionService.GetCampStatus(selectedCamp) : CampProgressStatus.Locked;
            Set(selectedCampLabel, selected != null ? selected.DisplayName : GameLocalization.Get("expedition.choose_target"));
            // Shows threat, status, duration and expected enemy count for the selected camp, or a
            // no-report text when there is no camp.
            Set(selectedCampDetail, selected != null ? GameLocalization.Format("expedition.selected_details", selected.ThreatLabel, FormatStatus(status), selected.DurationDays, selected.ExpectedEnemyCount) : GameLocalization.Get("expedition.no_report"));
            var squad = CampaignSession.GetExpeditionSquad();
            Set(companyLabel, GameLocalization.Format("expedition.squad_count", squad.Count, 4));
            Set(companyMembersLabel, squad.Count == 0 ? GameLocalization.Get("expedition.no_unit") : string.Join("\n", BuildSquadLines(squad)));
            Set(consequenceLabel, BuildExpeditionConsequence(selected));
            // Red when the selected camp's victory would trigger a siege, amber otherwise; a
            // blocked departure overrides this further down.
            if (consequenceLabel != null) consequenceLabel.color = WillTriggerSiege(selected) ? Danger : Warning;
            // Preset so that a prompt is shown when the service is missing; the && skips
            // CanStartCamp in that case and leaves this text unchanged.
            string reason = GameLocalization.Get("expedition.choose_first");
            bool canDepart = expeditionService != null && expeditionService.CanStartCamp(selectedCamp, out reason);
            // A cleared camp that can still start shows the raid-again text instead of the plain
            // depart text.
            Set(departLabel, canDepart ? GameLocalization.Get(status == CampProgressStatus.Cleared ? "expedition.raid_again" : "expedition.depart") : GameLocalization.Get("expedition.depart_blocked"));
            if (!canDepart)
            {
                Set(consequenceLabel, reason);
                consequenceLabel.color = Danger;
            }
            var buttonImage = departArea != null ? departArea.GetComponent<Image>() : null;
            // Greys out the button only visually; the click still reaches TryDepart, which checks
            // again.
            if (buttonImage != null) buttonImage.color = canDepart ? Good : new Color(Ink.r, Ink.g, Ink.b, .45f);
        }
        /// <summary>
        /// Checks CanStartCamp again because state may have changed since the last Refresh, and on
        /// failure refreshes to show the current reason.
        /// </summary>
        private void TryDepart()
        {
            if (expeditionService == null || !expeditionService.CanStartCamp(selectedCamp, out _)) { Refresh(); return; }
            // Copied before Close, which keeps the field, so the departure goes to the table that
            // opened the chart.
            ExpeditionCommandTable2D returnTarget = activeCommandTable;
            // The chart releases its pause, overlay and interaction before the departure request
            // is issued.
            Close();
            expeditionService.TryRequestCampDeparture(selectedCamp, returnTarget);
        }
        private void UpdateTooltip()
        {
            Mouse mouse = Mouse.current;
            // Hides the tooltip at once when there is no controller or no mouse.
            if (tooltipController == null || mouse == null) { tooltipController?.HideImmediate(); return; }
            tooltipController.UpdatePointer(mouse.position.ReadValue(), null, isOpen);
        }
        /// <summary>
        /// The tone maps Available to Warning, Cleared to Positive and every other status to
        /// Inactive.
        /// </summary>
        private TooltipContent BuildCampTooltip(int campIndex)
        {
            OrcCampDefinition camp = expeditionService?.GetCamp(campIndex);
            if (camp == null) return new TooltipContent(GameLocalization.Get("expedition.unknown_camp"), GameLocalization.Get("expedition.unknown_intel"), string.Empty, TooltipTone.Inactive);
            CampProgressStatus status = expeditionService.GetCampStatus(campIndex);
            TooltipTone tone = status == CampProgressStatus.Available ? TooltipTone.Warning : (status == CampProgressStatus.Cleared ? TooltipTone.Positive : TooltipTone.Inactive);
            // Locked camps show the prerequisite text, and all others show the kill-experience
            // text.
            string requirement = status == CampProgressStatus.Locked
                ? GameLocalization.Get("expedition.prerequisite")
                : GameLocalization.Get("expedition.kill_experience");
            string reward;
            // Tiers other than the two named ones all use the warlord siege effect text.
            switch (camp.Tier)
            {
                case OrcCampTier.RiverOutpost: reward = GameLocalization.Get("expedition.siege_effect_outpost_persistent"); break;
                case OrcCampTier.AshenCamp: reward = GameLocalization.Get("expedition.siege_effect_ashen_persistent"); break;
                default: reward = GameLocalization.Get("expedition.siege_effect_warlord_persistent"); break;
            }
            string loot = status == CampProgressStatus.Cleared ? GameLocalization.Get("expedition.repeat_available") : GameLocalization.Get("expedition.kill_loot_kept");
            return new TooltipContent(camp.DisplayName, GameLocalization.Format("expedition.camp_tooltip", camp.ThreatLabel, camp.ExpectedEnemyCount, camp.DurationDays, requirement), loot + "\n" + reward, tone);
        }
        private TooltipContent BuildSquadTooltip()
        {
            IReadOnlyList<CampaignUnitState> squad = CampaignSession.GetExpeditionSquad();
            // A unit can count in both totals; null entries are skipped here but still included in
            // squad.Count.
            int injured = 0, blocked = 0;
            foreach (CampaignUnitState unit in squad)
            {
                if (unit == null) continue;
                if (unit.condition != CampaignUnitCondition.Normal) injured++;
                if (!unit.CanDeploy) blocked++;
            }
            return new TooltipContent(GameLocalization.Get("expedition.current_squad"), GameLocalization.Format("expedition.squad_tooltip", squad.Count, 4, injured), blocked > 0 ? GameLocalization.Format("expedition.blocked_members", blocked) : GameLocalization.Get("expedition.adjust_squad"), blocked > 0 ? TooltipTone.Warning : TooltipTone.Neutral);
        }
        private TooltipContent BuildDepartureTooltip()
        {
            // Uses the current selection, so hovering the button always describes the selected
            // camp.
            OrcCampDefinition camp = expeditionService?.GetCamp(selectedCamp);
            if (camp == null) return new TooltipContent(GameLocalization.Get("expedition.depart"), GameLocalization.Get("expedition.choose_first"), string.Empty, TooltipTone.Inactive);
            // For example, on day 5 with a camp lasting 3 days the tooltip reports leaving on day
            // 5 and returning on day 8.
            int outboundDay = ResolveCurrentDay();
            int returnDay = outboundDay + camp.DurationDays;
            bool siege = WillTriggerSiege(camp);
            // A blocked departure shows its reason in a Danger tooltip before any siege warning is
            // considered.
            if (!expeditionService.CanStartCamp(selectedCamp, out string reason)) return new TooltipContent(GameLocalization.Get("expedition.depart_blocked"), reason, string.Empty, TooltipTone.Danger);
            return new TooltipContent(GameLocalization.Format("expedition.depart_title", camp.DisplayName), GameLocalization.Format("expedition.depart_days", outboundDay, returnDay, camp.DurationDays), siege ? GameLocalization.Get("expedition.siege_warning") : GameLocalization.Get("expedition.no_siege_on_return"), siege ? TooltipTone.Warning : TooltipTone.Positive);
        }

        /// <summary>
        /// Explains the authoritative campaign-day arithmetic before the
        /// expedition leaves the running settlement. The duration itself is
        /// camp-specific.
        /// </summary>
        private string BuildExpeditionConsequence(OrcCampDefinition camp)
        {
            // Without a selected camp there is no duration to report, so a prompt to choose one is
            // shown.
            if (camp == null) return GameLocalization.Get("expedition.choose_for_duration");
            // Uses the same arithmetic as the departure tooltip: current day plus camp duration.
            int returnDay = ResolveCurrentDay() + camp.DurationDays;
            return WillTriggerSiege(camp)
                ? GameLocalization.Format("expedition.consequence_siege", camp.DurationDays, returnDay)
                : GameLocalization.Format("expedition.consequence", camp.DurationDays, returnDay);
        }

        /// <summary>
        /// Shared by Refresh and both tooltip builders, so the label colour, the consequence text
        /// and the tooltip agree.
        /// </summary>
        private static bool WillTriggerSiege(OrcCampDefinition camp)
        {
            return CampaignSession.WillCampVictoryTriggerSiege(camp);
        }

        /// <summary>
        /// A missing settlement, or a day below 1, counts as day 1.
        /// </summary>
        private static int ResolveCurrentDay() => Mathf.Max(1, CampaignSession.Settlement?.day ?? 1);
        /// <summary>
        /// Lazily yields one line per squad member, consumed by string.Join in Refresh.
        /// </summary>
        private static IEnumerable<string> BuildSquadLines(IReadOnlyList<CampaignUnitState> squad)
        {
            foreach (CampaignUnitState unit in squad)
            {
                var def = CampaignSession.GetUnitDefinition(unit.archetypeId);
                // An archetype with no definition falls back to a generic unit name.
                string name = def != null ? def.DisplayName : GameLocalization.Get("company.unit");
                yield return GameLocalization.Format("expedition.unit_line", 
                    GameLocalization.TranslateCallsign(unit.callsign), unit.level, name);
            }
        }
        /// <summary>
        /// Any status other than Available or Cleared is shown as locked.
        /// </summary>
        private static string FormatStatus(CampProgressStatus status) => status == CampProgressStatus.Available ? GameLocalization.Get("expedition.status_available") : status == CampProgressStatus.Cleared ? GameLocalization.Get("expedition.status_cleared") : GameLocalization.Get("expedition.status_locked");
        /// <summary>
        /// A null area never matches; no camera is passed, which fits the overlay canvas built
        /// above.
        /// </summary>
        private static bool Contains(RectTransform area, Vector2 point) => area != null && RectTransformUtility.RectangleContainsScreenPoint(area, point);
        /// <summary>
        /// New RectTransforms keep their default centre anchors, so the position is an offset from
        /// the parent's centre.
        /// </summary>
        private static RectTransform Panel(Transform parent, string name, Vector2 size, Vector2 position, Color color) { var go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false); var rect = go.GetComponent<RectTransform>(); rect.sizeDelta = size; rect.anchoredPosition = position; go.GetComponent<Image>().color = color; return rect; }
        /// <summary>
        /// The GameObject is named after its text; raycastTarget is off because clicks are resolved
        /// in Update by rectangle tests.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string value, float size, bool bold, Color color, Vector2 rectSize, Vector2 position)
        {
            var go = new GameObject(value, typeof(RectTransform), typeof(TextMeshProUGUI)); go.transform.SetParent(parent, false); var text = go.GetComponent<TextMeshProUGUI>();
            text.text = value;
            // Bold labels use the display font when it is set; all other labels use the body font.
            text.font = RuntimeFontService.Resolve(bold && displayFont != null ? displayFont : bodyFont);
            text.fontSize = size;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.raycastTarget = false;
            text.rectTransform.sizeDelta = rectSize;
            text.rectTransform.anchoredPosition = position;
            return text;
        }
        /// <summary>
        /// Stretches a 4-unit bar between two points: from (-225,-135) to (-60,5) the delta is
        /// (165,140), giving a length of about 216.4, centred at (-142.5,-65) and rotated about
        /// 40.3°.
        /// </summary>
        private static void Line(Transform parent, Vector2 from, Vector2 to) { var delta = to - from; var line = Panel(parent, "Route", new Vector2(delta.magnitude, 4f), (from + to) * .5f, new Color(Ink.r, Ink.g, Ink.b, .45f)); line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg); }
        /// <summary>
        /// Anchors the rect to the parent's corners with zero offsets so it fills the parent.
        /// </summary>
        private static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero; }
        /// <summary>
        /// Ignores missing labels and writes an empty string instead of null.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value) { if (label != null) label.text = value ?? string.Empty; }
        /// <summary>
        /// Adds the leading # that ColorUtility expects; the success flag of the parse is not
        /// checked.
        /// </summary>
        private static Color Hex(string value) { ColorUtility.TryParseHtmlString("#" + value, out Color color); return color; }
    }
}
