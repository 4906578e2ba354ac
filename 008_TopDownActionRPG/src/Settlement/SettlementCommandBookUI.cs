/*
 * Builds, shows and drives a command book UI: a screen-space canvas with book artwork, six tabbed
 * two-page spreads, a campaign briefing and map overlay, and hover tooltips. In Edit Mode,
 * BuildVisualTree creates the whole hierarchy through AddPanel, AddText and AddRect, attaches a
 * presenter to each page root and stamps authoredHierarchyVersion. At runtime, Awake disables the
 * component unless HasAuthoredVisualTree finds that saved hierarchy at the current version. Update
 * sends the Tab key to Toggle and, while the book is open and idle, passes clicks, scrolls and
 * number keys to the tabs, the current page presenter and the campaign overlay. Opening claims
 * interaction from the action coordinator, disables the sandbox overlay and pauses game time, and
 * RestoreWorldState undoes those claims when the book closes.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Only one instance is allowed per GameObject. The component keeps serialized references into
    /// a saved UI tree, plus transient open, transition and campaign state that is not saved.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettlementCommandBookUI : MonoBehaviour
    {
        [Header("Book Artwork")]
        [SerializeField] private Sprite idleFrame;
        /// <summary>
        /// PlayOpen steps through these frames once, each at openCloseFrameSeconds. A null entry
        /// keeps the previous artwork but still takes up its wait, so the length of the array alone
        /// sets the animation time.
        /// </summary>
        [SerializeField] private Sprite[] openFrames = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] closeFrames = Array.Empty<Sprite>();
        /// <summary>
        /// Used when the target page index is higher than the current one, and also for the
        /// campaign map reveal. The flipbook is used only when there are exactly nine non-null
        /// frames; otherwise the change is instant.
        /// </summary>
        [SerializeField] private Sprite[] pageFlipLeftFrames = Array.Empty<Sprite>();
        /// <summary>
        /// Used when turning back to a lower page index. It has the same nine-frame requirement as
        /// the left set.
        /// </summary>
        [SerializeField] private Sprite[] pageFlipRightFrames = Array.Empty<Sprite>();
        /// <summary>
        /// Indexed by each binding's selected book frame. HasVisualAssets requires exactly
        /// ArtworkTabFrameCount non-null entries. BuildPageBindings gives Settings index 0 and
        /// every other page its index plus one.
        /// </summary>
        [SerializeField] private Sprite[] tabFrames = Array.Empty<Sprite>();
        /// <summary>
        /// Set only through Configure. It is read through GetPortrait, which returns null for an
        /// index outside the array.
        /// </summary>
        [SerializeField] private Sprite[] unitPortraits = Array.Empty<Sprite>();
        [Header("Screen UI Fonts")]
        [SerializeField] private TMP_FontAsset bodyFont;
        [SerializeField] private TMP_FontAsset bodyBoldFont;
        [SerializeField] private TMP_FontAsset displayFont;
        /// <summary>
        /// Used by text whose requested size is below 18. Tab labels use one less than this value,
        /// with a floor of 8.
        /// </summary>
        [SerializeField, Min(1)] private int bodyPixelFontSize = 10;
        /// <summary>
        /// Used by text whose requested size is 18 or more. The same threshold also picks
        /// displayFont in ResolveFont.
        /// </summary>
        [SerializeField, Min(1)] private int displayPixelFontSize = 16;
        [Header("Scene References")]
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        /// <summary>
        /// If build mode is active, it is exited before the book opens so the two modes are never
        /// on at the same time.
        /// </summary>
        [SerializeField] private BuildingPlacementController2D placement;
        /// <summary>
        /// Disabled while the book is open. Its previous enabled state is saved in
        /// overlayWasEnabled and restored on close.
        /// </summary>
        [SerializeField] private SettlementSandboxOverlay sandboxOverlay;
        /// <summary>
        /// Found by type in ConfigureScreenCanvas when unassigned. Its camera becomes
        /// logicalCamera, and it maps screen points when the canvas is not an overlay.
        /// </summary>
        [SerializeField] private PixelPerfectPresentationCamera pixelPresentation;
        /// <summary>
        /// Looked up by type in Awake and again in StartExpedition if it is still missing.
        /// </summary>
        [SerializeField] private ExpeditionService expeditionService;
        [Header("Page Data Sources")]
        [SerializeField] private FarmDayCycle2D overviewDayCycle;
        /// <summary>
        /// Passed to FoodInventoryService to total food and list food stock in the food tooltip.
        /// </summary>
        [SerializeField] private ItemDefinition overviewFoodItem;
        [SerializeField] private VillageWorkforceManager2D workforceManager;
        [SerializeField] private VillageHousingManager2D housingManager;
        [SerializeField] private VillagePopulationManager2D populationManager;
        [SerializeField] private VillageCompanyManager2D companyManager;
        /// <summary>
        /// HasPageDataSources requires at least one entry. The stores layout reads only the first
        /// eight, and missing entries produce empty slots.
        /// </summary>
        [SerializeField] private ItemDefinition[] villageStoreItems = Array.Empty<ItemDefinition>();
        [SerializeField] private ItemDefinition[] armoryStoreItems = Array.Empty<ItemDefinition>();
        [Header("Prototype Presentation")]
        [SerializeField] private Vector2 referenceResolution = new Vector2(960f, 540f);
        /// <summary>
        /// Multiplies every authored size and position when an element is built. Panels are first
        /// scaled by panelSizeScale, so a 430 by 100 panel becomes 455.8 by 106 and then rounds to
        /// 228 by 53. A later change affects only elements built afterwards.
        /// </summary>
        [SerializeField, Range(0.25f, 1f)] private float layoutScale = 0.5f;
        /// <summary>
        /// The inspector limits this to 0–5, and every use clamps it again to the valid page range.
        /// </summary>
        [SerializeField, Range(0f, 5f)] private int initialPage;
        /// <summary>
        /// Authored size of the book stage and of every page pair root. At the default layoutScale
        /// of 0.5 it becomes 695 by 484, the same size as bookSourcePixelRect.
        /// </summary>
        [SerializeField] private Vector2 bookSize = new Vector2(1390f, 968f);
        [SerializeField] private Vector2 bookStageOffset = new Vector2(0f, 50f);
        /// <summary>
        /// Pixel region sampled from every book frame texture. NormalizePixelRect turns it into a
        /// uvRect; on a 1024-pixel-wide texture, x = 118 becomes about 0.115.
        /// </summary>
        [SerializeField] private Rect bookSourcePixelRect = new Rect(118f, 123f, 695f, 484f);
        /// <summary>
        /// Colour of the full-screen image placed behind the book stage.
        /// </summary>
        [SerializeField] private Color worldDimmerColor = new Color(0.035f, 0.052f, 0.078f, 0.9f);
        /// <summary>
        /// Lets a value saved under the name animationFrameSeconds load into this field.
        /// </summary>
        [FormerlySerializedAs("animationFrameSeconds")]
        [SerializeField, Min(0.01f)] private float openCloseFrameSeconds = 0.1f;
        [SerializeField, Min(0.01f)] private float pageFlipFrameSeconds = 0.1f;
        /// <summary>
        /// Checked both when opening and in RestoreWorldState. GameTime.Pause and GameTime.Release
        /// therefore pair up only if this value stays the same while the book is open.
        /// </summary>
        [SerializeField] private bool pauseWorldWhileOpen = true;
        [Header("Dynamic Page Turn")]
        [SerializeField] private bool useDynamicPageTurn = true;
        /// <summary>
        /// Required by HasAuthoredVisualTree even when useDynamicPageTurn is off, so a tree without
        /// it disables the component.
        /// </summary>
        [SerializeField] private CommandBookPageTurnTransition pageTurnTransition;
        [Header("Side Tabs")]
        [SerializeField] private Vector2 firstTabCenter = new Vector2(650f, 190f);
        [SerializeField, Min(1f)] private float tabVerticalSpacing = 76f;
        /// <summary>
        /// Authored size of each invisible hit rectangle that BuildTabClickAreas places at a tab
        /// centre.
        /// </summary>
        [SerializeField] private Vector2 tabClickSize = new Vector2(104f, 58f);
        /// <summary>
        /// BuildVisualTree leaves the new canvas active outside Play Mode only when this is set.
        /// </summary>
        [SerializeField] private bool showPreviewInEditMode = true;
        [Header("Authored Scene Hierarchy")]
        [SerializeField] private GameObject visualRoot;
        [SerializeField] private RawImage bookImage;
        /// <summary>
        /// One binding per page, holding page id, name, book frame index, presenter and tab hit
        /// area. HasAuthoredVisualTree requires exactly PageCount complete bindings.
        /// </summary>
        [SerializeField] private CommandBookPageBinding[] pageBindings = Array.Empty<CommandBookPageBinding>();
        /// <summary>
        /// Indexed by page number, and the same index is used for pageBindings and tabClickAreas.
        /// It must hold PageCount non-null roots, or SelectPage and ApplyPageVisual do nothing.
        /// </summary>
        [SerializeField] private GameObject[] pageRoots = Array.Empty<GameObject>();
        [SerializeField] private RectTransform[] tabClickAreas = Array.Empty<RectTransform>();
        [Header("Page Layout")]
        [SerializeField] private Vector2 leftPageCenter = new Vector2(-364f, 0f);
        [SerializeField] private Vector2 rightPageCenter = new Vector2(294f, 0f);
        [SerializeField] private Vector2 pageSize = new Vector2(520f, 620f);
        /// <summary>
        /// Applied only inside AddPanel, before layoutScale. Text and plain rects do not grow with
        /// it.
        /// </summary>
        [SerializeField, Range(1f, 1.12f)] private float panelSizeScale = 1.06f;
        [Header("Unit Portrait Cropping")]
        [SerializeField, Min(8f)] private float portraitCropPixels = 40f;
        /// <summary>
        /// Shifts the crop centre from the sprite centre, in texture pixels, before the crop is
        /// clamped inside the sprite.
        /// </summary>
        [SerializeField] private Vector2 portraitCropOffsetPixels = new Vector2(4f, 0f);
        /// <summary>
        /// SetCampaignMapVisible keeps this root and campaignMapRoot in opposite active states.
        /// </summary>
        [SerializeField] private GameObject campaignBriefingRoot;
        [SerializeField] private GameObject campaignMapRoot;
        /// <summary>
        /// While the briefing is showing, a left click inside this rect opens the map, as do E and
        /// Enter.
        /// </summary>
        [SerializeField] private RectTransform campaignConfirmArea;
        /// <summary>
        /// Index i is the map marker for camp i and lines up with campaignListCampAreas. A click on
        /// either one starts that camp's expedition.
        /// </summary>
        [SerializeField] private RectTransform[] campaignMapCampAreas = Array.Empty<RectTransform>();
        [SerializeField] private RectTransform[] campaignListCampAreas = Array.Empty<RectTransform>();
        /// <summary>
        /// Rewritten by RefreshCampaignStatus, which covers at most the first three labels.
        /// </summary>
        [SerializeField] private TextMeshProUGUI[] campaignCampStatusLabels = Array.Empty<TextMeshProUGUI>();
        /// <summary>
        /// Parent of the campaign briefing and map. It is active only while campaign mode is on and
        /// the pages are visible.
        /// </summary>
        [SerializeField] private GameObject campaignOverlayRoot;
        /// <summary>
        /// Hidden in the inspector and written only by BuildVisualTree. HasAuthoredVisualTree
        /// requires it to equal CurrentHierarchyVersion.
        /// </summary>
        [SerializeField, HideInInspector] private int authoredHierarchyVersion;

        /// <summary>
        /// Six tab labels in page order. AddTabLabels draws all six on every page root, and
        /// BuildPageBindings reads them by page index.
        /// </summary>
        private static readonly string[] PageNames = { "总览", "部队", "村庄", "记录", "存档", "设置" };
        /// <summary>
        /// Parsed once through Hex. A string that fails to parse gives white.
        /// </summary>
        private static readonly Color Ink = Hex("233149");
        private static readonly Color MutedInk = Hex("596079");
        private static readonly Color Accent = Hex("2F9878");
        private static readonly Color AccentDark = Hex("17634F");
        private static readonly Color Paper = Hex("EAD9B4");
        private static readonly Color PaperShade = Hex("D8BF8E");
        private static readonly Color Good = Hex("4D9568");
        private static readonly Color Warning = Hex("C08A43");
        private static readonly Color Danger = Hex("B65B52");
        /// <summary>
        /// The required length of pageRoots, pageBindings and tabClickAreas, and the upper bound
        /// that all page indices are clamped to.
        /// </summary>
        private const int PageCount = 6;
        private const int UnselectedTabFrameCount = 1;
        /// <summary>
        /// HasVisualAssets requires exactly this many tab frames.
        /// </summary>
        private const int ArtworkTabFrameCount = 7;
        /// <summary>
        /// Compared with the saved authoredHierarchyVersion. Raising it makes a hierarchy saved
        /// with an older stamp fail HasAuthoredVisualTree until it is rebuilt.
        /// </summary>
        private const int CurrentHierarchyVersion = 45;
        /// <summary>
        /// Resource paths loaded through ArtResources on first use. If a load fails, the code falls
        /// back to drawn borders or a plain line.
        /// </summary>
        private const string StandardHolderResource = "UI/CommandBook/Holders/HolderStandard";
        private const string EmphasisHolderResource = "UI/CommandBook/Holders/HolderEmphasis";
        private const string HeaderDividerResource = "UI/CommandBook/Holders/HeaderDivider";

        /// <summary>
        /// Found on visualRoot by ConfigureScreenCanvas. Its render mode decides how
        /// TryResolveUiPointer maps the mouse position.
        /// </summary>
        private Canvas commandCanvas;
        /// <summary>
        /// Created during BuildVisualTree or found in Awake. Every tooltip target registers with
        /// it, and UpdateTooltip feeds it the pointer each frame.
        /// </summary>
        private GameTooltipController tooltipController;
        /// <summary>
        /// The presentation camera, or Camera.main if there is none. It is passed as the event
        /// camera only when the canvas is not an overlay.
        /// </summary>
        private Camera logicalCamera;
        /// <summary>
        /// Holds the running coroutine so CloseImmediately can stop it part way.
        /// </summary>
        private Coroutine transitionRoutine;
        /// <summary>
        /// Index of the page being shown or turned to. Every write clamps it to 0..PageCount-1.
        /// </summary>
        private int selectedPage;
        private bool isOpen;
        /// <summary>
        /// True while an open, close, flip or map reveal coroutine is running. Toggle, SelectPage,
        /// BeginClose and Update input all ignore requests while it is set.
        /// </summary>
        private bool isTransitioning;
        /// <summary>
        /// The overlay's enabled state captured at open, so close restores that state rather than
        /// always enabling the overlay.
        /// </summary>
        private bool overlayWasEnabled;
        /// <summary>
        /// Set only when a coordinator granted the interaction, so EndInteraction is called only
        /// for an interaction actually begun.
        /// </summary>
        private bool ownsInteraction;
        /// <summary>
        /// Chooses between the campaign briefing (false) and the map (true). It is applied again by
        /// ApplyPageVisual in campaign mode.
        /// </summary>
        private bool campaignMapVisible;
        /// <summary>
        /// While true, ApplyPageVisual hides every official page, shows the campaign overlay and
        /// shows idle book artwork. SelectPage, PlayClose and CloseImmediately clear it.
        /// </summary>
        private bool campaignModeActive;

        /// <summary>
        /// Root spans the whole book, and Left and Right are the two page rectangles under it.
        /// </summary>
        private readonly struct PagePair
        {
            public PagePair(RectTransform root, RectTransform left, RectTransform right)
            {
                Root = root; Left = left; Right = right;
            }
            public RectTransform Root { get; }
            public RectTransform Left { get; }
            public RectTransform Right { get; }
        }


        /// <summary>
        /// Legacy panels are always drawn as a border image plus an inset fill. Standard and
        /// Emphasis use a holder sprite and fall back to the same drawn look when the sprite cannot
        /// be loaded.
        /// </summary>
        private enum CommandBookPanelStyle
        {
            Legacy = 0,
            Standard = 1,
            Emphasis = 2
        }

        /// <summary>
        /// The texts built here hold placeholder values until the overview presenter, which
        /// receives them in Configure, writes live data. Tooltips go on the card panels rather than
        /// the texts, so hovering anywhere on a card works.
        /// </summary>
        private GameObject BuildOverviewPage(Transform parent)
        {
            var page = CreatePagePair(parent, "Overview Page", 0);
            AddHeader(page.Left, "村庄总览");

            // Identity uses the Emphasis holder, and the reminder below uses Standard. Only these
            // explicit styles differ from AddPanel's Standard default.
            var identity = AddPanel(page.Left, "Settlement Identity", new Vector2(430, 100), new Vector2(0, 126), PaperShade, Ink, 2f, CommandBookPanelStyle.Emphasis);
            var name = AddText(identity, "灰柳前哨站", 19, FontStyle.Bold, Ink, new Vector2(370, 32), new Vector2(0, 20));
            var day = AddText(identity, "第 1 天", 15, FontStyle.Bold, AccentDark, new Vector2(130, 26), new Vector2(-116, -20));
            var season = AddText(identity, "早春  |  晴朗", 12, FontStyle.Normal, MutedInk, new Vector2(235, 26), new Vector2(78, -20));

            AddSectionLabel(page.Left, "人口", new Vector2(0, 48));
            // AddMetricCard returns the text, not the card, so the tooltip registrations below
            // reach the card through transform.parent.
            var population = AddMetricCard(page.Left, "村民", "村民  8", new Vector2(-108, -8), Good);
            var idle = AddMetricCard(page.Left, "空闲劳力", "空闲  6", new Vector2(108, -8), Accent);
            var soldiers = AddMetricCard(page.Left, "部队", "部队  4", new Vector2(-108, -112), Ink);
            var wounded = AddMetricCard(page.Left, "伤员", "伤员  0", new Vector2(108, -112), Warning);

            var reminder = AddPanel(page.Left, "Important Reminder", new Vector2(430, 166), new Vector2(0, -268), new Color(0.93f, 0.86f, 0.71f, 0.66f), PaperShade, 2f, CommandBookPanelStyle.Standard);
            AddText(reminder, "重要提醒", 11, FontStyle.Bold, Warning, new Vector2(110, 22), new Vector2(-130, 70));
            var reminderText = AddText(reminder, "暂无紧急报告", 12, FontStyle.Normal, Ink, new Vector2(370, 105), new Vector2(0, -9), TextAnchor.UpperLeft);

            AddHeader(page.Right, "资源");
            var food = AddLargeResourceCard(page.Right, "食物", "食物  0", new Vector2(0, 108), Good);
            var gold = AddLargeResourceCard(page.Right, "金币", "金币  0", new Vector2(0, 8), Warning);

            var status = AddPanel(page.Right, "Current Status", new Vector2(430, 190), new Vector2(0, -154), new Color(0.93f, 0.86f, 0.71f, 0.6f), PaperShade, 2f, CommandBookPanelStyle.Emphasis);
            AddText(status, "当前状态", 14, FontStyle.Bold, Ink, new Vector2(360, 28), new Vector2(0, 62));
            var next = AddText(status, "下次攻城  第 7 天  |  剩余 6 天", 11, FontStyle.Bold, AccentDark, new Vector2(360, 24), new Vector2(0, 34), TextAnchor.MiddleLeft);

            // The presenter is attached to the page root so bindings can find it with
            // GetComponent. ConfigureIdentity runs before Configure.
            var overviewPage = page.Root.gameObject.AddComponent<CommandBookOverviewPagePresenter>();
            overviewPage.ConfigureIdentity(CommandBookPageId.Overview, PageNames[0], page.Root.gameObject);
            overviewPage.Configure(overviewDayCycle, overviewFoodItem, workforceManager, housingManager, name, day, season, population, idle, soldiers, wounded, food, gold, reminderText, next);
            RegisterTooltip(identity, CommandBookTooltipKind.Date);
            // The metric text's parent is the card panel RectTransform made by AddPanel, so this
            // cast gives the whole card as the hover area.
            RegisterTooltip(population.transform.parent as RectTransform, CommandBookTooltipKind.Population);
            RegisterTooltip(idle.transform.parent as RectTransform, CommandBookTooltipKind.IdleLabor);
            RegisterTooltip(soldiers.transform.parent as RectTransform, CommandBookTooltipKind.CompanySummary);
            RegisterTooltip(wounded.transform.parent as RectTransform, CommandBookTooltipKind.WoundedSummary);
            RegisterTooltip(food.transform.parent as RectTransform, CommandBookTooltipKind.Food);
            // The siege tooltip is attached to the single status line, not to the larger status
            // panel.
            RegisterTooltip(next.rectTransform, CommandBookTooltipKind.Siege);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Lays out eight slots per side in two columns and four rows. Item definitions are bound
        /// by position in the serialized store arrays.
        /// </summary>
        private GameObject BuildStoresPage(Transform parent)
        {
            var page = CreatePagePair(parent, "Stores Page", 1);
            AddHeader(page.Left, "村庄仓储");
            AddHeader(page.Right, "军械库");

            const int slotCount = 8;
            var villageSlots = new CommandBookItemSlotView[slotCount];
            var armorySlots = new CommandBookItemSlotView[slotCount];
            for (var index = 0; index < slotCount; index++)
            {
                // Even indices go in the left column and odd ones in the right, and each pair
                // moves down 112. Index 5 gives (106, 118 - 2*112) = (106, -106).
                var position = new Vector2(index % 2 == 0 ? -106f : 106f, 118f - (index / 2) * 112f);
                // A null array or an index past its end gives a null item, which
                // CreateInventorySlot shows as an empty slot.
                var villageItem = villageStoreItems != null && index < villageStoreItems.Length ? villageStoreItems[index] : null;
                var armoryItem = armoryStoreItems != null && index < armoryStoreItems.Length ? armoryStoreItems[index] : null;
                villageSlots[index] = CreateInventorySlot(page.Left, $"Village Slot {index + 1}", position, villageItem);
                armorySlots[index] = CreateInventorySlot(page.Right, $"Armory Slot {index + 1}", position, armoryItem);
                // The tooltip target sits on the same GameObject as the slot view, so
                // ResolveTooltipContent finds the item through GetComponent.
                RegisterTooltip((RectTransform)villageSlots[index].transform, CommandBookTooltipKind.Item);
                RegisterTooltip((RectTransform)armorySlots[index].transform, CommandBookTooltipKind.Item);
            }

            var storesPage = page.Root.gameObject.AddComponent<CommandBookStoresPagePresenter>();
            storesPage.ConfigureIdentity(CommandBookPageId.Stores, PageNames[1], page.Root.gameObject);
            storesPage.Configure(villageSlots, armorySlots);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Builds the expedition and reserve lists, member details, promotion buttons and
        /// enlistment buttons. Everything is handed to the company presenter, which fills the rows
        /// and handles drags and clicks.
        /// </summary>
        private GameObject BuildCompanyPage(Transform parent)
        {
            var page = CreatePagePair(parent, "Company Page", 1);
            // With showSubtitle set, AddHeader returns the subtitle text, so roster is the
            // member-count line and not the title.
            var roster = AddHeader(page.Left, "部队", "0 名成员  |  0 名伤员", true);

            var expeditionArea = AddPanel(page.Left, "Expedition Squad Drop Area", new Vector2(420, 190), new Vector2(0, 70), new Color(0.7f, 0.84f, 0.72f, 0.38f), AccentDark, 3f);
            var expeditionHeader = AddText(expeditionArea, "出征队伍  0 / 4", 13, FontStyle.Bold, AccentDark, new Vector2(370, 24), new Vector2(0, 74), TextAnchor.MiddleLeft);
            // Four expedition rows are created; the same number appears as the roster footer
            // argument in BuildCompanySummaryTooltip.
            var expeditionRows = new RectTransform[4];
            var expeditionNames = new TextMeshProUGUI[4];
            var expeditionStatuses = new TextMeshProUGUI[4];
            // Rows are placed at 40, 2, -36 and -74 (firstY minus index times spacing), each 28
            // tall.
            CreateCompanyRows(expeditionArea, "Expedition", expeditionRows, expeditionNames, expeditionStatuses, 40f, 38f, rowHeight: 28f);

            var reserveArea = AddPanel(page.Left, "Reserve Squad Drop Area", new Vector2(420, 190), new Vector2(0, -140), new Color(0.93f, 0.86f, 0.71f, 0.48f), PaperShade, 3f);
            var reserveHeader = AddText(reserveArea, "预备队伍  0", 13, FontStyle.Bold, Ink, new Vector2(370, 24), new Vector2(0, 78), TextAnchor.MiddleLeft);
            var reserveRows = new RectTransform[6];
            var reserveNames = new TextMeshProUGUI[6];
            var reserveStatuses = new TextMeshProUGUI[6];
            // Six reserve rows at 51, 24, -3, -30, -57 and -84, which is a tighter 27 spacing with
            // 24-tall rows.
            CreateCompanyRows(reserveArea, "Reserve", reserveRows, reserveNames, reserveStatuses, 51f, 27f, rowHeight: 24f);

            AddHeader(page.Right, "成员档案");
            var details = AddPanel(page.Right, "Selected Member Details", new Vector2(420, 430), new Vector2(0, 8), new Color(0.93f, 0.86f, 0.71f, 0.58f), PaperShade, 2f);
            var detailTitle = AddText(details, "未选择成员", 18, FontStyle.Bold, Ink, new Vector2(360, 34), new Vector2(0, 169));
            var detailRank = AddText(details, "", 12, FontStyle.Bold, AccentDark, new Vector2(350, 26), new Vector2(0, 137));
            AddLine(details, new Vector2(-170, 116), new Vector2(170, 116), PaperShade, 2f);
            var detailStatus = AddText(details, "", 14, FontStyle.Bold, Ink, new Vector2(330, 28), new Vector2(0, 88), TextAnchor.MiddleLeft);
            var detailCondition = AddText(details, "", 13, FontStyle.Bold, Good, new Vector2(330, 28), new Vector2(0, 51), TextAnchor.MiddleLeft);
            var detailRoster = AddText(details, "", 12, FontStyle.Normal, MutedInk, new Vector2(330, 42), new Vector2(0, 10), TextAnchor.MiddleLeft);
            AddText(details, "已解锁训练", 11, FontStyle.Bold, Ink, new Vector2(330, 24), new Vector2(0, -31), TextAnchor.MiddleLeft);
            var training = AddText(details, "", 12, FontStyle.Normal, MutedInk, new Vector2(330, 55), new Vector2(0, -70), TextAnchor.UpperLeft);
            var level = AddText(details, "转职：达到等级 2 后解锁", 10, FontStyle.Bold, Ink, new Vector2(330, 22), new Vector2(0, -116), TextAnchor.MiddleLeft);
            var promotions = new RectTransform[3];
            var promotionLabels = new TextMeshProUGUI[3];
            // The three promotion buttons sit at x = -124, 0 and 124 on one row near the bottom of
            // the details panel.
            for (var index = 0; index < promotions.Length; index++)
            {
                var button = AddPanel(details, $"Promotion {index + 1}", new Vector2(112, 42), new Vector2(-124 + index * 124, -151), PaperShade, AccentDark, 2f);
                promotions[index] = button;
                promotionLabels[index] = AddText(button, "转职", 9, FontStyle.Bold, AccentDark, new Vector2(100, 28), Vector2.zero);
            }


            // This panel goes on the left page even though it is built after the right page's
            // details. The parent decides the page, and creation order only sets draw order among
            // siblings.
            var militia = AddPanel(page.Left, "Militia Recruitment", new Vector2(410, 94), new Vector2(0, -282), new Color(0.93f, 0.86f, 0.71f, 0.48f), PaperShade, 2f);
            var militiaHeader = AddText(militia, "招募", 11, FontStyle.Bold, Ink, new Vector2(360, 22), new Vector2(0, 27));
            var militiaButtons = new RectTransform[2];
            var militiaLabels = new TextMeshProUGUI[2];
            var soldierButton = AddPanel(militia, "Enlist Soldier", new Vector2(180, 38), new Vector2(-96, -16), new Color(0.7f, 0.84f, 0.72f, 0.62f), AccentDark, 2f);
            militiaButtons[0] = soldierButton;
            militiaLabels[0] = AddText(soldierButton, "招募士兵", 9, FontStyle.Bold, AccentDark, new Vector2(164, 26), Vector2.zero);
            var spearButton = AddPanel(militia, "Enlist Spear Militia", new Vector2(180, 38), new Vector2(96, -16), new Color(0.7f, 0.84f, 0.72f, 0.62f), AccentDark, 2f);
            militiaButtons[1] = spearButton;
            militiaLabels[1] = AddText(spearButton, "招募长矛民兵", 9, FontStyle.Bold, AccentDark, new Vector2(164, 26), Vector2.zero);

            var hint = AddText(page.Right, "点击查看详情；拖到上栏编入出征队，拖到下栏移至预备队。", 9, FontStyle.Bold, MutedInk, new Vector2(420, 38), new Vector2(0, -278));

            var companyPage = page.Root.gameObject.AddComponent<CommandBookCompanyPagePresenter>();
            companyPage.ConfigureIdentity(CommandBookPageId.Company, PageNames[1], page.Root.gameObject);
            // The presenter receives every created element plus companyManager. It is the only
            // place that changes these texts and rows after build.
            companyPage.Configure(expeditionArea, expeditionRows, expeditionNames, expeditionStatuses, expeditionHeader, reserveArea, reserveRows, reserveNames, reserveStatuses, reserveHeader, roster, detailTitle, detailRank, detailStatus, detailCondition, detailRoster, training, level, companyManager, militiaHeader, militiaButtons, militiaLabels, promotions, promotionLabels, hint);
            RegisterTooltip(expeditionArea, CommandBookTooltipKind.ExpeditionSquad);
            RegisterTooltip(reserveArea, CommandBookTooltipKind.ReserveSquad);
            // The row index is stored as context so ResolveTooltipContent can ask the presenter
            // which member currently fills that row.
            for (var index = 0; index < expeditionRows.Length; index++) RegisterTooltip(expeditionRows[index], CommandBookTooltipKind.ExpeditionMember, index);
            for (var index = 0; index < reserveRows.Length; index++) RegisterTooltip(reserveRows[index], CommandBookTooltipKind.ReserveMember, index);
            // Context 0 and 1 tell the soldier and spear buttons apart when the presenter builds
            // their requirement tooltip.
            RegisterTooltip(soldierButton, CommandBookTooltipKind.Enlistment, 0);
            RegisterTooltip(spearButton, CommandBookTooltipKind.Enlistment, 1);
            for (var index = 0; index < promotions.Length; index++) RegisterTooltip(promotions[index], CommandBookTooltipKind.Promotion, index);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Fills the three caller arrays in parallel, using the length of areas, so names and
        /// statuses must be at least that long. Each row is created inactive.
        /// </summary>
        private void CreateCompanyRows(RectTransform parent, string prefix, RectTransform[] areas, TextMeshProUGUI[] names, TextMeshProUGUI[] statuses, float firstY, float spacing, float rowHeight = 28f)
        {
            for (var index = 0; index < areas.Length; index++)
            {
                var row = AddPanel(parent, $"{prefix} Member Row {index + 1}", new Vector2(392, rowHeight), new Vector2(0, firstY - index * spacing), new Color(0.93f, 0.86f, 0.71f, 0.7f), PaperShade, 2f);
                areas[index] = row;
                names[index] = AddText(row, "空闲编制", 9, FontStyle.Bold, Ink, new Vector2(225, 22), new Vector2(-72, 0), TextAnchor.MiddleLeft);
                statuses[index] = AddText(row, "", 8, FontStyle.Bold, MutedInk, new Vector2(145, 22), new Vector2(112, 0), TextAnchor.MiddleRight);
                row.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Seeds the labour texts from workforceManager at build time, and the village presenter
        /// later refreshes them. A missing manager gives zeros rather than failing.
        /// </summary>
        private GameObject BuildVillagePage(Transform parent)
        {
            var page = CreatePagePair(parent, "Village Page", 2);
            AddHeader(page.Left, "村庄劳力");
            // These values are read when the tree is built, so a saved hierarchy shows whatever
            // counts existed then until the presenter refreshes.
            var total = workforceManager != null ? workforceManager.TotalPopulation : 0;
            var assigned = workforceManager != null ? workforceManager.AssignedPopulation : 0;

            var summary = AddPanel(page.Left, "Labor Summary", new Vector2(410, 72), new Vector2(0, 146), new Color(0.7f, 0.84f, 0.72f, 0.72f), AccentDark);
            var summaryText = AddText(summary, string.Format("已分配  {0} / {1}", assigned, total), 16, FontStyle.Bold, Ink, new Vector2(350, 28), new Vector2(0, 17));
            var totalText = AddText(summary, string.Format("空闲劳力  {0}", workforceManager?.IdlePopulation ?? 0), 11, FontStyle.Bold, AccentDark, new Vector2(350, 24), new Vector2(0, -18));

            // roles, names and descriptions are parallel arrays. Their shared order sets row
            // position, the presenter's per-role arrays and the role passed to each tooltip.
            var roles = new[] { VillageLaborRole.Farmer, VillageLaborRole.Lumberjack, VillageLaborRole.Miner, VillageLaborRole.Blacksmith, VillageLaborRole.Builder, VillageLaborRole.Scholar };
            var names = new[] { "Farmer", "Lumberjack", "Miner", "Blacksmith", "Builder", "Scholar" };
            var descriptions = new[] { GameLocalization.Get("village.farmer_duties"), GameLocalization.Get("village.lumberjack_duties"), GameLocalization.Get("village.miner_duties"), GameLocalization.Get("village.blacksmith_duties"), GameLocalization.Get("village.builder_duties"), GameLocalization.Get("village.scholar_duties") };
            var counts = new TextMeshProUGUI[roles.Length];
            var statuses = new TextMeshProUGUI[roles.Length];
            var decreaseButtons = new RectTransform[roles.Length];
            var increaseButtons = new RectTransform[roles.Length];
            var allocationRows = new RectTransform[roles.Length];
            var statusRows = new RectTransform[roles.Length];
            for (var index = 0; index < roles.Length; index++)
            {
                // Allocation rows step down by 37 from 72: 72, 35, -2, -39, -76, -113.
                var rowY = 72 - index * 37;
                var row = AddPanel(page.Left, $"{names[index]} Allocation", new Vector2(410, 33), new Vector2(0, rowY), new Color(0.93f, 0.86f, 0.71f, 0.62f), PaperShade, 2f);
                allocationRows[index] = row;
                AddText(row, names[index], 12, FontStyle.Bold, Ink, new Vector2(180, 24), new Vector2(-100, 0), TextAnchor.MiddleLeft);
                // Shows assigned over eligible for the role, for example "2 / 5", or "0 / 0"
                // without a manager.
                counts[index] = AddText(row, $"{(workforceManager != null ? workforceManager.GetAssignedCount(roles[index]) : 0)} / " + $"{(workforceManager != null ? workforceManager.GetEligibleCount(roles[index]) : 0)}", 12, FontStyle.Bold, AccentDark, new Vector2(66, 24), new Vector2(25, 0), TextAnchor.MiddleCenter);

                var decrease = AddPanel(row, $"{names[index]} Decrease", new Vector2(44, 30), new Vector2(120, 0), PaperShade, Ink, 2f);
                decreaseButtons[index] = decrease;
                AddText(decrease, "-", 16, FontStyle.Bold, Ink, new Vector2(36, 24), Vector2.zero);
                var increase = AddPanel(row, $"{names[index]} Increase", new Vector2(44, 30), new Vector2(170, 0), PaperShade, AccentDark, 2f);
                increaseButtons[index] = increase;
                AddText(increase, "+", 16, FontStyle.Bold, AccentDark, new Vector2(36, 24), Vector2.zero);
            }

            var manage = AddPanel(page.Left, "Production Management", new Vector2(410, 48), new Vector2(0, -205), new Color(0.7f, 0.84f, 0.72f, 0.66f), AccentDark, 2f);
            var management = AddText(manage, GameLocalization.Get("production.book_entry"), 11, FontStyle.Bold, Ink, new Vector2(380, 32), Vector2.zero);
            AddHeader(page.Right, "工作状态");
            for (var index = 0; index < roles.Length; index++)
            {
                // Status rows start at 146 and step by 54. Only the first row gets the green fill
                // and dark accent border.
                var statusRow = AddPanel(page.Right, $"{names[index]} Status", new Vector2(410, 50), new Vector2(0, 146 - index * 54), index == 0 ? new Color(0.7f, 0.84f, 0.72f, 0.58f) : new Color(0.93f, 0.86f, 0.71f, 0.58f), index == 0 ? AccentDark : PaperShade, 2f);
                statusRows[index] = statusRow;
                AddText(statusRow, names[index], 13, FontStyle.Bold, Ink, new Vector2(350, 20), new Vector2(0, 15), TextAnchor.MiddleLeft);
                AddText(statusRow, descriptions[index], 10, FontStyle.Normal, MutedInk, new Vector2(350, 18), Vector2.zero, TextAnchor.MiddleLeft);
                statuses[index] = AddText(statusRow, "Ready", 10, FontStyle.Bold, AccentDark, new Vector2(350, 18), new Vector2(0, -17), TextAnchor.MiddleLeft);
            }

            var recruitment = AddPanel(page.Right, "Recruitment", new Vector2(410, 78), new Vector2(0, -272), new Color(0.7f, 0.84f, 0.72f, 0.66f), AccentDark, 2f);
            var foodCost = AddText(recruitment, "花费  3 食物", 10, FontStyle.Bold, MutedInk, new Vector2(238, 22), new Vector2(-72, 17), TextAnchor.MiddleLeft);
            var recruitmentStatus = AddText(recruitment, "正在检查住房", 10, FontStyle.Bold, AccentDark, new Vector2(238, 22), new Vector2(-72, -15), TextAnchor.MiddleLeft);
            var recruitButton = AddPanel(recruitment, "Recruit Villager", new Vector2(128, 52), new Vector2(130, 0), PaperShade, AccentDark, 2f);
            AddText(recruitButton, "招募", 12, FontStyle.Bold, AccentDark, new Vector2(104, 28), Vector2.zero);
            // The presenter is added before the research panel exists, because ConfigureResearch
            // must run before Configure.
            var villagePage = page.Root.gameObject.AddComponent<CommandBookVillagePagePresenter>();
            villagePage.ConfigureIdentity(CommandBookPageId.Village, PageNames[2], page.Root.gameObject);
            var researchPanel = AddPanel(page.Left, "Research Management", new Vector2(410, 40), new Vector2(0, -258), PaperShade, AccentDark, 2f);
            var researchTitle = AddText(researchPanel, GameLocalization.Get("research.title"), 12, FontStyle.Bold, Ink, new Vector2(380, 30), Vector2.zero);
            villagePage.ConfigureResearch(researchPanel, researchTitle);
            villagePage.Configure(workforceManager, housingManager, summaryText, totalText, roles, counts, statuses, decreaseButtons, increaseButtons, manage, management, populationManager, foodCost, recruitmentStatus, recruitButton);
            for (var index = 0; index < roles.Length; index++)
            {
                // The context index is the role's enum value. ResolveTooltipContent casts it back
                // to VillageLaborRole, so the roles keep their meaning even if the rows are
                // reordered.
                RegisterTooltip(allocationRows[index], CommandBookTooltipKind.LaborRole, (int)roles[index]);
                RegisterTooltip(statusRows[index], CommandBookTooltipKind.LaborRole, (int)roles[index]);
            }
            RegisterTooltip(summary, CommandBookTooltipKind.LaborSummary);
            RegisterTooltip(recruitment, CommandBookTooltipKind.VillagerRecruitment);
            RegisterTooltip(recruitButton, CommandBookTooltipKind.VillagerRecruitment);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Builds two page pairs, briefing and map, on one stage. Page index -1 means neither
        /// highlights any tab label or the settings tab. The stage becomes campaignOverlayRoot and
        /// sits outside pageRoots.
        /// </summary>
        private GameObject BuildCampaignPage(Transform parent)
        {
            var stage = AddRect(parent, "Campaign Page", bookSize, Vector2.zero);

            var briefing = CreatePagePair(stage, "Campaign Briefing", -1);
            campaignBriefingRoot = briefing.Root.gameObject;
            AddHeader(briefing.Left, "出征命令");
            AddText(briefing.Left, "为当前出征队选择目标。", 14, FontStyle.Bold, Ink, new Vector2(410, 32), new Vector2(0, 140));

            var unitCards = new CampaignBriefingUnitCard[4];
            for (var index = 0; index < unitCards.Length; index++)
            {
                // Centres four 104-wide cards: x = -156 + index*104 gives -156, -52, 52 and 156.
                var x = (-(unitCards.Length - 1) * 52f) + index * 104f;
                unitCards[index] = CreateUnitCard(briefing.Left, "出征席位", null, new Vector2(x, 25), Good);
            }

            var readiness = AddPanel(briefing.Left, "Expedition Readiness", new Vector2(440, 112), new Vector2(0, -180), new Color(0.7f, 0.84f, 0.72f, 0.7f), AccentDark);
            var readinessTitle = AddText(readiness, "尚未选择单位", 18, FontStyle.Bold, AccentDark, new Vector2(365, 32), new Vector2(0, 23));
            var readinessDetail = AddText(readiness, "部队 0  |  出征 0  |  预备 0", 11, FontStyle.Normal, MutedInk, new Vector2(390, 26), new Vector2(0, -22));
            // The briefing presenter receives the cards and readiness texts. It is not one of the
            // bound pages, so HandleCampaignStateChanged does not refresh it.
            briefing.Root.gameObject.AddComponent<CampaignBriefingPresenter>().Configure(unitCards, readinessTitle, readinessDetail);

            AddHeader(briefing.Right, "战役桌");
            var scoutReport = AddPanel(briefing.Right, "Scout Report", new Vector2(430, 235), new Vector2(0, 62), new Color(0.93f, 0.86f, 0.71f, 0.68f), PaperShade, 2f);
            AddText(scoutReport, "侦察报告", 18, FontStyle.Bold, Ink, new Vector2(360, 32), new Vector2(0, 78));
            AddText(scoutReport, "侦察兵发现了三处兽人营地。\n每处目标驻有不同规模的守军。\n\n打开地图，选择本次出征目标。", 13, FontStyle.Normal, MutedInk, new Vector2(365, 128), new Vector2(0, -16), TextAnchor.UpperLeft);

            // Stored in a field because TryHandleCampaignInteraction tests clicks against it to
            // open the map.
            campaignConfirmArea = AddPanel(briefing.Right, "Confirm Expedition Planning", new Vector2(430, 112), new Vector2(0, -173), new Color(0.7f, 0.84f, 0.72f, 0.86f), AccentDark, 3f);
            AddText(campaignConfirmArea, "打开战役地图", 20, FontStyle.Bold, AccentDark, new Vector2(380, 38), new Vector2(0, 17));
            AddText(campaignConfirmArea, "点击  /  按 E", 11, FontStyle.Bold, MutedInk, new Vector2(320, 23), new Vector2(0, -27));

            var map = CreatePagePair(stage, "Campaign Map", -1);
            campaignMapRoot = map.Root.gameObject;
            AddHeader(map.Left, "西部边境");
            var largeMap = AddPanel(map.Left, "Large Map", new Vector2(410, 410), new Vector2(0, -5), new Color(0.93f, 0.86f, 0.71f, 0.62f), PaperShade, 2f);
            // Marker rectangles come back in camp order I, II, III, which is the index
            // StartExpedition receives.
            campaignMapCampAreas = BuildExpeditionMapGraphic(largeMap);

            AddHeader(map.Right, "兽人营地");
            campaignListCampAreas = new RectTransform[3];
            campaignCampStatusLabels = new TextMeshProUGUI[3];
            // Each row also hands out its status label, which RefreshCampaignStatus overwrites
            // with the live camp status.
            campaignListCampAreas[0] = CreateMissionRow(map.Right, "河畔哨站", "威胁 I", "可出征 | 4 名敌军", 112, Good, out campaignCampStatusLabels[0]);
            campaignListCampAreas[1] = CreateMissionRow(map.Right, "灰烬营地", "威胁 II", "未解锁", 18, Warning, out campaignCampStatusLabels[1]);
            campaignListCampAreas[2] = CreateMissionRow(map.Right, "兽人领主据点", "威胁 III", "未解锁", -76, Danger, out campaignCampStatusLabels[2]);

            var intel = AddPanel(map.Right, "Intelligence", new Vector2(410, 105), new Vector2(0, -210), PaperShade, Ink, 2f);
            AddText(intel, "命令", 15, FontStyle.Bold, Ink, new Vector2(120, 25), new Vector2(-118, 27), TextAnchor.MiddleLeft);
            AddText(intel, "点击地图标记或营地条目\n即可开始出征", 12, FontStyle.Normal, MutedInk, new Vector2(365, 48), new Vector2(0, -14), TextAnchor.UpperLeft);

            // The campaign stage starts on the briefing side. BeginCampaignMapReveal switches it
            // later.
            SetCampaignMapVisible(false);
            return stage.gameObject;
        }
        /// <summary>
        /// Lays out chronicle, village-life and records texts, whose contents come from the records
        /// presenter.
        /// </summary>
        private GameObject BuildRecordsPage(Transform parent)
        {
            var page = CreatePagePair(parent, "Records Page", 3);
            AddHeader(page.Left, "村庄纪事");
            var chronicle = AddPanel(page.Left, "Settlement Chronicle", new Vector2(430, 230), new Vector2(0, 40), new Color(0.93f, 0.86f, 0.71f, 0.7f), AccentDark, 3f);
            var title = AddText(chronicle, "村庄纪事", 17, FontStyle.Bold, Ink, new Vector2(370, 34), new Vector2(0, 77));
            var summary = AddText(chronicle, "村庄与远征情况", 12, FontStyle.Normal, MutedInk, new Vector2(370, 105), new Vector2(0, 10), TextAnchor.UpperLeft);
            // These settings override AddText's defaults, so a long summary wraps and spills over
            // its box instead of being cut off with an ellipsis.
            summary.textWrappingMode = TextWrappingModes.Normal;
            summary.overflowMode = TextOverflowModes.Overflow;
            var count = AddText(chronicle, "目前没有进行中的远征", 10, FontStyle.Bold, AccentDark, new Vector2(370, 28), new Vector2(0, -82), TextAnchor.MiddleLeft);
            AddSectionLabel(page.Left, "村庄生活", new Vector2(0, -83));
            var villageLife = AddPanel(page.Left, "Village Life", new Vector2(430, 205), new Vector2(0, -205), new Color(0.93f, 0.86f, 0.71f, 0.55f), PaperShade, 2f);
            var villageLifeText = AddText(villageLife, "村庄的发展由你决定。", 11, FontStyle.Normal, MutedInk, new Vector2(370, 165), Vector2.zero, TextAnchor.UpperLeft);
            AddHeader(page.Right, "发展记录");
            var records = AddPanel(page.Right, "Settlement Records", new Vector2(430, 275), new Vector2(0, 20), new Color(0.7f, 0.84f, 0.72f, 0.58f), AccentDark, 3f);
            var recordText = AddText(records, "进入游戏后查看发展记录", 13, FontStyle.Bold, Ink, new Vector2(370, 220), Vector2.zero, TextAnchor.UpperLeft);
            var note = AddPanel(page.Right, "Field Note", new Vector2(430, 150), new Vector2(0, -205), new Color(0.93f, 0.86f, 0.71f, 0.58f), PaperShade, 2f);
            AddText(note, "生产、建设和研究可直接安排。出征结果将在队伍归来后记录。", 11, FontStyle.Italic, MutedInk, new Vector2(370, 105), Vector2.zero, TextAnchor.UpperLeft);
            var recordsPage = page.Root.gameObject.AddComponent<CommandBookRecordsPagePresenter>();
            recordsPage.ConfigureIdentity(CommandBookPageId.Records, PageNames[3], page.Root.gameObject); recordsPage.Configure(title, summary, recordText, count, villageLifeText);
            return page.Root.gameObject;
        }


        /// <summary>
        /// Lays out the autosave row, three manual slots, a new-game button, details, and save and
        /// load buttons. The presenter gets a reference to this component as its first argument.
        /// </summary>
        private GameObject BuildGameSavePage(Transform parent)
        {
            var page = CreatePagePair(parent, "Game Save Page", 4);
            AddHeader(page.Left, "存档");
            AddText(page.Left, "自动存档与手动存档", 12, FontStyle.Bold, AccentDark, new Vector2(380, 28), new Vector2(0, 145), TextAnchor.MiddleLeft);
            var autosave = AddPanel(page.Left, "Autosave Slot", new Vector2(410, 62), new Vector2(0, 103), new Color(0.7f, 0.84f, 0.72f, 0.62f), AccentDark, 2f);
            var autosaveLabel = AddText(autosave, "自动存档\n读取中", 13, FontStyle.Bold, Ink, new Vector2(360, 46), Vector2.zero, TextAnchor.MiddleLeft);
            var slots = new RectTransform[3];
            var labels = new TextMeshProUGUI[3];
            for (var index = 0; index < slots.Length; index++)
            {
                // Manual slots sit below the autosave row at 33, -37 and -107, 70 apart.
                var row = AddPanel(page.Left, $"Save Slot {index + 1}", new Vector2(410, 62), new Vector2(0, 33 - index * 70), new Color(0.93f, 0.86f, 0.71f, 0.62f), PaperShade, 2f);
                slots[index] = row;
                labels[index] = AddText(row, string.Format("槽位 {0}\n读取中", index + 1), 14, FontStyle.Bold, Ink, new Vector2(360, 46), Vector2.zero, TextAnchor.MiddleLeft);
            }
            var reset = AddPanel(page.Left, "Start New Game", new Vector2(410, 58), new Vector2(0, -191), new Color(0.93f, 0.8f, 0.64f, 0.68f), PaperShade, 2f);
            var resetLabel = AddText(reset, "开始新游戏", 14, FontStyle.Bold, Ink, new Vector2(370, 42), Vector2.zero);
            AddHeader(page.Right, "详情");
            var details = AddPanel(page.Right, "Selected Save Details", new Vector2(410, 230), new Vector2(0, 63), new Color(0.93f, 0.86f, 0.71f, 0.5f), AccentDark, 3f);
            var detailText = AddText(details, "正在读取存档信息……", 13, FontStyle.Normal, Ink, new Vector2(365, 190), Vector2.zero, TextAnchor.UpperLeft);
            var save = AddPanel(page.Right, "Save Game", new Vector2(195, 66), new Vector2(-107, -92), new Color(0.7f, 0.84f, 0.72f, 0.72f), AccentDark, 2f);
            var saveLabel = AddText(save, "保存当前游戏", 14, FontStyle.Bold, Ink, new Vector2(170, 48), Vector2.zero);
            var load = AddPanel(page.Right, "Load Game", new Vector2(195, 66), new Vector2(107, -92), new Color(0.7f, 0.84f, 0.72f, 0.72f), AccentDark, 2f);
            var loadLabel = AddText(load, "载入游戏", 15, FontStyle.Bold, Ink, new Vector2(170, 48), Vector2.zero);
            var hint = AddText(page.Right, "自动档每天开始时覆盖；手动档可随时保存或读取。", 10, FontStyle.Italic, MutedInk, new Vector2(410, 42), new Vector2(0, -190), TextAnchor.UpperLeft);
            var savePage = page.Root.gameObject.AddComponent<CommandBookGameSavePagePresenter>();
            savePage.ConfigureIdentity(CommandBookPageId.GameSave, PageNames[4], page.Root.gameObject); savePage.Configure(this, autosave, autosaveLabel, slots, labels, detailText, hint, save, saveLabel, load, loadLabel, reset, resetLabel, null);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Builds five category rows on the left and five content groups on the right. Category
        /// index i selects contents[i], so the two lists must stay in the same order.
        /// </summary>
        private GameObject BuildSettingsPage(Transform parent)
        {
            var page = CreatePagePair(parent, "Settings Page", 5);
            AddHeader(page.Left, "设置");
            AddText(page.Left, "选择设置分类", 12, FontStyle.Bold, AccentDark, new Vector2(380, 28), new Vector2(0, 145), TextAnchor.MiddleLeft);
            var names = new[] { "显示", "画面", "音频", "操作", "语言" };
            var categories = new RectTransform[names.Length];
            var categoryLabels = new TextMeshProUGUI[names.Length];
            for (var index = 0; index < names.Length; index++)
            {
                // Category rows step down 82 from 88: 88, 6, -76, -158, -240.
                var category = AddPanel(page.Left, $"Settings Category {names[index]}", new Vector2(410, 70), new Vector2(0, 88 - index * 82), new Color(0.93f, 0.86f, 0.71f, 0.58f), PaperShade, 2f);
                categories[index] = category;
                categoryLabels[index] = AddText(category, names[index], 16, FontStyle.Bold, Ink, new Vector2(360, 36), Vector2.zero, TextAnchor.MiddleLeft);
            }

            AddHeader(page.Right, "设置详情");
            var detailTitle = AddText(page.Right, "显示", 17, FontStyle.Bold, AccentDark, new Vector2(390, 30), new Vector2(0, 145), TextAnchor.MiddleLeft);
            var content = AddRect(page.Right, "Settings Content", new Vector2(420, 270), new Vector2(0, -2));
            // All five groups are the same size at the same centre, stacked on top of each other.
            // Which one shows is left to the settings presenter.
            var contents = new GameObject[5];
            var display = AddRect(content, "Display Settings", new Vector2(420, 260), Vector2.zero);
            contents[0] = display.gameObject;
            var fullscreen = AddPanel(display, "Fullscreen", new Vector2(400, 68), new Vector2(0, 70), new Color(0.93f, 0.86f, 0.71f, 0.6f), AccentDark, 2f);
            var fullscreenLabel = AddText(fullscreen, "全屏模式", 14, FontStyle.Bold, Ink, new Vector2(350, 38), Vector2.zero, TextAnchor.MiddleLeft);
            var resolution = AddPanel(display, "Current Resolution", new Vector2(400, 68), new Vector2(0, -12), new Color(0.93f, 0.86f, 0.71f, 0.5f), PaperShade, 2f);
            var resolutionLabel = AddText(resolution, "当前分辨率", 13, FontStyle.Bold, Ink, new Vector2(350, 38), Vector2.zero, TextAnchor.MiddleLeft);
            var graphics = AddRect(content, "Graphics Settings", new Vector2(420, 260), Vector2.zero);
            contents[1] = graphics.gameObject;
            var qualityDecrease = AddPanel(graphics, "Previous Quality", new Vector2(58, 58), new Vector2(-171, 70), Paper, AccentDark, 2f);
            AddText(qualityDecrease, "<", 18, FontStyle.Bold, Ink, new Vector2(42, 38), Vector2.zero);
            var quality = AddPanel(graphics, "Quality", new Vector2(264, 58), new Vector2(0, 70), new Color(0.93f, 0.86f, 0.71f, 0.6f), PaperShade, 2f);
            var qualityLabel = AddText(quality, "画面质量", 14, FontStyle.Bold, Ink, new Vector2(230, 38), Vector2.zero);
            var qualityIncrease = AddPanel(graphics, "Next Quality", new Vector2(58, 58), new Vector2(171, 70), Paper, AccentDark, 2f);
            AddText(qualityIncrease, ">", 18, FontStyle.Bold, Ink, new Vector2(42, 38), Vector2.zero);
            var vsync = AddPanel(graphics, "Vertical Sync", new Vector2(400, 68), new Vector2(0, -12), new Color(0.93f, 0.86f, 0.71f, 0.6f), AccentDark, 2f);
            var vsyncLabel = AddText(vsync, "垂直同步", 14, FontStyle.Bold, Ink, new Vector2(350, 38), Vector2.zero, TextAnchor.MiddleLeft);
            var audio = AddRect(content, "Audio Settings", new Vector2(420, 260), Vector2.zero);
            contents[2] = audio.gameObject;
            var volumeDown = AddPanel(audio, "Volume Down", new Vector2(58, 58), new Vector2(-171, 70), Paper, AccentDark, 2f);
            AddText(volumeDown, "-", 18, FontStyle.Bold, Ink, new Vector2(42, 38), Vector2.zero);
            var volume = AddPanel(audio, "Master Volume", new Vector2(264, 58), new Vector2(0, 70), new Color(0.93f, 0.86f, 0.71f, 0.6f), PaperShade, 2f);
            var volumeLabel = AddText(volume, "主音量", 14, FontStyle.Bold, Ink, new Vector2(230, 38), Vector2.zero);
            var volumeUp = AddPanel(audio, "Volume Up", new Vector2(58, 58), new Vector2(171, 70), Paper, AccentDark, 2f);
            AddText(volumeUp, "+", 18, FontStyle.Bold, Ink, new Vector2(42, 38), Vector2.zero);
            var mute = AddPanel(audio, "Mute", new Vector2(400, 68), new Vector2(0, -12), new Color(0.93f, 0.86f, 0.71f, 0.6f), AccentDark, 2f);
            var muteLabel = AddText(mute, "静音", 14, FontStyle.Bold, Ink, new Vector2(350, 38), Vector2.zero, TextAnchor.MiddleLeft);
            var controls = AddRect(content, "Control Settings", new Vector2(420, 260), Vector2.zero);
            contents[3] = controls.gameObject;
            var movement = AddPanel(controls, "Control Reference", new Vector2(400, 160), new Vector2(0, 28), new Color(0.93f, 0.86f, 0.71f, 0.5f), PaperShade, 2f);
            AddText(movement, "移动  WASD    互动  E\n翻滚  SPACE   指挥书  TAB\n建造  B       拆除  N       移动建筑  M", 13, FontStyle.Bold, Ink, new Vector2(350, 125), Vector2.zero, TextAnchor.UpperLeft);
            var language = AddRect(content, "Language Settings", new Vector2(420, 260), Vector2.zero);
            contents[4] = language.gameObject;
            var languageButtons = new RectTransform[3];
            var languageLabels = new TextMeshProUGUI[3];
            // The language buttons show localized names, and index i of the buttons lines up with
            // index i of these names.
            var languageNames = new[] { GameLocalization.Get("language.english"), GameLocalization.Get("language.chinese"), GameLocalization.Get("language.korean") };
            for (var index = 0; index < languageButtons.Length; index++)
            {
                var row = AddPanel(language, $"Language {index}", new Vector2(400, 64), new Vector2(0, 76 - index * 76), new Color(0.93f, 0.86f, 0.71f, 0.6f), AccentDark, 2f);
                languageButtons[index] = row;
                languageLabels[index] = AddText(row, languageNames[index], 14, FontStyle.Bold, Ink, new Vector2(350, 38), Vector2.zero, TextAnchor.MiddleLeft);
            }

            var restore = AddPanel(page.Right, "Restore Defaults", new Vector2(195, 62), new Vector2(-107, -168), new Color(0.93f, 0.86f, 0.71f, 0.62f), PaperShade, 2f);
            AddText(restore, "恢复默认", 13, FontStyle.Bold, Ink, new Vector2(165, 40), Vector2.zero);
            var back = AddPanel(page.Right, "Return To Game", new Vector2(195, 62), new Vector2(107, -168), new Color(0.7f, 0.84f, 0.72f, 0.72f), AccentDark, 2f);
            AddText(back, "返回游戏", 13, FontStyle.Bold, Ink, new Vector2(165, 40), Vector2.zero);
            var hint = AddText(page.Right, "设置会自动保存。", 10, FontStyle.Italic, MutedInk, new Vector2(400, 30), new Vector2(0, -220), TextAnchor.MiddleLeft);
            var settingsPage = page.Root.gameObject.AddComponent<CommandBookSettingsPagePresenter>();
            settingsPage.ConfigureIdentity(CommandBookPageId.Settings, PageNames[5], page.Root.gameObject); settingsPage.Configure(this, categories, categoryLabels, contents, detailTitle, fullscreen, fullscreenLabel, resolutionLabel, qualityDecrease, qualityIncrease, qualityLabel, vsync, vsyncLabel, volumeDown, volumeUp, volumeLabel, mute, muteLabel, languageButtons, languageLabels, restore, back, hint);
            return page.Root.gameObject;
        }

        /// <summary>
        /// Reads the day and the next siege day fresh on every hover, so the tooltip follows the
        /// day cycle while the book stays open.
        /// </summary>
        private TooltipContent BuildDateTooltip()
        {
            var currentDay = ResolveCurrentDay();
            var nextSiege = ResolveNextSiegeDay();
            return new TooltipContent(GameLocalization.Format("common.day_format", currentDay), GameLocalization.Get("tooltip.date_body"), GameLocalization.Format("tooltip.next_siege", nextSiege), TooltipTone.Neutral);
        }

        /// <summary>
        /// Missing managers fall back step by step: no housing manager gives demand equal to
        /// population and capacity equal to demand, so free is 0 and the tone is positive. With a
        /// demand of 9 and a capacity of 8, free is -1, which shows the shortage line in the
        /// warning tone.
        /// </summary>
        private TooltipContent BuildPopulationTooltip()
        {
            var population = workforceManager != null ? workforceManager.TotalPopulation : 0;
            var demand = housingManager != null ? housingManager.HousingDemand : population;
            var capacity = housingManager != null ? housingManager.HousingCapacity : demand;
            var free = capacity - demand;
            return new TooltipContent(GameLocalization.Get("tooltip.population_title"), GameLocalization.Format("tooltip.population_body", demand, capacity), free >= 0 ? GameLocalization.Format("tooltip.housing_free", free) : GameLocalization.Get("tooltip.housing_shortage"), free >= 0 ? TooltipTone.Positive : TooltipTone.Warning);
        }

        /// <summary>
        /// A positive tone needs at least one idle villager; zero turns it to a warning.
        /// </summary>
        private TooltipContent BuildIdleLaborTooltip()
        {
            var idle = workforceManager != null ? workforceManager.IdlePopulation : 0;
            return new TooltipContent(GameLocalization.Get("tooltip.idle_title"), GameLocalization.Format("tooltip.idle_body", idle), GameLocalization.Get("tooltip.idle_footer"), idle > 0 ? TooltipTone.Positive : TooltipTone.Warning);
        }

        /// <summary>
        /// Counts roster members that can deploy, skipping null entries. The footer states the
        /// fixed expedition size of 4.
        /// </summary>
        private static TooltipContent BuildCompanySummaryTooltip()
        {
            var expedition = CampaignSession.Roster.Where(member => member != null && member.CanDeploy).Count();
            return new TooltipContent(GameLocalization.Get("tooltip.roster_title"), GameLocalization.Format("tooltip.roster_body", CampaignSession.Roster.Count, expedition), GameLocalization.Format("tooltip.roster_footer", 4), TooltipTone.Neutral);
        }

        /// <summary>
        /// Severe injuries take priority for the tone: any severe case gives danger, otherwise any
        /// light case gives warning, and none gives positive.
        /// </summary>
        private static TooltipContent BuildWoundedSummaryTooltip()
        {
            var light = CampaignSession.Roster.Where(member => member != null && member.condition == CampaignUnitCondition.LightInjury).Count();
            var severe = CampaignSession.Roster.Where(member => member != null && member.condition == CampaignUnitCondition.SevereInjury).Count();
            return new TooltipContent(GameLocalization.Get("tooltip.wounded_title"), GameLocalization.Format("tooltip.wounded_body", light, severe), GameLocalization.Get("tooltip.wounded_footer"), severe > 0 ? TooltipTone.Danger : light > 0 ? TooltipTone.Warning : TooltipTone.Positive);
        }

        /// <summary>
        /// Each call searches the scene for the upkeep component. The daily requirement falls back
        /// to the last recorded settlement requirement when no component is found.
        /// </summary>
        private TooltipContent BuildFoodTooltip()
        {
            var total = FoodInventoryService.GetCampaignTotalFood(overviewFoodItem);
            var recruitCost = populationManager != null ? populationManager.RecruitmentFoodCost : 3;
            var upkeepNode = FindAnyObjectByType<SettlementDailyUpkeep2D>();
            var dailyRequirement = upkeepNode != null ? upkeepNode.CurrentDailyRequirement : CampaignSession.Settlement.lastFoodRequired;
            // A total of 24 and a requirement of 8 gives 3. A requirement of 0 skips the division
            // and leaves the days text empty.
            var daysRemaining = dailyRequirement > 0 ? total / dailyRequirement : 0;
            var shortageActive = CampaignSession.Settlement.foodShortageActive;
            var foodRuns = dailyRequirement > 0 ? GameLocalization.Format("tooltip.food_days", daysRemaining) : string.Empty;
            // Lists every food item resolved from the overview food item with its campaign count,
            // joined by " · ".
            var stockParts = FoodInventoryService.ResolveFoodItems(overviewFoodItem).Select(item => GameLocalization.Format("tooltip.food_stock_entry", item.DisplayName, CampaignSession.GetItemCount(item)));
            var stockSummary = string.Join(" · ", stockParts);
            return new TooltipContent(GameLocalization.Get("overview.food"), GameLocalization.Format("tooltip.food_body", total, dailyRequirement, foodRuns, recruitCost, stockSummary), shortageActive ? GameLocalization.Get("tooltip.food_shortage_active") : GameLocalization.Get("tooltip.food_shortage_rule"), shortageActive ? TooltipTone.Danger : TooltipTone.Positive);
        }

        /// <summary>
        /// Without a scheduled attack, the footer says whether the siege sequence has finished or
        /// nothing is scheduled yet, always in a positive tone.
        /// </summary>
        private TooltipContent BuildSiegeTooltip()
        {
            var hasScheduledAttack = CampaignSession.State?.siege?.HasScheduledAttack == true;
            if (!hasScheduledAttack)
            {
                var noAttackTitle = GameLocalization.Get("ui.enemy_siege");
                var noAttackBody = GameLocalization.Get("expedition.siege_rules");
                var completed = CampaignSession.State?.siege?.demoCompleted == true;
                var noAttackFooter = GameLocalization.Get(completed ? "overview.siege_ended" : "overview.no_siege_scheduled");
                return new TooltipContent(noAttackTitle, noAttackBody, noAttackFooter, TooltipTone.Positive);
            }
            var nextSiege = ResolveNextSiegeDay();
            // Days left are clamped at 0. With next 7 and current 5 it is 2, giving a warning; at
            // 0 the body says the siege is now, and the tone is danger at 1 or less.
            var daysRemaining = Mathf.Max(0, nextSiege - ResolveCurrentDay());
            return new TooltipContent(GameLocalization.Get("ui.enemy_siege"), daysRemaining > 0 ? GameLocalization.Format("tooltip.siege_upcoming", nextSiege, daysRemaining) : GameLocalization.Get("tooltip.siege_now"), GameLocalization.Get("tooltip.siege_footer"), daysRemaining <= 1 ? TooltipTone.Danger : daysRemaining <= 3 ? TooltipTone.Warning : TooltipTone.Positive);
        }

        private TooltipContent BuildLaborSummaryTooltip()
        {
            var total = workforceManager != null ? workforceManager.TotalPopulation : 0;
            var assigned = workforceManager != null ? workforceManager.AssignedPopulation : 0;
            return new TooltipContent(GameLocalization.Get("ui.village_labor"), GameLocalization.Format("tooltip.labor_body", assigned, total), GameLocalization.Get("tooltip.labor_hours"), TooltipTone.Neutral);
        }

        /// <summary>
        /// Adds the role status text under the role's base body and keeps the base title, footer
        /// and tone.
        /// </summary>
        private TooltipContent BuildLaborTooltip(VillageLaborRole role)
        {
            var baseTooltip = BuildLaborBaseTooltip(role);
            return new TooltipContent(baseTooltip.Title, baseTooltip.Body + "\n\n" + PrototypeAccess.RoleStatus(role), baseTooltip.Footer, baseTooltip.Tone);
        }

        /// <summary>
        /// Each call searches the scene for the daily work settlement. Without it, quotas are
        /// estimated from the assigned count: 3 farmers give 30, 3 lumberjacks give 3 and 3 miners
        /// give 15.
        /// </summary>
        private TooltipContent BuildLaborBaseTooltip(VillageLaborRole role)
        {
            var settlement = FindAnyObjectByType<VillageDailyWorkSettlement2D>();
            var count = workforceManager != null ? workforceManager.GetAssignedCount(role) : 0;
            switch (role)
            {
                case VillageLaborRole.Farmer:
                    return new TooltipContent(GameLocalization.Get("village.farmer"), GameLocalization.Get("tooltip.farmer_body"), count > 0 ? string.Format(SettlementCommandTextCatalog.TooltipJobOutput, count, settlement != null ? settlement.GetDailyQuota(VillageWorkType.TillSoil) : count * 10, SettlementCommandTextCatalog.TooltipFarmTasks) : SettlementCommandTextCatalog.TooltipNoFarmer, TooltipTone.Positive);
                case VillageLaborRole.Lumberjack:
                    return new TooltipContent(GameLocalization.Get("village.lumberjack"), GameLocalization.Get("tooltip.lumber_body"), count > 0 ? string.Format(SettlementCommandTextCatalog.TooltipJobOutput, count, settlement != null ? settlement.GetDailyQuota(VillageWorkType.ChopWood) : count, SettlementCommandTextCatalog.TooltipTrees) : SettlementCommandTextCatalog.TooltipNoLumber, TooltipTone.Positive);
                case VillageLaborRole.Miner:
                    return new TooltipContent(GameLocalization.Get("village.miner"), GameLocalization.Get("tooltip.miner_body"), count > 0 ? string.Format(SettlementCommandTextCatalog.TooltipJobOutput, count, settlement != null ? settlement.GetDailyQuota(VillageWorkType.MineStone) : count * 5, SettlementCommandTextCatalog.TooltipMiningActions) : SettlementCommandTextCatalog.TooltipNoMiner, TooltipTone.Positive);
                case VillageLaborRole.Hauler:
                    // The footer counts the piles held by a logistics service found in the scene,
                    // using 0 when there is none.
                    return new TooltipContent(SettlementCommandTextCatalog.VillageRoleHauler, GameLocalization.Get("village.hauler_duties"), count > 0 ? string.Format(SettlementCommandTextCatalog.TooltipHaulerFormat, count, FindAnyObjectByType<VillageLogisticsService2D>()?.Piles.Count ?? 0) : SettlementCommandTextCatalog.TooltipNoHauler, count > 0 ? TooltipTone.Positive : TooltipTone.Warning);
                case VillageLaborRole.Blacksmith:
                    return new TooltipContent(GameLocalization.Get("village.blacksmith"), GameLocalization.Get("tooltip.blacksmith_body"), count > 0 ? string.Format(SettlementCommandTextCatalog.VillageWorkingFormat, count) : SettlementCommandTextCatalog.TooltipNoBlacksmith, TooltipTone.Positive);
                case VillageLaborRole.Builder:
                    return new TooltipContent(GameLocalization.Get("village.builder"), GameLocalization.Get("tooltip.builder_body"), count > 0 ? string.Format(SettlementCommandTextCatalog.VillageWorkingFormat, count) : SettlementCommandTextCatalog.TooltipNoBuilder, TooltipTone.Positive);
                case VillageLaborRole.Scholar:
                    return new TooltipContent(GameLocalization.Get("village.scholar"), GameLocalization.Get("research.shift"), GameLocalization.Get("village.scholar_duties"), TooltipTone.Positive);
                // Any role value without a case, including one made from an unexpected context
                // index, gets generic text with an empty footer.
                default:
                    return new TooltipContent(SettlementCommandTextCatalog.TooltipVillagerWork, SettlementCommandTextCatalog.TooltipNoJobInfo, "", TooltipTone.Neutral);
            }
        }

        /// <summary>
        /// Without a population manager, returns an inactive-tone notice with no footer. Otherwise
        /// the tone follows CanRecruit.
        /// </summary>
        private TooltipContent BuildVillagerRecruitmentTooltip()
        {
            if (populationManager == null)
            {
                return new TooltipContent(GameLocalization.Get("village.recruit"), GameLocalization.Get("tooltip.recruit_unavailable"), string.Empty, TooltipTone.Inactive);
            }

            var foodItemLabel = GameLocalization.Get("village.food");
            var footer = GameLocalization.Format("tooltip.current_owned", populationManager.CurrentFood);
            var body = GameLocalization.Format("tooltip.recruit_body", foodItemLabel, populationManager.RecruitmentFoodCost, GameLocalization.TranslateSource(populationManager.RecruitmentStatus));
            return new TooltipContent(GameLocalization.Get("village.recruit"), body, footer, populationManager.CanRecruit ? TooltipTone.Positive : TooltipTone.Warning);
        }

        private static TooltipContent BuildExpeditionSquadTooltip()
        {
            return new TooltipContent(GameLocalization.Get("company.expedition"), GameLocalization.Get("tooltip.expedition_body"), GameLocalization.Get("tooltip.severe_no_squad"), TooltipTone.Positive);
        }
        private static TooltipContent BuildReserveSquadTooltip() => new TooltipContent(GameLocalization.Get("company.reserve"), GameLocalization.Get("tooltip.reserve_body"), GameLocalization.Get("tooltip.scroll_more"), TooltipTone.Neutral);
        private static TooltipContent BuildPromotionTooltip() => new TooltipContent(GameLocalization.Get("tooltip.promotion_title"), GameLocalization.Get("tooltip.promotion_body"), GameLocalization.Get("tooltip.promotion_demo"), TooltipTone.Warning);

        private TooltipContent BuildEnlistmentTooltip()
        {
            var idle = workforceManager != null ? workforceManager.IdlePopulation : 0;
            return new TooltipContent(GameLocalization.Get("tooltip.enlist_title"), GameLocalization.Get("tooltip.enlist_body"), idle > 0 ? GameLocalization.Format("tooltip.idle_current", idle) : GameLocalization.Get("tooltip.enlist_no_idle"), idle > 0 ? TooltipTone.Positive : TooltipTone.Warning);
        }

        /// <summary>
        /// A null member means an empty row, with different text for expedition and reserve.
        /// Otherwise the body combines unit type, level, condition, its consequence and food
        /// ration, and adds recovery time for injuries.
        /// </summary>
        private static TooltipContent BuildUnitTooltip(CampaignUnitState member, bool expeditionMember)
        {
            if (member == null)
            {
                return new TooltipContent(expeditionMember ? GameLocalization.Get("tooltip.empty_expedition") : GameLocalization.Get("company.reserve"), expeditionMember ? GameLocalization.Get("tooltip.empty_expedition_body") : GameLocalization.Get("tooltip.empty_reserve_body"), string.Empty, TooltipTone.Inactive);
            }

            var definition = CampaignSession.GetUnitDefinition(member.archetypeId);
            var unitType = definition != null ? definition.DisplayName : GameLocalization.Get("company.unit");

            string condition;
            string consequence;
            var recovery = string.Empty;
            TooltipTone statusTone;
            var dailyFood = definition != null ? definition.DailyFoodCost : 1;
            // Every condition other than the enum's default value adds one food per day. This test
            // does not depend on the named cases in the switch below.
            var extraFood = member.condition == default(CampaignUnitCondition) ? 0 : 1;
            switch (member.condition)
            {
                case CampaignUnitCondition.LightInjury:
                    condition = GameLocalization.Get("company.light_injury");
                    // Deployment health is shown as a rounded percentage, so 0.754 becomes 75.
                    consequence = GameLocalization.Format("tooltip.light_consequence", Mathf.RoundToInt(CampaignSession.GetDeploymentHealth(member) * 100f));
                    // Shows at least one recovery day, even when the stored count has reached 0.
                    recovery = GameLocalization.Format("tooltip.light_recovery", Mathf.Max(1, member.recoveryDaysRemaining));
                    statusTone = TooltipTone.Warning;
                    break;
                case CampaignUnitCondition.SevereInjury:
                    condition = GameLocalization.Get("company.severe_injury");
                    consequence = GameLocalization.Get("tooltip.severe_consequence");
                    recovery = GameLocalization.Format("tooltip.severe_recovery", Mathf.Max(1, member.recoveryDaysRemaining));
                    statusTone = TooltipTone.Danger;
                    break;
                default:
                    condition = GameLocalization.Get("company.normal");
                    consequence = GameLocalization.Get("tooltip.healthy_consequence");
                    statusTone = TooltipTone.Positive;
                    break;
            }

            var food = extraFood > 0 ? GameLocalization.Format("tooltip.injured_ration", dailyFood, extraFood) : GameLocalization.Format("tooltip.normal_ration", dailyFood);
            var footer = extraFood > 0 ? GameLocalization.Get("tooltip.no_food_recovery") : string.Empty;
            var tooltipBody = GameLocalization.Format("tooltip.unit_summary", unitType, Mathf.Max(1, member.level), condition, consequence, food);
            // Only the two injury cases set recovery, so healthy members get no extra line.
            if (!string.IsNullOrWhiteSpace(recovery))
            {
                tooltipBody += "\n" + recovery;
            }
            // Uses the translated callsign when there is one, and otherwise the unit type as the
            // title.
            return new TooltipContent(string.IsNullOrWhiteSpace(member.callsign) ? unitType : GameLocalization.TranslateCallsign(member.callsign), tooltipBody, footer, statusTone);
        }

        /// <summary>
        /// An empty slot gets an inactive notice. For an item, the description is chosen by exact
        /// item id, the footer shows the campaign count, and the tone stays neutral.
        /// </summary>
        private static TooltipContent BuildItemTooltip(ItemDefinition item)
        {
            if (item == null)
            {
                return new TooltipContent(GameLocalization.Get("ui.empty_storage"), GameLocalization.Get("tooltip.empty_item_body"), string.Empty, TooltipTone.Inactive);
            }

            var count = CampaignSession.GetItemCount(item);
            TooltipTone tone = TooltipTone.Neutral;
            string description;

            // A null item id becomes an empty string and falls through to the unknown-item
            // description; ids not listed here do the same.
            switch (item.ItemId ?? string.Empty)
            {
                case "produce_carrot":
                case "produce_cabbage":
                case "produce_pumpkin":
                case "produce_radish":
                    description = GameLocalization.Get("tooltip.item_food_crop");
                    break;

                case "seed_carrot":
                case "seed_flax":
                case "seed_cabbage":
                case "seed_pumpkin":
                case "seed_radish":
                    description = GameLocalization.Get("tooltip.item_seed");
                    break;

                case "resource_wood":
                    description = GameLocalization.Get("tooltip.item_wood");
                    break;

                case "resource_stone":
                    description = GameLocalization.Get("tooltip.item_stone");
                    break;

                case "resource_iron_ore":
                case "material_iron_ingot":
                    description = GameLocalization.Get("tooltip.item_metalworking");
                    break;

                case "equipment_sword_basic":
                case "equipment_greatsword_narrow":
                case "equipment_greatsword_broad":
                case "equipment_axe_hook":
                case "equipment_sword_broad":
                case "equipment_spear_fine":
                case "equipment_spear_basic":
                case "equipment_shield_iron":
                case "equipment_battle_axe":
                    description = GameLocalization.Get("tooltip.item_weapons");
                    break;

                case "equipment_armor_basic":
                case "equipment_armor_leather":
                    description = GameLocalization.Get("tooltip.item_armor");
                    break;

                default:
                    description = GameLocalization.Get("tooltip.item_unknown");
                    break;
            }

            return new TooltipContent(item.DisplayName, description, GameLocalization.Format("tooltip.item_count", count), tone);
        }

        /// <summary>
        /// Every page pair gets the settings side tab and all six tab labels. pageIndex only
        /// decides which of them is highlighted, and -1 highlights none.
        /// </summary>
        private PagePair CreatePagePair(Transform parent, string name, int pageIndex)
        {
            var pair = AddRect(parent, name, bookSize, Vector2.zero);
            var left = AddRect(pair, "Left Page", pageSize, leftPageCenter);
            var right = AddRect(pair, "Right Page", pageSize, rightPageCenter);
            AddSettingsSideTab(pair, pageIndex);
            AddTabLabels(pair, pageIndex);
            return new PagePair(pair, left, right);
        }

        /// <summary>
        /// Every page root carries the settings side tab, highlighted only on the settings page.
        /// </summary>
        private void AddSettingsSideTab(RectTransform root, int activePage)
        {
            // The side tab is always drawn with the Legacy style, so it is a drawn border and
            // fill, never holder artwork.
            var settingsIsActive = activePage == (int)CommandBookPageId.Settings;
            AddPanel(
                root,
                "Settings Side Tab",
                new Vector2(86, 52),
                TabCenter(5),
                settingsIsActive ? new Color(0.78f, 0.88f, 0.75f, 1f) : Paper,
                settingsIsActive ? AccentDark : PaperShade,
                settingsIsActive ? 3f : 2f,
                CommandBookPanelStyle.Legacy);
        }

        /// <summary>
        /// Returns the title text, or the subtitle text when showSubtitle is set and the subtitle
        /// is not blank. Callers that want the count line rely on getting the subtitle back.
        /// </summary>
        private TextMeshProUGUI AddHeader(RectTransform page, string title, string subtitle = null, bool showSubtitle = false)
        {
            // With a subtitle, the title moves up to 226, the subtitle sits at 197 and the divider
            // drops to 180, so the three do not overlap.
            var titleHeight = showSubtitle ? 226f : 216f;
            var dividerY = showSubtitle ? 180f : 188f;
            var titleText = AddText(page, title, 26, FontStyle.Bold, Ink, new Vector2(390, 42), new Vector2(0, titleHeight));
            if (showSubtitle && !string.IsNullOrWhiteSpace(subtitle))
            {
                titleText = AddText(page, subtitle, 11, FontStyle.Bold, AccentDark, new Vector2(360, 22), new Vector2(0, 197));
            }

            AddHeaderDivider(page, dividerY);
            return titleText;
        }

        /// <summary>
        /// The divider sprite is cached after its first successful load. While it cannot be loaded,
        /// a 360-wide ink line is drawn instead, and that line does not count toward
        /// HasAuthoredBookArtwork.
        /// </summary>
        private void AddHeaderDivider(RectTransform page, float y)
        {
            headerDividerSprite ??= ArtResources.Load<Sprite>(HeaderDividerResource);
            if (headerDividerSprite == null)
            {
                AddLine(page, new Vector2(-180, y), new Vector2(180, y), Ink, 2f);
                return;
            }

            var divider = AddRect(page, "Header Divider", new Vector2(160, 32), new Vector2(0, y));
            var image = AddImage(divider, "Header Divider Artwork", headerDividerSprite, Color.white);
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.rectTransform.sizeDelta = divider.sizeDelta;
        }

        /// <summary>
        /// Draws the label with a 380-wide rule 17 units below its centre.
        /// </summary>
        private void AddSectionLabel(RectTransform page, string text, Vector2 position)
        {
            AddText(page, text, 12, FontStyle.Bold, Ink, new Vector2(250, 24), position, TextAnchor.MiddleCenter);
            AddLine(page, position + new Vector2(-190, -17), position + new Vector2(190, -17), PaperShade, 2f);
        }

        /// <summary>
        /// Draws every tab name on each page root, so the labels turn with the page. The active
        /// page's label is coloured with the accent.
        /// </summary>
        private void AddTabLabels(RectTransform root, int activePage)
        {
            for (var index = 0; index < PageNames.Length; index++)
            {
                var label = AddText(root, PageNames[index], 13, FontStyle.Bold, index == activePage ? AccentDark : Ink, new Vector2(88, 38), TabCenter(index));
                // AddText turned auto-sizing on; switching it off keeps a fixed size of one below
                // the body size (10 gives 9, with a floor of 8). Long names are truncated rather
                // than shrunk.
                label.enableAutoSizing = false;
                label.fontSize = Mathf.Max(8f, bodyPixelFontSize - 1f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Truncate;
            }
        }

        /// <summary>
        /// The hit areas sit on the book stage, not inside page roots, so they stay clickable
        /// whichever page is active.
        /// </summary>
        private void BuildTabClickAreas(RectTransform bookStage)
        {
            tabClickAreas = new RectTransform[PageCount];
            for (var pageIndex = 0; pageIndex < PageCount; pageIndex++)
            {
                var area = AddRect(bookStage, $"Tab Click Area {pageIndex + 1} - {PageNames[pageIndex]}", tabClickSize, TabCenter(pageIndex));
                tabClickAreas[pageIndex] = area;
            }
        }

        /// <summary>
        /// Needs pageRoots and tabClickAreas to be filled already, which is why BuildVisualTree
        /// calls BuildTabClickAreas before this. Each presenter is found on its root with
        /// GetComponent.
        /// </summary>
        private void BuildPageBindings()
        {
            pageBindings = new CommandBookPageBinding[PageCount];
            for (var pageIndex = 0; pageIndex < PageCount; pageIndex++)
            {
                var presenter = pageRoots[pageIndex].GetComponent<CommandBookPagePresenter>();
                var binding = new CommandBookPageBinding();
                // Settings uses book frame 0 and every other page uses its index plus one, so page
                // 2 shows tab frame 3.
                var frameIndex = pageIndex == (int)CommandBookPageId.Settings ? 0 : pageIndex + 1;
                binding.Configure((CommandBookPageId)pageIndex, PageNames[pageIndex], frameIndex, presenter, tabClickAreas[pageIndex]);
                pageBindings[pageIndex] = binding;
            }
        }

        /// <summary>
        /// Returns only the text; callers that need the card reach it through the text's parent.
        /// </summary>
        private TextMeshProUGUI AddMetricCard(RectTransform parent, string name, string content, Vector2 position, Color accent)
        {
            var panel = AddPanel(parent, name, new Vector2(202, 84), position, new Color(0.93f, 0.86f, 0.71f, 0.6f), accent, 2f);
            return AddText(panel, content, 13, FontStyle.Bold, accent, new Vector2(170, 34), Vector2.zero);
        }

        private TextMeshProUGUI AddLargeResourceCard(RectTransform parent, string name, string content, Vector2 position, Color accent)
        {
            var panel = AddPanel(parent, name, new Vector2(430, 82), position, new Color(0.93f, 0.86f, 0.71f, 0.62f), accent, 2f);
            return AddText(panel, content, 17, FontStyle.Bold, accent, new Vector2(360, 35), Vector2.zero, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Icons are sized and placed by hand because AddRawImage leaves size at the default. A
        /// slot without an icon gets a fully transparent image. The view is refreshed once before
        /// it is returned.
        /// </summary>
        private CommandBookItemSlotView CreateInventorySlot(RectTransform parent, string name, Vector2 position, ItemDefinition item)
        {
            var slot = AddPanel(parent, name, new Vector2(198, 98), position, new Color(0.93f, 0.86f, 0.71f, 0.58f), PaperShade, 2f);
            var icon = AddRawImage(slot, "Item Icon", item != null && item.Icon != null ? item.Icon.texture : null, item != null && item.Icon != null ? Color.white : new Color(1f, 1f, 1f, 0f));
            icon.rectTransform.sizeDelta = ToLogicalSize(new Vector2(54, 54));
            icon.rectTransform.anchoredPosition = ToLogicalPosition(new Vector2(58, 4));

            var nameLabel = AddText(slot, item != null ? item.DisplayName : GameLocalization.Get("ui.empty_storage"), 10, FontStyle.Bold, Ink, new Vector2(112, 38), new Vector2(-32, 15), TextAnchor.MiddleLeft);
            var count = AddText(slot, item != null ? "0" : string.Empty, 12, FontStyle.Bold, AccentDark, new Vector2(112, 25), new Vector2(-32, -23), TextAnchor.MiddleLeft);

            var view = slot.gameObject.AddComponent<CommandBookItemSlotView>();
            view.Configure(item, icon, nameLabel, count);
            view.Refresh();
            return view;
        }

        /// <summary>
        /// Index 2 gives (650, 190 - 152) = (650, 38) before scaling.
        /// </summary>
        private Vector2 TabCenter(int index)
        {
            return firstTabCenter + Vector2.down * tabVerticalSpacing * index;
        }

        /// <summary>
        /// Placed on the canvas root rather than the book stage, 498 authored units below the
        /// centre.
        /// </summary>
        private void AddFooter(RectTransform canvas)
        {
            var footer = AddRect(canvas, "Command Book Footer", new Vector2(1000, 34), new Vector2(0, -498));
            AddText(footer, "TAB 关闭     1-6 / 点击侧签切换页面", 14, FontStyle.Bold, new Color(0.92f, 0.83f, 0.64f, 0.92f), new Vector2(980, 30), Vector2.zero);
        }
        /// <summary>
        /// The status bar is a background the size of its holder with a fill anchored to the
        /// holder's left edge. The fill is 68 by 6 authored, or 34 by 3 at scale 0.5.
        /// </summary>
        private CampaignBriefingUnitCard CreateUnitCard(RectTransform parent, string label, Sprite portrait, Vector2 position, Color statusColor)
        {
            var card = AddPanel(parent, label, new Vector2(104, 154), position, new Color(0.93f, 0.86f, 0.71f, 0.72f), PaperShade, 2f);
            var image = AddPortrait(card, portrait, new Vector2(96, 96), new Vector2(0, 22));
            var text = AddText(card, label, 9, FontStyle.Bold, Ink, new Vector2(96, 38), new Vector2(0, -39));
            var statusHolder = AddRect(card, "Status", new Vector2(82,8), new Vector2(0,-61));
            AddImage(statusHolder, "Status Background", null, PaperShade).rectTransform.sizeDelta = statusHolder.sizeDelta;
            var status = AddImage(statusHolder, "Status Fill", null, statusColor);
            status.rectTransform.anchorMin = new Vector2(0, 0.5f);
            status.rectTransform.anchorMax = new Vector2(0, 0.5f);
            status.rectTransform.pivot = new Vector2(0, 0.5f);
            status.rectTransform.anchoredPosition = Vector2.zero;
            status.rectTransform.sizeDelta = ToLogicalSize(new Vector2(68, 6));
            return new CampaignBriefingUnitCard(card.gameObject, image, text);
        }

        /// <summary>
        /// Example: a 64 by 64 sprite with a 40 crop and offset (4, 0) centres on (36, 32). That
        /// gives x = 16 (clamped to 0–24) and y = 12, so the crop is (16, 12, 40, 40). A 32-pixel
        /// sprite shrinks the crop to 32 and clamps it to (0, 0).
        /// </summary>
        private RawImage AddPortrait(RectTransform parent, Sprite portrait, Vector2 size, Vector2 position)
        {
            // Crop the portrait to a square window around its center, shifted by the configured offset.
            var image = AddRawImage(parent, "Portrait", portrait != null ? portrait.texture : null, portrait != null ? Color.white : Accent);
            image.rectTransform.sizeDelta = ToLogicalSize(size);
            image.rectTransform.anchoredPosition = ToLogicalPosition(position);
            if (portrait != null && portrait.texture != null)
            {
                var source = portrait.rect;
                // The crop never exceeds the sprite's width or height, which keeps the clamp range
                // from going negative.
                var cropSize = Mathf.Min(new[] { portraitCropPixels, source.width, source.height });
                var portraitCenter = source.center + portraitCropOffsetPixels;
                var portraitRect = new Rect(
                    Mathf.Clamp(portraitCenter.x - cropSize * 0.5f, source.xMin, source.xMax - cropSize),
                    Mathf.Clamp(portraitCenter.y - cropSize * 0.5f, source.yMin, source.yMax - cropSize),
                    cropSize,
                    cropSize);
                // The pixel rect is divided by the full texture size, so cropping is also correct
                // for sprites packed into a larger atlas texture.
                image.uvRect = NormalizePixelRect(portraitRect, portrait.texture);
            }

            return image;
        }

        /// <summary>
        /// Returns the row as the click area and hands out the status label through the out
        /// parameter.
        /// </summary>
        private RectTransform CreateMissionRow(RectTransform page, string title, string threat, string time, float y, Color statusColor, out TextMeshProUGUI statusLabel)
        {
            var row = AddPanel(page, title, new Vector2(410, 66), new Vector2(0, y), new Color(0.93f, 0.86f, 0.71f, 0.58f), PaperShade, 2f);
            AddText(row, title, 15, FontStyle.Bold, Ink, new Vector2(210, 26), new Vector2(-80, 12), TextAnchor.MiddleLeft);
            AddText(row, threat, 11, FontStyle.Bold, statusColor, new Vector2(125, 22), new Vector2(126, 12), TextAnchor.MiddleRight);
            statusLabel = AddText(row, time, 11, FontStyle.Normal, MutedInk, new Vector2(250, 20), new Vector2(-60, -17), TextAnchor.MiddleLeft);
            return row;
        }

        /// <summary>
        /// The route lines are added before the nodes so the nodes draw on top of them. The
        /// returned markers are in camp order 0, 1, 2.
        /// </summary>
        private RectTransform[] BuildExpeditionMapGraphic(RectTransform map)
        {
            var origin = new Vector2(-128, -72);
            var first = new Vector2(-82, 76);
            var second = new Vector2(52, 84);
            var third = new Vector2(126, -45);
            AddLine(map, origin, first, MutedInk, 3f);
            AddLine(map, origin, second, MutedInk, 3f);
            AddLine(map, second, third, MutedInk, 3f);
            var visited = AddPanel(map, "Map Node V", new Vector2(42, 42), origin, Paper, Good, 3f);
            AddText(visited, "V", 16, FontStyle.Bold, Good, new Vector2(36, 36), Vector2.zero);
            AddText(map, "村庄", 9, FontStyle.Bold, Ink, new Vector2(90, 18), origin + new Vector2(0, -34));
            return new[] { CreateCampaignMapNode(map, "I", "河畔", first, Good), CreateCampaignMapNode(map, "II", "灰烬", second, Warning), CreateCampaignMapNode(map, "III", "据点", third, Danger) };
        }

        /// <summary>
        /// The node label is parented to the map rather than the node, so it sits 42 units below
        /// the marker without being clipped to it.
        /// </summary>
        private RectTransform CreateCampaignMapNode(RectTransform map, string rank, string label, Vector2 position, Color color)
        {
            var node = AddPanel(map, "Orc Camp " + rank, new Vector2(58, 58), position, Paper, color, 3f);
            AddText(node, rank, 15, FontStyle.Bold, color, new Vector2(48, 36), new Vector2(0, 0));
            AddText(map, label, 9, FontStyle.Bold, color, new Vector2(90, 18), position + new Vector2(0, -42));
            return node;
        }

        /// <summary>
        /// The size is scaled by panelSizeScale here and by layoutScale in AddRect. A holder sprite
        /// with border data is nine-sliced, otherwise drawn simple. Without a sprite, a full-size
        /// border image gets an inset fill. With borderSize 2 the inset is round(2.12 * 0.5) = 1,
        /// so the fill is 2 smaller on each axis; with 3 it is 4 smaller.
        /// </summary>
        private RectTransform AddPanel(Transform parent, string name, Vector2 size, Vector2 position,
            Color fill, Color border, float borderSize = 2f,
            CommandBookPanelStyle panelStyle = CommandBookPanelStyle.Standard)
        {
            var authoredSize = size * panelSizeScale;
            var panel = AddRect(parent, name, authoredSize, position);
            var holderSprite = ResolvePanelSprite(panelStyle);
            if (holderSprite != null)
            {
                var holder = AddImage(panel, "Holder Artwork", holderSprite, Color.white);
                var artworkBorder = holderSprite.border;
                // A sprite with all-zero borders would stretch badly when sliced, so it is drawn
                // simple.
                holder.type = artworkBorder.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
                holder.rectTransform.sizeDelta = panel.sizeDelta;
                holder.rectTransform.anchoredPosition = Vector2.zero;
                return panel;
            }
            var outlineWidth = borderSize * panelSizeScale;
            var outline = AddImage(panel, "Border", null, border);
            outline.rectTransform.sizeDelta = panel.sizeDelta;
            var inner = AddImage(panel, "Fill", null, fill);
            // The inset has a floor of 1 and the fill keeps at least 1 by 1, so even thin borders
            // stay visible and tiny panels keep a fill.
            var inset = Mathf.Max(1f, Mathf.Round(outlineWidth * layoutScale));
            inner.rectTransform.sizeDelta = Vector2.Max(Vector2.one, panel.sizeDelta - Vector2.one * inset * 2f);
            inner.rectTransform.anchoredPosition = Vector2.zero;
            return panel;
        }

        /// <summary>
        /// Each holder sprite is cached after loading. A failed load leaves the field null, so the
        /// next call tries again. Legacy and any other value return null.
        /// </summary>
        private Sprite ResolvePanelSprite(CommandBookPanelStyle panelStyle)
        {
            switch (panelStyle)
            {
                case CommandBookPanelStyle.Standard:
                    standardHolderSprite ??= ArtResources.Load<Sprite>(StandardHolderResource);
                    return standardHolderSprite;
                case CommandBookPanelStyle.Emphasis:
                    emphasisHolderSprite ??= ArtResources.Load<Sprite>(EmphasisHolderResource);
                    return emphasisHolderSprite;
                default:
                    return null;
            }
        }


        /// <summary>
        /// Builds a centred text from authored units. Its height is raised to the font size plus 4:
        /// size 19 maps to display size 16, so a 32-tall box (16 after scaling) grows to 20.
        /// Wrapping is on only for content with a newline. Text that matches a localization source
        /// gets a binding.
        /// </summary>
        private TextMeshProUGUI AddText(Transform parent, string content, int size, FontStyle style, Color color, Vector2 rectSize, Vector2 position, TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            var go = new GameObject("Text " + content, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            var logicalSize = ToLogicalSize(rectSize);
            var fontSize = ResolvePixelFontSize(size);
            logicalSize.y = Mathf.Max(logicalSize.y, fontSize + 4f);
            rect.sizeDelta = logicalSize;
            rect.anchoredPosition = ToLogicalPosition(position);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.font = ResolveFont(size, style);
            text.text = content;
            text.fontSize = fontSize;
            // Runtime bitmap fonts own the pixel identity; artificial TMP weight/outlines blur it.
            text.fontStyle = FontStyles.Normal;
            text.color = color;
            text.alignment = ToTmpAlignment(alignment);
            text.textWrappingMode = content.Contains("\n") ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text is turned off, so tags inside content show as plain characters.
            text.richText = false;
            text.enableAutoSizing = true;
            // Auto-sizing may shrink the text to 72% with a floor of 6, so a size of 10 can drop
            // to 7.2, and a size of 16 to about 11.5.
            text.fontSizeMin = Mathf.Max(6f, fontSize * 0.72f);
            text.fontSizeMax = fontSize;
            text.extraPadding = false;
            // Texts never take raycasts; clicks and hovers are resolved by rectangle tests on
            // panels instead.
            text.raycastTarget = false;
            if (GameLocalization.TryGetKeyForSource(content, out _))
            {
                var binding = go.AddComponent<TopDownActionRPG.Localization.LocalizedTextBinding>();
                binding.ConfigureFromSource(content);
            }

            return text;
        }
        /// <summary>
        /// The new RectTransform keeps its default size, so every caller sets sizeDelta or
        /// stretches the image itself.
        /// </summary>
        private Image AddImage(Transform parent, string name, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // UI raycasts are off for images too. Hit testing goes through
            // RectangleContainsScreenPoint on the stored rects, not through UI events.
            image.raycastTarget = false;
            return image;
        }
        private RawImage AddRawImage(Transform parent, string name, Texture texture, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<RawImage>();
            image.texture = texture;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Every layout rect is anchored and pivoted at its parent's centre, so positions are
        /// offsets from the parent's middle.
        /// </summary>
        private RectTransform AddRect(Transform parent, string name, Vector2 size, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = ToLogicalSize(size);
            rect.anchoredPosition = ToLogicalPosition(position);
            return rect;
        }

        /// <summary>
        /// Rounds each scaled axis and keeps it at least 1. Mathf.Round sends halves to the even
        /// number, so 105 at scale 0.5 gives 52 and 1 gives 0, which the floor then lifts to 1.
        /// </summary>
        private Vector2 ToLogicalSize(Vector2 authoredSize)
        {
            return new Vector2(
                Mathf.Max(1f, Mathf.Round(authoredSize.x * layoutScale)),
                Mathf.Max(1f, Mathf.Round(authoredSize.y * layoutScale)));
        }

        /// <summary>
        /// Positions are rounded the same way as sizes but have no floor, so zero and negative
        /// offsets are kept.
        /// </summary>
        private Vector2 ToLogicalPosition(Vector2 authoredPosition)
        {
            return new Vector2(
                Mathf.Round(authoredPosition.x * layoutScale),
                Mathf.Round(authoredPosition.y * layoutScale));
        }

        /// <summary>
        /// Maps the nine legacy anchors to TextMesh Pro alignments. Any other value gives centre.
        /// </summary>
        private static TextAlignmentOptions ToTmpAlignment(TextAnchor alignment)
        {
            return alignment switch
            {
                TextAnchor.LowerLeft => TextAlignmentOptions.BottomLeft,
                TextAnchor.LowerCenter => TextAlignmentOptions.Bottom,
                TextAnchor.LowerRight => TextAlignmentOptions.BottomRight,
                TextAnchor.MiddleLeft => TextAlignmentOptions.Left,
                TextAnchor.MiddleCenter => TextAlignmentOptions.Center,
                TextAnchor.MiddleRight => TextAlignmentOptions.Right,
                TextAnchor.UpperLeft => TextAlignmentOptions.TopLeft,
                TextAnchor.UpperCenter => TextAlignmentOptions.Top,
                TextAnchor.UpperRight => TextAlignmentOptions.TopRight,
                _ => TextAlignmentOptions.Center
            };
        }

        /// <summary>
        /// Builds the line as a rect as long as the segment, centred on its midpoint and rotated by
        /// atan2. The segment from (-128, -72) to (-82, 76) is about 155 long at about 72.7
        /// degrees. Thickness 3 scales to 1.5 and rounds to 2.
        /// </summary>
        private void AddLine(Transform parent, Vector2 from, Vector2 to, Color color, float thickness)
        {
            var delta = to - from;
            var line = AddRect(parent, "Line", new Vector2(delta.magnitude, thickness), (from + to) * 0.5f);
            line.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            AddImage(line, "Line Fill", null, color).rectTransform.sizeDelta = line.sizeDelta;
        }
        /// <summary>True while the one page-flip sequence is still playing.</summary>
        public bool IsTransitioning => isTransitioning;

        /// <summary>True while the command book is owning keyboard navigation and time.</summary>
        public bool IsOpen => isOpen;

        /// <summary>
        /// Raised when the book begins to open.
        /// </summary>
        public event Action Opened;

        /// <summary>
        /// Reports the inspector setting only; whether a turn is actually animated also depends on
        /// HasDynamicPageTurn and CanPlay.
        /// </summary>
        public bool DynamicPageTurnEnabled => useDynamicPageTurn;
        public int SelectedPageIndex => selectedPage;
        public bool HasDynamicPageTurn => pageTurnTransition != null;

        /// <summary>The number of page roots that are currently visible.</summary>
        public int ActiveOfficialPageCount
        {
            get
            {
                var count = 0;
                if (pageRoots == null)
                {
                    return count;
                }

                foreach (var page in pageRoots)
                {
                    if (page != null && page.activeInHierarchy)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        public bool HasAuthoredVisualHierarchy => HasAuthoredVisualTree();

        /// <summary>
        /// Checks only the day cycle, the food item and a non-empty village store list; the other
        /// managers are not required.
        /// </summary>
        public bool HasPageDataSources => overviewDayCycle != null && overviewFoodItem != null && villageStoreItems != null && villageStoreItems.Length > 0;

        public bool HasPixelFonts => bodyFont != null && bodyBoldFont != null && displayFont != null;

        /// <summary>
        /// Passes only when the body font asset has this exact name and the bold and display fonts
        /// are that same asset. After PrepareRuntimeScreenFont, the last two conditions hold.
        /// </summary>
        public bool HasCurrentTypography =>
            HasPixelFonts
            && bodyFont.name == "Fusion Pixel 12px SDF"
            && bodyBoldFont == bodyFont
            && displayFont == bodyFont;

        public bool HasPageFlipFrames =>
            HasFrames(pageFlipLeftFrames, 9)
            && HasFrames(pageFlipRightFrames, 9);

        /// <summary>
        /// BeginOpen refuses to open unless this passes: idle frame, at least one open and close
        /// frame, both nine-frame flip sets, exactly seven non-null tab frames, and all three
        /// fonts.
        /// </summary>
        public bool HasVisualAssets =>
            idleFrame != null
            && openFrames != null && openFrames.Length > 0
            && closeFrames != null && closeFrames.Length > 0
            && HasPageFlipFrames
            && tabFrames != null && tabFrames.Length == ArtworkTabFrameCount
            && Array.TrueForAll(tabFrames, frame => frame != null)
            && HasPixelFonts;

        /// <summary>
        /// Null arrays are stored as empty arrays, so later length checks and loops need no null
        /// handling. The flip frames and fonts go through their own setters.
        /// </summary>
        public void Configure(
            Sprite bookIdleFrame,
            Sprite[] bookOpenFrames,
            Sprite[] bookCloseFrames,
            Sprite[] bookPageFlipLeftFrames,
            Sprite[] bookPageFlipRightFrames,
            Sprite[] bookTabFrames,
            Sprite[] portraits,
            TMP_FontAsset pixelBodyFont,
            TMP_FontAsset pixelBodyBoldFont,
            TMP_FontAsset pixelDisplayFont,
            PlayerActionCoordinator2D coordinator,
            BuildingPlacementController2D placementController,
            SettlementSandboxOverlay overlay)
        {
            idleFrame = bookIdleFrame;
            openFrames = bookOpenFrames ?? Array.Empty<Sprite>();
            closeFrames = bookCloseFrames ?? Array.Empty<Sprite>();
            ConfigurePageFlipFrames(bookPageFlipLeftFrames, bookPageFlipRightFrames);
            tabFrames = bookTabFrames ?? Array.Empty<Sprite>();
            unitPortraits = portraits ?? Array.Empty<Sprite>();
            ConfigureFonts(pixelBodyFont, pixelBodyBoldFont, pixelDisplayFont);
            actionCoordinator = coordinator;
            placement = placementController;
            sandboxOverlay = overlay;
        }

        public void ConfigureFonts(TMP_FontAsset pixelBodyFont, TMP_FontAsset pixelBodyBoldFont, TMP_FontAsset pixelDisplayFont)
        {
            bodyFont = pixelBodyFont;
            bodyBoldFont = pixelBodyBoldFont;
            displayFont = pixelDisplayFont;
        }

        /// <summary>
        /// Clamps the inputs and reapplies the canvas scaler. Elements already built keep the
        /// layout scale that was used when they were created.
        /// </summary>
        public void ConfigureScreenPresentation(
            Vector2 screenReferenceResolution,
            float authoredLayoutScale,
            int bodyFontSize,
            int headingFontSize)
        {
            referenceResolution = new Vector2(
                Mathf.Max(16f, screenReferenceResolution.x),
                Mathf.Max(16f, screenReferenceResolution.y));
            layoutScale = Mathf.Clamp(authoredLayoutScale, 0.25f, 1f);
            bodyPixelFontSize = Mathf.Max(1, bodyFontSize);
            displayPixelFontSize = Mathf.Max(1, headingFontSize);
            ConfigureScreenCanvas();
        }

        public void ConfigurePageFlipFrames(Sprite[] flipLeftFrames, Sprite[] flipRightFrames)
        {
            pageFlipLeftFrames = flipLeftFrames ?? Array.Empty<Sprite>();
            pageFlipRightFrames = flipRightFrames ?? Array.Empty<Sprite>();
        }

        public void ConfigureExpeditionService(ExpeditionService service)
        {
            expeditionService = service;
        }
        /// <summary>
        /// Store arrays become empty when null. The four managers are replaced even when null,
        /// though Awake fills missing ones by scene search.
        /// </summary>
        public void ConfigurePageDataSources(FarmDayCycle2D dayCycle, ItemDefinition foodItem, ItemDefinition[] stores, ItemDefinition[] armory, VillageWorkforceManager2D workforce = null, VillageHousingManager2D housing = null, VillagePopulationManager2D population = null, VillageCompanyManager2D company = null)
        {
            overviewDayCycle = dayCycle;
            overviewFoodItem = foodItem;
            villageStoreItems = stores ?? Array.Empty<ItemDefinition>();
            armoryStoreItems = armory ?? Array.Empty<ItemDefinition>();
            workforceManager = workforce;
            housingManager = housing;
            populationManager = population;
            companyManager = company;
        }

        /// <summary>
        /// The runtime font is prepared first so later font passes use it. Missing services are
        /// then found, and a company manager is created on the workforce object if none exists. The
        /// component stops if no current authored tree is present; otherwise the canvas, first
        /// page, fonts, localization and tooltips are set up and the book starts hidden.
        /// </summary>
        private void Awake()
        {
            PrepareRuntimeScreenFont();
            if (expeditionService == null) expeditionService = FindAnyObjectByType<ExpeditionService>();
            if (workforceManager == null) workforceManager = FindAnyObjectByType<VillageWorkforceManager2D>();
            if (housingManager == null) housingManager = FindAnyObjectByType<VillageHousingManager2D>();
            if (populationManager == null) populationManager = FindAnyObjectByType<VillagePopulationManager2D>();
            if (companyManager == null) companyManager = FindAnyObjectByType<VillageCompanyManager2D>();
            // A company manager is added only when a workforce manager exists to host it. Without
            // one, companyManager stays null.
            if (companyManager == null && workforceManager != null)
            {
                companyManager = workforceManager.gameObject.AddComponent<VillageCompanyManager2D>();
                companyManager.Configure(workforceManager, FindAnyObjectByType<ItemInventory2D>(), CampaignSession.GetDefaultRecruitDefinition(), null, null, CampaignSession.GetRecruitDefinitions().ToArray());
            }
            // The runtime never builds the tree itself; disabling the component stops Update and
            // OnEnable from using a stale or incomplete hierarchy.
            if (!HasAuthoredVisualTree())
            {
                Debug.LogError("The command book has no current editor-authored UI hierarchy. In Edit Mode, use Tools/Top-Down RPG/Authoring/Command Book/Rebuild Open Scene UI, then save the scene. Runtime rebuilding is intentionally disabled.", this);
                enabled = false;
                return;
            }
            ConfigureScreenCanvas();

            // Shows the starting page while the root is still inactive, so the first open already
            // has the right artwork and page state.
            selectedPage = Mathf.Clamp(initialPage, 0, PageCount - 1);
            ApplyPageVisual(selectedPage);
            ConfigureFontTextures();
            ApplyScreenFontToHierarchy();
            ApplyLocalizationToHierarchy();
            // Tooltip callbacks are closures and cannot be serialized, so the targets saved in the
            // hierarchy are registered again here.
            InitializeRuntimeTooltips();
            visualRoot?.SetActive(false);
        }

        /// <summary>
        /// Unsubscribing before subscribing prevents double handlers when the component is enabled
        /// again. Font and canvas setup run again because the scene could have changed while the
        /// component was disabled.
        /// </summary>
        private void OnEnable()
        {
            PrepareRuntimeScreenFont();
            if (!HasAuthoredVisualTree())
            {
                return;
            }
            ConfigureScreenCanvas();
            ConfigureFontTextures();
            ApplyScreenFontToHierarchy();
            CampaignSession.Changed -= HandleCampaignStateChanged;
            CampaignSession.Changed += HandleCampaignStateChanged;
            GameLocalization.LanguageChanged -= HandleLanguageChanged;
            GameLocalization.LanguageChanged += HandleLanguageChanged;
            ApplyLocalizationToHierarchy();
        }


        /// <summary>
        /// While any of the listed panels is open, this returns before the tooltip update and all
        /// book input, so Tab cannot open the book over them.
        /// </summary>
        private void Update()
        {
            if (MilitaryPopulationPanel2D.IsOpen || ProductionPanel2D.IsOpen || ResearchPanel2D.IsOpen || TradePanel2D.IsOpen || LivestockMarketPanel2D.IsOpen || ImmigrationPanel2D.IsOpen)
            {
                return;
            }
            // The tooltip is updated before the keyboard check, so hovering still works when no
            // keyboard device exists.
            var keyboard = Keyboard.current;
            UpdateTooltip();
            if (keyboard == null)
            {
                return;
            }

            if (keyboard.tabKey.wasPressedThisFrame)
            {
                // In commander mode the Tab press is consumed without toggling, and nothing else
                // is handled this frame.
                if (CommanderMode.Enabled)
                {
                    return;
                }

                Toggle();
                return;
            }

            // Every later handler needs an open, idle book. The first handler that reports
            // handling the input ends the frame, in this order: tabs, scroll, page click,
            // campaign, Escape, number keys.
            if (!isOpen || isTransitioning)
            {
                return;
            }

            if (TrySelectClickedTab())
            {
                return;
            }

            if (TryHandleCurrentPageScroll())
            {
                return;
            }

            if (TryHandleCurrentPageInteraction())
            {
                return;
            }

            if (TryHandleCampaignInteraction(keyboard))
            {
                return;
            }

            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                BeginClose();
                return;
            }

            // Number keys 1–6 select page indices 0–5. Only the first pressed key in this chain
            // counts.
            if (keyboard.digit1Key.wasPressedThisFrame)
            {
                SelectPage(0);
            }
            else if (keyboard.digit2Key.wasPressedThisFrame)
            {
                SelectPage(1);
            }
            else if (keyboard.digit3Key.wasPressedThisFrame)
            {
                SelectPage(2);
            }
            else if (keyboard.digit4Key.wasPressedThisFrame)
            {
                SelectPage(3);
            }
            else if (keyboard.digit5Key.wasPressedThisFrame)
            {
                SelectPage(4);
            }
            else if (keyboard.digit6Key.wasPressedThisFrame)
            {
                SelectPage(5);
            }
        }

        /// <summary>
        /// Only editor authoring may destroy and rebuild the visible hierarchy.
        /// </summary>
        [ContextMenu("Rebuild Visual Hierarchy")]
        public void RebuildVisualHierarchy()
        {
            // Rebuilding is refused in Play Mode because the runtime depends on the saved
            // hierarchy and its version stamp.
            if (Application.isPlaying)
            {
                Debug.LogError("Command book hierarchy authoring is only available in Edit Mode.", this);
                return;
            }
            // DestroyImmediate is used because Destroy is deferred and is not allowed outside Play
            // Mode.
            if (visualRoot != null)
            {
                visualRoot.SetActive(false);
                DestroyImmediate(visualRoot);
            }

            // Every reference into the old tree is cleared before the rebuild, so no field can
            // point at a destroyed object if the rebuild stops part way.
            visualRoot = null;
            bookImage = null;
            pageTurnTransition = null;
            commandCanvas = null;
            pageRoots = Array.Empty<GameObject>();
            pageBindings = Array.Empty<CommandBookPageBinding>();
            tabClickAreas = Array.Empty<RectTransform>();
            campaignBriefingRoot = null;
            campaignMapRoot = null;
            campaignConfirmArea = null;
            campaignMapCampAreas = Array.Empty<RectTransform>();
            campaignListCampAreas = Array.Empty<RectTransform>();
            campaignCampStatusLabels = Array.Empty<TextMeshProUGUI>();
            campaignOverlayRoot = null;
            tooltipController = null;
            campaignModeActive = false;
            BuildVisualTree();
        }


        /// <summary>
        /// Rebuilds only when the saved tree fails the check, then shows the initial page without
        /// any open animation.
        /// </summary>
        [ContextMenu("Show Visual Preview")]
        public void ShowVisualPreview()
        {
            if (Application.isPlaying)
                return;
            if (!HasAuthoredVisualTree())
            {
                RebuildVisualHierarchy();
            }

            selectedPage = Mathf.Clamp(initialPage, 0, PageCount - 1);
            ApplyPageVisual(selectedPage);
            visualRoot.SetActive(true);
        }

        /// <summary>
        /// Only hides in Edit Mode; in Play Mode visibility belongs to the open and close logic.
        /// </summary>
        [ContextMenu("Hide Visual Preview")]
        public void HideVisualPreview()
        {
            if (!Application.isPlaying && visualRoot != null)
                visualRoot.SetActive(false);
        }

        /// <summary>
        /// Closing at once on disable stops any transition coroutine and releases the pause,
        /// overlay and interaction claims.
        /// </summary>
        private void OnDisable()
        {
            CampaignSession.Changed -= HandleCampaignStateChanged;
            GameLocalization.LanguageChanged -= HandleLanguageChanged;
            if (isOpen)
            {
                CloseImmediately();
            }
        }

        /// <summary>
        /// If the book is destroyed while open, the world claims are still returned.
        /// </summary>
        private void OnDestroy()
        {
            if (isOpen)
            {
                RestoreWorldState();
            }
        }

        /// <summary>
        /// Requests made during a transition are dropped, not queued.
        /// </summary>
        public void Toggle()
        {
            if (isTransitioning)
            {
                return;
            }

            if (isOpen)
            {
                BeginClose();
            }
            else
            {
                BeginOpen();
            }
        }

        /// <summary>
        /// Returns false during a transition. When the book was closed, the return value is isOpen
        /// after BeginOpen, which is false if opening was refused. When it is already open,
        /// campaign mode is applied straight away.
        /// </summary>
        public bool OpenCampaignBriefing()
        {
            if (isTransitioning)
            {
                return false;
            }

            SetCampaignMapVisible(false);
            campaignModeActive = true;
            if (!isOpen)
            {
                BeginOpen();
                return isOpen;
            }

            ApplyPageVisual(selectedPage);
            return true;
        }

        /// <summary>
        /// The order matters: assets are checked, build mode is exited, interaction is claimed, and
        /// only then are the overlay and time changed. A refusal from the coordinator therefore
        /// returns before the overlay is touched or time is paused.
        /// </summary>
        private void BeginOpen()
        {
            if (!HasVisualAssets || visualRoot == null)
            {
                Debug.LogWarning("Settlement command book is missing its visual assets.", this);
                return;
            }

            if (placement != null && placement.IsBuildModeActive)
            {
                placement.ExitBuildMode();
            }

            if (actionCoordinator != null && !actionCoordinator.TryBeginInteraction(this))
            {
                return;
            }

            // Recorded only when a coordinator exists; at this point TryBeginInteraction has
            // already succeeded.
            ownsInteraction = actionCoordinator != null;
            overlayWasEnabled = sandboxOverlay != null && sandboxOverlay.enabled;
            if (sandboxOverlay != null)
            {
                sandboxOverlay.enabled = false;
            }

            if (pauseWorldWhileOpen)
            {
                GameTime.Pause(this);
            }

            isOpen = true;
            CampaignSession.RecordCommandBookOpened();
            // Listeners run before the root becomes visible and before the open animation starts.
            Opened?.Invoke();
            visualRoot.SetActive(true);
            // Pages stay hidden during the open animation and are shown by PlayOpen's final page
            // selection.
            SetPagesVisible(false);
            transitionRoutine = StartCoroutine(PlayOpen());
        }

        private void BeginClose()
        {
            if (!isOpen || isTransitioning)
            {
                return;
            }

            SetPagesVisible(false);
            transitionRoutine = StartCoroutine(PlayClose());
        }

        /// <summary>
        /// After the last frame, campaign mode reapplies its overlay, while normal mode goes
        /// through SelectPage. Because the page is unchanged, SelectPage just applies the visuals
        /// without a flip.
        /// </summary>
        private IEnumerator PlayOpen()
        {
            isTransitioning = true;
            foreach (var frame in openFrames)
            {
                if (frame != null)
                {
                    ApplyBookFrame(frame);
                }

                // Realtime waits are not scaled by Time.timeScale, so the animation keeps its
                // speed while the world is paused.
                yield return new WaitForSecondsRealtime(openCloseFrameSeconds);
            }

            isTransitioning = false;
            transitionRoutine = null;
            if (campaignModeActive)
            {
                ApplyPageVisual(selectedPage);
            }
            else
            {
                SelectPage(selectedPage);
            }
        }

        /// <summary>
        /// The book stays logically open until the last frame. Only then is it hidden, campaign
        /// mode cleared and the world claims returned.
        /// </summary>
        private IEnumerator PlayClose()
        {
            isTransitioning = true;
            foreach (var frame in closeFrames)
            {
                if (frame != null)
                {
                    ApplyBookFrame(frame);
                }

                yield return new WaitForSecondsRealtime(openCloseFrameSeconds);
            }

            isTransitioning = false;
            transitionRoutine = null;
            isOpen = false;
            visualRoot.SetActive(false);
            campaignModeActive = false;
            RestoreWorldState();
        }

        /// <summary>
        /// Used when a siege must close the book mid-animation; it skips the close frames.
        /// </summary>
        public void CloseForSiege()
        {
            if (isOpen || isTransitioning)
            {
                CloseImmediately();
            }
        }

        /// <summary>
        /// Stops any running coroutine, restores pages the page-turn component may be holding,
        /// clears all flags, hides the root and returns the world claims. It runs without a close
        /// animation.
        /// </summary>
        private void CloseImmediately()
        {
            if (transitionRoutine != null)
            {
                StopCoroutine(transitionRoutine);
                transitionRoutine = null;
            }

            pageTurnTransition?.CancelAndRestore();
            isTransitioning = false;
            isOpen = false;
            if (visualRoot != null)
            {
                visualRoot.SetActive(false);
            }

            campaignModeActive = false;
            RestoreWorldState();
        }

        /// <summary>
        /// Releases the pause only if it was taken, restores the overlay's saved state, and ends
        /// the interaction only when this book began it.
        /// </summary>
        private void RestoreWorldState()
        {
            if (pauseWorldWhileOpen)
            {
                GameTime.Release(this);
            }

            if (sandboxOverlay != null)
            {
                sandboxOverlay.enabled = overlayWasEnabled;
            }

            if (ownsInteraction)
            {
                actionCoordinator?.EndInteraction(this);
                ownsInteraction = false;
            }
        }

        /// <summary>
        /// Requires an open, idle book with a full set of page roots. The target is clamped, so 9
        /// opens the last page. Going from page 1 to page 3 is forward and uses the left flip
        /// frames.
        /// </summary>
        public void SelectPage(int index)
        {
            if (!isOpen || isTransitioning || pageRoots.Length != PageCount)
            {
                return;
            }

            var targetPage = Mathf.Clamp(index, 0, PageCount - 1);
            var leavingCampaign = campaignModeActive;
            campaignModeActive = false;
            // Reselecting the current page, or leaving campaign mode, applies the visuals directly
            // with no animation.
            if (targetPage == selectedPage || leavingCampaign)
            {
                selectedPage = targetPage;
                ApplyPageVisual(selectedPage);
                return;
            }

            var flipFrames = targetPage > selectedPage ? pageFlipLeftFrames : pageFlipRightFrames;
            // The animated page turn is preferred whenever it is enabled and the transition
            // reports it can play both roots.
            if (useDynamicPageTurn && pageTurnTransition != null && pageTurnTransition.CanPlay(pageRoots[selectedPage], pageRoots[targetPage]))
            {
                transitionRoutine = StartCoroutine(PlayDynamicPageTurn(selectedPage, targetPage, targetPage > selectedPage));
                return;
            }

            // Without a complete nine-frame set in the needed direction, the page switches
            // instantly.
            if (!HasFrames(flipFrames, 9))
            {
                ApplyPageVisual(targetPage);
                return;
            }

            SetPagesVisible(false);
            transitionRoutine = StartCoroutine(PlayPageFlip(targetPage, flipFrames));
        }

        /// <summary>
        /// The source stays visible and the target inactive while the transition plays. At the
        /// midpoint callback the book artwork, tab labels and side tab switch to the target.
        /// Afterwards the roots are swapped and the presenters get OnShown and OnHidden.
        /// </summary>
        private IEnumerator PlayDynamicPageTurn(int sourcePage, int targetPage, bool forward)
        {
            isTransitioning = true;
            var sourceRoot = pageRoots[sourcePage];
            var targetRoot = pageRoots[targetPage];
            var sourcePresenter = ResolvePagePresenter(sourcePage);
            var targetPresenter = ResolvePagePresenter(targetPage);

            sourceRoot.SetActive(true);
            targetRoot.SetActive(false);
            // The target presenter is told it is shown before the turn, while its root is still
            // inactive, and again once the root is activated.
            targetPresenter?.OnShown();
            // The auxiliary children are everything except the two page rectangles, meaning the
            // side tab and tab labels. They switch at the midpoint so the highlighted tab changes
            // mid-turn.
            SetPageAuxiliaryVisible(sourceRoot, true);
            SetPageAuxiliaryVisible(targetRoot, false);
            ForcePageVisualRebuild(sourceRoot);
            ForcePageVisualRebuild(targetRoot);
            // Rebuilding layouts, text meshes and graphics, then updating canvases, makes both
            // pages' current geometry ready before the transition starts.
            Canvas.ForceUpdateCanvases();

            var reachedMidpoint = false;
            yield return pageTurnTransition.Play(sourceRoot, targetRoot, forward, () =>
            {
                reachedMidpoint = true;
                selectedPage = targetPage;
                ApplyBookArtwork(targetPage);
                SetPageAuxiliaryVisible(sourceRoot, false);
                SetPageAuxiliaryVisible(targetRoot, true);
            });

            // Defensive fallback in case the transition never reached its midpoint action.
            if (!reachedMidpoint)
            {
                selectedPage = targetPage;
                ApplyBookArtwork(targetPage);
            }

            sourceRoot.SetActive(false);
            targetRoot.SetActive(true);
            SetPageAuxiliaryVisible(targetRoot, true);
            targetPresenter?.OnShown();
            sourcePresenter?.OnHidden();
            isTransitioning = false;
            transitionRoutine = null;
        }

        /// <summary>
        /// The pages stay hidden for the whole flipbook. selectedPage changes only after the last
        /// frame, so input during the flip still sees the old page.
        /// </summary>
        private IEnumerator PlayPageFlip(int targetPage, Sprite[] frames)
        {
            isTransitioning = true;
            // Pages appear only after the final flip frame.
            for (int frameIndex = 0; frameIndex < frames.Length; frameIndex++)
            {
                ApplyBookFrame(frames[frameIndex]);
                yield return new WaitForSecondsRealtime(pageFlipFrameSeconds);
            }

            selectedPage = targetPage;
            isTransitioning = false;
            transitionRoutine = null;
            ApplyPageVisual(selectedPage);
        }

        /// <summary>
        /// Clamps and stores the index, sets the book frame, then shows only the selected root, or
        /// no root in campaign mode. Each presenter is told whether it is shown. Nothing happens
        /// without a book image or a full set of roots.
        /// </summary>
        private void ApplyPageVisual(int index)
        {
            if (bookImage == null || pageRoots.Length != PageCount)
            {
                return;
            }

            selectedPage = Mathf.Clamp(index, 0, PageCount - 1);
            ApplyBookArtwork(selectedPage);
            for (int page = 0; page < pageRoots.Length; page++)
            {
                if (pageRoots[page] != null)
                {
                    // Campaign mode hides every official page, including the selected one, in
                    // favour of the overlay.
                    var shouldShowPage = !campaignModeActive && page == selectedPage;
                    pageRoots[page].SetActive(shouldShowPage);
                    var presenter = pageBindings != null && page < pageBindings.Length
                        ? pageBindings[page]?.Presenter
                        : null;
                    if (shouldShowPage)
                    {
                        presenter?.OnShown();
                    }
                    else
                    {
                        presenter?.OnHidden();
                    }
                }
            }

            if (campaignOverlayRoot != null)
            {
                campaignOverlayRoot.SetActive(campaignModeActive);
            }

            if (campaignModeActive)
            {
                SetCampaignMapVisible(campaignMapVisible);
                RefreshCampaignStatus();
            }
        }

        /// <summary>
        /// Only a left press or release on the current page's presenter is handled. When both
        /// happen in the same frame, the release is sent and the press is not.
        /// </summary>
        private bool TryHandleCurrentPageInteraction()
        {
            if (campaignModeActive || Mouse.current == null || pageBindings == null || selectedPage < 0 || selectedPage >= pageBindings.Length)
            {
                return false;
            }

            var hasPress = Mouse.current.leftButton.wasPressedThisFrame;
            var hasRelease = Mouse.current.leftButton.wasReleasedThisFrame;
            if (!hasPress && !hasRelease)
            {
                return false;
            }

            if (!TryResolveUiPointer(out var pointer, out var eventCamera))
            {
                return false;
            }

            var presenter = pageBindings[selectedPage]?.Presenter;
            if (presenter == null)
            {
                return false;
            }

            if (hasRelease)
            {
                return presenter.HandlePointerRelease(pointer, eventCamera);
            }

            if (hasPress)
            {
                return presenter.HandlePointerClick(pointer, eventCamera);
            }

            return false;
        }

        /// <summary>
        /// Scroll values of 0.01 or less are ignored, so tiny device jitter is not passed to
        /// presenters.
        /// </summary>
        private bool TryHandleCurrentPageScroll()
        {
            if (campaignModeActive || Mouse.current == null || pageBindings == null || selectedPage < 0 || selectedPage >= pageBindings.Length)
            {
                return false;
            }

            var scroll = Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) <= 0.01f || !TryResolveUiPointer(out var pointer, out var eventCamera))
            {
                return false;
            }

            var presenter = pageBindings[selectedPage]?.Presenter;
            return presenter != null && presenter.HandlePointerScroll(pointer, eventCamera, scroll);
        }

        /// <summary>
        /// Refreshes every bound presenter, visible or not, so hidden pages are already current
        /// when they are shown.
        /// </summary>
        private void HandleCampaignStateChanged()
        {
            if (pageBindings != null)
            {
                foreach (var binding in pageBindings)
                {
                    if (binding != null && binding.Presenter != null)
                        binding.Presenter.Refresh();
                }
            }

            if (campaignModeActive)
            {
                RefreshCampaignStatus();
            }
        }

        /// <summary>
        /// From the briefing, E, Enter or a click on the confirm area reveals the map. On the map,
        /// a left click on camp i's marker or list row starts that expedition, checking camps in
        /// index order.
        /// </summary>
        private bool TryHandleCampaignInteraction(Keyboard keyboard)
        {
            if (!campaignModeActive)
            {
                return false;
            }

            if (!campaignMapVisible &&
                (keyboard.eKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame || PointerPressedInside(campaignConfirmArea)))
            {
                BeginCampaignMapReveal();
                return true;
            }

            if (!campaignMapVisible || Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
            {
                return false;
            }

            // Only camps 0–2 are checked; missing areas count as not hit.
            for (var index = 0; index < 3; index++)
            {
                var mapArea = campaignMapCampAreas != null && index < campaignMapCampAreas.Length
                    ? campaignMapCampAreas[index]
                    : null;
                var listArea = campaignListCampAreas != null && index < campaignListCampAreas.Length
                    ? campaignListCampAreas[index]
                    : null;
                if (PointerInside(mapArea) || PointerInside(listArea))
                {
                    StartExpedition(index);
                    return true;
                }
            }

            return false;
        }
        private bool PointerPressedInside(RectTransform area)
        {
            return Mouse.current != null
                && Mouse.current.leftButton.wasPressedThisFrame
                && PointerInside(area);
        }

        /// <summary>
        /// Resolves the pointer the same way as the other hit tests, so the map areas follow the
        /// canvas mode.
        /// </summary>
        private bool PointerInside(RectTransform area)
        {
            if (area == null || Mouse.current == null)
            {
                return false;
            }

            if (!TryResolveUiPointer(out var pointer, out var eventCamera))
            {
                return false;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(area, pointer, eventCamera);
        }

        /// <summary>
        /// Without a controller, mouse or pointer, any open tooltip is hidden. Otherwise the
        /// pointer is passed on, with tooltips allowed only while the book is open and idle.
        /// </summary>
        private void UpdateTooltip()
        {
            if (tooltipController == null || Mouse.current == null || !TryResolveUiPointer(out var pointer, out var eventCamera))
            {
                tooltipController?.HideImmediate();
                return;
            }

            tooltipController.UpdatePointer(pointer, eventCamera, isOpen && !isTransitioning);
        }

        /// <summary>
        /// Reuses a controller already on visualRoot or adds one. It then clears old targets and
        /// registers every target in the saved tree, including inactive ones, which covers pages
        /// not currently shown.
        /// </summary>
        private void InitializeRuntimeTooltips()
        {
            if (visualRoot == null) return;
            tooltipController = visualRoot.GetComponent<GameTooltipController>();
            if (tooltipController == null) tooltipController = visualRoot.AddComponent<GameTooltipController>();
            tooltipController.Configure(commandCanvas, ResolveFont(12, FontStyle.Normal));
            tooltipController.ClearTargets();
            var targets = visualRoot.GetComponentsInChildren<CommandBookTooltipTarget>(true);
            foreach (var target in targets) RegisterRuntimeTooltip(target);
        }

        /// <summary>
        /// The target component is saved with the tree. In BuildVisualTree the controller exists
        /// before the pages, so registration also happens while building.
        /// </summary>
        private void RegisterTooltip(RectTransform area, CommandBookTooltipKind kind, int contextIndex = 0)
        {
            if (area == null) return;
            var target = area.GetComponent<CommandBookTooltipTarget>();
            if (target == null) target = area.gameObject.AddComponent<CommandBookTooltipTarget>();
            target.Configure(kind, contextIndex);
            RegisterRuntimeTooltip(target);
        }

        /// <summary>
        /// Registers a closure that builds content only when hovered, so tooltip text always
        /// reflects current state.
        /// </summary>
        private void RegisterRuntimeTooltip(CommandBookTooltipTarget target)
        {
            if (target == null || target.Area == null) return;
            tooltipController?.Register(target.Area, () => ResolveTooltipContent(target), true);
        }

        /// <summary>
        /// Dispatches on the target's kind; unknown kinds and a null target give the default
        /// content.
        /// </summary>
        private TooltipContent ResolveTooltipContent(CommandBookTooltipTarget target)
        {
            if (target == null) return default;
            switch (target.Kind)
            {
                case CommandBookTooltipKind.Date: return BuildDateTooltip();
                case CommandBookTooltipKind.Population: return BuildPopulationTooltip();
                case CommandBookTooltipKind.IdleLabor: return BuildIdleLaborTooltip();
                case CommandBookTooltipKind.CompanySummary: return BuildCompanySummaryTooltip();
                case CommandBookTooltipKind.WoundedSummary: return BuildWoundedSummaryTooltip();
                case CommandBookTooltipKind.Food: return BuildFoodTooltip();
                case CommandBookTooltipKind.Siege: return BuildSiegeTooltip();
                case CommandBookTooltipKind.Item:
                    var slot = target.GetComponent<CommandBookItemSlotView>();
                    return BuildItemTooltip(slot != null ? slot.Item : null);
                case CommandBookTooltipKind.ExpeditionSquad: return BuildExpeditionSquadTooltip();
                case CommandBookTooltipKind.ReserveSquad: return BuildReserveSquadTooltip();
                case CommandBookTooltipKind.ExpeditionMember:
                case CommandBookTooltipKind.ReserveMember:
                    // Searches parents even when they are inactive, so the company presenter is
                    // found from rows on a hidden page.
                    var presenter = target.GetComponentInParent<CommandBookCompanyPagePresenter>(true);
                    var expeditionRow = target.Kind == CommandBookTooltipKind.ExpeditionMember;
                    var member = expeditionRow ? presenter?.GetVisibleExpeditionMember(target.ContextIndex) : presenter?.GetVisibleReserveMember(target.ContextIndex);
                    return BuildUnitTooltip(member, expeditionRow);
                case CommandBookTooltipKind.Enlistment:
                    // The presenter's requirement text is preferred. The generic builder is used
                    // when no presenter is found or it returns nothing.
                    return target.GetComponentInParent<CommandBookCompanyPagePresenter>(true)?.RequirementTooltip(false, target.Area) ?? BuildEnlistmentTooltip();
                case CommandBookTooltipKind.Promotion: return target.GetComponentInParent<CommandBookCompanyPagePresenter>(true)?.RequirementTooltip(true, target.Area) ?? BuildPromotionTooltip();
                case CommandBookTooltipKind.LaborRole: return BuildLaborTooltip((VillageLaborRole)target.ContextIndex);
                case CommandBookTooltipKind.LaborSummary: return BuildLaborSummaryTooltip();
                case CommandBookTooltipKind.VillagerRecruitment: return BuildVillagerRecruitmentTooltip();
                default: return default;
            }
        }

        /// <summary>
        /// Without a full left flip set, the map appears instantly. Otherwise the pages hide and
        /// the flip plays first.
        /// </summary>
        private void BeginCampaignMapReveal()
        {
            if (campaignMapVisible || isTransitioning)
            {
                return;
            }

            if (!HasFrames(pageFlipLeftFrames, 9))
            {
                SetCampaignMapVisible(true);
                ApplyPageVisual(selectedPage);
                return;
            }

            SetPagesVisible(false);
            transitionRoutine = StartCoroutine(PlayCampaignMapReveal());
        }

        /// <summary>
        /// Plays the left flip frames at page-flip speed, then switches to the map and reapplies
        /// campaign visuals. Unlike PlayOpen, it does not skip null frames.
        /// </summary>
        private IEnumerator PlayCampaignMapReveal()
        {
            isTransitioning = true;
            foreach (var frame in pageFlipLeftFrames)
            {
                ApplyBookFrame(frame);
                yield return new WaitForSecondsRealtime(pageFlipFrameSeconds);
            }

            isTransitioning = false;
            transitionRoutine = null;
            SetCampaignMapVisible(true);
            ApplyPageVisual(selectedPage);
        }

        /// <summary>
        /// The null-conditional calls leave state consistent even before the campaign roots exist,
        /// which is why BuildCampaignPage can call this.
        /// </summary>
        private void SetCampaignMapVisible(bool visible)
        {
            campaignMapVisible = visible;
            campaignBriefingRoot?.SetActive(!visible);
            campaignMapRoot?.SetActive(visible);
        }

        /// <summary>
        /// A locked camp is ignored without feedback. Otherwise the book closes at once, returning
        /// pause and interaction, before departure is requested, so the expedition starts in an
        /// unpaused world.
        /// </summary>
        private void StartExpedition(int campIndex)
        {
            if (expeditionService == null)
            {
                expeditionService = FindAnyObjectByType<ExpeditionService>();
            }

            if (expeditionService == null)
            {
                Debug.LogWarning("No expedition service is available in this settlement.", this);
                return;
            }

            if (expeditionService.GetCampStatus(campIndex) == CampProgressStatus.Locked)
            {
                return;
            }

            CloseImmediately();
            expeditionService.TryRequestCampDeparture(campIndex, null);
        }

        /// <summary>
        /// The first enabled tab whose area contains the pointer wins. A binding's own area
        /// replaces the stored one, and a disabled binding blocks its tab.
        /// </summary>
        private bool TrySelectClickedTab()
        {
            var mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame || tabClickAreas == null)
            {
                return false;
            }

            if (!TryResolveUiPointer(out var pointer, out var eventCamera))
            {
                return false;
            }

            var totalTabs = Mathf.Min(tabClickAreas.Length, PageCount);
            for (int index = 0; index < totalTabs; index++)
            {
                var area = tabClickAreas[index];
                if (pageBindings != null && index < pageBindings.Length && pageBindings[index] != null)
                {
                    if (!pageBindings[index].Enabled)
                    {
                        continue;
                    }

                    area = pageBindings[index].TabClickArea;
                }

                if (area != null && RectTransformUtility.RectangleContainsScreenPoint(area, pointer, eventCamera))
                {
                    SelectPage(index);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All references must be present with PageCount entries, including complete bindings and
        /// the transition, plus the artwork count and an exact version match. Awake and OnEnable
        /// refuse to run the book otherwise.
        /// </summary>
        private bool HasAuthoredVisualTree()
        {
            return visualRoot != null
                && bookImage != null
                && pageRoots != null && pageRoots.Length == PageCount && Array.TrueForAll(pageRoots, page => page != null)
                && pageBindings != null && pageBindings.Length == PageCount
                && Array.TrueForAll(pageBindings, binding => binding != null && binding.Presenter != null && binding.Root != null && binding.TabClickArea != null)
                && tabClickAreas != null && tabClickAreas.Length == PageCount && Array.TrueForAll(tabClickAreas, area => area != null)
                && pageTurnTransition != null
                && HasAuthoredBookArtwork()
                && authoredHierarchyVersion == CurrentHierarchyVersion;
        }

        /// <summary>
        /// Counts images by GameObject name. It needs at least one holder per page and twelve
        /// header dividers, because each of the six official pages has a header on both sides.
        /// Fallback borders and plain lines do not count.
        /// </summary>
        private bool HasAuthoredBookArtwork()
        {
            if (visualRoot == null)
            {
                return false;
            }

            int holderArtwork = 0;
            int dividerArtwork = 0;
            foreach (var image in visualRoot.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null)
                {
                    continue;
                }

                if (image.gameObject.name == "Holder Artwork")
                    holderArtwork++;
                else if (image.gameObject.name == "Header Divider Artwork")
                    dividerArtwork++;
            }

            return holderArtwork >= PageCount && dividerArtwork >= 12;
        }

        /// <summary>
        /// Writes each of the first three camp labels from the service's status. Available shows
        /// the enemy count in the accent colour, cleared shows it in green, and anything else shows
        /// a muted locked text.
        /// </summary>
        private void RefreshCampaignStatus()
        {
            if (expeditionService == null || campaignCampStatusLabels == null)
            {
                return;
            }

            for (var index = 0; index < Mathf.Min(3, campaignCampStatusLabels.Length); index++)
            {
                var label = campaignCampStatusLabels[index];
                var camp = expeditionService.GetCamp(index);
                if (label == null || camp == null)
                {
                    continue;
                }

                var progressStatus = expeditionService.GetCampStatus(index);
                label.text = progressStatus == CampProgressStatus.Available
                    ? GameLocalization.Format("campaign.status_available", camp.ExpectedEnemyCount)
                    : progressStatus == CampProgressStatus.Cleared
                        ? GameLocalization.Format("campaign.status_cleared", camp.ExpectedEnemyCount)
                        : GameLocalization.Get("ui.locked");
                label.color = progressStatus == CampProgressStatus.Available
                    ? AccentDark
                    : progressStatus == CampProgressStatus.Cleared
                        ? Good
                        : MutedInk;
            }
        }

        /// <summary>
        /// A null frame clears the texture and resets uvRect to the full texture; any other frame
        /// samples only bookSourcePixelRect.
        /// </summary>
        private void ApplyBookFrame(Sprite frame)
        {
            if (bookImage == null)
                return;

            var texture = frame != null ? frame.texture : null;
            bookImage.texture = texture;
            bookImage.uvRect = texture != null
                ? NormalizePixelRect(bookSourcePixelRect, texture)
                : new Rect(0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Uses the binding's frame index, or the page index plus one without a binding, so page 2
        /// falls back to frame 3. An index out of range or a null frame shows the idle frame, and
        /// campaign mode always does.
        /// </summary>
        private void ApplyBookArtwork(int pageIndex)
        {
            var clampedPage = Mathf.Clamp(pageIndex, 0, PageCount - 1);
            var frameIndex = pageBindings != null
                && clampedPage < pageBindings.Length
                && pageBindings[clampedPage] != null
                    ? pageBindings[clampedPage].SelectedBookFrameIndex
                    : clampedPage + 1;
            var pageFrame = tabFrames != null
                && frameIndex >= 0
                && frameIndex < tabFrames.Length
                && tabFrames[frameIndex] != null
                    ? tabFrames[frameIndex]
                    : idleFrame;
            ApplyBookFrame(campaignModeActive ? idleFrame : pageFrame);
        }

        /// <summary>
        /// Returns null for any index outside the bindings.
        /// </summary>
        private CommandBookPagePresenter ResolvePagePresenter(int pageIndex)
        {
            return pageBindings != null && pageIndex >= 0 && pageIndex < pageBindings.Length
                ? pageBindings[pageIndex]?.Presenter
                : null;
        }

        /// <summary>
        /// Changes every child of the page root except the two page rectangles, so only the tab
        /// labels and side tab are affected.
        /// </summary>
        private static void SetPageAuxiliaryVisible(GameObject pageRoot, bool visible)
        {
            if (pageRoot == null)
            {
                return;
            }

            var root = pageRoot.transform;
            for (int index = 0; index < root.childCount; index++)
            {
                var child = root.GetChild(index);
                if (child.name == "Left Page" || child.name == "Right Page")
                {
                    continue;
                }

                child.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Forces layout, text meshes and graphic geometry to rebuild now, including on inactive
        /// children, instead of waiting for the next canvas update.
        /// </summary>
        private static void ForcePageVisualRebuild(GameObject pageRoot)
        {
            if (pageRoot == null)
            {
                return;
            }

            if (pageRoot.transform is RectTransform rectTransform)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            }

            var texts = pageRoot.GetComponentsInChildren<TMP_Text>(true);
            foreach (var text in texts)
            {
                text.ForceMeshUpdate(true, true);
            }

            var graphics = pageRoot.GetComponentsInChildren<Graphic>(true);
            foreach (var graphic in graphics)
            {
                graphic.SetVerticesDirty();
                graphic.SetMaterialDirty();
            }
        }

        /// <summary>
        /// Sizes of 18 or more get the display font, then bold requests get the bold font, then the
        /// body font, and finally the TextMesh Pro default.
        /// </summary>
        private TMP_FontAsset ResolveFont(int size, FontStyle requestedStyle)
        {
            if (size >= 18 && displayFont != null)
                return displayFont;
            if (requestedStyle == FontStyle.Bold && bodyBoldFont != null)
                return bodyBoldFont;
            if (bodyFont != null)
                return bodyFont;
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Only two sizes exist on screen: every request below 18 becomes the body size and the
        /// rest become the display size.
        /// </summary>
        private int ResolvePixelFontSize(int requestedSize)
        {
            return requestedSize >= 18 ? displayPixelFontSize : bodyPixelFontSize;
        }

        /// <summary>
        /// Set once per play session and then shared by all three font fields and every text in the
        /// tree.
        /// </summary>
        private TMP_FontAsset runtimeScreenFont;
        private Sprite standardHolderSprite;
        private Sprite emphasisHolderSprite;
        private Sprite headerDividerSprite;

        /// <summary>
        /// Runs only in Play Mode and only once. If the service returns no font, the serialized
        /// fonts are left as they are.
        /// </summary>
        private void PrepareRuntimeScreenFont()
        {
            if (!Application.isPlaying || runtimeScreenFont != null)
                return;

            var selectedFont = bodyFont != null ? bodyFont : TMP_Settings.defaultFontAsset;
            runtimeScreenFont = RuntimeFontService.Resolve(selectedFont);

            if (runtimeScreenFont == null)
                return;

            // One runtime font asset serves every command-book text role.
            bodyFont = runtimeScreenFont;
            bodyBoldFont = runtimeScreenFont;
            displayFont = runtimeScreenFont;
        }

        /// <summary>
        /// Overrides the font saved on every text, including inactive ones, so the saved tree does
        /// not keep an editor-time font asset.
        /// </summary>
        private void ApplyScreenFontToHierarchy()
        {
            if (visualRoot == null || runtimeScreenFont == null)
                return;
            foreach (var text in visualRoot.GetComponentsInChildren<TMP_Text>(true))
                text.font = runtimeScreenFont;
        }

        private void ConfigureFontTextures()
        {
            ConfigureFontTexture(bodyFont);
            ConfigureFontTexture(bodyBoldFont);
            ConfigureFontTexture(displayFont);
        }

        /// <summary>
        /// Changes the atlas textures of the shared font asset itself, so any other text using the
        /// same font is affected too.
        /// </summary>
        private static void ConfigureFontTexture(TMP_FontAsset font)
        {
            if (font == null || font.atlasTextures == null)
                return;

            foreach (var atlas in font.atlasTextures)
            {
                if (atlas == null)
                    continue;
                atlas.filterMode = FilterMode.Bilinear;
                atlas.wrapMode = TextureWrapMode.Clamp;
            }
        }

        /// <summary>
        /// Returns false when there is no mouse, and also when a non-overlay canvas has no
        /// presentation camera or the point falls outside its render area. In that case the point
        /// is converted into render space for logicalCamera.
        /// </summary>
        private bool TryResolveUiPointer(out Vector2 pointer, out Camera eventCamera)
        {
            pointer = Mouse.current?.position.ReadValue() ?? Vector2.zero;
            eventCamera = null;

            // Overlay canvases take raw screen coordinates; other modes go through the presentation camera.
            if (commandCanvas == null || commandCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return Mouse.current != null;

            if (pixelPresentation == null
                || !pixelPresentation.TryScreenToRenderPoint(pointer, out pointer))
            {
                return false;
            }

            eventCamera = logicalCamera;
            return true;
        }

        /// <summary>
        /// Forces an overlay canvas drawn at sort order 4000, on top of canvases with lower sort
        /// orders. The scaler matches width and height equally against referenceResolution.
        /// </summary>
        private void ConfigureScreenCanvas()
        {
            if (visualRoot == null)
                return;

            if (commandCanvas == null)
                commandCanvas = visualRoot.GetComponent<Canvas>();
            if (pixelPresentation == null)
                pixelPresentation = FindAnyObjectByType<PixelPerfectPresentationCamera>();

            logicalCamera = pixelPresentation != null
                ? pixelPresentation.GetComponent<Camera>()
                : Camera.main;

            if (commandCanvas == null)
                return;

            commandCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            commandCanvas.worldCamera = null;
            commandCanvas.sortingOrder = 4000;
            commandCanvas.pixelPerfect = true;

            var scaler = visualRoot.GetComponent<CanvasScaler>();
            if (scaler != null)
            {
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = referenceResolution;
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;
                scaler.referencePixelsPerUnit = 100f;
            }
        }

        /// <summary>
        /// Divides by the full texture size; a 1024 by 1024 texture turns (118, 123, 695, 484) into
        /// about (0.115, 0.120, 0.679, 0.473).
        /// </summary>
        private static Rect NormalizePixelRect(Rect pixels, Texture texture)
        {
            return new Rect(
                pixels.x / texture.width,
                pixels.y / texture.height,
                pixels.width / texture.width,
                pixels.height / texture.height);
        }

        /// <summary>
        /// Requires an exact count with no null entries; eight or ten frames fail just like a
        /// missing array.
        /// </summary>
        private static bool HasFrames(Sprite[] frames, int expectedCount)
        {
            return frames != null && frames.Length == expectedCount && Array.TrueForAll(frames, frame => frame != null);
        }

        /// <summary>
        /// Rebinds the localized static texts, then refreshes every presenter on each page root so
        /// dynamic text is rebuilt in the new language. Any open tooltip is hidden because its text
        /// would be stale.
        /// </summary>
        private void HandleLanguageChanged()
        {
            ApplyLocalizationToHierarchy();
            if (pageRoots == null) return;
            foreach (var page in pageRoots)
            {
                if (page == null) continue;
                foreach (var presenter in page.GetComponents<CommandBookPagePresenter>())
                    presenter?.Refresh();
            }
            tooltipController?.HideImmediate();
        }

        /// <summary>
        /// Runs only in Play Mode; texts without a binding keep the text they already have.
        /// </summary>
        private void ApplyLocalizationToHierarchy()
        {
            if (!Application.isPlaying || visualRoot == null) return;
            foreach (var text in visualRoot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null) continue;
                var binding = text.GetComponent<TopDownActionRPG.Localization.LocalizedTextBinding>();
                binding?.Refresh();
            }
        }

        /// <summary>
        /// Hiding also hides any tooltip and the campaign overlay. Showing touches only the
        /// official page roots.
        /// </summary>
        private void SetPagesVisible(bool visible)
        {
            if (!visible) tooltipController?.HideImmediate();
            foreach (var page in pageRoots)
            {
                page?.SetActive(visible);
            }

            if (!visible && campaignOverlayRoot != null)
            {
                campaignOverlayRoot.SetActive(false);
            }
        }

        /// <summary>
        /// The order matters. The controller exists before the pages so their tooltip registrations
        /// succeed, and pageRoots and the tab areas exist before BuildPageBindings reads them. The
        /// version stamp is written last, so the tree passes HasAuthoredVisualTree only if the
        /// build completes.
        /// </summary>
        private void BuildVisualTree()
        {
            visualRoot = new GameObject("Command Book Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            visualRoot.transform.SetParent(transform, false);

            commandCanvas = visualRoot.GetComponent<Canvas>();
            ConfigureScreenCanvas();
            tooltipController = visualRoot.AddComponent<GameTooltipController>();
            tooltipController.Configure(commandCanvas, ResolveFont(12, FontStyle.Normal));

            var scaler = visualRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = referenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var root = visualRoot.GetComponent<RectTransform>();
            Stretch(root);

            var dimmer = AddImage(root, "World Dimmer", null, worldDimmerColor);
            Stretch(dimmer.rectTransform);

            var bookStage = AddRect(root, "Book Stage", bookSize, bookStageOffset);
            bookImage = AddRawImage(bookStage, "Book Artwork", idleFrame != null ? idleFrame.texture : null, Color.white);
            Stretch(bookImage.rectTransform);
            ApplyBookFrame(idleFrame);
            // Page paper is part of the open-book artwork; only panels, text and controls are layered above it.
            var pageContents = AddRect(bookStage, "Dynamic Page Content", bookSize, Vector2.zero);
            pageTurnTransition = pageContents.gameObject.AddComponent<CommandBookPageTurnTransition>();
            pageTurnTransition.Configure(leftPageCenter, rightPageCenter, pageSize, Paper, PaperShade);
            pageRoots = new GameObject[PageCount];
            pageRoots[0] = BuildOverviewPage(pageContents);
            pageRoots[1] = BuildCompanyPage(pageContents);
            pageRoots[2] = BuildVillagePage(pageContents);
            pageRoots[3] = BuildRecordsPage(pageContents);
            pageRoots[4] = BuildGameSavePage(pageContents);
            pageRoots[5] = BuildSettingsPage(pageContents);
            // The campaign stage (briefing and map) is the overlay that campaign mode shows in
            // place of the official pages.
            campaignOverlayRoot = BuildCampaignPage(pageContents);
            BuildTabClickAreas(bookStage);
            BuildPageBindings();
            AddFooter(root);

            selectedPage = Mathf.Clamp(initialPage, 0, PageCount - 1);
            ApplyPageVisual(selectedPage);
            ConfigureFontTextures();
            authoredHierarchyVersion = CurrentHierarchyVersion;
            // In Play Mode the new tree starts hidden; in Edit Mode it stays visible only for
            // previews.
            visualRoot.SetActive(!Application.isPlaying && showPreviewInEditMode);
        }

        /// <summary>
        /// Never returns less than 1, even when the day cycle or the saved settlement day reports
        /// 0.
        /// </summary>
        private int ResolveCurrentDay()
        {
            if (overviewDayCycle != null)
                return Mathf.Max(1, overviewDayCycle.CurrentDay);

            return Mathf.Max(1, CampaignSession.Settlement?.day ?? 1);
        }

        /// <summary>
        /// A missing state, missing siege data or a value below 1 all give 1.
        /// </summary>
        private static int ResolveNextSiegeDay()
        {
            return Mathf.Max(1, CampaignSession.State?.siege?.nextSiegeDay ?? 1);
        }

        private Sprite GetPortrait(int index)
        {
            return unitPortraits != null && index >= 0 && index < unitPortraits.Length
                ? unitPortraits[index]
                : null;
        }

        /// <summary>
        /// Fills the parent exactly: corner anchors with zero offsets and zero size.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// The leading '#' is added here, so the palette strings hold only the hex digits.
        /// </summary>
        private static Color Hex(string value)
        {
            return ColorUtility.TryParseHtmlString("#" + value, out var color) ? color : Color.white;
        }
    }
}
