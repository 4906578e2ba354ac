/*
 * Runs the settlement trade screen. The static Open spawns one panel from a loaded prefab, pauses
 * game time, then Bind wires every button and Refresh draws the whole panel from the shared
 * SettlementTrade state. Goods in the trade controller's catalog are grouped by weapon family, or
 * by their own item id when they have none, and BuildListings packs family header rows and
 * expanded members into pages no longer than the row button array. Buy, sell, reserve and order
 * buttons call SettlementTrade, request an autosave on success and redraw. Update redraws every
 * quarter second and closes on Escape or Tab, and OnDisable undoes the pause, the language
 * subscription and the open-instance record.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.UI;
using TopDownActionRPG.UI.Tooltips;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    public sealed class TradePanel2D : MonoBehaviour
    {
        public TextMeshProUGUI title;

        public TextMeshProUGUI status;

        public TextMeshProUGUI wallet;

        public TextMeshProUGUI detail;

        public TextMeshProUGUI quantityLabel;

        public TextMeshProUGUI reserveLabel;

        public TextMeshProUGUI orderLabel;

        public TextMeshProUGUI feedback;

        public TextMeshProUGUI pageLabel;

        public TextMeshProUGUI hint;

        public Button factions;

        public Button livestock;

        public TextMeshProUGUI factionOverview;

        public TextMeshProUGUI[] rowLabels;

        public Image[] rowIcons;

        public Button[] rows;

        public Button buy;

        public Button sell;

        public Button acceptDeliver;

        public Button abandon;

        public Button close;

        public Button previousPage;

        public Button nextPage;

        public Button quantityDown;

        public Button quantityUp;

        public Button reserveDown;

        public Button reserveUp;

        /// <summary>
        /// The one open panel, set in Open and cleared in OnDisable, so IsOpen blocks a second
        /// panel until this one is disabled.
        /// </summary>
        private static TradePanel2D active;
        public static bool IsOpen => active != null;

        /// <summary>
        /// Returns without effect when a panel is already open, no commander exists, the commander
        /// has a modal open or is tactical, the prefab fails to load, or the trade controller or
        /// its catalog is missing. The controller is assigned and synchronized before Bind and
        /// Refresh because both read its catalog and the trade state.
        /// </summary>
        public static void Open()
        {
            var commander = FindAnyObjectByType<CommanderController2D>();
            if (IsOpen || commander == null || commander.IsModalOpen || commander.IsTactical)
            {
                return;
            }
            var source = ArtResources.Load<TradePanel2D>("Trade/TradePanel");
            var trade = FindAnyObjectByType<SettlementTradeController2D>();
            if (source == null || trade?.Catalog == null)
            {
                return;
            }
            FindAnyObjectByType<BuildingPlacementController2D>()?.ExitBuildMode();
            active = Instantiate(source);
            SettlementBottomPanelLayout.Trade(active);
            active.controller = trade;
            trade.Synchronize();
            // The pause is keyed by this panel and released by GameTime.Release(this) in
            // OnDisable.
            GameTime.Pause(active);
            active.Bind();
            active.Refresh();
        }

        private SettlementTradeController2D controller;
        /// <summary>
        /// Index into Catalog.Goods; while a family header is selected it holds the family's first
        /// good.
        /// </summary>
        private int selected;
        private int quantity = 1;
        private int page;
        /// <summary>
        /// Keys of families whose members are listed under their header row.
        /// </summary>
        private readonly HashSet<string> expanded = new HashSet<string>();
        /// <summary>
        /// Each page is a list of (good index, family) pairs: a non-null family marks a header row,
        /// null marks a single good's row.
        /// </summary>
        private readonly List<List<(int, string)>> pages = new List<List<(int, string)>>();
        private IGrouping<string, int>[] groups;
        /// <summary>
        /// Non-null while a family header is selected, which hides buy, sell and reserve controls
        /// and makes Exchange and ChangeReserve do nothing.
        /// </summary>
        private string selectedFamily;
        private float nextRefresh;
        /// <summary>
        /// Localization key of the last action's result, cleared when a row is clicked.
        /// </summary>
        private string feedbackKey;

        private void Bind()
        {
            var goods = controller.Catalog.Goods;
            // GroupBy keeps first-appearance order, so groups and their members follow catalog
            // order.
            groups = Enumerable.Range(0, goods.Length)
                .GroupBy(i => WeaponFamily.Of(goods[i].item.ItemId) ?? goods[i].item.ItemId).ToArray();
            // Binds a fixed tooltip whose title uses key plus "_title" and whose body uses key
            // itself.
            void Tip(Component target, string key) => UnlockTooltipHost.Bind((RectTransform)target.transform, () =>
                new TooltipContent(GameLocalization.Get(key + "_title"), GameLocalization.Get(key), "", TooltipTone.Neutral), true);
            BuildListings();
            Tip(reserveLabel, "trade.reserve_help");
            Tip(reserveDown, "trade.reserve_help");
            Tip(reserveUp, "trade.reserve_help");
            Tip(quantityLabel, "trade.quantity_help");
            // Every group puts at least one entry on a page, so a non-empty catalog gives a
            // non-empty first page; the first row's family, or null, becomes the initial
            // selection.
            if (pages.Count > 0)
            {
                selectedFamily = pages[0][0].Item2;
            }
            close.onClick.AddListener(Close);
            livestock.onClick.AddListener(() => { Close(); LivestockMarketPanel2D.Open(); });
            factions.onClick.AddListener(() => { showingFactions = !showingFactions; Refresh(); });
            buy.onClick.AddListener(() => Exchange(true));
            sell.onClick.AddListener(() => Exchange(false));
            previousPage.onClick.AddListener(() => { page--; Refresh(); });
            nextPage.onClick.AddListener(() => { page++; Refresh(); });
            // Quantity stays within 1 to 999.
            quantityDown.onClick.AddListener(() => { quantity = Mathf.Max(1, quantity - 1); Refresh(); });
            quantityUp.onClick.AddListener(() => { quantity = Mathf.Min(999, quantity + 1); Refresh(); });
            reserveDown.onClick.AddListener(() => ChangeReserve(-5));
            reserveUp.onClick.AddListener(() => ChangeReserve(5));
            for (var i = 0; i < rows.Length; i++)
            {
                // Copies the loop index so each row's lambdas capture their own slot instead of
                // the final i.
                var row = i;
                UnlockTooltipHost.Bind((RectTransform)rows[i].transform, () =>
                {
                    // Only header rows show a tooltip; empty slots and single good rows return the
                    // default content.
                    if (row >= pages[page].Count || pages[page][row].Item2 == null)
                    {
                        return default;
                    }
                    return new TooltipContent(GameLocalization.Get("trade.family_help_title"), GameLocalization.Get("trade.family_help"), "", TooltipTone.Neutral);
                }, false);
                // Clicking a header toggles its expansion, rebuilds the pages and jumps to the
                // page now holding that header; clicking a good row selects it and clears
                // selectedFamily.
                rows[i].onClick.AddListener(() =>
                {
                    var entry = pages[page][row];
                    selected = entry.Item1;
                    selectedFamily = entry.Item2;
                    if (selectedFamily != null)
                    {
                        if (!expanded.Remove(selectedFamily))
                        {
                            expanded.Add(selectedFamily);
                        }
                        BuildListings();
                        // Value tuples compare by value, so the same (index, family) pair is found
                        // again in the rebuilt lists.
                        page = pages.FindIndex(list => list.Contains(entry));
                    }
                    quantity = 1;
                    feedbackKey = null;
                    Refresh();
                });
            }
            // Accepts the offered order when none is active, otherwise delivers the active one;
            // Synchronize runs before the CanTrade check and again after the change.
            acceptDeliver.onClick.AddListener(() =>
            {
                controller.Synchronize();
                var ok = controller.CanTrade && (SettlementTrade.State.activeOrder == null
                    ? SettlementTrade.AcceptOrder(SettlementTrade.State, controller.Day)
                    : SettlementTrade.DeliverOrder(SettlementTrade.State, controller.Catalog, controller.Inventory, controller.Day));
                if (ok)
                {
                    CampaignSaveController.RequestAutosave();
                }
                controller.Synchronize();
                feedbackKey = ok ? "trade.order_ok" : "trade.failed";
                Refresh();
            });
            abandon.onClick.AddListener(() =>
            {
                // Clears the active order with no trade check and always autosaves.
                SettlementTrade.State.activeOrder = null;
                controller.Synchronize();
                CampaignSaveController.RequestAutosave();
                feedbackKey = "trade.abandoned";
                Refresh();
            });
            // Removed again in OnDisable.
            GameLocalization.LanguageChanged += Refresh;
        }

        /// <summary>
        /// Rebuilds pages from groups and expanded. A collapsed family weighs one row, an expanded
        /// one weighs its header plus members, and a new page starts when the weight, capped at the
        /// page size, no longer fits. With 6 rows, a page holding 4 entries and an expanded family
        /// of 3 goods gives 4 + 4 &gt; 6, so the family starts a fresh page. A group longer than a
        /// page spills member rows onto further pages.
        /// </summary>
        private void BuildListings()
        {
            pages.Clear();
            foreach (var group in groups)
            {
                // The group's first good serves as the header row's good index.
                var guideIndex = group.First();
                var family = WeaponFamily.Of(controller.Catalog.Goods[guideIndex].item.ItemId);
                var weight = expanded.Contains(group.Key) ? 1 + group.Count() : 1;
                if (pages.Count == 0 || pages[pages.Count - 1].Count + Mathf.Min(weight, rows.Length) > rows.Length)
                {
                    pages.Add(new List<(int, string)>());
                }
                // Groups without a family get no header and always list their members; a collapsed
                // family lists only its header.
                if (family != null)
                {
                    pages[pages.Count - 1].Add((guideIndex, family));
                    if (!expanded.Contains(family))
                    {
                        continue;
                    }
                }
                foreach (var index in group)
                {
                    if (pages[pages.Count - 1].Count == rows.Length)
                    {
                        pages.Add(new List<(int, string)>());
                    }
                    pages[pages.Count - 1].Add((index, null));
                }
            }
        }

        /// <summary>
        /// Totals a family's settlement stock, owned count and surplus above reserve, and values
        /// stock at the unit buy quote and surplus at the unit sell quote. WeaponFamily.Average
        /// turns those sums into the mean prices returned through averages, while the result shows
        /// owned and stock counts.
        /// </summary>
        private string FamilySummary(string family, out string averages)
        {
            int stock = 0, kept = 0, inventory = 0;
            long stockValue = 0, inventoryValue = 0;
            var state = SettlementTrade.State;
            foreach (var index in groups.First(group => group.Key == family))
            {
                var entry = controller.Catalog.Goods[index];
                var sold = SettlementTrade.Stock(state, entry);
                var owned = controller.Inventory.GetCount(entry.item);
                // Owning 10 with a reserve of 4 gives a surplus of 6; owning none gives 0 whatever
                // the reserve.
                var surplus = owned == 0 ? 0 : Mathf.Max(0, owned - SettlementTrade.Reserve(state, entry));
                stock += sold;
                kept += owned;
                inventory += surplus;
                stockValue += sold * SettlementTrade.Quote(state, entry, controller.Inventory, 1, buy: true);
                inventoryValue += surplus * SettlementTrade.Quote(state, entry, controller.Inventory, 1, buy: false);
            }
            averages = GameLocalization.Format("trade.mean_prices",
                WeaponFamily.Average(stockValue, stock), WeaponFamily.Average(inventoryValue, inventory));
            return GameLocalization.Format("trade.row", kept, stock);
        }

        private void ChangeReserve(int change)
        {
            if (selectedFamily != null)
            {
                return;
            }
            var entry = controller.Catalog.Goods[selected];
            // Passes current reserve plus the step of 5 or -5; any limit on the new value is left
            // to SetReserve.
            SettlementTrade.SetReserve(SettlementTrade.State, entry, SettlementTrade.Reserve(SettlementTrade.State, entry) + change);
            Refresh();
        }

        private void Exchange(bool buying)
        {
            if (selectedFamily != null)
            {
                return;
            }
            // Synchronizes before reading CanTrade and trading the chosen quantity of the selected
            // good.
            controller.Synchronize();
            var ok = controller.CanTrade && SettlementTrade.TryExchange(
                SettlementTrade.State, controller.Catalog.Goods[selected], controller.Inventory, quantity, buying);
            if (ok)
            {
                CampaignSaveController.RequestAutosave();
            }
            feedbackKey = ok ? "trade.success" : "trade.failed";
            Refresh();
        }

        /// <summary>
        /// Deactivating first runs OnDisable at once, since Destroy only takes effect at the end of
        /// the frame.
        /// </summary>
        public void Close()
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
            GameTime.Release(this);
            if (active == this)
            {
                active = null;
            }
        }

        private void Update()
        {
            if (Keyboard.current != null && (Keyboard.current.escapeKey.wasPressedThisFrame || Keyboard.current.tabKey.wasPressedThisFrame))
            {
                Close();
                return;
            }
            if (Time.unscaledTime >= nextRefresh)
            {
                // Uses unscaled time, so the quarter-second redraw does not depend on the time
                // scale.
                nextRefresh = Time.unscaledTime + 0.25f;
                Refresh();
            }
        }

        /// <summary>
        /// Toggled by the factions button; while set, the faction overview replaces the trade
        /// widgets.
        /// </summary>
        bool showingFactions;

        /// <summary>
        /// Returns early without a controller, catalog, state or goods. Clamps selected and page,
        /// since pages can shrink on rebuild.
        /// </summary>
        public void Refresh()
        {
            if (controller == null || controller.Catalog == null) return;
            var state = SettlementTrade.State;
            var goods = controller.Catalog.Goods;
            if (state == null || goods.Length == 0) return;
            selected = Mathf.Clamp(selected, 0, goods.Length - 1);
            page = Mathf.Clamp(page, 0, pages.Count - 1);
            // Names the caravan's faction while one is present, otherwise the incoming faction,
            // falling back to the state's faction.
            title.text = FactionRelations.Name(state.phase != CaravanPhase.Absent ? state.factionId : controller.Incoming?.factionId ?? state.factionId);
            status.text = controller.StatusText;
            wallet.text = GameLocalization.Format("trade.wallet", state.coins);
            // Falls back to the "itinerant" goods key when no faction is known.
            var good = controller.Incoming?.factionId ?? state.factionId ?? "itinerant";
            hint.text = GameLocalization.Format("caravan.preview", GameLocalization.Get("caravan.goods." + good));
            SetButton(livestock, GameLocalization.Get("livestock.market_title"));
            factionOverview.gameObject.SetActive(showingFactions);
            factionOverview.text = FactionRelations.Overview(state);
            SetButton(factions, GameLocalization.Get(showingFactions ? "faction.back" : "faction.tab"));
            foreach (var widget in new Component[] { detail, orderLabel, acceptDeliver, abandon }) widget.gameObject.SetActive(!showingFactions);
            // Quantity, reserve and exchange controls also hide while a family header is selected.
            foreach (var widget in new Component[] { quantityLabel, reserveLabel, quantityDown, quantityUp, reserveDown, reserveUp, buy, sell }) widget.gameObject.SetActive(!showingFactions && selectedFamily == null);
            previousPage.gameObject.SetActive(!showingFactions);
            nextPage.gameObject.SetActive(!showingFactions);
            pageLabel.gameObject.SetActive(!showingFactions);
            feedback.text = string.IsNullOrEmpty(feedbackKey) ? "" : GameLocalization.Get(feedbackKey);
            for (var i = 0; i < rows.Length; i++)
            {
                // Rows beyond the current page's entries are hidden and skipped.
                rows[i].gameObject.SetActive(!showingFactions && i < pages[page].Count);
                if (i >= pages[page].Count) continue;
                var (listing, opened) = pages[page][i];
                var entry = goods[listing];
                rowIcons[i].sprite = entry.item.Icon;
                rowIcons[i].color = Color.white;
                // Matching both family and index keeps a header and its first member, which share
                // an index, from highlighting together; this local hides the static field of the
                // same name.
                var active = selectedFamily == opened && selected == listing;
                string row;
                if (opened != null)
                {
                    var summary = FamilySummary(opened, out var averages);
                    row = WeaponFamily.Label(opened, expanded.Contains(opened)) + " · " + summary + " · " + averages;
                }
                else
                {
                    row = entry.item.DisplayName + " · " + GameLocalization.Format("trade.row", controller.Inventory.GetCount(entry.item), SettlementTrade.Stock(state, entry));
                    // Family members are indented and show unit buy and sell quotes.
                    if (WeaponFamily.Of(entry.item.ItemId) != null)
                    {
                        row = "    " + row + " · " + GameLocalization.Format("trade.unit_pair",
                            SettlementTrade.Quote(state, entry, controller.Inventory, 1, buy: true),
                            SettlementTrade.Quote(state, entry, controller.Inventory, 1, buy: false));
                    }
                }
                rowLabels[i].text = active ? "<b>" + row + "</b>" : row;
                rows[i].GetComponent<Image>().color = active ? new Color(0.3f, 0.44f, 0.35f) : SettlementBottomPanelLayout.Surface;
            }
            // Detail, quantity, reserve and button texts use the selected good; with a header
            // selected, detail is overwritten below with the family summary.
            var item = goods[selected];
            detail.text = "<b>" + item.item.DisplayName + "</b>\n" + GameLocalization.Format("trade.prices",
                Quote(1, true), Quote(1, false));
            quantityLabel.text = GameLocalization.Format("trade.quantity", quantity);
            reserveLabel.text = GameLocalization.Format("trade.reserve", SettlementTrade.Reserve(state, item));
            SetButton(buy, GameLocalization.Format("trade.buy", Quote(quantity, true)));
            SetButton(sell, GameLocalization.Format("trade.sell", Quote(quantity, false)));
            buy.interactable = controller.CanTrade && SettlementTrade.CanExchange(state, item, controller.Inventory, quantity, true);
            sell.interactable = controller.CanTrade && SettlementTrade.CanExchange(state, item, controller.Inventory, quantity, false);
            if (selectedFamily != null)
            {
                var summary = FamilySummary(selectedFamily, out var averages);
                detail.text = "<b>" + GameLocalization.Get("weapon.family." + selectedFamily) + "</b> · " + summary + "\n" + averages;
            }
            previousPage.interactable = page > 0;
            nextPage.interactable = page + 1 < pages.Count;
            pageLabel.text = $"{page + 1} / {pages.Count}";
            // An active order takes precedence over an offered one.
            var order = state.activeOrder ?? state.offeredOrder;
            // An order whose item is missing from the catalog is shown as no order.
            var product = order == null ? null : controller.Catalog.Find(order.itemId);
            orderLabel.text = "<b>" + GameLocalization.Get(state.activeOrder != null ? "trade.active_order" : "trade.optional_order") + "</b>\n"
                + (product == null ? GameLocalization.Get("trade.no_order")
                    : GameLocalization.Format("trade.order", order.quantity, product.item.DisplayName, order.coins, order.rewardQuantity,
                        controller.Catalog.Find(order.rewardItemId)?.item.DisplayName ?? order.rewardItemId, order.deadlineDay));
            if (order != null && FactionRelations.IsNeighbor(order.factionId))
            {
                orderLabel.text += "\n" + GameLocalization.Format("events.source", FactionRelations.Name(order.factionId));
            }
            // Accept or deliver needs any order and an open trade; abandon needs only an active
            // order.
            acceptDeliver.interactable = controller.CanTrade && order != null;
            abandon.interactable = state.activeOrder != null;
            SetButton(acceptDeliver, GameLocalization.Get(state.activeOrder != null ? "trade.deliver" : "trade.accept"));
            SetButton(abandon, GameLocalization.Get("trade.abandon"));
            SetButton(close, GameLocalization.Get("research.close"));
        }

        /// <summary>
        /// Quotes the selected good for count units, buying or selling.
        /// </summary>
        private long Quote(int count, bool purchasing) => SettlementTrade.Quote(SettlementTrade.State,
            controller.Catalog.Goods[selected], controller.Inventory, count, purchasing);
        /// <summary>
        /// Writes the label of the first text child of the button.
        /// </summary>
        private static void SetButton(Button button, string text) => button.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }
}
