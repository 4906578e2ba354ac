/*
 * Builds the commander's whole screen-space HUD in code and then refreshes it every frame from the
 * controller and static game state. Configure must run first: it creates the overlay canvas and
 * every widget, and Update does nothing until the controller and root canvas exist. Each Update
 * then sets text, visibility, colours and layout for the selection card, top bar, food card,
 * designation status, world notices and bottom dock, in a fixed order where later layout reads the
 * visibility set just before it. Clicks go to the controller or to static panel Open methods. The
 * HUD's own state is limited to toast and highlight timers, cached service lookups and a few
 * "announced" flags it writes back into campaign data.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Settlement.Guidance;
using TopDownActionRPG.UI;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.WorldEvents;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;

namespace TopDownActionRPG.Commander
{
    /// <summary>Thin player command view. It owns presentation and forwards decisions to gameplay systems.</summary>
    public sealed class CommanderHud2D : MonoBehaviour
    {
        private Button caravanNotice;
        private TextMeshProUGUI caravanNoticeText;
        /// <summary>
        /// Unscaled-time deadline for the caravan highlight colour, set ten seconds ahead the first
        /// time an incoming caravan is announced. Unscaled time keeps the highlight running while
        /// the simulation is paused.
        /// </summary>
        private float caravanHighlightUntil;
        /// <summary>
        /// The bottom dock component created by BuildBottomDock. It is null until Configure
        /// finishes, and ToggleDock, RefreshBottomDock and TryHandleCardEscape check for that.
        /// </summary>
        private SettlementCardMenu2D cardMenu;
        private BuildingPlacementController2D dockPlacement;
        /// <summary>
        /// Id of the last page opened through OpenCardPage, or null. A second request for the same
        /// id while a dock panel is still open is treated as a close. Branch toggles and "close"
        /// reset it.
        /// </summary>
        private string activeDock;
        /// <summary>
        /// Full multi-line season, food, heating and reserve report, captured each Update before
        /// the visible food card is cut down to one line. The food card tooltip shows this longer
        /// text.
        /// </summary>
        private string seasonReportDetails;
        private RectTransform cropPicker;
        private TextMeshProUGUI cropPickerTitle;
        private TextMeshProUGUI cropPickerEmpty;
        private Button fieldExpandButton;
        private Button fieldShrinkButton;
        private Button cropPickerCancel;
        private Button immigrationNotice;
        private TextMeshProUGUI immigrationNoticeText;
        private Button familyNotice;
        private TextMeshProUGUI familyNoticeText;
        private TextMeshProUGUI populationSummary;
        private TextMeshProUGUI moodSummary;
        private Image averageMoodIcon;
        private TextMeshProUGUI eventsText;
        private TextMeshProUGUI eventToastText;
        private Button eventToast;
        private Button armyNotice;
        /// <summary>
        /// Notices in stacking order; LayoutWorldNotices places the visible ones top to bottom in
        /// exactly this array order.
        /// </summary>
        private Button[] worldNotices;
        private TextMeshProUGUI armyText;
        /// <summary>
        /// Inbox id of the world event currently owning the shared toast slot; it stays set after
        /// expiry and is only replaced when a newer event is announced.
        /// </summary>
        private string toastId;
        /// <summary>
        /// True while the shared toast slot shows a Lord Court case rather than a world event; it
        /// changes both what clicking the toast does and what text it shows.
        /// </summary>
        private bool toastCourt;
        /// <summary>
        /// Unscaled-time expiry of the shared toast slot; a new toast may only claim the slot once
        /// this has passed, and clicking the toast sets it to zero.
        /// </summary>
        private float toastUntil;
        /// <summary>
        /// Unscaled-time deadline for the brighter army-notice colour, pushed ten seconds ahead
        /// whenever a raid departure or its arrival in combat is first seen.
        /// </summary>
        private float threatHighlightUntil;
        private CommanderController2D controller;
        private ProductionInspector2D productionInspector;
        private GameObject root;
        private GameObject details;
        private GameObject designationStatus;
        private TextMeshProUGUI designationStatusText;
        private TextMeshProUGUI designationExitText;
        private VillageWorkforceManager2D workforce;
        private SettlementDailyUpkeep2D upkeep;
        private VillageLogisticsService2D foodLogistics;
        /// <summary>
        /// Last polled quantity of food lying on the ground during the founding camp; it is zeroed
        /// once the camp is settled.
        /// </summary>
        private int groundFood;
        /// <summary>
        /// Next unscaled time at which groundFood may be re-read, so the logistics query runs at
        /// most four times per second.
        /// </summary>
        private float nextGroundFoodCheck;
        private TextMeshProUGUI seasonFoodText;
        private TextMeshProUGUI tradeText;
        private TextMeshProUGUI immigrationText;
        private SettlementImmigrationController2D immigrationController;
        private SettlementTradeController2D tradeController;
        /// <summary>
        /// Label reads this font, so Configure resolves it before any widget is created.
        /// </summary>
        private TMP_FontAsset font;
        /// <summary>
        /// Per-HUD copy of the font material with the outline keyword enabled. Label applies it to
        /// every text it creates, and OnDestroy destroys it.
        /// </summary>
        private Material hudTextMaterial;
        private TextMeshProUGUI title;
        private TextMeshProUGUI body;
        private TextMeshProUGUI actionText;
        private TextMeshProUGUI buildText;
        private TextMeshProUGUI bookText;
        private TextMeshProUGUI dayText;
        private TextMeshProUGUI warehouseText;
        private TextMeshProUGUI clockText;
        private TextMeshProUGUI constructionPauseText;
        private TextMeshProUGUI workforceTitleText;
        private Image portrait;
        private CardPanelGraphic detailFrame;
        private Button action;
        private Button moodButton;
        private TextMeshProUGUI moodButtonText;
        private Button[] designationButtons;
        private Button[] selectedResourceButtons;
        private Button constructionPauseButton;
        private Button improvementButton;
        private TextMeshProUGUI improvementText;
        private Button managedWorkCancelButton;
        private Button[] constructionPriorityButtons;
        /// <summary>
        /// One button per crop in the catalogue, sized in Configure. Button i maps to the i-th
        /// entry of the selected farm zone's available crops.
        /// </summary>
        private Button[] fieldCropButtons;
        private Button[] speedButtons;
        private Button[] workforceDecreaseButtons;
        private Button[] workforceIncreaseButtons;
        private TextMeshProUGUI[] workforceRoleLabels;
        private TextMeshProUGUI[] workforceCountLabels;
        private Button[] workforceToolButtons;
        private TextMeshProUGUI[] workforceToolLabels;
        private CivilianToolDistributor2D toolDistributor;

        /// <summary>
        /// The button is created at the origin; LayoutWorldNotices gives it its real top-right
        /// position. It starts hidden until RefreshCaravanNotice finds a notice, and a click asks
        /// the trade controller to locate the caravan.
        /// </summary>
        private void BuildCaravanNotice()
        {
            caravanNotice = Button(root.transform, new Vector2(150, 66), Vector2.zero, delegate { tradeController?.Locate(); }, out caravanNoticeText);
            caravanNotice.name = "Caravan Arrival Notice";
            caravanNoticeText.enableAutoSizing = true;
            caravanNoticeText.fontSizeMin = 10;
            caravanNoticeText.fontSizeMax = 12;
            caravanNotice.gameObject.SetActive(false);
        }

        /// <summary>
        /// Chooses between two texts. While the global trade phase is Absent and an incoming
        /// caravan exists, it shows a countdown to arrival. Otherwise it shows the local visit
        /// stage. It returns before any text work while the controller has no notice.
        /// </summary>
        private void RefreshCaravanNotice()
        {
            if (caravanNotice == null) return;
            // The trade controller is looked up lazily and searched again on each call while it is
            // still missing.
            tradeController ??= FindAnyObjectByType<SettlementTradeController2D>();
            bool visible = tradeController?.HasNotice == true;
            caravanNotice.gameObject.SetActive(visible);
            if (!visible) return;
            var incoming = tradeController.Incoming;
            if (incoming != null && SettlementTrade.State.phase == CaravanPhase.Absent)
            {
                // The flag is stored on the incoming caravan data itself, so the ten-second
                // highlight fires once per caravan rather than every frame.
                if (!incoming.approachAnnounced)
                {
                    incoming.approachAnnounced = true;
                    caravanHighlightUntil = Time.unscaledTime + 10;
                }
                // Remaining minutes, rounded up and never negative, passed as hours and minutes.
                // For example arrival 1000 and now 875 gives 125, formatted as 2 and 5.
                int minutes = Mathf.Max(0, Mathf.CeilToInt((float)(incoming.arrivalMinute - tradeController.AbsoluteMinute)));
                caravanNoticeText.text = GameLocalization.Format("caravan.notice_incoming",
                    FactionRelations.Name(incoming.factionId), minutes / 60, minutes % 60);
            }
            else
            {
                var state = SettlementTrade.State;
                // The stage key is "caravan.stage." followed by the visit stage name. It falls
                // back to WaitingForSite when there is no local visit.
                string stage = GameLocalization.Get("caravan.stage." + (state.localVisit?.stage ?? CaravanVisitStage.WaitingForSite));
                // While trading, a departure fewer than 240 absolute minutes away replaces the
                // stage text with the depart-soon line.
                if (state.phase == CaravanPhase.Trading &&
                    CaravanVisitRules.Departure(state) - tradeController.AbsoluteMinute < 240)
                    stage = GameLocalization.Get("caravan.depart_soon");
                caravanNoticeText.text = GameLocalization.Format("caravan.notice_local", FactionRelations.Name(state.factionId), stage);
            }
            // The highlight colour is shown only while the announcement deadline has not passed.
            // Otherwise the notice returns to its resting colour.
            caravanNotice.GetComponent<Image>().color = Time.unscaledTime < caravanHighlightUntil
                ? new Color(0.54f, 0.39f, 0.14f, 0.98f)
                : new Color(0.23f, 0.34f, 0.27f, 0.96f);
        }

        /// <summary>The only active bottom command family in the foundation.</summary>
        public SettlementCardMenu2D CardMenu => cardMenu;

        /// <summary>True when the self-contained bottom dock is the current primary HUD surface.</summary>
        public bool IsBottomDockVisible => cardMenu != null && cardMenu.gameObject.activeInHierarchy;

        /// <summary>
        /// True when any page the dock can open is showing. The world-event inbox counts only while
        /// the world map is not also open. ToggleDock, OpenCardPage and Update use it so that a
        /// dock page does not count as a blocking modal. The warehouse check runs a scene search on
        /// every evaluation.
        /// </summary>
        private bool DockPanelOpen =>
            (WorldEventInbox2D.IsOpen && !WorldMapController2D.IsOpen) ||
            WorkforcePanel2D.IsOpen || MilitaryPopulationPanel2D.IsOpen ||
            ResearchPanel2D.IsOpen || TradePanel2D.IsOpen ||
            ImmigrationPanel2D.IsOpen ||
            FindAnyObjectByType<UI.WarehousePanel2D>()?.IsOpen == true;

        /// <summary>
        /// Must run after the other Configure builders, because it hides the legacy build, book,
        /// day, warehouse and workforce widgets through their text labels. It also hides the top
        /// buttons by name and the designation toolbar through the first button's parent.
        /// </summary>
        private void BuildBottomDock()
        {
            dockPlacement = FindAnyObjectByType<BuildingPlacementController2D>();
            foreach (var legacyCategory in new TextMeshProUGUI[]
            {
                buildText, bookText, dayText, warehouseText, workforceTitleText
            }) legacyCategory.transform.parent.gameObject.SetActive(false);

            // Transform.Find only searches direct children, which is where Configure and
            // BuildWorldEvents placed these named buttons; a missing one is skipped.
            foreach (var path in new[]
            {
                "Open Research Button", "Open Trade Button", "Open Immigration Button",
                "Open World Events Button"})
                root.transform.Find(path)?.gameObject.SetActive(false);
            designationButtons[0].transform.parent.gameObject.SetActive(false);
            // The dock is parented to this HUD's own transform, not to the canvas root. Hiding
            // root in Update therefore does not hide it, and OnDestroy destroys it separately.
            var dockObject = new GameObject(
                "Settlement Card Menu", typeof(RectTransform));
            dockObject.transform.SetParent(transform, false);
            cardMenu = dockObject.AddComponent<SettlementCardMenu2D>();
            // OpenCardPage is handed to the menu as its callback, so page ids chosen inside the
            // dock come back through the same close-or-open logic as ToggleDock.
            cardMenu.Configure(controller, dockPlacement, workforce, font, OpenCardPage);
        }

        /// <summary>
        /// Closes every panel the dock can open, then leaves building placement and resource
        /// designation. Every branch or page switch therefore starts from an empty screen.
        /// </summary>
        private void CloseDockPages()
        {
            SettlementMeleeHud2D.CloseResolved();
            FindAnyObjectByType<WorkforcePanel2D>()?.Close();
            FindAnyObjectByType<MilitaryPopulationPanel2D>()?.Close();
            FindAnyObjectByType<ResearchPanel2D>()?.Close();
            FindAnyObjectByType<UI.WarehousePanel2D>()?.Close();
            FindAnyObjectByType<TradePanel2D>()?.Close();
            FindAnyObjectByType<ImmigrationPanel2D>()?.Close();
            WorldEventInbox2D.Active?.Close();
            dockPlacement.ExitBuildMode();
            controller.CancelResourceDesignationMode();
        }

        /// <summary>Toggles the visible bottom command family.</summary>
        public void ToggleDock(string id)
        {
            // Requests are ignored while the dock is missing, during tactical play, while a melee
            // has turns, or while a modal is open that is not one of the dock's own pages. The
            // four branch ids are opened inside the card menu; every other id is a page.
            if (cardMenu == null || controller.IsTactical || (SettlementMeleeController2D.Active?.Turns != null) || (controller.IsModalOpen && !DockPanelOpen)) return;
            if (id == "build" || id == "work" || id == "orders" || id == "research")
            {
                CloseDockPages();
                activeDock = null;
                cardMenu.ToggleBranch(id);
                return;
            }
            // Page ids go straight to OpenCardPage, which also decides whether the request closes
            // the page.
            OpenCardPage(id);
        }

        private void OpenCardPage(string id)
        {
            // Example: the first "trade" request opens the trade panel and stores "trade". A
            // second request while it is open closes everything and clears activeDock. If the
            // player closed it some other way, DockPanelOpen is false and the page opens again. An
            // unknown id closes all pages and is still stored.
            bool close = id == "close" || (activeDock == id && DockPanelOpen);
            CloseDockPages();
            activeDock = close ? null : id;
            if (close) return;
            // The guide records opening the stock page before the warehouse toggles.
            if (id == "stock") VillageGuideController2D.Record("open_stock");
            switch (id)
            {
                case "work_overview": WorkforcePanel2D.Open(); break;
                case "research_overview": ResearchPanel2D.Open(); break;
                case "military":
                    // A running settlement melee takes over the military page with its own HUD.
                    // Otherwise the military population panel opens.
                    var melee = FindAnyObjectByType<SettlementMeleeController2D>();
                    if (melee?.IsRunning == true) SettlementMeleeHud2D.Open(melee);
                    else MilitaryPopulationPanel2D.Open();
                    break;
                case "stock": controller.ToggleWarehouse(); break;
                case "trade": TradePanel2D.Open(); break;
                case "immigration": ImmigrationPanel2D.Open(); break;
                case "map": FindAnyObjectByType<WorldMapController2D>()?.Toggle(); break;
                case "book": controller.OpenBook(); break;
                case "events": WorldEventInbox2D.OpenInbox(); break;
            }
        }

        /// <summary>Composite dock first gives Structure and Work a chance to close their active card.</summary>
        public bool TryHandleCardEscape() => cardMenu != null && cardMenu.HandleEscape();

        /// <summary>Opens the catalogue and selects one definition for map placement.</summary>
        public bool SelectCardBuilding(BuildingDefinition definition)
        {
            // The building id is passed as the branch to open, and the return value is whatever
            // the menu's selection reports for the definition.
            CloseDockPages();
            cardMenu.OpenBranch(definition?.BuildingId);
            return cardMenu.SelectBuilding(definition);
        }

        /// <summary>
        /// Opens one dock branch by id after clearing all pages and tools.
        /// </summary>
        public void RevealCard(string id)
        {
            CloseDockPages();
            cardMenu.OpenBranch(id);
        }

        private void RefreshBottomDock()
        {
            if (cardMenu == null) return;
            // While a selection card shows and the Work branch is closed, the dock keeps 350
            // reference units on the right free for it. The value is converted to pixels by the
            // canvas scale factor, so a scale of 1.6 reserves 560.
            cardMenu.RightReserved = controller.Selected != null && !cardMenu.IsWorkOpen ?
                350f * root.GetComponent<Canvas>().scaleFactor : 0f;
            var guide = controller.GetComponent<VillageGuideController2D>();
            // The root's active state is passed in because the dock lives outside the root and
            // must learn from this call that the HUD is hidden. The guide's suggested dock and
            // work clearance default to null and zero.
            cardMenu.Tick(root.activeSelf, guide?.SuggestedDock, guide?.WorkClearancePixels ?? 0f);
        }

        /// <summary>
        /// Creates the crop picker anchored at the bottom left, with one button per catalogue crop
        /// recorded in planningCrops. It also places the expand and shrink buttons on the selection
        /// card. The picker starts hidden; RefreshFarmPlanning shows it.
        /// </summary>
        private void BuildFarmPlanning()
        {
            cropPicker = Panel(root.transform, new Vector2(260, 260), Vector2.zero);
            cropPicker.name = "Farm Crop Picker";
            var image = cropPicker.GetComponent<Image>();
            image.color = new Color(0.055f, 0.07f, 0.085f, 0.98f);
            image.raycastTarget = true;
            cropPicker.anchorMin = cropPicker.anchorMax = cropPicker.pivot = Vector2.zero;
            cropPicker.anchoredPosition = new Vector2(20, 92);
            cropPickerTitle = Label(cropPicker, new Vector2(236, 28), Vector2.zero, 16f);
            cropPickerEmpty = Label(cropPicker, new Vector2(236, 36), new Vector2(12, 48), 12f);
            foreach (var crop in CropCatalog.Load().Crops)
            {
                // The foreach variable is captured fresh on each iteration, so each button chooses
                // its own crop.
                var option = Button(cropPicker, new Vector2(236, 30), Vector2.zero, () => controller.ChooseFarmCrop(crop), out var label);
                option.name = "Plan crop " + crop.CropId;
                planningCrops.Add((crop, option, label));
            }
            cropPickerCancel = Button(cropPicker, new Vector2(236, 28), new Vector2(12, 12), controller.CancelResourceDesignationMode, out _);
            // Expand passes false and shrink passes true to the same resize call.
            // LayoutSelectionDetails sets their vertical position, and the x offsets shown here
            // are kept.
            fieldExpandButton = Button(details.transform, new Vector2(148, 28), new Vector2(14, 0), () => controller.BeginFarmResize(false), out _);
            fieldShrinkButton = Button(details.transform, new Vector2(148, 28), new Vector2(168, 0), () => controller.BeginFarmResize(true), out _);
            fieldExpandButton.name = "Expand Farm Zone";
            fieldShrinkButton.name = "Shrink Farm Zone";
            cropPicker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs every frame. The resize buttons show only with a selected farm zone, and the picker
        /// shows only while the controller is choosing a crop. Then only crops with seeds are
        /// listed, packed upward in 36-unit steps.
        /// </summary>
        private void RefreshFarmPlanning()
        {
            bool zone = controller.SelectedFarmZone != null;
            fieldExpandButton.gameObject.SetActive(zone);
            fieldShrinkButton.gameObject.SetActive(zone);
            fieldExpandButton.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("farm.plan.expand");
            fieldShrinkButton.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("farm.plan.shrink");
            cropPicker.gameObject.SetActive(controller.ChoosingFarmCrop);
            if (!controller.ChoosingFarmCrop) return;
            // Moving the picker to the last sibling draws it above the other widgets under the
            // canvas root.
            cropPicker.SetAsLastSibling();
            int visible = 0;
            foreach (var option in planningCrops)
            {
                int count = controller.FarmSeedCount(option.Item1);
                option.Item2.gameObject.SetActive(count > 0);
                // Crops that cannot be grown yet stay listed when seeds exist but are disabled.
                option.Item2.interactable = ResearchProgression.CanGrow(option.Item1);
                if (count <= 0) continue;
                option.Item3.text = GameLocalization.Format("farm.plan.crop", option.Item1.DisplayName, count);
                ((RectTransform)option.Item2.transform).anchoredPosition = new Vector2(12, 48 + visible++ * 36);
            }
            // Example: three crops with seeds sit at y 48, 84 and 120, the panel becomes 196 tall
            // and the title sits at 160. With none, room for one row is kept (height 124) and the
            // no-seed label shows.
            float height = 88 + Mathf.Max(1, visible) * 36;
            cropPicker.sizeDelta = new Vector2(260, height);
            cropPickerTitle.rectTransform.anchoredPosition = new Vector2(12, height - 36);
            cropPickerTitle.text = GameLocalization.Get("farm.plan.choose");
            cropPickerEmpty.gameObject.SetActive(visible == 0);
            cropPickerEmpty.text = GameLocalization.Get("farm.plan.no_seed");
            cropPickerCancel.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("common.cancel");
        }

        /// <summary>
        /// Both notices start hidden and are placed by LayoutWorldNotices. The family notice
        /// resolves its target at click time: household from the service's notice id, then the home
        /// building. It does nothing if either lookup fails.
        /// </summary>
        private void BuildImmigrationNotice()
        {
            immigrationNotice = Button(root.transform, new Vector2(130, 58), Vector2.zero, ImmigrationPanel2D.Open, out immigrationNoticeText);
            immigrationNotice.name = "Immigration Application Notice";
            immigrationNoticeText.enableAutoSizing = true;
            immigrationNoticeText.fontSizeMin = 10;
            immigrationNoticeText.fontSizeMax = 12;
            immigrationNotice.gameObject.SetActive(false);
            familyNotice = Button(root.transform, new Vector2(240, 36), Vector2.zero, () =>
            {
                var service = FindAnyObjectByType<FamilyPopulationService2D>();
                var household = VillageHouseholds.All.FirstOrDefault(h => h.householdId == service?.NoticeHouseholdId);
                var home = SettlementSceneIndex.FindBuilding(household?.homeBuildingInstanceId);
                if (home != null) HouseholdPanel2D.Open(home);
            }, out familyNoticeText);
            familyNotice.name = "Family Birth Notice"; familyNoticeText.fontSize = 12; familyNotice.gameObject.SetActive(false);
        }

        private void RefreshImmigrationNotice()
        {
            if (immigrationNotice == null) return;
            // The notice shows for a pending application or for residents still arriving. The
            // application count takes precedence in the text.
            var application = CampaignSession.State.immigration?.pending;
            int arriving = VillagePopulation.Living.Count(p => p.population.arriving);
            immigrationNotice.gameObject.SetActive(application != null || arriving > 0);
            immigrationNoticeText.text = application != null ? GameLocalization.Format("arrival.application", application.count) : GameLocalization.Format("arrival.count", arriving);
            var family = FindAnyObjectByType<FamilyPopulationService2D>();
            // The family notice follows the service's own flag and text, and stays hidden when no
            // service exists.
            familyNotice.gameObject.SetActive(family != null && family.HasNotice);
            if (family != null) familyNoticeText.text = family.Notice;
        }

        // Only visible button rows are packed together from the bottom of the
        // selection card; the text body takes the remaining height.
        private void LayoutSelectionDetails()
        {
            // Rows are placed from y 12 upward. Each visible row advances y by its tallest button
            // plus 6, so an unused row leaves no gap. Example: only the 30-tall action button is
            // visible, so it sits at 12 and the body starts at 48.
            if (!details.activeSelf) return;
            const float gap = 6, top = 12;
            float y = top;
            // The local function writes to the enclosing y, so call order fixes the vertical order
            // of the rows.
            void Row(Button[] buttons)
            {
                var visible = buttons.Where(button => button != null && button.gameObject.activeSelf).ToArray();
                if (visible.Length == 0) return;
                foreach (var button in visible)
                {
                    var slot = (RectTransform)button.transform;
                    slot.anchoredPosition = new Vector2(slot.anchoredPosition.x, y);
                }
                y += visible.Max(button => ((RectTransform)button.transform).sizeDelta.y) + gap;
            }
            Row(new[] { managedWorkCancelButton });
            Row(new[] { fieldExpandButton, fieldShrinkButton });
            Row(fieldCropButtons);
            Row(constructionPriorityButtons);
            Row(new[] { improvementButton });
            Row(selectedResourceButtons);
            Row(new[] { constructionPauseButton });
            Row(new[] { action });
            Row(new[] { moodButton });
            // With a portrait, text starts right of it and is 222 wide; without one it spans 302.
            // The height is clamped between 76 (portrait height) or 24 and the canvas height minus
            // 178 minus y, but never below 80. For example a 675 canvas with y 48 allows 449.
            float bodyWidth = portrait.enabled ? 222 : 302;
            float bodyHeight = Mathf.Clamp(body.GetPreferredValues(body.text, bodyWidth, 0).y + 6,
                portrait.enabled ? 76 : 24, Mathf.Max(80, ((RectTransform)root.transform).rect.height - 178 - y));
            body.rectTransform.sizeDelta = new Vector2(bodyWidth, bodyHeight);
            body.rectTransform.anchoredPosition = new Vector2(portrait.enabled ? 94 : 14, y);
            var portraitSlot = (RectTransform)portrait.transform.parent;
            portraitSlot.sizeDelta = new Vector2(72, 76);
            // The portrait's top is aligned with the top of the body text. The title sits 6 above
            // it, and the card grows to fit the rows, body and title.
            portraitSlot.anchoredPosition = new Vector2(14, y + bodyHeight - 76);
            title.rectTransform.anchoredPosition = new Vector2(14, y + bodyHeight + 6);
            ((RectTransform)details.transform).sizeDelta = new Vector2(330, y + bodyHeight + 76);
        }

        // The workforce column shrinks uniformly on short screens.
        private void LayoutLeftPanels()
        {
            // The column is the workforce entry frame. Scale is (height - 150) / 310, capped at 1.
            // A 675-tall canvas keeps full size, and a 400-tall one shrinks it to about 0.81.
            var column = (RectTransform)workforceTitleText.transform.parent;
            float height = ((RectTransform)root.transform).rect.height;
            float scale = Mathf.Min(1f, (height - 62f - 88f) / 310f);
            column.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Restyles the speed buttons that Configure created, so it must run after speedButtons is
        /// assigned. It hides their text, resizes them and puts one icon on each, 40 units apart
        /// from x 186.
        /// </summary>
        private void BuildTopBar()
        {
            var speedLabels = new[] { "Pause", "Speed1", "Speed2", "Speed4", "Speed8" };
            var labels = new[] { "||", "1x", "2x", "4x", "8x" };
            for (var i = 0; i < speedButtons.Length; i++)
            {
                // A per-iteration copy, so each tooltip closure reads its own index instead of the
                // final loop value.
                int index = i;
                speedButtons[i].GetComponentInChildren<TextMeshProUGUI>().gameObject.SetActive(false);
                var slot = (RectTransform)speedButtons[i].transform;
                slot.sizeDelta = new Vector2(38, 36);
                slot.anchoredPosition = new Vector2(186 + i * 40, 3);
                // The fifth button is named as night speed, and only its tooltip gets the extra
                // help text.
                speedButtons[i].name = i == 4 ? "Night Speed 8x" : "Simulation " + speedLabels[i];
                SettlementPixelUi.AddIcon(slot, speedLabels[i], Vector2.zero);
                UnlockTooltipHost.Bind(slot, () => new TooltipContent(
                    labels[index], index == 4 ? GameLocalization.Get("time.night_speed_help") : "",
                    "", TooltipTone.Neutral), true);
            }
            // Population and mood share one strip under the clock, anchored to the top-left
            // corner. Their tooltips are built when shown, so they read current values.
            var population = Panel(root.transform, new Vector2(240, 36), Vector2.zero);
            population.name = "Population and Mood Summary";
            population.pivot = new Vector2(0, 1);
            population.anchorMax = population.anchorMin = new Vector2(0, 1);
            population.anchoredPosition = new Vector2(18, -56);
            var households = Panel(population, new Vector2(112, 36), Vector2.zero);
            SettlementPixelUi.AddIcon(households, "Households", new Vector2(-40, 0));
            populationSummary = Label(households, new Vector2(76, 32), new Vector2(36, 2), 16);
            populationSummary.name = "Households and Population";
            populationSummary.alignment = TextAlignmentOptions.MidlineLeft;
            UnlockTooltipHost.Bind(households, () => new TooltipContent(
                GameLocalization.Get("tooltip.population_title"),
                PopulationText.Summary(workforce?.IdlePopulation ?? 0), "", TooltipTone.Neutral), true);
            var moodCard = Panel(population, new Vector2(112, 36), new Vector2(124, 0));
            moodCard.name = "Average Mood Summary";
            moodSummary = Label(moodCard, new Vector2(68, 32), new Vector2(40, 2), 16);
            moodSummary.name = "Average Mood Value";
            moodSummary.alignment = TextAlignmentOptions.MidlineLeft;
            averageMoodIcon = SettlementPixelUi.AddIcon(moodCard, "MoodGood", new Vector2(-38, 0));
            UnlockTooltipHost.Bind(moodCard, () => new TooltipContent(
                GameLocalization.Get("mood.title"),
                GameLocalization.Format("mood.village", Mathf.RoundToInt(VillageMood.VillageAverage),
                    VillageMood.LowCount), "", TooltipTone.Neutral), true);
        }

        private void RefreshTopBar()
        {
            // Only households with at least one living member are counted. The label reads
            // households over total population, for example "4/13".
            int households = VillageHouseholds.All.Count(h => h.memberIds.Any(id => VillagePopulation.IsLiving(VillagePopulation.Find(id))));
            populationSummary.text = households + "/" + VillagePopulation.Total;
            // The average is rounded and clamped to 0..100 before the text and mood icon are
            // chosen, so 101.6 shows as 100.
            int mood = Mathf.Clamp(Mathf.RoundToInt(VillageMood.VillageAverage), 0, 100);
            moodSummary.text = mood.ToString();
            averageMoodIcon.sprite = SettlementPixelUi.Icon(SettlementPixelUi.MoodIcon(mood));
        }

        /// <summary>
        /// Builds the inbox button at the top centre and the shared toast and army notice at the
        /// origin. Then it adds the immigration and caravan notices and fixes their stacking order
        /// before the first layout.
        /// </summary>
        private void BuildWorldEvents()
        {
            var inboxButton = Button(root.transform, new Vector2(130, 42), Vector2.zero, WorldEventInbox2D.OpenInbox, out eventsText);
            inboxButton.name = "Open World Events Button";
            var inbox = (RectTransform)inboxButton.transform;
            inbox.anchorMin = inbox.anchorMax = new Vector2(.5f, 1);
            inbox.pivot = new Vector2(0, 1);
            inbox.anchoredPosition = new Vector2(310, -10);
            eventsText.fontSize = 12;
            eventToast = Button(root.transform, new Vector2(130, 66), Vector2.zero, () =>
            {
                // Lord Court and world-event toasts share one slot. Activating
                // either clears the toast.
                if (toastCourt)
                {
                    LordshipPanel2D.OpenCases();
                    toastUntil = 0;
                    return;
                }
                // The toast expires only when an inbox exists and it actually showed the event;
                // otherwise the toast stays up.
                if (WorldEventInbox2D.Active?.ShowEvent(toastId) == true) toastUntil = 0;
            }, out eventToastText);
            eventToast.name = "World Event Toast";
            eventToastText.enableAutoSizing = true;
            eventToastText.fontSizeMin = 10;
            eventToastText.fontSizeMax = 12;
            eventToast.gameObject.SetActive(false);
            // Click priority follows the camp state. An active clearing focuses the bandits. An
            // active threat opens the military panel on arrival, the melee HUD while fighting, and
            // the bandit focus otherwise. With neither, the map focuses the army.
            armyNotice = Button(root.transform, new Vector2(130, 48), Vector2.zero, () =>
            {
                var camp = CampaignSession.State.worldMap.banditCamp;
                if (BanditClearingRules.Active(camp))
                {
                    FindAnyObjectByType<WorldMapController2D>()?.FocusBandits();
                }
                else if (BanditThreatRules.Active(camp))
                {
                    var raid = camp.raid;
                    if (raid.phase == BanditRaidPhase.Arrived) MilitaryPopulationPanel2D.Open();
                    else if (raid.phase == BanditRaidPhase.Fighting)
                        SettlementMeleeHud2D.Open(FindAnyObjectByType<SettlementMeleeController2D>());
                    else FindAnyObjectByType<WorldMapController2D>()?.FocusBandits();
                }
                else FindAnyObjectByType<WorldMapController2D>()?.FocusArmy();
            }, out armyText);
            armyNotice.name = "Locate Incoming Army";
            armyText.enableAutoSizing = true;
            armyText.fontSizeMin = 10;
            armyText.fontSizeMax = 12;
            // Resting colour of the army notice; RefreshWorldEvents swaps it with the highlight
            // colour each frame.
            armyNotice.GetComponent<Image>().color = new Color(0.55f, 0.19f, 0.12f, 0.95f);
            armyNotice.gameObject.SetActive(false);
            BuildImmigrationNotice();
            BuildCaravanNotice();
            worldNotices = new[] { armyNotice, eventToast, immigrationNotice, caravanNotice, familyNotice };
            LayoutWorldNotices();
        }

        /// <summary>
        /// Notices stack downward from the top-right corner. Any that does not
        /// fit above the visible inspectors opens a further column beside them.
        /// </summary>
        private void LayoutWorldNotices()
        {
            // Returns until BuildWorldEvents has filled the array. bottom is the deepest allowed
            // offset from the canvas top in the first column, and nextColumn is the right-edge
            // offset of an overflow column.
            if (worldNotices == null) return;
            var canvasRect = (RectTransform)root.transform;
            float bottom = 176;
            float nextColumn = 264;
            // For a visible inspector, its top-left corner is mapped into canvas space. The first
            // column is then limited to 8 above that corner, and any overflow column starts 8 left
            // of it. Min and max only tighten the limits, so both inspectors are respected.
            void Avoid(RectTransform inspector)
            {
                if (!inspector.gameObject.activeSelf) return;
                var corner = canvasRect.InverseTransformPoint(inspector.TransformPoint(
                    new Vector3(inspector.rect.xMin, inspector.rect.yMax)));
                bottom = Mathf.Min(bottom, canvasRect.rect.yMax - corner.y - 8);
                nextColumn = Mathf.Max(nextColumn, canvasRect.rect.xMax - corner.x + 8);
            }
            Avoid((RectTransform)details.transform);
            Avoid((RectTransform)productionInspector.transform);
            float left = 16, occupied = 16;
            foreach (var notice in worldNotices)
            {
                var component = (Component)notice;
                var slot = (RectTransform)component.transform;
                // Anchors are reset even on hidden notices, so each one is top-right based when it
                // appears.
                slot.anchorMin = slot.anchorMax = slot.pivot = Vector2.one;
                if (!component.gameObject.activeSelf) continue;
                // When the next notice would pass the limit, a new column starts 88 down and may
                // run to 64 above the canvas bottom. Each further column sits 248 farther left.
                // Example: 48 and 66 tall notices fill the first column to 146, so a 58-tall third
                // overflows at 176.
                if (occupied + slot.sizeDelta.y > bottom)
                {
                    left = nextColumn;
                    nextColumn += 248;
                    occupied = 88;
                    bottom = canvasRect.rect.height - 64;
                }
                slot.anchoredPosition = new Vector2(-left, -occupied);
                occupied += slot.sizeDelta.y + 8;
            }
        }

        private void RefreshWorldEvents()
        {
            // Immigration and caravan notices refresh first; the army notice shows for an army on
            // the map, an active bandit threat or a clearing operation.
            RefreshImmigrationNotice();
            RefreshCaravanNotice();
            var army = CampaignSession.State.worldMap.army;
            var camp = CampaignSession.State.worldMap.banditCamp;
            bool threat = BanditThreatRules.Active(camp);
            bool clearing = BanditClearingRules.Active(camp);
            armyNotice.gameObject.SetActive(army != null || threat || clearing);
            if (clearing)
            {
                var clock = FindAnyObjectByType<SettlementClock2D>();
                if (clock != null)
                    armyText.text = BanditThreatText.ClearingNotice(camp,
                        (clock.CurrentDay - 1) * 1440 + clock.MinuteOfDay);
            }
            else if (threat)
            {
                var raid = camp.raid;
                bool combat = raid.phase is BanditRaidPhase.Arrived or BanditRaidPhase.Fighting;
                // A long, uninterruptable march must still be noticed instantly.
                // Ensure both the departure and every stage boundary highlight exactly once.
                if (!raid.departureAnnounced || (combat && !raid.arrivalAnnounced))
                {
                    raid.departureAnnounced = true;
                    if (combat) raid.arrivalAnnounced = true;
                    threatHighlightUntil = Time.unscaledTime + 10;
                    CampaignSaveController.RequestAutosave(.75f);
                }
                var clock = FindAnyObjectByType<SettlementClock2D>();
                if (clock != null)
                    armyText.text = BanditThreatText.Notice(raid,
                        (clock.CurrentDay - 1) * 1440 + clock.MinuteOfDay);
            }
            else if (army != null)
                armyText.text = GameLocalization.Get("world.army_notice");
            armyNotice.GetComponent<Image>().color = Time.unscaledTime < threatHighlightUntil
                ? new Color(0.78f, 0.34f, 0.12f, 0.98f)
                : new Color(0.55f, 0.19f, 0.12f, 0.95f);
            var inbox = WorldEventInbox2D.State;
            var court = LordshipService.State.Pending;
            // The unread count adds one for a court case that is pending and unread.
            eventsText.text = GameLocalization.Format("events.hud",
                WorldEventInbox.Unread(inbox) + (court != null && !court.read ? 1 : 0));
            // While the HUD is hidden, no toast claims the slot, so new events wait until the HUD
            // is visible again.
            if (!root.activeSelf) return;
            // Takes the newest event not yet announced or read that should notify, and only once
            // the previous toast has expired. All inbox rows are then marked announced, so a burst
            // produces one toast pointing at the last.
            var unannounced = inbox?.events.LastOrDefault(x => !x.announced && !x.read && WorldEventInbox.ShouldNotify(x));
            if (unannounced != null && Time.unscaledTime >= toastUntil)
            {
                toastId = unannounced.id;
                toastUntil = Time.unscaledTime + 8;
                toastCourt = false;
                // Several simultaneous entries deliberately announce as one fixed toast; the panel exposes each reference.
                foreach (var row in inbox.events) row.announced = true;
                CampaignSaveController.RequestAutosave(.75f);
            }
            var toastEvent = WorldEventInbox.Find(inbox, toastId);
            // The event toast shows only while its event exists, is unread, still notifies and has
            // not expired.
            eventToast.gameObject.SetActive(toastEvent != null && !toastEvent.read && WorldEventInbox.ShouldNotify(toastEvent) && Time.unscaledTime < toastUntil);
            // Pending events read as new or, once a deadline reminder has been sent, as due;
            // resolved ones read as a result. The faction name and locate hint follow.
            if (toastEvent != null) eventToastText.text = GameLocalization.Get(WorldEventInbox.IsPending(toastEvent) ? (toastEvent.deadlineReminded ? "events.due" : "events.new") : "diplomacy.result") + "\n" + FactionRelations.Name(toastEvent.factionId) + "\n" + GameLocalization.Get("events.locate");
            // A court case claims the slot only when it is free, so it waits behind an event toast
            // still running. It is marked announced and saved like an event.
            if (court != null && !court.read && !court.announced && Time.unscaledTime >= toastUntil)
            {
                court.announced = true; toastCourt = true;
                toastUntil = Time.unscaledTime + 8;
                CampaignSaveController.RequestAutosave(.75f);
            }
            // While the court owns the slot, this overrides the event toast's visibility and text
            // set just above.
            if (toastCourt && court != null && !court.read && Time.unscaledTime < toastUntil)
            {
                eventToast.gameObject.SetActive(true);
                eventToastText.text = GameLocalization.Get("lordship.new_case") + "\n" + GameLocalization.Get(court.titleKey);
            }
        }

        /// <summary>Rebuilds the conventional 1200x675 command HUD for the original village slice.</summary>
        public void Configure(CommanderController2D owner)
        {
            // Setup order matters. The managers are found and UI input ensured first. The font and
            // outline material come next because Label uses them. The canvas follows, then every
            // widget. BuildTopBar needs the speed buttons, and BuildBottomDock runs last because
            // it hides earlier widgets.
            controller = owner;
            workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            toolDistributor = FindAnyObjectByType<CivilianToolDistributor2D>();
            EnsureUiInput();
            var template = FindAnyObjectByType<SettlementCommandBookUI>();
            // The font comes from the command book's first text, including inactive ones, when
            // that UI exists. Otherwise TMP's default is used; either one then goes through the
            // runtime font resolver.
            font = template != null ? template.GetComponentInChildren<TextMeshProUGUI>(true)?.font : TMP_Settings.defaultFontAsset;
            font = RuntimeFontService.Resolve(font);
            if (font != null)
            {
                var hudMaterial = ArtResources.Load<Material>("UI/CommanderHudText");
                // A copy is made so the outline keyword and values do not change the shared font
                // material. Width and colour come from the art material when it loads, and 0.18
                // and a dark colour are used otherwise.
                hudTextMaterial = new Material(font.material) { name = "Commander HUD outlined text" };
                hudTextMaterial.EnableKeyword("OUTLINE_ON");
                float requestedWidth = hudMaterial != null ? hudMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth) : .18f;
                hudTextMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, requestedWidth);
                hudTextMaterial.SetColor(ShaderUtilities.ID_OutlineColor, hudMaterial != null ? hudMaterial.GetColor(ShaderUtilities.ID_OutlineColor) : new Color(.06f, .07f, .05f));
            }
            root = new GameObject("Commander HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            var canvas = root.GetComponent<Canvas>();
            // An overlay canvas with sorting order 700, scaled from a 1200 by 675 reference and
            // matching width and height equally.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.pixelPerfect = true;
            canvas.sortingOrder = 700;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200, 675);
            scaler.matchWidthOrHeight = .5f;
            // The selection card is anchored to the middle of the right edge. Its own image is
            // transparent because CardPanelGraphic draws the frame, and Update restyles it per
            // selection.
            var detailPanel = Panel(root.transform, new Vector2(330, 420), Vector2.zero);
            detailPanel.anchorMin = detailPanel.anchorMax = new Vector2(1, .5f);
            detailPanel.pivot = new Vector2(1, .5f);
            detailPanel.anchoredPosition = new Vector2(-16, 0);
            details = detailPanel.gameObject;
            detailPanel.GetComponent<Image>().color = Color.clear;
            detailFrame = CardPanelGraphic.Attach(detailPanel);
            detailFrame.SetStyle("pink", 1);
            var productionObject = new GameObject("Production Inspector", typeof(RectTransform));
            productionObject.transform.SetParent(root.transform, false);
            productionInspector = productionObject.AddComponent<ProductionInspector2D>();
            productionInspector.Configure(controller, font);
            // Vertical positions given here are only starting values; LayoutSelectionDetails
            // resets the y of the title, body, portrait and every button row each frame.
            title = Label(detailPanel, new Vector2(302, 30), new Vector2(14, 376), 18);
            var portraitFrame = Panel(detailPanel, new Vector2(94, 112), new Vector2(14, 252));
            portraitFrame.GetComponent<Image>().color = Color.clear;
            var portraitSlot = new GameObject("Portrait", typeof(RectTransform), typeof(Image));
            portrait = portraitSlot.GetComponent<Image>();
            portrait.rectTransform.SetParent(portraitFrame, false);
            portrait.rectTransform.anchorMin = Vector2.zero;
            portrait.rectTransform.anchorMax = Vector2.one;
            portrait.rectTransform.offsetMin = new Vector2(6f, 6f);
            portrait.rectTransform.offsetMax = new Vector2(-6f, -6f);
            portrait.preserveAspect = true;
            portrait.raycastTarget = false;
            body = Label(detailPanel, new Vector2(194, 142), new Vector2(120, 225), 13);
            body.enableAutoSizing = true; body.fontSizeMin = 10; body.fontSizeMax = 13;
            body.alignment = TextAlignmentOptions.TopLeft;
            action = Button(detailPanel, new Vector2(302, 30), new Vector2(14, 182), controller.OpenSelected, out actionText);
            moodButton = Button(detailPanel, new Vector2(302, 30), new Vector2(14, 146),
                () => MoodPanel2D.Open(controller.Selected != null ? controller.Selected.GetComponent<VillageResident2D>()?.ResidentId : null), out moodButtonText);
            moodButton.name = "Open Resident Mood Details";
            action.name = "Selection Primary Action Button";
            improvementButton = Button(detailPanel, new Vector2(302, 30), new Vector2(14, 146), controller.ImproveSelected, out improvementText);
            improvementButton.name = "Improve Building Button";
            // The tooltip returns default when nothing is selected or the selection has no next
            // improvement definition. Otherwise it shows the definition's title and the
            // improvement details.
            UnlockTooltipHost.Bind((RectTransform)improvementButton.transform, () => { var definition = controller.Selected != null ? controller.Selected.GetComponent<PlacedBuilding2D>()?.Improvement?.NextDefinition : null; return definition == null ? default : new TooltipContent(definition.Title, controller.Selected.GetComponent<PlacedBuilding2D>().Improvement.Details, "", TooltipTone.Neutral); }, true);
            // One row of four order buttons 77 units apart. RefreshSelectionActions uses order and
            // label arrays in this same order, so the three must stay aligned.
            selectedResourceButtons = new[]
            {
                Button(detailPanel, new Vector2(70, 30), new Vector2(14, 182),
                    () => controller.ApplySelectedResourceOrder(ResourceWorkOrder.Fell), out _),
                Button(detailPanel, new Vector2(70, 30), new Vector2(91, 182),
                    () => controller.ApplySelectedResourceOrder(ResourceWorkOrder.ClearVegetation), out _),
                Button(detailPanel, new Vector2(70, 30), new Vector2(168, 182),
                    () => controller.ApplySelectedResourceOrder(ResourceWorkOrder.Mine), out _),
                Button(detailPanel, new Vector2(70, 30), new Vector2(245, 182),
                    () => controller.ApplySelectedResourceOrder(ResourceWorkOrder.None), out _)
            };
            selectedResourceButtons[0].name = "Selected Fell Button";
            selectedResourceButtons[1].name = "Selected Clear Button";
            selectedResourceButtons[2].name = "Selected Mine Button";
            selectedResourceButtons[3].name = "Selected Cancel Order Button";
            constructionPauseButton = Button(detailPanel, new Vector2(302, 30), new Vector2(14, 182), controller.ToggleSelectedConstructionPause, out constructionPauseText);
            constructionPauseButton.name = "Construction Pause Button";
            constructionPriorityButtons = new[]
            {
                Button(detailPanel, new Vector2(70, 28), new Vector2(14, 146),
                    () => controller.SetSelectedConstructionPriority(ConstructionWorkPriority.Low), out _),
                Button(detailPanel, new Vector2(70, 28), new Vector2(91, 146),
                    () => controller.SetSelectedConstructionPriority(ConstructionWorkPriority.Normal), out _),
                Button(detailPanel, new Vector2(70, 28), new Vector2(168, 146),
                    () => controller.SetSelectedConstructionPriority(ConstructionWorkPriority.High), out _),
                Button(detailPanel, new Vector2(70, 28), new Vector2(245, 146),
                    () => controller.SetSelectedConstructionPriority(ConstructionWorkPriority.Urgent), out _)
            };
            constructionPriorityButtons[0].name = "Construction Low Priority Button";
            constructionPriorityButtons[1].name = "Construction Normal Priority Button";
            constructionPriorityButtons[2].name = "Construction High Priority Button";
            constructionPriorityButtons[3].name = "Construction Urgent Priority Button";
            // Built from the crop catalogue so that every crop gets a button.
            int cropCount = Mathf.Max(1, CropCatalog.Load()?.Crops.Count ?? 4);
            fieldCropButtons = new Button[cropCount];
            const float fieldButtonGap = 6f;
            float cropWidth = (302f - fieldButtonGap * (cropCount - 1)) / cropCount;
            for (var index = 0; index < fieldCropButtons.Length; index++)
            {
                int cropIndex = index;
                fieldCropButtons[index] = Button(detailPanel, new Vector2(cropWidth, 30),
                    new Vector2(14 + index * (cropWidth + fieldButtonGap), 108),
                    () => controller.SetSelectedFarmCropAt(cropIndex), out var cropText);
                cropText.enableAutoSizing = true;
                cropText.fontSizeMin = 8f;
                cropText.fontSizeMax = 12f;
                fieldCropButtons[index].name = $"Field Crop {index + 1} Button";
            }
            managedWorkCancelButton = Button(detailPanel, new Vector2(302, 28), new Vector2(14, 70), controller.CancelSelectedManagedWork, out _);
            managedWorkCancelButton.name = "Cancel Managed Work Button";
            // These three buttons keep their labels in buildText, bookText and dayText, whose
            // parents BuildBottomDock deactivates.
            Button(detailPanel, new Vector2(94, 30), new Vector2(14, 14), controller.Build, out buildText);
            Button(detailPanel, new Vector2(94, 30), new Vector2(118, 14), controller.OpenBook, out bookText);
            Button(detailPanel, new Vector2(94, 30), new Vector2(222, 14), controller.NextDay, out dayText);
            var toolbar = Panel(root.transform, new Vector2(374, 66), new Vector2(16, 16));
            // Six designation tools 61 units apart. RefreshDesignationButtons relies on this order
            // for its mode and label arrays.
            designationButtons = new[]
            {
                IconButton(toolbar, new Vector2(56, 54), new Vector2(6, 6), "Plan Field Button", IconKind.Field, () => controller.BeginFarmFieldPlanning()),
                IconButton(toolbar, new Vector2(56, 54), new Vector2(67, 6), "Fell Resource Order Button", IconKind.Axe, () => controller.BeginResourceDesignation(ResourceWorkOrder.Fell)),
                IconButton(toolbar, new Vector2(56, 54), new Vector2(128, 6), "Clear Vegetation Order Button", IconKind.Sickle, () => controller.BeginResourceDesignation(ResourceWorkOrder.ClearVegetation)),
                IconButton(toolbar, new Vector2(56, 54), new Vector2(189, 6), "Mine Resource Order Button", IconKind.Pickaxe, () => controller.BeginResourceDesignation(ResourceWorkOrder.Mine)),
                IconButton(toolbar, new Vector2(56, 54), new Vector2(250, 6), "Gather Resource Order Button", IconKind.Sickle, () => controller.BeginResourceDesignation(ResourceWorkOrder.Gather)),
                IconButton(toolbar, new Vector2(56, 54), new Vector2(311, 6), "Cancel Resource Orders Button", IconKind.Cancel, () => controller.BeginResourceDesignation(ResourceWorkOrder.None))
            };

            // The plan-field tooltip text depends on whether basic farming research is unlocked.
            UnlockTooltipHost.Bind((RectTransform)designationButtons[0].transform, () => new TooltipContent(GameLocalization.Get("farm.zone.plan"),
                GameLocalization.Get(ResearchProgression.Unlocked("basic_farming") ? "farm.plan.choose" : "progression.farming_locked"), "", TooltipTone.Neutral), true);
            // The status panel sits at the bottom centre, 112 up. Its exit button leaves both
            // building placement and resource designation.
            var status = Panel(root.transform, new Vector2(520, 70), Vector2.zero);
            status.name = "Active Designation Tool";
            status.anchorMin = status.anchorMax = new Vector2(.5f, 0);
            status.pivot = new Vector2(.5f, 0);
            status.anchoredPosition = new Vector2(0, 112);
            status.GetComponent<Image>().color = new Color(.10f, .13f, .10f, .9f);
            designationStatus = status.gameObject;
            designationStatusText = Label(status, new Vector2(388, 58), new Vector2(12, 6), 13);
            designationStatusText.alignment = TextAlignmentOptions.MidlineLeft;
            var exit = Button(status, new Vector2(100, 42), new Vector2(408, 14), () => { dockPlacement?.ExitBuildMode(); controller.CancelResourceDesignationMode(); }, out designationExitText);
            exit.name = "Exit Designation Tool Button";
            designationStatus.SetActive(false);
            BuildWorkforcePanel();
            BuildFarmPlanning();
            var time = Panel(root.transform, new Vector2(398, 42), Vector2.zero);
            time.anchorMin = time.anchorMax = new Vector2(0, 1);
            time.pivot = new Vector2(0, 1);
            time.anchoredPosition = new Vector2(12, -10);
            var foodCard = Panel(root.transform, new Vector2(320, 150), Vector2.zero);
            foodCard.name = "Season and Food Reserve";
            foodCard.anchorMin = foodCard.anchorMax = new Vector2(0, 1);
            foodCard.pivot = new Vector2(0, 1);
            foodCard.anchoredPosition = new Vector2(424, -10);
            // The card is first built at 320 by 150 and immediately made 480 by 48. Update sets
            // both sizes again every frame.
            foodCard.sizeDelta = new Vector2(480, 48);
            seasonFoodText = Label(foodCard, new Vector2(300, 138), new Vector2(10, 6), 12);
            seasonFoodText.alignment = TextAlignmentOptions.TopLeft;
            seasonFoodText.raycastTarget = false;
            // The tooltip shows the full report kept in seasonReportDetails, plus the reserve
            // explanation and the weather note, not the shortened one-line text.
            UnlockTooltipHost.Bind(seasonFoodText.rectTransform, () => new TooltipContent(
                GameLocalization.Get("food.forecast_title"),
                seasonReportDetails + "\n\n" + FoodStorage.ReserveExplanation() + "\n\n" +
                GameLocalization.Get("weather.visual_only"), "", TooltipTone.Neutral), true);
            foodCard.GetComponent<Image>().raycastTarget = false;
            clockText = Label(time, new Vector2(174, 32), new Vector2(10, 5), 15);
            clockText.alignment = TextAlignmentOptions.MidlineLeft;
            // Button order is pause, 1x, 2x, 4x, 8x. RefreshSpeedButtons reads
            // SettlementSimulationSpeed2D.AvailableSpeeds at the same index, so the two must line
            // up.
            speedButtons = new[] { Button(time, new Vector2(36, 28), new Vector2(184, 7), controller.ToggleSimulationPause, out _),
                Button(time, new Vector2(36, 28), new Vector2(226, 7), () => controller.SetSimulationSpeed(1f), out _),
                Button(time, new Vector2(36, 28), new Vector2(268, 7), () => controller.SetSimulationSpeed(2f), out _), Button(time, new Vector2(36, 28), new Vector2(310, 7), () => controller.SetSimulationSpeed(4f), out _), Button(time, new Vector2(36, 28), new Vector2(352, 7), () => controller.SetSimulationSpeed(8f), out _) };
            BuildTopBar();
            // Warehouse and research buttons are anchored top-right, 40 units apart.
            // BuildBottomDock later hides both.
            var warehouse = Button(root.transform, new Vector2(126, 34), Vector2.zero, controller.ToggleWarehouse, out warehouseText);
            warehouse.name = "Open Warehouse Button";
            ((RectTransform)warehouse.transform).pivot = Vector2.one;
            ((RectTransform)warehouse.transform).anchorMax = ((RectTransform)warehouse.transform).anchorMin = Vector2.one;
            ((RectTransform)warehouse.transform).anchoredPosition = new Vector2(-16, -12);
            var research = Button(root.transform, new Vector2(126, 34), Vector2.zero, ResearchPanel2D.Open, out _);
            research.name = "Open Research Button";
            ((RectTransform)research.transform).pivot = Vector2.one;
            ((RectTransform)research.transform).anchorMax = ((RectTransform)research.transform).anchorMin = Vector2.one;
            ((RectTransform)research.transform).anchoredPosition = new Vector2(-16, -52);
            // Trade and immigration buttons sit at the top centre. Their tooltips show the same
            // seasonal-feature status, and Update hides their parents every frame.
            var trade = Button(root.transform, new Vector2(108, 42), Vector2.zero, TradePanel2D.Open, out tradeText);
            trade.name = "Open Trade Button";
            UnlockTooltipHost.Bind((RectTransform)trade.transform, () => new TooltipContent(GameLocalization.Get("trade.title"), PrototypeAccess.SeasonalFeatureStatus, "", TooltipTone.Neutral), true);
            tradeText.enableAutoSizing = true;
            tradeText.fontSizeMin = 8;
            tradeText.fontSizeMax = 11;
            ((RectTransform)trade.transform).anchorMax = ((RectTransform)trade.transform).anchorMin = new Vector2(.5f, 1);
            ((RectTransform)trade.transform).pivot = new Vector2(0, 1);
            ((RectTransform)trade.transform).anchoredPosition = new Vector2(58, -10);
            var immigration = Button(root.transform, new Vector2(128, 42), Vector2.zero, ImmigrationPanel2D.Open, out immigrationText);
            immigration.name = "Open Immigration Button";
            UnlockTooltipHost.Bind((RectTransform)immigration.transform, () => new TooltipContent(GameLocalization.Get("immigration.title"), PrototypeAccess.SeasonalFeatureStatus, "", TooltipTone.Neutral), true);
            immigrationText.enableAutoSizing = true;
            immigrationText.fontSizeMin = 8; immigrationText.fontSizeMax = 11;
            ((RectTransform)immigration.transform).anchorMax = ((RectTransform)immigration.transform).anchorMin = new Vector2(.5f, 1);
            ((RectTransform)immigration.transform).pivot = new Vector2(0, 1);
            ((RectTransform)immigration.transform).anchoredPosition = new Vector2(174, -10);
            BuildWorldEvents();
            BuildBottomDock();
        }

        private void Update()
        {
            // Nothing runs until Configure has set the controller and built the root canvas.
            if (controller == null || root == null) return;
            tradeController ??= FindAnyObjectByType<SettlementTradeController2D>();
            tradeText.text = GameLocalization.Get("trade.title") + "\n" + tradeController?.StatusText;
            // A forwarded full-screen panel hides every ordinary village card,
            // but fighting/guard cards remain visible and keep their own path.
            root.SetActive((!controller.IsModalOpen || DockPanelOpen) && !controller.IsTactical);
            RefreshBottomDock();
            RefreshWorldEvents();
            // A selection with a construction-ready workstation goes to the production inspector
            // instead of the card. An open Work branch hides both.
            var selectedProduction = controller.CanSelect && controller.Selected != null
                ? controller.Selected.GetComponentInChildren<ProductionWorkstation2D>() : null;
            if (selectedProduction != null && !selectedProduction.IsConstructionReady)
                selectedProduction = null;
            // An open Work branch owns the middle of the screen, so the
            // production inspector stays hidden meanwhile.
            productionInspector.Present(cardMenu?.IsWorkOpen == true ? null : selectedProduction);
            details.SetActive(controller.CanSelect && controller.Selected != null &&
                selectedProduction == null && cardMenu?.IsWorkOpen != true);
            if (details.activeSelf)
            {
                var selectedResident = controller.Selected.GetComponent<VillageResident2D>();
                var home = controller.Selected.GetComponent<PlacedBuilding2D>();
                // Card stage: a resident uses their household's living level, a housing building
                // its home household's, and any other building its definition's minimum builder
                // level. Each falls back to 1.
                int stage = selectedResident != null
                    ? VillageHouseholds.FindMember(selectedResident.ResidentId)?.living.level ?? 1
                    : home?.HousingCapacity > 0
                        ? VillageHouseholds.FindHome(home.InstanceId)?.living.level ?? 1
                        : home?.Definition?.MinimumBuilderLevel ?? 1;
                detailFrame.SetStyle(selectedResident != null || home?.HousingCapacity > 0
                    ? "pink" : "grey", stage);
                title.color = body.color = SettlementPixelUi.Ink;
                // On the card, title and body switch to the ink colour and the font's base
                // material, replacing the outlined material Label gave them.
                title.fontSharedMaterial = body.fontSharedMaterial = font.material;
            }
            // Shared trading services are no longer shown on every village.
            tradeText.transform.parent.gameObject.SetActive(false);
            immigrationText.transform.parent.gameObject.SetActive(false);
            immigrationController ??= FindAnyObjectByType<SettlementImmigrationController2D>();
            immigrationText.text = GameLocalization.Get("immigration.title") + "\n" + immigrationController?.StatusText;
            RefreshFarmPlanning();
            title.text = controller.SelectionName;
            // The body gets the selection details, plus the farm edit feedback on a new line when
            // a farm zone is selected and the feedback is not empty.
            RequirementChecklist.Set(body, controller.SelectionDetails + (controller.SelectedFarmZone != null && controller.FarmEditFeedback.Length > 0 ? "\n" + controller.FarmEditFeedback : ""));
            portrait.sprite = controller.SelectionPortrait;
            bool portraitCard = controller.Selected != null &&
                (controller.Selected.GetComponent<PlacedBuilding2D>()?.HousingCapacity > 0 ||
                    controller.Selected.GetComponent<FarmZone2D>() != null);
            // Some game systems intentionally have no portrait texture. Hide the frame too,
            // so choosing those entries cannot leave empty UI art floating beside the text.
            portrait.enabled = portrait.sprite != null && !portraitCard;
            buildText.text = GameLocalization.Get("commander.build");
            bookText.text = GameLocalization.Get("commander.book");
            dayText.text = GameLocalization.Get("commander.next_day");
            warehouseText.text = GameLocalization.Get("warehouse.hud_button");
            actionText.text = controller.PrimaryActionLabel;
            action.gameObject.SetActive(controller.HasPrimaryAction);
            moodButton.gameObject.SetActive(controller.Selected != null &&
                controller.Selected.GetComponent<VillageResident2D>() != null);
            moodButtonText.text = GameLocalization.Get("mood.title");
            // Selection actions must set button visibility before LayoutSelectionDetails packs
            // rows by activeSelf. Notice layout then reads the card's new size.
            RefreshSelectionActions();
            LayoutSelectionDetails();
            LayoutWorldNotices();
            var clock = controller.Clock;
            clockText.text = clock != null ? GameLocalization.Format("commander.clock", clock.CurrentDay, clock.FormattedTime) : string.Empty;
            RefreshSpeedButtons();
            RefreshTopBar();
            upkeep ??= FindAnyObjectByType<SettlementDailyUpkeep2D>();
            var settlement = CampaignSession.Settlement;
            // The live clock's day is used when there is one; otherwise the settlement's stored
            // day.
            int day = clock != null ? clock.CurrentDay : settlement.day;
            // The long report is built first: season label, food report, weather, heating, reserve
            // and ground food. Missing upkeep counts as zero food and zero daily need.
            seasonFoodText.text = SettlementSeasons.Label(settlement, day) + "\n" + SettlementSeasons.FoodReport(settlement, day, upkeep != null ? upkeep.CurrentFood : 0, upkeep != null ? upkeep.CurrentDailyRequirement : 0, true, FarmZone2D.HasCurrentAutumnHarvest);
            var heating = SettlementHeating.Report(settlement, day, upkeep != null ? upkeep.OccupiedHomes : 0, upkeep != null ? upkeep.CurrentWood : 0, upkeep?.InsulatedHomes ?? 0);
            // The weather word is decorative next to the official reserve and starvation forecast.
            if (SettlementWeather2D.Active != null) seasonFoodText.text += " · " + GameLocalization.Get(SettlementWeather2D.Active.Current.Key);
            if (!string.IsNullOrEmpty(heating)) seasonFoodText.text += "\n" + heating;
            seasonFoodText.text += "\n" + FoodStorage.ReserveReport(upkeep != null ? upkeep.CurrentDailyRequirement : 0);
            int displayedFood = upkeep?.CurrentFood ?? 0;
            int displayedDailyFood = upkeep?.CurrentDailyRequirement ?? 0;
            // Ground food is shown only while the founding camp is unsettled, and it is polled
            // through the timer.
            if (SettlementFoundingCamp.State is { settled: false } founding)
            {
                if (Time.unscaledTime >= nextGroundFoodCheck)
                {
                    nextGroundFoodCheck = Time.unscaledTime + .25f;
                    foodLogistics ??= FindAnyObjectByType<VillageLogisticsService2D>();
                    groundFood = foodLogistics?.GroundFoodQuantity ?? 0;
                }
                if (groundFood > 0)
                    seasonFoodText.text += "\n" + GameLocalization.Format("opening.ground_food_detail", groundFood);
            }
            else groundFood = 0;
            // The long report is stored for the tooltip before the visible text is replaced by a
            // single line of season and food.
            seasonReportDetails = seasonFoodText.text;
            // With ground food the line uses the opening format, which also lists the ground
            // quantity; otherwise it uses the dock food format of stored food and daily need.
            string foodText = groundFood > 0
                ? GameLocalization.Format("opening.hud_food", displayedFood, groundFood, displayedDailyFood)
                : GameLocalization.Format("dock.food", displayedFood, displayedDailyFood);
            seasonFoodText.text = SettlementSeasons.Label(settlement, day) + " · " + foodText;
            seasonFoodText.rectTransform.sizeDelta = new Vector2(460, 42);
            ((RectTransform)seasonFoodText.transform.parent).sizeDelta = new Vector2(480, 48);
            RefreshDesignationButtons();
            RefreshWorkforcePanel();
            LayoutLeftPanels();
            var researchButton = root.transform.Find("Open Research Button");
            if (researchButton != null) researchButton.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("research.title");
        }

        // Bottom-left entry that opens the Workforce window.
        private void BuildWorkforcePanel()
        {
            // A fixed frame at the bottom left with a compact title and a button that opens the
            // workforce window. BuildBottomDock later hides the frame.
            var frame = Panel(root.transform, new Vector2(313, 68), new Vector2(16, 88));
            frame.name = "Workforce Window Entry";
            workforceTitleText = Label(frame, new Vector2(289, 25), new Vector2(12, 37), 13);
            Button(frame, new Vector2(289, 29), new Vector2(12, 5), WorkforcePanel2D.Open, out var openText).name = "Open Workforce Matrix";
            openText.text = GameLocalization.Get("workforce.title");
        }

        private void RefreshWorkforcePanel()
        {
            workforce ??= FindAnyObjectByType<VillageWorkforceManager2D>();
            // The compact title shows total and idle population, both zero while no workforce
            // manager exists.
            workforceTitleText.text = GameLocalization.Format("workforce.compact", workforce?.TotalPopulation ?? 0, workforce?.IdlePopulation ?? 0);
        }

        private void RefreshSpeedButtons()
        {
            if (speedButtons == null) return;
            // Current speed reads as 0 while any pause is held, so only the button whose available
            // speed is 0 is highlighted then.
            float current = GameTime.PauseCount > 0 ? 0 : controller.SimulationSpeed;
            for (int i = 0; i < speedButtons.Length; i++)
            {
                float speed = SettlementSimulationSpeed2D.AvailableSpeeds[i];
                // Night speed is only interactable while the speed controller allows it.
                speedButtons[i].interactable = speed <= 4f || FindAnyObjectByType<SettlementSimulationSpeed2D>()?.CanUseNightSpeed == true;
                speedButtons[i].targetGraphic.color = Mathf.Approximately(current, speed) ? ActiveButtonColor : NormalButtonColor;
            }
        }

        private void RefreshDesignationButtons()
        {
            var orderMode = controller.ResourceDesignationMode;
            bool buildActive = dockPlacement != null && dockPlacement.IsBuildModeActive;
            // The status panel shows in build mode, in any designation mode, or while farm
            // placement feedback is pending.
            designationStatus.SetActive(buildActive || orderMode != CommanderResourceDesignationMode.None || controller.ShowFarmPlacementFeedback);
            designationExitText.text = GameLocalization.Get("commander.tool.exit");
            string key = orderMode switch
            {
                CommanderResourceDesignationMode.PlanField => "farm.zone.plan",
                CommanderResourceDesignationMode.PlanRoad => controller.PlanningRoad == VillageRoadSurface.Stone
                    ? "cards.road_stone" : "cards.road_dirt",
                CommanderResourceDesignationMode.ExpandField => "farm.plan.expand",
                CommanderResourceDesignationMode.ShrinkField => "farm.plan.shrink",
                CommanderResourceDesignationMode.Fell => "commander.order.fell",
                CommanderResourceDesignationMode.ClearVegetation => "commander.order.clear_short",
                CommanderResourceDesignationMode.Mine => "commander.order.mine",
                CommanderResourceDesignationMode.Gather => "commander.order.gather",
                _ => "commander.order.cancel"
            };
            // The text is chosen by later overrides. A general tool line comes first, then road
            // planning, then farm feedback when no mode is active, and build mode replaces all of
            // them.
            designationStatusText.text = GameLocalization.Format("commander.tool.active", GameLocalization.Get(key)) +
                (controller.PlanningCrop != null ? " : " + controller.PlanningCrop.DisplayName : "") + "\n" +
                GameLocalization.Get(orderMode is CommanderResourceDesignationMode.PlanField or CommanderResourceDesignationMode.ExpandField or CommanderResourceDesignationMode.ShrinkField ? "farm.plan.drag" : "commander.tool.hint");
            if (orderMode == CommanderResourceDesignationMode.PlanRoad)
                designationStatusText.text = GameLocalization.Get(key) + "\n" +
                    GameLocalization.Get("cards.road_hint") +
                    (controller.RoadPlanningFeedback.Length > 0 ?
                        "\n" + controller.RoadPlanningFeedback : "");
            // Farm changes share this single panel; do not create a separate confirm/cancel window.
            if (orderMode == CommanderResourceDesignationMode.None && controller.ShowFarmPlacementFeedback)
                designationStatusText.text = controller.FarmEditFeedback;
            if (buildActive)
            {
                var definition = dockPlacement.SelectedDefinition;
                // Move and demolish tools show their own verb. Build shows the building name and
                // its costs, joined like " · Wood 10 · Stone 4".
                string action = dockPlacement.ActiveTool != BuildingToolMode.Build
                    ? GameLocalization.Get(dockPlacement.ActiveTool == BuildingToolMode.Move ? "dock.move" : "dock.demolish")
                    : definition?.DisplayName;
                string costs = dockPlacement.ActiveTool == BuildingToolMode.Build && definition != null
                    ? " · " + string.Join(" · ", definition.Costs.Select(c => c.item.DisplayName + " " + c.quantity)) : "";
                // The pasture gate shows a gate hint in place of the placement status message.
                designationStatusText.text = action + costs + "\n" +
                    GameLocalization.Get("cards.blueprint_hint") +
                    (definition?.BuildingId == "building_pasture_gate" &&
                        dockPlacement.ActiveTool == BuildingToolMode.Build
                        ? "\n" + GameLocalization.Get("cards.gate_hint") : "\n" + dockPlacement.StatusMessage);
            }
            if (designationButtons == null) return;
            var orders = new[] { CommanderResourceDesignationMode.PlanField, CommanderResourceDesignationMode.Fell, CommanderResourceDesignationMode.ClearVegetation, CommanderResourceDesignationMode.Mine, CommanderResourceDesignationMode.Gather, CommanderResourceDesignationMode.Cancel };
            for (int i = 0; i < designationButtons.Length; i++)
            {
                string label = new[] { "farm.zone.plan", "commander.order.fell", "commander.order.clear_short", "commander.order.mine", "commander.order.gather", "commander.order.cancel" }[i];
                designationButtons[i].GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(label);
                // Every tool gets its label each frame. Plan Field is disabled until basic farming
                // is unlocked, and the active mode's tool is highlighted.
                designationButtons[i].interactable = i != 0 || ResearchProgression.Unlocked("basic_farming");
                designationButtons[i].targetGraphic.color = controller.ResourceDesignationMode == orders[i] ? ActiveButtonColor : NormalButtonColor;
            }
        }

        private void RefreshSelectionActions()
        {
            // Returns until Configure has built both button groups.
            if (selectedResourceButtons == null || constructionPriorityButtons == null) return;
            var orders = new[]
            {
                ResourceWorkOrder.Fell, ResourceWorkOrder.ClearVegetation,
                ResourceWorkOrder.Mine, ResourceWorkOrder.None
            };
            var orderLabels = new[]
            {
                "commander.order.fell", "commander.order.clear_short",
                "commander.order.mine", "commander.order.cancel"
            };
            // Each button shows only for a selected resource. The cancel order shows whenever one
            // is selected, and the others only when that resource accepts the order.
            for (int index = 0; index < selectedResourceButtons.Length; index++)
            {
                // A direct-work order belongs to one concrete resource only.
                bool visible = controller.HasSelectedResource &&
                    (orders[index] == ResourceWorkOrder.None ||
                        controller.CanSelectedResourceUse(orders[index]));
                selectedResourceButtons[index].gameObject.SetActive(visible);
                selectedResourceButtons[index].interactable = visible;
                selectedResourceButtons[index].GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(orderLabels[index]);
            }

            var site = controller.SelectedConstructionSite;
            var farmZone = controller.SelectedFarmZone;
            bool managed = site != null || farmZone != null;
            var improvement = controller.SelectedImprovement;
            // The improvement button is hidden for construction sites and farm zones. It is
            // enabled only when the improvement can start and the work board's stockpile can pay
            // its costs; with no work board it stays disabled.
            improvementButton.gameObject.SetActive(!managed && improvement != null && improvement.HasNext);
            if (improvement != null && improvement.Definition != null)
            {
                improvementText.text = GameLocalization.Format("improvement.button", improvement.Definition.Title);
                improvementButton.interactable = improvement.CanStart && FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile?.CanConsume(improvement.Definition.costs) == true;
            }
            constructionPauseButton.gameObject.SetActive(managed);
            if (managed)
            {
                // A site's pause state takes precedence. Otherwise the farm zone's is used, and
                // managed guarantees one of them exists. Farm zones use their own pause and resume
                // keys.
                constructionPauseText.text = GameLocalization.Get((site?.IsWorkPaused ?? farmZone.IsWorkPaused)
                    ? (farmZone != null ? "farm.zone.resume" : "construction.resume")
                    : (farmZone != null ? "farm.zone.pause" : "construction.pause"));
            }
            var priorities = new[]
            {
                ConstructionWorkPriority.Low, ConstructionWorkPriority.Normal,
                ConstructionWorkPriority.High, ConstructionWorkPriority.Urgent
            };
            var priorityLabels = new[]
            {
                "construction.priority.low", "construction.priority.normal",
                "construction.priority.high", "construction.priority.urgent"
            };
            for (int index = 0; index < constructionPriorityButtons.Length; index++)
            {
                constructionPriorityButtons[index].gameObject.SetActive(managed);
                constructionPriorityButtons[index].GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(priorityLabels[index]);
                // Priority comes from the site, else the farm zone, else Normal. Only a managed
                // selection's matching priority is highlighted.
                var selectedPriority = site != null
                    ? site.WorkPriority : farmZone != null
                    ? farmZone.WorkPriority : ConstructionWorkPriority.Normal;
                constructionPriorityButtons[index].targetGraphic.color = managed && selectedPriority == priorities[index] ? ActiveButtonColor : NormalButtonColor;
            }
            for (int index = 0; index < fieldCropButtons.Length; index++)
            {
                // Buttons beyond the zone's available crops are hidden. The zone's planned crop is
                // highlighted.
                bool visible = farmZone != null && index < farmZone.AvailableCrops.Count;
                fieldCropButtons[index].gameObject.SetActive(visible);
                if (!visible) continue;
                var crop = farmZone.AvailableCrops[index];
                fieldCropButtons[index].GetComponentInChildren<TextMeshProUGUI>().text = crop.DisplayName;
                fieldCropButtons[index].targetGraphic.color = crop == farmZone.PlannedCrop ? ActiveButtonColor : NormalButtonColor;
            }

            bool canCancelManagedWork = site != null || farmZone != null;
            managedWorkCancelButton.gameObject.SetActive(canCancelManagedWork);
            if (canCancelManagedWork)
            {
                // Farm zones show remove; an upgrading improvement shows its cancel; any other
                // site shows cancel site.
                managedWorkCancelButton.GetComponentInChildren<TextMeshProUGUI>().text =
                    GameLocalization.Get(farmZone != null ? "farm.zone.remove" : controller.SelectedImprovement?.IsUpgrading == true ? "improvement.cancel" : "construction.cancel_site");
            }
        }

        private void OnDestroy()
        {
            // The dock lives outside the root, and the outline material and generated icons belong
            // to no scene object, so each is destroyed here.
            if (cardMenu != null) Destroy(cardMenu.gameObject);
            if (root != null) Destroy(root);
            if (hudTextMaterial != null) Destroy(hudTextMaterial);
            foreach (var asset in generatedIconAssets) if (asset != null) Destroy(asset);
        }

        private static void EnsureUiInput()
        {
            // When no event system exists, one is created with the Input System UI module. An
            // existing one gets the module added if missing. Default actions are assigned only
            // when the module has no actions asset.
            var current = EventSystem.current;
            if (current == null)
            {
                var eventSystem = new GameObject("Commander Event System", typeof(EventSystem), typeof(InputSystemUIInputModule));
                current = eventSystem.GetComponent<EventSystem>();
            }
            var module = current.GetComponent<InputSystemUIInputModule>();
            if (module == null) module = current.gameObject.AddComponent<InputSystemUIInputModule>();
            if (module.actionsAsset == null) module.AssignDefaultActions();
        }


        private static readonly Color NormalButtonColor = new(.36f, .51f, .37f);
        private static readonly Color ActiveButtonColor = new(.68f, .48f, .20f);
        /// <summary>
        /// Each entry holds a crop, its picker button and the button's label, in catalogue order,
        /// read as Item1 to Item3 by RefreshFarmPlanning.
        /// </summary>
        private readonly List<(CropDefinition, Button, TextMeshProUGUI)> planningCrops = new();
        private readonly VillageLaborRole[] workforceRoles = {
            VillageLaborRole.Gatherer, VillageLaborRole.Gatherer, VillageLaborRole.Miner,
            VillageLaborRole.Farmer, VillageLaborRole.Healer,
            VillageLaborRole.Farmer, VillageLaborRole.Farmer,
            VillageLaborRole.Builder, VillageLaborRole.Lumberjack, VillageLaborRole.Hauler
        };
        /// <summary>
        /// Sprites and textures made by CreatePixelIcon, kept so OnDestroy can free them.
        /// </summary>
        private readonly List<Object> generatedIconAssets = new();

        private enum IconKind { Field, Axe, Sickle, Pickaxe, Cancel }

        /// <summary>
        /// A normal button whose label is shrunk to a 15-unit strip along the bottom, with a
        /// 28-unit icon centred above. On a 56-wide button the icon starts at x 14, y 19.
        /// </summary>
        private Button IconButton(Transform parent, Vector2 size, Vector2 position, string objectName,
            IconKind kind, UnityEngine.Events.UnityAction callback)
        {
            var button = Button(parent, size, position, callback, out var text);
            button.name = objectName;
            text.rectTransform.sizeDelta = new Vector2(size.x - 4f, 15f);
            text.rectTransform.anchoredPosition = new Vector2(2f, 1f);
            text.fontSize = 8.5f; text.alignment = TextAlignmentOptions.Center;
            var mark = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var image = mark.GetComponent<Image>();
            image.rectTransform.SetParent(button.transform, false);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = image.rectTransform.pivot = Vector2.zero;
            image.rectTransform.sizeDelta = new Vector2(28, 28);
            image.rectTransform.anchoredPosition = new Vector2((size.x - 28) * .5f, 19);
            image.sprite = CreatePixelIcon(kind);
            image.preserveAspect = true;
            image.raycastTarget = false;
            return button;
        }

        /// <summary>Draws a 16x16 point-filtered icon for a designation tool.</summary>
        private Sprite CreatePixelIcon(IconKind kind)
        {
            // Pixels are stored row by row from the bottom (index y * 16 + x) and start fully
            // transparent. The texture uses point filtering and clamp wrap, so the 16 by 16 art
            // stays sharp when scaled up.
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = $"Commander {kind} Icon Texture";
            var pixels = new Color32[16 * 16];
            void Pixel(int x, int y, Color32 color)
            {
                // The unsigned cast turns negative coordinates into large values, so one
                // comparison drops anything outside the grid.
                if ((uint)x >= 16 || (uint)y >= 16) return;
                pixels[y * 16 + x] = color;
            }
            void Line(int x0, int y0, int x1, int y1, Color32 color)
            {
                // An integer line walk from one end to the other. Both endpoints are drawn, and
                // err chooses whether each step moves in x, y or both.
                int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
                int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
                int err = dx + dy;
                for (;;)
                {
                    Pixel(x0, y0, color);
                    if (x0 == x1 && y0 == y1) break;
                    int doubled = 2 * err;
                    if (doubled >= dy) { err += dy; x0 += sx; }
                    if (doubled <= dx) { err += dx; y0 += sy; }
                }
            }
            Color32 white = new(0xff, 0xef, 0xbe, 255);
            // Cancel uses its own accent colour; every other icon shares one.
            Color32 gold = kind == IconKind.Cancel ? new Color32(0xff, 0x82, 0x69, 255) : new Color32(0xf6, 0xc2, 0x53, 255);
            switch (kind)
            {
                case IconKind.Field:
                    // The field fills a rectangle while skipping cells where x + y is a multiple
                    // of 3, then draws grid lines over it.
                    for (int x = 2; x <= 13; x++) for (int y = 3; y <= 12; y++) if ((x + y) % 3 != 0) Pixel(x, y, gold);
                    Line(2,3,13,3,white); Line(2,8,13,8,white); Line(6,3,6,12,white); Line(10,3,10,12,white);
                    break;
                case IconKind.Axe:
                    Line(4,2,10,13,white);
                    // The axe head is the triangle of the block where x + y is at least 20.
                    for (int x = 8; x <= 13; x++) for (int y = 10; y <= 14; y++) if (x + y >= 20) Pixel(x,y,gold);
                    break;
                case IconKind.Sickle:
                    Line(4,2,9,8,white);
                    for (int i = 0; i < 7; i++) { Pixel(7+i,7+i/2,gold); Pixel(8+i,8+i/2,gold); }
                    Line(13,10,11,14,gold);
                    break;
                case IconKind.Pickaxe:
                    Line(5,2,10,13,white); Line(2,12,13,12,gold); Line(3,11,5,13,gold); Line(12,11,10,13,gold);
                    break;
                default:
                    Line(3,3,12,12,gold); Line(3,12,12,3,gold); Line(4,3,13,12,gold); Line(4,12,13,3,gold);
                    break;
            }
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the second argument makes the texture unreadable
            // afterwards, releasing its CPU-side copy.
            texture.Apply(false, true);
            // The sprite covers the full texture with a centre pivot and 16 pixels per unit. Both
            // sprite and texture are registered for destruction.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f),
                new Vector2(.5f, .5f), 16f);
            sprite.name = $"Commander {kind} Icon";
            generatedIconAssets.Add(sprite);
            generatedIconAssets.Add(texture);
            return sprite;
        }

        private static RectTransform Panel(Transform parent, Vector2 size, Vector2 position)
        {
            // Anchor, pivot and position are all bottom-left by default, with a transparent image
            // that ignores raycasts. Callers change anchors or colour afterwards when needed.
            var obj = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            var rect = obj.GetComponent<RectTransform>(); rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.sizeDelta = size; rect.anchoredPosition = position;
            var image = obj.GetComponent<Image>(); image.color = Color.clear; image.raycastTarget = false;
            return rect;
        }

        private TextMeshProUGUI Label(Transform parent, Vector2 size, Vector2 position, float fontSize)
        {
            // Uses the resolved font and, when created, the outlined material, so Configure must
            // set both before the first call. Text is cream-coloured, word-wrapped and ignores
            // raycasts.
            var obj = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var text = obj.GetComponent<TextMeshProUGUI>();
            text.rectTransform.SetParent(parent, false);
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot = Vector2.zero;
            text.rectTransform.sizeDelta = size; text.rectTransform.anchoredPosition = position;
            text.font = font;
            if (hudTextMaterial != null) text.fontSharedMaterial = hudTextMaterial;
            text.fontSize = fontSize; text.color = new Color(1f, .96f, .84f); text.raycastTarget = false;
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            return text;
        }

        private Button Button(Transform parent, Vector2 size, Vector2 position, UnityEngine.Events.UnityAction callback,
            out TextMeshProUGUI text)
        {
            // The panel's image becomes the clickable target graphic in the normal button colour.
            // Refresh methods recolour it for the active state.
            var rect = Panel(parent, size, position); var image = rect.GetComponent<Image>(); image.color = NormalButtonColor; image.raycastTarget = true;
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener(callback);
            // The label is inset 3 by 2 and 6 by 4 smaller than the button, centred, white, size
            // 12. Callers restyle it through the out parameter.
            text = Label(rect, size - new Vector2(6, 4), new Vector2(3, 2), 12); text.color = Color.white; text.alignment = TextAlignmentOptions.Center;
            return button;
        }
    }
}
