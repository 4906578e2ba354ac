/*
 * Moves a villager toward a target over a dynamic navigation grid when a caller invokes
 * TickDestination each frame. That call reuses or rebuilds a cell path; a multi-cell search is
 * queued on a per-grid VillagerPathScheduler2D and comes back through ReceivePath, matched by a
 * request generation counter. The tick then advances or shortcuts waypoints, picks a
 * collision-checked steering direction and feeds it to the motor. FixedUpdate separately measures
 * the real speed and facing and eases a road speed multiplier. A static list and
 * VillagerSpatialIndex2D track enabled agents, for peer collision ignoring and crowd avoidance.
 */
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.World.Navigation;
using Unity.Profiling;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(UnitMotor2D))]
    public sealed class VillagerNavigationAgent2D : MonoBehaviour
    {
        private static readonly ProfilerMarker NavigationMarker = new("Villagers.Navigation");
        /// <summary>
        /// All enabled agents. OnEnable adds to it and OnDisable removes from it. It is walked to
        /// switch collision between body colliders.
        /// </summary>
        private static readonly List<VillagerNavigationAgent2D> Active = new();
        [SerializeField]
        private UnitMotor2D motor;

        [SerializeField]
        private DynamicNavigationGrid2D navigationGrid;

        /// <summary>
        /// Configure overrides this with its stop distance, floored at 0.05.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        private float arrivalDistance = 0.22f;

        /// <summary>
        /// A waypoint closer than this counts as passed, and the path index moves on.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        private float waypointDistance = 0.18f;

        /// <summary>
        /// Grid cell indices from start to goal. When pathIndex equals Count, the agent heads for
        /// reachableDestination.
        /// </summary>
        private readonly List<int> path = new();
        private readonly List<VillagerNavigationAgent2D> nearby = new();
        private VillagerPathScheduler2D scheduler;
        private SettlementClock2D clock;
        /// <summary>
        /// Increased by every Stop and BuildPath, so ReceivePath can ignore results of older
        /// requests.
        /// </summary>
        private int requestGeneration;
        private bool requestPending;
        private Vector2 avoidance;
        private float nextAvoidanceAt;
        /// <summary>
        /// Tried in order: straight ahead first, then alternating sides at widening angles up to
        /// 100 degrees.
        /// </summary>
        private static readonly float[] SteeringAngles = { 0, -35, 35, -70, 70, -100, 100 };
        private float roadSpeedMultiplier = 1;
        /// <summary>
        /// Fixed query buffers; overlaps or hits beyond 16 are not returned by the physics queries.
        /// </summary>
        private readonly Collider2D[] workOverlaps = new Collider2D[16];
        /// <summary>
        /// -1 never equals a navigation version read from the grid or the fallback 0, so the first
        /// IsAtWorkPosition call always runs the physics check.
        /// </summary>
        private int checkedWorkVersion = -1;
        private readonly RaycastHit2D[] castHits = new RaycastHit2D[16];
        private VillagerSpriteAnimator2D presentationAnimator;
        private Vector2 checkedWorkPosition;
        private Vector2 checkedBodyPosition;
        private bool workPositionClear;
        private Vector2 destination;
        private int pathIndex;
        private int pathVersion;
        private bool hasDestination;
        private bool pathFound;
        /// <summary>
        /// The root-space end of the route. It equals destination unless the destination lies
        /// outside the grid.
        /// </summary>
        private Vector2 reachableDestination;
        private Vector2 lastPhysicsPosition;
        private Collider2D movementCollider;
        private Vector2 progressPosition;
        private float nextRepathAt;
        private float nextProgressAt;
        private float stalledSeconds;
        public bool IsWaitingForPath => requestPending;
        /// <summary>
        /// When both agents of a pair set this, their colliders keep colliding. It also forces a
        /// simulation speed of 1 in FixedUpdate. The collision part only takes effect at the next
        /// OnEnable or Configure.
        /// </summary>
        public bool SolidPeers { get; set; }
        /// <summary>
        /// When set, this replaces crowd avoidance in ChooseSteering and allows waypoint
        /// shortcutting in TickDestination.
        /// </summary>
        internal System.Func<Vector2, Vector2> LocalSteering { get; set; }
        /// <summary>
        /// Stall detection in TickDestination runs only while this is Agent.
        /// </summary>
        internal NavigationProgressControl ProgressControl { get; set; } = NavigationProgressControl.Agent;

        /// <summary>
        /// First rejects targets beyond arrivalDistance plus 0.08 slack. It then reuses a cached
        /// answer while the navigation version, the target and the body position are unchanged.
        /// Otherwise it recomputes: any non-trigger overlap not belonging to a villager, or an
        /// opposing hit on the way to the target, marks the spot as not clear. With no movement
        /// collider the answer is true.
        /// </summary>
        public bool IsAtWorkPosition(Vector2 position)
        {
            // With the default 0.22, the target must be within 0.30 units of the root.
            if (((Vector2)transform.position - position).sqrMagnitude > (arrivalDistance + 0.08f) * (arrivalDistance + 0.08f)) return false;
            var navigationVersion = navigationGrid != null ? navigationGrid.NavigationVersion : 0;
            // Tolerances are squared: the target may drift about 0.03 units and the body 0.01
            // units before the check reruns.
            if (checkedWorkVersion != navigationVersion ||
                (checkedWorkPosition - position).sqrMagnitude > 0.001f ||
                (checkedBodyPosition - BodyPosition).sqrMagnitude > 0.0001f)
            {
                checkedWorkVersion = navigationVersion;
                checkedWorkPosition = position;
                workPositionClear = true;
                checkedBodyPosition = BodyPosition;
                if (movementCollider != null)
                {
                    var filter = new ContactFilter2D { useTriggers = false };
                    var count = movementCollider.Overlap(filter, workOverlaps);
                    for (var i = 0; i < count; i++)
                    {
                        var candidate = workOverlaps[i];
                        // Other villagers are ignored so a crowd cannot keep anyone from arriving.
                        if (candidate != movementCollider && candidate != null && candidate.GetComponentInParent<VillagerNavigationAgent2D>() == null)
                        {
                            workPositionClear = false;
                            break;
                        }
                    }
                    // The work position itself must also be reachable without
                    // an opposing hit.
                    var move = position - (Vector2)transform.position;
                    if (workPositionClear && !CanMoveAlong(move.normalized, move.magnitude)) workPositionClear = false;
                }
            }
            return workPositionClear;
        }
        public bool IsPathBlocked { get; private set; }
        public float CurrentSpeed { get; private set; }
        public Vector2 PresentationDirection { get; private set; }
        /// <summary>
        /// Offset from the transform root to the collider centre. Adding it converts a root
        /// position to the body position used for grid queries; subtracting it converts back.
        /// </summary>
        private Vector2 BodyOffset => movementCollider != null ? (Vector2)movementCollider.bounds.center - (Vector2)transform.position : Vector2.zero;
        private Vector2 BodyPosition => (Vector2)transform.position + BodyOffset;
        internal Vector2 NavigationBodyOffset => BodyOffset;
        internal Vector2 NavigationWaypoint => GetCurrentWaypoint() + BodyOffset;
        // Sprite and collider pivots may differ; road sampling follows the
        // visible feet rather than the collider centre.
        internal Vector2 RoadSamplingOffset => (presentationAnimator != null ? presentationAnimator.FootOffsetFromRoot : Vector2.zero) - BodyOffset;
        public Vector2 MotionDirection { get; private set; }

        /// <summary>
        /// Snaps a desired root point to the centre of the nearest walkable cell (search limit 2)
        /// and returns it in root space. It falls back to the input when there is no grid or no
        /// cell is found.
        /// </summary>
        internal Vector2 InteractionRootPoint(Vector2 desired)
        {
            if (navigationGrid == null) return desired;
            var cell = navigationGrid.FindNearestWalkableIndex(desired + BodyOffset, 2);
            return cell < 0 ? desired : navigationGrid.GetCellCenter(cell) - BodyOffset;
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            // Resetting both positions keeps the first FixedUpdate from reading a teleport as
            // speed or as progress.
            lastPhysicsPosition = progressPosition = (Vector2)transform.position;
            if (!Active.Contains(this)) Active.Add(this);
            ConfigurePeerCollisions(true);
            VillagerSpatialIndex2D.Register(this);
        }

        private void FixedUpdate()
        {
            using var _ = NavigationMarker.Auto();
            // Simulation speed is 1 with SolidPeers, 1 with no clock, the clock's
            // InternalTimeScale while time passes, and 0 while the clock is stopped.
            motor?.SetSimulationSpeed(SolidPeers ? 1 : clock != null && clock.TimePasses ? clock.InternalTimeScale : clock == null ? 1 : 0);
            var position = (Vector2)transform.position;
            var sampled = BodyPosition + RoadSamplingOffset;
            // The road multiplier eases toward the value sampled under the visible feet at 0.75
            // per second. For example, going from 1 to 1.3 takes 0.4 s.
            roadSpeedMultiplier = Mathf.MoveTowards(roadSpeedMultiplier, VillageFootpaths2D.Active?.SpeedMultiplier(sampled) ?? 1, Time.fixedDeltaTime * 0.75f);
            motor?.SetTerrainSpeedMultiplier(roadSpeedMultiplier);
            var movement = position - lastPhysicsPosition;
            // Speed comes from the actual displacement between physics steps, not from the input.
            // Facing only updates above 0.04 units/s, so jitter does not flip it.
            CurrentSpeed = movement.magnitude / Time.fixedDeltaTime;
            if (CurrentSpeed > 0.04f) PresentationDirection = movement.normalized;
            lastPhysicsPosition = position;
        }

        /// <summary>
        /// The scheduler entry is removed and collisions with every peer are restored before the
        /// agent leaves the active list. Then all route state is cleared.
        /// </summary>
        private void OnDisable()
        {
            roadSpeedMultiplier = 1;
            motor?.SetTerrainSpeedMultiplier(1);
            scheduler?.Remove(this);
            VillagerSpatialIndex2D.Remove(this);
            ConfigurePeerCollisions(false);
            Active.Remove(this);
            Stop();
        }

        /// <summary>
        /// Leaves the old scheduler first because the grid may change. It then resets the
        /// work-position cache, since its version refers to the previous grid.
        /// </summary>
        public void Configure(UnitMotor2D unitMotor, DynamicNavigationGrid2D grid, float stopDistance)
        {
            scheduler?.Remove(this);
            motor = unitMotor;
            navigationGrid = grid;
            scheduler = grid != null ? VillagerPathScheduler2D.For(grid) : null;
            checkedWorkVersion = -1;
            arrivalDistance = Mathf.Max(0.05f, stopDistance);
            ResolveMovementCollider();
            ConfigurePeerCollisions(true);
            Stop();
        }

        /// <summary>
        /// Call this every frame with the target. It returns true only once the agent is within
        /// arrivalDistance and the spot passes IsAtWorkPosition; it returns false while moving,
        /// waiting or blocked.
        /// </summary>
        public bool TickDestination(Vector2 target)
        {
            if (motor == null) return false;
            if (Vector2.Distance(transform.position, target) <= arrivalDistance && IsAtWorkPosition(target))
            {
                Stop();
                return true;
            }

            // A squared threshold of 0.04 means the target must move more than 0.2 units to count
            // as a new destination.
            var destinationChanged = !hasDestination || (destination - target).sqrMagnitude > 0.04f;
            var routeInvalidated = false;
            // After a grid change, a path that is still usable adopts the new version, so it is
            // not checked again every tick.
            if (navigationGrid != null && pathFound && pathVersion != navigationGrid.NavigationVersion)
            {
                routeInvalidated = !GridPathSearch.IsUsable(navigationGrid, path, pathIndex, pathVersion);
                if (!routeInvalidated) pathVersion = navigationGrid.NavigationVersion;
            }
            // The path is rebuilt for a new target or an invalid route. With no path and no
            // pending request, it is retried once nextRepathAt, 0.8 s after the last build, has
            // passed.
            if (destinationChanged || routeInvalidated || (!pathFound && !requestPending && Time.time >= nextRepathAt))
            {
                destination = target;
                hasDestination = true;
                BuildPath();
            }

            if (!pathFound)
            {
                MotionDirection = Vector2.zero;
                motor.Stop();
                return false;
            }

            var delta = GetCurrentWaypoint() - (Vector2)transform.position;
            // Skips every waypoint already within reach. Once past the last cell,
            // GetCurrentWaypoint yields reachableDestination.
            while (delta.magnitude <= waypointDistance && pathIndex < path.Count)
            {
                ++pathIndex;
                delta = GetCurrentWaypoint() - (Vector2)transform.position;
            }
            // Far agents preserve the cheap exact-cell path. Agents with local
            // steering may skip only to a later centre proved reachable by the
            // exact body collider.
            if (LocalSteering != null && navigationGrid != null && pathIndex < path.Count)
            {
                // Within the last six cells, a clear straight segment to the final point jumps
                // straight to it.
                if (pathIndex >= path.Count - 6 && ClearPathSegment(reachableDestination))
                {
                    pathIndex = path.Count;
                    delta = reachableDestination - (Vector2)transform.position;
                }
                else
                {
                    // Otherwise it tries up to six cells ahead, farthest first, and takes the
                    // first one that ClearPathSegment proves reachable.
                    for (var candidate = Mathf.Min(path.Count - 1, pathIndex + 6); candidate > pathIndex; --candidate)
                    {
                        var waypoint = navigationGrid.GetCellCenter(path[candidate]) - BodyOffset;
                        if (ClearPathSegment(waypoint))
                        {
                            pathIndex = candidate;
                            delta = waypoint - (Vector2)transform.position;
                            break;
                        }
                    }
                }
            }
            // The path is used up, but the arrival check at the top failed, so the target was not
            // accepted as a work spot. The route is dropped and marked blocked, and a rebuild
            // waits for nextRepathAt.
            if (delta.magnitude <= arrivalDistance && pathIndex >= path.Count)
            {
                IsPathBlocked = true;
                pathFound = false;
                motor.Stop();
                MotionDirection = Vector2.zero;
                return false;
            }

            MotionDirection = ChooseSteering(delta);
            motor.SetMoveInput(MotionDirection);
            if (ProgressControl == NavigationProgressControl.Agent && Time.time >= nextProgressAt)
            {
                // Progress is sampled every 0.6 s. Each sample that moved under 0.08 units adds
                // 0.6 s, and any real movement resets the count. Three stalled samples in a row
                // reach 1.8 s, which drops the path and delays the retry 0.8 s.
                stalledSeconds = Vector2.Distance(transform.position, progressPosition) < 0.08f ? stalledSeconds + 0.6f : 0;
                progressPosition = transform.position;
                nextProgressAt = Time.time + 0.6f;
                if (stalledSeconds >= 1.8f)
                {
                    pathFound = false;
                    IsPathBlocked = true;
                    nextRepathAt = Time.time + 0.8f;
                    motor.Stop();
                }
            }
            return false;
        }

        /// <summary>
        /// Bumping the generation makes any in-flight scheduler result arrive stale and be ignored.
        /// The progress timer restarts so a fresh route is not judged stalled right away.
        /// </summary>
        public void Stop()
        {
            if (requestPending) scheduler?.Cancel(this);
            requestPending = false;
            ++requestGeneration;
            hasDestination = false;
            path.Clear();
            pathIndex = 0;
            MotionDirection = Vector2.zero;
            PresentationDirection = Vector2.zero;
            CurrentSpeed = 0;
            stalledSeconds = 0;
            IsPathBlocked = false;
            pathFound = false;
            progressPosition = transform.position;
            nextProgressAt = Time.time + 0.6f;
            motor?.Stop();
        }

        /// <summary>
        /// Moves both the rigidbody and the transform. It sets lastPhysicsPosition so the next
        /// FixedUpdate does not see the jump as movement.
        /// </summary>
        public void AlignAt(Vector2 target)
        {
            Stop();
            if (TryGetComponent<Rigidbody2D>(out var body))
            {
                body.position = target;
                body.linearVelocity = Vector2.zero;
            }
            transform.position = new Vector3(target.x, target.y, transform.position.z);
            lastPhysicsPosition = target;
            PresentationDirection = Vector2.zero;
        }

        /// <summary>
        /// Without a grid, this always succeeds with an unchecked point. With a grid, it makes up
        /// to 16 tries, snaps each try to a walkable cell centre, and accepts it if the snapped
        /// distance lies between 0.75 × minimum and maximum plus one cell. For example, min 1.25,
        /// max 3.75 and cell 0.5 accept 0.94 to 4.25. The returned target is the cell centre with
        /// no body offset.
        /// </summary>
        public bool TryChooseRandomWalkableDestination(
            Vector2 origin,
            float minimumDistance,
            float maximumDistance,
            out Vector2 target)
        {
            var minimum = Mathf.Max(0.1f, minimumDistance);
            var maximum = Mathf.Max(minimum, maximumDistance);
            if (navigationGrid == null)
            {
                var offset = Random.insideUnitCircle;
                if (offset.sqrMagnitude < 0.01f) offset = Vector2.right;
                target = origin + offset.normalized * Random.Range(minimum, maximum);
                return true;
            }

            for (var attempt = 0; attempt < 16; attempt++)
            {
                var offset = Random.insideUnitCircle;
                // Offsets near zero have no usable direction after normalising, so they are
                // skipped.
                if (offset.sqrMagnitude < 0.01f) continue;
                var candidateWorld = origin + offset.normalized * Random.Range(minimum, maximum);
                var cell = navigationGrid.FindNearestWalkableIndex(candidateWorld, 2);
                if (cell < 0) continue;
                var candidate = navigationGrid.GetCellCenter(cell);
                var distance = Vector2.Distance(origin, candidate);
                if (distance < minimum * 0.75f || distance > maximum + navigationGrid.CellSize) continue;
                target = candidate;
                return true;
            }
            target = origin;
            return false;
        }

        /// <summary>
        /// Fills only the references that are missing. The scheduler is re-fetched for the grid on
        /// every call.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (presentationAnimator == null) presentationAnimator = GetComponent<VillagerSpriteAnimator2D>();
            if (navigationGrid == null) navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            clock = clock != null ? clock : FindAnyObjectByType<SettlementClock2D>();
            if (navigationGrid != null) scheduler = VillagerPathScheduler2D.For(navigationGrid);
            ResolveMovementCollider();
        }

        /// <summary>
        /// Caches the first non-trigger collider on this object; once one is found, later calls
        /// keep it.
        /// </summary>
        private void ResolveMovementCollider()
        {
            if (movementCollider != null) return;
            var colliders = GetComponents<Collider2D>();
            for (var i = 0; i < colliders.Length; i++)
            {
                if (colliders[i].isTrigger) continue;
                movementCollider = colliders[i];
                return;
            }
        }

        /// <summary>
        /// Ignores collision between this body and each active peer, unless both are solid. Calling
        /// it with false restores collision for every pair.
        /// </summary>
        private void ConfigurePeerCollisions(bool ignore)
        {
            ResolveMovementCollider();
            if (movementCollider == null) return;
            foreach (var peer in Active)
            {
                if (peer == null || peer == this) continue;
                peer.ResolveMovementCollider();
                if (peer.movementCollider != null)
                    Physics2D.IgnoreCollision(movementCollider, peer.movementCollider, ignore && (!SolidPeers || !peer.SolidPeers));
            }
        }

        /// <summary>
        /// Neighbour avoidance is recomputed at most every 0.1 s. For each neighbour within 1.1
        /// units, a neighbour ahead adds a push to the right of travel, scaled by (1.1 − d) × 2.
        /// One closer than 0.65 also adds a push straight away, scaled by (0.65 − d) × 2. For
        /// example, a peer dead ahead at 0.6 gives a side push of 1.0 and an away push of 0.1, and
        /// the total is clamped to 0.75.
        /// </summary>
        private Vector2 ChooseSteering(Vector2 delta)
        {
            if (LocalSteering != null) return LocalSteering(delta);
            var forward = delta.normalized;
            if (Time.time >= nextAvoidanceAt)
            {
                VillagerSpatialIndex2D.Query(transform.position, 1.6f, nearby);
                var repulsion = Vector2.zero;
                foreach (var other in nearby)
                {
                    if (other == null || other == this || !other.isActiveAndEnabled) continue;
                    var offset = other.BodyPosition - BodyPosition;
                    var distance = offset.magnitude;
                    if (distance > 1.1f || distance < 0.001f) continue;
                    if (Vector2.Dot(forward, offset / distance) > 0.1f)
                        repulsion += new Vector2(forward.y, -forward.x) * (1.1f - distance) * 2;
                    if (distance < 0.65f) repulsion -= offset / distance * (0.65f - distance) * 2;
                }
                avoidance = Vector2.ClampMagnitude(repulsion, 0.75f);
                nextAvoidanceAt = Time.time + 0.1f;
            }

            var preferred = forward + avoidance;
            preferred.Normalize();
            foreach (var angle in SteeringAngles)
            {
                var candidate = (Vector2)(Quaternion.Euler(0, 0, angle) * preferred);
                // Each direction is probed with the body collider over the remaining distance,
                // capped at 0.35 units.
                if (CanMoveAlong(candidate, Mathf.Min(0.35f, delta.magnitude))) return candidate;
            }
            // Waiting is valid when every candidate direction is blocked.
            return Vector2.zero;
        }

        /// <summary>
        /// Treated as free when there is no collider or the distance is negligible. Villager hits
        /// are ignored.
        /// </summary>
        internal bool CanMoveAlong(Vector2 direction, float distance)
        {
            if (movementCollider == null || distance <= 0.001f) return true;
            // UnitMotor2D changes Rigidbody2D.position rather than moving the
            // transform; Collider2D.Cast is the simulation-consistent query.
            var filter = new ContactFilter2D { useTriggers = false };
            var count = movementCollider.Cast(direction, filter, castHits, distance);
            for (var i = 0; i < count; i++)
            {
                var impact = castHits[i];
                if (impact.collider == null || impact.collider == movementCollider || impact.collider.GetComponentInParent<VillagerNavigationAgent2D>() != null) continue;
                // Only a hit that opposes the direction of travel blocks it.
                if (Vector2.Dot(direction, impact.normal) < -0.05f) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the current path cell in root space, or the final point once the path is used
        /// up.
        /// </summary>
        private Vector2 GetCurrentWaypoint()
        {
            if (navigationGrid != null && pathIndex < path.Count)
                return navigationGrid.GetCellCenter(path[pathIndex]) - BodyOffset;
            return reachableDestination;
        }

        /// <summary>
        /// Samples the straight body line roughly every 0.45 cells. For example, a 2-unit segment
        /// on 1-unit cells uses ceil(4.44) = 5 steps, so 6 points including both ends. Every point
        /// must be inside the grid and walkable before the final collider cast. Callers make sure
        /// the grid exists.
        /// </summary>
        private bool ClearPathSegment(Vector2 target)
        {
            var start = BodyPosition;
            var end = target + BodyOffset;
            var delta = end - start;
            var samples = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (navigationGrid.CellSize * 0.45f)));
            for (var i = 0; i <= samples; ++i)
            {
                if (!navigationGrid.TryWorldToIndex(Vector2.Lerp(start, end, (float)i / samples), out var cell) ||
                    !navigationGrid.IsWalkable(cell))
                    return false;
            }
            return CanMoveAlong(delta.normalized, delta.magnitude);
        }

        /// <summary>
        /// Cancels any earlier request and bumps the generation before starting again. Without a
        /// grid, it reports a found, empty path, so the agent heads straight for the destination.
        /// </summary>
        private void BuildPath()
        {
            scheduler?.Cancel(this);
            ++requestGeneration;
            requestPending = false;
            path.Clear();
            pathIndex = 0;
            pathFound = false;
            IsPathBlocked = false;
            nextRepathAt = Time.time + 0.8f;
            reachableDestination = destination;

            if (navigationGrid == null)
            {
                pathFound = true;
                return;
            }

            // Both ends snap to the nearest walkable cell with search limit 6, measured at body
            // positions.
            var start = navigationGrid.FindNearestWalkableIndex(BodyPosition, 6);
            var goal = navigationGrid.FindNearestWalkableIndex(destination + BodyOffset, 6);
            pathVersion = navigationGrid.NavigationVersion;
            if (start < 0 || goal < 0)
            {
                IsPathBlocked = true;
                return;
            }
            // A destination outside the grid is replaced by the nearest
            // walkable cell.
            if (!navigationGrid.TryWorldToIndex(destination + BodyOffset, out _))
                reachableDestination = navigationGrid.GetCellCenter(goal) - BodyOffset;
            // Start and goal share a cell, so a one-cell path is used and no request is queued.
            if (start == goal)
            {
                path.Add(start);
                pathFound = true;
                return;
            }
            scheduler = scheduler != null ? scheduler : VillagerPathScheduler2D.For(navigationGrid);
            requestPending = true;
            scheduler.RequestPath(this, requestGeneration, start, goal, 70);
        }

        public void ReceivePath(int generation, List<int> cells, int version, bool success)
        {
            // The generation also represents the current destination. A stale
            // completion must not write into a pooled successor of this component.
            if (!isActiveAndEnabled || !hasDestination || generation != requestGeneration) return;
            requestPending = false;
            // Never trust an index list across a map transition. Malformed or
            // stale results are discarded instead of indexing the current grid
            // with coordinates from an asset that is no longer active.
            if (success && !GridPathSearch.IsUsable(navigationGrid, cells, 0, version))
            {
                // An unusable result is retried after 0.1 s instead of the usual 0.8 s.
                nextRepathAt = Time.time + 0.1f;
                return;
            }
            pathFound = success;
            IsPathBlocked = !success;
            nextRepathAt = Time.time + 0.8f;
            if (!success) return;
            path.Clear();
            path.AddRange(cells);
            // Index 0 is the start cell under the agent, so walking begins at the next cell.
            pathIndex = path.Count > 1 ? 1 : 0;
            pathVersion = navigationGrid.NavigationVersion;
        }
    }
}
