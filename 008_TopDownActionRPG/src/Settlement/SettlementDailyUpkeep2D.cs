/*
 * Settles daily food and heating for the settlement. Each DayAdvanced event calls TrySettleDay,
 * which advances stored food and heating every time but charges food only once per day, guarded by
 * settlement.lastUpkeepDay. Household members are paid from their household supplies, roster units
 * who dined at the previous supper count as fed, and the rest comes from inventory food up to what
 * is stored. Start waits one frame, settles the current day, then sets ready, which lets Update
 * re-run heating every half second of unscaled time while the clock runs.
 */
using System;
using System.Collections;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Order -45 runs after SettlementClock2D at -120.
    /// </summary>
    [DefaultExecutionOrder(-45)]
    [DisallowMultipleComponent]
    public sealed class SettlementDailyUpkeep2D : MonoBehaviour
    {
        public const int VillagerFoodPerDay = 2;
        public const int InjuredUnitExtraFoodPerDay = 1;

        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private ItemDefinition foodItem;
        [SerializeField] private VillageWorkforceManager2D workforce;

        private bool subscribed, ready;
        /// <summary>
        /// Guards SettleHeating against re-entry while a settlement is in progress.
        /// </summary>
        private bool settlingHeat;
        /// <summary>
        /// Measured in unscaled time, so the half-second interval does not stretch with
        /// Time.timeScale.
        /// </summary>
        private float nextFuelCheck;
        public int OccupiedHomes { get; private set; }
        public int InsulatedHomes { get; private set; }

        /// <summary>
        /// Inventory fuel plus the wood each household stores and carries.
        /// </summary>
        public int CurrentWood => (inventory != null ? inventory.GetCount(ResolveFuel()) : 0)
            + (CampaignSession.IsInitialized ? VillageHouseholds.All.Sum(h => h.supplies.wood + h.supplies.carriedWood) : 0);
        private ItemDefinition fuelItem;
        private SettlementClock2D clock;
        /// <summary>
        /// Caches the lookup; it repeats while the definition is not found.
        /// </summary>
        private ItemDefinition ResolveFuel() => fuelItem != null ? fuelItem
            : fuelItem = CampaignSession.FindItemDefinition("resource_wood");
        public ItemDefinition FoodItem => foodItem;
        public int CurrentFood => FoodInventoryService.GetTotalFood(inventory, foodItem) + HouseholdSupplies.TotalFood;
        public int CurrentDailyRequirement => CalculateDailyRequirement();
        public bool HasFoodShortage => CampaignSession.IsInitialized && CampaignSession.Settlement.foodShortageActive;

        public void Configure(FarmDayCycle2D cycle, ItemInventory2D targetInventory,
            ItemDefinition dailyFood, VillageWorkforceManager2D workforceManager)
        {
            // Drops the handler from the previous cycle before the fields are replaced.
            Unsubscribe();
            dayCycle = cycle;
            inventory = targetInventory;
            foodItem = dailyFood;
            workforce = workforceManager;
            Subscribe();
        }

        private void OnEnable() => Subscribe();

        private IEnumerator Start()
        {
            // Delays the first settlement by one frame.
            yield return null;
            if (dayCycle != null) TrySettleDay(dayCycle.CurrentDay);
            ready = true;
        }

        private void Update()
        {
            // Never consume fuel under a paused clock.
            if (!ready || Time.timeScale <= 0f || Time.unscaledTime < nextFuelCheck) return;
            if (clock == null) clock = dayCycle != null ? dayCycle.GetComponent<SettlementClock2D>() : null;
            // The clock's own pause or zero scale also stops fuel use, not only Time.timeScale.
            if (clock != null && (!clock.TimePasses || clock.InternalTimeScale <= 0f)) return;
            nextFuelCheck = Time.unscaledTime + .5f;
            // Falls back to the campaign day when no cycle is present.
            SettleHeating(dayCycle != null ? dayCycle.CurrentDay : CampaignSession.Settlement.day);
        }

        private void SettleHeating(int day)
        {
            if (settlingHeat || !CampaignSession.IsInitialized || inventory == null) return;
            settlingHeat = true;
            try
            {
            // Homes are recounted on each pass, so heating follows the current housing.
            OccupiedHomes = VillageHousingManager2D.CountOccupiedHomes(out int insulated);
            InsulatedHomes = insulated;
            HouseholdSupplies.SettleHeat(day);
            }
            finally { settlingHeat = false; }
        }

        private void OnDisable() => Unsubscribe();

        private void Subscribe()
        {
            // Uses any cycle found in the scene when none is assigned.
            if (dayCycle == null) dayCycle = FindAnyObjectByType<FarmDayCycle2D>();
            if (subscribed || dayCycle == null) return;
            dayCycle.DayAdvanced += HandleDayAdvanced;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (subscribed && dayCycle != null) dayCycle.DayAdvanced -= HandleDayAdvanced;
            subscribed = false;
        }

        private void HandleDayAdvanced(int day) => TrySettleDay(day);

        /// <summary>
        /// Returns true only when food is charged on this call; storage and heating run even when
        /// the day is already settled.
        /// </summary>
        public bool TrySettleDay(int day)
        {
            if (!CampaignSession.IsInitialized || inventory == null) return false;
            int settledDay = Mathf.Max(1, day);
            var settlement = CampaignSession.Settlement;

            FoodStorage.Advance(inventory, settledDay);
            SettleHeating(settledDay);
            if (settlement.lastUpkeepDay >= settledDay) return false;

            int required = CalculateDailyRequirement();
            // Village members eat from their households' own storehouses, never from the pool.
            int villageRequired = FamilyFoodBudget.VillageRequired(settledDay);
            int villagePaid = HouseholdSupplies.SettleMorning(settledDay);
            // Example: required 14 with villageRequired 10 leaves 4 for the roster.
            int remaining = Mathf.Max(0, required - villageRequired);
            // Units who dined at yesterday's supper already ate and are not
            // charged again from the pool.
            var dining = CampaignSession.State.dining;
            int meals = 0;
            // Only the supper of the day before the settled day counts.
            if (dining.supperDay == settledDay - 1)
                foreach (var u in CampaignSession.Roster)
                {
                    // Household members are skipped because their households already paid for
                    // them.
                    if (u == null || VillageHouseholds.FindMember(u.residentId) != null) continue;
                    // Diners are keyed by residentId, or by unitId when the unit has none.
                    if (dining.diners.Contains(string.IsNullOrEmpty(u.residentId) ? u.unitId : u.residentId)) meals++;
                }
            // Capped so meals never exceed what the roster still owes.
            meals = Mathf.Min(meals, remaining);
            villagePaid += meals;
            int stored = FoodInventoryService.GetTotalFood(inventory, foodItem);
            // Anything not covered by stored food becomes a shortage. Example: remaining 4, meals
            // 1, stored 2 gives consumed 2; with villagePaid 10 + 1, the total 13 is below
            // required 14.
            int consumed = Mathf.Min(remaining - meals, stored);
            if (consumed > 0 && !FoodInventoryService.TryConsume(inventory, consumed, foodItem, out _))
            {
                Debug.LogError("Daily upkeep could not remove the calculated food.", this);
                return false;
            }

            bool shortage = consumed + villagePaid < required;
            TopDownActionRPG.Settlement.Governance.LordshipService.SettleAid(settledDay, !shortage);
            CampaignSession.RecordDailyUpkeep(settledDay, required, consumed + villagePaid, shortage);
            // Injuries recover only on fully fed days.
            if (!shortage) CampaignSession.AdvanceInjuryRecovery(1);
            return true;
        }

        /// <summary>2 food per village member per day, plus each roster unit's own cost.</summary>
        public int CalculateDailyRequirement()
        {
            // Without a campaign session there is nothing to feed.
            if (!CampaignSession.IsInitialized) return 0;
            var population = CampaignSession.State.villagePopulation;
            // Prefers the initialized population state, then the workforce count, then 0.
            int population_total = population != null && population.initialized
                ? Mathf.Max(0, population.totalPopulation)
                : workforce != null ? Mathf.Max(0, workforce.TotalPopulation) : 0;
            // With households present the family budget is used; otherwise 2 per head, so 5
            // villagers need 10.
            long required = VillageHouseholds.All.Count > 0
                ? FamilyFoodBudget.VillageRequired(CampaignSession.Settlement.day)
                : population_total * (long)VillagerFoodPerDay;
            foreach (var unit in CampaignSession.Roster)
            {
                if (unit == null) continue;
                var definition = CampaignSession.GetUnitDefinition(unit.archetypeId);
                // Every unit costs at least 2, even when its definition is missing or lower.
                int ownCost = Mathf.Max(2, definition != null ? definition.DailyFoodCost : 2);
                // Residents already count in the village requirement, so only
                // their cost above it is added here.
                required += string.IsNullOrEmpty(unit.residentId) ? ownCost
                    : Mathf.Max(0, ownCost - VillagerFoodPerDay);
                // Any condition other than Normal adds 1 more food per day.
                if (unit.condition != CampaignUnitCondition.Normal) required += InjuredUnitExtraFoodPerDay;
            }
            // Summed in a long and clamped so a large roster cannot overflow int.
            return required < int.MaxValue ? (int)required : int.MaxValue;
        }
    }
}
