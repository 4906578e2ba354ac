/*
 * Drives one enemy unit along its lane toward the village once BeginAssault has armed it. Each
 * frame it first lands any queued hit, then checks whether the unit has crossed breachX. If not,
 * it picks the closest live structure roughly ahead within its lane band, steers the melee brain
 * toward it, and starts an attack when in range. Damage is queued in pendingDamageTarget, so only
 * one hit is outstanding at a time and it lands damageDelay seconds later. Crossing breachX
 * reports to the flow once and deactivates the object.
 */
using System.Collections.Generic;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Siege
{
    /// <summary>
    /// Keeps one enemy committed to its lane until it breaches the village or is destroyed.
    /// It reuses the ordinary pathing/combat brain and attacks only the nearest barrier ahead of it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SiegeAssaultAgent2D : MonoBehaviour
    {
        [SerializeField] SimpleMeleeBrain2D brain;
        [SerializeField] UnitDefense2D defense;
        [SerializeField] AttackRunner2D attackRunner;
        [SerializeField][Min(0.1f)] float structureAttackRange = 0.9f;
        [SerializeField][Min(1f)] float structureDamage = 22f;
        [SerializeField][Min(0.05f)] float damageDelay = 0.28f;
        SiegeBattleFlow2D flow;
        IReadOnlyList<DefenseStructure2D> structures;
        DefenseStructure2D targetStructure;
        /// <summary>
        /// The structure captured when an attack started. While it is non-null, no new attack is
        /// started, so at most one hit is queued.
        /// </summary>
        DefenseStructure2D pendingDamageTarget;
        float breachX;
        float pendingDamageAt;
        bool assaulting;
        bool breachReported;

        public bool IsAlive
        {
            // A unit that has breached counts as not alive even though its defense is intact, and
            // this also stops Update from running again.
            get { return defense != null && !defense.IsDead && !breachReported; }
        }

        void Awake()
        {
            ResolveReferences();
        }

        void OnDisable()
        {
            // Releases the brain's commanded movement whenever this component is disabled, so the
            // brain is not left holding a stale lane direction.
            brain?.ClearCommandMovement();
        }

        void Update()
        {
            if (!assaulting || !IsAlive) return;

            // Runs before the breach check so that a hit due this frame lands before the unit can
            // deactivate itself.
            ApplyPendingDamage();
            if (transform.position.x >= breachX)
            {
                breachReported = true;
                brain.ClearCommandMovement();
                flow?.RegisterBreach(this);
                gameObject.SetActive(false);
                return;
            }

            // Retargets only when the current target is gone or destroyed, so a closer blocker
            // appearing later does not steal focus.
            if (targetStructure == null || targetStructure.IsDestroyed)
                targetStructure = FindBlockingStructure();
            if (targetStructure == null)
            {
                // With no blocker left, the unit marches straight right toward the breach line.
                brain.SetCommandMovement(Vector2.right);
                return;
            }

            Vector2 toTarget = (Vector2)targetStructure.transform.position - (Vector2)transform.position;
            // With range 0.9, an offset of (1.2, 0) keeps moving, while (0.6, 0.3), with a
            // magnitude of about 0.67, stops and attacks.
            if (toTarget.magnitude > structureAttackRange)
            {
                brain.SetCommandMovement(toTarget.normalized);
                return;
            }

            brain.SetCommandMovement(Vector2.zero);
            if (pendingDamageTarget == null && attackRunner.TryStartAttack(0))
            {
                pendingDamageTarget = targetStructure;
                pendingDamageAt = Time.time + damageDelay;
            }
        }

        public void BeginAssault(SiegeBattleFlow2D battleFlow,
            IReadOnlyList<DefenseStructure2D> defensiveStructures, float villageBreachX)
        {
            ResolveReferences();
            flow = battleFlow;
            structures = defensiveStructures;
            breachX = villageBreachX;
            breachReported = false;
            // A unit that is already dead when the assault begins never starts assaulting.
            assaulting = IsAlive;
            targetStructure = null;
            pendingDamageTarget = null;
            brain?.SetTarget(null);
        }

        void ApplyPendingDamage()
        {
            if (pendingDamageTarget == null || Time.time < pendingDamageAt) return;
            DefenseStructure2D target = pendingDamageTarget;
            pendingDamageTarget = null;
            // Checks again because the target may have been destroyed during the delay.
            if (target != null && !target.IsDestroyed)
                target.ReceiveSiegeDamage(structureDamage, CombatFaction.Enemy);
        }

        DefenseStructure2D FindBlockingStructure()
        {
            if (structures == null) return null;
            DefenseStructure2D best = null;
            float bestScore = float.PositiveInfinity;
            Vector2 position = transform.position;
            foreach (DefenseStructure2D candidate in structures)
            {
                if (candidate == null || candidate.IsDestroyed) continue;
                Vector2 offset = (Vector2)candidate.transform.position - position;
                // Lanes are narrow; horizontal distance dominates. The small lateral allowance
                // prevents slight overlap from making a blocker unreachable.
                if (offset.x < -0.25f || Mathf.Abs(offset.y) > 0.8f) continue;
                // Vertical offset is weighted fourfold. An offset of (2, 0) scores 4, and (1, 0.6)
                // scores 1 + 1.44 = 2.44 and wins.
                float score = offset.x * offset.x + offset.y * offset.y * 4f;
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best;
        }

        void ResolveReferences()
        {
            // Needed because SpawnEnemyWaves adds this component at runtime with empty serialized
            // fields, so references come from the same GameObject.
            if (brain == null) brain = GetComponent<SimpleMeleeBrain2D>();
            if (defense == null) defense = GetComponent<UnitDefense2D>();
            if (attackRunner == null) attackRunner = GetComponent<AttackRunner2D>();
        }
    }
}
