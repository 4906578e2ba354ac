/*
 * Compares housing capacity with demand for the village. Capacity is the base value plus the
 * capacity of each live placed building. Demand is the census population plus beds reserved by
 * household growth. A shortage exists when demand exceeds capacity or when any household has no
 * home, and a shortage cuts the work multiplier to 0.4. CountOccupiedHomes assigns identified
 * residents to their homes and spreads the rest of the census into spare beds. While the component
 * is enabled it listens to the placement service and raises Changed for building changes that
 * affect housing.
 */
using System;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Derives housing capacity from placed residential buildings and housing demand
    /// from the campaign population and households.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VillageHousingManager2D : MonoBehaviour
    {
        /// <summary>
        /// The getter and Configure also clamp this to zero or more.
        /// </summary>
        [SerializeField, Min(0)]
        private int baseHousingCapacity;

        [SerializeField]
        private BuildingPlacementService2D placementService;

        public event Action Changed;

        public int HousingCapacity
        {
            get
            {
                int total = Mathf.Max(0, baseHousingCapacity);
                // Includes inactive objects and scans the scene on each read, so every access
                // redoes the full count.
                PlacedBuilding2D[] buildings = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include);
                foreach (PlacedBuilding2D building in buildings)
                {
                    DefenseStructure2D defense = building != null ? building.GetComponent<DefenseStructure2D>() : null;
                    // A building counts only if it is registered, operational and has a
                    // definition, and, when it is a defense structure, only if it is not
                    // destroyed.
                    if (building != null && building.IsRegistered && building.IsOperational && building.Definition != null
                        && (defense == null || !defense.IsDestroyed))
                    {
                        total += building.HousingCapacity;
                    }
                }
                return total;
            }
        }

        public int HousingDemand
        {
            get
            {
                if (!CampaignSession.IsInitialized || CampaignSession.State.villagePopulation == null)
                {
                    return 0;
                }
                // For example, a population of 10 plus 2 reserved beds gives a demand of 12;
                // households without a growth record add 0.
                return Mathf.Max(0, CampaignSession.State.villagePopulation.totalPopulation + VillageHouseholds.All.Sum(h => h.growth?.ReservedBeds ?? 0));
            }
        }

        /// <summary>
        /// Clamped so that excess demand reads as 0 free beds, not a negative number.
        /// </summary>
        public int FreeHousing => Mathf.Max(0, HousingCapacity - HousingDemand);

        /// <summary>
        /// Capacity 20 with demand 12 still counts as a shortage if any household has no home
        /// building id.
        /// </summary>
        public bool HasHousingShortage => HousingDemand > HousingCapacity || (CampaignSession.IsInitialized && VillageHouseholds.All != null && VillageHouseholds.All.Any(h => string.IsNullOrEmpty(h.homeBuildingInstanceId)));

        public bool HasEmptyHome(int members)
        {
            // A home counts as empty when it is live, fits the given number of members and no
            // household names it as its home.
            return FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Any(home => home.IsRegistered && home.IsOperational && home.HousingCapacity >= members && !(home.GetComponent<DefenseStructure2D>()?.IsDestroyed ?? false) && VillageHouseholds.All?.Any(h => h.homeBuildingInstanceId == home.InstanceId) != true);
        }

        /// <summary>
        /// Strict comparison: when demand equals capacity there is no free housing.
        /// </summary>
        public bool HasFreeHousing => HousingDemand < HousingCapacity;

        /// <summary>Work efficiency multiplier; reduced while housing is short.</summary>
        public float WorkEfficiencyMultiplier => HasHousingShortage ? 0.4f : 1f;

        /// <summary>
        /// Convenience overload that discards the insulated count.
        /// </summary>
        public static int CountOccupiedHomes()
        {
            int _;
            return CountOccupiedHomes(out _);
        }

        /// <remarks>
        /// Counts registered, operational homes with at least one occupant. <paramref name="insulated"/> receives
        /// how many of those homes have a heating multiplier of at most 0.5.
        /// </remarks>
        public static int CountOccupiedHomes(out int insulated)
        {
            insulated = 0;
            if (!CampaignSession.IsInitialized) { return 0; }
            // Sorting by instance id makes the order in which spare beds are filled below stable
            // between calls.
            PlacedBuilding2D[] homes = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Where(b => b != null && b.IsRegistered && b.IsOperational && b.Definition != null
                    && b.Definition.HousingCapacity > 0 && !(b.GetComponent<DefenseStructure2D>()?.IsDestroyed ?? false))
                .OrderBy(b => b.InstanceId).ToArray();
            var occupants = new System.Collections.Generic.Dictionary<string, int>();
            foreach (PlacedBuilding2D home in homes) { occupants[home.InstanceId] = 0; }
            // Home ids that match no listed home are ignored, so residents of destroyed or
            // unregistered buildings are not counted.
            void countResident(string id) { if (!string.IsNullOrEmpty(id) && occupants.ContainsKey(id)) { occupants[id]++; } }
            foreach (VillageResident2D resident in FindObjectsByType<VillageResident2D>(FindObjectsInactive.Include)) { countResident(resident.HomeBuildingInstanceId); }
            // Identified occupants are capped at each home's capacity.
            int assignableCapacity = homes.Sum(h => Math.Min(occupants[h.InstanceId], h.HousingCapacity));
            // Only when no households exist is the census surplus placed into beds; for example, a
            // population of 7 with 3 identified gives 4 unassigned.
            int unassigned = (VillageHouseholds.All?.Count ?? 0) > 0 ? 0 : Math.Max(0, CampaignSession.State.villagePopulation.totalPopulation - assignableCapacity);
            // Residents with a known home fill their own house first; census residents without one take spare beds in home order.
            int occupiedHomes = 0;
            foreach (PlacedBuilding2D home in homes)
            {
                int identified = Math.Min(occupants[home.InstanceId], home.HousingCapacity);
                // Continuing the example, a home with capacity 4 and 1 identified occupant takes
                // 3, leaving 1 for the next home in order.
                int extra = Math.Min(unassigned, home.HousingCapacity - identified); unassigned -= extra;
                // A home is occupied if it has any identified or spread residents, and it counts
                // as insulated when its heating multiplier is 0.5 or lower.
                if (identified + extra > 0) { occupiedHomes++; if (home.HeatingMultiplier <= 0.5f) { insulated++; } }
            }
            return occupiedHomes;
        }

        public void Configure(int startingCapacity, BuildingPlacementService2D service)
        {
            // Detaches from the old service before replacing it, so the old service stops raising
            // this component's handler.
            Unsubscribe();
            baseHousingCapacity = Mathf.Max(0, startingCapacity);
            placementService = service;
            Subscribe();
        }

        private void OnEnable() => Subscribe();

        private void OnDisable() => Unsubscribe();

        private void Subscribe()
        {
            if (placementService == null)
            {
                return;
            }

            // Avoid duplicate handlers if this object is disabled and re-enabled.
            placementService.BuildingPlaced -= HandleBuildingsChanged;
            placementService.BuildingPlaced += HandleBuildingsChanged;
            placementService.BuildingRemoved -= HandleBuildingsChanged;
            placementService.BuildingRemoved += HandleBuildingsChanged;
            placementService.BuildingChanged -= HandleBuildingsChanged;
            placementService.BuildingChanged += HandleBuildingsChanged;
        }

        private void Unsubscribe()
        {
            if (placementService != null)
            {
                placementService.BuildingPlaced -= HandleBuildingsChanged;
                placementService.BuildingRemoved -= HandleBuildingsChanged;
                placementService.BuildingChanged -= HandleBuildingsChanged;
            }
        }

        /// <summary>
        /// Only buildings with a definition and positive housing capacity raise Changed; other
        /// placements, removals and changes are ignored.
        /// </summary>
        private void HandleBuildingsChanged(PlacedBuilding2D building)
        {
            if (building?.Definition == null || building.HousingCapacity <= 0)
            {
                return;
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Lets other code raise Changed when housing changes outside placement events.
        /// </summary>
        public void NotifyHousingChanged()
        {
            Changed?.Invoke();
        }
    }
}
