/*
 * Builds the village's trade and immigration panels and the caravan's walking member and stall as
 * prefab objects in code. Each panel comes from AddCanvas, which returns the Frame inside a new
 * overlay canvas. The panel component goes on the canvas root, and its widgets are created through
 * AddText and AddButton and assigned to its fields. Every widget is created at a zero offset with
 * a fixed size, so the frame's arrangement is decided later, not here.
 */
using TMPro;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The village's trade and immigration prefabs as they were authored: the trade and immigration panels
    /// (Resources Trade/TradePanel, Immigration/ImmigrationPanel), and the caravan's member and stall that the
    /// trade controller spawns (Trade/CaravanMember, Trade/CaravanStall). The panels are a canvas holding a
    /// Frame with the panel's labels and buttons; SettlementBottomPanelLayout lays them out and styles them
    /// when the panel opens. The art the repository does not hold is a blank sprite.
    /// </summary>
    public static class SettlementTradePrefabs
    {
        public static GameObject TradePanel()
        {
            RectTransform frame = AddCanvas("Trade Panel");
            // The component goes on the canvas root, the Frame's parent, so the returned
            // panel.gameObject is the whole canvas and not just the Frame.
            var panel = frame.parent.gameObject.AddComponent<TradePanel2D>();
            panel.title = AddText(frame, "Title");
            panel.wallet = AddText(frame, "Wallet");
            panel.livestock = AddButton(frame, "Livestock");
            panel.factions = AddButton(frame, "Factions");
            panel.status = AddText(frame, "Status");
            panel.rows = new Button[6];
            // The icon and label arrays are sized from rows.Length, so all three stay
            // index-aligned: row i uses rowIcons[i] and rowLabels[i].
            panel.rowIcons = new Image[panel.rows.Length];
            panel.rowLabels = new TextMeshProUGUI[panel.rows.Length];
            for (int i = 0; i < panel.rows.Length; i++)
            {
                // A null text makes AddButton skip its own label, so the Label added below is the
                // row's only text.
                panel.rows[i] = AddButton(frame, "Row " + (i + 1), null);
                panel.rowIcons[i] = SettlementPanelWidgets.Box(panel.rows[i].transform, Vector2.one * 24f, Vector2.zero, Color.white, "Icon").GetComponent<Image>();
                // With raycasts off, the icon does not catch pointer hits itself.
                panel.rowIcons[i].raycastTarget = false;
                panel.rowLabels[i] = AddText(panel.rows[i].transform, "Label");
                // Row labels are left-aligned, unlike the centred default from AddText.
                panel.rowLabels[i].alignment = TextAlignmentOptions.MidlineLeft;
            }
            // These buttons get fixed glyphs, while buttons called with the default empty text get
            // a label the panel writes at runtime.
            panel.previousPage = AddButton(frame, "Previous Page", "<");
            panel.pageLabel = AddText(frame, "Page");
            panel.nextPage = AddButton(frame, "Next Page", ">");
            panel.detail = AddText(frame, "Detail");
            panel.quantityLabel = AddText(frame, "Quantity");
            panel.quantityDown = AddButton(frame, "Quantity Down", "-");
            panel.quantityUp = AddButton(frame, "Quantity Up", "+");
            panel.reserveLabel = AddText(frame, "Reserve");
            panel.reserveDown = AddButton(frame, "Reserve Down", "-");
            panel.reserveUp = AddButton(frame, "Reserve Up", "+");
            panel.buy = AddButton(frame, "Buy");
            panel.sell = AddButton(frame, "Sell");
            panel.feedback = AddText(frame, "Feedback");
            panel.orderLabel = AddText(frame, "Order");
            panel.acceptDeliver = AddButton(frame, "Accept Or Deliver");
            panel.abandon = AddButton(frame, "Abandon");
            panel.hint = AddText(frame, "Hint");
            panel.close = AddButton(frame, "Close");
            panel.factionOverview = AddText(frame, "Faction Overview");
            return panel.gameObject;
        }

        public static GameObject ImmigrationPanel()
        {
            RectTransform frame = AddCanvas("Immigration Panel");
            var panel = frame.parent.gameObject.AddComponent<ImmigrationPanel2D>();
            panel.title = AddText(frame, "Title");
            panel.status = AddText(frame, "Status");
            panel.offer = AddText(frame, "Offer");
            panel.forecast = AddText(frame, "Forecast");
            panel.accept = AddButton(frame, "Accept");
            panel.reject = AddButton(frame, "Reject");
            panel.focus = AddButton(frame, "Focus");
            panel.close = AddButton(frame, "Close");
            panel.feedback = AddText(frame, "Feedback");
            panel.rules = AddText(frame, "Rules");
            return panel.gameObject;
        }

        /// <summary>One of the caravan's three people: the body, motor, path agent and animator a visitor walks with.</summary>
        public static GameObject CaravanMember()
        {
            var root = new GameObject("Caravan Member");
            var body = root.AddComponent<Rigidbody2D>();
            // Zero gravity keeps the body from falling in the top-down plane, and frozen rotation
            // stops collisions from spinning it.
            body.gravityScale = 0f;
            body.freezeRotation = true;
            var renderer = root.AddComponent<SpriteRenderer>();
            root.AddComponent<UnitMotor2D>().Configure(body, 2.6f);
            root.AddComponent<VillagerNavigationAgent2D>();
            Sprite figure = SettlementSandboxPrefabs.Blank(0.8f, 1.2f, "Caravan member");
            // Four frames are cut from the one blank figure, and the same array fills all six
            // animation slots, with no work animations.
            Sprite[] frames = SettlementSandboxPrefabs.Frames(figure, 4);
            root.AddComponent<VillagerSpriteAnimator2D>().Configure(renderer, frames, frames, frames, frames, frames, frames, new VillagerWorkAnimation[0]);
            // The renderer starts on the whole figure rather than one of its frames.
            renderer.sprite = figure;
            return root;
        }

        /// <summary>The stall the caravan sets up at its site; the controller adds its reserved area.</summary>
        public static GameObject CaravanStall()
        {
            var root = new GameObject("Caravan Stall");
            // The stall gets only a 4 by 2.5 blank sprite.
            root.AddComponent<SpriteRenderer>().sprite = SettlementSandboxPrefabs.Blank(4f, 2.5f, "Caravan stall");
            return root;
        }

        /// <summary>A screen-space canvas with an empty Frame, the panel's root.</summary>
        private static RectTransform AddCanvas(string name)
        {
            // The Canvas, CanvasScaler and GraphicRaycaster come in one constructor call. The
            // raycaster lets the panels' buttons receive clicks.
            var root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.GetComponent<CanvasScaler>();
            // With a 1200 by 675 reference and a 0.5 match, the scale is blended evenly from width
            // and height. For example, a 2400 by 1350 screen scales everything by 2.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200f, 675f);
            scaler.matchWidthOrHeight = 0.5f;
            // The Frame is 1176 wide, 24 units narrower than the reference width, and 380 tall.
            return SettlementPanelWidgets.Box(root.transform, new Vector2(1176f, 380f), Vector2.zero, SettlementBottomPanelLayout.Background, "Frame");
        }

        /// <summary>
        /// Text starts empty at size 14 in a 200 by 28 box. The panel writes its content.
        /// </summary>
        private static TextMeshProUGUI AddText(Transform parent, string name)
            => SettlementPanelWidgets.Label(parent, null, new Vector2(200f, 28f), Vector2.zero, string.Empty, 14, TextAlignmentOptions.Center, name);

        /// <summary>A button whose child label the panel writes, or that holds the given fixed text.</summary>
        private static Button AddButton(Transform parent, string name, string text = "")
        {
            RectTransform box = SettlementPanelWidgets.Box(parent, new Vector2(160f, 30f), Vector2.zero, SettlementBottomPanelLayout.Surface, name);
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box.GetComponent<Image>();
            // The 148 by 26 label sits inside the 160 by 30 button box. A null text leaves the
            // button without a label.
            if (text != null) SettlementPanelWidgets.Label(box, null, new Vector2(148f, 26f), Vector2.zero, text, 14, TextAlignmentOptions.Center, "Label");
            return button;
        }
    }
}
