using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Runs a real-time team battle over the units of a registry. Each frame it refreshes the
    /// spatial index and slot occupancy, picks every unit's target and engagement slot, spreads
    /// allies apart, counts the battle's figures and decides its outcome. It runs after the
    /// registry (-90) and slot system (-80) and before path requests (-60) and the brains (0).
    /// </summary>
    [DefaultExecutionOrder(-70)]
    [DisallowMultipleComponent]
    public sealed class TeamCombatDirector2D : MonoBehaviour
    {
        /// <summary>
        /// A unit at or above this share of its Resolve threshold counts as near stagger.
        /// </summary>
        private const float HighStaggerPressure = 0.75f;

        [SerializeField] private CombatUnitRegistry2D registry;
        [SerializeField] private EngagementSlotSystem2D slotSystem;
        [SerializeField] private PathRequestManager2D pathRequests;

        [SerializeField, Min(0.05f)] private float targetReassignmentInterval = 0.18f;
        [SerializeField, Min(0f)] private float targetStickiness = 2.25f;
        [SerializeField, Min(0f)] private float attackerPressurePenalty = 5f;
        [SerializeField, Min(1)] private int preferredMaximumAttackers = 2;
        [SerializeField, Min(0.1f)] private float separationRadius = 0.9f;
        [SerializeField, Min(0f)] private float separationWeight = 0.85f;

        /// <summary>
        /// Every unit seen in the battle, dead ones included, so totals and counters keep them.
        /// </summary>
        private readonly HashSet<SimpleMeleeBrain2D> knownUnits = new HashSet<SimpleMeleeBrain2D>();
        private readonly Dictionary<SimpleMeleeBrain2D, (Vector2 center, float radius)> commandAttackAreas =
            new Dictionary<SimpleMeleeBrain2D, (Vector2 center, float radius)>();
        private readonly List<SimpleMeleeBrain2D> unitBuffer = new List<SimpleMeleeBrain2D>();
        private readonly List<SimpleMeleeBrain2D> nearbyBuffer = new List<SimpleMeleeBrain2D>();
        private readonly List<SimpleMeleeBrain2D> removalBuffer = new List<SimpleMeleeBrain2D>();
        private float nextReassignmentAt;

        public event Action<TeamBattleOutcome> OutcomeChanged;

        public TeamBattleOutcome Outcome { get; private set; } = TeamBattleOutcome.InProgress;
        /// <summary>
        /// Seconds of battle while the outcome is undecided.
        /// </summary>
        public float ElapsedTime { get; private set; }
        /// <summary>
        /// While set, a turn-based owner runs the battle: the director does nothing per frame and
        /// waits for RefreshTurnOutcome.
        /// </summary>
        public bool TurnControlled { get; set; }

        public int AliveAllies { get; private set; }
        public int AliveEnemies { get; private set; }
        public int TotalAllies { get; private set; }
        public int TotalEnemies { get; private set; }
        public int NavigatingUnits { get; private set; }
        public int AligningUnits { get; private set; }
        public int EngagedUnits { get; private set; }
        public int ActiveResolveUnits { get; private set; }
        public int HighStaggerPressureUnits { get; private set; }
        public int TotalResolveActivations { get; private set; }
        public int TotalAttackInterruptions { get; private set; }
        public int TotalArmorBreaks { get; private set; }

        public int ActiveEngagements => slotSystem != null ? slotSystem.ActiveLinkCount : 0;
        public int IncompatibleMutualPairs => slotSystem != null ? slotSystem.IncompatibleMutualPairCount : 0;
        public int SpatiallyOccupiedSlots => slotSystem != null ? slotSystem.SpatiallyOccupiedSlotCount : 0;
        public int SpatialOccupancyConflicts => slotSystem != null ? slotSystem.SpatialOccupancyConflictCount : 0;
        public int PendingPathRequests => pathRequests != null ? pathRequests.PendingRequestCount : 0;
        public int PathsCompletedLastFrame => pathRequests != null ? pathRequests.PathsCompletedLastFrame : 0;
        public int PathsFailedLastFrame => pathRequests != null ? pathRequests.PathsFailedLastFrame : 0;
        public bool HasAnyCommandAttackAreas => commandAttackAreas.Count > 0;

        public void ConfigureServices(
            CombatUnitRegistry2D unitRegistry,
            EngagementSlotSystem2D engagementSlots,
            PathRequestManager2D pathRequestManager)
        {
            if (registry != null)
            {
                registry.UnitRemoved -= HandleUnitRemoved;
            }

            registry = unitRegistry;
            slotSystem = engagementSlots;
            pathRequests = pathRequestManager;
            if (registry != null)
            {
                registry.UnitRemoved += HandleUnitRemoved;
            }
        }

        public void Configure(
            float reassignmentInterval,
            float stickiness,
            float pressurePenalty,
            int maximumAttackers,
            float spacingRadius,
            float spacingWeight)
        {
            // The floors match the serialized minimums.
            targetReassignmentInterval = Mathf.Max(0.05f, reassignmentInterval);
            targetStickiness = Mathf.Max(0f, stickiness);
            attackerPressurePenalty = Mathf.Max(0f, pressurePenalty);
            preferredMaximumAttackers = Mathf.Max(1, maximumAttackers);
            separationRadius = Mathf.Max(0.1f, spacingRadius);
            separationWeight = Mathf.Max(0f, spacingWeight);
        }

        /// <summary>
        /// Runs a full pass now, with every unit's target chosen afresh, and decides the outcome
        /// from the current roster.
        /// </summary>
        public void ForceRefresh()
        {
            nextReassignmentAt = 0f;
            RefreshBattle();
        }

        /// <summary>
        /// Reopens a decided battle for the units registered since, such as the next siege wave.
        /// </summary>
        public void BeginNextEngagement()
        {
            SetOutcome(TeamBattleOutcome.InProgress);
            ForceRefresh();
        }

        /// <summary>
        /// The members engage only enemies within radius of center, until none is left there.
        /// </summary>
        public void SetCommandAttackArea(IEnumerable<SimpleMeleeBrain2D> members, Vector2 center, float radius)
        {
            foreach (SimpleMeleeBrain2D member in members)
            {
                commandAttackAreas[member] = (center, radius);
            }

            // The members take their targets inside the area on the next pass.
            nextReassignmentAt = 0f;
        }

        public void ClearCommandAttackAreas(IEnumerable<SimpleMeleeBrain2D> members)
        {
            foreach (SimpleMeleeBrain2D member in members)
            {
                commandAttackAreas.Remove(member);
            }
        }

        /// <summary>
        /// Takes the result a turn-based owner decided. The given units are counted whether or not
        /// their brains are still enabled, since the owner switched them off.
        /// </summary>
        public void RefreshTurnOutcome(IEnumerable<SimpleMeleeBrain2D> units, TeamBattleOutcome outcome)
        {
            int allies = 0;
            int enemies = 0;
            foreach (SimpleMeleeBrain2D unit in units)
            {
                if (unit == null || unit.Defense == null)
                {
                    continue;
                }

                knownUnits.Add(unit);
                if (unit.Defense.IsDead)
                {
                    continue;
                }

                if (unit.Defense.Faction == CombatFaction.Player)
                {
                    allies++;
                }
                else if (unit.Defense.Faction == CombatFaction.Enemy)
                {
                    enemies++;
                }
            }

            AliveAllies = allies;
            AliveEnemies = enemies;
            CountTotals();
            SetOutcome(outcome);
        }

        private void Update()
        {
            if (TurnControlled)
            {
                return;
            }

            if (Outcome == TeamBattleOutcome.InProgress)
            {
                ElapsedTime += Time.deltaTime;
            }

            RefreshBattle();
        }

        private void OnDestroy()
        {
            if (registry != null)
            {
                registry.UnitRemoved -= HandleUnitRemoved;
            }
        }

        private void RefreshBattle()
        {
            if (registry == null)
            {
                return;
            }

            registry.RefreshSpatialIndex();
            slotSystem?.RefreshSpatialOccupancy(registry);
            unitBuffer.Clear();
            unitBuffer.AddRange(registry.Units);
            PruneCommandAttackAreas();

            bool reassignAll = Time.time >= nextReassignmentAt;
            if (reassignAll)
            {
                nextReassignmentAt = Time.time + targetReassignmentInterval;
            }

            foreach (SimpleMeleeBrain2D unit in unitBuffer)
            {
                if (!IsAlive(unit))
                {
                    continue;
                }

                knownUnits.Add(unit);
                // Between passes only units that lost their target are given a new one.
                if (reassignAll || !unit.HasValidTarget)
                {
                    AssignTarget(unit);
                }

                unit.SetSteeringOffset(ResolveSeparation(unit));
            }

            slotSystem?.ReconcileMutualPairs();
            CountUnits();
            if (Outcome == TeamBattleOutcome.InProgress)
            {
                SetOutcome(AliveAllies == 0 && AliveEnemies == 0 ? TeamBattleOutcome.Draw
                    : AliveEnemies == 0 ? TeamBattleOutcome.AlliesWon
                    : AliveAllies == 0 ? TeamBattleOutcome.EnemiesWon
                    : TeamBattleOutcome.InProgress);
            }
        }

        private void AssignTarget(SimpleMeleeBrain2D unit)
        {
            if (unit.IsCommandMovementActive)
            {
                // A commanded unit keeps its order unless it may be drawn into combat and an enemy
                // comes within its interception distance.
                if (!unit.CommandMovementInterruptibleByCombat
                    || !HasEnemyWithin(unit, unit.CommandInterceptionDistance))
                {
                    return;
                }

                unit.ClearCommandMovement();
            }

            SimpleMeleeBrain2D target = SelectTarget(unit);
            if (target == null)
            {
                return;
            }

            if (slotSystem != null && slotSystem.TryReserve(unit, target, out EngagementLink2D link))
            {
                unit.AssignEngagement(link);
            }
            else
            {
                // With no free slot the unit pursues the target directly.
                unit.SetTarget(target.transform);
            }
        }

        /// <summary>
        /// The lowest score wins: distance, less the stickiness for the current target, plus the
        /// pressure penalty once the target has its preferred number of attackers (2 by default)
        /// or no slot is left for this unit. A unit with an attack area picks only inside it.
        /// </summary>
        private SimpleMeleeBrain2D SelectTarget(SimpleMeleeBrain2D unit)
        {
            bool restricted = commandAttackAreas.TryGetValue(unit, out (Vector2 center, float radius) area);
            Vector2 position = unit.transform.position;
            SimpleMeleeBrain2D best = null;
            float bestScore = float.PositiveInfinity;
            foreach (SimpleMeleeBrain2D candidate in unitBuffer)
            {
                if (!IsHostile(unit, candidate)
                    || restricted && !IsInside(candidate, area))
                {
                    continue;
                }

                float score = Vector2.Distance(position, candidate.transform.position);
                if (unit.Target == candidate.transform)
                {
                    score -= targetStickiness;
                }

                if (slotSystem != null)
                {
                    int attackers = slotSystem.GetReservationCount(candidate, unit);
                    if (attackers >= preferredMaximumAttackers)
                    {
                        score += attackerPressurePenalty * (attackers - preferredMaximumAttackers + 1);
                    }

                    if (!slotSystem.HasAvailableSlot(unit, candidate))
                    {
                        score += attackerPressurePenalty;
                    }
                }

                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        private bool HasEnemyWithin(SimpleMeleeBrain2D unit, float radius)
        {
            registry.QueryNearby(unit.transform.position, radius, nearbyBuffer);
            foreach (SimpleMeleeBrain2D candidate in nearbyBuffer)
            {
                if (IsHostile(unit, candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each ally within the radius pushes away in proportion to how close it is: at half the
        /// radius the push is 0.5 before the weight. The brain clamps the sum to length 1.
        /// </summary>
        private Vector2 ResolveSeparation(SimpleMeleeBrain2D unit)
        {
            registry.QueryNearby(unit.transform.position, separationRadius, nearbyBuffer);
            Vector2 push = Vector2.zero;
            foreach (SimpleMeleeBrain2D other in nearbyBuffer)
            {
                if (other == unit || other.Defense.Faction != unit.Defense.Faction)
                {
                    continue;
                }

                Vector2 away = unit.transform.position - other.transform.position;
                float distance = away.magnitude;
                // Bodies on the same point give no direction to push along.
                if (distance > 0.0001f)
                {
                    push += away / distance * (1f - distance / separationRadius);
                }
            }

            return push * separationWeight;
        }

        private void PruneCommandAttackAreas()
        {
            removalBuffer.Clear();
            foreach (KeyValuePair<SimpleMeleeBrain2D, (Vector2 center, float radius)> pair in commandAttackAreas)
            {
                if (!IsAlive(pair.Key) || !HasEnemyInside(pair.Key, pair.Value))
                {
                    removalBuffer.Add(pair.Key);
                }
            }

            foreach (SimpleMeleeBrain2D member in removalBuffer)
            {
                commandAttackAreas.Remove(member);
            }
        }

        private bool HasEnemyInside(SimpleMeleeBrain2D member, (Vector2 center, float radius) area)
        {
            foreach (SimpleMeleeBrain2D candidate in unitBuffer)
            {
                if (IsHostile(member, candidate) && IsInside(candidate, area))
                {
                    return true;
                }
            }

            return false;
        }

        private void CountUnits()
        {
            int allies = 0, enemies = 0, navigating = 0, aligning = 0, engaged = 0, resolve = 0, staggered = 0;
            foreach (SimpleMeleeBrain2D unit in unitBuffer)
            {
                if (!IsAlive(unit))
                {
                    continue;
                }

                if (unit.Defense.Faction == CombatFaction.Player) allies++;
                else if (unit.Defense.Faction == CombatFaction.Enemy) enemies++;
                if (unit.EngagementState == MeleeEngagementState.Navigating) navigating++;
                else if (unit.EngagementState == MeleeEngagementState.Aligning) aligning++;
                else if (unit.EngagementState == MeleeEngagementState.Engaged) engaged++;
                if (unit.Defense.IsResolveActive) resolve++;
                if (unit.Defense.NormalizedStaggerPressure >= HighStaggerPressure) staggered++;
            }

            AliveAllies = allies;
            AliveEnemies = enemies;
            NavigatingUnits = navigating;
            AligningUnits = aligning;
            EngagedUnits = engaged;
            ActiveResolveUnits = resolve;
            HighStaggerPressureUnits = staggered;
            CountTotals();
        }

        private void CountTotals()
        {
            int allies = 0, enemies = 0, activations = 0, interruptions = 0, armorBreaks = 0;
            foreach (SimpleMeleeBrain2D unit in knownUnits)
            {
                // Destroyed units compare equal to null and drop out of the totals.
                if (unit == null || unit.Defense == null)
                {
                    continue;
                }

                if (unit.Defense.Faction == CombatFaction.Player) allies++;
                else if (unit.Defense.Faction == CombatFaction.Enemy) enemies++;
                activations += unit.Defense.ResolveActivationCount;
                interruptions += unit.Defense.InterruptedAttackCount;
                armorBreaks += unit.Defense.ArmorBreakReceivedCount;
            }

            TotalAllies = allies;
            TotalEnemies = enemies;
            TotalResolveActivations = activations;
            TotalAttackInterruptions = interruptions;
            TotalArmorBreaks = armorBreaks;
        }

        private void SetOutcome(TeamBattleOutcome outcome)
        {
            if (Outcome == outcome)
            {
                return;
            }

            Outcome = outcome;
            OutcomeChanged?.Invoke(outcome);
        }

        private void HandleUnitRemoved(SimpleMeleeBrain2D unit)
        {
            // Frees the slots the unit held or was held in, so engagement counts drop with it.
            slotSystem?.ReleaseAllFor(unit);
            commandAttackAreas.Remove(unit);
        }

        private static bool IsInside(SimpleMeleeBrain2D unit, (Vector2 center, float radius) area)
        {
            return ((Vector2)unit.transform.position - area.center).sqrMagnitude <= area.radius * area.radius;
        }

        /// <summary>
        /// Matches the brain's own test: a living unit of another faction that is not neutral.
        /// </summary>
        private static bool IsHostile(SimpleMeleeBrain2D unit, SimpleMeleeBrain2D candidate)
        {
            return IsAlive(candidate)
                && candidate.Defense.Faction != unit.Defense.Faction
                && candidate.Defense.Faction != CombatFaction.Neutral;
        }

        private static bool IsAlive(SimpleMeleeBrain2D brain)
        {
            return brain != null && brain.isActiveAndEnabled && brain.Defense != null && !brain.Defense.IsDead;
        }
    }
}
