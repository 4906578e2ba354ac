/*
 * Keeps the farm's day counter and moves it forward one day each time AdvanceDay is called, unless
 * advancing has been blocked. Each advance first completes the production day on a
 * SettlementClock2D on the same object, if there is one. It then raises DayEnding with the old day
 * and DayAdvanced with the new one, all inside a VillageDebugDayAdvance scope.
 */
using System;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [DisallowMultipleComponent]
    public sealed class FarmDayCycle2D : MonoBehaviour
    {
        [SerializeField] [Min(1)] private int startingDay = 1;
        public event Action<int> DayEnding;
        public event Action<int> DayAdvanced;

        public int CurrentDay { get; private set; }
        public bool IsAdvanceBlocked { get; private set; }

        private void Awake() => CurrentDay = Mathf.Max(1, startingDay);

        public bool AdvanceDay()
        {
            if (IsAdvanceBlocked)
            {
                return false;
            }

            var settlementClock = GetComponent<SettlementClock2D>();
            // The scope flag is true when there is no clock or the clock is not advancing
            // naturally.
            using (VillageDebugDayAdvance.Begin(settlementClock == null || !settlementClock.IsAdvancingNaturally))
            {
                settlementClock?.CompleteProductionDay();
                DayEnding?.Invoke(CurrentDay);
                CurrentDay++;
                DayAdvanced?.Invoke(CurrentDay);
            }

            return true;
        }

        public void SetAdvanceBlocked(bool blocked) => IsAdvanceBlocked = blocked;

        public void Configure(int day)
        {
            startingDay = Mathf.Max(1, day);
            CurrentDay = startingDay;
        }
    }
}
