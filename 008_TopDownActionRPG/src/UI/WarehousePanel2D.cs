/*
 * Shows the campaign stockpile as a scrollable list, filtered by category tabs, with a detail pane
 * and controls for how equipment is issued to units. Items come from several catalogs and are
 * merged by id. Weapons that share a family fold into one summary row that carries a mean trade
 * price. Configure resolves the data sources and font, builds a hidden UI tree once, and
 * subscribes to session, language and inventory events that only mark the panel dirty, so Update
 * redraws at most once per frame while the panel is open. Clicks change the selection, tab or
 * expanded families and then call Refresh directly, which rebuilds every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Food;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI.Tooltips;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// 以共享商道目錄為價格來源的庫存面板。
    ///
    /// 武器同族在列表中折疊：折疊列只顯示家族平均價格與數量；
    /// 展開家族後才出現實際裝備的條目。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WarehousePanel2D : MonoBehaviour
    {
        /// <summary>
        /// Ink, Paper and PaperDark reuse the shared bottom-panel palette. Accent fills idle
        /// buttons. Active marks the chosen category tab and an issue standard that every unit
        /// shares.
        /// </summary>
        private static readonly Color Ink = SettlementBottomPanelLayout.Text;
        private static readonly Color Paper = SettlementBottomPanelLayout.Background;
        private static readonly Color PaperDark = SettlementBottomPanelLayout.Surface;
        private static readonly Color Accent = Hex("3A765D");
        private static readonly Color Active = Hex("A96632");
        /// <summary>
        /// Keys are the family ids from WeaponFamily.Of. A family listed here shows its member rows
        /// under the summary row. The set survives refreshes and tab switches.
        /// </summary>
        private readonly HashSet<string> expandedWeapons = new HashSet<string>();

        private ItemInventory2D inventory;
        private CampaignInventoryBinding2D binding;
        /// <summary>
        /// Starts true so the first Update after opening redraws. The event handlers set it, and
        /// Update clears it before calling Refresh.
        /// </summary>
        private bool dirty = true;
        private GameObject canvasRoot;
        private RectTransform content;
        private TextMeshProUGUI capacityLabel;
        private TextMeshProUGUI headingLabel;
        /// <summary>
        /// Defaults to All, the first enum value.
        /// </summary>
        private WarehouseCategory category;
        private TextMeshProUGUI detailTitle;
        private TextMeshProUGUI detailBody;
        private TextMeshProUGUI issueResult;
        private TextMeshProUGUI issueStandardHeading;
        private Button[] categoryButtons;
        private Button[] standardButtons;
        private Button autoIssueButton;
        private TextMeshProUGUI tradeLabel;
        private TradeCatalog tradeCatalog;
        /// <summary>
        /// Drives the detail pane and the row highlight, which is matched by reference in Refresh.
        /// It is cleared when its weapon family collapses.
        /// </summary>
        private ItemDefinition selected;
        private TMP_FontAsset font;

        public bool IsOpen => canvasRoot != null && canvasRoot.activeSelf;

        /// <summary>
        /// Safe to call more than once: each handler is removed before it is added, and
        /// BuildVisualTree returns early once the canvas exists.
        /// </summary>
        public void Configure(ItemInventory2D source)
        {
            inventory = source;
            tradeCatalog = TradeCatalog.Load();
            // The binding is read from the source's own GameObject. Only when no source is given
            // does it fall back to any binding in the scene.
            binding = source != null ? source.GetComponent<CampaignInventoryBinding2D>() : FindAnyObjectByType<CampaignInventoryBinding2D>();
            // The font must be resolved before BuildVisualTree, because every AddLabel call
            // assigns this field.
            font = FindAnyObjectByType<SettlementCommandBookUI>()?.GetComponentInChildren<TextMeshProUGUI>(true)?.font ?? TMP_Settings.defaultFontAsset;
            font = RuntimeFontService.Resolve(font);
            BuildVisualTree();
            CampaignSession.Changed -= HandleChanged;
            CampaignSession.Changed += HandleChanged;
            GameLocalization.LanguageChanged -= HandleLanguageChanged;
            GameLocalization.LanguageChanged += HandleLanguageChanged;
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
                inventory.Changed += HandleInventoryChanged;
            }
        }

        /// <summary>
        /// Detaches the three handlers that Configure attached, so events raised after destruction
        /// do not reach this component.
        /// </summary>
        private void OnDestroy()
        {
            CampaignSession.Changed -= HandleChanged;
            GameLocalization.LanguageChanged -= HandleLanguageChanged;
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
            }
        }

        private void Update()
        {
            // Rewritten every frame, even while closed, so the trade caption follows a language
            // change without waiting for a refresh.
            if (tradeLabel != null) tradeLabel.text = GameLocalization.Get("trade.title");
            // Clearing the flag before Refresh means a change event raised during Refresh
            // schedules one more redraw on the next frame.
            if (!IsOpen || !dirty) return;
            dirty = false;
            Refresh();
        }

        public void Open()
        {
            // Builds the tree if Configure never ran. The immediate Refresh plus clearing dirty
            // keeps Update from redrawing again in the same frame.
            if (canvasRoot == null) BuildVisualTree();
            canvasRoot.SetActive(true);
            dirty = false;
            Refresh();
        }

        public void Close()
        {
            canvasRoot?.SetActive(false);
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        /// <summary>
        /// Returns early when the tree exists. Builds a screen-space overlay canvas at sort order
        /// 4800, scaled against 1120×630 with width and height weighted equally. Elements get a
        /// first size and position when created; the Position calls near the end then set them
        /// again. The canvas is left inactive.
        /// </summary>
        private void BuildVisualTree()
        {
            if (canvasRoot != null) return;
            canvasRoot = new GameObject("Warehouse Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasRoot.transform.SetParent(transform, false);
            var canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 4800;
            var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1120, 630);
            scaler.matchWidthOrHeight = 0.5f;
            // A transparent full-screen image placed beneath the window on the same canvas.
            var dimmer = AddImage(canvasRoot.transform, "Dimmer");
            Stretch(dimmer.rectTransform);
            dimmer.color = Color.clear;
            var panel = AddPanel(canvasRoot.transform, "Warehouse Window", new Vector2(820, 468), Vector2.zero);
            SettlementBottomPanelLayout.Place(panel);
            headingLabel = AddLabel(panel, GameLocalization.Get("warehouse.title"), 24f, new Vector2(560, 38), new Vector2(-105, 205));
            headingLabel.fontStyle = FontStyles.Bold;
            capacityLabel = AddLabel(panel, string.Empty, 14f, new Vector2(220, 30), new Vector2(260, 207));
            capacityLabel.alignment = TextAlignmentOptions.Right;
            var close = AddButton(panel, new Vector2(34, 30), new Vector2(386, 208), Close, out var x);
            x.text = "×";
            x.fontSize = 21;
            // Closes this panel before opening the trade panel. Its caption is kept in tradeLabel,
            // which Update rewrites.
            AddButton(panel, new Vector2(130, 28), new Vector2(320, 166), () => { Close(); TradePanel2D.Open(); }, out tradeLabel);

            // Button i calls SetCategory with the cast value (WarehouseCategory)i. The key order
            // must therefore follow the enum: All, Food, Seeds, Materials, Equipment.
            categoryButtons = new Button[5];
            var categoryKeys = new[] { "warehouse.category.all", "warehouse.category.food", "warehouse.category.seeds", "warehouse.category.materials", "warehouse.category.equipment" };
            for (var i = 0; i < categoryButtons.Length; i++)
            {
                // A per-iteration copy, because a for loop variable is shared by every lambda
                // created in that loop.
                var captured = i;
                categoryButtons[i] = AddButton(panel, new Vector2(105, 30), new Vector2(-337 + (i * 112), 166), () => SetCategory((WarehouseCategory)captured), out var label);
                label.text = GameLocalization.Get(categoryKeys[i]);
            }

            var listPanel = AddPanel(panel, "Item List", new Vector2(540, 334), new Vector2(-128, -19));
            // The viewport sits 8 units inside the list panel, and its RectMask2D clips rows that
            // scroll past it.
            listPanel.GetComponent<Image>().color = new Color(.92f, .84f, .68f, .82f); var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D)); var viewportRect = viewport.GetComponent<RectTransform>(); viewportRect.SetParent(listPanel, false); Stretch(viewportRect); viewportRect.offsetMin = new Vector2(8, 8); viewportRect.offsetMax = new Vector2(-8, -8); viewport.GetComponent<Image>().color = Color.clear;
            var contentObject = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            // Anchored to the top edge and stretched horizontally, so rows grow downward from the
            // top.
            content = contentObject.GetComponent<RectTransform>(); content.SetParent(viewportRect, false); content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1); content.anchoredPosition = Vector2.zero; content.sizeDelta = Vector2.zero;
            // The layout controls row width, but each row's height comes from its LayoutElement.
            var layout = contentObject.GetComponent<VerticalLayoutGroup>(); layout.spacing = 5; layout.padding = new RectOffset(3, 3, 3, 3); layout.childControlHeight = false; layout.childControlWidth = true; layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
            // Makes the content grow to the rows' preferred height, which gives the ScrollRect
            // something to scroll.
            contentObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var rows = listPanel.gameObject.AddComponent<ScrollRect>(); rows.viewport = viewportRect; rows.content = content; rows.horizontal = false; rows.vertical = true; rows.scrollSensitivity = 30;

            var details = AddPanel(panel, "Item Details", new Vector2(244, 334), new Vector2(270, -19));
            detailTitle = AddLabel(details, string.Empty, 17f, new Vector2(214, 34), new Vector2(0, 132));
            detailTitle.fontStyle = FontStyles.Bold;
            detailBody = AddLabel(details, string.Empty, 13f, new Vector2(214, 125), new Vector2(0, 66));
            detailBody.alignment = TextAlignmentOptions.TopLeft;
            detailBody.textWrappingMode = TextWrappingModes.Normal;

            // 出貨規格與自動撥發說明庫存物品如何成為編制槽位，因而放在詳情欄內。
            issueStandardHeading = AddLabel(details, GameLocalization.Get("warehouse.issue_standard"), 12f, new Vector2(210, 22), new Vector2(0, -13));
            issueStandardHeading.fontStyle = FontStyles.Bold;
            // Button i applies (EquipmentIssueStandard)i and shows standardKeys[i], so the key
            // order has to line up with that enum's values.
            standardButtons = new Button[3];
            var standardKeys = new[] { "warehouse.standard.minimum", "warehouse.standard.standard", "warehouse.standard.full" };
            for (var i = 0; i < standardButtons.Length; i++)
            {
                var captured = (EquipmentIssueStandard)i;
                standardButtons[i] = AddButton(details, new Vector2(66, 28), new Vector2(-72 + (i * 72), -42), () => ApplyIssueStandard(captured), out var label);
                standardButtons[i].gameObject.name = $"Issue Standard - {captured}";
                label.text = GameLocalization.Get(standardKeys[i]);
                label.fontSize = 10;
            }
            // The button is kept so RefreshDetails can hide it when a food item is selected.
            var issue = AddButton(details, new Vector2(208, 34), new Vector2(0, -82), AutoIssue, out var issueLabel);
            issue.gameObject.name = "Auto-equip Company";
            autoIssueButton = issue;
            issueLabel.text = GameLocalization.Get("warehouse.auto_issue");
            issueResult = AddLabel(details, string.Empty, 11f, new Vector2(210, 58), new Vector2(0, -132));
            issueResult.alignment = TextAlignmentOptions.Top;

            // These calls place the elements again after creation, including the text labels
            // inside the details pane.
            SettlementBottomPanelLayout.Position(headingLabel.transform, -396, 162, 350, 30);
            SettlementBottomPanelLayout.Position(capacityLabel.transform, 349, 162, 350, 30);
            SettlementBottomPanelLayout.Position(close.transform, 554, 162, 30, 28);
            // tradeLabel's parent is the trade button itself, because AddButton parents its label
            // to the button.
            SettlementBottomPanelLayout.Position(tradeLabel.transform.parent, 494, 120, 150, 28);
            for (var i = 0; i < categoryButtons.Length; i++)
                SettlementBottomPanelLayout.Position(categoryButtons[i].transform, -477 + (i * 185), 120, 174, 28);
            SettlementBottomPanelLayout.Position(listPanel, -208, -31, 722, 263);
            SettlementBottomPanelLayout.Position(details, 373, -31, 390, 263);
            SettlementBottomPanelLayout.Position(detailTitle.transform, 0, 107, 362, 28);
            SettlementBottomPanelLayout.Position(detailBody.transform, 0, 54, 362, 78);
            SettlementBottomPanelLayout.Position(issueStandardHeading.transform, 0, 0, 362, 22);
            for (var i = 0; i < standardButtons.Length; i++)
                SettlementBottomPanelLayout.Position(standardButtons[i].transform, -120 + (i * 120), -27, 110, 26);
            SettlementBottomPanelLayout.Position(issue.transform, 0, -61, 362, 28);
            SettlementBottomPanelLayout.Position(issueResult.transform, 0, -102, 362, 46);
            SettlementBottomPanelLayout.Drawer(panel, 370);
            // Stays hidden until Open or Toggle activates it.
            canvasRoot.SetActive(false);
        }

        /// <summary>
        /// Rewrites the localized captions, removes every row and rebuilds the list. It then
        /// recolours the tabs and standard buttons and refreshes the detail pane. Unity's Destroy
        /// takes effect at the end of the frame, so the old rows vanish after the new ones are
        /// added.
        /// </summary>
        private void Refresh()
        {
            headingLabel.text = GameLocalization.Get("warehouse.title");
            var categoryKeys = new[] { "warehouse.category.all", "warehouse.category.food", "warehouse.category.seeds", "warehouse.category.materials", "warehouse.category.equipment" };
            for (var i = 0; i < categoryButtons.Length; i++) categoryButtons[i].GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(categoryKeys[i]);
            foreach (Transform child in content) Destroy(child.gameObject);
            // Filters by the current tab, sorts by CategoryOrder and then by display name in the
            // current culture, and groups by weapon family or by the item's own id. Non-weapons
            // therefore form one-item groups. GroupBy keeps first-appearance order, so a family
            // sits where its first-sorted member would be.
            var items = ResolveItems()
                .Where(MatchesCategory)
                .OrderBy(CategoryOrder)
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCulture)
                .GroupBy(item => WeaponFamily.Of(item.ItemId) ?? item.ItemId);
            foreach (var group in items)
            {
                // The first member supplies the icon for the family summary row.
                var first = group.First();
                var family = WeaponFamily.Of(first.ItemId);
                if (family != null)
                {
                    var expanded = expandedWeapons.Contains(family);
                    var storedSum = group.Sum(Stored);
                    // Weights each member's catalog buy price by its stored count, using long
                    // arithmetic; a missing price counts as 0. For example, 3 stored at 40 plus 1
                    // at 80 gives priceSum 200 and storedSum 4, which are passed to
                    // WeaponFamily.Average.
                    var priceSum = group.Sum(item => Stored(item) * (long)(tradeCatalog?.Find(item.ItemId)?.buyPrice ?? 0));
                    var label = $"{WeaponFamily.Label(family, expanded)} · {GameLocalization.Format("warehouse.mean_price", WeaponFamily.Average(priceSum, storedSum))}";
                    // A summary row is never highlighted. Remove returns false when the family is
                    // collapsed, which expands it. Otherwise the family collapses, and the
                    // selection is cleared if it belonged to that family so the details never
                    // describe a hidden row.
                    CreateRow(first, label, storedSum, group.Sum(item => CampaignEquipmentService.CountEquipped(item.ItemId)), false, () =>
                    {
                        if (!expandedWeapons.Remove(family))
                            expandedWeapons.Add(family);
                        else if (WeaponFamily.Of(selected?.ItemId) == family)
                            selected = null;
                    }, family);
                    // A collapsed family lists no member rows.
                    if (!expanded)
                        continue;
                }

                foreach (var item in group)
                {
                    // Only members of a weapon family that are found in the trade catalog get an
                    // indented label with a reference price. Other items show their plain name.
                    var good = family == null ? null : tradeCatalog?.Find(item.ItemId);
                    var label = good != null
                        ? $"    {item.DisplayName} · {GameLocalization.Format("warehouse.reference_price", good.buyPrice)}"
                        : item.DisplayName;
                    CreateRow(item, label, Stored(item), CampaignEquipmentService.CountEquipped(item.ItemId), selected == item, () => selected = item);
                }
            }
            // Sums quantities from the session stockpile, ignoring the active tab; null entries
            // and negative quantities add 0. 9999 is passed as the second format argument.
            var quantity = CampaignSession.State.stockpile?.Sum(item => Math.Max(0, item?.quantity ?? 0)) ?? 0;
            capacityLabel.text = GameLocalization.Format("warehouse.capacity", quantity, 9999);
            for (var i = 0; i < categoryButtons.Length; i++) categoryButtons[i].targetGraphic.color = i == (int)category ? Active : Accent;
            issueStandardHeading.text = GameLocalization.Get("warehouse.issue_standard");
            var standardKeys = new[] { "warehouse.standard.minimum", "warehouse.standard.standard", "warehouse.standard.full" };
            for (var index = 0; index < standardButtons.Length; index++)
            {
                standardButtons[index].GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(standardKeys[index]);
                // A button lights only when the roster is non-empty and every unit uses that
                // standard. A unit with no equipment data counts as Standard, and a mixed roster
                // lights no button.
                var active = CampaignSession.Roster.Count > 0 && CampaignSession.Roster.All(unit => (unit?.equipment?.issueStandard ?? EquipmentIssueStandard.Standard) == (EquipmentIssueStandard)index);
                standardButtons[index].targetGraphic.color = active ? Active : Accent;
            }
            RefreshDetails();
        }

        /// <summary>
        /// Merges the binding's known items with the metalworking, food and production catalogs and
        /// drops nulls. For each ItemId under ordinal comparison it keeps the first definition, so
        /// earlier sources win. The query is lazy and runs again on every Refresh.
        /// </summary>
        private IEnumerable<ItemDefinition> ResolveItems()
        {
            var definitions = binding?.KnownItems ?? Array.Empty<ItemDefinition>();
            return definitions.Concat(MetalworkingCatalog.Load()?.Items ?? Array.Empty<ItemDefinition>()).Concat(FoodInventoryService.ResolveFoodItems()).Concat(ProductionCatalog.Load()?.Items ?? Array.Empty<ItemDefinition>()).Where(item => item != null).GroupBy(item => item.ItemId, StringComparer.Ordinal).Select(group => group.First());
        }

        /// <summary>
        /// Prefers the inventory component's count and uses the session count only when no
        /// inventory is set.
        /// </summary>
        private int Stored(ItemDefinition item) => inventory?.GetCount(item) ?? CampaignSession.GetItemCount(item);

        /// <summary>
        /// A non-null family marks a family summary row: it changes the object name, binds a price
        /// tooltip and forces the stored/equipped text. Every row click runs onClick, clears the
        /// last issue message and rebuilds the list.
        /// </summary>
        private void CreateRow(ItemDefinition item, string label, int stored, int equipped, bool highlighted, Action onClick, string family = null)
        {
            var row = new GameObject(family == null ? $"Item - {item.ItemId}" : $"Family - {family}", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            var rect = row.GetComponent<RectTransform>();
            rect.SetParent(content, false);
            // The explicit size and the LayoutElement both give 48, matching what the vertical
            // layout reads.
            rect.sizeDelta = new Vector2(0, 48);
            row.GetComponent<LayoutElement>().preferredHeight = 48;
            var image = row.GetComponent<Image>();
            image.color = highlighted ? new Color(.30f, .44f, .35f, .98f) : SettlementBottomPanelLayout.Surface;
            var button = row.GetComponent<Button>();
            button.targetGraphic = image;
            if (family != null)
            {
                UnlockTooltipHost.Bind(rect, () => new TooltipContent(
                    GameLocalization.Get($"weapon.family.{family}"),
                    GameLocalization.Get("warehouse.price_help"),
                    string.Empty,
                    TooltipTone.Neutral), false);
            }
            button.onClick.AddListener(() =>
            {
                onClick();
                issueResult.text = string.Empty;
                Refresh();
            });
            var icon = AddImage(rect, "Icon");
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, .5f);
            icon.rectTransform.sizeDelta = new Vector2(38, 38);
            icon.rectTransform.anchoredPosition = new Vector2(25, 0);
            icon.sprite = item.Icon;
            icon.preserveAspect = true;
            // Without a sprite the icon turns transparent but still takes its space, so labels
            // stay aligned.
            icon.color = item.Icon != null ? Color.white : Color.clear;
            AddLabel(rect, label, 13, new Vector2(300, 42), new Vector2(-62, 0)).alignment = TextAlignmentOptions.Left;
            // Shows the stored/equipped format when anything is equipped or the row is a family
            // summary; otherwise only the stored count.
            AddLabel(rect, equipped > 0 || family != null ? GameLocalization.Format("warehouse.row_equipment", stored, equipped) : stored.ToString(), 13, new Vector2(150, 42), new Vector2(184, 0)).alignment = TextAlignmentOptions.Right;
        }

        /// <summary>
        /// For a food selection it hides every issue control and enlarges the detail body into
        /// their space: y -9 and height 204 instead of 54 and 78. The layout step runs before the
        /// empty-selection early return, so the controls reappear when nothing is selected.
        /// </summary>
        private void RefreshDetails()
        {
            var isFood = selected != null && FoodCatalog.Load()?.Contains(selected) == true;
            // 食物沒有裝備槽，選取食物時隱藏出貨規格與自動撥發。
            issueStandardHeading.gameObject.SetActive(!isFood);
            foreach (var button in standardButtons)
                button.gameObject.SetActive(!isFood);
            autoIssueButton.gameObject.SetActive(!isFood);
            issueResult.gameObject.SetActive(!isFood);
            SettlementBottomPanelLayout.Position(detailBody.transform, 0, isFood ? -9 : 54, 362, isFood ? 204 : 78);
            if (selected == null)
            {
                detailTitle.text = GameLocalization.Get("warehouse.select_item");
                detailBody.text = GameLocalization.Get("warehouse.select_item_hint");
                return;
            }
            // Uses the same source order as Stored: the inventory component first, then the
            // session.
            var stored = inventory?.GetCount(selected) ?? CampaignSession.GetItemCount(selected);
            var equipped = CampaignEquipmentService.CountEquipped(selected.ItemId);
            detailTitle.text = selected.DisplayName;
            if (isFood)
            {
                detailBody.text = $"{GameLocalization.Format("food.stock", stored)}\n{FoodSupplySnapshot.Read(selected).ItemReport}\n{FoodStorage.Description(inventory, selected)}";
                return;
            }
            detailBody.text = GameLocalization.Format("warehouse.item_details", stored, equipped, selected.MaximumStoredQuantity, CategoryName(selected));
        }

        /// <summary>
        /// AutoEquipAll reports how many items were issued, and a count of zero shows the
        /// nothing-to-issue message. Refresh then updates the equipped counts in the rows.
        /// </summary>
        private void AutoIssue()
        {
            var count = CampaignEquipmentService.AutoEquipAll(inventory);
            issueResult.text = count > 0 ? GameLocalization.Format("warehouse.issued", count) : GameLocalization.Get("warehouse.nothing_to_issue");
            Refresh();
        }

        /// <summary>
        /// The returned count goes into the message. Any standard other than Minimum or Full is
        /// captioned with the standard label.
        /// </summary>
        private void ApplyIssueStandard(EquipmentIssueStandard standard)
        {
            var count = CampaignEquipmentService.SetIssueStandardForAll(inventory, standard);
            issueResult.text = GameLocalization.Format(
                "warehouse.standard_applied",
                GameLocalization.Get(standard == EquipmentIssueStandard.Minimum ? "warehouse.standard.minimum" : standard == EquipmentIssueStandard.Full ? "warehouse.standard.full" : "warehouse.standard.standard"),
                count);
            Refresh();
        }

        private void SetCategory(WarehouseCategory next)
        {
            category = next;
            Refresh();
        }

        /// <summary>
        /// Seeds and equipment are matched by id prefix, and Materials is whatever is none of food,
        /// seed or equipment. A drink_ item therefore counts as food through IsFood.
        /// </summary>
        private bool MatchesCategory(ItemDefinition item)
        {
            var id = item?.ItemId ?? string.Empty;
            return category switch
            {
                WarehouseCategory.All => true,
                WarehouseCategory.Food => IsFood(item),
                WarehouseCategory.Seeds => id.StartsWith("seed_", StringComparison.Ordinal),
                WarehouseCategory.Equipment => id.StartsWith("equipment_", StringComparison.Ordinal),
                WarehouseCategory.Materials => !IsFood(item) && !id.StartsWith("seed_", StringComparison.Ordinal) && !id.StartsWith("equipment_", StringComparison.Ordinal),
                _ => true
            };
        }

        /// <summary>
        /// Sort keys are 0 food, 1 seeds, 2 materials, 3 equipment, which follows the tab order
        /// after All. Food is tested first, so food with a seed_ id still sorts as food.
        /// </summary>
        private static int CategoryOrder(ItemDefinition item)
        {
            var id = item?.ItemId ?? string.Empty;
            if (IsFood(item)) return 0;
            if (id.StartsWith("seed_", StringComparison.Ordinal)) return 1;
            if (id.StartsWith("equipment_", StringComparison.Ordinal)) return 3;
            return 2;
        }

        /// <summary>
        /// Uses the same test order as CategoryOrder, so the named category and the sort position
        /// always agree.
        /// </summary>
        private static string CategoryName(ItemDefinition item)
        {
            var id = item?.ItemId ?? string.Empty;
            if (IsFood(item)) return GameLocalization.Get("warehouse.category.food");
            if (id.StartsWith("seed_", StringComparison.Ordinal)) return GameLocalization.Get("warehouse.category.seeds");
            if (id.StartsWith("equipment_", StringComparison.Ordinal)) return GameLocalization.Get("warehouse.category.equipment");
            return GameLocalization.Get("warehouse.category.materials");
        }

        private static bool IsFood(ItemDefinition item)
        {
            // && binds tighter than ||: an item is food if the food catalog contains it, or if it
            // is non-null and its id starts with drink_.
            return FoodCatalog.Load()?.Contains(item) == true || item != null && item.ItemId.StartsWith("drink_", StringComparison.Ordinal);
        }

        /// <summary>
        /// The handlers only set the flag. Redrawing waits for Update, so a burst of events costs
        /// one Refresh per frame and nothing rebuilds while the panel is closed.
        /// </summary>
        private void HandleChanged() => dirty = true;
        private void HandleInventoryChanged(ItemDefinition _, int __) => dirty = true;
        private void HandleLanguageChanged() => dirty = true;

        /// <summary>
        /// The panel is centred on its parent and filled with the Paper colour.
        /// </summary>
        private RectTransform AddPanel(Transform parent, string name, Vector2 size, Vector2 position)
        {
            var image = AddImage(parent, name);
            var rect = image.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            image.color = Paper;
            return rect;
        }

        private static Image AddImage(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            return go.GetComponent<Image>();
        }

        private TextMeshProUGUI AddLabel(Transform parent, string text, float size, Vector2 dimensions, Vector2 position)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = dimensions;
            rect.anchoredPosition = position;
            var label = go.GetComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.color = Ink;
            label.text = text ?? string.Empty;
            label.alignment = TextAlignmentOptions.Center;
            // Text ignores raycasts so clicks reach the button or row underneath.
            label.raycastTarget = false;
            return label;
        }

        private Button AddButton(Transform parent, Vector2 size, Vector2 position, UnityEngine.Events.UnityAction callback, out TextMeshProUGUI label)
        {
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            var image = go.GetComponent<Image>();
            image.color = Accent;
            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(callback);
            // The label is inset 8 by 4 from the button edges and drawn in white over the Accent
            // fill.
            label = AddLabel(rect, string.Empty, 12, size - new Vector2(8, 4), Vector2.zero);
            label.color = Color.white;
            return button;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        }

        private static Color Hex(string value)
        {
            // The "#" prefix is added here because the palette values are stored without it.
            ColorUtility.TryParseHtmlString("#" + value, out var color);
            return color;
        }

        /// <summary>
        /// The value order is also the index of categoryButtons and categoryKeys, and the order
        /// Refresh uses when colouring the active tab.
        /// </summary>
        private enum WarehouseCategory { All, Food, Seeds, Materials, Equipment }
    }
}
