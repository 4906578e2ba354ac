/*
 * Tracks a whole-number water amount between 0 and Capacity. TryConsume, Refill and RestoreCurrent
 * raise Changed when they set it; RestoreCurrent raises it even when the value stays the same.
 * Configure resets the amount without raising the event.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    /// <summary>
    /// Finite player-carried water. The component intentionally knows nothing
    /// about tilemaps so sources and crops can adopt it independently.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WaterContainer2D : MonoBehaviour
    {
        [SerializeField, Min(1)] private int capacity = 6;
        [SerializeField] private bool startFull = true;

        /// <summary>
        /// Clamped when read, so a capacity below 1 that was set outside the inspector still
        /// reports 1.
        /// </summary>
        public int Capacity => Mathf.Max(1, capacity);
        public int Current { get; private set; }
        public bool IsFull => Current >= Capacity;

        public event Action<WaterContainer2D> Changed;

        private void Awake()
        {
            Current = startFull ? Capacity : 0;
        }

        public bool TryConsume(int amount)
        {
            // A negative request counts as zero and a zero request fails, so a successful call
            // always removes at least 1. Asking for 4 with 3 left fails and leaves 3.
            int requested = Mathf.Max(0, amount);
            if (requested == 0 || Current < requested)
            {
                return false;
            }

            Current -= requested;
            Changed?.Invoke(this);
            return true;
        }

        public void Refill()
        {
            if (Current == Capacity)
            {
                return;
            }

            Current = Capacity;
            Changed?.Invoke(this);
        }

        public void RestoreCurrent(int amount)
        {
            // Clamped into range: restoring 9 with a capacity of 6 sets 6.
            Current = Mathf.Clamp(amount, 0, Capacity);
            Changed?.Invoke(this);
        }

        public void Configure(int waterCapacity, bool fullAtStart)
        {
            capacity = Mathf.Max(1, waterCapacity);
            startFull = fullAtStart;
            // Resets Current at once, replacing the value Awake set, and raises no Changed event.
            Current = startFull ? Capacity : 0;
        }
    }
}
