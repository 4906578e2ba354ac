/*
 * Tracks a unit's health between zero and a configurable maximum and raises Changed after most
 * updates and Died when damage brings it to zero. Damage has no effect once the unit is dead, so
 * Died is raised at most once per life. Restoring through RestoreFull, PrepareForBattle or a
 * positive RestoreNormalized brings it back to life.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Minimal numeric health model.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Health2D : MonoBehaviour
    {
        [SerializeField, Min(1.0f)] private float maximumHealth = 100.0f;

        public event Action<Health2D> Changed;
        public event Action<Health2D> Died;

        public float Maximum => maximumHealth;
        public float Current { get; private set; }
        public bool IsDead => Current <= 0.0f;
        public float Normalized => maximumHealth > 0.0f ? Current / maximumHealth : 0.0f;

        private void Awake()
        {
            // Every instance starts at full health; Configure later resets this the same way.
            Current = maximumHealth;
        }

        public bool ApplyDamage(float amount)
        {
            // Non-positive damage and hits on a dead unit change nothing and raise no events; the
            // caller still learns whether the unit is dead.
            if (IsDead || amount <= 0.0f)
            {
                return IsDead;
            }

            // Clamped at zero, e.g. 30 health hit for 50 ends at 0, not -20.
            Current = Mathf.Max(0.0f, Current - amount);
            Changed?.Invoke(this);

            // Only the hit that reaches zero gets here; any later hit returns early above, so Died
            // is not raised twice.
            if (IsDead)
            {
                Died?.Invoke(this);
            }

            return IsDead;
        }

        public void RestoreFull()
        {
            Current = maximumHealth;
            Changed?.Invoke(this);
        }

        public void PrepareForBattle(float normalizedHealth)
        {
            // Floored at 1 so a unit always starts a battle alive, e.g. maximum 100 with 0.004
            // gives 0.4, raised to 1.
            float normalized = Mathf.Clamp01(normalizedHealth);
            Current = Mathf.Clamp(
                maximumHealth * normalized,
                1.0f,
                maximumHealth);
            Changed?.Invoke(this);
        }

        public void RestoreNormalized(float normalizedHealth)
        {
            // Unlike PrepareForBattle there is no floor, so 0 leaves the unit dead without raising
            // Died.
            Current = Mathf.Clamp01(normalizedHealth) * maximumHealth;
            Changed?.Invoke(this);
        }

        public void Configure(float health)
        {
            // Raises no Changed event, so listeners only see the new value on the next update.
            maximumHealth = Mathf.Max(1.0f, health);
            Current = maximumHealth;
        }
    }
}
