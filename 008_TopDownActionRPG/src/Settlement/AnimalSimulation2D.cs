using System;
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.World.Navigation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Update runs after scripts at the default execution order of 0.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class AnimalSimulation2D : MonoBehaviour
    {
        public int Count => animals.Count;
        public int ExpandedNodesLastFrame { get; private set; }
        public int PerceptionsLastFrame { get; private set; }
        private SettlementClock2D clock;
        /// <summary>
        /// Keyed by the state object, so binding the same state again reuses its agent.
        /// </summary>
        private readonly Dictionary<AnimalBehaviorState, AnimalAgent> animals = new Dictionary<AnimalBehaviorState, AnimalAgent>();
        private readonly Dictionary<Vector2Int, List<AnimalAgent>> buckets = new Dictionary<Vector2Int, List<AnimalAgent>>();
        private readonly Stack<List<AnimalAgent>> pool = new Stack<List<AnimalAgent>>();
        private readonly List<AnimalBehaviorState> removed = new List<AnimalBehaviorState>();
        private readonly GridPathSearch search = new GridPathSearch();
        private readonly List<(Vector2 point, float radius)> village = new List<(Vector2, float)>();
        private float villageRefresh;
        private int pathBudget;

        public static AnimalSimulation2D Ensure()
        {
            AnimalSimulation2D existing = FindAnyObjectByType<AnimalSimulation2D>();
            return existing != null ? existing : new GameObject("Animal simulation").AddComponent<AnimalSimulation2D>();
        }

        /// <summary>
        /// Owners must call this every frame, because Advance disposes an agent whose last bind is
        /// more than one frame old. Placement runs only on the first bind of an uninitialized
        /// state. It makes 64 tries: the first 20 within 1.5 units of home (3 if tame), the rest
        /// within 6. If all fail, the agent is never placed.
        /// </summary>
        public AnimalAgent Bind(UnityEngine.Object owner, string id, AnimalBehaviorState state, AnimalHabitat habitat, string species, bool wild, float scale)
        {
            if (!animals.TryGetValue(state, out AnimalAgent agent))
            {
                bool initialize = !state.initialized;
                agent = new AnimalAgent(this, id, state, habitat, species, wild, scale);
                animals.Add(state, agent);
                if (initialize)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        Vector2 point = habitat.Sample(state, habitat.Home, i < 20 ? (wild ? 1.5f : 3f) : 6f);
                        if (!habitat.Fits(point, agent.FootRadius, false)) continue;
                        bool occupied = false;
                        foreach (AnimalAgent other in animals.Values)
                            if (other != agent && (other.State.position - point).sqrMagnitude < 0.9f) { occupied = true; break; }
                        if (!occupied)
                        {
                            agent.Place(point);
                            break;
                        }
                    }
                }
            }
            agent.Owner = owner;
            agent.Habitat = habitat;
            agent.BoundFrame = Time.frameCount;
            AnimalBody2D body = agent.Body.GetComponent<AnimalBody2D>();
            body.Owner = owner;
            body.AnimalId = id;
            agent.SetScale(scale);
            return agent;
        }

        public AnimalAgent Find(AnimalBehaviorState state)
        {
            return state == null || !animals.TryGetValue(state, out AnimalAgent agent) ? null : agent;
        }

        private void Update()
        {
            clock ??= FindAnyObjectByType<SettlementClock2D>();
            // Zero while Unity is paused or an existing clock is stopped; otherwise scaled by the
            // clock's internal rate.
            float dt = Time.timeScale > 0 && (clock == null || clock.TimePasses && clock.InternalTimeScale > 0 && clock.DeltaGameMinutesThisFrame > 0) ? Time.deltaTime * (clock != null ? clock.InternalTimeScale : 1) : 0;
            Advance(dt);
        }

        public void Advance(float dt)
        {
            removed.Clear();
            // Pruning runs even at zero dt. An agent with a disabled owner is deactivated but
            // kept, whatever its bind frame. Removals are collected first because the dictionary
            // can't change while it is enumerated.
            foreach (KeyValuePair<AnimalBehaviorState, AnimalAgent> entry in animals)
            {
                if (entry.Value.Owner == null) removed.Add(entry.Key);
                else if (entry.Value.Owner is Behaviour owner && !owner.isActiveAndEnabled) entry.Value.SetActive(false);
                else if (Time.frameCount - entry.Value.BoundFrame > 1) removed.Add(entry.Key);
            }
            foreach (AnimalBehaviorState state in removed) { animals[state].Dispose(); animals.Remove(state); }

            // One node budget is shared by all routing this frame, and it resets even when
            // stepping is skipped.
            pathBudget = 1024;
            PerceptionsLastFrame = ExpandedNodesLastFrame = 0;
            dt = Mathf.Clamp(dt, 0, .25f);
            if (dt == 0) return;
            villageRefresh -= dt;
            if (villageRefresh <= 0)
            {
                // The building list refreshes every 2 s of simulated time.
                villageRefresh = 2;
                village.Clear();
                foreach (PlacedBuilding2D building in FindObjectsByType<PlacedBuilding2D>())
                    if (building.IsRegistered && building.IsOperational) village.Add((building.transform.position, HumanSettlementInfluence.Radius(building)));
            }
            // Substeps are at most 0.04 s. A dt of 0.1 gives 3 steps of about 0.033 s; the 0.25
            // cap allows at most 7.
            int steps = Mathf.CeilToInt(dt / .04f);
            for (int s = 0; s < steps; s++)
            {
                RebuildBuckets();
                // Every agent prepares before any agent steps within a substep.
                foreach (AnimalAgent agent in animals.Values) agent.PrepareFlock();
                foreach (AnimalAgent agent in animals.Values) if (agent.Active) agent.Step(dt / steps);
            }
        }

        /// <summary>
        /// Cells are 3 units wide, and flooring keeps negatives correct: (-0.5, 4) maps to (-1, 1).
        /// </summary>
        private static Vector2Int Bucket(Vector2 p) => new Vector2Int(Mathf.FloorToInt(p.x / 3f), Mathf.FloorToInt(p.y / 3f));

        private void RebuildBuckets()
        {
            // Lists return to the pool for reuse. Only active agents are bucketed, so Neighbors
            // never yields inactive ones.
            foreach (List<AnimalAgent> bucket in buckets.Values) { bucket.Clear(); pool.Push(bucket); }
            buckets.Clear();
            foreach (AnimalAgent agent in animals.Values)
            {
                if (!agent.Active) continue;
                Vector2Int key = Bucket(agent.State.position);
                if (!buckets.TryGetValue(key, out List<AnimalAgent> bucket))
                    buckets.Add(key, bucket = pool.Count > 0 ? pool.Pop() : new List<AnimalAgent>());
                bucket.Add(agent);
            }
        }

        internal void Neighbors(Vector2 p, float radius, List<AnimalAgent> result)
        {
            result.Clear();
            Vector2Int min = Bucket(p - Vector2.one * radius), max = Bucket(p + Vector2.one * radius);
            // Scans every cell the square around p touches. The test includes the exact radius and
            // an agent standing at p.
            for (int y = min.y; y <= max.y; y++) for (int x = min.x; x <= max.x; x++)
                if (buckets.TryGetValue(new Vector2Int(x, y), out List<AnimalAgent> bucket))
                    foreach (AnimalAgent agent in bucket) if ((agent.State.position - p).sqrMagnitude <= radius * radius) result.Add(agent);
        }

        internal bool InVillage(Vector2 p)
        {
            foreach ((Vector2 point, float radius) in village) if ((p - point).sqrMagnitude < radius * radius) return true;
            return false;
        }

        /// <summary>
        /// Each zone containing p adds a unit push, and a point at a zone's centre pushes right.
        /// The result is also right when p lies outside every zone or the pushes cancel.
        /// </summary>
        internal Vector2 AwayFromVillage(Vector2 p)
        {
            Vector2 away = Vector2.zero;
            foreach ((Vector2 point, float radius) in village)
            {
                Vector2 delta = p - point;
                if (delta.sqrMagnitude < radius * radius) away += delta.sqrMagnitude > .01f ? delta.normalized : Vector2.right;
            }
            return away.sqrMagnitude > .01f ? away.normalized : Vector2.right;
        }

        internal void Perceived() => PerceptionsLastFrame++;

        /// <summary>
        /// Returns false, leaving path untouched, in three cases: under 64 nodes of budget remain,
        /// either point is off the grid, or the search fails within min(budget, 512) nodes. On
        /// success the path skips the start cell and ends at the exact destination.
        /// </summary>
        internal bool Route(AnimalAgent agent, Vector2 destination, List<Vector2> path)
        {
            if (pathBudget < 64) return false;
            DynamicNavigationGrid2D graph = agent.Habitat.Navigation;
            if (graph == null || !graph.TryWorldToIndex(agent.State.position, out int start) || !graph.TryWorldToIndex(destination, out int goal)) return false;
            agent.Habitat.SearchRadius = agent.FootRadius;
            agent.Habitat.SearchFollowing = agent.Following;
            search.Begin(agent.Habitat, start, goal, default, null);
            int nodes = search.Step(Mathf.Min(pathBudget, 512));
            pathBudget -= nodes;
            ExpandedNodesLastFrame += nodes;
            if (!search.Success) return false;
            path.Clear();
            for (int i = 1; i < search.Path.Count; i++) path.Add(graph.GetCellCenter(search.Path[i]));
            path.Add(destination);
            return true;
        }

        private void OnDestroy()
        {
            foreach (AnimalAgent agent in animals.Values) agent.Dispose();
            animals.Clear();
        }
    }
}
