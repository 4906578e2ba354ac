/*
 * Finds where arriving immigrants enter the village and where a group stands once it is there.
 * TryFind runs a breadth-first search over walkable cells, starting from the cell nearest the
 * village, until it reaches a cell within three cells of any grid edge; that cell's center becomes
 * the entrance. GroupPosition then probes cells along one axis through the entrance for a walkable
 * spot that is clear of other groups and reachable by path.
 */
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class ImmigrationEntryPlanner
    {
        private static readonly Vector2Int[] Neighbors =
            { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down };

        public static Vector2 GroupPosition(DynamicNavigationGrid2D grid, Vector2 entrance, IEnumerable<Vector2> occupied)
        {
            if (!grid.TryWorldToIndex(entrance, out int start)) return entrance;
            grid.GetCoordinates(start, out int sx, out int sy);
            // Near the left or right edge the probes run along the y axis; otherwise they run
            // along x.
            Vector2Int inward = sx <= 2 || sx >= grid.Width - 3 ? Vector2Int.up : Vector2Int.right;
            for (int attempt = 0; attempt < 17; attempt++)
            {
                // Offsets alternate around the entrance: attempts 0,1,2,3,4 give 0,2,-2,4,-4, so
                // 17 attempts cover 0 and every even offset out to ±16.
                int offset = attempt % 2 == 0 ? -attempt : attempt + 1;
                if (!grid.TryCoordinatesToIndex(sx + inward.x * offset, sy + inward.y * offset, out int candidate) ||
                    !grid.IsWalkable(candidate)) continue;
                Vector2 position = grid.GetCellCenter(candidate);
                bool free = true;
                // A cell is free only if every occupied position is at least 0.75 units from it.
                foreach (Vector2 other in occupied) free &= Vector2.Distance(other, position) >= 0.75f;
                if (free && HaulRouting.CanReach(grid, entrance, position)) return position;
            }
            // Falls back to the entrance itself when no probe qualifies.
            return entrance;
        }
        public static bool TryFind(DynamicNavigationGrid2D grid, Vector2 village, out Vector2 entrance)
        {
            entrance = default;
            if (grid == null) return false;
            int start = grid.FindNearestWalkableIndex(village, 12);
            if (start < 0) return false;
            var seen = new HashSet<int> { start };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                grid.GetCoordinates(current, out int x, out int y);
                // Uses a three-cell margin: on a grid 40 wide, x values 0–2 and 37–39 count as
                // edge cells.
                if (x <= 2 || y <= 2 || x >= grid.Width - 3 || y >= grid.Height - 3)
                {
                    entrance = grid.GetCellCenter(current);
                    return true;
                }
                foreach (Vector2Int d in Neighbors)
                    if (grid.TryCoordinatesToIndex(x + d.x, y + d.y, out int next) &&
                        grid.IsWalkable(next) && seen.Add(next)) queue.Enqueue(next);
            }
            return false;
        }
    }
}
