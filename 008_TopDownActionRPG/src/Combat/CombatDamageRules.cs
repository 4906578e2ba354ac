/*
 * Three immutable value types carry combat hit data: DamageInfo describes one incoming hit,
 * CombatHitResolution records the outcome of applying a hit to a target, and
 * AttackHitEventResolution records how many targets one hit event reached. Every value is set once
 * in a constructor and exposed only through get-only properties, so a copy can be passed around
 * freely without any receiver changing what another sees.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    public readonly struct DamageInfo
    {
        /// <summary>
        /// Full form: the caller gives the combo sequence and the index of the hit event inside the
        /// attack separately from the attack sequence. breaksResolve is optional and is false
        /// unless passed.
        /// </summary>
        public DamageInfo(
            GameObject source,
            int attackSequence,
            int comboSequence,
            int hitEventIndex,
            CombatFaction sourceFaction,
            float amount,
            Vector2 hitPoint,
            Vector2 direction,
            float knockback,
            float hitStun,
            bool breaksResolve = false)
        {
            Source = source;
            AttackSequence = attackSequence;
            ComboSequence = comboSequence;
            HitEventIndex = hitEventIndex;
            SourceFaction = sourceFaction;
            Amount = amount;
            HitPoint = hitPoint;
            Direction = direction;
            Knockback = knockback;
            HitStun = hitStun;
            BreaksResolve = breaksResolve;
        }

        /// <summary>
        /// Short form for single-hit attacks: it forwards to the full constructor with
        /// ComboSequence set to attackSequence and HitEventIndex set to 0. For example,
        /// attackSequence 5 gives AttackSequence 5, ComboSequence 5, HitEventIndex 0.
        /// </summary>
        public DamageInfo(
            GameObject source,
            int attackSequence,
            CombatFaction sourceFaction,
            float amount,
            Vector2 hitPoint,
            Vector2 direction,
            float knockback,
            float hitStun,
            bool breaksResolve = false)
            : this(source, attackSequence, attackSequence, 0, sourceFaction, amount, hitPoint, direction, knockback, hitStun, breaksResolve)
        {
        }

        public GameObject Source { get; }
        public int AttackSequence { get; }
        public int ComboSequence { get; }
        public int HitEventIndex { get; }
        public CombatFaction SourceFaction { get; }
        public float Amount { get; }
        public Vector2 HitPoint { get; }
        public Vector2 Direction { get; }
        public float Knockback { get; }
        public float HitStun { get; }
        public bool BreaksResolve { get; }
    }

    /// <summary>
    /// Outcome of one hit against one target: both factions, the damage actually applied (which may
    /// differ from DamageInfo.Amount), whether it was blocked, and the DamageResult value.
    /// </summary>
    public readonly struct CombatHitResolution
    {
        public CombatHitResolution(
            CombatFaction sourceFaction,
            CombatFaction targetFaction,
            float appliedDamage,
            bool wasBlocked,
            DamageResult result)
        {
            SourceFaction = sourceFaction;
            TargetFaction = targetFaction;
            AppliedDamage = appliedDamage;
            WasBlocked = wasBlocked;
            Result = result;
        }

        public CombatFaction SourceFaction { get; }
        public CombatFaction TargetFaction { get; }
        public float AppliedDamage { get; }
        public bool WasBlocked { get; }
        public DamageResult Result { get; }
    }

    /// <summary>
    /// Summary of one attack hit event: the attacker's faction and how many targets the event
    /// reached.
    /// </summary>
    public readonly struct AttackHitEventResolution
    {
        public AttackHitEventResolution(CombatFaction sourceFaction, int targetCount)
        {
            SourceFaction = sourceFaction;
            TargetCount = targetCount;
        }

        public CombatFaction SourceFaction { get; }
        public int TargetCount { get; }
    }
}
