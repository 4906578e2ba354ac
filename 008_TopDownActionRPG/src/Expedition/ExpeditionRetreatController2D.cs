/*
 * Watches the player's living units during an expedition battle and opens a retreat prompt. The
 * prompt appears when every ally has stood near the edge of the world bounds for 1.25 seconds of
 * scaled time, with no move order and no melee engagement. It then pauses game time and shows a
 * confirmation dialog. Confirming releases the pause and asks the battle flow to retreat, while
 * cancelling releases it and blocks a new prompt for two seconds of unscaled time. Retreat arms
 * only after at least one ally has been seen away from the edge, so units that start at the border
 * do not trigger it at once.
 */
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Localization;
using TopDownActionRPG.World.Simulation;
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionRetreatController2D : MonoBehaviour
    {
        private CombatUnitRegistry2D registry;
        private ExpeditionBattleFlow2D battleFlow;
        private ExpeditionCombatTutorial2D combatTutorial;
        private Rect worldBounds;
        private Font uiFont;
        private float stillTime;
        /// <summary>
        /// Distance in world units from any side of worldBounds that still counts as near the edge.
        /// </summary>
        private float edgeDistance = 4f;
        /// <summary>
        /// Measured in unscaled time, so the cooldown still runs out while game time is paused.
        /// </summary>
        private float cooldownUntil;
        private bool confirming;
        private bool retreatArmed;

        public void Configure(CombatUnitRegistry2D unitRegistry, ExpeditionBattleFlow2D flow, Rect bounds, Font font = null,
            ExpeditionCombatTutorial2D tutorial = null)
        {
            registry = unitRegistry;
            battleFlow = flow;
            worldBounds = bounds;
            uiFont = font;
            combatTutorial = tutorial;
            // Each new configuration must see an ally leave the edge again before the prompt can
            // open.
            retreatArmed = false;
            stillTime = 0f;
        }

        private void Update()
        {
            // A finished battle closes any open dialog, which also releases the pause it holds.
            if (battleFlow == null || battleFlow.IsBattleFinished)
            {
                CloseConfirmation();
                stillTime = 0f;
                return;
            }

            // While the dialog is open nothing is re-evaluated; only the buttons in OnGUI close
            // it.
            if (confirming || registry == null || Time.unscaledTime < cooldownUntil)
            {
                return;
            }

            // A paused game or a running tutorial resets the timer, so stillness must build up
            // again from zero afterwards.
            if (Time.timeScale <= 0f || combatTutorial != null && combatTutorial.IsInProgress)
            {
                stillTime = 0f;
                return;
            }

            SimpleMeleeBrain2D[] allies = registry.Units
                .Where(unit => unit != null && unit.Defense != null && !unit.Defense.IsDead && unit.Defense.Faction == CombatFaction.Player)
                .ToArray();
            if (allies.Length == 0)
            {
                stillTime = 0f;
                return;
            }

            if (!retreatArmed)
            {
                // For example, allies that spawn within 4 units of a bound leave this false until
                // one walks further in.
                retreatArmed = allies.Any(unit => !IsNearEdge(unit.transform.position));
                stillTime = 0f;
                return;
            }

            // A squared speed below 0.04 means slower than 0.2 units per second; one moving,
            // ordered or engaged ally resets the timer on that frame.
            bool allAlliesStillNearBoundary = allies.Length > 0 && allies.All(unit =>
                IsNearEdge(unit.transform.position) &&
                unit.MovementVelocity.sqrMagnitude < 0.04f &&
                !unit.HasCommandDestination &&
                unit.EngagementState != MeleeEngagementState.Engaged);
            stillTime = allAlliesStillNearBoundary ? stillTime + Time.deltaTime : 0f;
            if (stillTime >= 1.25f)
            {
                confirming = true;
                // Paired with GameTime.Release(this) on every path that closes the dialog:
                // confirm, cancel, battle end and disable.
                GameTime.Pause(this);
            }
        }

        private void OnDisable()
        {
            CloseConfirmation();
            stillTime = 0f;
        }

        private void CloseConfirmation()
        {
            if (confirming)
            {
                confirming = false;
                GameTime.Release(this);
            }
        }

        private void OnGUI()
        {
            if (!confirming)
            {
                return;
            }

            // The skin font is swapped only for this dialog and restored once the buttons have
            // been handled.
            Font previousFont = GUI.skin.font;
            if (uiFont != null)
            {
                GUI.skin.font = uiFont;
            }

            Rect panel = new Rect(Screen.width * 0.5f - 250f, Screen.height * 0.5f - 105f, 500f, 210f);
            GUI.Box(panel, GameLocalization.Get("expedition.retreat.title"));
            GUI.Label(new Rect(panel.x + 28f, panel.y + 48f, panel.width - 56f, 75f),
                GameLocalization.Get("expedition.retreat.body"));
            if (GUI.Button(new Rect(panel.x + 28f, panel.yMax - 62f, 205f, 38f), GameLocalization.Get("expedition.retreat.confirm")))
            {
                confirming = false;
                GameTime.Release(this);
                battleFlow?.RequestRetreat();
            }

            if (GUI.Button(new Rect(panel.xMax - 233f, panel.yMax - 62f, 205f, 38f), GameLocalization.Get("expedition.retreat.cancel")))
            {
                confirming = false;
                stillTime = 0f;
                // Cancelling also zeroes stillTime, so a fresh 1.25 seconds of stillness is needed
                // after the two-second cooldown.
                cooldownUntil = Time.unscaledTime + 2f;
                GameTime.Release(this);
            }
            GUI.skin.font = previousFont;
        }

        /// <summary>
        /// True within edgeDistance of any side; with bounds from 0 to 100 on x, that means x &lt;=
        /// 4 or x &gt;= 96.
        /// </summary>
        private bool IsNearEdge(Vector2 position)
        {
            return position.x <= worldBounds.xMin + edgeDistance ||
                   position.x >= worldBounds.xMax - edgeDistance ||
                   position.y <= worldBounds.yMin + edgeDistance ||
                   position.y >= worldBounds.yMax - edgeDistance;
        }
    }
}
