/*
 * Finds and repairs positions for wild forage nodes. A point is blocked when it lies within 12
 * units of the village gathering point, or of the build grid center when there is none, or when it
 * overlaps a registered building. TryFind scans flood-filled reachable cells near a target,
 * nearest first, and returns the first one that passes every placement test.
 * RepairInvalidLocations moves each blocked node, first searching within 12 units and then over
 * the whole reachable set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    internal sealed class WildForagePlacement2D
    {
        const float VillageClearRadius = 12;
        readonly DynamicNavigationGrid2D navigation;
        readonly SettlementBuildGrid2D grid;
        readonly HashSet<int> reachable;
        readonly List<WildCropSourceState> nodes;
        readonly Vector2 villageCenter;
        public WildForagePlacement2D(DynamicNavigationGrid2D navigation, SettlementBuildGrid2D grid, HashSet<int> reachable, List<WildCropSourceState> nodes)
        {
            this.navigation = navigation;
            this.grid = grid;
            this.reachable = reachable;
            this.nodes = nodes;
            villageCenter = VillageGatheringPoint2D.Active != null ? (Vector2)VillageGatheringPoint2D.Active.transform.position : grid.WorldBounds.center;
        }
        public bool IsBlocked(Vector2 point)
        {
            if ((point - villageCenter).sqrMagnitude < VillageClearRadius * VillageClearRadius) return true;
            return OverlapsBuilding(point);
        }
        public bool OverlapsBuilding(Vector2 point)
        {
            foreach (var building in SettlementSceneIndex.Buildings.Where(b => b.IsRegistered))
            {
                if (building.Definition == null) continue;
                // The footprint is converted to world size plus a 0.8 margin, which is 0.4 on each
                // side.
                var size = (Vector2)building.Definition.Footprint * grid.CellSize + Vector2.one * 0.8f;
                if (new Rect(grid.GetPlacementCenter(building.Anchor, building.Definition.Footprint) - size * .5f, size).Contains(point)) return true;
                var solid = building.GetComponent<BoxCollider2D>();
                // Bounds.Expand grows the total size by 0.8. The point takes the bounds' own z, so
                // only x and y decide containment.
                if (solid != null && solid.enabled) { var bounds = solid.bounds; bounds.Expand(0.8f); if (bounds.Contains(new(point.x, point.y, bounds.center.z))) return true; }
            }
            return false;
        }
        public bool TryFind(Vector2 target, WildCropSourceState ignored, out Vector2 point, float radius = 6)
        {
            // Ties in distance are broken by cell index, so the same inputs always yield the same
            // cell.
            foreach (var cell in reachable.Where(c => (navigation.GetCellCenter(c) - target).sqrMagnitude <= radius * radius).OrderBy(c => (navigation.GetCellCenter(c) - target).sqrMagnitude).ThenBy(c => c))
            {
                var candidate = navigation.GetCellCenter(cell);
                // Rejects cells outside the build area, in water, blocked, or within 2 units of
                // another node. The node being moved is ignored in that check.
                if (!grid.WorldBounds.Contains(candidate) || WaterFootprint.Contains(candidate) || IsBlocked(candidate) || nodes.Any(n => n != ignored && Vector2.Distance(candidate, new(n.x, n.y)) < 2)) continue;
                // Colliders of blockers or buildings within 0.8 units reject the cell, unless they
                // belong to a wild crop source.
                if (Physics2D.OverlapCircleAll(candidate, .8f).Any(c => c.GetComponentInParent<WildCropSource2D>() == null && (c.GetComponentInParent<BuildPlacementBlocker2D>() != null || c.GetComponentInParent<PlacedBuilding2D>() != null))) continue;
                point = candidate; return true;
            }
            point = default; return false;
        }
        public int RepairInvalidLocations()
        {
            int repaired = 0;
            foreach (var node in nodes)
            {
                var point = new Vector2(node.x, node.y);
                if (!IsBlocked(point)) continue;
                // Retries with an unlimited radius. A node stays in place when no cell fits at
                // all.
                if (!TryFind(point, node, out var replacement, VillageClearRadius) && !TryFind(point, node, out replacement, float.PositiveInfinity)) continue;
                node.x = replacement.x; node.y = replacement.y; repaired++;
            }
            return repaired;
        }
    }
}
