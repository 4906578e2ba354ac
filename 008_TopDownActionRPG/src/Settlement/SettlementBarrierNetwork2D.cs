/*
 * Keeps a registry of connectable barriers keyed by their anchor cell and recomputes each
 * barrier's four-direction connection mask as the placement service reports changes. Placing a
 * barrier stores it and refreshes it and its four neighbours; removing one drops it and refreshes
 * the neighbours; any move or change rescans the whole scene. Pasture gates are not stored by the
 * placement handler; instead, neighbouring barriers ask the build grid for them directly. Event
 * subscription follows enable and disable, and the registry is first built in Start.
 */
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Updates the connections of neighbouring fences and animal gates.</summary>
    [DefaultExecutionOrder(-55)][DisallowMultipleComponent]
    public sealed class SettlementBarrierNetwork2D : MonoBehaviour
    {
        /// <summary>
        /// Bit flags for the visual mask; for example, barriers to the north and west give 1|8 = 9.
        /// </summary>
        private const int North = 1, East = 2, South = 4, West = 8;
        /// <summary>
        /// The order matches the flag bits: index i corresponds to 1 &lt;&lt; i, so up=1, right=2,
        /// down=4 and left=8.
        /// </summary>
        private static readonly Vector2Int[] NeighbourOffsets = {
            Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
        [SerializeField] private BuildingPlacementService2D placementService;
        [SerializeField] private SettlementBuildGrid2D buildGrid;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        /// <summary>
        /// Filled only from buildings that carry a ConnectableBarrier2D; a later entry at the same
        /// anchor overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<Vector2Int, ConnectableBarrier2D> cells = new();

        public void Configure(BuildingPlacementService2D service, SettlementBuildGrid2D grid, DynamicNavigationGrid2D navigation)
        { Unsubscribe(); placementService = service; buildGrid = grid; navigationGrid = navigation; Subscribe(); }
        private bool started;
        /// <summary>
        /// The first enable runs before Start, so the build waits for Start; later re-enables
        /// rebuild because OnDisable cleared the registry.
        /// </summary>
        private void OnEnable() { Subscribe(); if (started) RebuildRegistry(); }
        private void Start() { started = true; RebuildRegistry(); }
        private void OnDisable() { Unsubscribe(); cells.Clear(); }
        private void RegisterPlacedBarrier(PlacedBuilding2D building)
        {
            if (building != null && building.Definition.BuildingId == "building_pasture_gate")
            { RefreshWithNeighbours(building.Anchor); return; }
            if (building == null || !building.TryGetComponent(out ConnectableBarrier2D barrier)) return;
            cells[building.Anchor] = barrier; RefreshWithNeighbours(building.Anchor);
        }
        private void UnregisterPlacedBarrier(PlacedBuilding2D building)
        {
            if (building == null) return;
            if (building.Definition.BuildingId == "building_pasture_gate")
            {
                foreach (Vector2Int offset in NeighbourOffsets) Refresh(building.Anchor + offset);
                return;
            }
            // Nothing is refreshed if the anchor was never registered.
            if (!cells.Remove(building.Anchor)) return;
            foreach (Vector2Int offset in NeighbourOffsets) Refresh(building.Anchor + offset);
        }
        private void RebuildRegistry()
        {
            cells.Clear();
            foreach (var building in Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude))
                if (building != null && building.IsRegistered
                    && building.TryGetComponent(out ConnectableBarrier2D barrier)) cells[building.Anchor] = barrier;
            foreach (Vector2Int a in cells.Keys) Refresh(a);
        }
        /// <summary>
        /// The argument is ignored and the scene is rescanned, so both the old and new positions
        /// end up correct.
        /// </summary>
        private void HandleBuildingMoved(PlacedBuilding2D _) => RebuildRegistry();
        private void RefreshWithNeighbours(Vector2Int anchor)
        { Refresh(anchor); foreach (Vector2Int o in NeighbourOffsets) Refresh(anchor + o); }
        private void Refresh(Vector2Int anchor)
        {
            // Unity's null check also skips barriers that have been destroyed but are still in the
            // dictionary.
            if (!cells.TryGetValue(anchor, out ConnectableBarrier2D barrier) || barrier == null) return;
            int visual = 0;
            visual |= Connects(barrier, anchor + Vector2Int.up) ? North : 0;
            visual |= Connects(barrier, anchor + Vector2Int.right) ? East : 0;
            visual |= Connects(barrier, anchor + Vector2Int.down) ? South : 0;
            visual |= Connects(barrier, anchor + Vector2Int.left) ? West : 0;
            int gates = 0;
            for (int i = 0; i < NeighbourOffsets.Length; i++)
            {
                // Only operational gates count here, whereas Connects does not check
                // IsOperational.
                if (buildGrid == null || !buildGrid.TryGetOccupant(anchor + NeighbourOffsets[i], out var occupant)
                    || !occupant.IsOperational
                    || occupant.Definition.BuildingId != "building_pasture_gate") continue;
                var gate = occupant.GetComponent<LivestockGate2D>();
                // The negated offset points from the gate back to this barrier; for example, a
                // gate to the east (index 1) is asked about the left and sets bit 2.
                if (gate != null && gate.ConnectsTo(-NeighbourOffsets[i])) gates |= 1 << i;
            }
            // The cell size falls back to 1 when there is no build grid.
            barrier.ApplyMask(visual, navigationGrid, gates, buildGrid != null ? buildGrid.CellSize : 1f);
        }
        private bool Connects(ConnectableBarrier2D source, Vector2Int neighbour)
        {
            // A gate in the neighbour cell takes priority over the registry lookup.
            if (buildGrid != null && buildGrid.TryGetOccupant(neighbour, out var occupant)
                && occupant.Definition.BuildingId == "building_pasture_gate")
            {
                var sourceBuilding = source.GetComponent<PlacedBuilding2D>();
                if (sourceBuilding != null && sourceBuilding.IsRegistered)
                {
                    var gate = occupant.GetComponent<LivestockGate2D>();
                    // Anchor minus neighbour is the direction from the gate to the source; for
                    // example, source (3,2) and gate (4,2) give (-1,0).
                    return gate != null && gate.ConnectsTo(source.GetComponent<PlacedBuilding2D>().Anchor - neighbour);
                }
            }
            // This is also reached when the source is unregistered, even if a gate occupies the
            // neighbour cell.
            return cells.TryGetValue(neighbour, out ConnectableBarrier2D b) && b != null;
        }

        private void Subscribe()
        {
            if (placementService == null) return;
            // Removing before adding keeps a single handler even though both Configure and
            // OnEnable call Subscribe.
            placementService.BuildingPlaced -= RegisterPlacedBarrier; placementService.BuildingPlaced += RegisterPlacedBarrier;
            placementService.BuildingRemoved -= UnregisterPlacedBarrier; placementService.BuildingRemoved += UnregisterPlacedBarrier;
            placementService.BuildingMoved -= HandleBuildingMoved; placementService.BuildingMoved += HandleBuildingMoved;
            placementService.BuildingChanged -= HandleBuildingMoved; placementService.BuildingChanged += HandleBuildingMoved;
        }
        private void Unsubscribe()
        {
            // With no service there is nothing to detach.
            if (placementService == null) return;
            placementService.BuildingPlaced -= RegisterPlacedBarrier;
            placementService.BuildingRemoved -= UnregisterPlacedBarrier;
            placementService.BuildingMoved -= HandleBuildingMoved;
            placementService.BuildingChanged -= HandleBuildingMoved;
        }
    }
}
