/*
 * Turns a Health2D death into a one-time structure destruction. When the health component raises
 * Died, the structure switches off every child navigation obstacle, collider and renderer, raises
 * Destroyed, and can destroy its GameObject after a delay. Siege damage gets through only when it
 * is positive, comes from the Enemy faction, and the structure is still alive. The restore methods
 * bring back a saved health fraction or full health, and show or hide the blocking parts and
 * visuals to match. A destructionHandled flag is shared by all these paths and keeps death
 * handling from running twice until a restore or Configure clears it.
 */
using System;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Buildings.Defense
{
    /// <summary>Shared destructible state for Wall, Gate, and Watchtower.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health2D))]
    public sealed class DefenseStructure2D : MonoBehaviour
    {
        [SerializeField] private Health2D health;
        [SerializeField] private bool removeAfterDestruction = true;
        [SerializeField, Min(0f)] private float removalDelay = 0.2f;
        /// <summary>
        /// Set once a death has been processed. Configure and RestoreFull clear it, and
        /// RestoreNormalized sets it from the restored health state.
        /// </summary>
        private bool destructionHandled;

        public Health2D Health => health;
        /// <summary>
        /// A missing health component counts as destroyed, so callers treat an unconfigured
        /// structure as gone.
        /// </summary>
        public bool IsDestroyed => health == null || health.IsDead;
        public float NormalizedHealth => health == null ? 0f : health.Normalized;
        public event Action<DefenseStructure2D> Destroyed;

        private void Awake()
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }
        }

        /// <summary>
        /// The subscription follows the enabled state, so a disabled structure ignores deaths.
        /// Subscribe also resolves the health reference if Awake has not.
        /// </summary>
        private void OnEnable() { Subscribe(); }
        private void OnDisable() { Unsubscribe(); }

        public void Configure(float maximumHealth, bool destroyObjectAfterDestruction = true)
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            health.Configure(maximumHealth);
            removeAfterDestruction = destroyObjectAfterDestruction;
            // Resets the once-only guard so a reconfigured structure can be destroyed again.
            destructionHandled = false;
        }

        public DamageResult ReceiveSiegeDamage(float amount, CombatFaction sourceFaction)
        {
            // Hits from non-Enemy sources, zero or negative amounts, and hits on an already dead
            // structure leave health untouched and report Ignored.
            if (health == null || health.IsDead || amount <= 0f || sourceFaction != CombatFaction.Enemy)
            {
                return DamageResult.Ignored;
            }

            // A true result from ApplyDamage is reported as Killed; any other result is reported
            // as Damaged.
            bool lethal = health.ApplyDamage(amount);
            return lethal ? DamageResult.Killed : DamageResult.Damaged;
        }

        public void RestoreNormalized(float normalizedHealth)
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            health.RestoreNormalized(normalizedHealth);
            // The guard takes the restored death state, so a later Died callback returns early. A
            // destroyed structure that is loaded is hidden without raising Destroyed or scheduling
            // removal.
            destructionHandled = health.IsDead;
            if (destructionHandled)
            {
                DisableBlockingAndVisuals();
            }
            else
            {
                EnableBlockingAndVisuals();
            }
        }

        public void RestoreFull()
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            // Without a Health2D there is nothing to restore, so the call does nothing.
            if (health == null)
            {
                return;
            }

            health.RestoreFull();
            destructionHandled = false;
            EnableBlockingAndVisuals();
        }

        private void HandleDied(Health2D _)
        {
            if (destructionHandled)
            {
                return;
            }

            // The guard is set before Destroyed is raised, so a repeated Died callback from a
            // handler is ignored.
            destructionHandled = true;
            DisableBlockingAndVisuals();
            Destroyed?.Invoke(this);
            // Application.isPlaying keeps edit-mode calls from destroying the object. removalDelay
            // is at least 0 in the inspector, so removal comes, for example, 0.2 seconds after
            // death.
            if (removeAfterDestruction && Application.isPlaying)
            {
                Destroy(gameObject, removalDelay);
            }
        }

        private void DisableBlockingAndVisuals()
        {
            // The search includes inactive children, so every obstacle, collider and renderer
            // under the structure is switched off.
            foreach (NavigationObstacle2D obstacle in GetComponentsInChildren<NavigationObstacle2D>(true))
            {
                obstacle.enabled = false;
            }

            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
            {
                collider.enabled = false;
            }

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Mirrors DisableBlockingAndVisuals over the same component types, including those on
        /// inactive children.
        /// </summary>
        private void EnableBlockingAndVisuals()
        {
            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
            {
                collider.enabled = true;
            }

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }

            foreach (NavigationObstacle2D obstacle in GetComponentsInChildren<NavigationObstacle2D>(true))
            {
                obstacle.enabled = true;
            }
        }

        private void Subscribe()
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            if (health == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription even when Subscribe runs again
            // after a re-enable.
            health.Died -= HandleDied;
            health.Died += HandleDied;
        }

        private void Unsubscribe()
        {
            if (health != null)
            {
                health.Died -= HandleDied;
            }
        }
    }
}
