/*
 * Builds and runs a runtime overlay for browsing and acting on world events, which are trade
 * orders and diplomatic requests kept in the campaign state. Configure makes one instance the
 * static active inbox, and the static members open it or report on it. The panel is built lazily
 * on first use and works in three modes: a paged list, a local card centred over a bottom drawer
 * when the world map is closed, and a compact card docked right while the map focuses on the
 * event's faction. Every open pauses game time with this as owner, and Close releases it. Act and
 * Decline synchronise the trade controller, change the inbox or trade state, request an autosave
 * on success and redraw through Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Localization;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.UI;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.WorldEvents
{
    public sealed class WorldEventInbox2D : MonoBehaviour
    {
        /// <summary>
        /// Set by Configure and cleared by OnDestroy only when it still points at this instance.
        /// With no configured instance, OpenInbox does nothing and IsOpen is false.
        /// </summary>
        private static WorldEventInbox2D active;
        private CommanderController2D commander;
        private SettlementTradeController2D trade;
        private WorldMapController2D map;
        private RectTransform panel;
        private GameObject canvasRoot;
        private TextMeshProUGUI title, pageText;
        private Button[] rows;
        private Button previous, next, lordship;
        private TMP_FontAsset font;
        /// <summary>
        /// card is true while one event is shown instead of the list. localCard is also true when
        /// that card was opened without the world map, and Update uses it to keep such cards open.
        /// </summary>
        private bool card, localCard;
        /// <summary>
        /// Unscaled time of the next periodic Refresh, because game time is paused while the panel
        /// is shown.
        /// </summary>
        private float nextRefresh;
        private int page;
        /// <summary>
        /// Localized result of the last Act, appended to the card body. Close clears it, and so
        /// does ShowEvent.
        /// </summary>
        private string feedback;
        /// <summary>
        /// Starts at -10 so the first Act is never caught by the 0.2 second debounce.
        /// </summary>
        private float lastActionTime = -10f;

        public static bool IsOpen => active != null && active.panel != null && active.panel.gameObject.activeSelf;
        public static int LastClosedFrame { get; private set; } = -1;
        public static bool IsCardOpen => IsOpen && active.card;
        public static WorldEventInbox2D Active => active;

        public string SelectedId { get; private set; }
        public Button Primary { get; private set; }
        public Button Locate { get; private set; }
        public Button Secondary { get; private set; }
        public Button CloseButton { get; private set; }
        public TextMeshProUGUI Body { get; private set; }
        /// <summary>
        /// Null until the campaign session is initialized. Ordered treats that as an empty list.
        /// </summary>
        public static WorldEventInboxState State =>
            TopDownActionRPG.Campaign.CampaignSession.IsInitialized
                ? TopDownActionRPG.Campaign.CampaignSession.State.worldEvents
                : null;

        /// <summary>
        /// Must run before any open. OpenList and ShowLocalEvent return early while commander is
        /// null, and ShowEvent calls map.FocusFaction.
        /// </summary>
        public void Configure(CommanderController2D owner, WorldMapController2D worldMap)
        {
            active = this;
            commander = owner;
            map = worldMap;
        }

        private void Build()
        {
            // Building is done once per instance. Later opens only re-lay out and re-show the
            // existing objects.
            if (canvasRoot != null) return;
            font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            canvasRoot = new GameObject("World Event UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasRoot.transform.SetParent(transform, false);
            Canvas c = canvasRoot.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order makes this overlay draw above overlay canvases with a lower
            // order.
            c.sortingOrder = 32510;
            var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200, 720);
            // A match of 0.5 blends width and height scaling against the 1200x720 reference.
            scaler.matchWidthOrHeight = 0.5f;

            panel = Rect(canvasRoot.transform, "World Event Panel", new Vector2(540, 480), Vector2.zero);
            panel.gameObject.AddComponent<Image>().color = new Color(0.075f, 0.13f, 0.15f, .98f);
            title = Label(panel, "World Event Title", new Vector2(492, 42), new Vector2(0, 205), 21);
            lordship = MakeButton(panel, "Open lordship", new Vector2(128, 30), new Vector2(185, 205),
                () => { Close(); LordshipPanel2D.OpenCases(); });
            Body = Label(panel, "World Event Body", new Vector2(492, 300), new Vector2(0, 25), 16);
            Body.alignment = TextAlignmentOptions.TopLeft;
            Body.enableAutoSizing = true;
            Body.fontSizeMin = 12; Body.fontSizeMax = 16;

            // Five rows per page, so a row shows entry page * 5 + row. For example, page 2, row 3
            // shows entry 13.
            rows = new Button[5];
            for (int i = 0; i < rows.Length; i++)
            {
                // Copies the loop variable so each click handler keeps its own row index.
                int row = i;
                rows[i] = MakeButton(panel, "World Event Row " + i, new Vector2(492, 56), new Vector2(0, 139 - i * 62),
                    () =>
                    {
                        // Sorts again at click time with the same ordering Refresh used, so the
                        // clicked row maps to the entry it displayed.
                        var ordered = Ordered(); int index = page * rows.Length + row;
                        if (index < ordered.Length)
                        {
                            // While the world map is open the row opens a map card. Otherwise it
                            // opens a local card.
                            if (WorldMapController2D.IsOpen) ShowEvent(ordered[index].id);
                            else ShowLocalEvent(ordered[index].id);
                        }
                    });
            }
            // Locate is visible only on local cards. It reopens the selection as a map card
            // focused on the event's faction.
            Locate = MakeButton(panel, "Locate Diplomatic Source", new Vector2(200, 26), new Vector2(0, 169), () => ShowEvent(SelectedId));
            Primary = MakeButton(panel, "World Event Primary", new Vector2(236, 34), new Vector2(-128, -156), Act);
            Secondary = MakeButton(panel, "World Event Secondary", new Vector2(236, 34), new Vector2(128, -156), Decline);
            // Paging may step out of range. Refresh clamps page back into 0 .. pages - 1.
            previous = MakeButton(panel, "World Event Previous", new Vector2(80, 30), new Vector2(-206, -156), () => { page--; Refresh(); });
            next = MakeButton(panel, "World Event Next", new Vector2(80, 30), new Vector2(206, -156), () => { page++; Refresh(); });
            pageText = Label(panel, "World Event Page", new Vector2(220, 30), new Vector2(0, -156), 14);
            CloseButton = MakeButton(panel, "Close World Events", new Vector2(492, 34), new Vector2(0, -204), Close);
            panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// IsPending entries come first, then those with the later issuedDay, then the higher id as
        /// a tie-break. For example, two pending events from days 7 and 5 list day 7 first.
        /// </summary>
        private WorldEventState[] Ordered() => (State?.events ?? new List<WorldEventState>())
            .OrderByDescending(WorldEventInbox.IsPending).ThenByDescending(x => x.issuedDay).ThenByDescending(x => x.id).ToArray();

        public static void OpenInbox() => active?.OpenList();

        public void OpenList()
        {
            // Refuses when the commander is missing, not ready or tactical, when the inbox is
            // already open, or when another modal is open while the world map is closed.
            if (commander == null || !commander.Ready || commander.IsTactical || IsOpen ||
                (commander.IsModalOpen && !WorldMapController2D.IsOpen)) return;
            // The trade controller is found once and cached. It is synchronised before its catalog
            // is read, and without a catalog nothing opens.
            if (trade is null) trade = FindAnyObjectByType<SettlementTradeController2D>();
            trade?.Synchronize();
            if (trade?.Catalog == null) return;
            Build(); card = false; page = 0; SelectedId = null;
            GameTime.Pause(this);
            // SetCardLayout(false) resets the wide centred layout. LayoutLocalDrawer then turns it
            // into a bottom drawer when the world map is closed.
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.anchoredPosition = Vector2.zero;
            SetCardLayout(false); LayoutLocalDrawer();
            // The panel is activated before Refresh because Refresh returns early while the panel
            // is inactive.
            panel.gameObject.SetActive(true); Refresh();
        }

        public bool ShowLocalEvent(string id)
        {
            // When the map is open, the event is shown as a map card instead.
            if (WorldMapController2D.IsOpen) return ShowEvent(id);
            // A modal only blocks this when the inbox itself is not the open panel, so a list row
            // can switch to a card.
            if (commander == null || !commander.Ready || commander.IsTactical ||
                (commander.IsModalOpen && !IsOpen)) return false;
            if (trade is null) trade = FindAnyObjectByType<SettlementTradeController2D>();
            trade?.Synchronize();
            var entry = WorldEventInbox.Find(State, id);
            if (entry == null || trade?.Catalog == null) return false;
            // Close releases the pause and resets the mode flags. The card then sets them again
            // and re-pauses.
            Close();
            Build(); card = localCard = true; SelectedId = id;
            GameTime.Pause(this);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.anchoredPosition = Vector2.zero;
            SetCardLayout(false);
            // The body is shrunk and lowered below the header before the drawer layout is applied.
            Body.rectTransform.sizeDelta = new Vector2(492, 270);
            Body.rectTransform.anchoredPosition = new Vector2(0, 10);
            if (localCard) LayoutLocalDrawer();
            panel.gameObject.SetActive(true);
            // Opening an event marks it read and announced, and an autosave is requested so this
            // persists.
            entry.read = true; entry.announced = true;
            CampaignSaveController.RequestAutosave();
            Refresh(); return true;
        }

        public bool ShowEvent(string id)
        {
            if (trade is null) trade = FindAnyObjectByType<SettlementTradeController2D>();
            trade?.Synchronize();
            var entry = WorldEventInbox.Find(State, id);
            if (entry == null || trade?.Catalog == null) return false;
            Close();
            // If focusing the faction fails, the method returns false with the panel already
            // closed by the call above.
            if (!map.FocusFaction(entry.factionId)) return false;
            Build(); card = true; SelectedId = id;
            feedback = null;
            GameTime.Pause(this);
            // The card is anchored to the middle of the right edge, 220 units left of it, and uses
            // the 400-wide compact layout.
            panel.anchorMin = panel.anchorMax = new Vector2(1, .5f); panel.anchoredPosition = new Vector2(-220, 0);
            panel.localScale = Vector3.one; SetCardLayout(true);
            panel.gameObject.SetActive(true);
            entry.read = true; entry.announced = true;
            CampaignSaveController.RequestAutosave();
            Refresh(); return true;
        }

        public void Close()
        {
            if (panel != null && panel.gameObject.activeSelf)
            {
                // The close frame is recorded only when a visible panel is actually hidden.
                LastClosedFrame = Time.frameCount;
                panel.gameObject.SetActive(false);
            }
            // The pause release and the flag reset run even when nothing was visible.
            GameTime.Release(this); card = localCard = false; feedback = null;
        }

        /// <summary>
        /// Tests a screen point against the panel's rectangle. It is false whenever the inbox is
        /// closed.
        /// </summary>
        public static bool PointerOverPanel(Vector2 point) => IsOpen && RectTransformUtility.RectangleContainsScreenPoint(active.panel, point);

        /// <summary>
        /// Puts every element back at its fixed card position, undoing any drawer layout. Compact
        /// uses a 400-wide panel and 352-wide text, otherwise 540 and 492. Primary and Secondary
        /// are always 168 wide at ±92.
        /// </summary>
        private void SetCardLayout(bool compact)
        {
            panel.pivot = new Vector2(.5f, .5f); panel.localScale = Vector3.one; panel.sizeDelta = new Vector2(compact ? 400 : 540, 480);
            title.rectTransform.anchoredPosition = new Vector2(0, 205);
            CloseButton.transform.AsRect().anchoredPosition = new Vector2(0, -204);
            Locate.transform.AsRect().anchoredPosition = new Vector2(0, 169);
            previous.transform.AsRect().anchoredPosition = new Vector2(-206, -156);
            next.transform.AsRect().anchoredPosition = new Vector2(206, -156);
            pageText.rectTransform.anchoredPosition = new Vector2(0, -156);
            for (int i = 0; i < rows.Length; i++) SettlementBottomPanelLayout.Position(rows[i].transform, 0, 139 - i * 62, 492, 56);
            Body.rectTransform.anchoredPosition = new Vector2(0, 25);
            title.rectTransform.sizeDelta = new Vector2(compact ? 352 : 492, 42);
            Body.rectTransform.sizeDelta = new Vector2(compact ? 352 : 492, 300);
            Body.fontSize = Body.fontSizeMax = compact ? 14 : 16;
            CloseButton.transform.AsRect().sizeDelta = new Vector2(compact ? 352 : 492, 34);
            CloseButton.GetComponentInChildren<TextMeshProUGUI>().rectTransform.sizeDelta = new Vector2(compact ? 340 : 480, 30);
            foreach (var button in new[] { Primary, Secondary })
            {
                var rect = button.transform.AsRect(); rect.sizeDelta = new Vector2(168, 34);
                var text = button.GetComponentInChildren<TextMeshProUGUI>(); text.rectTransform.sizeDelta = new Vector2(156, 30);
            }
            Primary.transform.AsRect().anchoredPosition = new Vector2(-92, -156);
            Secondary.transform.AsRect().anchoredPosition = new Vector2(92, -156);
        }

        private void LayoutLocalDrawer()
        {
            // Only applies without the world map. Map cards keep the card layout.
            if (WorldMapController2D.IsOpen) return;
            SettlementBottomPanelLayout.Position(title.transform, -385f, 143f, 350f, 30f);
            SettlementBottomPanelLayout.Position(Body.transform, 0f, 5f, 1108f, 222f);
            for (int i = 0; i < rows.Length; i++)
                SettlementBottomPanelLayout.Position(rows[i].transform, -285 + i % 2 * 570, 83 - i / 2 * 66, 554f, 58f);
            SettlementBottomPanelLayout.Position(Locate.transform, 409f, 143f, 286f, 28f);
            SettlementBottomPanelLayout.Position(Primary.transform, -355f, -135f, 400f, 30f);
            SettlementBottomPanelLayout.Position(Secondary.transform, 55f, -135f, 400f, 30f);
            SettlementBottomPanelLayout.Position(previous.transform, -270f, -135f, 80f, 30f);
            SettlementBottomPanelLayout.Position(next.transform, 40f, -135f, 80f, 30f);
            SettlementBottomPanelLayout.Position(pageText.transform, -115f, -135f, 210f, 30f);
            SettlementBottomPanelLayout.Position(CloseButton.transform, 449f, -135f, 206f, 30f);
            SettlementBottomPanelLayout.Drawer(panel, 340f);
        }

        private void Update()
        {
            // Only the active instance with a visible panel does anything.
            if (!IsOpen || active != this) return;
            // Map cards close as soon as the world map closes. Local cards stay open.
            if (card && !localCard && !WorldMapController2D.IsOpen) { Close(); return; }
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Close(); return; }
            if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .2f; Refresh(); }
        }

        private void Act()
        {
            // Clicks within 0.2 seconds of the previous accepted click are ignored.
            if (Time.unscaledTime - lastActionTime < .2f) return;
            lastActionTime = Time.unscaledTime;
            trade.Synchronize(); var entry = WorldEventInbox.Find(State, SelectedId); if (entry == null) return;
            // Offered events are accepted through the inbox. Accepted plain orders are delivered
            // only if the caravan's active order carries this receipt and trading is possible.
            // Accepted diplomatic requests deliver through DiplomaticRequests. Any other status
            // gives false.
            bool done = entry.diplomacy == null || entry.status != WorldEventStatus.Accepted
                ? entry.status == WorldEventStatus.Offered
                    ? WorldEventInbox.Accept(State, SettlementTrade.State, entry.id, trade.Day)
                    : entry.status == WorldEventStatus.Accepted && SettlementTrade.State.activeOrder?.receiptId == entry.id
                      && trade.CanTrade && SettlementTrade.DeliverOrder(SettlementTrade.State, trade.Catalog, trade.Inventory, trade.Day)
                : trade.CanTrade && DiplomaticRequests.Deliver(entry, SettlementTrade.State, trade.Catalog, trade.Inventory, trade.Day);
            // Synchronises again so StatusText reflects the change, and keeps an ok or failed
            // message for the body.
            trade.Synchronize(); feedback = GameLocalization.Get(done ? "trade.order_ok" : "trade.failed");
            if (done) CampaignSaveController.RequestAutosave();
            Refresh();
        }

        private void Decline()
        {
            trade.Synchronize();
            // On accepted diplomatic requests the same call backs the button labelled abandon. An
            // autosave follows only when it reports success.
            if (WorldEventInbox.Decline(State, SettlementTrade.State, SelectedId, trade.Day))
                CampaignSaveController.RequestAutosave();
            Refresh();
        }

        public void Refresh()
        {
            // Does nothing while the panel is hidden, so the timer and button handlers can call it
            // freely.
            if (panel == null || !panel.gameObject.activeSelf) return;
            lordship.gameObject.SetActive(!card); SetText(lordship, GameLocalization.Get("lordship.title") +
                (LordshipService.State.Pending != null ? " (1)" : ""));
            // In list mode the title is shifted left and narrowed to make room for the lordship
            // button.
            if (!card) { title.rectTransform.anchoredPosition = new Vector2(-70, 205); title.rectTransform.sizeDelta = new Vector2(330, 42); }
            title.text = GameLocalization.Get(card ? "events.request" : "events.title");
            SetText(CloseButton, GameLocalization.Get(card && !localCard ? "events.close_card" : "research.close"));
            Locate.gameObject.SetActive(card && localCard); SetText(Locate, GameLocalization.Get("events.locate"));
            Body.gameObject.SetActive(card); Primary.gameObject.SetActive(card); Secondary.gameObject.SetActive(card);
            previous.gameObject.SetActive(!card); next.gameObject.SetActive(!card); pageText.gameObject.SetActive(!card);
            // Page count is the ceiling of items / 5, at least 1. For example, 11 events give (11
            // + 4) / 5 = 3 pages, and 0 events give 1.
            var items = Ordered(); int pages = Mathf.Max(1, (items.Length + rows.Length - 1) / rows.Length);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < rows.Length; i++)
            {
                int index = page * rows.Length + i; rows[i].gameObject.SetActive(!card && index < items.Length);
                // Unread entries get a leading bullet. Each row shows the source above the status.
                if (index < items.Length) SetText(rows[i], (items[index].read ? "" : "• ") + Source(items[index]) + "\n" + Status(items[index]));
            }
            if (!card)
            {
                pageText.text = items.Length == 0 ? GameLocalization.Get("events.empty") : $"{page + 1} / {pages}";
                SetText(previous, "<"); SetText(next, ">"); previous.interactable = page > 0; next.interactable = page + 1 < pages; return;
            }
            var entry = WorldEventInbox.Find(State, SelectedId);
            // If the selected event is no longer in the inbox, the card closes.
            if (entry == null) { Close(); return; }
            // Diplomatic entries use their own body and button rules.
            if (entry.diplomacy != null) { RefreshDiplomacy(entry); return; }
            var order = entry.order;
            // Item names fall back to raw item ids when the catalog has no match.
            string terms = GameLocalization.Format("trade.order", order.quantity, trade.Catalog.Find(order.itemId)?.item.DisplayName ?? order.itemId,
                order.coins, order.rewardQuantity, trade.Catalog.Find(order.rewardItemId)?.item.DisplayName ?? order.rewardItemId, order.deadlineDay);
            Body.text = "<b>" + Source(entry) + "</b>\n" + Status(entry) + "\n\n" + terms + "\n\n"
                + GameLocalization.Format("events.rules", FactionRelations.Name(entry.factionId)) + "\n\n" + (entry.status == WorldEventStatus.Accepted ? trade.StatusText : "") + (string.IsNullOrEmpty(feedback) ? "" : "\n" + feedback);
            // An offer can be accepted only when no order is active, the caravan's offered order
            // carries this receipt, faction trade is allowed and the caravan is Arriving or
            // Trading. Delivery needs CanTrade and a matching active order.
            Primary.interactable = entry.status == WorldEventStatus.Offered
                ? SettlementTrade.State.activeOrder == null && SettlementTrade.State.offeredOrder?.receiptId == entry.id && FactionRelations.CanTrade(SettlementTrade.State) && (SettlementTrade.State.phase == CaravanPhase.Arriving || SettlementTrade.State.phase == CaravanPhase.Trading)
                : entry.status == WorldEventStatus.Accepted && trade.CanTrade && SettlementTrade.State.activeOrder?.receiptId == entry.id;
            SetText(Primary, GameLocalization.Get(entry.status == WorldEventStatus.Offered ? "trade.accept" : "trade.deliver"));
            Secondary.interactable = entry.status == WorldEventStatus.Offered; SetText(Secondary, GameLocalization.Get("events.decline"));
        }
        /// <summary>
        /// Aid requests are credited to the faction's council. Other events use the plain source
        /// wording.
        /// </summary>
        public static string Source(WorldEventState entry) => GameLocalization.Format(entry.kind == WorldEventKind.AidRequest ? "diplomacy.council" : "events.source", FactionRelations.Name(entry.factionId));
        /// <summary>
        /// Settled diplomacy (settledDay &gt; 0) adds the outcome. The relation is signed, so 3
        /// becomes "+3" and -2 stays "-2", and the deposit shows only if it was lost, otherwise 0.
        /// The key comes from the status name, so Accepted reads "events.status.accepted".
        /// </summary>
        public static string Status(WorldEventState entry) => entry.diplomacy?.settledDay > 0
            ? GameLocalization.Format("diplomacy.outcome", GameLocalization.Get("events.status." + entry.status.ToString().ToLowerInvariant()),
                entry.diplomacy.relationOutcome.ToString("+0;-0;0"), entry.diplomacy.depositLost ? entry.diplomacy.deposit : 0)
            : GameLocalization.Get("events.status." + entry.status.ToString().ToLowerInvariant());

        /// <summary>
        /// Shows diplomatic terms, coins and the deliverable stock. The Secondary button declines
        /// an offer, or abandons a request once accepted.
        /// </summary>
        private void RefreshDiplomacy(WorldEventState entry)
        {
            var terms = entry.diplomacy; var order = entry.order; bool offered = entry.status == WorldEventStatus.Offered;
            title.text = GameLocalization.Get(entry.kind == WorldEventKind.AidRequest ? "diplomacy.aid" : "diplomacy.contract");
            var good = trade.Catalog.Find(order.itemId);
            string item = good?.item.DisplayName ?? order.itemId;
            // Available stock is the inventory count minus the trade reserve, never below 0, and 0
            // when the item is not in the catalog. For example, 12 held with 5 reserved gives 7.
            int available = good == null ? 0 : Mathf.Max(0, trade.Inventory.GetCount(good.item) - SettlementTrade.Reserve(SettlementTrade.State, good));
            Body.text = "<b>" + Source(entry) + "</b>\n" + Status(entry) + "\n\n" +
                GameLocalization.Format("diplomacy.terms", order.quantity, item, terms.responseDeadline, order.deadlineDay,
                    terms.deposit, order.coins, terms.successRelation, terms.failureRelation) +
                "\n\n" + GameLocalization.Get("diplomacy.delivery") + "\n" +
                GameLocalization.Format("diplomacy.available", SettlementTrade.State.coins, available, order.quantity) +
                "\n" + trade.StatusText + (string.IsNullOrEmpty(feedback) ? "" : "\n" + feedback);
            Primary.interactable = offered ? DiplomaticRequests.CanAccept(entry, SettlementTrade.State, trade.Day)
                : trade.CanTrade && DiplomaticRequests.CanDeliver(entry, SettlementTrade.State, trade.Catalog, trade.Inventory, trade.Day);
            SetText(Primary, offered ? GameLocalization.Format("diplomacy.sign", terms.deposit) : GameLocalization.Get("trade.deliver"));
            Secondary.interactable = offered || entry.status == WorldEventStatus.Accepted;
            SetText(Secondary, GameLocalization.Get(offered ? "events.decline" : "diplomacy.abandon"));
        }

        /// <summary>
        /// Disabling the component closes the panel, so the game-time pause is released.
        /// </summary>
        private void OnDisable() => Close();
        /// <summary>
        /// Clears the static reference only when it still points here, so a newer instance stays
        /// active.
        /// </summary>
        private void OnDestroy() { Close(); if (active == this) active = null; }
        private static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position) { var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); rect.sizeDelta = size; rect.anchoredPosition = position; return rect; }
        private TextMeshProUGUI Label(Transform parent, string name, Vector2 size, Vector2 position, int points) { var text = Rect(parent, name, size, position).gameObject.AddComponent<TextMeshProUGUI>(); text.font = font; text.fontSize = points; text.color = new Color(.94f, .92f, .8f); text.raycastTarget = false; text.alignment = TextAlignmentOptions.Center; return text; }
        private Button MakeButton(Transform parent, string name, Vector2 size, Vector2 position, Action action)
        { var rect = Rect(parent, name, size, position); var image = rect.gameObject.AddComponent<Image>(); image.color = new Color(.22f, .33f, .33f); var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.navigation = new Navigation { mode = Navigation.Mode.None }; button.onClick.AddListener(() => action()); Label(rect, "Label", size - new Vector2(12, 4), Vector2.zero, 15); return button; }
        /// <summary>
        /// Writes to the first text component under the button, which is the label MakeButton
        /// creates.
        /// </summary>
        private static void SetText(Button button, string value) => button.GetComponentInChildren<TextMeshProUGUI>().text = value;
    }

    internal static class TransformRectExtensions
    {
        /// <summary>UI objects carry a RectTransform as their transform.</summary>
        public static RectTransform AsRect(this Transform transform) => (RectTransform)transform;
    }
}
