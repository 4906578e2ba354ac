/*
 * Runs A* path requests for villager agents across up to four concurrent search slots, which share
 * a per-frame budget of expanded nodes. Agents submit requests keyed by themselves with a
 * generation number. A new request or Cancel withdraws any queued or running search for that
 * agent. Each Update fills empty slots with the highest-scoring pending request and steps the
 * searches in turn, at most 256 nodes at a time. Finished paths go back to the agent tagged with
 * the generation captured when the search began, and wait and queue statistics are gathered along
 * the way. A static spatial index buckets registered agents into 1.5-unit cells and is rebuilt at
 * most once per frame, on the first query.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.World.Navigation;
using Unity.Profiling;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Time-sliced A* scheduler decoupled from path reservation and FSM behavior.</summary>
    [DefaultExecutionOrder(-55)]
    public sealed class VillagerPathScheduler2D : MonoBehaviour
    {
        /// <summary>
        /// One reusable record per agent; Pending marks it as queued and waiting for a slot.
        /// </summary>
        private sealed class Request
        {
            public VillagerNavigationAgent2D Agent;
            public int Generation;
            public int Start;
            public int Goal;
            public int Priority;
            public float Submitted;
            public bool Pending;
        }

        private sealed class Slot
        {
            public Request Request;
            /// <summary>
            /// Copied from the request when the search starts, so the result carries the generation
            /// it was searched for.
            /// </summary>
            public int Generation;
            public readonly GridPathSearch Search = new GridPathSearch();
        }

        private static readonly ProfilerMarker ProfileMarker = new ProfilerMarker("Villagers.Paths");
        private readonly Dictionary<VillagerNavigationAgent2D, Request> requests = new Dictionary<VillagerNavigationAgent2D, Request>();
        /// <summary>
        /// Four slots allow at most four searches in progress at once, each with its own reusable
        /// GridPathSearch.
        /// </summary>
        private readonly Slot[] slots = new Slot[] { new Slot(), new Slot(), new Slot(), new Slot() };
        private DynamicNavigationGrid2D grid;
        /// <summary>
        /// Public tuning value; Update always uses at least 64 nodes per frame.
        /// </summary>
        public int NodesPerFrame = 2048;
        public int ExpandedLastFrame { get; private set; }
        public int CompletedCount { get; private set; }
        public float MaximumWait { get; private set; }
        public int PendingCount { get; private set; }
        public float OldestPendingSeconds { get; private set; }
        public event Action<float> PathCompleted;
        private static float SurfaceCost(Vector2 point)
        {
            // Without an active footpath layer, every point costs 1.
            return VillageFootpaths2D.Active?.MovementCost(point) ?? 1f;
        }

        public static VillagerPathScheduler2D For(DynamicNavigationGrid2D grid)
        {
            // Keeps one scheduler per grid GameObject and reassigns its grid on every call.
            if (!grid.TryGetComponent(out VillagerPathScheduler2D scheduler)) scheduler = grid.gameObject.AddComponent<VillagerPathScheduler2D>();
            scheduler.grid = grid; return scheduler;
        }
        public void RequestPath(VillagerNavigationAgent2D agent, int generation, int start, int goal, int priority)
        {
            // Cancel runs first, so a running search for the old request is abandoned and cannot
            // deliver after the new one is queued.
            Cancel(agent);
            if (!requests.TryGetValue(agent, out Request request)) requests.Add(agent, request = new Request { Agent = agent });
            request.Generation = generation; request.Start = start; request.Goal = goal; request.Priority = priority;
            // Unscaled time keeps wait measurements accurate while timeScale is changed.
            request.Submitted = Time.unscaledTime; request.Pending = true;
        }
        public void Cancel(VillagerNavigationAgent2D agent)
        {
            if (requests.TryGetValue(agent, out Request request)) request.Pending = false;
            // Clearing the slot's request abandons that search, and the slot takes new work on the
            // next Update.
            foreach (Slot slot in slots) if (slot.Request?.Agent == agent) slot.Request = null;
        }
        /// <summary>
        /// Also forgets the request record, unlike Cancel, which keeps the record for reuse.
        /// </summary>
        public void Remove(VillagerNavigationAgent2D agent)
        { Cancel(agent); requests.Remove(agent); }
        private void Update()
        {
            using (ProfileMarker.Auto())
            {
            ExpandedLastFrame = 0;
            // Nothing is scheduled while timeScale is 0 or below, or before a grid is assigned.
            if (Time.timeScale <= 0f || grid == null) return;
            int budget = Mathf.Max(64, NodesPerFrame);
            while (budget > 0)
            {
                bool worked = false;
                foreach (Slot slot in slots)
                {
                    // The slot loop and the outer while repeat until the budget is spent or no
                    // slot had work, so slots take turns in a fixed order.
                    if (budget <= 0) break;
                    if (slot.Request == null)
                    {
                        Request best = null; float bestScore = float.NegativeInfinity;
                        foreach (Request candidate in requests.Values)
                        {
                            if (!candidate.Pending || candidate.Agent == null || !candidate.Agent.isActiveAndEnabled) continue;
                            // Each second of waiting adds 100 to the score, so older requests
                            // eventually outrank newer ones. A priority-0 request waiting 3
                            // seconds scores 300 and beats a priority-200 request submitted now.
                            float score = candidate.Priority + (Time.unscaledTime - candidate.Submitted) * 100f;
                            if (score > bestScore) { best = candidate; bestScore = score; }
                        }
                        // With no pending request the slot stays idle and does not count as work.
                        if (best == null) continue;
                        best.Pending = false;
                        slot.Request = best; slot.Generation = best.Generation;
                        slot.Search.Begin(grid, best.Start, best.Goal, best.Agent.RoadSamplingOffset, SurfaceCost);
                    }
                    worked = true;
                    // Each turn is capped at 256 nodes, so one long search cannot use the whole
                    // frame's budget before the other slots step.
                    int spent = slot.Search.Step(Mathf.Min(256, budget));
                    // At least 1 is charged, so a step that expands nothing still uses budget and
                    // the loop ends.
                    budget -= Mathf.Max(1, spent);
                    ExpandedLastFrame += spent;
                    if (slot.Search.Finished)
                    {
                        // The slot is freed before the callbacks run. The wait is measured from
                        // submission to completion, and MaximumWait only ever grows.
                        Request request = slot.Request; slot.Request = null; float wait = Time.unscaledTime - request.Submitted; MaximumWait = Mathf.Max(MaximumWait, wait); PathCompleted?.Invoke(wait); CompletedCount++;
                        // Results for destroyed or disabled agents are discarded.
                        if (request.Agent != null && request.Agent.isActiveAndEnabled)
                            request.Agent.ReceivePath(slot.Generation, slot.Search.Path, slot.Search.Version, slot.Search.Success);
                    }
                }
                if (!worked) break;
            }
            // Queued requests and running searches both count as pending, and the oldest
            // submission sets OldestPendingSeconds.
            PendingCount = 0; OldestPendingSeconds = 0f;
            foreach (Request request in requests.Values) if (request.Pending)
            { PendingCount++; OldestPendingSeconds = Mathf.Max(OldestPendingSeconds, Time.unscaledTime - request.Submitted); }
            foreach (Slot slot in slots) if (slot.Request != null)
            { PendingCount++; OldestPendingSeconds = Mathf.Max(OldestPendingSeconds, Time.unscaledTime - slot.Request.Submitted); }
            }
        }
    }

    /// <summary>
    /// Cell coordinates key lists of agents, and the lists are pooled between rebuilds.
    /// </summary>
    public static class VillagerSpatialIndex2D
    {
        private const float CellSize = 1.5f;
        private static readonly Dictionary<Vector2Int, List<VillagerNavigationAgent2D>> cells = new Dictionary<Vector2Int, List<VillagerNavigationAgent2D>>();
        private static readonly Stack<List<VillagerNavigationAgent2D>> pool = new Stack<List<VillagerNavigationAgent2D>>();
        private static readonly List<VillagerNavigationAgent2D> members = new List<VillagerNavigationAgent2D>();
        private static int frame = -1;
        public static int CandidatesLastQuery { get; private set; }
        /// <summary>
        /// Clears the static state at subsystem registration so it does not carry over between play
        /// sessions when domain reload is disabled.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        { cells.Clear(); pool.Clear(); members.Clear(); frame = -1; }
        /// <summary>
        /// Membership changes set frame to -1 so the next Query rebuilds the cells.
        /// </summary>
        public static void Register(VillagerNavigationAgent2D agent)
        { if (!members.Contains(agent)) members.Add(agent); frame = -1; }
        public static void Remove(VillagerNavigationAgent2D agent)
        { members.Remove(agent); frame = -1; }
        private static Vector2Int Cell(Vector2 p) => new Vector2Int(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.y / CellSize));
        public static void Query(Vector2 position, float radius, List<VillagerNavigationAgent2D> result)
        {
            // The cell map is rebuilt at most once per frame from agent positions at that moment;
            // movement later in the same frame is not reflected.
            if (frame != Time.frameCount)
            {
                foreach (List<VillagerNavigationAgent2D> list in cells.Values) { list.Clear(); pool.Push(list); }
                cells.Clear();
                foreach (VillagerNavigationAgent2D agent in members)
                {
                    // Null, inactive and disabled members stay registered but are left out of the
                    // cells.
                    if (agent == null || !agent.isActiveAndEnabled) continue;
                    Vector2Int key = Cell(agent.transform.position);
                    if (!cells.TryGetValue(key, out List<VillagerNavigationAgent2D> list)) cells.Add(key, list = pool.Count > 0 ? pool.Pop() : new List<VillagerNavigationAgent2D>());
                    list.Add(agent);
                }
                frame = Time.frameCount;
            }
            result.Clear();
            // Covers the square around the radius: position (0,0) with radius 2 spans cells -2 to
            // 1 on each axis. Results are only candidates and can lie outside the radius.
            Vector2Int min = Cell(position - Vector2.one * radius), max = Cell(position + Vector2.one * radius);
            for (int y = min.y; y <= max.y; y++) for (int x = min.x; x <= max.x; x++)
                    if (cells.TryGetValue(new Vector2Int(x, y), out List<VillagerNavigationAgent2D> list)) result.AddRange(list);
            // Records how many candidates the last query returned.
            CandidatesLastQuery = result.Count;
        }
    }
}
