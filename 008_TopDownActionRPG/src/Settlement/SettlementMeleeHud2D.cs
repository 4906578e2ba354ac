/*
 * Runs the on-screen orders panel for one settlement battle, and only one copy exists at a time,
 * held in the static `active` field. `Open` either creates the panel and builds its widgets once,
 * or points an existing panel at a new controller. Every frame, `Update` reads the controller to
 * switch between the realtime and turn-based button sets, to show or hide the preparation controls
 * and to handle turn hotkeys. Captions and the summary line are rebuilt at most every 0.2 seconds
 * of unscaled time. Any `GameTime` pause the panel holds is released when pausing stops, when the
 * troops are disbanded, when turn mode starts, or when the panel is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using TopDownActionRPG.Combat.Turns;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.Settlement
{
    public sealed class SettlementMeleeHud2D : MonoBehaviour
    {
        /// <summary>
        /// The single open panel: `Open` reuses it, `CloseResolved` destroys it and `OnDestroy`
        /// clears it.
        /// </summary>
        static SettlementMeleeHud2D active;
        SettlementMeleeController2D controller;
        TextMeshProUGUI summary;
        TroopCommandInput2D input;
        /// <summary>
        /// Maps labels to localization keys so the refresh in `Update` can re-read every caption,
        /// which lets a language change show up without rebuilding the panel.
        /// </summary>
        readonly Dictionary<TextMeshProUGUI, string> captions = new Dictionary<TextMeshProUGUI, string>();
        /// <summary>
        /// Extra text appended to the summary; it holds a muster failure reason or a save result
        /// until a later muster succeeds or another save replaces it.
        /// </summary>
        string message = "";
        /// <summary>
        /// Whether this panel currently holds a `GameTime` pause keyed by itself.
        /// </summary>
        bool paused;
        /// <summary>
        /// Next unscaled time at which text is refreshed; unscaled time keeps the refresh running
        /// while game time is paused.
        /// </summary>
        float refreshAt;
        readonly List<GameObject> realtimeControls = new List<GameObject>();
        readonly List<GameObject> turnControls = new List<GameObject>();
        Button nextRound, musterButton;
        TextMeshProUGUI alertLabel;
        Button alertButton, holdButton, engageButton, beginPrepared;
        TextMeshProUGUI autoTurnLabel, pauseTurnLabel, nextTurnLabel;

        public static bool IsOpen => active != null;
        /// <summary>
        /// True only while the bound controller reports a running battle.
        /// </summary>
        public static bool CapturesWorld => active != null && active.controller.IsRunning;

        public static void CloseResolved()
        {
            // Leaves a panel in place while its battle is still running.
            if (active != null && !active.controller.IsRunning) Destroy(active.gameObject);
        }

        public static void Open(SettlementMeleeController2D owner)
        {
            if (owner == null) return;
            // A second `Open` only rebinds the controller and input; `Build` is not run again, so
            // the muster, alert and locate visibility set from `awayBattle` for the first
            // controller stays.
            if (active != null) { active.controller = owner; active.input.Bind(owner); return; }
            var c = new GameObject("Settlement combat orders", typeof(RectTransform)).AddComponent<SettlementMeleeHud2D>();
            active = c;
            c.controller = owner;
            c.input = c.gameObject.AddComponent<TroopCommandInput2D>();
            c.input.Bind(owner);
            c.Build();
        }

        void Build()
        {
            // A sorting order of 32001 draws this canvas above any overlay canvas with a lower
            // order.
            var canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32001;
            var scaler = gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1120, 630);
            gameObject.AddComponent<GraphicRaycaster>();
            var font = Presentation.RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            var panel = SettlementPanelWidgets.Box(transform, new Vector2(1096, 132), new Vector2(0, -201), new Color(.10f, .14f, .12f, .97f));
            summary = SettlementPanelWidgets.Label(panel, font, new Vector2(720, 58), new Vector2(0, 28), "", 15, TextAlignmentOptions.Center); summary.enableAutoSizing = true; summary.fontSizeMin = 11; summary.fontSizeMax = 15;
            // On success the message is cleared; on failure the controller's reason key is shown
            // localized.
            var musterShell = SettlementPanelWidgets.Button(panel, font, new Vector2(116, 31), new Vector2(-465, 28), "", () => { if (controller.BeginMuster(out string key)) message = ""; else message = GameLocalization.Get(key); }, new Vector2(3, 2), new Color(.36f, .51f, .37f));
            // Mustering, alert and locate are hidden in away battles, because they act on the home
            // village.
            musterShell.name = "Muster troops"; var musterLabel = musterShell.GetComponentInChildren<TextMeshProUGUI>(); musterButton = musterShell; musterShell.gameObject.SetActive(!controller.State.awayBattle);
            musterLabel.enableAutoSizing = true; musterLabel.fontSizeMin = 10; musterLabel.fontSizeMax = 14; captions.Add(musterLabel, "troop.muster");
            var alertShell = SettlementPanelWidgets.Button(panel, font, new Vector2(116, 31), new Vector2(465, 28), "", () => VillageHousingLifecycle2D.Active?.ToggleAlert(), new Vector2(3, 2), new Color(.36f, .51f, .37f));
            alertShell.name = "Village alert"; alertLabel = alertShell.GetComponentInChildren<TextMeshProUGUI>(); alertButton = alertShell; alertShell.gameObject.SetActive(!controller.State.awayBattle); alertLabel.enableAutoSizing = true; alertLabel.fontSizeMin = 10; alertLabel.fontSizeMax = 14;
            var locate = SettlementPanelWidgets.Button(panel, font, new Vector2(116, 24), new Vector2(465, -5), "", () => VillageHousingLifecycle2D.Active?.LocateUnsheltered(), new Vector2(3, 2), new Color(.36f, .51f, .37f));
            locate.name = "Locate unsheltered"; var locateLabel = locate.GetComponentInChildren<TextMeshProUGUI>(); locate.gameObject.SetActive(!controller.State.awayBattle); locateLabel.enableAutoSizing = true; locateLabel.fontSizeMin = 9; locateLabel.fontSizeMax = 12; captions.Add(locateLabel, "alert.locate");
            summary.color = new Color(.91f, .94f, .89f);
            // Places a button on the lower row (y = -40) and registers its caption. Unless it is
            // `common`, the button goes into the realtime or the turn list, which `Update` shows
            // or hides by mode; common buttons stay visible in both modes.
            Button Btn(float x, string key, UnityEngine.Events.UnityAction action, bool realtime = true, bool common = false)
            {
                var button = SettlementPanelWidgets.Button(panel, font, new Vector2(116, 31), new Vector2(x, -40), GameLocalization.Get(key), action, new Vector2(3, 2), new Color(.36f, .51f, .37f)); var text = button.GetComponentInChildren<TextMeshProUGUI>(); text.enableAutoSizing = true; text.fontSizeMin = 10; text.fontSizeMax = 14; text.color = new Color(.95f, .97f, .92f); captions.Add(text, key);
                if (!common) (realtime ? realtimeControls : turnControls).Add(button.gameObject);
                return button;
            }
            Btn(-480, "melee.select_all", () => input.SelectAll());
            // These two are kept as fields because `Update` also hides them during base-assault
            // preparation.
            holdButton = Btn(-345, "melee.hold", () => Issue(SettlementMeleeOrder.Hold)); engageButton = Btn(-210, "melee.engage", () => Issue(SettlementMeleeOrder.Engage));
            Btn(-75, "melee.retreat", () => Issue(SettlementMeleeOrder.Retreat));
            // Pauses game time under this panel's own key, so releasing it affects only this
            // panel's hold.
            Btn(195, "melee.pause", () => { paused = !paused; if (paused) GameTime.Pause(this); else GameTime.Release(this); });
            Btn(330, "melee.save", () => message = GameLocalization.Get(CampaignSaveController.SaveAutosaveNow("settlement-combat", true) ? "melee.saved" : "melee.save_failed"), false, true);
            Btn(465, "troop.disband", () => {
                // Drops the panel's pause before disbanding, and removes the panel only if the
                // controller stopped as a result.
                paused = false; GameTime.Release(this); controller.Disband(); if (!controller.IsRunning) Destroy(gameObject);
            }, false, true);
            Btn(60, "troop.formation", () => input.BeginFormation());
            // Turn-based controls replace realtime commanding while preserving all combat actions.
            nextRound = Btn(-480, "turn.next", () => controller.NextTurnRound(), false);
            nextTurnLabel = nextRound.GetComponentInChildren<TextMeshProUGUI>();
            autoTurnLabel = Btn(-345, "turn.auto", () => controller.ToggleTurnAutomatic(), false).GetComponentInChildren<TextMeshProUGUI>();
            pauseTurnLabel = Btn(-210, "turn.pause", () => controller.ToggleTurnPause(), false).GetComponentInChildren<TextMeshProUGUI>();
            // Switches between speed 1 and 2; any speed other than 1 is set back to 1.
            Btn(-75, "turn.speed", () => { if (controller.Turns != null) controller.Turns.Speed = controller.Turns.Speed == 1 ? 2 : 1; }, false);
            Btn(60, "melee.retreat", () => Issue(SettlementMeleeOrder.Retreat), false);
            // Shares the -345 slot with Hold; `Update` shows it only during base-assault
            // preparation, when Hold is hidden.
            beginPrepared = Btn(-345, "turn.begin_now", () => controller.BeginPreparedBattle(), true, true);
        }

        /// <summary>
        /// Sends the order for the currently selected troops toward the current rally point.
        /// </summary>
        void Issue(SettlementMeleeOrder order) { controller.Command(order, controller.State.rallyPoint, input.SelectedIds()); }

        void Update()
        {
            // If the controller object has been destroyed, the panel removes itself.
            if (controller == null) { Destroy(gameObject); return; }
            bool turns = controller.IsTurnBased;
            // Entering turn mode drops the panel's realtime pause so that it is not left held.
            musterButton.interactable = !turns; if (turns && paused) { paused = false; GameTime.Release(this); }
            foreach (var control in realtimeControls) control.SetActive(!turns);
            foreach (var control in turnControls) control.SetActive(turns);
            // Base assault: the battle is running but still in its preparation phase.
            bool baseAssault = controller.IsRunning && controller.State.preparing;
            holdButton.gameObject.SetActive(!turns && !baseAssault); engageButton.gameObject.SetActive(!turns && !baseAssault); beginPrepared.gameObject.SetActive(baseAssault);
            alertButton.interactable = VillageHousingLifecycle2D.Active?.CombatShelterActive != true;
            // Hotkeys work only when the pause count is exactly 1 (Space advances the round and P
            // toggles the turn pause), so they are inactive while a second pause holder is
            // present.
            if (turns && GameTime.PauseCount == 1 && Keyboard.current is Keyboard keys)
            {
                if (keys.spaceKey.wasPressedThisFrame) controller.NextTurnRound();
                if (keys.pKey.wasPressedThisFrame) controller.ToggleTurnPause();
            }
            // Everything below runs at most five times a second.
            if (Time.unscaledTime < refreshAt) return; refreshAt = Time.unscaledTime + .2f;
            foreach (var pair in captions) pair.Key.text = GameLocalization.Get(pair.Value);
            // Next Round is disabled while turn animations play; the labels follow the round,
            // automatic-play and pause states.
            if (turns) { nextRound.interactable = !controller.Turns.Animating; nextTurnLabel.text = GameLocalization.Get(controller.Turns.Model.RoundActive ? "turn.continue" : "turn.next"); autoTurnLabel.text = GameLocalization.Get(controller.Turns.Automatic ? "turn.auto_stop" : "turn.auto"); pauseTurnLabel.text = GameLocalization.Get(controller.Turns.Paused ? "turn.resume" : "turn.pause"); }
            // Label priority: combat shelter first, then a running alert (release), else begin
            // alert.
            alertLabel.text = GameLocalization.Get(VillageHousingLifecycle2D.Active?.CombatShelterActive == true ? "turn.shelter" : VillageHousingLifecycle2D.Active?.AlertActive == true ? "alert.release" : "alert.begin");
            // The summary is layered: this base text, then replacements for command-only, turn
            // mode, preparation and input messages, then appended message, status, alert summary
            // and raid result. Wave is shown 1-based, so `wave` 0 displays as 1.
            summary.text = controller.IsRunning ? GameLocalization.Format("melee.summary", controller.Count(0), controller.Count(1), controller.Director.BlockedCount, controller.State.wave + 1) + "\n" + GameLocalization.Get("melee.controls") : GameLocalization.Get(controller.Status.Length > 0 ? controller.Status : (!controller.State.resolved ? "melee.idle" : controller.State.victory ? "melee.victory" : "melee.withdrawn"));
            if (controller.State.commandOnly) summary.text = GameLocalization.Format("troop.assembling", controller.Count(0), controller.State.mobilizingUnitIds.Count) + "\n" + GameLocalization.Get("melee.controls");
            else if (controller.State.mobilizingUnitIds.Count > 0) summary.text += " · " + GameLocalization.Format("troop.equipping_count", controller.State.mobilizingUnitIds.Count);
            // In turn mode this replaces all earlier text, showing the last action or the control
            // help.
            if (turns) summary.text = GameLocalization.Format("turn.summary", controller.Turns.Round, controller.Count(0), controller.Count(1)) + "\n" + (controller.Turns.LastAction.Length > 0 ? controller.Turns.LastAction : GameLocalization.Get("turn.controls"));
            if (turns && System.Linq.Enumerable.Any(controller.Turns.Model.Units, u => u.Alive && u.Weapon.CanSweep)) summary.text += "\n" + GameLocalization.Get("turn.sweep_hint");
            // During preparation this replaces the turn and realtime text with shelter, alert and
            // formed-troop counts.
            if (baseAssault) { var s = VillageHousingLifecycle2D.Active; summary.text = GameLocalization.Format("turn.preparing", s?.ShelteredPopulation ?? 0, s?.AlertPopulation ?? 0, controller.FormedTroops, controller.Count(0)) + "\n" + GameLocalization.Get("turn.preparing_help"); }
            else if (controller.IsRunning && !turns && !controller.State.commandOnly && controller.State.preparationSeconds > 0f) summary.text = GameLocalization.Get("turn.await_contact");
            // An input message replaces the whole summary, but the appends below still apply.
            if (input.MessageKey.Length > 0) summary.text = GameLocalization.Get(input.MessageKey);
            if (message.Length > 0) summary.text += " · " + message;
            if (controller.IsRunning && controller.Status.Length > 0) summary.text += " · " + GameLocalization.Get(controller.Status);
            if (VillageHousingLifecycle2D.Active?.AlertActive == true) summary.text += "\n" + VillageHousingLifecycle2D.Active.AlertSummary;
            // Counts attackers (team 1) with zero or less health as the raid result, alongside the
            // goods lost.
            if (controller.State.raiding && controller.State.resolved) { var e = controller.State.participants.FindAll(p => p.team == 1 && p.combat.health <= 0); summary.text += "\n" + GameLocalization.Format("bandit.result", e.Count, controller.State.raidGoodsLost); }
        }

        /// <summary>
        /// Releasing here stops a destroyed panel from leaving game time paused; the static is
        /// cleared only if it still points at this panel.
        /// </summary>
        void OnDestroy() { GameTime.Release(this); if (active == this) active = null; }
    }
}
