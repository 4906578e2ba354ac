/*
 * Keeps a cell-to-building map over a rectangular grid anchored at a world origin and decides
 * whether a building definition may be placed at an anchor cell. CanPlace runs prefab, bounds,
 * zone, occupancy, spacing and physics-overlap checks in that order, and the first failure
 * supplies a localized reason. TryRegister and Unregister write the map, and they and Configure
 * raise OccupancyVersion so callers can detect changes. World positions become cells by
 * subtracting the origin, dividing by cell size and flooring.
 */
using System.Collections.Generic;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Buildings.Fences;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Authoritative logical build cells for player-placed structures.
    /// A two-cell footprint occupies two adjacent cells, rather than one large occupant cell.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettlementBuildGrid2D : MonoBehaviour
    {
        /// <summary>
        /// One entry per covered cell, so a 2x2 building sits under four keys with the same value
        /// and OccupiedCellCount counts cells, not buildings.
        /// </summary>
        private readonly Dictionary<Vector2Int, PlacedBuilding2D> occupants = new Dictionary<Vector2Int, PlacedBuilding2D>();
        private const int OverlapCapacity = 64;
        /// <summary>
        /// Reused by every overlap query so placement previews do not allocate a new list per call.
        /// </summary>
        private readonly List<Collider2D> overlapResults = new List<Collider2D>(OverlapCapacity);
        private ContactFilter2D placementFilter;
        [SerializeField] private Vector2 worldOrigin = new Vector2(2f, 2f);
        [SerializeField] private Vector2Int gridSize = new Vector2Int(36, 20);
        [SerializeField, Min(0.25f)] private float cellSize = 1f;
        [SerializeField] private SettlementZoneMap2D zoneMap;

        public Vector2 WorldOrigin => worldOrigin;
        public Vector2Int GridSize => gridSize;
        public float CellSize => cellSize;
        public int OccupiedCellCount => occupants.Count;
        internal int OccupancyVersion { get; private set; }
        /// <summary>
        /// With the defaults this spans (2,2) to (38,22).
        /// </summary>
        public Rect WorldBounds => new Rect(worldOrigin, new Vector2(gridSize.x * cellSize, gridSize.y * cellSize));

        private void Awake()
        {
            RebuildFilter();
        }

        /// <summary>
        /// Applies start-state sizing without allowing a reconfigured grid to retain stale occupancy.
        /// </summary>
        public void Configure(Vector2 origin, Vector2Int size, float logicalCellSize, SettlementZoneMap2D settlementZones = null)
        {
            worldOrigin = origin;
            gridSize = new Vector2Int(Mathf.Max(1, size.x), Mathf.Max(1, size.y));
            cellSize = Mathf.Max(0.25f, logicalCellSize);
            zoneMap = settlementZones;
            // Existing buildings are not touched; only their cell entries are dropped, so
            // TryGetOccupant no longer finds them.
            occupants.Clear();
            OccupancyVersion++;
            RebuildFilter();
        }

        /// <summary>
        /// Converts a world position to the anchor cell that centres the footprint on the cell under that position.
        /// </summary>
        public Vector2Int SnapAnchor(Vector2 worldPosition, Vector2Int footprint)
        {
            // With origin (2,2) and cell size 1, position (7.5,4.2) and a 2x2 footprint give local
            // (5.5,2.2), cell (5,2) and anchor (4,1), so the cursor cell is the footprint's
            // upper-right cell; a 3x3 footprint puts it in the middle.
            var localCell = (worldPosition - worldOrigin) / cellSize;
            var anchor = new Vector2Int(Mathf.FloorToInt(localCell.x), Mathf.FloorToInt(localCell.y));
            var safeFootprint = SanitizeFootprint(footprint);
            return new Vector2Int(anchor.x - safeFootprint.x / 2, anchor.y - safeFootprint.y / 2);
        }

        public Vector2 GetPlacementCenter(Vector2Int anchor, Vector2Int footprint)
        {
            var safeFootprint = SanitizeFootprint(footprint);
            // Anchor (4,1) with a 2x2 footprint and the defaults gives (2,2) + (5,2) = (7,4).
            return worldOrigin + new Vector2((anchor.x + safeFootprint.x * 0.5f) * cellSize, (anchor.y + safeFootprint.y * 0.5f) * cellSize);
        }

        /// <summary>
        /// Checks every occupied cell, then verifies no unrelated physical obstacle intersects the visual footprint.
        /// </summary>
        public bool CanPlace(BuildingDefinition definition, Vector2Int anchor, out string reason, bool ignoreMobileActors = true)
        {
            if (definition == null || definition.Prefab == null)
            {
                reason = GameLocalization.Get("build.status.prefab_missing");
                return false;
            }
            var footprint = definition.Footprint;
            if (!Contains(anchor, footprint))
            {
                reason = GameLocalization.Get("build.status.outside");
                return false;
            }

            // Farmland definitions skip the zone map; with no zone map any zone is accepted.
            if (definition.PlacementZone != SettlementZoneType.Farmland && zoneMap != null && !zoneMap.AllowsBuilding(definition, GetWorldBounds(anchor, footprint)))
            {
                reason = definition.PlacementZone == SettlementZoneType.Farmland ? GameLocalization.Get("build.status.farm_zone") : GameLocalization.Get("build.status.village_zone");
                return false;
            }

            for (var y = 0; y < footprint.y; y++)
            {
                for (var x = 0; x < footprint.x; x++)
                {
                    if (!occupants.ContainsKey(anchor + new Vector2Int(x, y))) continue;
                    reason = GameLocalization.Get("build.status.occupied");
                    return false;
                }
            }

            // Spacing applies only when both the new prefab and a neighbour are neither
            // ConnectableBarrier2D, LivestockGate2D nor FarmPlot2D.
            if (NeedsSpacing(definition) && HasAdjacentBuilding(anchor, footprint))
            {
                reason = GameLocalization.Get("build.status.needs_spacing");
                return false;
            }
            // The physics test runs last, after the dictionary checks pass; the reason key depends
            // on whether mobile actors were ignored.
            if (OverlapsPlacementBlocker(anchor, footprint, ignoreMobileActors, IsBarrier(definition.Prefab)))
            {
                reason = GameLocalization.Get(ignoreMobileActors ? "build.status.obstacle" : "build.status.blocked");
                return false;
            }
            reason = string.Empty;
            return true;
        }

        private static bool IsBarrier(GameObject owner)
        {
            return owner != null && (owner.TryGetComponent<ConnectableBarrier2D>(out _) || owner.TryGetComponent<LivestockGate2D>(out _));
        }

        private static bool NeedsSpacing(BuildingDefinition definition)
        {
            return definition != null && definition.Prefab is { } owner && !IsBarrier(owner) && !owner.TryGetComponent<FarmPlot2D>(out _);
        }

        private bool HasAdjacentBuilding(Vector2Int anchor, Vector2Int footprint)
        {
            bool BlocksSpacing(int x, int y) => TryGetOccupant(new Vector2Int(x, y), out var building) && NeedsSpacing(building.Definition);
            // Walks the ring one cell outside the footprint, corners included: anchor (3,4) with a
            // 2x1 footprint checks rows y=3 and y=5 for x 2..5, then columns x=2 and x=5 for y=4.
            var maxX = anchor.x + footprint.x;
            var maxY = anchor.y + footprint.y;
            for (var x = anchor.x - 1; x <= maxX; x++)
            {
                if (BlocksSpacing(x, anchor.y - 1) || BlocksSpacing(x, maxY)) return true;
            }
            for (var y = anchor.y; y < maxY; y++)
            {
                if (BlocksSpacing(anchor.x - 1, y) || BlocksSpacing(maxX, y)) return true;
            }
            return false;
        }

        public bool TryRegister(PlacedBuilding2D building, Vector2Int anchor, Vector2Int footprint)
        {
            var safeFootprint = SanitizeFootprint(footprint);
            if (building == null || !Contains(anchor, safeFootprint)) return false;
            // Every cell is checked before any is written, so a failed registration leaves the map
            // unchanged.
            for (var y = 0; y < safeFootprint.y; y++)
            {
                for (var x = 0; x < safeFootprint.x; x++)
                {
                    if (occupants.ContainsKey(anchor + new Vector2Int(x, y))) return false;
                }
            }
            for (var y = 0; y < safeFootprint.y; y++)
            {
                for (var x = 0; x < safeFootprint.x; x++)
                {
                    occupants[anchor + new Vector2Int(x, y)] = building;
                }
            }
            OccupancyVersion++;
            return true;
        }

        public void Unregister(PlacedBuilding2D building)
        {
            if (building == null || occupants.Count == 0) return;
            var footprint = building.Definition.Footprint;
            for (var y = 0; y < footprint.y; y++)
            {
                for (var x = 0; x < footprint.x; x++)
                {
                    var cell = building.Anchor + new Vector2Int(x, y);
                    // Only cells still mapped to this building are removed, so cells held by
                    // another building stay intact.
                    if (occupants.TryGetValue(cell, out var occupant) && occupant == building) occupants.Remove(cell);
                }
            }
            OccupancyVersion++;
        }

        public bool TryGetOccupant(Vector2Int cell, out PlacedBuilding2D building)
        {
            // A destroyed Unity object compares equal to null, so stale entries read as empty here
            // while still counting in OccupiedCellCount.
            return occupants.TryGetValue(cell, out building) && building != null;
        }

        public bool TryGetOccupantAtWorld(Vector2 worldPosition, out PlacedBuilding2D building)
        {
            var localCell = (worldPosition - worldOrigin) / cellSize;
            var cell = new Vector2Int(Mathf.FloorToInt(localCell.x), Mathf.FloorToInt(localCell.y));
            return TryGetOccupant(cell, out building);
        }

        internal bool OverlapsOccupiedCells(Rect worldRect)
        {
            // Produces a half-open cell range clamped to the grid: with origin (2,2) and cell size
            // 1, a rect from (2.5,2.5) to (4,3) yields min (0,0) and max (2,1), testing cells
            // (0,0) and (1,0).
            var min = Vector2Int.Max(Vector2Int.zero, Vector2Int.FloorToInt((worldRect.min - worldOrigin) / cellSize));
            var max = Vector2Int.Min(gridSize, Vector2Int.CeilToInt((worldRect.max - worldOrigin) / cellSize));
            for (var y = min.y; y < max.y; y++)
            {
                for (var x = min.x; x < max.x; x++)
                {
                    if (TryGetOccupant(new Vector2Int(x, y), out _)) return true;
                }
            }
            return false;
        }

        public bool TryGetAllowedArea(BuildingDefinition definition, out Rect bounds)
        {
            bounds = WorldBounds;
            // Without a zone map, or for farmland, the whole grid is the allowed area; a null
            // definition gets grid bounds but returns false.
            if (definition == null || zoneMap == null || definition.PlacementZone == SettlementZoneType.Farmland) return definition != null;
            return zoneMap.TryGetBounds(definition.PlacementZone, out bounds);
        }

        private bool Contains(Vector2Int anchor, Vector2Int footprint)
        {
            return anchor.x >= 0 && anchor.y >= 0 && anchor.x + footprint.x <= gridSize.x && anchor.y + footprint.y <= gridSize.y;
        }

        private Rect GetWorldBounds(Vector2Int anchor, Vector2Int footprint)
        {
            return new Rect(worldOrigin + (Vector2)anchor * cellSize, new Vector2(footprint.x * cellSize, footprint.y * cellSize));
        }

        /// <summary>
        /// Spatial query used by UI preview and registration; it does not move or mutate any actors.
        /// </summary>
        internal bool OverlapsPlacementBlocker(Vector2Int anchor, Vector2Int footprint, bool ignoreMobileActors, bool placingBarrier = false)
        {
            // A default ContactFilter2D has useLayerMask false, so this rebuilds the filter if the
            // query runs before Awake.
            if (!placementFilter.useLayerMask) RebuildFilter();
            var center = GetPlacementCenter(anchor, footprint);
            // Each side shrinks by 0.04 world units, so colliders that only touch the footprint's
            // edge are not reported.
            var size = new Vector2(Mathf.Max(0.05f, footprint.x * cellSize - 0.08f), Mathf.Max(0.05f, footprint.y * cellSize - 0.08f));
            var overlapCount = Physics2D.OverlapBox(center, size, 0f, placementFilter, overlapResults);
            for (var i = 0; i < overlapCount; i++)
            {
                var overlap = overlapResults[i];
                if (overlap != null && IsPlacementBlockingCollider(overlap, ignoreMobileActors, placingBarrier)) return true;
            }
            return false;
        }

        private static bool IsPlacementBlockingCollider(Collider2D overlap, bool ignoreMobileActors, bool placingBarrier)
        {
            // A collider under a PlacedBuilding2D blocks unless a barrier is being placed over a
            // registered barrier building; mobile bodies are then skipped if requested; a
            // BuildPlacementBlocker2D blocks even as a trigger; other triggers never block; of the
            // rest only non-static bodies block, so static scenery without a blocker component
            // passes.
            var placedBuilding = overlap.GetComponentInParent<PlacedBuilding2D>();
            if (placedBuilding != null) return !placingBarrier || !placedBuilding.IsRegistered || !IsBarrier(placedBuilding.gameObject);
            var body = overlap.attachedRigidbody;
            if (ignoreMobileActors && body != null && body.bodyType != RigidbodyType2D.Static) return false;
            if (overlap.GetComponentInParent<BuildPlacementBlocker2D>() != null) return true;
            if (overlap.isTrigger) return false;
            return body != null && body.bodyType != RigidbodyType2D.Static;
        }

        private void RebuildFilter()
        {
            // All layers and triggers are gathered because filtering happens per collider in
            // IsPlacementBlockingCollider.
            placementFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = Physics2D.AllLayers,
                useTriggers = true
            };
        }

        private static Vector2Int SanitizeFootprint(Vector2Int footprint)
        {
            // Zero or negative sizes become 1, so (0,3) is treated as (1,3).
            return new Vector2Int(Mathf.Max(1, footprint.x), Mathf.Max(1, footprint.y));
        }
    }
}
