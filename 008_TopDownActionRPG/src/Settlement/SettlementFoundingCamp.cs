/*
 * Reads the camp's flags from the campaign, where the camp counts as active only when its record
 * has version 1; most members return null, zero, false or speed 1 when it is inactive. Ensure
 * picks the camp anchor once and spawns one FoundingCampService2D. The anchor is the population
 * manager's arrival point, or the build grid's center, snapped to the nearest walkable cell. The
 * other members meter the camp's water, log food deliveries against the current day, and track
 * materials delivered to each construction site so they can be checked or refunded.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // Campaign-owned adapter between the temporary camp state and the normal settlement
    // services. It subscribes to no objects; scene services poll this static state.
    public static class SettlementFoundingCamp
    {
        public static bool Active =>
            CampaignSession.IsInitialized && CampaignSession.State.foundingCamp?.version == 1;
        public static FoundingCampState State => Active ? CampaignSession.State.foundingCamp : null;
        public static Vector2 Position => State == null ? Vector2.zero : new Vector2(State.x, State.y);
        public static bool TemporaryStorage => Active && !State.warehouseCommissioned;
        public static bool ShelterGrace => Active && CampaignSession.Settlement.day <= State.shelterGraceUntilDay;
        public static bool Peace => Active && CampaignSession.Settlement.day <= State.peaceUntilDay;
        /// <summary>
        /// A household eats from the camp pantry only while it has neither a home building nor a
        /// storage home.
        /// </summary>
        public static bool CampPantry(VillageHouseholdState h) =>
            Active && h != null && string.IsNullOrEmpty(h.homeBuildingInstanceId) &&
            string.IsNullOrEmpty(h.supplies.storageHomeId);
        public static int ConstructionSpeed(PlacedBuilding2D building)
        {
            // Outside a camp, or once opening construction is finished, buildings build at normal
            // speed 1.
            if (!Active || State.openingConstructionFinished) return 1;
            int cottages = 0, storehouses = 0, wells = 0;
            // Only registered, operational buildings with a definition count toward the tallies
            // passed to the rules.
            foreach (PlacedBuilding2D other in SettlementSceneIndex.Buildings)
                if (other.IsRegistered && other.IsOperational && other.Definition != null)
                    switch (other.Definition.BuildingId)
                    {
                        case "building_wooden_cottage": cottages++; break;
                        case "building_storehouse": storehouses++; break;
                        case "building_well": wells++; break;
                    }
            int count = FoundingCampRules.ConstructionSpeed(State, building?.Definition?.BuildingId,
                cottages, storehouses, wells);
            // Upgrades run at speed 1 whatever the camp rules return.
            return building != null && building.Improvement?.IsUpgrading == true
                ? 1
                : count;
        }
        public static void Ensure(SettlementBuildGrid2D grid)
        {
            // Keeps to one service: returns if the camp is inactive or a service already exists in
            // the scene.
            if (!Active || Object.FindAnyObjectByType<FoundingCampService2D>() != null) return;
            if (!State.anchorInitialized)
            {
                Vector2 requested = Object.FindAnyObjectByType<VillagePopulationManager2D>()?.ArrivalLocation ??
                    grid.WorldBounds.center;
                DynamicNavigationGrid2D navigation = Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
                // Searches up to 32 cells away; with no navigation grid or no walkable cell, the
                // requested point is used as it is.
                int start = navigation?.FindNearestWalkableIndex(requested, 32) ?? -1;
                Vector2 center = start >= 0 ? navigation.GetCellCenter(start) : requested;
                State.x = center.x;
                State.y = center.y;
                State.anchorInitialized = true;
            }
            new GameObject("Founding Supplies").AddComponent<FoundingCampService2D>();
        }
        public static int TakeWater(int requested)
        {
            if (!Active) return 0;
            // Clamps the request to between 0 and what remains: asking for 5 with 3 left takes 3,
            // and a negative request takes nothing.
            int taken = Mathf.Min(Mathf.Max(0, requested), State.waterRemaining);
            State.waterRemaining -= taken;
            return taken;
        }
        public static void FoodDelivered(int quantity)
        {
            if (Active && quantity > 0)
                FoundingCampRules.Day(State, CampaignSession.Settlement.day).foodDelivered += quantity;
        }

        public static FoundingConstructionState Construction(PlacedBuilding2D building)
        {
            if (!Active || building == null) return null;
            return State.construction.FirstOrDefault(s => s.siteId == building.InstanceId);
        }
        public static bool HasConstruction(PlacedBuilding2D building) => Construction(building) != null;
        public static void RegisterConstruction(PlacedBuilding2D building)
        {
            if (Active && building != null && !HasConstruction(building)) State.construction.Add(new FoundingConstructionState { siteId = building.InstanceId });
        }
        public static int MaterialNeed(PlacedBuilding2D building, ItemDefinition item)
        {
            FoundingConstructionState site = Construction(building);
            if (site == null) return 0;
            // Need is this item's total cost minus everything delivered for it, floored at zero: a
            // cost of 10 wood with deliveries of 4 and 3 leaves 3.
            int needed = building.Definition.Costs.Where(c => c.item == item).Sum(c => c.quantity);
            return Mathf.Max(0, needed - site.delivered.Where(c => c.itemId == item.ItemId).Sum(c => c.quantity));
        }
        public static bool MaterialsReady(PlacedBuilding2D building) =>
            !HasConstruction(building) || building.Definition.Costs.All(c => MaterialNeed(building, c.item) == 0);
        public static void DeliverMaterial(PlacedBuilding2D building, string itemId, int quantity)
        {
            FoundingConstructionState site = Construction(building);
            // Each delivery adds a new entry instead of merging, so one item can appear several
            // times.
            if (site != null) site.delivered.Add(new FoundingMaterialAmount { itemId = itemId, quantity = quantity });
        }
        public static void RefundConstruction(PlacedBuilding2D building)
        {
            // Pending supply trips are cancelled even when the building has no camp record.
            building.GetComponent<ConstructionSupplyTrip2D>()?.CancelTrips();
            FoundingConstructionState site = Construction(building);
            if (site == null) return;
            VillageLogisticsService2D service = Object.FindAnyObjectByType<VillageLogisticsService2D>();
            // Every delivered amount is dropped as a pile at the building's position before the
            // site record is removed.
            foreach (FoundingMaterialAmount amount in site.delivered)
                service.TryCreatePile(CampaignSession.FindItemDefinition(amount.itemId), amount.quantity,
                    building.transform.position, null, 0, 0, true);
            State.construction.Remove(site);
        }
    }
}
