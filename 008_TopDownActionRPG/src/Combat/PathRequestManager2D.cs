/*
 * Queues path requests from melee brains, keeping one request per brain that is overwritten by
 * newer calls, and each frame runs at most pathsPerFrame A* searches over a
 * DynamicNavigationGrid2D. Update first refreshes the grid's dynamic unit costs on a timer, then
 * takes the highest-priority request, with the smallest RequestId winning ties, searches, and
 * hands the cell path, grid version and success flag back through ReceiveNavigationPath. Search
 * buffers are sized per cell and reused; a search stamp marks which entries belong to the current
 * search, so buffers are reset lazily cell by cell. One reconstructedPath list is filled for every
 * request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Coalesces melee navigation requests and executes a bounded number of
    /// A* searches per frame, prioritising higher-priority requests.
    ///
    /// Searches use preallocated arrays plus a generation stamp, so a large squad
    /// replanning at once does not reallocate search buffers.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    [DisallowMultipleComponent]
    public sealed class PathRequestManager2D : MonoBehaviour
    {
        /// <summary>
        /// One record per brain, reused across requests; Queued says whether it is currently in
        /// requestQueue.
        /// </summary>
        private sealed class PathRequest
        {
            public SimpleMeleeBrain2D Requester;
            public Vector2 Start;
            public Vector2 Destination;
            public CombatFaction Faction;
            public NavigationRequestPriority Priority;
            public int RequestId;
            public bool Queued;
        }

        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private CombatUnitRegistry2D registry;
        /// <summary>
        /// Maximum searches per frame; any pending requests beyond it wait for later frames.
        /// </summary>
        [SerializeField] [Range(1, 8)] private int pathsPerFrame = 3;

        [Header("Dynamic Unit Costs")]
        [SerializeField] [Min(0.05f)]
        private float dynamicCostRefreshInterval = 0.2f;

        [SerializeField] [Min(0f)] private float enemyControlRadius = 1.4f;
        [SerializeField] [Min(0f)] private float enemyControlWeight = 1.2f;
        [SerializeField] [Min(0f)] private float crowdRadius = 0.85f;
        [SerializeField] [Min(0f)] private float crowdWeight = 0.7f;

        /// <summary>
        /// Unordered; the selection scan looks at every entry, so removal may reorder it.
        /// </summary>
        private readonly List<PathRequest> requestQueue = new List<PathRequest>();
        private readonly Dictionary<SimpleMeleeBrain2D, PathRequest> requestsByBrain =
            new Dictionary<SimpleMeleeBrain2D, PathRequest>();
        /// <summary>
        /// Filled again for every request; it holds the path of the request just processed.
        /// </summary>
        private readonly List<int> reconstructedPath = new List<int>();

        /// <summary>
        /// Per-cell A* state, valid for a cell only when its visitStamps entry equals searchStamp.
        /// </summary>
        private float[] gCosts = Array.Empty<float>();
        private int[] parents = Array.Empty<int>();
        /// <summary>
        /// A cell counts as visited or closed in this search only when its stamp equals
        /// searchStamp, so older stamps act as cleared without touching the arrays.
        /// </summary>
        private int[] visitStamps = Array.Empty<int>();
        private int[] closedStamps = Array.Empty<int>();
        /// <summary>
        /// Binary heap of cell indices with a reverse map from cell to heap slot (-1 when absent),
        /// so a cell whose cost drops can be sifted up in place.
        /// </summary>
        private int[] heap = Array.Empty<int>();
        private int[] heapPositions = Array.Empty<int>();

        private int searchStamp;
        private int heapCount;
        /// <summary>
        /// Goal coordinates cached by BeginSearch for the heuristic.
        /// </summary>
        private int searchGoalX;
        private int searchGoalY;
        /// <summary>
        /// Starts at 0, so the first Update refreshes costs at once.
        /// </summary>
        private float nextDynamicCostRefreshAt;

        public int PendingRequestCount => requestQueue.Count;
        public int PathsCompletedLastFrame { get; private set; }
        public int PathsFailedLastFrame { get; private set; }
        public DynamicNavigationGrid2D NavigationGrid => navigationGrid;

        private void Awake()
        {
            ResolveServices();
            EnsureSearchBuffers();
        }

        private void Update()
        {
            // Costs are refreshed before searching, so this frame's paths use the latest unit
            // costs.
            RefreshDynamicCostsIfNeeded();

            PathsCompletedLastFrame = 0;
            PathsFailedLastFrame = 0;

            // At least one search per frame even if pathsPerFrame was set below 1.
            int budget = Mathf.Max(1, pathsPerFrame);
            for (int processed = 0; processed < budget && requestQueue.Count > 0; processed++)
            {
                ProcessNextRequest();
            }
        }

        public void Configure(
            DynamicNavigationGrid2D grid,
            CombatUnitRegistry2D unitRegistry,
            int requestsPerFrame)
        {
            navigationGrid = grid;
            registry = unitRegistry;
            // Clamped to the same 1 to 8 range as the inspector slider.
            pathsPerFrame = Mathf.Clamp(requestsPerFrame, 1, 8);
            EnsureSearchBuffers();
        }

        public void ConfigureDynamicCosts(
            float refreshInterval,
            float controlRadius,
            float controlWeight,
            float localCrowdRadius,
            float localCrowdWeight)
        {
            dynamicCostRefreshInterval = Mathf.Max(0.05f, refreshInterval);
            enemyControlRadius = Mathf.Max(0f, controlRadius);
            enemyControlWeight = Mathf.Max(0f, controlWeight);
            crowdRadius = Mathf.Max(0f, localCrowdRadius);
            crowdWeight = Mathf.Max(0f, localCrowdWeight);
        }

        public void RequestPath(
            SimpleMeleeBrain2D requester,
            int requestId,
            Vector2 start,
            Vector2 destination,
            CombatFaction faction,
            NavigationRequestPriority priority)
        {
            if (requester == null || navigationGrid == null)
            {
                return;
            }

            // The first request from a brain creates its record; later ones reuse it.
            if (!requestsByBrain.TryGetValue(requester, out PathRequest request))
            {
                request = new PathRequest
                {
                    Requester = requester
                };

                requestsByBrain.Add(requester, request);
            }

            // Overwrites any request not yet processed, so only the latest start and destination
            // are searched.
            request.Start = start;
            request.Destination = destination;
            request.Faction = faction;
            request.Priority = priority;
            request.RequestId = requestId;

            // The flag keeps a brain in the queue at most once no matter how often it calls.
            if (!request.Queued)
            {
                request.Queued = true;
                requestQueue.Add(request);
            }
        }

        public void Cancel(SimpleMeleeBrain2D requester)
        {
            if (requester == null ||
                !requestsByBrain.TryGetValue(requester, out PathRequest request))
            {
                return;
            }

            // Linear removal from the queue, then the record is dropped so the next request starts
            // fresh.
            if (request.Queued)
            {
                requestQueue.Remove(request);
            }

            request.Queued = false;
            requestsByBrain.Remove(requester);
        }

        private void ResolveServices()
        {
            if (navigationGrid == null)
            {
                navigationGrid = GetComponent<DynamicNavigationGrid2D>();
            }

            if (registry == null)
            {
                registry = GetComponent<CombatUnitRegistry2D>();
            }
        }

        private void RefreshDynamicCostsIfNeeded()
        {
            // Runs once every refresh interval, e.g. with 0.2 s a refresh at time 1.0 allows the
            // next at 1.2 or later.
            if (navigationGrid == null || Time.time < nextDynamicCostRefreshAt)
            {
                return;
            }

            navigationGrid.UpdateDynamicUnitCosts(
                registry,
                enemyControlRadius,
                enemyControlWeight,
                crowdRadius,
                crowdWeight);
            nextDynamicCostRefreshAt = Time.time + dynamicCostRefreshInterval;
        }

        private void ProcessNextRequest()
        {
            // Called only while the queue is non-empty, so index 0 always exists.
            int selectedIndex = FindHighestPriorityRequest();
            PathRequest request = requestQueue[selectedIndex];

            // Swap-remove: the last request fills the chosen slot, making removal constant time;
            // order does not matter because selection scans every entry.
            int lastIndex = requestQueue.Count - 1;
            requestQueue[selectedIndex] = requestQueue[lastIndex];
            requestQueue.RemoveAt(lastIndex);
            request.Queued = false;

            // Requests from destroyed or dead units are dropped without a search or callback.
            if (request.Requester == null ||
                request.Requester.Defense == null ||
                request.Requester.Defense.IsDead)
            {
                requestsByBrain.Remove(request.Requester);
                return;
            }

            // On failure reconstructedPath is empty; the brain is still called with success false.
            bool success = TryFindPath(
                request.Start,
                request.Destination,
                request.Faction,
                reconstructedPath);

            if (success)
            {
                PathsCompletedLastFrame++;
            }
            else
            {
                PathsFailedLastFrame++;
            }

            // The request id lets the brain match this answer to its latest request; the grid
            // version records which layout the path was built on.
            request.Requester.ReceiveNavigationPath(
                request.RequestId,
                navigationGrid,
                reconstructedPath,
                navigationGrid.NavigationVersion,
                request.Destination,
                success);
        }

        /// <summary>
        /// Linear scan. A higher enum value wins; at equal priority the smaller RequestId wins,
        /// e.g. two equal-priority requests with ids 7 and 4 give 4.
        /// </summary>
        private int FindHighestPriorityRequest()
        {
            int selected = 0;

            for (int candidate = 1; candidate < requestQueue.Count; candidate++)
            {
                PathRequest current = requestQueue[candidate];
                PathRequest best = requestQueue[selected];

                bool higherPriority = (int)current.Priority > (int)best.Priority;
                bool olderWithinPriority =
                    current.Priority == best.Priority &&
                    current.RequestId < best.RequestId;

                if (higherPriority || olderWithinPriority)
                {
                    selected = candidate;
                }
            }

            return selected;
        }

        private bool TryFindPath(
            Vector2 startWorld,
            Vector2 destinationWorld,
            CombatFaction faction,
            List<int> result)
        {
            result.Clear();

            if (navigationGrid == null)
            {
                return false;
            }

            EnsureSearchBuffers();

            // Both ends snap to walkable cells within 6 cells; if either fails there is no search.
            int start = navigationGrid.FindNearestWalkableIndex(startWorld, maximumCellRadius: 6);
            int goal = navigationGrid.FindNearestWalkableIndex(destinationWorld, maximumCellRadius: 6);

            if (start < 0 || goal < 0)
            {
                return false;
            }

            // BeginSearch must run before Visit, since Visit compares against the new stamp.
            BeginSearch(goal);
            Visit(start);
            gCosts[start] = 0.0f;
            parents[start] = -1;
            AddOrUpdateOpen(start);

            while (heapCount > 0)
            {
                int current = PopOpen();

                // Stops at the first pop of the goal; when start equals goal the path is that
                // single cell.
                if (current == goal)
                {
                    ReconstructPath(start, goal, result);
                    return result.Count > 0;
                }

                // Closed cells are not reopened; later cheaper routes into them are ignored.
                closedStamps[current] = searchStamp;
                navigationGrid.GetCoordinates(current, out int x, out int y);

                for (int offsetY = -1; offsetY <= 1; offsetY++)
                {
                    for (int offsetX = -1; offsetX <= 1; offsetX++)
                    {
                        // Skips the centre, cells outside the grid, blocked cells and closed
                        // cells.
                        if (offsetX == 0 && offsetY == 0 ||
                            !navigationGrid.TryCoordinatesToIndex(
                                x + offsetX,
                                y + offsetY,
                                out int neighbour) ||
                            !navigationGrid.IsWalkable(neighbour) ||
                            closedStamps[neighbour] == searchStamp)
                        {
                            continue;
                        }

                        bool diagonal = offsetX != 0 && offsetY != 0;

                        // Diagonals are rejected if either orthogonal cell they pass is outside
                        // the grid or blocked, so paths do not cut corners.
                        if (diagonal &&
                            !CanTraverseDiagonal(x, y, offsetX, offsetY))
                        {
                            continue;
                        }

                        // Initialises the neighbour for this search, so gCosts below holds
                        // infinity rather than a value left from an earlier search.
                        Visit(neighbour);
                        float routedCost = navigationGrid.GetTraversalCost(
                            neighbour,
                            faction,
                            goalIndex: goal);
                        // Same step cost as the flow field, e.g. a diagonal into a cost-1.5 cell
                        // adds 1.414 × 1.5 ≈ 2.12.
                        float stepDistance = (diagonal ? 1.41421356f : 1.0f) * routedCost;
                        float candidateCost = gCosts[current] + stepDistance;

                        // Requires a strictly cheaper route before updating the parent.
                        if (candidateCost >= gCosts[neighbour])
                        {
                            continue;
                        }

                        gCosts[neighbour] = candidateCost;
                        parents[neighbour] = current;
                        // Inserts the cell, or sifts it up if it is already queued, since its cost
                        // only dropped.
                        AddOrUpdateOpen(neighbour);
                    }
                }
            }

            // The open set ran out without reaching the goal, so no route exists under the current
            // walkability.
            return false;
        }

        private bool CanTraverseDiagonal(
            int currentX,
            int currentY,
            int offsetX,
            int offsetY)
        {
            // Only called for diagonal steps; both orthogonal cells must exist and be walkable.
            return navigationGrid.TryCoordinatesToIndex(
                    currentX + offsetX,
                    currentY,
                    out int horizontal)
                && navigationGrid.TryCoordinatesToIndex(
                    currentX,
                    currentY + offsetY,
                    out int vertical)
                && navigationGrid.IsWalkable(horizontal)
                && navigationGrid.IsWalkable(vertical);
        }

        private void EnsureSearchBuffers()
        {
            int cellCount = navigationGrid != null
                ? navigationGrid.CellCount
                : 0;

            // Keeps the current arrays when the grid is missing or empty, or when the size is
            // unchanged.
            if (cellCount <= 0 || gCosts.Length == cellCount)
            {
                return;
            }

            gCosts = new float[cellCount];
            parents = new int[cellCount];
            visitStamps = new int[cellCount];
            closedStamps = new int[cellCount];
            heap = new int[cellCount];
            heapPositions = new int[cellCount];

            // A new int array starts at 0, which would read as heap slot 0, so every entry is set
            // to -1.
            for (int index = 0; index < heapPositions.Length; index++)
            {
                heapPositions[index] = -1;
            }
        }

        private void BeginSearch(int goal)
        {
            // Cells still in the heap from an earlier search that stopped early lose their slot
            // references, so they count as absent.
            for (int heapIndex = 0; heapIndex < heapCount; heapIndex++)
            {
                heapPositions[heap[heapIndex]] = -1;
            }

            heapCount = 0;
            searchStamp++;

            // After the stamp overflows past int.MaxValue it restarts at 1, and the stamp arrays
            // are cleared so old stamps cannot match new ones.
            if (searchStamp <= 0)
            {
                searchStamp = 1;
                Array.Clear(visitStamps, 0, visitStamps.Length);
                Array.Clear(closedStamps, 0, closedStamps.Length);
            }

            navigationGrid.GetCoordinates(goal, out searchGoalX, out searchGoalY);
        }

        /// <summary>
        /// Initialises a cell once per search: infinite cost, no parent and not in the heap; repeat
        /// calls in the same search do nothing.
        /// </summary>
        private void Visit(int index)
        {
            if (visitStamps[index] == searchStamp)
            {
                return;
            }

            visitStamps[index] = searchStamp;
            gCosts[index] = float.PositiveInfinity;
            parents[index] = -1;
            heapPositions[index] = -1;
        }

        /// <summary>
        /// The heap array holds one slot per cell; heapPositions keeps each cell in it at most
        /// once, so it cannot overflow.
        /// </summary>
        private void AddOrUpdateOpen(int cell)
        {
            int heapIndex = heapPositions[cell];

            if (heapIndex >= 0)
            {
                SiftUp(heapIndex);
                return;
            }

            heapIndex = heapCount;
            heap[heapCount] = cell;
            heapPositions[cell] = heapIndex;
            heapCount++;
            SiftUp(heapIndex);
        }

        /// <summary>
        /// Requires heapCount &gt; 0; the last element moves to the root and sifts down.
        /// </summary>
        private int PopOpen()
        {
            int result = heap[0];
            heapCount--;
            heapPositions[result] = -1;

            if (heapCount > 0)
            {
                int moved = heap[heapCount];
                heap[0] = moved;
                heapPositions[moved] = 0;
                SiftDown(0);
            }

            return result;
        }

        /// <summary>
        /// Moves a cell toward the root while its parent compares greater, updating heapPositions
        /// through SwapHeap.
        /// </summary>
        private void SiftUp(int position)
        {
            while (position > 0)
            {
                int parent = (position - 1) / 2;

                if (CompareHeapCells(heap[parent], heap[position]) <= 0)
                {
                    break;
                }

                SwapHeap(position, parent);
                position = parent;
            }
        }

        /// <summary>
        /// Moves the element toward the leaves, swapping with the smaller child until neither child
        /// is smaller.
        /// </summary>
        private void SiftDown(int position)
        {
            while (true)
            {
                int first = position * 2 + 1;

                if (first >= heapCount)
                {
                    return;
                }

                int second = first + 1;
                int selected = second < heapCount &&
                    CompareHeapCells(heap[second], heap[first]) < 0
                        ? second
                        : first;

                if (CompareHeapCells(heap[position], heap[selected]) <= 0)
                {
                    return;
                }

                SwapHeap(position, selected);
                position = selected;
            }
        }

        /// <summary>
        /// Orders by f = g + heuristic; on equal f the cell with the smaller g comes first.
        /// </summary>
        private int CompareHeapCells(int left, int right)
        {
            float leftScore = gCosts[left] + Heuristic(left);
            float rightScore = gCosts[right] + Heuristic(right);
            int score = leftScore.CompareTo(rightScore);

            return score != 0
                ? score
                : gCosts[left].CompareTo(gCosts[right]);
        }

        /// <summary>
        /// Octile distance in cells, e.g. dx 3, dy 1 gives 1 × 1.414 + 2 = 3.414.
        /// </summary>
        private float Heuristic(int cell)
        {
            navigationGrid.GetCoordinates(cell, out int x, out int y);
            int deltaX = Mathf.Abs(x - searchGoalX);
            int deltaY = Mathf.Abs(y - searchGoalY);
            int diagonal = Mathf.Min(deltaX, deltaY);
            int straight = Mathf.Max(deltaX, deltaY) - diagonal;
            return diagonal * 1.41421356f + straight;
        }

        private void SwapHeap(int leftPosition, int rightPosition)
        {
            int left = heap[leftPosition];
            int right = heap[rightPosition];
            heap[leftPosition] = right;
            heap[rightPosition] = left;
            heapPositions[left] = rightPosition;
            heapPositions[right] = leftPosition;
        }

        /// <summary>
        /// Walks parent links back from the goal and then reverses them, giving the path from start
        /// to goal including both ends.
        /// </summary>
        private void ReconstructPath(int start, int goal, List<int> result)
        {
            result.Clear();
            int current = goal;
            // Limits the walk to the cell count, so a parent cycle cannot loop forever.
            int safety = navigationGrid.CellCount;

            while (current >= 0 && safety-- > 0)
            {
                result.Add(current);

                if (current == start)
                {
                    break;
                }

                current = parents[current];
            }

            // A walk that did not end at start gives an empty path, which TryFindPath reports as
            // failure.
            if (result.Count == 0 || result[result.Count - 1] != start)
            {
                result.Clear();
                return;
            }

            // E.g. goal 7 with parent 6 and start 5 collects [7, 6, 5], returned as [5, 6, 7].
            result.Reverse();
        }
    }
}
