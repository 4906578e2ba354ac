/*
 * Runs a multi-wave siege from setup to its result. Configure wires in the combat director,
 * registry, waves and structures, seals the campaign participant list and subscribes to the
 * director's outcome event. An allied win either brings on the next wave after a delay or ends in
 * victory. An enemy win or a draw starts an assault, in which every remaining wave is activated
 * and live agents march on the structures and the breach line. Breaches drain town integrity until
 * defeat. The result is committed to the campaign once, and Enter or E then loads the settlement
 * scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Siege
{
    [DisallowMultipleComponent]
    public sealed class SiegeBattleFlow2D : MonoBehaviour
    {
        [SerializeField] private TeamCombatDirector2D director;
        [SerializeField] private CombatUnitRegistry2D registry;
        [SerializeField] private GameObject[] enemyWaves = Array.Empty<GameObject>();
        [SerializeField] private float breachX = 30f;
        [SerializeField, Min(1)] private int maximumTownIntegrity = 8;
        /// <summary>
        /// With the defaults of 8 and 3, integrity goes 8 → 5 → 2 → 0, so the third breach defeats
        /// the town.
        /// </summary>
        [SerializeField, Min(1)] private int breachDamage = 3;
        [SerializeField, Min(0f)] private float wavePreparationSeconds = 1.5f;

        /// <summary>
        /// Configure keeps only non-null entries. Destroyed structures stay in the list and are
        /// skipped by the counting properties.
        /// </summary>
        private readonly List<DefenseStructure2D> structures = new List<DefenseStructure2D>();

        private int currentWaveIndex;
        /// <summary>
        /// Set only by a successful commit, so a failed commit can be retried from
        /// ReturnToSettlement.
        /// </summary>
        private bool resultCommitted;
        private string encounterId;
        /// <summary>
        /// Keeps the outcome handler from being added twice when both OnEnable and Configure
        /// subscribe.
        /// </summary>
        private bool subscribed;

        public SiegeBattlePhase Phase { get; private set; }
        public int TownIntegrity { get; private set; }
        public int MaximumTownIntegrity => maximumTownIntegrity;
        /// <summary>
        /// One-based for display, so index 0 shows as wave 1.
        /// </summary>
        public int CurrentWave => currentWaveIndex + 1;
        public int TotalWaves => enemyWaves?.Length ?? 0;
        public int BreachedEnemies { get; private set; }
        public int StandingStructures => structures.Count(value => value != null && !value.IsDestroyed);
        public float AverageStructureHealth
        {
            get
            {
                DefenseStructure2D[] standing = structures.Where(value => value != null && !value.IsDestroyed).ToArray();
                // Returns 0 when nothing stands, because LINQ Average throws on an empty sequence.
                return standing.Length == 0 ? 0f : standing.Average(value => value.NormalizedHealth);
            }
        }

        public void Configure(TeamCombatDirector2D battleDirector,
            CombatUnitRegistry2D unitRegistry,
            GameObject[] waves,
            IReadOnlyList<DefenseStructure2D> defensiveStructures,
            float villageBreachX)
        {
            // Detaches from the previous director before the field is replaced, so the old
            // director stops calling this component.
            Unsubscribe();
            director = battleDirector;
            registry = unitRegistry;
            enemyWaves = waves ?? Array.Empty<GameObject>();
            breachX = villageBreachX;
            structures.Clear();
            if (defensiveStructures != null)
            {
                structures.AddRange(defensiveStructures.Where(value => value != null));
            }

            TownIntegrity = maximumTownIntegrity;
            // Null when the campaign has no siege state. The same id is passed on when the result
            // is committed.
            encounterId = CampaignSession.State.siege?.encounterId;
            CampaignBattleLedger.SealParticipants(
                CampaignSession.State,
                encounterId,
                FindObjectsByType<CampaignBattleUnit2D>(FindObjectsInactive.Include)
                    .Select(u => u.UnitId));
            currentWaveIndex = 0;
            // Configure activates no wave itself. Later waves are switched on by PrepareNextWave
            // or BeginAssaultOnVillage.
            Phase = SiegeBattlePhase.Defending;
            Subscribe();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Update()
        {
            // The assault also ends in victory once no live assaulting enemy remains.
            if (Phase == SiegeBattlePhase.AssaultingDefenses &&
                FindObjectsByType<SiegeAssaultAgent2D>(FindObjectsInactive.Exclude)
                    .All(agent => agent == null || !agent.IsAlive))
            {
                // This check runs before the pause test, so the assault can end while the pause
                // menu blocks input.
                Finish(true);
            }

            if (TopDownActionRPG.GameSave.CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            // Only a finished battle accepts the leave keys.
            if (Phase != SiegeBattlePhase.Victory && Phase != SiegeBattlePhase.Defeat)
            {
                return;
            }

            if (Keyboard.current == null)
            {
                return;
            }

            if (Keyboard.current.enterKey.wasPressedThisFrame ||
                Keyboard.current.eKey.wasPressedThisFrame)
            {
                ReturnToSettlement();
            }
        }

        public void RegisterBreach(SiegeAssaultAgent2D breachingAgent)
        {
            // Breaches outside the assault phase are ignored, including those that arrive after
            // the battle has finished.
            if (Phase != SiegeBattlePhase.AssaultingDefenses)
            {
                return;
            }

            BreachedEnemies++;
            // Clamped at zero so the overlay never shows negative integrity.
            TownIntegrity = Mathf.Max(0, TownIntegrity - breachDamage);
            if (TownIntegrity <= 0)
            {
                Finish(false);
                return;
            }

            // The Exclude option skips inactive objects, so only active agents can hold off
            // victory.
            SiegeAssaultAgent2D[] remaining = FindObjectsByType<SiegeAssaultAgent2D>(
                FindObjectsInactive.Exclude);
            if (remaining.All(agent => agent == null || !agent.IsAlive))
            {
                Finish(true);
            }
        }

        private void HandleOutcomeChanged(TeamBattleOutcome outcome)
        {
            // Outcomes that arrive during the wave delay, the assault or after the result are
            // ignored.
            if (Phase != SiegeBattlePhase.Defending)
            {
                return;
            }

            if (outcome == TeamBattleOutcome.AlliesWon)
            {
                // With three waves, wins at indices 0 and 1 prepare the next wave, and a win at
                // index 2 ends in victory.
                if (currentWaveIndex + 1 < enemyWaves.Length)
                {
                    StartCoroutine(PrepareNextWave());
                }
                else
                {
                    Finish(true);
                }
            }
            else if (outcome == TeamBattleOutcome.EnemiesWon ||
                outcome == TeamBattleOutcome.Draw)
            {
                // A lost or drawn engagement does not end the siege. The surviving enemies storm
                // the village instead.
                BeginAssaultOnVillage();
            }
        }

        private IEnumerator PrepareNextWave()
        {
            // Setting this phase first makes HandleOutcomeChanged ignore outcomes during the
            // delay.
            Phase = SiegeBattlePhase.PreparingNextWave;
            yield return new WaitForSeconds(wavePreparationSeconds);
            currentWaveIndex++;
            ActivateWave(currentWaveIndex);
            Phase = SiegeBattlePhase.Defending;
            // The phase is already back to Defending, so the next engagement's outcome is handled.
            director.BeginNextEngagement();
        }

        private void BeginAssaultOnVillage()
        {
            Phase = SiegeBattlePhase.AssaultingDefenses;
            // Waves not yet fought join the assault at once, starting with the one after the
            // current wave.
            for (int index = currentWaveIndex + 1; index < enemyWaves.Length; index++)
            {
                ActivateWave(index);
            }

            // Agents are gathered after activation, so those in newly activated waves are
            // included.
            SiegeAssaultAgent2D[] agents = FindObjectsByType<SiegeAssaultAgent2D>(
                FindObjectsInactive.Exclude);
            for (int index = 0; index < agents.Length; index++)
            {
                if (agents[index] != null && agents[index].IsAlive)
                {
                    agents[index].BeginAssault(this, structures, breachX);
                }
            }
        }

        private void ActivateWave(int index)
        {
            if (index < 0 || index >= enemyWaves.Length)
            {
                return;
            }

            GameObject wave = enemyWaves[index];
            if (wave == null)
            {
                return;
            }

            wave.SetActive(true);
            SimpleMeleeBrain2D[] brains = wave.GetComponentsInChildren<SimpleMeleeBrain2D>();
            for (int brainIndex = 0; brainIndex < brains.Length; brainIndex++)
            {
                // Registering each melee brain lets the combat registry track the newly activated
                // enemies.
                registry.Register(brains[brainIndex]);
            }
        }

        private void Finish(bool victory)
        {
            // Finishing is one-way. Later calls from Update or RegisterBreach do nothing.
            if (Phase == SiegeBattlePhase.Victory || Phase == SiegeBattlePhase.Defeat)
            {
                return;
            }

            Phase = victory ? SiegeBattlePhase.Victory : SiegeBattlePhase.Defeat;
            CommitResult(victory);
        }

        private void CommitResult(bool victory)
        {
            if (resultCommitted)
            {
                return;
            }

            // Inactive units are included, so units disabled during the battle still report.
            List<TopDownActionRPG.Expedition.ExpeditionUnitReport> reports = FindObjectsByType
                <CampaignBattleUnit2D>(FindObjectsInactive.Include)
                .Where(unit => unit != null)
                .Select(unit => unit.BuildReport())
                .ToList();
            // The commit's return value sets resultCommitted, so a false return leaves the commit
            // open for another attempt.
            resultCommitted = CampaignSession.CommitSiegeResult(
                victory,
                BreachedEnemies,
                0,
                reports,
                encounterId: encounterId);
        }

        private void ReturnToSettlement()
        {
            bool victory = Phase == SiegeBattlePhase.Victory;
            // Commits again in case the commit from Finish failed. The scene loads only after a
            // commit succeeds.
            CommitResult(victory);
            if (!resultCommitted)
            {
                Debug.LogError("Siege result was not committed; return cancelled.", this);
                return;
            }

            SceneManager.LoadScene("SettlementSandbox");
        }

        private void Subscribe()
        {
            if (subscribed || director == null)
            {
                return;
            }

            director.OutcomeChanged += HandleOutcomeChanged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (subscribed && director != null)
            {
                director.OutcomeChanged -= HandleOutcomeChanged;
            }

            // Cleared even when the director is gone, so a later director can be subscribed.
            subscribed = false;
        }
    }
}
