/*
 * Holds saved supper bookkeeping and runs the evening meal. The controller waits for the state
 * coordinator to restore and makes sure a dining state exists. It then serves supper from Update
 * while the clock is between 18:00 and 21:00 and time is running, or from the clock's time-advance
 * event when a skip crosses that window. Serve hands the work to HouseholdSupplies.ServeSupper and
 * bumps the campaign revision only when that succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class SettlementDiningState
    {
        public int supperDay;
        public int mealsServed;
        public int heartyMealsServed;
        public List<string> diners = new List<string>();
    }
    public static class SettlementDining
    {
        public const string MealId = "meal_vegetable_stew";
        public const string DrinkId = "drink_strawberry_wine";
        public const int SupperMinute = 18 * 60;
        public const int ClosingMinute = 21 * 60;
        public static bool IsMeal(ItemDefinition item) => item != null && item.ItemId.StartsWith("meal_", StringComparison.Ordinal);
        public static void Normalize(SettlementDiningState state)
        {
            state.supperDay = Math.Max(0, state.supperDay);
            state.mealsServed = Math.Max(0, state.mealsServed);
            // Hearty meals can never exceed the meals served: 7 hearty with 5 served becomes 5.
            state.heartyMealsServed = Math.Clamp(state.heartyMealsServed, 0, state.mealsServed);
            // Replaces a null list and drops empty or repeated diner ids.
            state.diners = (state.diners ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        }
    }
    public sealed class SettlementDiningController2D : MonoBehaviour
    {
        private SettlementClock2D clock;
        private bool ready;
        public static bool IsSupperTime(SettlementClock2D time) =>
            time != null && time.MinuteOfDay >= SettlementDining.SupperMinute &&
            time.MinuteOfDay < SettlementDining.ClosingMinute && CampaignSession.IsInitialized &&
            CampaignSession.State.siege?.inProgress != true;
        private IEnumerator Start()
        {
            SettlementStateCoordinator coordinator = FindAnyObjectByType<SettlementStateCoordinator>();
            // Waits frame by frame until restoration finishes; with no coordinator in the scene it
            // goes on at once.
            while (coordinator != null && !coordinator.HasRestored)
                yield return null;
            clock = FindAnyObjectByType<SettlementClock2D>();
            CampaignState state = CampaignSession.State;
            state.dining ??= new SettlementDiningState();
            // Without a clock the controller stays not ready and never serves.
            ready = clock != null;
            if (ready) clock.ProductionTimeAdvanced += OnTimeAdvanced;
        }
        private void OnDestroy()
        {
            if (clock != null) clock.ProductionTimeAdvanced -= OnTimeAdvanced;
        }
        private void Update()
        {
            if (ready && clock.TimePasses && Time.timeScale > 0f && IsSupperTime(clock))
                Serve(clock.CurrentDay);
        }
        private void OnTimeAdvanced(int day, float start, float elapsed, bool skip)
        {
            // A skip counts when it starts before closing and ends at or after supper. A skip from
            // 1020 lasting 120 minutes ends at 1140, which is at least 1080, so supper is served;
            // a skip starting at 1260 is not.
            if (skip && start < SettlementDining.ClosingMinute && start + elapsed >= SettlementDining.SupperMinute) Serve(day);
        }
        public bool Serve(int day)
        {
            bool served = ready && CampaignSession.State.siege?.inProgress != true && VillageHouseholds.All.Count > 0 &&
                HouseholdSupplies.ServeSupper(day);
            if (served) CampaignSession.State.revision++;
            return served;
        }
    }
}
