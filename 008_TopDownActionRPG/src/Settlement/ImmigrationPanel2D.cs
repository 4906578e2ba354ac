/*
 * Shows the pending immigrant group and lets the player accept or reject it, or move the camera to
 * arriving villagers. Open creates one instance from a prefab and links it to the scene's
 * immigration controller. It pauses game time under that instance and binds the buttons; OnDisable
 * releases the pause and clears the static instance. Refresh rebuilds every text and button state
 * from the controller and the shared immigration state. Update calls it four times a second, and
 * each button handler calls it after acting. Accepting a risky group takes two clicks, because the
 * first click only arms confirmRisk.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using UnityEngine.InputSystem;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Settlement
{
    public sealed class ImmigrationPanel2D : MonoBehaviour
    {
        public TextMeshProUGUI title, status, offer, forecast, feedback, rules;
        public Button accept, reject, focus, close;
        private SettlementImmigrationController2D controller;
        private float nextRefresh;
        private bool confirmRisk;
        /// <summary>
        /// Id of the group the texts were last built for, so that a risk confirmation armed for one
        /// group is dropped when another group replaces it.
        /// </summary>
        private string shownGroup;
        /// <summary>
        /// The single open instance; it is set in Open and cleared in OnDisable, so IsOpen is true
        /// exactly while a panel is enabled.
        /// </summary>
        private static ImmigrationPanel2D active;
        public static bool IsOpen => active != null;

        public static void Open() {
            var commander = FindAnyObjectByType<CommanderController2D>();
            // Does nothing if a panel is already open, no commander exists, another modal is
            // showing or the commander is in tactical mode.
            if (IsOpen || commander == null || commander.IsModalOpen || commander.IsTactical) { return; }
            var prefab = ArtResources.Load<ImmigrationPanel2D>("Immigration/ImmigrationPanel");
            var immigration = FindAnyObjectByType<SettlementImmigrationController2D>();
            if (prefab == null || immigration == null) { return; }
            FindAnyObjectByType<BuildingPlacementController2D>()?.ExitBuildMode();
            active = Instantiate(prefab);
            // The controller must be assigned before Refresh, because Refresh returns early while
            // it is null.
            active.controller = immigration;
            SettlementBottomPanelLayout.Immigration(active);
            // The pause is keyed by this instance, and OnDisable releases it with the same key.
            TopDownActionRPG.World.Simulation.GameTime.Pause(active);
            // Advances immigration to the current day before the first Refresh, so the first frame
            // does not show a stale group.
            immigration.Synchronize();
            active.Bind(); active.Refresh(); }

        private void Bind() {
            close.onClick.AddListener(Close);
            focus.onClick.AddListener(() => { Close(); controller.Focus(); });
            reject.onClick.AddListener(() => { controller.Reject(); confirmRisk = false; feedback.text = GameLocalization.Get("immigration.rejected"); Refresh(); });
            // With a risky group, the first click only sets confirmRisk, which also switches the
            // accept label to the risk wording. The second click passes true to TryAccept. The
            // flag is cleared after every attempt, whether it succeeds or fails.
            accept.onClick.AddListener(() => { if (SettlementImmigration.State?.pending == null) { return; } if (controller.RequiresAdmissionConfirmation && !confirmRisk) { confirmRisk = true; feedback.text = GameLocalization.Get("immigration.confirm_risk"); Refresh(); return; } controller.TryAccept(confirmRisk, out var message); confirmRisk = false; feedback.text = message; Refresh(); });
            GameLocalization.LanguageChanged += OnLanguage;
        }
        /// <summary>
        /// Feedback was written in the old language, so it is cleared rather than left
        /// untranslated.
        /// </summary>
        private void OnLanguage() { feedback.text = ""; Refresh(); }
        /// <summary>
        /// SetActive(false) runs OnDisable at once, releasing the pause and clearing the static
        /// instance before the deferred Destroy. Open can therefore succeed again in the same
        /// frame.
        /// </summary>
        public void Close() { gameObject.SetActive(false); Destroy(gameObject); }
        private void OnDisable() {
            GameLocalization.LanguageChanged -= OnLanguage;
            TopDownActionRPG.World.Simulation.GameTime.Release(this);
            if (active == this) { active = null; }
        }
        private void Update() {
            if (Keyboard.current != null && (Keyboard.current.escapeKey.wasPressedThisFrame || Keyboard.current.tabKey.wasPressedThisFrame)) { Close(); return; }
            // Uses unscaled time, so the 0.25 s refresh cadence keeps running while game time is
            // paused.
            if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + 0.25f; Refresh(); } }

        public void Refresh() {
            if (controller == null) { return; }
            var group = SettlementImmigration.State?.pending; var conditions = controller.Conditions;
            // A different pending id, including a change to or from no group, disarms the risk
            // confirmation.
            if (shownGroup != group?.id) { shownGroup = group?.id; confirmRisk = false; }
            title.text = GameLocalization.Get("immigration.title"); status.text = controller.StatusText;
            offer.text = group == null ? GameLocalization.Get("immigration.no_applicants") :
                "<b>" + GameLocalization.Get("immigration.kind." + group.kind.ToString().ToLowerInvariant()) + "</b>\n" +
                GameLocalization.Format("immigration.group", group.count, group.food, group.seeds) + "\n" +
                GameLocalization.Format("population.immigrant", group.Adults, group.children, group.count) + "\n" +
                GameLocalization.Format("population.immigrant_work",
                    group.Adults * 2 + group.children,
                    group.Adults > 0 ? 1 : 0, Math.Max(0, group.Adults - 1)) + "\n" +
                "\n" + (group.tutorial ? GameLocalization.Get("immigration.tutorial_wait") : GameLocalization.Format("immigration.deadline", group.lastWaitingDay));
            // With no group, the projected head count equals the current one and the verdict uses
            // Attractive. With a group, the verdict is comfortable only when Risky(group) is
            // false.
            forecast.text = "<b>" + GameLocalization.Get("immigration.preview") + "</b>\n\n" +
                GameLocalization.Format("immigration.impact", conditions.people, conditions.people + (group?.count ?? 0), conditions.beds, conditions.UnhousedAfter(group), conditions.dailyFood, conditions.DailyFoodAfter(group), conditions.FoodAfter(group), conditions.DaysAfter(group).ToString("0.0")) + "\n\n" +
                GameLocalization.Get((group == null ? conditions.Attractive : !conditions.Risky(group)) ? "immigration.comfortable" : "immigration.strained") + (conditions.cold ? "\n" + GameLocalization.Get("immigration.cold") : "");
            rules.text = GameLocalization.Get("immigration.rules");
            // These extra lines are appended after the forecast is built, so they always follow
            // the comfort verdict.
            if (conditions.reservedBeds > 0) { forecast.text += "\n" + GameLocalization.Format("population.reserved_beds", conditions.reservedBeds); }
            // A block reason is shown only while a group is waiting.
            if (group != null && !string.IsNullOrEmpty(controller.AdmissionBlockReason)) { forecast.text += "\n" + controller.AdmissionBlockReason; }
            if (controller.ArrivingCount > 0) { forecast.text += "\n" + GameLocalization.Format("population.transit", controller.ArrivingCount); }
            Text(accept, GameLocalization.Get(confirmRisk ? "immigration.accept_risk" : "immigration.accept")); Text(reject, GameLocalization.Get("immigration.reject"));
            Text(focus, GameLocalization.Get("immigration.focus")); Text(close, GameLocalization.Get("research.close"));
            // Reject needs only a waiting group, while accept goes through every gate in
            // CanAccept. Focus is enabled only while someone is arriving.
            accept.interactable = controller.CanAccept; reject.interactable = group != null; focus.interactable = controller.ArrivingCount > 0; }

        /// <summary>
        /// Assumes each button has a TextMeshProUGUI label among its children.
        /// </summary>
        private static void Text(Button button, string value) { button.GetComponentInChildren<TextMeshProUGUI>().text = value; }
    }
}
