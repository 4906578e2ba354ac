/*
 * Builds a runtime overlay that pauses game time while the player buys livestock of one chosen
 * species into a ready pen of that species. Open creates the single instance, Build lays out the
 * widgets once, and Refresh rewrites all text and button states from the shared trade state.
 * Refresh runs every quarter second of unscaled time and after each action. Purchase and the
 * button states both go through Block, so a buy button is enabled only when the check that guards
 * the purchase passes. Closing disables and then destroys the object, and OnDisable releases the
 * pause and clears the static instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Pauses the game while livestock is bought from a trader into a ready pen.</summary>
    public sealed class LivestockMarketPanel2D : MonoBehaviour
    {
        /// <summary>
        /// The one open panel; Open refuses while this is set, and OnDisable clears it.
        /// </summary>
        static LivestockMarketPanel2D active;
        public static bool IsOpen => active != null;
        public LivestockPen2D Target => target;

        SettlementTradeController2D controller;
        LivestockPen2D target;
        LivestockSpecies species = LivestockSpecies.Sheep;
        TMP_FontAsset font;
        TextMeshProUGUI heading, arrival, penLabel, stockLabel, reasons, feedback, help;
        readonly List<Button> speciesButtons = new List<Button>();
        Button female, male, pair, close;
        /// <summary>
        /// Measured in unscaled time because game time is paused while the panel is open, so scaled
        /// time would not advance the throttle.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Localization key of the last purchase result or block reason; it is cleared on species
        /// or pen changes so an old message does not stay on screen.
        /// </summary>
        string feedbackKey;

        public static void Open(LivestockPen2D preferred = null)
        {
            Commander.CommanderController2D commander = FindAnyObjectByType<Commander.CommanderController2D>();
            SettlementTradeController2D trading = FindAnyObjectByType<SettlementTradeController2D>();
            // Nothing opens if a panel already exists, there is no commander or trade controller,
            // another modal is open, or tactical mode is on.
            if (IsOpen || commander == null || commander.IsModalOpen || commander.IsTactical || trading == null) return;
            FindAnyObjectByType<BuildingPlacementController2D>()?.ExitBuildMode();
            GameObject panelObject = new GameObject("Livestock Market", typeof(RectTransform));
            active = panelObject.AddComponent<LivestockMarketPanel2D>();
            active.controller = trading;
            active.target = preferred;
            // The species is taken from the preferred pen so that the pen passes the species
            // filter in Pens; otherwise the first Refresh would replace it. With no preferred pen
            // the species stays Sheep.
            if (preferred != null) active.species = LivestockSpecies.For(preferred.State);
            // The pause is keyed to this panel instance and released in OnDisable.
            World.Simulation.GameTime.Pause(active);
            active.font = Presentation.RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            // Build must come before Refresh, because Refresh writes into the labels and buttons
            // that Build creates.
            active.Build();
            active.Refresh();
        }

        public void Close()
        {
            // Deactivating first runs OnDisable at once, releasing the pause and clearing active
            // in this frame, because Destroy only takes effect later.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        void OnDisable()
        {
            World.Simulation.GameTime.Release(this);
            if (active == this) active = null;
        }

        void Update()
        {
            if (UnityEngine.InputSystem.Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Close(); return; }
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .25f;
            Refresh();
        }

        /// <summary>
        /// Only ready pens of the current species are listed, sorted by building id, so the cycling
        /// order stays stable between calls.
        /// </summary>
        LivestockPen2D[] Pens() => FindObjectsByType<LivestockPen2D>().Where(p => p.Ready && LivestockSpecies.For(p.State) == species).OrderBy(p => p.State.buildingId).ToArray();
        void Cycle(int direction)
        {
            LivestockPen2D[] pens = Pens();
            if (pens.Length == 0) return;
            int index = Array.IndexOf(pens, target);
            // An unknown target (index -1) counts as index 0. With 3 pens and direction -1 this
            // gives (0 - 1 + 3) % 3 = 2, the last pen. From index 2 with direction +1 it gives (2
            // + 1 + 3) % 3 = 0, which wraps to the first pen.
            target = pens[(Math.Max(0, index) + direction + pens.Length) % pens.Length];
            feedbackKey = null;
            Refresh();
        }

        string Block(int females, int males)
        {
            // Checks run in a fixed order and return the first failing reason as a localization
            // key; null means the purchase is allowed. Trader presence is checked only after
            // LivestockTrade.BlockReason passes.
            if (!controller.HasWarehouse) return "trade.no_warehouse";
            if (!ResearchProgression.Unlocked("animal_husbandry")) return "progression.husbandry_locked";
            if (target == null || !target.Ready || LivestockSpecies.For(target.State) != species) return "livestock.market_pen";
            string block = LivestockTrade.BlockReason(SettlementTrade.State, target.State, females, males);
            if (block == null && !controller.CanTrade) block = "livestock.market_absent";
            return block;
        }

        void Purchase(int females, int males)
        {
            // Both sides are synchronized before the check so that it sees current state. A block
            // reason becomes the feedback message.
            controller.Synchronize(); target?.Synchronize(); feedbackKey = Block(females, males);
            if (feedbackKey == null)
            {
                bool success = LivestockTrade.Purchase(SettlementTrade.State, target.State, females, males);
                feedbackKey = success ? "livestock.market_delivered" : "trade.failed";
                // An autosave is requested only after a successful delivery.
                if (success) GameSave.CampaignSaveController.RequestAutosave(.75f);
            }
            Refresh();
        }

        void Refresh()
        {
            // The panel closes itself if the trade controller has been destroyed.
            if (controller == null) { Close(); return; }
            controller.Synchronize();
            SettlementTradeState trade = SettlementTrade.State;
            if (trade == null) return;
            LivestockPen2D[] pens = Pens();
            // A target that no longer qualifies falls back to the first listed pen, or to null if
            // there is none. This covers a species switch, which sets the target to null.
            if (!pens.Contains(target)) target = pens.FirstOrDefault();
            target?.Synchronize();
            heading.text = L("livestock.market_title");
            arrival.text = FactionRelations.Name(trade.factionId) + " · " + Localization.GameLocalization.Format("trade.wallet", trade.coins) + "\n" + controller.StatusText;
            // With no pen, the label reuses the same key that Block returns as the missing-pen
            // reason.
            penLabel.text = target == null ? L("livestock.market_pen") :
                Localization.GameLocalization.Format("livestock.market_target", target.GetComponent<PlacedBuilding2D>().Anchor.x,
                    target.GetComponent<PlacedBuilding2D>().Anchor.y, target.State.sheep.Count, target.State.pastureCapacity,
                    LivestockTransfers.Free(target.State));
            LivestockTradeStock stock = LivestockTrade.Stock(trade, species);
            stockLabel.text = Localization.GameLocalization.Format("livestock.market_stock", stock?.females ?? 0,
                stock?.males ?? 0);
            // Each button's enabled state uses the same female and male counts that its click
            // passes to Purchase.
            Set(female, Localization.GameLocalization.Format("livestock.market_female", LivestockTrade.Price(species, true)), Block(1, 0));
            Set(male, Localization.GameLocalization.Format("livestock.market_male", LivestockTrade.Price(species, false)), Block(0, 1));
            Set(pair, Localization.GameLocalization.Format("livestock.market_pair", LivestockTrade.Cost(species, 1, 1)), Block(1, 1));
            // Each of the three options shows its block reason, or the ready text when Block
            // returns null.
            reasons.text = Localization.GameLocalization.Format("livestock.market_availability", L(Block(1, 0) ?? "livestock.market_ready"),
                L(Block(0, 1) ?? "livestock.market_ready"), L(Block(1, 1) ?? "livestock.market_ready"));
            feedback.text = feedbackKey == null ? "" : L(feedbackKey);
            help.text = L("livestock.market_help");
            close.GetComponentInChildren<TextMeshProUGUI>().text = L("research.close");
            for (int index = 0; index < speciesButtons.Count; index++)
            {
                // The species buttons are in the same order as LivestockSpecies.All, because Build
                // adds them in that order. The button for the current species is disabled.
                speciesButtons[index].interactable = LivestockSpecies.All[index] != species;
                speciesButtons[index].GetComponentInChildren<TextMeshProUGUI>().text =
                    L(LivestockSpecies.All[index].SwitchKey);
            }
        }

        static void Set(Button button, string text, string blocked)
        {
            button.GetComponentInChildren<TextMeshProUGUI>().text = text;
            button.interactable = blocked == null;
        }

        void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1120, 630);
            scaler.matchWidthOrHeight = .5f;
            gameObject.AddComponent<GraphicRaycaster>();
            // A 3000 by 3000 half-transparent backdrop dims the game behind the panel.
            Box(transform, "Backdrop", new Vector2(3000, 3000), Vector2.zero, new Color(0, 0, 0, .5f));
            RectTransform panel = Box(transform, "Market", new Vector2(740, 550), Vector2.zero, new Color(.91f, .84f, .67f));
            // Forcing a canvas update gives the root rect its scaled size before it is read below.
            Canvas.ForceUpdateCanvases();
            RectTransform viewport = (RectTransform)transform;
            // The panel shrinks to fit with a 24-unit margin but never grows above 1. For example,
            // a viewport 500 high gives (500 - 24) / 550 ≈ 0.87.
            panel.localScale = Vector3.one * Mathf.Min(1, (viewport.rect.height - 24) / 550, (viewport.rect.width - 24) / 740);
            heading = Label(panel, "Title", 680, 32, 0, 244, 22); arrival = Label(panel, "Trader", 680, 58, 0, 191, 16);
            for (int index = 0; index < LivestockSpecies.All.Length; index++)
            {
                LivestockSpecies choice = LivestockSpecies.All[index];
                // Each lambda captures its own choice. Switching species clears the target and
                // feedback, so Refresh picks the first pen of the new species.
                speciesButtons.Add(Action(panel, "Choose " + choice.Id, 160, 32, -255 + index * 170, 133,
                    L(choice.SwitchKey), () => { species = choice; target = null; feedbackKey = null; Refresh(); }));
            }
            Action(panel, "Previous pen", 40, 32, -325, 86, "<", () => Cycle(-1));
            Action(panel, "Next pen", 40, 32, 325, 86, ">", () => Cycle(1));
            penLabel = Label(panel, "Destination", 590, 40, 0, 86, 15);
            stockLabel = Label(panel, "Merchant stock", 680, 28, 0, 45, 15);
            help = Label(panel, "Purchase help", 680, 48, 0, 1, 14);
            female = Action(panel, "Buy female", 215, 38, -230, -61, "", () => Purchase(1, 0));
            male = Action(panel, "Buy male", 215, 38, 0, -61, "", () => Purchase(0, 1));
            pair = Action(panel, "Buy pair", 215, 38, 230, -61, "", () => Purchase(1, 1));
            reasons = Label(panel, "Availability", 680, 80, 0, -127, 14); feedback = Label(panel, "Feedback", 680, 38, 0, -189, 15);
            close = Action(panel, "Close", 680, 32, 0, -240, L("research.close"), Close);
        }

        static RectTransform Box(Transform parent, string name, Vector2 size, Vector2 position, Color color) =>
            UI.SettlementPanelWidgets.Box(parent, size, position, color, name);
        TextMeshProUGUI Label(Transform parent, string name, float w, float h, float x, float y, int size) =>
            UI.SettlementPanelWidgets.Label(parent, font, new Vector2(w, h), new Vector2(x, y), "", size,
                TextAlignmentOptions.Center, name);
        Button Action(Transform parent, string name, float w, float h, float x, float y, string text, UnityAction action)
        {
            Button button = UI.SettlementPanelWidgets.Button(parent, font, new Vector2(w, h), new Vector2(x, y), text, action,
                new Vector2(10, 4), new Color(.7f, .56f, .33f), name, "Label");
            // Automatic navigation is turned off on every button, so keyboard or gamepad
            // navigation does not move between them.
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None }; return button;
        }
        static string L(string key) => Localization.GameLocalization.Get(key);
    }
}
