/*
 * Runs local melee movement and slot assignment for a settlement encounter. MeleeBattleQuery
 * buckets the living, deployed agents into 2-unit cells on each Rebuild, and answers walkability,
 * terrain line, neighbour and friendly-in-the-way queries from that state. MeleePositionAllocator
 * leases each pursuing fighter a strike point around its target, scored by travel distance and
 * same-team crowding, and drops leases that stall, lose their target or go idle. MeleeOrderPolicy
 * turns an agent's order into a travel goal and targeting rules. MeleeLocomotion combines policy,
 * slot and queries to steer directly, follow the navigation path or plan a short detour near a
 * destination.
 */
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Combat; 

namespace TopDownActionRPG.Settlement
{
    /// <summary>Curated spatial working set for the live settlement encounter.</summary>
    internal sealed class MeleeBattleQuery
    {
        public MeleeBattleQuery(IReadOnlyList<MeleeAgent> agents, DynamicNavigationGrid2D grid, SettlementMeleeState encounter)
        { Agents = agents; this.grid = grid; this.encounter = encounter; }

        public IReadOnlyList<MeleeAgent> Agents { get; }
        public IReadOnlyList<RigidMeleeUnit2D> Combatants => combatants;
        /// <summary>
        /// An agent counts only once the encounter's wave has reached its own wave and it has not
        /// escaped. For example, an agent of wave 3 stays out while the encounter is at wave 2.
        /// </summary>
        public bool Deployed(MeleeAgent a) => a.State.wave <= encounter.wave && !a.State.escaped;
        public bool Alive(MeleeAgent a) => Deployed(a) && !a.Fighter.Health.IsDead;
        /// <summary>
        /// Samples 0.06 units above the point. With a null grid every point is unwalkable.
        /// </summary>
        public bool Walkable(Vector2 point) => grid != null && grid.TryWorldToIndex(point + Vector2.up * 0.06f, out int index) && grid.IsWalkable(index);
        public bool ClearTerrain(Vector2 from, Vector2 to)
        {
            // Samples the segment at intervals of at most 45% of a cell, but no finer than 0.1.
            // For example, cell 0.5 and length 2 gives spacing 0.225 and 9 steps, so 10 points
            // including both ends must be walkable.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.1f, grid.CellSize * 0.45f)));
            for (int i = 0; i <= steps; i++) if (!Walkable(Vector2.Lerp(from, to, i / (float)steps))) return false;
            return true;
        }
        public void Rebuild()
        {
            // Empties the bucket lists but keeps their dictionary keys, so the lists are reused
            // and Neighbors sees only agents from this rebuild.
            combatants.Clear(); foreach (var c in cells.Values) c.Clear();
            for (int i = 0; i < Agents.Count; i++)
            {
                var a = Agents[i];
                if (!Alive(a)) continue;
                combatants.Add(a.Fighter);
                var cell = Cell(a.Fighter.Feet);
                if (!cells.TryGetValue(cell, out var residents)) cells[cell] = residents = new List<MeleeAgent>();
                residents.Add(a);
            }
        }
        public void Neighbors(MeleeAgent a, List<MeleeAgent> output)
        {
            // The cell size equals QueryRadius, so any agent strictly within the radius lies in
            // the 3x3 block of cells around the agent's own cell.
            output.Clear(); var c = Cell(a.Fighter.Feet);
            for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) if (cells.TryGetValue(c + new Vector2Int(x, y), out var list))
                foreach (var other in list) if (other != a && (other.Fighter.Feet - a.Fighter.Feet).sqrMagnitude < QueryRadius * QueryRadius) output.Add(other);
        }
        /// <summary>
        /// Spears may strike past allies. Other styles also need no living teammate on the line
        /// from the fighter's feet to its current target.
        /// </summary>
        public bool CanStrike(MeleeAgent a)
            => (a.Fighter.Style == RigidWeaponStyle.Spear || !FriendlyBetween(a.Fighter, a.Fighter.Feet, a.Fighter.Target)) && a.Fighter.HasClearAttack();
        public bool CanStrikeFrom(MeleeAgent a, Vector2 point, RigidMeleeUnit2D target)
        {
            var toTarget = target.Feet - point;
            // When the target is more than 0.12 units to either side, the frame faces it;
            // otherwise the fighter's current facing is kept.
            int side = Mathf.Abs(toTarget.x) > 0.12f ? (toTarget.x > 0 ? 1 : -1) : a.Fighter.Facing;
            return RigidMeleeEnvelope.CanHit(a.Fighter.Style, new RigidMeleeFrame(point, toTarget, side, a.Fighter.Style), target.Feet)
                && ClearTerrain(point, target.Feet)
                && (a.Fighter.Style == RigidWeaponStyle.Spear || !FriendlyBetween(a.Fighter, point, target));
        }
        /// <summary>
        /// Projects each living teammate onto the line from origin to target. A teammate blocks
        /// when its projection falls between 0.15 past the origin and 0.2 short of the target, and
        /// its perpendicular offset is under 0.26. Example: target 2 units right, ally at (1, 0.2)
        /// gives along 1 and offset 0.2, so it blocks. If origin equals the target, the direction
        /// is zero and nothing blocks.
        /// </summary>
        public bool FriendlyBetween(RigidMeleeUnit2D fighter, Vector2 origin, RigidMeleeUnit2D target)
        {
            if (target == null) return false;
            var delta = target.Feet - origin;
            float distance = delta.magnitude;
            var direction = delta.normalized;
            for (int i = 0; i < Agents.Count; i++)
            {
                var other = Agents[i]; var ally = other.Fighter;
                if (!Alive(other) || ally == fighter || ally.Team != fighter.Team) continue;
                var o = ally.Feet - origin;
                float along = Vector2.Dot(o, direction);
                if (along <= 0.15f || along >= distance - 0.2f) continue;
                if (Mathf.Abs(o.x * direction.y - o.y * direction.x) < FriendlyBlockWidth) return true;
            }
            return false;
        }
        const float QueryRadius = 2f, FriendlyBlockWidth = 0.26f;
        readonly DynamicNavigationGrid2D grid; readonly SettlementMeleeState encounter;
        readonly List<RigidMeleeUnit2D> combatants = new();
        readonly Dictionary<Vector2Int, List<MeleeAgent>> cells = new();
        /// <summary>
        /// Floors each axis by the 2-unit cell size. For example, (-0.5, 3) maps to cell (-1, 1).
        /// </summary>
        static Vector2Int Cell(Vector2 point) => new(Mathf.FloorToInt(point.x / QueryRadius), Mathf.FloorToInt(point.y / QueryRadius));
    }

    /// <summary>Bounded yielding and bounded reroute; stalls cannot become a centralized traffic controller.</summary>
    internal sealed class MeleeLocomotion
    {
        /// <summary>
        /// Tried in this order: straight ahead first, then alternating sides at widening angles,
        /// with straight back last.
        /// </summary>
        static readonly float[] SteeringAngles = { 0f, -30f, 30f, -60f, 60f, -90f, 90f, -120f, 120f, 180f };
        public MeleeLocomotion(MeleeBattleQuery world) { this.world = world; }

        /// <summary>
        /// Resets stall sampling, destination progress tracking and any detour. Navigation is
        /// stopped only when a path was being followed or resetPath is set, and the remembered
        /// passing side is cleared only on resetPath.
        /// </summary>
        public void Stop(MeleeAgent a, bool resetPath = false)
        {
            if (a.FollowingPath || resetPath) a.Navigation.Stop();
            if (resetPath) { a.PassingUntil = 0f; a.PassingSide = -1; }
            a.FollowingPath = false; a.Fighter.Move(Vector2.zero);
            a.Stalled = 0f; a.Blocked = false; a.PreviousPosition = a.Fighter.Feet; a.ProgressSampleAt = Time.time;
            a.BestDestinationDistance = float.PositiveInfinity; a.DestinationProgressAt = Time.time; a.Detour = null;
        }

        public void Tick(MeleeAgent a, MeleeOrderPolicy policy, bool canStrike)
        {
            // A travelling agent halts to fight once it can strike, except under Withdraw, which
            // keeps moving.
            if (policy.HasTravelGoal && canStrike && policy.Order != SettlementMeleeOrder.Withdraw) { Stop(a); return; }
            // Without a travel goal the agent moves only when it pursues a live target, has a
            // non-None position, and either cannot strike yet or holds a slot.
            if (!policy.HasTravelGoal && (!policy.Pursues || a.Fighter.Target == null || (canStrike && !a.HasSlot) || a.Position.Kind == MeleePositionKind.None)) { Stop(a); return; }

            // The goal is the order's destination, or otherwise the allocator's slot.
            var goal = policy.HasTravelGoal ? policy.Destination : a.Slot;
            bool usingDetour = false;
            if (policy.HasTravelGoal)
            {
                // Distances here are squared. Progress counts only when the best squared distance
                // improves by more than 0.01.
                float destinationDistance = (goal - a.Fighter.Feet).sqrMagnitude;
                if (destinationDistance + 0.01f < a.BestDestinationDistance) { a.BestDestinationDistance = destinationDistance; a.DestinationProgressAt = Time.time; }
                // Plans a detour only within 5 units of the destination after 2.4 s without
                // progress. The timer is reset even when FindDetour returns null, so the next
                // attempt waits another 2.4 s.
                if (a.Detour == null && destinationDistance < 25f && Time.time - a.DestinationProgressAt > 2.4f)
                { a.Detour = FindDetour(a, goal); a.DestinationProgressAt = Time.time; }
                // A detour that has left the agent stalled for over 4 s is dropped.
                if (a.Detour != null && a.Stalled > 4f) a.Detour = null;
                while (a.Detour?.Count > 0 && (a.Detour[0] - a.Fighter.Feet).sqrMagnitude < 0.0225f) a.Detour.RemoveAt(0);
                // The last detour waypoint is the destination itself, so arrival effects wait
                // until the detour empties and normal travel resumes.
                if (a.Detour?.Count > 0) { goal = a.Detour[0]; usingDetour = true; }
                else a.Detour = null;
            }
            // Speed is capped at 0.45 while in striking range, 0.65 while waiting, and full speed
            // otherwise.
            float speedLimit = canStrike ? 0.45f : a.Waiting ? 0.65f : 1f;
            // A slot must be reached within 0.02 units. Other goals, or an agent already able to
            // strike, accept 0.12.
            float arrivalDistance = canStrike || !a.HasSlot ? 0.12f : 0.02f;
            var toGoal = goal - a.Fighter.Feet;
            bool directPassage = usingDetour;
            if (!policy.HasTravelGoal)
            {
                var toTarget = a.Fighter.Target.Feet - a.Fighter.Feet;
                var band = RigidMeleeEnvelope.DirectionalDistanceBand(a.Fighter.Style, toTarget, a.Fighter.Facing);
                // The approach point lies 0.4 units further from the target along the same line.
                var approach = a.Fighter.Feet - toTarget.normalized * 0.4f;
                // A slotted fighter that cannot strike and stands inside its near band plus 0.04
                // backs straight away at full speed. Otherwise it steers directly only when the
                // goal is within about 3.46 units (squared 12) with clear terrain, and in any
                // other case it follows the navigation path.
                if (!canStrike && a.HasSlot && toTarget.magnitude < band.Near + 0.04f && world.ClearTerrain(a.Fighter.Feet, approach))
                { goal = approach; toGoal = goal - a.Fighter.Feet; directPassage = true; speedLimit = 1f; arrivalDistance = 0.02f; }
                else directPassage = toGoal.sqrMagnitude < 12f && world.ClearTerrain(a.Fighter.Feet, goal);
            }
            bool destinationReached;
            // Direct steering stops any navigation path, so the two movement modes never drive the
            // fighter at once.
            if (directPassage)
            {
                if (a.FollowingPath) a.Navigation.Stop();
                a.FollowingPath = false;
                destinationReached = toGoal.sqrMagnitude <= arrivalDistance * arrivalDistance;
                // Speed scales with twice the remaining distance before the cap. For example, 0.2
                // units away asks for 0.4, so the fighter eases into the goal.
                var commanded = destinationReached ? Vector2.zero : Steer(a, Vector2.ClampMagnitude(toGoal * 2f, speedLimit));
                a.Fighter.Move(Vector2.ClampMagnitude(commanded, speedLimit));
            }
            else { a.FollowingPath = true; destinationReached = a.Navigation.TickDestination(goal); }
            // Move turns into Hold on arrival. Retreat and Withdraw mark the agent escaped and
            // deactivate it, which removes it from Deployed and Alive.
            if (destinationReached && policy.HasTravelGoal && !usingDetour)
            {
                if (policy.Order == SettlementMeleeOrder.Move) a.State.order = SettlementMeleeOrder.Hold;
                if (policy.Order is SettlementMeleeOrder.Retreat or SettlementMeleeOrder.Withdraw) { a.State.escaped = true; a.Fighter.gameObject.SetActive(false); }
            }
            // Stall tracking runs after movement is commanded, and expects motion only while the
            // goal is unreached.
            Observe(a, !destinationReached);
        }

        /// <summary>
        /// Samples position at least 0.2 s apart. Moving under 0.01 units adds the elapsed time to
        /// Stalled, while real movement drains it twice as fast. For example, Stalled 1.0 and a
        /// moving 0.2 s sample gives 0.6. Blocked also reports a blocked navigation path.
        /// </summary>
        static void Observe(MeleeAgent a, bool expectsMovement)
        {
            if (!expectsMovement) a.Stalled = 0f;
            else if (Time.time - a.ProgressSampleAt >= 0.2f)
            {
                float elapsed = Time.time - a.ProgressSampleAt;
                float moved = (a.Fighter.Feet - a.PreviousPosition).sqrMagnitude;
                a.Stalled = moved < 0.0001f ? a.Stalled + elapsed : Mathf.Max(0f, a.Stalled - elapsed * 2f);
                a.PreviousPosition = a.Fighter.Feet; a.ProgressSampleAt = Time.time;
            }
            a.Blocked = expectsMovement && (a.Navigation.IsPathBlocked || a.Stalled > 4f);
        }

        /// <summary>
        /// The capacity of 34 is the start node, the goal node and two rings of 16 candidates,
        /// which is the most FindDetour can add; the fixed arrays rely on it.
        /// </summary>
        List<Vector2> detourNodes = new(34);
        readonly List<MeleeAgent> detourPeers = new();
        readonly float[] detourCost = new float[34];
        readonly int[] detourParent = new int[34];
        readonly bool[] detourVisited = new bool[34];
        /// <summary>
        /// Tests peers in a space scaled by 0.56 x 0.32, so clearance is an ellipse wider along x.
        /// A zero-length segment fails when any peer is within about 1.08 scaled units. Otherwise
        /// the closest approach must stay above the smaller of that radius and the peer's starting
        /// distance, so a peer already close blocks only moves that come nearer to it.
        /// </summary>
        bool ClearDetourSegment(Vector2 from, Vector2 to)
        {
            var radius = new Vector2(0.56f, 0.32f);
            var travel = (to - from) / radius;
            foreach (var peer in detourPeers)
            {
                var relative = (peer.Fighter.Feet - from) / radius;
                if (travel.sqrMagnitude < 0.0001f)
                {
                    if (relative.sqrMagnitude < 1.17f) return false;
                    continue;
                }
                // t is the clamped projection of the peer onto the segment, which picks its
                // closest point.
                float t = travel.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(relative, travel) / travel.sqrMagnitude) : 0f;
                if ((relative - travel * t).sqrMagnitude < Mathf.Min(1.17f, relative.sqrMagnitude - 0.01f)) return false;
            }
            return true;
        }
        /// <summary>
        /// Gathers living peers within 6 units of the goal. It builds nodes for the actor (0), the
        /// goal (1) and walkable, peer-free ring points at 22.5-degree steps with radii 1.5 and 2.5
        /// around the goal. It then runs Dijkstra by linear scan over edges with clear terrain and
        /// peer-clear segments, and returns the waypoints after the start, ending at the goal, or
        /// null.
        /// </summary>
        List<Vector2> FindDetour(MeleeAgent actor, Vector2 goal)
        {
            detourPeers.Clear();
            foreach (var other in world.Agents)
                if (other != actor && world.Alive(other) && (other.Fighter.Feet - goal).sqrMagnitude < 36f) detourPeers.Add(other);
            detourNodes.Clear(); detourNodes.Add(actor.Fighter.Feet); detourNodes.Add(goal);
            for (int ring = 0; ring < 2; ring++) for (int tested = 0; tested < 16; tested++)
            {
                var candidate = goal + RigidMeleeMotion.Rotate(Vector2.right, tested * 22.5f) * (1.5f + ring);
                if (world.Walkable(candidate) && ClearDetourSegment(candidate, candidate)) detourNodes.Add(candidate);
            }
            // Only the slots for this call's nodes are reset, since the arrays are shared across
            // calls.
            for (int i = 0; i < detourNodes.Count; i++) { detourCost[i] = float.PositiveInfinity; detourParent[i] = -1; detourVisited[i] = false; }
            detourCost[0] = 0f;
            for (int step = 0; step < detourNodes.Count; step++)
            {
                int current = -1; float best = float.PositiveInfinity;
                for (int i = 0; i < detourNodes.Count; i++) if (!detourVisited[i] && detourCost[i] < best) { best = detourCost[i]; current = i; }
                if (current < 0) break;
                // The goal is finalized at its cheapest cost, so the search stops here.
                if (current == 1)
                {
                    var route = new List<Vector2>(); int step_ = 1;
                    // Follows parents back until node 0, so the actor's own position is left out
                    // of the route.
                    while (step_ > 0) { route.Add(detourNodes[step_]); step_ = detourParent[step_]; }
                    route.Reverse(); return route;
                }
                detourVisited[current] = true;
                // Starting at 1 keeps the start node from being relaxed again.
                for (int next = 1; next < detourNodes.Count; next++)
                {
                    float cost = best + Vector2.Distance(detourNodes[current], detourNodes[next]);
                    if (!detourVisited[next] && cost < detourCost[next] && world.ClearTerrain(detourNodes[current], detourNodes[next]) && ClearDetourSegment(detourNodes[current], detourNodes[next]))
                    { detourCost[next] = cost; detourParent[next] = current; }
                }
            }
            return null;
        }

        /// <summary>
        /// Scores each steering angle that passes the terrain, navigation and peer checks. Cost is
        /// twice (1 - cos deviation), plus 0.3 per unit of clearance under 1.4, plus a side
        /// penalty. For example, 30 degrees clear costs 0.268. Returns zero when no angle passes.
        /// </summary>
        public Vector2 Steer(MeleeAgent a, Vector2 desired)
        {
            float magnitude = Mathf.Min(1f, desired.magnitude);
            if (magnitude < 0.001f) return Vector2.zero;
            var direction = desired.normalized; world.Neighbors(a, steeringNeighbors);
            // Looks ahead 0.2 s of top speed, limited to 0.1–0.55 and to the desired length. For
            // example, top speed 2 at full magnitude gives 0.4.
            float travelDistance = Mathf.Clamp(a.Fighter.Motor.MaximumSpeed * 0.2f * magnitude, 0.1f, 0.55f);
            travelDistance = Mathf.Min(travelDistance, desired.magnitude);
            float best = float.PositiveInfinity; Vector2 chosen = Vector2.zero;
            // Outside the passing window the side defaults to -1, so positive angles then carry
            // the 0.35 penalty and negative turns are favoured.
            float chosenAngle = 0f; int passingSide = Time.time < a.PassingUntil ? a.PassingSide : -1;
            foreach (float angle in SteeringAngles)
            {
                var candidate = RigidMeleeMotion.Rotate(direction, angle);
                // A fighter whose feet ended a step on a blocked cell's edge checks from just ahead, so it can step out.
                if (!world.ClearTerrain(a.Fighter.Feet + (world.Walkable(a.Fighter.Feet) ? Vector2.zero : candidate * 0.1f), a.Fighter.Feet + candidate * travelDistance)) continue;
                if (!a.Navigation.CanMoveAlong(candidate, travelDistance)) continue;
                if (!ClearPeers(a, candidate * travelDistance, out var clearance)) continue;
                float cost = (1f - Vector2.Dot(candidate, direction)) * 2f + Mathf.Max(0f, 1.4f - clearance) * 0.3f;
                // For 1.2 s after an off-axis choice, turning to the other side costs 0.9, which
                // keeps a fighter passing on one side instead of oscillating.
                if (Mathf.Abs(angle) > 1f && Mathf.Sign(angle) != passingSide) cost += Time.time < a.PassingUntil ? 0.9f : 0.35f;
                if (cost < best) { best = cost; chosen = candidate * magnitude; chosenAngle = angle; }
                // A cost near zero can only be the straight-ahead angle with full clearance, so no
                // later angle can beat it.
                if (best <= 0.0001f) break;
            }
            // Any off-axis choice records its side and opens a 1.2 s passing window.
            if (Mathf.Abs(chosenAngle) > 1f) { a.PassingSide = chosenAngle < 0 ? -1 : 1; a.PassingUntil = Time.time + 1.2f; }
            return chosen;
        }
        /// <summary>
        /// Predicts spacing to each neighbour at thirds of a 0.2 s step, using the peer's velocity
        /// against this move. It fails when spacing drops below the smaller of 1.04 and the current
        /// spacing minus 0.01, so an already-close peer blocks only moves that tighten further.
        /// Clearance is the smallest spacing seen, starting from 3.
        /// </summary>
        bool ClearPeers(MeleeAgent a, Vector2 travel, out float clearance)
        {
            clearance = 3f;
            foreach (var other in steeringNeighbors)
            {
                var o = other.Fighter; var d = o.Feet - a.Fighter.Feet;
                float required = RigidMeleeFootprint.Spacing(d);
                var peerVelocity = other.Navigation.PresentationDirection * Mathf.Min(other.Navigation.CurrentSpeed, o.Motor.MaximumSpeed) * 0.2f;
                for (int i = 1; i <= 3; i++)
                {
                    var offset = d + (peerVelocity - travel) * (i / 3f);
                    float distance = RigidMeleeFootprint.Spacing(offset);
                    if (distance < Mathf.Min(1.04f, required - 0.01f)) return false;
                    clearance = Mathf.Min(clearance, distance);
                }
            }
            return true;
        }
        readonly MeleeBattleQuery world; readonly List<MeleeAgent> steeringNeighbors = new();
    }

    public readonly struct MeleeOrderPolicy
    {
        private MeleeOrderPolicy(SettlementMeleeOrder order, Vector2 feet, Vector2 destination, Vector2 facing)
        {
            Order = order; Destination = destination; Facing = facing;
            // Formation faces the given direction; other orders face the destination, which is a
            // zero vector when standing on it.
            Forward = order == SettlementMeleeOrder.Formation ? facing.normalized : (destination - feet).normalized;
            // atStation uses the feet passed in, so a Formation agent pushed more than 0.06 off
            // its point gets a travel goal again.
            atStation = (destination - feet).sqrMagnitude <= ArrivalDistance * ArrivalDistance;
            // A Move more than 0.3 units from its destination faces its travel direction.
            if (order == SettlementMeleeOrder.Move && (destination - feet).sqrMagnitude > 0.09f) Facing = Forward;
        }
        public static MeleeOrderPolicy Evaluate(int team, SettlementMeleeOrder order, Vector2 feet, Vector2 destination, Vector2 facing)
            => new(order, feet, destination, facing);
        public static MeleeOrderPolicy For(MeleeAgent agent)
            => Evaluate(agent.State.team, agent.State.order, agent.Fighter.Feet, agent.State.destination, agent.State.orderFacing);
        public readonly SettlementMeleeOrder Order;
        public MeleeTargetScope TargetScope => Order switch
        {
            SettlementMeleeOrder.Retreat => MeleeTargetScope.None,
            SettlementMeleeOrder.Hold => MeleeTargetScope.InReach,
            SettlementMeleeOrder.Withdraw => MeleeTargetScope.InReach,
            SettlementMeleeOrder.Move or SettlementMeleeOrder.Formation => MeleeTargetScope.AheadInReach,
            _ => MeleeTargetScope.Any,
        };
        public readonly Vector2 Destination, Facing, Forward;
        public bool Pursues => Order == SettlementMeleeOrder.Engage;
        public bool HoldsStation => Order is SettlementMeleeOrder.Hold or SettlementMeleeOrder.Formation;
        public bool HasTravelGoal => Order is SettlementMeleeOrder.Move or SettlementMeleeOrder.Retreat or SettlementMeleeOrder.Withdraw || (Order == SettlementMeleeOrder.Formation && !atStation);
        public bool CanGuard => Order != SettlementMeleeOrder.Retreat;
        internal const float ArrivalDistance = 0.06f;
        readonly bool atStation;
    }

    public readonly struct MeleePositionAssignment
    {
        internal MeleePositionAssignment(MeleePositionKind kind, Vector2 point) { Kind = kind; Point = point; }
        public readonly MeleePositionKind Kind; public readonly Vector2 Point;
    }

    public sealed class MeleePositionAllocator
    {
        /// <summary>
        /// A lease on a slot for one target, with its expiry and the time and distance of the last
        /// progress.
        /// </summary>
        sealed class Claim { public RigidMeleeUnit2D Target; public float Expires, ProgressAt, BestDistance; }
        const float LeaseSeconds = 0.8f, ProgressTimeout = 2.4f;
        static readonly float[] Angles = { 0f, -32f, 32f, -64f, 64f, -96f, 96f, 180f };
        public const float MinimumSpacing = 1.12f;
        const float TargetWeightClearanceFactor = 1.5f;
        /// <summary>
        /// Radii of the soft crowding ellipse used by Crowding.
        /// </summary>
        static readonly Vector2 PreferredSpacing = new(0.8f, 0.52f);
        readonly MeleeBattleQuery world;
        readonly Dictionary<MeleeAgent, Claim> claims = new();
        readonly List<MeleeAgent> expired = new();
        public int Count => claims.Count; public int WaitingCount { get; private set; }
        public int ReleasedForStall { get; private set; }

        internal MeleePositionAllocator(MeleeBattleQuery world) { this.world = world; }
        public void Release(MeleeAgent agent) { claims.Remove(agent); agent.Position = new MeleePositionAssignment(MeleePositionKind.None, agent.Fighter.Feet); }
        public bool HasReservation(MeleeAgent agent) => claims.ContainsKey(agent);

        /// <summary>
        /// Expires leases whose agent died, changed target, lost a dead or inactive target, or
        /// stopped pursuing. Attacking, blocking or hurt fighters renew their lease, and other
        /// leases lapse 0.8 s after the last renewal. Releases are collected first because a
        /// dictionary cannot change while being enumerated.
        /// </summary>
        public void Tick()
        {
            expired.Clear(); WaitingCount = 0;
            foreach (var item in claims)
            {
                var a = item.Key; var fighter = a.Fighter; var claim = item.Value;
                if (!world.Alive(a) || fighter.Target != claim.Target || claim.Target == null || claim.Target.Health.IsDead || !claim.Target.gameObject.activeSelf || !MeleeOrderPolicy.For(a).Pursues) { expired.Add(a); continue; }
                if (fighter.IsAttacking || fighter.IsBlocking || Time.time < fighter.HurtUntil) { claim.Expires = Time.time + LeaseSeconds; claim.ProgressAt = Time.time; }
                if (Time.time > claim.Expires) expired.Add(a);
                else if (a.Waiting) WaitingCount++;
            }
            foreach (var a in expired) Release(a);
        }

        /// <summary>
        /// Fighters that are busy or holding station count as fixed obstacles for crowding.
        /// </summary>
        static bool Committed(MeleeAgent a)
            => a.Fighter.IsAttacking || a.Fighter.IsBlocking || Time.time < a.Fighter.HurtUntil || MeleeOrderPolicy.For(a).HoldsStation;
        public bool CanClaim(MeleeAgent owner, Vector2 point) => !float.IsPositiveInfinity(Crowding(owner, point));
        /// <summary>
        /// Returns infinity when the point is within MinimumSpacing of a teammate's claimed slot or
        /// of a committed teammate's feet. Otherwise it sums soft penalties inside the preferred
        /// ellipse. For example, a teammate 0.4 units along x gives normalized 0.5 and adds 0.75.
        /// </summary>
        float Crowding(MeleeAgent owner, Vector2 point)
        {
            float cost = 0f;
            foreach (var other in world.Agents)
            {
                if (other == owner || other.State.team != owner.State.team || !world.Alive(other)) continue;
                bool claimed = claims.ContainsKey(other);
                if ((claimed && RigidMeleeFootprint.Spacing(point - other.Slot) < MinimumSpacing)
                    || (Committed(other) && RigidMeleeFootprint.Spacing(point - other.Fighter.Feet) < MinimumSpacing)) return float.PositiveInfinity;
                var center = claimed ? other.Slot : other.Fighter.Feet;
                var delta = point - center;
                float normalizedDistance = new Vector2(delta.x / PreferredSpacing.x, delta.y / PreferredSpacing.y).magnitude;
                cost += Mathf.Max(0f, 1f - normalizedDistance) * TargetWeightClearanceFactor;
            }
            return cost;
        }

        bool StrikeFrom(MeleeAgent a, Vector2 point) => world.CanStrikeFrom(a, point, a.Fighter.Target);
        /// <summary>
        /// Keeps a valid claim that still makes progress, meaning its distance improved by over
        /// 0.06, or it is within 0.18 and waiting or able to strike. The claim is released after
        /// 2.4 s without progress, on a target change, or when the slot becomes unwalkable, crowded
        /// or unable to strike. Otherwise candidate points around the target are searched.
        /// </summary>
        public void Assign(MeleeAgent a)
        {
            var fighter = a.Fighter;
            if (fighter.Target == null) { Release(a); return; }
            if (claims.TryGetValue(a, out Claim current))
            {
                float distance = Vector2.Distance(fighter.Feet, a.Slot);
                if (distance < current.BestDistance - 0.06f || (distance < 0.18f && (a.Waiting || StrikeFrom(a, fighter.Feet)))) { current.BestDistance = distance; current.ProgressAt = Time.time; }
                bool stalled = Time.time - current.ProgressAt > ProgressTimeout;
                if (current.Target != fighter.Target || stalled || !world.Walkable(a.Slot) || !CanClaim(a, a.Slot) || (a.HasSlot && !StrikeFrom(a, a.Slot)))
                { if (stalled) ReleasedForStall++; Release(a); current = null; }
                else if (a.HasSlot) { current.Expires = Time.time + LeaseSeconds; return; }
            }
            var fromTarget = fighter.Feet - fighter.Target.Feet;
            var baseAngle = fromTarget.normalized;
            // When the fighter stands on its target, the direction falls back to the x axis
            // opposite its facing.
            if (baseAngle.sqrMagnitude < 0.1f) baseAngle = Vector2.right * -fighter.Facing;
            float best = float.PositiveInfinity; var target = fighter.Feet; bool found = false;
            foreach (float angle in Angles)
            {
                var direction = RigidMeleeMotion.Rotate(baseAngle, angle);
                // A slot left of the target (direction.x < 0) faces +1, towards the target.
                int side = Mathf.Abs(direction.x) > 0.12f ? (direction.x < 0 ? 1 : -1) : fighter.Facing;
                var band = RigidMeleeEnvelope.DirectionalDistanceBand(fighter.Style, -direction, side);
                // Places the slot just inside far reach, with a margin of 0.04 for spears and 0.10
                // for others.
                float distance = band.Far - (fighter.Style == RigidWeaponStyle.Spear ? 0.04f : 0.10f);
                if (distance <= 0f) continue;
                var candidate = fighter.Target.Feet + direction * distance;
                if (!StrikeFrom(a, candidate)) continue;
                // Cost is travel distance plus 0.002 per degree of rotation plus crowding. For
                // example, 64 degrees adds 0.128.
                float cost = Vector2.Distance(fighter.Feet, candidate) + Mathf.Abs(angle) * 0.002f + Crowding(a, candidate);
                if (cost < best) { best = cost; target = candidate; found = true; }
            }
            // With no strike point found, an existing claim is renewed rather than replaced.
            if (!found && current != null) { current.Expires = Time.time + LeaseSeconds; return; }
            if (!found)
            {
                // No reachable tactical ring means the larger guard ring.
                var band = RigidMeleeEnvelope.DirectionalDistanceBand(fighter.Style, -baseAngle, fighter.Facing);
                // Guard points sit 0.85 and 1.5 beyond far reach and need only walkability and a
                // finite crowding cost.
                for (int radius = 0; radius < 2; radius++) foreach (float angle in Angles)
                {
                    var candidate = fighter.Target.Feet + RigidMeleeMotion.Rotate(baseAngle, angle) * (band.Far + 0.85f + radius * 0.65f);
                    if (!world.Walkable(candidate)) continue;
                    float cost = Vector2.Distance(fighter.Feet, candidate) + Mathf.Abs(angle) * 0.002f + Crowding(a, candidate);
                    if (cost < best) { best = cost; target = candidate; }
                }
            }
            // When every candidate was crowded or unwalkable, the agent waits at its own feet with
            // no claim.
            if (float.IsPositiveInfinity(best)) { Release(a); a.Position = new MeleePositionAssignment(MeleePositionKind.Waiting, fighter.Feet); return; }
            // A new lease records its starting distance as the baseline for progress checks.
            claims[a] = new Claim { Target = fighter.Target, Expires = Time.time + LeaseSeconds, ProgressAt = Time.time, BestDistance = Vector2.Distance(fighter.Feet, target) };
            a.Position = new MeleePositionAssignment(found ? MeleePositionKind.Contact : MeleePositionKind.Waiting, target);
        }
    }
}
