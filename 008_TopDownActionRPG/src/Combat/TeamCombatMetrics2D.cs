/*
 * Gathers per-faction combat statistics for a team battle by listening to events from each
 * registered unit's defense and attack runner. Configure detaches old handlers, zeroes every
 * counter, hooks into the registry and director, and counts active attackers; UnitRegistered
 * extends the subscriptions to units added later. Hit resolutions feed damage and block tallies
 * and start the measurement clock on first contact, while hit-event resolutions feed target-count
 * tallies. The clock stops once the director reports an outcome other than InProgress. The public
 * properties derive rates and per-second figures from the counters on each read, and LateUpdate
 * recounts busy attackers every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    public sealed class TeamCombatMetrics2D : MonoBehaviour
    {
        [SerializeField] private CombatUnitRegistry2D registry;
        [SerializeField] private TeamCombatDirector2D director;

        /// <summary>
        /// These sets ensure each component gets its handler once, even when a unit is seen both in
        /// the initial scan and through UnitRegistered. They also tell Unsubscribe what to detach.
        /// </summary>
        private readonly HashSet<UnitDefense2D> subscribedDefenses = new();
        private readonly HashSet<AttackRunner2D> subscribedAttackRunners = new();

        /// <summary>
        /// -1 means not yet set; both hold Time.time seconds. The start is set by the first
        /// resolved hit, and the end is frozen once the outcome leaves InProgress.
        /// </summary>
        private float firstContactAt = -1f;
        private float measurementEndedAt = -1f;

        /// <summary>
        /// Damage is credited to the source faction, while incoming and blocked counts are keyed by
        /// target faction, so allyBlockedHits counts blocked hits taken by player units.
        /// </summary>
        private float allyDamage;
        private float enemyDamage;
        private int allyHitEvents;
        private int enemyHitEvents;
        private int allyTargetsHit;
        private int enemyTargetsHit;
        private int allyMultiTargetEvents;
        private int enemyMultiTargetEvents;
        private int allyIncomingHits;
        private int enemyIncomingHits;
        private int allyBlockedHits;
        private int enemyBlockedHits;

        /// <summary>
        /// Recomputed on Configure and in every LateUpdate.
        /// </summary>
        public int AllyActiveAttackers { get; private set; }
        public int EnemyActiveAttackers { get; private set; }

        public float ContactDuration => ResolveMeasurementDuration();
        /// <summary>
        /// Example: 150 applied damage over a 10 s contact window gives 15.
        /// </summary>
        public float AllyDamagePerSecond => ResolveDamagePerSecond(allyDamage);
        public float EnemyDamagePerSecond => ResolveDamagePerSecond(enemyDamage);
        public float AllyAverageTargetsPerHitEvent => ResolveAverage(allyTargetsHit, allyHitEvents);
        public float EnemyAverageTargetsPerHitEvent => ResolveAverage(enemyTargetsHit, enemyHitEvents);
        /// <summary>
        /// The fraction of hit events that struck more than one target; for example, 3 of 12 events
        /// gives 0.25.
        /// </summary>
        public float AllyMultiTargetHitRate => ResolveRate(allyMultiTargetEvents, allyHitEvents);
        public float EnemyMultiTargetHitRate => ResolveRate(enemyMultiTargetEvents, enemyHitEvents);
        public float AllyBlockRate => ResolveRate(allyBlockedHits, allyIncomingHits);
        public float EnemyBlockRate => ResolveRate(enemyBlockedHits, enemyIncomingHits);
        public int AllyBlockedHits => allyBlockedHits;
        public int EnemyBlockedHits => enemyBlockedHits;
        public int AllyIncomingHits => allyIncomingHits;
        public int EnemyIncomingHits => enemyIncomingHits;

        /// <summary>
        /// Unsubscribe must run before the fields are replaced, because it detaches from whatever
        /// registry and director they currently hold; swapping first would leave the old sources
        /// calling in.
        /// </summary>
        public void Configure(CombatUnitRegistry2D unitRegistry, TeamCombatDirector2D battleDirector)
        {
            Unsubscribe();
            registry = unitRegistry;
            director = battleDirector;
            ResetMetrics();
            Subscribe();
            RefreshActiveAttackers();
        }

        private void LateUpdate()
        {
            RefreshActiveAttackers();
        }

        /// <summary>
        /// Detaching here stops the event sources from calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }

        private void Subscribe()
        {
            if (registry != null)
            {
                registry.UnitRegistered += HandleUnitRegistered;
                // Units already present are hooked now; later ones arrive through
                // HandleUnitRegistered.
                foreach (SimpleMeleeBrain2D brain in registry.Units)
                {
                    SubscribeToUnit(brain);
                }
            }

            if (director != null)
            {
                director.OutcomeChanged += HandleOutcomeChanged;
            }
        }

        private void Unsubscribe()
        {
            if (registry != null)
            {
                registry.UnitRegistered -= HandleUnitRegistered;
            }

            if (director != null)
            {
                director.OutcomeChanged -= HandleOutcomeChanged;
            }

            foreach (UnitDefense2D defense in subscribedDefenses)
            {
                // Destroyed components compare equal to null under Unity's overloaded equality and
                // are skipped.
                if (defense != null)
                {
                    defense.HitResolved -= HandleHitResolved;
                }
            }

            foreach (AttackRunner2D attackRunner in subscribedAttackRunners)
            {
                if (attackRunner != null)
                {
                    attackRunner.HitEventResolved -= HandleHitEventResolved;
                }
            }

            subscribedDefenses.Clear();
            subscribedAttackRunners.Clear();
        }

        private void HandleUnitRegistered(SimpleMeleeBrain2D brain)
        {
            SubscribeToUnit(brain);
        }

        private void SubscribeToUnit(SimpleMeleeBrain2D brain)
        {
            if (brain == null)
            {
                return;
            }

            UnitDefense2D defense = brain.Defense;
            // HashSet.Add returns false for a component already present, so the handler is
            // attached only once.
            if (defense != null && subscribedDefenses.Add(defense))
            {
                defense.HitResolved += HandleHitResolved;
            }

            AttackRunner2D attackRunner = brain.AttackRunner;
            if (attackRunner != null && subscribedAttackRunners.Add(attackRunner))
            {
                attackRunner.HitEventResolved += HandleHitEventResolved;
            }
        }

        private void HandleHitResolved(CombatHitResolution resolution)
        {
            // Any resolved hit starts the clock, including blocked or zero-damage ones.
            BeginMeasurementIfNeeded();

            // Factions other than Player and Enemy fall through both switches and are not counted.
            switch (resolution.SourceFaction)
            {
                case CombatFaction.Player:
                    allyDamage += resolution.AppliedDamage;
                    break;
                case CombatFaction.Enemy:
                    enemyDamage += resolution.AppliedDamage;
                    break;
            }

            switch (resolution.TargetFaction)
            {
                case CombatFaction.Player:
                    allyIncomingHits++;
                    if (resolution.WasBlocked)
                    {
                        allyBlockedHits++;
                    }
                    break;
                case CombatFaction.Enemy:
                    enemyIncomingHits++;
                    if (resolution.WasBlocked)
                    {
                        enemyBlockedHits++;
                    }
                    break;
            }

            // If the outcome was decided before any contact, HandleOutcomeChanged left the end
            // unset. It is then closed on the same hit that started the clock, so the duration
            // stays zero.
            if (director != null && director.Outcome != TeamBattleOutcome.InProgress && measurementEndedAt < 0f)
            {
                measurementEndedAt = Time.time;
            }
        }

        private void HandleHitEventResolved(AttackHitEventResolution resolution)
        {
            // Negative counts are clamped to zero. A count of 3 adds one hit event, 3 targets and
            // one multi-target event, while a count of 1 adds no multi-target event.
            int targetCount = Mathf.Max(0, resolution.TargetCount);
            switch (resolution.SourceFaction)
            {
                case CombatFaction.Player:
                    allyHitEvents++;
                    allyTargetsHit += targetCount;
                    if (targetCount > 1)
                    {
                        allyMultiTargetEvents++;
                    }
                    break;
                case CombatFaction.Enemy:
                    enemyHitEvents++;
                    enemyTargetsHit += targetCount;
                    if (targetCount > 1)
                    {
                        enemyMultiTargetEvents++;
                    }
                    break;
            }
        }

        private void HandleOutcomeChanged(TeamBattleOutcome outcome)
        {
            // Only the first decided outcome after contact freezes the end time; later outcome
            // changes do not move it.
            if (outcome != TeamBattleOutcome.InProgress && firstContactAt >= 0f && measurementEndedAt < 0f)
            {
                measurementEndedAt = Time.time;
            }
        }

        private void RefreshActiveAttackers()
        {
            int playerAttackers = 0;
            int enemyAttackers = 0;

            if (registry != null)
            {
                foreach (SimpleMeleeBrain2D brain in registry.Units)
                {
                    // A unit counts only if it has both components and its attack runner reports
                    // IsBusy. Its faction is read from the defense.
                    if (brain == null || brain.Defense == null || brain.AttackRunner == null || !brain.AttackRunner.IsBusy)
                    {
                        continue;
                    }

                    if (brain.Defense.Faction == CombatFaction.Player)
                    {
                        playerAttackers++;
                    }
                    else if (brain.Defense.Faction == CombatFaction.Enemy)
                    {
                        enemyAttackers++;
                    }
                }
            }

            AllyActiveAttackers = playerAttackers;
            EnemyActiveAttackers = enemyAttackers;
        }

        private void BeginMeasurementIfNeeded()
        {
            if (firstContactAt < 0f)
            {
                firstContactAt = Time.time;
            }
        }

        private float ResolveMeasurementDuration()
        {
            if (firstContactAt < 0f)
            {
                return 0f;
            }

            // While unfinished, the window keeps growing with Time.time. Example: contact at 5 s
            // and an end at 17 s gives 12 s.
            float end = measurementEndedAt >= 0f ? measurementEndedAt : Time.time;
            return Mathf.Max(0f, end - firstContactAt);
        }

        private float ResolveDamagePerSecond(float damage)
        {
            float duration = ResolveMeasurementDuration();
            // Windows of 0.1 s or less return 0 rather than dividing by a tiny duration.
            return duration > 0.1f ? damage / duration : 0f;
        }

        private static float ResolveAverage(int total, int count)
        {
            // A zero count returns 0 instead of dividing by zero.
            return count > 0 ? (float)total / count : 0f;
        }

        private static float ResolveRate(int numerator, int denominator)
        {
            // A zero denominator returns 0, so a side that has taken no hits reports a 0 block
            // rate.
            return denominator > 0 ? (float)numerator / denominator : 0f;
        }

        /// <summary>
        /// Only the counters and timestamps are cleared; subscriptions are left as they are, so
        /// Configure pairs this with Unsubscribe and Subscribe.
        /// </summary>
        private void ResetMetrics()
        {
            firstContactAt = -1f;
            measurementEndedAt = -1f;
            allyDamage = 0f;
            enemyDamage = 0f;
            allyHitEvents = 0;
            enemyHitEvents = 0;
            allyTargetsHit = 0;
            enemyTargetsHit = 0;
            allyMultiTargetEvents = 0;
            enemyMultiTargetEvents = 0;
            allyIncomingHits = 0;
            enemyIncomingHits = 0;
            allyBlockedHits = 0;
            enemyBlockedHits = 0;
            AllyActiveAttackers = 0;
            EnemyActiveAttackers = 0;
        }
    }
}
