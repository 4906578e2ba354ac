/*
 * Holds an integer stamina value kept within 0..maximum and raises Changed after each real change.
 * It requests an autosave for every change except those made through RestoreCurrent. While enabled
 * it listens to a day cycle's DayAdvanced event, finding one in the scene if none is assigned, and
 * refills on each new day when refillWhenDayAdvances is set.
 */
using System;
using TopDownActionRPG.Farming;
using TopDownActionRPG.GameSave;
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    /// <summary>Runtime stamina state that refills when the day cycle advances.</summary>
    [DisallowMultipleComponent]
    public sealed class PlayerStamina2D : MonoBehaviour
    {
        [SerializeField, Min(1)]
        private int maximum = 100;

        [SerializeField, Min(0)]
        private int current = 100;

        [SerializeField]
        private FarmDayCycle2D dayCycle;

        [SerializeField]
        private bool refillWhenDayAdvances = true;

        public event Action<int, int> Changed;
        public int Current => current;
        public int Maximum => maximum;
        public float Normalized => maximum <= 0 ? 0f : (float)current / maximum;

        private void Awake()
        {
            // Awake repairs the serialized values, keeping maximum at least 1 and current within
            // 0..maximum, so Normalized stays within 0..1.
            maximum = Mathf.Max(1, maximum);
            current = Mathf.Clamp(current, 0, maximum);
        }

        private void OnEnable()
        {
            if (dayCycle == null)
            {
                dayCycle = UnityEngine.Object.FindAnyObjectByType<FarmDayCycle2D>();
            }
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        public bool CanSpend(int amount)
        {
            return amount >= 0 && current >= amount;
        }

        public bool TrySpend(int amount)
        {
            // Negative amounts become 0, so TrySpend(-5) succeeds without changing stamina,
            // whereas CanSpend(-5) returns false.
            amount = Mathf.Max(0, amount);
            if (!CanSpend(amount))
            {
                return false;
            }
            SetCurrent(current - amount, true);
            return true;
        }

        public void Restore(int amount)
        {
            // Restore is capped at maximum: with 95 of 100, Restore(10) gives 100.
            SetCurrent(current + Mathf.Max(0, amount), true);
        }

        public void Refill()
        {
            SetCurrent(maximum, true);
        }

        // Sets stamina without requesting an autosave.
        public void RestoreCurrent(int value)
        {
            SetCurrent(value, false);
        }

        public void Configure(int maximumStamina, int startingStamina, bool refillDaily = true)
        {
            // Configure writes the fields directly, so it raises no Changed event and requests no
            // save.
            maximum = Mathf.Max(1, maximumStamina);
            current = Mathf.Clamp(startingStamina, 0, maximum);
            refillWhenDayAdvances = refillDaily;
        }

        public void BindDayCycle(FarmDayCycle2D cycle)
        {
            Unsubscribe();
            dayCycle = cycle;
            Subscribe();
        }

        private void HandleDayAdvanced(int _)
        {
            if (refillWhenDayAdvances)
            {
                Refill();
            }
        }

        private void SetCurrent(int value, bool requestSave)
        {
            int clamped = Mathf.Clamp(value, 0, maximum);
            // Skipping equal values means that spending 0, or restoring while already full, raises
            // no event and requests no save.
            if (clamped == current)
            {
                return;
            }
            current = clamped;
            Changed?.Invoke(current, maximum);
            if (requestSave)
            {
                CampaignSaveController.RequestAutosave(0.75f);
            }
        }

        private void Subscribe()
        {
            // Removing the handler before adding it keeps a repeated Subscribe from registering it
            // twice. While the component is disabled, BindDayCycle only stores the cycle, and
            // OnEnable subscribes later.
            if (isActiveAndEnabled && dayCycle != null)
            {
                dayCycle.DayAdvanced -= HandleDayAdvanced;
                dayCycle.DayAdvanced += HandleDayAdvanced;
            }
        }

        private void Unsubscribe()
        {
            if (dayCycle != null)
            {
                dayCycle.DayAdvanced -= HandleDayAdvanced;
            }
        }
    }
}
