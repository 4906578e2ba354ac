/*
 * Binds every FarmPlot2D to the configured FarmDayCycle2D, both the plots already in the loaded
 * scenes and the plots under each building the placement service reports as placed. Enabling or
 * calling Configure subscribes to BuildingPlaced and then binds existing plots; disabling or
 * reconfiguring unsubscribes first, so only the current service holds the handler.
 */
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    /// <summary>Binds newly placed and already existing FarmPlot2D instances to the day cycle.</summary>
    [DisallowMultipleComponent]
    public sealed class FarmPlotPlacementBinder2D : MonoBehaviour
    {
        [SerializeField] private BuildingPlacementService2D placementService;
        [SerializeField] private FarmDayCycle2D dayCycle;

        /// <summary>
        /// Records whether HandleBuildingPlaced is attached, so repeated Subscribe calls never add
        /// the handler twice.
        /// </summary>
        private bool subscribed;

        private void OnEnable()
        {
            Subscribe();
            BindExistingPlots();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        public void Configure(BuildingPlacementService2D service, FarmDayCycle2D cycle)
        {
            // The handler is detached from the old service before the fields are replaced, because
            // Unsubscribe only reaches the service currently stored.
            Unsubscribe();
            placementService = service;
            dayCycle = cycle;
            Subscribe();
            BindExistingPlots();
        }

        private void Subscribe()
        {
            if (subscribed || placementService == null) return;
            placementService.BuildingPlaced += HandleBuildingPlaced;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (subscribed && placementService != null) placementService.BuildingPlaced -= HandleBuildingPlaced;
            subscribed = false;
        }

        private void HandleBuildingPlaced(PlacedBuilding2D building)
        {
            if (building == null) return;
            // Passing true also includes inactive child plots.
            FarmPlot2D[] plots = building.GetComponentsInChildren<FarmPlot2D>(true);
            for (int i = 0; i < plots.Length; i++)
                plots[i].BindDayCycle(dayCycle);
        }

        private void BindExistingPlots()
        {
            if (dayCycle == null) return;
            FarmPlot2D[] plots = FindObjectsByType<FarmPlot2D>(FindObjectsInactive.Include);
            for (int i = 0; i < plots.Length; i++)
                plots[i].BindDayCycle(dayCycle);
        }
    }
}
