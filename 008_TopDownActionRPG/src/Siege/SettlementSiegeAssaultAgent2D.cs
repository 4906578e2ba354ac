/*
 * Makes an enemy unit a siege attacker that heads for the nearest intact home and damages it,
 * switching to any structure that stands close to the straight line in between. BeginAssault
 * supplies the structure and housing lists and starts the assault. Update then steers the unit
 * through the brain's command movement until it is in range, starts an attack, and applies
 * structure damage after a delay so the hit follows the swing. While the brain has a valid unit
 * target, structure work pauses and any queued hit is dropped.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Siege
{
    [DisallowMultipleComponent]
    public sealed class SettlementSiegeAssaultAgent2D : MonoBehaviour
    {
        /// <summary>
        /// Range is measured to the closest point of the structure's enabled collider, not to its
        /// centre.
        /// </summary>
        [SerializeField, Min(0.1f)] private float structureAttackRange = 0.95f;
        [SerializeField, Min(1f)] private float structureDamage = 22f;
        /// <summary>
        /// Seconds between starting an attack and the structure taking damage.
        /// </summary>
        [SerializeField, Min(0.05f)] private float damageDelay = 0.28f;
        [SerializeField] private SimpleMeleeBrain2D brain;
        [SerializeField] private UnitDefense2D defense;
        [SerializeField] private AttackRunner2D attackRunner;

        private IReadOnlyList<DefenseStructure2D> structures;
        private IReadOnlyList<DefenseStructure2D> homes;
        private DefenseStructure2D target;
        /// <summary>
        /// At most one hit is queued at a time; pendingDamageAt is the Time.time at which it lands.
        /// </summary>
        private DefenseStructure2D pendingDamageTarget;
        private float pendingDamageAt;
        /// <summary>
        /// Set only by BeginAssault, and only if the unit is alive at that moment.
        /// </summary>
        private bool assaulting;

        /// <summary>
        /// False when no UnitDefense2D was found.
        /// </summary>
        public bool IsAlive => defense != null && !defense.IsDead;

        private void Awake() => ResolveReferences();

        private void OnDisable() => brain?.ClearCommandMovement();

        private void Update()
        {
            if (!assaulting || !IsAlive) return;
            // Fighting units takes priority, and a queued structure hit is cancelled rather than
            // delivered later.
            if (brain != null && brain.HasValidTarget)
            {
                pendingDamageTarget = null;
                return;
            }
            ApplyPendingDamage();
            // A target is re-picked only when the current one is gone or destroyed, so the agent
            // does not switch homes as distances change.
            if (target == null || target.IsDestroyed) target = FindTarget();
            if (target == null)
            {
                brain?.SetCommandMovement(Vector2.zero);
                return;
            }
            var offset = ResolveTargetOffset(target);
            // Out of range, a structure lying on the way is attacked first.
            if (offset.magnitude > structureAttackRange)
            {
                var blocker = FindBlockingStructure(target);
                if (blocker != null)
                {
                    target = blocker;
                    offset = ResolveTargetOffset(target);
                }
            }
            if (offset.magnitude > structureAttackRange)
            {
                brain?.SetCommandMovement(offset.normalized);
                return;
            }
            brain?.SetCommandMovement(Vector2.zero);
            // A new swing starts only when no hit is queued and the attack runner is idle or
            // absent.
            if (pendingDamageTarget == null && (attackRunner == null || !attackRunner.IsBusy))
            {
                attackRunner?.TryStartAttack(0);
                pendingDamageTarget = target;
                pendingDamageAt = Time.time + damageDelay;
            }
        }

        /// <summary>
        /// Damage is clamped to at least 1.
        /// </summary>
        public void ConfigureDamage(float damage) => structureDamage = Mathf.Max(1f, damage);

        public void BeginAssault(
            IReadOnlyList<DefenseStructure2D> allStructures,
            IReadOnlyList<DefenseStructure2D> housingTargets)
        {
            ResolveReferences();
            structures = allStructures;
            homes = housingTargets;
            target = null;
            pendingDamageTarget = null;
            assaulting = IsAlive;
            brain?.SetTarget(null);
            brain?.ConfigureCommandInterception(true, 9f);
        }

        private DefenseStructure2D FindTarget()
        {
            if (homes == null) return null;
            var origin = (Vector2)transform.position;
            // Picks the nearest intact home by squared distance; null when none remain, which
            // stops movement in Update.
            return homes.Where(home => home != null && !home.IsDestroyed)
                .OrderBy(home => Vector2.SqrMagnitude((Vector2)home.transform.position - origin))
                .FirstOrDefault();
        }

        private DefenseStructure2D FindBlockingStructure(DefenseStructure2D housingTarget)
        {
            if (structures == null || housingTarget == null) return null;
            var origin = (Vector2)transform.position;
            var segment = (Vector2)housingTarget.transform.position - origin;
            float segmentSqr = segment.sqrMagnitude;
            DefenseStructure2D blocker = null;
            float nearestProgress = float.PositiveInfinity;
            // A home closer than 0.1 units (squared 0.01) leaves no path to block.
            if (segmentSqr <= 0.01f) return null;
            foreach (var structure in structures)
            {
                if (structure == null || structure == housingTarget || structure.IsDestroyed) continue;
                var position = (Vector2)structure.transform.position;
                // progress is the structure's projection onto the path, from 0 at the agent to 1
                // at the home. Agent at (0,0), home at (10,0) and structure at (4,1) give 40 / 100
                // = 0.4, a nearest point of (4,0) and a distance of 1, so the structure qualifies.
                float progress = Mathf.Clamp01(Vector2.Dot(position - origin, segment) / segmentSqr);
                // Structures beside the agent or right at the home are ignored.
                if (progress <= 0.01f || progress >= 0.98f) continue;
                var nearestPoint = origin + segment * progress;
                // Among structures within 1.15 units of the line, the one earliest along the path
                // wins.
                if (Vector2.Distance(position, nearestPoint) > 1.15f || progress >= nearestProgress) continue;
                nearestProgress = progress;
                blocker = structure;
            }
            return blocker;
        }

        private Vector2 ResolveTargetOffset(DefenseStructure2D structure)
        {
            if (structure == null) return Vector2.zero;
            var origin = (Vector2)transform.position;
            var collider = structure.GetComponentInChildren<Collider2D>();
            // A disabled or absent collider falls back to the structure's position.
            var point = collider != null && collider.enabled ? collider.ClosestPoint(origin) : (Vector2)structure.transform.position;
            return point - origin;
        }

        private void ApplyPendingDamage()
        {
            if (pendingDamageTarget == null || Time.time < pendingDamageAt) return;
            var structure = pendingDamageTarget;
            // The queue is cleared before the hit is applied, so a destroyed target simply drops
            // its hit.
            pendingDamageTarget = null;
            if (structure != null && !structure.IsDestroyed) structure.ReceiveSiegeDamage(structureDamage, CombatFaction.Enemy);
        }

        private void ResolveReferences()
        {
            // Assigned references are kept; only missing ones are looked up on the same object.
            if (brain == null) brain = GetComponent<SimpleMeleeBrain2D>();
            if (defense == null) defense = GetComponent<UnitDefense2D>();
            if (attackRunner == null) attackRunner = GetComponent<AttackRunner2D>();
        }
    }
}
