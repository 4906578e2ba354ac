/*
 * Chooses where a caravan enters the map and where its stall stands. Prepare must run first. It
 * caches the grid and village center, gathers exclusion bounds from farm zones and placement
 * blockers that are not under a TradePoint2D, and collects storehouse delivery points and doors of
 * housing buildings. It then flood-fills 4-connected walkable cells from the cell nearest the
 * center. TryEntrance and TrySite read only those caches, and TrySite uses Valid as its footprint
 * test.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class CaravanSitePlanner
    {
        static readonly Vector2Int[] Steps = { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down };
        public static readonly Vector2 ReservedSize = new(5, 4);
        readonly HashSet<int> reachable = new(); readonly Queue<int> queue = new();
        DynamicNavigationGrid2D grid; SettlementBuildGrid2D buildings; Bounds[] exclusions; Vector2[] entrances; Vector2 center;
        public void Prepare(DynamicNavigationGrid2D navigation, Vector2 village)
        {
            grid = navigation; center = village;
            buildings = Object.FindAnyObjectByType<SettlementBuildGrid2D>();
            var blocked = new List<Bounds>();
            blocked.AddRange(Object.FindObjectsByType<FarmZone2D>().Select(f => f.WorldBounds));
            foreach (var blocker in Object.FindObjectsByType<BuildPlacementBlocker2D>()) if (blocker.GetComponentInParent<TradePoint2D>() == null) foreach (var collider in blocker.GetComponentsInChildren<Collider2D>()) blocked.Add(collider.bounds);
            exclusions = blocked.ToArray();
            entrances = Object.FindObjectsByType<VillageStorehouse2D>().Select(s => s.DeliveryPosition).Concat(Object.FindObjectsByType<PlacedBuilding2D>().Where(h => h.Definition != null && h.Definition.HousingCapacity > 0).Select(VillageDailyRoutine.Door)).ToArray();
            // If no walkable cell lies within search argument 12 of the center, reachable stays
            // empty, so TryEntrance and TrySite later return false.
            reachable.Clear(); queue.Clear(); int start = grid.FindNearestWalkableIndex(center, 12); if (start < 0) return;
            reachable.Add(start); queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue(); grid.GetCoordinates(cell, out int x, out int z);
                // reachable.Add returns false for a repeated cell, so each cell is enqueued once.
                foreach (var step in Steps) if (grid.TryCoordinatesToIndex(x + step.x, z + step.y, out int next) && grid.IsWalkable(next) && reachable.Add(next)) queue.Enqueue(next);
            }
        }
        public bool TryEntrance(Vector2 direction, out Vector2 point)
        {
            point = default; float best = float.NegativeInfinity; bool found = false;
            // A near-zero direction falls back to left.
            if (direction.sqrMagnitude < 0.001f) direction = Vector2.left;
            foreach (int cell in reachable)
            {
                // Interior cells are skipped, so only cells within three cells of the grid edge
                // are candidates.
                grid.GetCoordinates(cell, out int x, out int z); if (x > 2 && z > 2 && x < grid.Width - 3 && z < grid.Height - 3) continue;
                // Alignment is weighted by 1000, so it dominates and distance only breaks
                // near-ties. A candidate with cosine 1 at 30 units scores 970, but one with cosine
                // 0.99 at 5 units scores 985 and wins.
                var candidate = grid.GetCellCenter(cell); float score = Vector2.Dot((candidate - center).normalized, direction.normalized) * 1000 - Vector2.Distance(candidate, center);
                if (score > best) { best = score; point = candidate; found = true; }
            }
            return found;
        }
        public bool TrySite(out Vector2 site)
        {
            site = default; float best = float.NegativeInfinity; bool found = false;
            // Scans 2-unit grids over squares of half-width 12, then 24, then 40, and stops at the
            // first square that holds any valid site. Larger squares rescan the inner candidates.
            foreach (float radius in new[] { 12f, 24f, 40f })
            {
                for (float z = -radius; z <= radius; z += 2)
                for (float x = -radius; x <= radius; x += 2)
                {
                    var candidate = center + new Vector2(x, z); if (!Valid(candidate)) continue;
                    float score = 0; var road = VillageFootpaths2D.Active; if (road is not null)
                    {
                        // Adds 7 once if road lies 3 units away in any of the four directions.
                        // Standing on road costs 15.
                        for (int i = 0; i < 4; i++) if (road.HasRoad(candidate + (Vector2)Steps[i] * 3)) { score += 7; break; }
                        if (road.HasRoad(candidate)) score -= 15;
                    }
                    float entranceDistance = entrances.Length == 0 ? 0 : entrances.Min(p => Vector2.Distance(p, candidate));
                    // The center distance weighs about 6.7 times more than the distance to the
                    // nearest entrance.
                    score += -Vector2.Distance(candidate, center) - entranceDistance * .15f;
                    if (score > best) { best = score; site = candidate; found = true; }
                }
                if (found) return true;
            }
            return false;
        }
        public bool Valid(Vector2 point)
        {
            // A depth of 2 lets these bounds intersect the collider bounds gathered in Prepare.
            var bounds = new Bounds(point, new(ReservedSize.x, ReservedSize.y, 2));
            if (exclusions.Any(b => b.Intersects(bounds)) || entrances.Any(p => bounds.Contains(p))) return false;
            // Probes the 5x4 footprint every 0.5 units, giving 11 columns by 9 rows, or 99 points.
            // Each point must lie in the flood-filled region and be free of buildings.
            for (float z = -2; z <= 2; z += .5f) for (float x = -2.5f; x <= 2.5f; x += .5f)
            {
                var probe = point + new Vector2(x, z); if (!grid.TryWorldToIndex(probe, out int cell) || !reachable.Contains(cell) || buildings != null && buildings.TryGetOccupantAtWorld(probe, out _)) return false;
            }
            return true;
        }
    }
}
