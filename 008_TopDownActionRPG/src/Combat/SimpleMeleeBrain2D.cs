/*
 * Drives one melee AI unit each frame. It validates a hostile target, steers toward it or toward
 * an assigned engagement slot, lines up inside an attack lane, starts attacks separated by
 * randomized pauses, and sometimes blocks when the target attacks. Command movement, either a raw
 * direction or a destination, takes over from combat while it is active. Paths come back from
 * PathRequestManager2D without waiting. Each request carries an incrementing id, and
 * ReceiveNavigationPath ignores replies whose id no longer matches. ResetNavigationPath with
 * cancellation bumps that id, which invalidates any request already in flight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Only one brain is allowed per GameObject, because it alone writes the motor's move input and
    /// the defense's blocking state each frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SimpleMeleeBrain2D : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private UnitDefense2D defense;
        [SerializeField] private AttackRunner2D attackRunner;
        /// <summary>
        /// Pool that SelectAttackIndex draws from. When the pool is null or empty, attackIndex is
        /// used instead.
        /// </summary>
        [SerializeField] private int[] attackIndices = Array.Empty<int>();
        /// <summary>
        /// Attack used when attackIndices is empty. It is also the starting fallback in
        /// SelectAttackIndex if no pooled entry is valid.
        /// </summary>
        [SerializeField, Min(0)] private int attackIndex;
        /// <summary>
        /// Horizontal reach of the attack lane. It also scales the blocking range (+0.9), the
        /// vertical-first pursuit bias (×1.25) and the distance below which unsticking is
        /// suppressed (×1.2).
        /// </summary>
        [SerializeField, Min(0.1f)] private float attackDistance = 0.95f;
        /// <summary>
        /// Beyond this distance from the target the unit stands still in the Navigating state and
        /// makes no path request.
        /// </summary>
        [SerializeField, Min(0f)] private float awarenessDistance = 8f;
        [SerializeField, Min(0.05f)] private float attackVerticalTolerance = 0.65f;
        /// <summary>
        /// Lower bound of the random pause after an attack finishes. UpdateAttackCadence raises the
        /// maximum to at least this value.
        /// </summary>
        [SerializeField, Min(0f)] private float minimumAttackDecisionPause = 0.18f;
        [SerializeField, Min(0f)] private float maximumAttackDecisionPause = 0.35f;
        [Header("Engagement")]
        [SerializeField] private bool preferHorizontalEngagementSlots;

        [Header("Navigation")]
        [SerializeField, Min(0.05f)] private float slotArrivalTolerance = 0.36f;
        /// <summary>
        /// Hysteresis for leaving the Engaged state. With the defaults, a unit must be within 0.36
        /// of the slot to engage but drifts up to 0.9 away before it stops attacking.
        /// </summary>
        [SerializeField, Min(0.1f)] private float slotDisengageDistance = 0.9f;
        [SerializeField, Min(0.05f)] private float pathWaypointTolerance = 0.18f;
        [SerializeField, Min(0.05f)] private float minimumRepathInterval = 0.16f;
        /// <summary>
        /// Distance from the current waypoint at which the path counts as invalid and a new one is
        /// requested.
        /// </summary>
        [SerializeField, Min(0.5f)] private float maximumPathDeviation = 1.5f;
        [SerializeField, Min(0.1f)] private float failedPathRetryDelay = 0.8f;
        /// <summary>
        /// When this is null or has no grid, every destination is pursued by direct steering.
        /// </summary>
        [SerializeField] private PathRequestManager2D pathRequestManager;

        [Header("Reactive Defense")]
        [SerializeField] private bool useReactiveBlocking = true;
        /// <summary>
        /// Chance rolled once per new target combo sequence.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float blockChance = 0.45f;
        [SerializeField, Min(0f)] private float blockReactionDelay = 0.14f;
        /// <summary>
        /// Caps how long one block lasts. Half of it also widens the window before an enemy attack
        /// lands in which a block may be scheduled.
        /// </summary>
        [SerializeField, Min(0.05f)] private float blockMaximumDuration = 0.55f;
        /// <summary>
        /// Counted from the end of a block (stopBlockingAt), not from when the block started.
        /// </summary>
        [SerializeField, Min(0f)] private float blockCooldown = 1.1f;

        [Header("Team Steering")]
        [SerializeField, Min(0.1f)] private float stuckTimeout = 0.7f;
        [SerializeField, Min(0.05f)] private float unstickDuration = 0.55f;
        [SerializeField, Range(0f, 2f)] private float unstickStrength = 0.85f;

        [Header("Command Interception")]
        [SerializeField] private bool commandMovementInterruptibleByCombat;
        [SerializeField, Min(0.1f)] private float commandInterceptionDistance = 9f;

        /// <summary>
        /// Lets UpdateProgressAndUnstick reseed its measurements when the target changed since it
        /// last tracked one.
        /// </summary>
        private Transform targetTrackedForProgress;
        private UnitDefense2D targetDefense;
        private AttackRunner2D targetAttacks;
        /// <summary>
        /// -1 means no attack has been started yet. SelectAttackIndex avoids repeating this index.
        /// </summary>
        private int lastAttackIndex = -1;
        /// <summary>
        /// Added to the normalized pursuit direction. It is clamped to length 1 when set.
        /// </summary>
        private Vector2 steeringOffset;
        private Vector2 commandedMoveDirection;
        private bool commandMovementActive;
        private bool commandDestinationActive;
        private Vector2 commandDestination;
        /// <summary>
        /// Overwritten by SetCommandDestination, which enforces a minimum of 0.08.
        /// </summary>
        private float commandArrivalTolerance = 0.28f;
        private float lastProgressAt;
        /// <summary>
        /// Best distance seen so far to the current steering goal. Infinity forces the next
        /// measurement to count as progress.
        /// </summary>
        private float lastTargetDistance = float.PositiveInfinity;
        private float unstickUntil;
        private float unstickSign = 1f;
        private float stopBlockingAt;
        private float nextBlockAllowedAt;
        /// <summary>
        /// -1 means no block is scheduled. Otherwise it holds the time at which the block should
        /// start.
        /// </summary>
        private float pendingBlockAt = -1f;
        /// <summary>
        /// Combo sequence already rolled for, so each enemy combo gets at most one block roll.
        /// </summary>
        private int observedTargetCombo = -1;
        private float nextAttackDecisionAt;
        /// <summary>
        /// The attack runner's busy state from the previous frame, used to detect the moment an
        /// attack ends.
        /// </summary>
        private bool observedAttackBusy;
        private EngagementLink2D engagement;
        /// <summary>
        /// Compressed corner points of the path. navigationWaypointIndex marks the next one to
        /// reach.
        /// </summary>
        private readonly List<Vector2> navigationWaypoints = new List<Vector2>();
        /// <summary>
        /// Raw path cells, kept so the grid can report whether the path ahead has become dirty.
        /// </summary>
        private readonly List<int> navigationCells = new List<int>();
        private int navigationWaypointIndex;
        private int navigationCellIndex;
        private int navigationPathVersion;
        /// <summary>
        /// Only a reply carrying this exact id is accepted.
        /// </summary>
        private int navigationRequestId;
        private bool navigationRequestPending;
        private bool lastNavigationPathFailed;
        private bool hasRequestedDestination;
        /// <summary>
        /// Destination of the last request. Moving the goal by at least one grid cell triggers a
        /// repath.
        /// </summary>
        private Vector2 requestedDestination;
        private float nextPathRequestAt;
        private LineRenderer navigationDebugLine;

        public Transform Target => target;
        public UnitDefense2D Defense => defense;
        public AttackRunner2D AttackRunner => attackRunner;
        public int AvailableAttackCount => attackIndices?.Length ?? 0;
        public float AttackDistance => attackDistance;
        public float AwarenessDistance => awarenessDistance;
        public float AttackVerticalTolerance => attackVerticalTolerance;
        public bool PreferHorizontalEngagementSlots => preferHorizontalEngagementSlots;

        public bool HasAvailableAttack(int index)
        {
            return IsAvailableAttack(index);
        }

        public Vector2 MovementVelocity => motor == null
            ? Vector2.zero
            : motor.Velocity;
        public EngagementLink2D Engagement => engagement;
        public MeleeEngagementState EngagementState { get; private set; }
        /// <summary>
        /// Requires the link to name this brain as attacker, and its defender to use the cached
        /// target defense. A link left over from an earlier target therefore does not drive
        /// movement.
        /// </summary>
        public bool HasValidEngagement => engagement != null && engagement.IsValid && engagement.Attacker == this && engagement.Defender != null && engagement.Defender.Defense == targetDefense;
        /// <summary>
        /// True while unreached waypoints remain. The list is not trimmed as waypoints are passed.
        /// </summary>
        public bool HasNavigationPath => navigationWaypointIndex < navigationWaypoints.Count;
        /// <summary>
        /// Needs a live target from another faction that is not Neutral, and this unit's own
        /// defense. Without the own defense the factions cannot be compared.
        /// </summary>
        public bool HasValidTarget =>
            target != null
            && targetDefense != null
            && !targetDefense.IsDead
            && defense != null
            && targetDefense.Faction != defense.Faction
            && targetDefense.Faction != CombatFaction.Neutral;

        public bool IsCommandMovementActive => commandMovementActive;
        public bool HasCommandDestination => commandMovementActive && commandDestinationActive;
        public Vector2 CommandDestination => commandDestination;
        public bool CommandMovementInterruptibleByCombat => commandMovementInterruptibleByCombat;
        public float CommandInterceptionDistance => commandInterceptionDistance;

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Drops command mode and any pending path request, so a re-enabled unit starts from a
        /// clean state and ignores late replies.
        /// </summary>
        private void OnDisable()
        {
            commandMovementActive = false;
            commandDestinationActive = false;
            commandedMoveDirection = Vector2.zero;
            ResetNavigationPath(true);
            SetNavigationDebugVisible(false);
            StopActing();
        }

        /// <summary>
        /// Runs after Update so the debug line shows the waypoint index as advanced this frame.
        /// </summary>
        private void LateUpdate()
        {
            UpdateNavigationDebug();
        }

        private void Update()
        {
            // Components may be added or configured after Awake, so missing ones are looked up
            // again on each frame they are absent.
            if (defense == null || motor == null || facing == null || attackRunner == null)
            {
                ResolveReferences();
            }

            if (defense == null || defense.IsDead)
            {
                StopActing();
                return;
            }

            // Command movement skips all target, blocking and attack logic for the frame.
            if (commandMovementActive)
            {
                UpdateCommandMovement();
                return;
            }

            if (!HasValidTarget)
            {
                // An engagement is dropped here only once the link itself reports invalid. A
                // still-valid link stays assigned, although the target is cleared.
                if (engagement != null && !engagement.IsValid)
                {
                    engagement = null;
                }

                SetTargetCore(null);
                StopActing();
                return;
            }

            Vector2 delta = target.position - transform.position;
            float distance = delta.magnitude;
            // Runs before the blocking and busy early returns, so chained attacks are queued and
            // the post-attack pause is scheduled even on frames when the unit does not move.
            UpdateAttackCadence();
            // Aiming is skipped when the unit sits on the target, where the direction is
            // undefined.
            if (distance > 0.001f)
            {
                facing.SetAimDirection(delta);
            }

            // Blocking is decided before movement. A blocking unit holds still and neither moves
            // nor attacks.
            UpdateReactiveBlocking(distance);
            if (defense.IsBlocking)
            {
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            if (!defense.CanAct || attackRunner.IsBusy)
            {
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            if (distance > awarenessDistance)
            {
                EngagementState = MeleeEngagementState.Navigating;
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            // With a valid slot assignment the unit moves to the slot. Otherwise it chases the
            // target's position directly.
            if (HasValidEngagement)
            {
                UpdateEngagementMovement(delta, distance);
                return;
            }

            UpdateDirectPursuit(delta, distance);
        }

        /// <summary>
        /// Either stands and attacks, or moves toward the engagement slot. A mutual link plus a
        /// clear lane engages at once, even away from the slot. Once Engaged, the unit keeps
        /// attacking until it leaves the lane or drifts past slotDisengageDistance, even when the
        /// link is not mutual. Otherwise it navigates until within slotArrivalTolerance of the
        /// slot, aligns if the lane is still blocked, and only then engages.
        /// </summary>
        private void UpdateEngagementMovement(Vector2 targetDelta, float targetDistance)
        {
            Vector2 destination = engagement.WorldPosition;
            Vector2 slotDelta = destination - (Vector2)transform.position;
            float slotDistance = slotDelta.magnitude;
            bool inAttackLane = IsInsideAttackLane(targetDelta, targetDistance);
            if (preferHorizontalEngagementSlots
                && (engagement.Slot == EngagementSlotId.LeftMiddle || engagement.Slot == EngagementSlotId.RightMiddle))
            {
                // Side slots also require sitting level with the slot. With defaults the limit is
                // min(0.12, 0.36) = 0.12 vertically.
                inAttackLane &= Mathf.Abs(slotDelta.y) <= Mathf.Min(
                    0.12f,
                    slotArrivalTolerance);
                // A LeftMiddle attacker must have the target to its right (positive x delta), and
                // a RightMiddle attacker must have it to its left.
                inAttackLane &= engagement.Slot == EngagementSlotId.LeftMiddle
                    ? targetDelta.x > 0f
                    : targetDelta.x < 0f;
            }

            if (engagement.IsMutual && inAttackLane)
            {
                if (EngagementState != MeleeEngagementState.Engaged)
                {
                    EngagementState = MeleeEngagementState.Engaged;
                    // The path is cleared only on entering Engaged, not on every frame spent
                    // there.
                    ResetNavigationPath(cancelPendingRequest: true);
                }

                motor.SetMoveInput(Vector2.zero);
                TryAttack();
                return;
            }

            if (EngagementState == MeleeEngagementState.Engaged)
            {
                if (!inAttackLane || slotDistance > slotDisengageDistance)
                {
                    EngagementState = MeleeEngagementState.Navigating;
                }
            }

            if (EngagementState != MeleeEngagementState.Engaged)
            {
                if (slotDistance > slotArrivalTolerance)
                {
                    EngagementState = MeleeEngagementState.Navigating;
                    NavigateToDestination(destination, slotDelta, slotDistance);
                    return;
                }

                if (!inAttackLane)
                {
                    EngagementState = MeleeEngagementState.Aligning;
                    ResetNavigationPath(cancelPendingRequest: true);
                    // 0.0025 is 0.05 squared. Within 5 cm of the slot the unit nudges toward the
                    // target instead of following a near-zero vector.
                    Vector2 alignmentDelta = slotDelta.sqrMagnitude > 0.0025f ? slotDelta : targetDelta;
                    motor.SetMoveInput(BuildPursuitDirection(
                        alignmentDelta,
                        alignmentDelta.magnitude));
                    return;
                }

                EngagementState = MeleeEngagementState.Engaged;
                ResetNavigationPath(cancelPendingRequest: true);
            }

            motor.SetMoveInput(Vector2.zero);
            TryAttack();
        }

        /// <summary>
        /// Follows the grid path if one exists, otherwise steers straight at the goal. Several
        /// reached waypoints can be skipped in one frame. Passing a waypoint resets progress
        /// tracking, because the steering goal changes. Once the waypoints are used up, the unit
        /// steers directly, for example while a request is pending or after the last corner. After
        /// a failed path it stands still until the throttled retry.
        /// </summary>
        private void NavigateToDestination(
            Vector2 destination,
            Vector2 directDelta,
            float directDistance)
        {
            if (pathRequestManager == null || pathRequestManager.NavigationGrid == null)
            {
                motor.SetMoveInput(BuildPursuitDirection(directDelta, directDistance));
                return;
            }

            DynamicNavigationGrid2D grid = pathRequestManager.NavigationGrid;
            NavigationRequestPriority? requestPriority =
                DeterminePathRequestPriority(grid, destination);
            // Requests are throttled by nextPathRequestAt, even when the path is invalid.
            if (requestPriority.HasValue && Time.time >= nextPathRequestAt)
            {
                RequestNavigationPath(destination, requestPriority.Value);
            }

            while (navigationWaypointIndex < navigationWaypoints.Count)
            {
                Vector2 waypointDelta = navigationWaypoints[navigationWaypointIndex] - (Vector2)transform.position;
                if (waypointDelta.magnitude > pathWaypointTolerance)
                {
                    // The distance passed here is to the waypoint. Stuck detection therefore
                    // measures progress along the path, not toward the final goal.
                    motor.SetMoveInput(BuildPursuitDirection(
                        waypointDelta,
                        waypointDelta.magnitude));
                    return;
                }

                navigationWaypointIndex++;
                lastTargetDistance = float.PositiveInfinity;
                lastProgressAt = Time.time;
            }

            if (lastNavigationPathFailed)
            {
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            motor.SetMoveInput(BuildPursuitDirection(directDelta, directDistance));
        }

        /// <summary>
        /// Returns why a repath is needed, or null if the current path is fine. The check order
        /// sets precedence: a dirty path ahead, a goal that moved at least one cell, no path and
        /// none pending, then drifting from the waypoint or making no progress. Cell progress is
        /// refreshed first so the dirtiness check starts at the cell the unit has reached.
        /// </summary>
        private NavigationRequestPriority? DeterminePathRequestPriority(
            DynamicNavigationGrid2D grid,
            Vector2 destination)
        {
            UpdateNavigationCellProgress(grid);
            if (navigationCells.Count > 0
                && grid.IsPathDirty(navigationCells, navigationCellIndex, navigationPathVersion))
            {
                return NavigationRequestPriority.PathInvalid;
            }

            if (!hasRequestedDestination
                || Vector2.Distance(requestedDestination, destination) >= grid.CellSize)
            {
                return NavigationRequestPriority.DestinationMoved;
            }

            // After a failed reply the path is empty and nothing is pending. This fires every
            // frame, but RequestNavigationPath runs only once failedPathRetryDelay has elapsed.
            if (!HasNavigationPath && !navigationRequestPending)
            {
                return NavigationRequestPriority.NoPath;
            }

            if (HasNavigationPath
                && (Vector2.Distance(transform.position, navigationWaypoints[navigationWaypointIndex])
                        > maximumPathDeviation
                    || Time.time - lastProgressAt >= stuckTimeout))
            {
                return NavigationRequestPriority.PathInvalid;
            }

            return null;
        }

        private void RequestNavigationPath(Vector2 destination, NavigationRequestPriority priority)
        {
            // Wraps back to 1 if the increment overflows, so a live id is always positive.
            navigationRequestId++;
            if (navigationRequestId <= 0)
            {
                navigationRequestId = 1;
            }

            navigationRequestPending = true;
            // Cleared so that while the reply is pending the unit steers directly instead of
            // standing still.
            lastNavigationPathFailed = false;
            hasRequestedDestination = true;
            requestedDestination = destination;
            nextPathRequestAt = Time.time + minimumRepathInterval;
            pathRequestManager.RequestPath(
                this,
                navigationRequestId,
                transform.position,
                destination,
                defense.Faction,
                priority);
        }

        /// <summary>
        /// Accepts only the latest request's reply. Any accepted reply clears the old path first. A
        /// failure sets the failed flag and delays the retry. A successful but empty reply, or one
        /// arriving when there is no target or command destination, leaves the path empty and the
        /// flag clear, so the unit falls back to direct steering.
        /// </summary>
        public void ReceiveNavigationPath(
            int requestId,
            DynamicNavigationGrid2D grid,
            List<int> cells,
            int gridVersion,
            Vector2 destination,
            bool success)
        {
            if (requestId != navigationRequestId)
            {
                return;
            }

            navigationRequestPending = false;
            navigationWaypoints.Clear();
            navigationCells.Clear();
            navigationWaypointIndex = 0;
            navigationCellIndex = 0;

            if (!success
                || grid == null
                || cells == null
                || cells.Count == 0
                || (!HasValidTarget && !HasCommandDestination))
            {
                lastNavigationPathFailed = !success;
                if (!success)
                {
                    nextPathRequestAt = Time.time + failedPathRetryDelay;
                }

                return;
            }

            // The cells are copied into this brain's own list, not kept by reference.
            navigationCells.AddRange(cells);
            navigationPathVersion = gridVersion;
            BuildCompressedWaypoints(grid, cells, destination);
        }

        /// <summary>
        /// Keeps only the corners where the step direction changes, then the final cell center,
        /// then the exact destination if it lies in that final walkable cell. Example: cells
        /// (0,0),(1,0),(2,0),(2,1),(2,2) give waypoints (2,0) and (2,2). The start cell is never a
        /// waypoint.
        /// </summary>
        private void BuildCompressedWaypoints(
            DynamicNavigationGrid2D grid,
            List<int> cells,
            Vector2 destination)
        {
            // With one cell there is no direction to compare, so only its center and possibly the
            // destination are used.
            if (cells.Count == 1)
            {
                Vector2 singleCellCenter = grid.GetCellCenter(cells[0]);
                navigationWaypoints.Add(singleCellCenter);
                if (grid.TryWorldToIndex(destination, out int destinationIndex)
                    && destinationIndex == cells[0]
                    && grid.IsWalkable(destinationIndex))
                {
                    navigationWaypoints.Add(destination);
                }

                return;
            }

            grid.GetCoordinates(cells[0], out int previousX, out int previousY);
            grid.GetCoordinates(cells[1], out int currentX, out int currentY);
            Vector2Int direction = new Vector2Int(currentX - previousX, currentY - previousY);

            for (int i = 2; i < cells.Count; i++)
            {
                grid.GetCoordinates(cells[i], out int nextX, out int nextY);
                Vector2Int nextDirection = new Vector2Int(nextX - currentX, nextY - currentY);
                if (nextDirection != direction)
                {
                    // Records cell i-1, the last cell before the turn, as a corner.
                    navigationWaypoints.Add(grid.GetCellCenter(cells[i - 1]));
                    direction = nextDirection;
                }

                currentX = nextX;
                currentY = nextY;
            }

            Vector2 finalCellCenter = grid.GetCellCenter(cells[cells.Count - 1]);
            navigationWaypoints.Add(finalCellCenter);
            if (grid.TryWorldToIndex(destination, out int finalIndex)
                && finalIndex == cells[cells.Count - 1]
                && grid.IsWalkable(finalIndex))
            {
                navigationWaypoints.Add(destination);
            }
        }

        /// <summary>
        /// Any pending request is cancelled with the old manager before the new manager replaces
        /// it.
        /// </summary>
        public void ConfigureNavigation(PathRequestManager2D manager)
        {
            if (pathRequestManager == manager)
            {
                return;
            }

            ResetNavigationPath(cancelPendingRequest: true);
            pathRequestManager = manager;
        }

        /// <summary>
        /// With cancellation the id is bumped, so a late reply to the old request is ignored.
        /// Without it, a reply to a pending request would still be accepted.
        /// </summary>
        private void ResetNavigationPath(bool cancelPendingRequest)
        {
            if (cancelPendingRequest)
            {
                pathRequestManager?.Cancel(this);
                navigationRequestId++;
            }

            navigationRequestPending = false;
            lastNavigationPathFailed = false;
            hasRequestedDestination = false;
            navigationWaypoints.Clear();
            navigationCells.Clear();
            navigationWaypointIndex = 0;
            navigationCellIndex = 0;
            navigationPathVersion = 0;
        }

        /// <summary>
        /// Moves the cell index to the nearest path cell, comparing squared distances to cell
        /// centers. The search only looks from the current index forward, so the index never moves
        /// back along the path.
        /// </summary>
        private void UpdateNavigationCellProgress(DynamicNavigationGrid2D grid)
        {
            if (grid == null || navigationCells.Count == 0)
            {
                navigationCellIndex = 0;
                return;
            }

            int index = Mathf.Clamp(navigationCellIndex, 0, navigationCells.Count - 1);
            float nearestDistance = (grid.GetCellCenter(navigationCells[index])
                - (Vector2)transform.position).sqrMagnitude;
            for (int i = index + 1; i < navigationCells.Count; i++)
            {
                float distance = (grid.GetCellCenter(navigationCells[i])
                    - (Vector2)transform.position).sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    index = i;
                }
            }

            navigationCellIndex = index;
        }

        /// <summary>
        /// When debug drawing is on, draws a line from the unit through every unreached waypoint.
        /// The LineRenderer is created on first use as a child of this transform, colored by
        /// faction.
        /// </summary>
        private void UpdateNavigationDebug()
        {
            if (!CombatDebugSettings.Enabled
                || !HasNavigationPath
                || defense == null
                || defense.IsDead)
            {
                SetNavigationDebugVisible(false);
                return;
            }

            if (navigationDebugLine == null)
            {
                Color color = defense.Faction == CombatFaction.Player
                    ? new Color(0.25f, 0.75f, 1f, 0.9f)
                    : new Color(1f, 0.35f, 0.25f, 0.9f);
                navigationDebugLine = CombatDebugDraw2D.CreateLine(
                    transform,
                    "Navigation Path Debug",
                    color,
                    0.025f);
                navigationDebugLine.loop = false;
            }

            int remainingWaypoints = navigationWaypoints.Count - navigationWaypointIndex;
            navigationDebugLine.positionCount = remainingWaypoints + 1;
            navigationDebugLine.SetPosition(0, transform.position);
            for (int i = 0; i < remainingWaypoints; i++)
            {
                navigationDebugLine.SetPosition(
                    i + 1,
                    navigationWaypoints[navigationWaypointIndex + i]);
            }

            navigationDebugLine.enabled = true;
        }

        private void SetNavigationDebugVisible(bool visible)
        {
            if (navigationDebugLine != null)
            {
                navigationDebugLine.enabled = visible;
            }
        }

        /// <summary>
        /// Used when there is no valid engagement. The unit chases the target's own position until
        /// it is inside the attack lane, then stops and attacks.
        /// </summary>
        private void UpdateDirectPursuit(Vector2 delta, float distance)
        {
            if (!IsInsideAttackLane(delta, distance))
            {
                EngagementState = MeleeEngagementState.Navigating;
                NavigateToDestination(target.position, delta, distance);
                return;
            }

            EngagementState = MeleeEngagementState.Engaged;
            ResetNavigationPath(cancelPendingRequest: true);
            motor.SetMoveInput(Vector2.zero);
            TryAttack();
        }

        /// <summary>
        /// Waits out the post-attack pause. The index is recorded only if the runner actually
        /// started the attack.
        /// </summary>
        private void TryAttack()
        {
            if (Time.time < nextAttackDecisionAt)
            {
                return;
            }

            int index = SelectAttackIndex();
            if (attackRunner.TryStartAttack(index))
            {
                lastAttackIndex = index;
                // Set here so the falling edge in UpdateAttackCadence still schedules a pause,
                // even if the attack ends before a frame sees the runner busy.
                observedAttackBusy = true;
            }
        }

        /// <summary>
        /// While the runner is busy, it queues the runner's next chained attack if that attack is
        /// in this brain's pool. When busy turns to idle, it schedules the next decision a random
        /// time ahead. With the defaults that is between 0.18 and 0.35 seconds; if the maximum is
        /// below the minimum, the pause is fixed at the minimum.
        /// </summary>
        private void UpdateAttackCadence()
        {
            bool busy = attackRunner != null && attackRunner.IsBusy;
            if (busy && IsAvailableAttack(attackRunner.NextChainedAttackIndex))
            {
                attackRunner.TryQueueNextChainedAttack(attackRunner.CurrentComboSequence);
            }

            if (observedAttackBusy && !busy)
            {
                float minimumPause = Mathf.Max(0f, minimumAttackDecisionPause);
                float maximumPause = Mathf.Max(minimumPause, maximumAttackDecisionPause);
                nextAttackDecisionAt = Time.time + UnityEngine.Random.Range(
                    minimumPause,
                    maximumPause);
            }

            observedAttackBusy = busy;
        }

        private bool IsAvailableAttack(int index)
        {
            if (index < 0 || attackIndices == null)
            {
                return false;
            }

            for (int i = 0; i < attackIndices.Length; i++)
            {
                if (attackIndices[i] == index)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the pool from a random start and skips indices the runner rejects. If the pool has
        /// any root attack, it also skips chain follow-ups, since those arrive through
        /// UpdateAttackCadence. It avoids repeating lastAttackIndex unless the pool has one entry.
        /// Example: pool {0,1,2} where 0 chains to 1, last = 0, start at 0: 0 is a repeat and is
        /// kept as fallback, 1 is a follow-up, and 2 is returned. If every candidate is skipped, it
        /// returns the last valid repeat, or attackIndex.
        /// </summary>
        private int SelectAttackIndex()
        {
            if (attackIndices == null || attackIndices.Length == 0)
            {
                return attackIndex;
            }

            // Unity's integer Random.Range excludes its upper bound, so the start is a valid array
            // position.
            int startOffset = UnityEngine.Random.Range(0, attackIndices.Length);
            int fallback = attackIndex;
            bool hasRootAttack = false;
            for (int i = 0; i < attackIndices.Length; i++)
            {
                if (!IsChainFollowUp(attackIndices[i]))
                {
                    hasRootAttack = true;
                    break;
                }
            }

            for (int i = 0; i < attackIndices.Length; i++)
            {
                int candidate = attackIndices[(startOffset + i) % attackIndices.Length];
                if (!attackRunner.IsValidAttackIndex(candidate))
                {
                    continue;
                }

                if (hasRootAttack && IsChainFollowUp(candidate))
                {
                    continue;
                }

                fallback = candidate;
                if (attackIndices.Length == 1 || candidate != lastAttackIndex)
                {
                    return candidate;
                }
            }

            return fallback;
        }

        /// <summary>
        /// An attack counts as a follow-up if any pooled attack chains into it.
        /// </summary>
        private bool IsChainFollowUp(int attackCandidate)
        {
            if (attackRunner == null || attackIndices == null)
            {
                return false;
            }

            for (int i = 0; i < attackIndices.Length; i++)
            {
                if (attackRunner.GetChainedAttackIndex(attackIndices[i]) == attackCandidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases the current engagement when the new target is not its defender. The field is
        /// cleared before Release, so if Release calls back into ClearEngagement with that link,
        /// the call returns early.
        /// </summary>
        public void SetTarget(Transform newTarget)
        {
            if (engagement != null
                && (newTarget == null
                    || engagement.Defender == null
                    || engagement.Defender.transform != newTarget))
            {
                EngagementLink2D previous = engagement;
                engagement = null;
                previous.Release();
            }

            SetTargetCore(newTarget);
        }

        /// <summary>
        /// Ignores invalid links and links naming another attacker. Reassigning the same link and
        /// target does nothing. SetTargetCore is used instead of SetTarget, so a previous
        /// engagement is replaced without being released.
        /// </summary>
        public void AssignEngagement(EngagementLink2D link)
        {
            if (link == null || !link.IsValid || link.Attacker != this)
            {
                return;
            }

            if (engagement == link && target == link.Defender.transform)
            {
                return;
            }

            engagement = link;
            SetTargetCore(link.Defender.transform);
            ResetNavigationPath(cancelPendingRequest: true);
            EngagementState = MeleeEngagementState.Navigating;
        }

        /// <summary>
        /// A null link clears unconditionally, and a link other than the current one is ignored.
        /// The link is not released here.
        /// </summary>
        public void ClearEngagement(EngagementLink2D link)
        {
            if (link != null && engagement != link)
            {
                return;
            }

            engagement = null;
            ResetNavigationPath(cancelPendingRequest: true);
            SetTargetCore(null);
        }

        /// <summary>
        /// Returns early only for the same target with a cached defense, so a target without
        /// UnitDefense2D is looked up again each call. Any change cancels the block, the path, and
        /// progress and block tracking.
        /// </summary>
        private void SetTargetCore(Transform newTarget)
        {
            if (target == newTarget && targetDefense != null)
            {
                return;
            }

            ReleaseBlock();
            ResetNavigationPath(cancelPendingRequest: true);
            target = newTarget;
            targetDefense = target == null ? null : target.GetComponent<UnitDefense2D>();
            targetAttacks = target == null ? null : target.GetComponent<AttackRunner2D>();
            targetTrackedForProgress = target;
            lastTargetDistance = float.PositiveInfinity;
            lastProgressAt = Time.time;
            unstickUntil = 0f;
            pendingBlockAt = -1f;
            observedTargetCombo = -1;
            EngagementState = target == null ? MeleeEngagementState.NoTarget : MeleeEngagementState.Navigating;
        }

        public void SetSteeringOffset(Vector2 offset)
        {
            steeringOffset = Vector2.ClampMagnitude(offset, 1f);
        }

        /// <summary>
        /// The first call leaves combat: it clears the target, which releases any engagement, and
        /// drops the block. Each call discards any command destination and path.
        /// </summary>
        public void SetCommandMovement(Vector2 direction)
        {
            if (!commandMovementActive)
            {
                SetTarget(null);
                ReleaseBlock();
                commandMovementActive = true;
            }

            commandDestinationActive = false;
            ResetNavigationPath(cancelPendingRequest: true);
            commandedMoveDirection = Vector2.ClampMagnitude(direction, 1f);
            EngagementState = MeleeEngagementState.Navigating;
        }

        /// <summary>
        /// Always clears the target. The arrival tolerance is at least 0.08.
        /// </summary>
        public void SetCommandDestination(Vector2 destination, float arrivalTolerance = 0.28f)
        {
            SetTarget(null);
            ReleaseBlock();
            ResetNavigationPath(cancelPendingRequest: true);
            commandMovementActive = true;
            commandDestinationActive = true;
            commandDestination = destination;
            commandArrivalTolerance = Mathf.Max(0.08f, arrivalTolerance);
            commandedMoveDirection = Vector2.zero;
            EngagementState = MeleeEngagementState.Navigating;
        }

        public void ClearCommandMovement()
        {
            if (!commandMovementActive)
            {
                return;
            }

            commandMovementActive = false;
            commandDestinationActive = false;
            commandedMoveDirection = Vector2.zero;
            ResetNavigationPath(cancelPendingRequest: true);
            motor?.SetMoveInput(Vector2.zero);
            // Returns to combat state, or NoTarget when none is valid. A target cleared on
            // entering command mode stays cleared.
            EngagementState = HasValidTarget ? MeleeEngagementState.Navigating : MeleeEngagementState.NoTarget;
        }

        public void ConfigureCommandInterception(
            bool interruptible,
            float interceptionDistance = 9f)
        {
            commandMovementInterruptibleByCombat = interruptible;
            commandInterceptionDistance = Mathf.Max(0.1f, interceptionDistance);
        }

        /// <summary>
        /// Drops any block every frame and holds still while the unit cannot act. Reaching the
        /// destination ends command mode. Direction commands go to the motor as given, without
        /// steering offset or unstick push.
        /// </summary>
        private void UpdateCommandMovement()
        {
            ReleaseBlock();
            if (!defense.CanAct || attackRunner.IsBusy)
            {
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            if (commandDestinationActive)
            {
                Vector2 delta = commandDestination - (Vector2)transform.position;
                float distance = delta.magnitude;
                if (distance <= commandArrivalTolerance)
                {
                    ClearCommandMovement();
                    return;
                }

                facing.SetAimDirection(delta);
                NavigateToDestination(commandDestination, delta, distance);
                return;
            }

            if (commandedMoveDirection.sqrMagnitude > 0.0001f)
            {
                facing.SetAimDirection(commandedMoveDirection);
            }

            motor.SetMoveInput(commandedMoveDirection);
        }

        public void ConfigureTeamBehavior(float awareness, float verticalTolerance)
        {
            awarenessDistance = Mathf.Max(0f, awareness);
            attackVerticalTolerance = Mathf.Max(0.05f, verticalTolerance);
        }

        /// <summary>
        /// Copies the indices into a new array and clamps negatives to 0. An empty or null list
        /// becomes {0}. The first entry becomes the fallback attackIndex. Turning blocking off also
        /// ends any current block.
        /// </summary>
        public void ConfigureAvailableAttacks(
            IReadOnlyList<int> availableAttackIndices,
            bool reactiveBlockingAvailable)
        {
            if (availableAttackIndices == null || availableAttackIndices.Count == 0)
            {
                attackIndices = new[] { 0 };
                attackIndex = 0;
            }
            else
            {
                attackIndices = new int[availableAttackIndices.Count];
                for (int i = 0; i < availableAttackIndices.Count; i++)
                {
                    attackIndices[i] = Mathf.Max(0, availableAttackIndices[i]);
                }

                attackIndex = attackIndices[0];
            }

            useReactiveBlocking = reactiveBlockingAvailable;
            if (!reactiveBlockingAvailable)
            {
                ReleaseBlock();
            }
        }

        /// <summary>
        /// Components are assigned before SetTarget, which may release an engagement that does not
        /// match the new target.
        /// </summary>
        public void Configure(
            Transform attackTarget,
            UnitMotor2D unitMotor,
            UnitFacing2D unitFacing,
            UnitDefense2D unitDefense,
            AttackRunner2D attacks)
        {
            motor = unitMotor;
            facing = unitFacing;
            defense = unitDefense;
            attackRunner = attacks;
            SetTarget(attackTarget);
        }

        /// <summary>
        /// Fills only missing references from this GameObject. Target components are fetched again
        /// if the target's defense is not cached.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            if (defense == null) defense = GetComponent<UnitDefense2D>();
            if (attackRunner == null) attackRunner = GetComponent<AttackRunner2D>();
            if (target != null && targetDefense == null)
            {
                targetDefense = target.GetComponent<UnitDefense2D>();
                targetAttacks = target.GetComponent<AttackRunner2D>();
            }
        }

        /// <summary>
        /// With the defaults (0.95 reach, 0.65 vertical) the lane needs |dy| ≤ 0.65, |dx| ≤ 0.95
        /// and a distance of at most 1.275. Delta (0.95, 0.65) has length 1.151 and passes.
        /// </summary>
        private bool IsInsideAttackLane(Vector2 delta, float distance)
        {
            return Mathf.Abs(delta.y) <= attackVerticalTolerance
                && Mathf.Abs(delta.x) <= attackDistance
                && distance <= attackDistance + attackVerticalTolerance * 0.5f;
        }

        /// <summary>
        /// When the goal is mostly above or below and within 1.25× reach horizontally, the vector
        /// is biased vertical so the unit lines up first. Example: (0.5, 2) becomes (0.125, 2.7).
        /// The steering offset and any unstick push are added after normalizing. The result is
        /// capped at length 1, not stretched up to it.
        /// </summary>
        private Vector2 BuildPursuitDirection(Vector2 delta, float distance)
        {
            Vector2 primary = delta;
            if (Mathf.Abs(delta.y) > attackVerticalTolerance && Mathf.Abs(delta.x) <= attackDistance * 1.25f)
            {
                primary.x *= 0.25f;
                primary.y *= 1.35f;
            }

            UpdateProgressAndUnstick(distance);

            Vector2 direction = (primary.sqrMagnitude > 0.0001f ? primary.normalized : Vector2.zero) + steeringOffset;
            if (Time.time < unstickUntil && delta.sqrMagnitude > 0.0001f)
            {
                // Perpendicular to the delta, giving a sideways push around whatever blocks the
                // unit.
                Vector2 lateral = new Vector2(-delta.y, delta.x);
                direction += lateral.normalized * unstickSign * unstickStrength;
            }

            return direction.sqrMagnitude > 1f ? direction.normalized : direction;
        }

        /// <summary>
        /// Progress means closing at least 0.08 on the best distance seen. After stuckTimeout
        /// seconds without progress, it starts an unstick push of unstickDuration seconds, unless a
        /// push is already active or the goal is within 1.2× reach. The push side comes from the
        /// name's hash: an even hash gives +1, anything else -1.
        /// </summary>
        private void UpdateProgressAndUnstick(float distance)
        {
            if (targetTrackedForProgress != target)
            {
                targetTrackedForProgress = target;
                lastTargetDistance = distance;
                lastProgressAt = Time.time;
                return;
            }

            if (lastTargetDistance - distance >= 0.08f)
            {
                lastTargetDistance = distance;
                lastProgressAt = Time.time;
                return;
            }

            // Keeping the minimum means small gains must add up to 0.08 before they count.
            lastTargetDistance = Mathf.Min(lastTargetDistance, distance);
            if (Time.time - lastProgressAt < stuckTimeout || Time.time < unstickUntil || distance <= attackDistance * 1.2f)
            {
                return;
            }

            unstickSign = name.GetHashCode() % 2 == 0 ? 1f : -1f;
            unstickUntil = Time.time + unstickDuration;
            lastProgressAt = Time.time;
            lastTargetDistance = distance;
        }

        /// <summary>
        /// Runs as a small state machine: blocking, block pending, or idle. The target counts as
        /// attacking when its runner is busy and either past preparation or within
        /// blockReactionDelay + half blockMaximumDuration of finishing it (0.415 s with defaults),
        /// and the target is within reach + 0.9. An idle unit rolls once per new enemy combo, after
        /// the cooldown. A successful roll schedules a block after the reaction delay.
        /// </summary>
        private void UpdateReactiveBlocking(float distance)
        {
            if (!useReactiveBlocking || !defense.CanBlock || targetAttacks == null)
            {
                pendingBlockAt = -1f;
                ReleaseBlock();
                return;
            }

            bool hostileAttackActive = targetAttacks.IsBusy
                && (!targetAttacks.IsPreparing
                    || targetAttacks.PreparationRemaining <= blockReactionDelay + blockMaximumDuration * 0.5f)
                && distance <= attackDistance + 0.9f;
            if (defense.IsBlocking)
            {
                if (!hostileAttackActive || Time.time >= stopBlockingAt)
                {
                    defense.SetBlocking(false);
                }

                return;
            }

            if (pendingBlockAt >= 0f)
            {
                if (!hostileAttackActive || !defense.CanAct || attackRunner.IsBusy)
                {
                    pendingBlockAt = -1f;
                    return;
                }

                if (Time.time >= pendingBlockAt)
                {
                    pendingBlockAt = -1f;
                    defense.SetBlocking(true);
                    // The stop time and cooldown are set only if the defense actually entered
                    // blocking.
                    if (defense.IsBlocking)
                    {
                        stopBlockingAt = Time.time + blockMaximumDuration;
                        nextBlockAllowedAt = stopBlockingAt + blockCooldown;
                    }
                }

                return;
            }

            if (!hostileAttackActive || !defense.CanAct || attackRunner.IsBusy || Time.time < nextBlockAllowedAt)
            {
                return;
            }

            int combo = targetAttacks.CurrentComboSequence;
            if (combo == observedTargetCombo)
            {
                return;
            }

            // The combo is marked as seen before rolling, so a failed roll is not retried for the
            // same combo.
            observedTargetCombo = combo;
            if (UnityEngine.Random.value <= blockChance)
            {
                pendingBlockAt = Time.time + blockReactionDelay;
            }
        }

        private void StopActing()
        {
            motor?.SetMoveInput(Vector2.zero);
            ReleaseBlock();
        }

        /// <summary>
        /// Also cancels a scheduled block, so one set before a target or mode change does not fire
        /// afterwards.
        /// </summary>
        private void ReleaseBlock()
        {
            pendingBlockAt = -1f;
            if (defense != null && defense.IsBlocking)
            {
                defense.SetBlocking(false);
            }
        }
    }
}
