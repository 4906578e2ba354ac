/*
 * Computes a single-goal flow field over a DynamicNavigationGrid2D so many agents can steer toward
 * one destination by reading the direction stored in their current cell. SetDestination snaps the
 * target to a walkable cell and calls Rebuild, which runs Dijkstra outward from the goal into the
 * integration buffer and then derives one unit direction per reached cell in BuildDirections.
 * Update starts the same rebuild whenever the grid's NavigationVersion moves past the version
 * recorded at the last build. TryGetDirection only reads the two buffers, and it reports false
 * until a destination exists and for cells the search never reached.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Single-goal Dijkstra flow field for large attacker waves.
    ///
    /// Agents can sample the direction stored in the cell they currently occupy
    /// instead of every squad planning its own path.
    /// </summary>
    [DefaultExecutionOrder(-58)]
    [DisallowMultipleComponent]
    public sealed class FlowField2D : MonoBehaviour
    {
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        /// <summary>
        /// Passed to GetTraversalCost during every build, so integration costs are those seen by
        /// this faction.
        /// </summary>
        [SerializeField] private CombatFaction movingFaction = CombatFaction.Player;

        /// <summary>
        /// Min-heap keyed on cost and reused across builds; a cell can sit in it more than once
        /// with stale costs, which Rebuild skips when popped.
        /// </summary>
        private readonly List<HeapEntry> heap = new List<HeapEntry>();

        /// <summary>
        /// Cost from each cell to the goal; after a build, positive infinity marks cells with no
        /// route to the goal.
        /// </summary>
        private float[] integration = System.Array.Empty<float>();
        /// <summary>
        /// Unit vector toward the lowest-cost neighbour; stays zero at the goal, at unreached cells
        /// and where no neighbour is cheaper.
        /// </summary>
        private Vector2[] directions = System.Array.Empty<Vector2>();
        /// <summary>
        /// -1 means no destination; HasDestination and every read path test this.
        /// </summary>
        private int goalIndex = -1;
        /// <summary>
        /// Grid version captured at the end of the last build; -1 never matches a real version
        /// check in Update, so it stays stale until rebuilt.
        /// </summary>
        private int builtNavigationVersion = -1;
        private double totalBuildMilliseconds;

        public bool HasDestination => goalIndex >= 0;
        public DynamicNavigationGrid2D NavigationGrid => navigationGrid;
        public Vector2 Destination { get; private set; }
        public int RebuildCount { get; private set; }
        public int VisitedCellsLastBuild { get; private set; }
        public float LastBuildMilliseconds { get; private set; }

        /// <summary>
        /// Mean over all rebuilds, e.g. three builds totalling 6 ms give 2 ms; returns 0 before the
        /// first build instead of dividing by zero.
        /// </summary>
        public float AverageBuildMilliseconds =>
            RebuildCount > 0 ? (float)(totalBuildMilliseconds / RebuildCount) : 0.0f;

        private void Awake()
        {
            if (navigationGrid == null)
            {
                navigationGrid = GetComponent<DynamicNavigationGrid2D>();
            }

            // Sizes the buffers to the grid found above; with no grid they stay empty and every
            // query fails the bounds test.
            EnsureBuffers();
        }

        private void Update()
        {
            // At most one rebuild per frame, no matter how many grid edits raised the version
            // since the last build.
            if (HasDestination &&
                navigationGrid != null &&
                builtNavigationVersion != navigationGrid.NavigationVersion)
            {
                Rebuild();
            }
        }

        public void Configure(DynamicNavigationGrid2D grid, CombatFaction faction)
        {
            navigationGrid = grid;
            movingFaction = faction;
            // Clearing before resizing drops a goal index that belonged to the previous grid's
            // cell layout.
            Clear();
            EnsureBuffers();
        }

        public bool SetDestination(Vector2 worldDestination)
        {
            if (navigationGrid == null)
            {
                return false;
            }

            // Snaps the target to a walkable cell within 12 cells; a negative result means none
            // was found and the current destination is kept.
            int resolvedGoal = navigationGrid.FindNearestWalkableIndex(
                worldDestination,
                maximumCellRadius: 12);

            if (resolvedGoal < 0)
            {
                return false;
            }

            goalIndex = resolvedGoal;
            // Destination reports the snapped cell's centre, not the point passed in.
            Destination = navigationGrid.GetCellCenter(goalIndex);
            // Builds synchronously, so TryGetDirection sees the new field as soon as this returns.
            Rebuild();
            return true;
        }

        public void Clear()
        {
            goalIndex = -1;
            builtNavigationVersion = -1;
            Destination = Vector2.zero;

            // Integration is left as is; HasDestination being false is what stops TryGetDirection
            // from reading it.
            if (directions.Length > 0)
            {
                System.Array.Clear(directions, 0, directions.Length);
            }
        }

        public bool TryGetDirection(Vector2 worldPosition, out Vector2 direction)
        {
            direction = Vector2.zero;

            // Guards against positions outside the grid and against buffers still sized for an
            // older cell count.
            if (!HasDestination ||
                navigationGrid == null ||
                !navigationGrid.TryWorldToIndex(worldPosition, out int index) ||
                index < 0 ||
                index >= directions.Length)
            {
                return false;
            }

            // Unreached cells report false; the goal cell itself reports true with a zero
            // direction.
            if (float.IsPositiveInfinity(integration[index]))
            {
                return false;
            }

            direction = directions[index];
            return true;
        }

        public void ForceRebuild()
        {
            if (HasDestination)
            {
                Rebuild();
            }
        }

        private void Rebuild()
        {
            EnsureBuffers();

            // The goal is checked again because grid edits can make it unwalkable or out of range;
            // Clear then drops the destination, so Update stops rebuilding.
            if (navigationGrid == null ||
                goalIndex < 0 ||
                goalIndex >= navigationGrid.CellCount ||
                !navigationGrid.IsWalkable(goalIndex))
            {
                Clear();
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Every cell starts unreachable and directionless, so nothing from the previous build
            // survives.
            System.Array.Fill(integration, float.PositiveInfinity);
            System.Array.Clear(directions, 0, directions.Length);
            heap.Clear();

            integration[goalIndex] = 0.0f;
            Push(new HeapEntry(goalIndex, 0.0f));

            int visited = 0;

            while (heap.Count > 0)
            {
                HeapEntry current = Pop();

                // Lazy deletion: an entry whose cost is above the cell's current best is an
                // outdated copy left from an earlier relaxation and is skipped.
                if (current.Cost > integration[current.Cell] + 0.0001f)
                {
                    continue;
                }

                visited++;
                navigationGrid.GetCoordinates(current.Cell, out int x, out int y);

                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    for (int offsetX = -1; offsetX <= 1; offsetX++)
                    {
                        if (offsetX == 0 && offsetY == 0)
                        {
                            continue;
                        }

                        // Skips neighbours outside the grid, blocked cells and diagonals that
                        // would cut past a blocked corner.
                        if (!navigationGrid.TryCoordinatesToIndex(
                            x + offsetX,
                            y + offsetY,
                            out int neighbour)
                            || !navigationGrid.IsWalkable(neighbour)
                            || !CanTraverseDiagonal(x, y, offsetX, offsetY))
                        {
                            continue;
                        }

                        bool diagonal = offsetX != 0 && offsetY != 0;
                        float stepDistance = diagonal ? 1.41421356f : 1.0f;
                        float routedCost = navigationGrid.GetTraversalCost(
                            neighbour,
                            movingFaction,
                            goalIndex: goalIndex);
                        // Entering a cell costs its step length times its traversal cost, e.g.
                        // from integration 3 into a cost-2 cell: straight 3 + 2 = 5, diagonal 3 +
                        // 2.828 = 5.828.
                        float candidate = current.Cost + stepDistance * routedCost;

                        // The epsilon means only a clear improvement re-queues a cell, so float
                        // noise cannot push repeated near-equal entries.
                        if (candidate + 0.0001f >= integration[neighbour])
                        {
                            continue;
                        }

                        integration[neighbour] = candidate;
                        Push(new HeapEntry(neighbour, candidate));
                    }
                }
            }

            // The timing includes the direction pass as well as the search.
            BuildDirections();
            stopwatch.Stop();

            // Recording the version after a successful build is what stops Update from rebuilding
            // again next frame.
            builtNavigationVersion = navigationGrid.NavigationVersion;
            VisitedCellsLastBuild = visited;
            LastBuildMilliseconds = (float)stopwatch.Elapsed.TotalMilliseconds;
            totalBuildMilliseconds += stopwatch.Elapsed.TotalMilliseconds;
            RebuildCount++;
        }

        /// <summary>
        /// Gives each reached cell a direction toward its cheapest neighbour, so following the
        /// field descends the integration costs to the goal.
        /// </summary>
        private void BuildDirections()
        {
            for (int index = 0; index < integration.Length; index++)
            {
                if (!navigationGrid.IsWalkable(index) ||
                    float.IsPositiveInfinity(integration[index]) ||
                    index == goalIndex)
                {
                    continue;
                }

                navigationGrid.GetCoordinates(index, out int x, out int y);
                int bestIndex = index;
                float bestCost = integration[index];

                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    for (int offsetX = -1; offsetX <= 1; offsetX++)
                    {
                        if (offsetX == 0 && offsetY == 0)
                        {
                            continue;
                        }

                        // Blocked neighbours need no check here because only walkable cells were
                        // relaxed, so theirs stay infinite and never win.
                        if (!navigationGrid.TryCoordinatesToIndex(x + offsetX, y + offsetY,
                                out int neighbour) ||
                            !CanTraverseDiagonal(x, y, offsetX, offsetY))
                        {
                            continue;
                        }

                        // Strict comparison: on ties the first neighbour in scan order (bottom row
                        // first, left to right) is kept.
                        if (integration[neighbour] < bestCost)
                        {
                            bestCost = integration[neighbour];
                            bestIndex = neighbour;
                        }
                    }
                }

                // A cell with no cheaper neighbour keeps a zero direction.
                if (bestIndex != index)
                {
                    Vector2 direction =
                        navigationGrid.GetCellCenter(bestIndex) -
                        navigationGrid.GetCellCenter(index);
                    directions[index] = direction.normalized;
                }
            }
        }

        /// <summary>
        /// A diagonal step is allowed only when both orthogonal cells it passes are inside the grid
        /// and walkable; straight steps always pass.
        /// </summary>
        private bool CanTraverseDiagonal(
            int x,
            int y,
            int offsetX,
            int offsetY)
        {
            if (offsetX == 0 || offsetY == 0)
            {
                return true;
            }

            return navigationGrid.TryCoordinatesToIndex(
                    x + offsetX,
                    y,
                    out int first)
                && navigationGrid.IsWalkable(first)
                && navigationGrid.TryCoordinatesToIndex(
                    x,
                    y + offsetY,
                    out int second)
                && navigationGrid.IsWalkable(second);
        }

        private void EnsureBuffers()
        {
            int cellCount = navigationGrid != null
                ? navigationGrid.CellCount
                : 0;

            // Reallocates only when the cell count changes; fresh arrays start at zero, and
            // Rebuild refills them before any read.
            if (integration.Length == cellCount)
            {
                return;
            }

            integration = new float[cellCount];
            directions = new Vector2[cellCount];
        }

        /// <summary>
        /// Sift-up using a hole: parents move down until one costs no more than the new entry, then
        /// the entry is written once.
        /// </summary>
        private void Push(HeapEntry entry)
        {
            heap.Add(entry);
            int child = heap.Count - 1;

            while (child > 0)
            {
                int parent = (child - 1) / 2;

                if (heap[parent].Cost <= entry.Cost)
                {
                    break;
                }

                heap[child] = heap[parent];
                child = parent;
            }

            heap[child] = entry;
        }

        /// <summary>
        /// Requires a non-empty heap; the last entry is taken out and sifted down from the root
        /// into the gap left by the returned minimum.
        /// </summary>
        private HeapEntry Pop()
        {
            HeapEntry result = heap[0];
            HeapEntry tail = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);

            if (heap.Count == 0)
            {
                return result;
            }

            int parent = 0;

            while (true)
            {
                int first = parent * 2 + 1;

                if (first >= heap.Count)
                {
                    break;
                }

                int second = first + 1;
                int selected = second < heap.Count && heap[second].Cost < heap[first].Cost
                    ? second
                    : first;

                // Stops when the cheaper child costs no less than the moved entry, which keeps the
                // heap order.
                if (heap[selected].Cost >= tail.Cost)
                {
                    break;
                }

                heap[parent] = heap[selected];
                parent = selected;
            }

            heap[parent] = tail;
            return result;
        }

        /// <summary>
        /// Holds the cost a cell had when it was pushed; Rebuild compares it with integration to
        /// detect outdated entries.
        /// </summary>
        private readonly struct HeapEntry
        {
            public HeapEntry(int cell, float cost)
            {
                Cell = cell;
                Cost = cost;
            }

            public int Cell { get; }
            public float Cost { get; }
        }
    }
}
