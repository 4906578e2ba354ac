/*
 * Handles the end of an expedition battle. It listens for the combat director's outcome and
 * records the finished battle in the expedition run context, along with ally counts, elapsed time
 * and a report for each unit. It then passes that result to the presenter. Configure and OnEnable
 * both subscribe, and subscribing replays an outcome that was reached earlier. Once the battle is
 * over, Enter, E or the presenter's return request commits the result and loads the return scene.
 * A retreat request ends the battle early as an enemy win, unless a turn-based tactical controller
 * is active; in that case it issues a retreat order instead.
 */
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.GameSave;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionBattleFlow2D : MonoBehaviour
    {
        [SerializeField] private TeamCombatDirector2D director;
        [SerializeField] private ExpeditionResultPresenter2D resultPresenter;

        /// <summary>
        /// Set from the director's outcome or by a retreat. It gates the return keys and makes a
        /// second retreat request return false.
        /// </summary>
        private bool battleFinished;

        public bool IsBattleFinished => battleFinished;

        public void Configure(TeamCombatDirector2D battleDirector, ExpeditionResultPresenter2D presenter)
        {
            // Detaches the handlers from the old director and presenter before the swap, so a
            // replaced director's events stop reaching this component.
            Unsubscribe();
            director = battleDirector;
            resultPresenter = presenter;
            Subscribe();
        }

        private void OnEnable() => Subscribe();
        private void OnDisable() => Unsubscribe();

        private void Update()
        {
            // The return keys only act once the battle has ended, while the pause menu is not
            // blocking input, and when a keyboard exists.
            if (CampaignPauseMenu.BlocksInput || !battleFinished || Keyboard.current == null) return;

            Keyboard keyboard = Keyboard.current;
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.eKey.wasPressedThisFrame) ReturnToSettlement();
        }

        private void HandleOutcomeChanged(TeamBattleOutcome outcome)
        {
            // Any outcome other than InProgress counts as finished. An outcome that goes back to
            // InProgress clears the flag again.
            battleFinished = outcome != TeamBattleOutcome.InProgress;
            if (!battleFinished) return;

            // With no director, the ally counts and time fall back to zero, so a result is still
            // recorded.
            ExpeditionResult result = ExpeditionRunContext.CompleteBattle(
                outcome,
                director != null ? director.AliveAllies : 0,
                director != null ? director.TotalAllies : 0,
                director != null ? director.ElapsedTime : 0f,
                BuildUnitReports()
            );
            resultPresenter?.ShowResult(result);
        }

        public bool RequestRetreat()
        {
            SettlementMeleeController2D tactical = SettlementMeleeController2D.Active;
            // In a turn-based tactical fight, the retreat becomes an order to move toward the
            // controller's retreat point. The battle is not marked finished here, and the method
            // still returns true.
            if (tactical is not null && tactical.IsTurnBased)
            {
                tactical.Command(SettlementMeleeOrder.Retreat, tactical.State.retreatPoint, null);
                return true;
            }
            // A repeated call returns false, so the retreat result is recorded only once.
            if (battleFinished) return false;
            battleFinished = true;

            // Disables every melee brain in the scene so units stop acting while the result is
            // shown.
            foreach (SimpleMeleeBrain2D unit in Object.FindObjectsByType<SimpleMeleeBrain2D>())
            {
                if (unit != null) unit.enabled = false;
            }

            // A retreat is recorded as an enemy win, using the ally counts at the moment of
            // retreat.
            ExpeditionResult result = ExpeditionRunContext.CompleteBattle(
                TeamBattleOutcome.EnemiesWon,
                director != null ? director.AliveAllies : 0,
                director != null ? director.TotalAllies : 0,
                director != null ? director.ElapsedTime : 0f,
                BuildUnitReports()
            );
            resultPresenter?.ShowResult(result);
            return true;
        }

        private static List<ExpeditionUnitReport> BuildUnitReports()
        {
            // Includes inactive units so that hidden or disabled units still get a report. The
            // list is pre-sized to the number of units found.
            CampaignBattleUnit2D[] units = Object.FindObjectsByType<CampaignBattleUnit2D>(FindObjectsInactive.Include);
            List<ExpeditionUnitReport> reports = new List<ExpeditionUnitReport>(units.Length);
            foreach (CampaignBattleUnit2D unit in units)
            {
                if (unit != null) reports.Add(unit.BuildReport());
            }

            return reports;
        }

        private void ReturnToSettlement()
        {
            GameTime.SetSpeed(1f);
            // Falls back to the SettlementSandbox scene when the context has no usable return
            // scene name.
            string returnScene = string.IsNullOrWhiteSpace(ExpeditionRunContext.ReturnSceneName)
                ? "SettlementSandbox"
                : ExpeditionRunContext.ReturnSceneName;

            // Commits only when the result is not already committed. If the commit fails, the
            // method stops before clearing the context or loading a scene, so the uncommitted
            // result stays in place.
            if (!(ExpeditionRunContext.Result?.IsCommitted == true) && !ExpeditionRunContext.CommitResult())
            {
                Debug.LogError("Could not commit the expedition result. Return was cancelled to avoid losing campaign state.");
                return;
            }

            // The context is cleared only after a commit has succeeded or had already been made.
            ExpeditionRunContext.Clear();
            // The squad is home with its result committed, so the expedition is over and the
            // next one (or a siege it provoked) can follow.
            CampaignSession.CompletePendingExpedition();
            SceneManager.LoadScene(returnScene, LoadSceneMode.Single);
        }

        private void Subscribe()
        {
            if (director == null) return;
            // Removing before adding keeps a single handler even when Subscribe runs from both
            // OnEnable and Configure.
            director.OutcomeChanged -= HandleOutcomeChanged;
            director.OutcomeChanged += HandleOutcomeChanged;
            if (resultPresenter != null)
            {
                resultPresenter.ReturnRequested -= ReturnToSettlement;
                resultPresenter.ReturnRequested += ReturnToSettlement;
            }
            // Catches an outcome the director reached before this component subscribed, because no
            // event would be raised for it afterward.
            battleFinished = director.Outcome != TeamBattleOutcome.InProgress;
            if (battleFinished) HandleOutcomeChanged(director.Outcome);
        }

        private void Unsubscribe()
        {
            if (director != null) director.OutcomeChanged -= HandleOutcomeChanged;
            if (resultPresenter != null) resultPresenter.ReturnRequested -= ReturnToSettlement;
        }
    }
}
