/*
 * Seeds a newly founded camp with its starting supplies, turns saved cargo back into ground piles,
 * and four times per second of unscaled time advances the camp's milestones. Start moves the
 * object to the camp anchor, finds the work board's stockpile and tries to issue supplies; if the
 * logistics service has not restored yet, Update retries until both supplies and cargo are done.
 * Update also marks the warehouse commissioned, records whether the previous day's household needs
 * were met, sets the camp settled once ReadyToSettle passes, and then queues one tutorial settler
 * group in the immigration state.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class FoundingCampService2D : MonoBehaviour
    {
        private ItemInventory2D stock;
        private float next;
        private bool restoredCargo;
        private FoundingCampState session;

        /// <summary>
        /// Captures the camp state at wake. Update does nothing once SettlementFoundingCamp.State
        /// returns a different object or null, so this component only drives the state it started
        /// with.
        /// </summary>
        private void Awake() => session = SettlementFoundingCamp.State;
        private void Start()
        {
            transform.position = SettlementFoundingCamp.Position;
            stock = FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            IssueSupplies();
        }
        private void IssueSupplies()
        {
            FoundingCampState state = SettlementFoundingCamp.State;
            VillageLogisticsService2D logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            // Piles can only be created after logistics has restored. Returning here leaves both
            // flags unset, so Update calls again on its next tick.
            if (logistics == null || !logistics.HasRestored) return;
            if (!state.suppliesIssued)
            {
                // Piles made so far are tracked so that a failure partway through removes them
                // all. suppliesIssued is set only when all four piles exist.
                var created = new System.Collections.Generic.List<GroundItemPile2D>();
                var ids = new[] { "resource_wood", "resource_stone", "ration_dried_meat", "seed_carrot" };
                bool success = true;
                for (int i = 0; i < ids.Length; i++)
                {
                    var item = CampaignSession.FindItemDefinition(ids[i]);
                    // Lays the four piles out on a 2x2 grid from the anchor: i=0 at (0,0), i=1 at
                    // (1.3,0), i=2 at (0,1.2), i=3 at (1.3,1.2).
                    var position = SettlementFoundingCamp.Position + new Vector2(i % 2 * 1.3f, i / 2 * 1.2f);
                    if (item == null || !logistics.TryCreatePile(item, FoundingCampRules.InitialQuantity(ids[i]),
                        position, "founding_" + ids[i], 0, 0, false, default))
                    {
                        success = false;
                        foreach (var pile in created) logistics.RemovePile(pile);
                        break;
                    }
                    // TryCreatePile reports only success, so the new pile is found again by its
                    // fixed id, which is "founding_" plus the item id.
                    created.Add(logistics.Piles.First(p => p.PileId == "founding_" + ids[i]));
                }
                if (!success) return;
                state.suppliesIssued = true;
            }
            // Saved cargo is restored as piles; each entry is removed once its pile exists.
            if (!restoredCargo)
            {
                // Iterates a copy because matching entries are removed from state.cargo inside the
                // loop. Entries whose pile fails stay saved, and restoredCargo is set either way.
                foreach (var cargo in state.cargo.ToArray())
                    if (logistics.TryCreatePile(CampaignSession.FindItemDefinition(cargo.itemId),
                        cargo.quantity, new Vector2(cargo.x, cargo.y), null, 0, 0, true, default))
                        state.cargo.Remove(cargo);
                restoredCargo = true;
            }
        }

        private void Update()
        {
            // Throttled with unscaled time, so checks run every 0.25 seconds even when the time
            // scale is zero.
            if (!SettlementFoundingCamp.Active ||
                session != SettlementFoundingCamp.State || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            FoundingCampState state = SettlementFoundingCamp.State;
            SettlementFoundingCamp.ConstructionSpeed(null);
            if (!state.suppliesIssued || !restoredCargo) IssueSupplies();
            // An operational storehouse commissions the warehouse.
            if (SettlementSceneIndex.Buildings.Any(b => b.IsOperational &&
                b.GetComponentInChildren<VillageStorehouse2D>() != null))
                state.warehouseCommissioned = true;
            int day = CampaignSession.Settlement.day;
            // After the arrival day, yesterday's record is rewritten on every tick. Needs count as
            // met only when there are at least three households and each has a day-1 entry with a
            // nonzero requirement, servings at least equal to that requirement, heat and housing.
            if (day > state.arrivalDay)
                FoundingCampRules.Day(state, day - 1).needsMet = VillageHouseholds.All.Count >= 3 &&
                    VillageHouseholds.All.All(f => f.living.days.Any(d => d.day == day - 1 &&
                        d.required > 0 && d.Served >= d.required && d.heated && d.housed));
            // settled is one-way: once it is set, ReadyToSettle is no longer evaluated here.
            if (!state.settled && ReadyToSettle()) state.settled = true;
            // The invitation waits until no other group is pending. The queued group is four
            // people with one child, and its lastWaitingDay of int.MaxValue means it never passes
            // its waiting day.
            if (state.settled && !state.invitationIssued && SettlementImmigration.State != null &&
                SettlementImmigration.State.pending == null)
            {
                SettlementImmigration.State.pending = new ImmigrantGroupState
                {
                    id = "founding_family", kind = ImmigrantGroupKind.Settlers, count = 4,
                    children = 1, tutorial = true, arrivalDay = day, lastWaitingDay = int.MaxValue
                };
                state.invitationIssued = true;
            }
        }
        /// <summary>
        /// False until Start has found a stockpile; otherwise every check must hold. For wood,
        /// three households with fuel per home of 2 tomorrow and 3 the day after need 3*(2+3)=15
        /// wood, counting the stockpile plus each household's stored and carried wood.
        /// </summary>
        public bool ReadyToSettle()
        {
            if (stock == null) return false;
            FoundingCampState state = SettlementFoundingCamp.State;
            int day = CampaignSession.Settlement.day;
            var homes = SettlementSceneIndex.Buildings.Where(b => b.IsOperational).ToArray();
            int food = VillageHouseholds.All.Sum(h => FamilyFoodBudget.Required(h, day));
            return state.warehouseCommissioned && VillageHouseholds.All.Count >= 3 &&
                VillageHouseholds.All.All(h => homes.Any(b => b.InstanceId == h.homeBuildingInstanceId)) &&
                homes.Any(b => b.GetComponentInChildren<WaterSource2D>() != null) &&
                FoundingCampRules.StableFood(state, day, food) &&
                global::TopDownActionRPG.Food.FoodStorage.Forecast(food, 2).CoversHorizon &&
                FindObjectsByType<FarmPlot2D>().Count(p => p.Crop != null) >= 4 &&
                stock.GetCount(CampaignSession.FindItemDefinition("resource_wood")) +
                VillageHouseholds.All.Sum(h => h.supplies.wood + h.supplies.carriedWood) >=
                VillageHouseholds.All.Count * (SettlementHeating.FuelPerHome(CampaignSession.Settlement, day + 1) +
                    SettlementHeating.FuelPerHome(CampaignSession.Settlement, day + 2));
        }
    }
}
