/*
 * Keeps a rectangular cell grid over a world rectangle for pathfinding. Each cell has an obstacle
 * block count, authored area costs, and per-call crowd and faction control costs. Obstacles and
 * cost areas keep a record of the cells they changed, so an update or removal subtracts exactly
 * what was added before. Each obstacle or cost-area change raises a grid-wide version and stamps
 * the changed cells with it. IsPathDirty compares those stamps against the version a path was
 * planned under. Several entry points call EnsureInitialized, which reallocates the arrays when
 * the bounds or cell size no longer match the current dimensions.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.World.Navigation;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// The negative execution order runs this component's Awake, and so its array setup, ahead of
    /// components left at the default order.
    /// </summary>
    [DefaultExecutionOrder(-75)]
    [DisallowMultipleComponent]
    public sealed class DynamicNavigationGrid2D : MonoBehaviour, INavigationGrid
    {
        /// <summary>
        /// With the default cell size of 0.5, this 28 by 18 rectangle gives a 56 by 36 grid of 2016
        /// cells.
        /// </summary>
        [SerializeField] private Rect worldBounds = new Rect(-0.5f, -0.5f, 28f, 18f);
        [SerializeField, Min(0.2f)] private float cellSize = 0.5f;
        /// <summary>
        /// Added on every side of an obstacle's bounds before its cells are blocked, so a path
        /// through cell centers keeps at least roughly this distance from the obstacle.
        /// </summary>
        [SerializeField, Min(0f)] private float agentClearance = 0.32f;

        /// <summary>
        /// The cell indices each obstacle last blocked, so re-registration or removal decrements
        /// exactly those cells.
        /// </summary>
        private readonly Dictionary<NavigationObstacle2D, List<int>> obstacleCells = new();
        private readonly Dictionary<NavigationCostArea2D, CostAreaRegistration> costAreas = new();
        /// <summary>
        /// How many obstacles cover each cell; a cell is walkable only while this is zero or less,
        /// so overlapping obstacles can be removed one at a time without unblocking each other's
        /// cells.
        /// </summary>
        private int[] blockedCounts = Array.Empty<int>();
        /// <summary>
        /// The NavigationVersion at which each cell was last touched by an obstacle or cost area.
        /// </summary>
        private int[] cellVersions = Array.Empty<int>();
        /// <summary>
        /// Player units add to playerControlCosts, and enemy movers pay it in GetTraversalCost;
        /// enemyControlCosts works the other way round, and crowdCosts gets contributions from
        /// every live unit.
        /// </summary>
        private float[] playerControlCosts = Array.Empty<float>();
        private float[] enemyControlCosts = Array.Empty<float>();
        private float[] crowdCosts = Array.Empty<float>();
        private float[] authoredAreaCosts = Array.Empty<float>();

        public int NavigationVersion { get; private set; } = 1;
        /// <summary>
        /// Uses Unity's overloaded equality, so this becomes false once the component is destroyed
        /// even while C# references to it remain.
        /// </summary>
        public bool IsAlive => this != null;
        public float AgentClearance => agentClearance;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int CellCount => Width * Height;
        public IEnumerable<NavigationObstacle2D> RegisteredObstacles => obstacleCells.Keys;
        public float CellSize => cellSize;
        public Rect WorldBounds => worldBounds;

        private void Awake() { EnsureInitialized(); }

        /// <summary>
        /// Replaces bounds and cell size, clamping them like the serialized attributes, forgets
        /// every registered obstacle and area, and zeroes all layers, so anything still in the
        /// scene has to register again.
        /// </summary>
        public void Configure(Rect bounds, float navigationCellSize, float clearance)
        {
            worldBounds = bounds;
            cellSize = Mathf.Max(0.2f, navigationCellSize);
            agentClearance = Mathf.Max(0f, clearance);
            obstacleCells.Clear();
            costAreas.Clear();
            InitializeArrays();
        }

        public bool TryWorldToIndex(Vector2 worldPosition, out int index)
        {
            EnsureInitialized();
            // FloorToInt instead of a cast keeps positions just below the minimum outside the
            // grid: x = -0.6 with xMin -0.5 and size 0.5 gives floor(-0.2) = -1, which then fails
            // the range check.
            int x = Mathf.FloorToInt((worldPosition.x - worldBounds.xMin) / cellSize);
            int y = Mathf.FloorToInt((worldPosition.y - worldBounds.yMin) / cellSize);
            return TryCoordinatesToIndex(x, y, out index);
        }

        public bool TryCoordinatesToIndex(int x, int y, out int index)
        {
            index = -1;
            if (x < 0 || x >= Width || y < 0 || y >= Height)
            {
                return false;
            }
            // Row-major order, so x = 3, y = 2 on a 56-wide grid gives 2 * 56 + 3 = 115.
            index = y * Width + x;
            return true;
        }

        /// <summary>
        /// Inverse of the row-major index with no range check, so it expects an index from this
        /// grid.
        /// </summary>
        public void GetCoordinates(int index, out int x, out int y) { x = index % Width; y = index / Width; }
        public Vector2 GetCellCenter(int index)
        {
            GetCoordinates(index, out int x, out int y);
            return new Vector2(worldBounds.xMin + (x + 0.5f) * cellSize, worldBounds.yMin + (y + 0.5f) * cellSize);
        }
        /// <summary>
        /// Indices outside the array, including the -1 that failed lookups return, count as
        /// blocked.
        /// </summary>
        public bool IsWalkable(int index) => index >= 0 && index < blockedCounts.Length && blockedCounts[index] <= 0;

        public int FindNearestWalkableIndex(Vector2 worldPosition, int maximumCellRadius = 6)
        {
            EnsureInitialized();
            // The origin is clamped into the grid, so a position outside the bounds searches
            // outward from the nearest edge cell.
            int originX = Mathf.Clamp(Mathf.FloorToInt((worldPosition.x - worldBounds.xMin) / cellSize), 0, Width - 1);
            int originY = Mathf.Clamp(Mathf.FloorToInt((worldPosition.y - worldBounds.yMin) / cellSize), 0, Height - 1);
            if (TryCoordinatesToIndex(originX, originY, out int origin) && IsWalkable(origin)) return origin;
            int radius = Mathf.Max(1, maximumCellRadius);
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int r = 1; r <= radius; r++)
            {
                for (int y = originY - r; y <= originY + r; y++)
                {
                    for (int x = originX - r; x <= originX + r; x++)
                    {
                        // Skips interior cells so each pass visits only the square ring at exactly
                        // r cells from the origin.
                        if (Mathf.Abs(x - originX) != r && Mathf.Abs(y - originY) != r) continue;
                        if (!TryCoordinatesToIndex(x, y, out int index) || !IsWalkable(index)) continue;
                        float d = (GetCellCenter(index) - worldPosition).sqrMagnitude;
                        if (d < bestDistance) { bestDistance = d; best = index; }
                    }
                }
                // Returns the closest walkable cell center in the first ring that has any, without
                // checking later rings.
                if (best >= 0) return best;
            }
            // -1 means no walkable cell lies within the given number of rings.
            return -1;
        }

        public float GetTraversalCost(int index, CombatFaction movingFaction, int goalIndex)
        {
            if (!IsWalkable(index)) return float.PositiveInfinity;
            // A mover pays the control cost laid down by the opposing faction; factions other than
            // Player and Enemy pay none.
            float controlledPenalty = movingFaction switch
            {
                CombatFaction.Player => enemyControlCosts[index],
                CombatFaction.Enemy => playerControlCosts[index],
                _ => 0f
            };
            GetCoordinates(index, out int x, out int y);
            GetCoordinates(goalIndex, out int gx, out int gy);
            // Within two cells of the goal in either axis, the control penalty is cut to a fifth,
            // for example 3 becomes 0.6, so the cells right around a contested goal stay cheap to
            // enter.
            bool goalAdjacent = Mathf.Max(Mathf.Abs(x - gx), Mathf.Abs(y - gy)) <= 2;
            if (goalAdjacent) controlledPenalty *= 0.2f;
            // Base step cost 1 plus the crowd, control and authored layers, for example 1 + 0.5 +
            // 0.6 + 2 = 4.1.
            return Mathf.Max(0.05f, 1f + crowdCosts[index] + controlledPenalty + authoredAreaCosts[index]);
        }

        public float GetAuthoredAreaCost(int index)
        {
            return index >= 0 && index < authoredAreaCosts.Length ? authoredAreaCosts[index] : 0f;
        }

        /// <summary>
        /// A path counts as dirty when it is missing or empty, or when any cell from fromIndex
        /// onward is blocked or was stamped after pathVersion; unit cost layers never stamp cells,
        /// so they never dirty a path.
        /// </summary>
        public bool IsPathDirty(List<int> pathCells, int fromIndex, int pathVersion)
        {
            if (pathCells == null || pathCells.Count == 0) return true;
            // Clamping means a fromIndex past the end still checks the final cell.
            for (int i = Mathf.Clamp(fromIndex, 0, pathCells.Count - 1); i < pathCells.Count; i++)
            {
                int cell = pathCells[i];
                // IsWalkable has already range-checked the cell, so the short-circuit keeps the
                // cellVersions lookup in bounds.
                if (!IsWalkable(cell) || cellVersions[cell] > pathVersion) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all three unit layers and rebuilds them from the registry on each call; units
        /// that are dead or have no Defense add nothing.
        /// </summary>
        public void UpdateDynamicUnitCosts(CombatUnitRegistry2D registry, float controlRadius, float controlWeight, float crowdRadius, float crowdWeight)
        {
            EnsureInitialized();
            Array.Clear(playerControlCosts, 0, playerControlCosts.Length);
            Array.Clear(enemyControlCosts, 0, enemyControlCosts.Length);
            Array.Clear(crowdCosts, 0, crowdCosts.Length);
            // With no registry the layers stay cleared.
            if (registry == null) return;
            foreach (SimpleMeleeBrain2D unit in registry.Units)
            {
                if (unit == null || unit.Defense == null || unit.Defense.IsDead) continue;
                Vector2 center = unit.transform.position;
                AddRadialCost(crowdCosts, center, crowdRadius, crowdWeight);
                float[] control = unit.Defense.Faction == CombatFaction.Player ? playerControlCosts : unit.Defense.Faction == CombatFaction.Enemy ? enemyControlCosts : null;
                if (control != null) AddRadialCost(control, center, controlRadius, controlWeight);
            }
        }

        /// <summary>
        /// Each call takes a new version, releases and stamps the obstacle's old cells, then
        /// collects its current footprint plus clearance and blocks and stamps those; after a move,
        /// both old and new cells carry the new version.
        /// </summary>
        public void RegisterOrUpdateObstacle(NavigationObstacle2D obstacle)
        {
            if (obstacle == null) return;
            EnsureInitialized();
            int version = NextNavigationVersion();
            if (obstacleCells.TryGetValue(obstacle, out List<int> previous))
            {
                foreach (int index in previous)
                {
                    // Clamped at zero so the count never goes negative.
                    blockedCounts[index] = Mathf.Max(0, blockedCounts[index] - 1);
                    cellVersions[index] = version;
                }
                previous.Clear();
            }
            else
            {
                previous = new List<int>();
                obstacleCells.Add(obstacle, previous);
            }
            // Cells outside the world bounds are clipped away; an obstacle lying wholly outside
            // stays registered with an empty cell list.
            CollectCells(obstacle.WorldBounds, agentClearance, previous);
            foreach (int index in previous)
            {
                blockedCounts[index]++;
                cellVersions[index] = version;
            }
        }

        /// <summary>
        /// An unknown obstacle returns early without taking a new version.
        /// </summary>
        public void UnregisterObstacle(NavigationObstacle2D obstacle)
        {
            if (obstacle == null || !obstacleCells.TryGetValue(obstacle, out List<int> previous)) return;
            int version = NextNavigationVersion();
            foreach (int index in previous)
            {
                blockedCounts[index] = Mathf.Max(0, blockedCounts[index] - 1);
                cellVersions[index] = version;
            }
            obstacleCells.Remove(obstacle);
        }

        /// <summary>
        /// Re-registration takes the area's old cost off its old cells before adding the new cost,
        /// so its contribution is replaced rather than stacked; separate overlapping areas do add
        /// together.
        /// </summary>
        public void RegisterOrUpdateCostArea(NavigationCostArea2D area)
        {
            if (area == null) return;
            EnsureInitialized();
            int version = NextNavigationVersion();
            if (!costAreas.TryGetValue(area, out CostAreaRegistration registration))
            {
                registration = new CostAreaRegistration();
                costAreas.Add(area, registration);
            }
            else
            {
                RemoveCostAreaContribution(registration, version);
                registration.Cells.Clear();
            }
            // Negative traversal costs are clamped to zero.
            registration.Cost = Mathf.Max(0f, area.TraversalCost);
            // Cost areas use no clearance, so only cells their bounds actually cover are charged.
            CollectCells(area.WorldBounds, 0f, registration.Cells);
            foreach (int index in registration.Cells)
            {
                authoredAreaCosts[index] += registration.Cost;
                cellVersions[index] = version;
            }
        }

        public void UnregisterCostArea(NavigationCostArea2D area)
        {
            if (area == null || !costAreas.TryGetValue(area, out CostAreaRegistration registration)) return;
            int version = NextNavigationVersion();
            RemoveCostAreaContribution(registration, version);
            costAreas.Remove(area);
        }

        private void RemoveCostAreaContribution(CostAreaRegistration registration, int version)
        {
            foreach (int index in registration.Cells)
            {
                // Clamped at zero so float rounding cannot leave a slightly negative cost.
                authoredAreaCosts[index] = Mathf.Max(0f, authoredAreaCosts[index] - registration.Cost);
                cellVersions[index] = version;
            }
        }

        /// <summary>
        /// Reallocates only when the dimensions implied by the current bounds and cell size differ
        /// from the stored ones, and reallocation zeroes every layer.
        /// </summary>
        private void EnsureInitialized()
        {
            // Ceiling keeps a partial cell at the far edge, for example 28.2 / 0.5 = 56.4 gives 57
            // columns.
            int width = Mathf.Max(1, Mathf.CeilToInt(worldBounds.width / cellSize));
            int height = Mathf.Max(1, Mathf.CeilToInt(worldBounds.height / cellSize));
            if (Width != width || Height != height || blockedCounts.Length != width * height) InitializeArrays();
        }

        private void InitializeArrays()
        {
            Width = Mathf.Max(1, Mathf.CeilToInt(worldBounds.width / cellSize));
            Height = Mathf.Max(1, Mathf.CeilToInt(worldBounds.height / cellSize));
            int count = Width * Height;
            blockedCounts = new int[count];
            cellVersions = new int[count];
            playerControlCosts = new float[count];
            enemyControlCosts = new float[count];
            crowdCosts = new float[count];
            authoredAreaCosts = new float[count];
            NavigationVersion = 1;
        }

        /// <summary>
        /// If the counter overflows past int.MaxValue it restarts at 1 and clears every cell stamp,
        /// so no stamp is left above the current version.
        /// </summary>
        private int NextNavigationVersion()
        {
            NavigationVersion++;
            if (NavigationVersion <= 0)
            {
                NavigationVersion = 1;
                Array.Clear(cellVersions, 0, cellVersions.Length);
            }
            return NavigationVersion;
        }

        /// <summary>
        /// Appends to results without clearing it, covering every cell that the clearance-expanded
        /// box overlaps, clamped to the grid.
        /// </summary>
        private void CollectCells(Bounds bounds, float clearance, List<int> results)
        {
            Vector2 min = (Vector2)bounds.min - Vector2.one * Mathf.Max(0f, clearance);
            Vector2 max = (Vector2)bounds.max + Vector2.one * Mathf.Max(0f, clearance);
            // The comparisons are strict, so a box that only touches the grid edge adds no cells.
            if (max.x <= worldBounds.xMin || min.x >= worldBounds.xMax || max.y <= worldBounds.yMin || min.y >= worldBounds.yMax)
            {
                return;
            }
            int minX = Mathf.Clamp(Mathf.FloorToInt((min.x - worldBounds.xMin) / cellSize), 0, Width - 1);
            // The 0.001 offset stops a max edge sitting exactly on a boundary from taking the next
            // cell: an edge 1.0 past xMin with size 0.5 gives floor(1.998) = 1, not 2.
            int maxX = Mathf.Clamp(Mathf.FloorToInt((max.x - worldBounds.xMin - 0.001f) / cellSize), 0, Width - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt((min.y - worldBounds.yMin) / cellSize), 0, Height - 1);
            int maxY = Mathf.Clamp(Mathf.FloorToInt((max.y - worldBounds.yMin - 0.001f) / cellSize), 0, Height - 1);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++) results.Add(y * Width + x);
            }
        }

        /// <summary>
        /// Adds a linear falloff weight * (1 - distance / radius) to each cell whose center lies
        /// within radius, capping each cell at 4; radius 2, weight 3 and distance 1 add 1.5.
        /// </summary>
        private void AddRadialCost(float[] costs, Vector2 center, float radius, float weight)
        {
            if (radius <= 0f || weight <= 0f) return;
            // Scans the square of ceil(radius / cellSize) cells around the origin cell and skips
            // cells off the grid.
            int cellRadius = Mathf.CeilToInt(radius / cellSize);
            int originX = Mathf.FloorToInt((center.x - worldBounds.xMin) / cellSize);
            int originY = Mathf.FloorToInt((center.y - worldBounds.yMin) / cellSize);
            for (int y = originY - cellRadius; y <= originY + cellRadius; y++)
            {
                for (int x = originX - cellRadius; x <= originX + cellRadius; x++)
                {
                    if (!TryCoordinatesToIndex(x, y, out int index)) continue;
                    float distance = Vector2.Distance(GetCellCenter(index), center);
                    if (distance > radius) continue;
                    float falloff = 1f - Mathf.Clamp01(distance / radius);
                    costs[index] = Mathf.Min(4f, costs[index] + falloff * weight);
                }
            }
        }

        /// <summary>
        /// Remembers the cost that was actually added and the cells it went to, so removal
        /// subtracts that amount even if the area's TraversalCost has changed since.
        /// </summary>
        private sealed class CostAreaRegistration
        {
            public float Cost;
            public readonly List<int> Cells = new List<int>();
        }
    }
}
