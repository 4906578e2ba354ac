/*
 * Tracks the construction of a placed building as normalized progress measured against a
 * labor-minute requirement, and offers Build work through a village work board. Villagers ask for
 * an offer, reserve a slot up to the site's builder capacity, then feed labor minutes that advance
 * progress, scaled by the founding-camp speed. Until completion, the site fades its sprites and
 * disables its colliders and navigation obstacles, using the original states captured on first
 * use. Completion restores those states, pushes overlapping bodies to nearby walkable cells,
 * unregisters from the board, raises Completed and notifies the placement service. Progress, the
 * reservation set and the captured presentation lists are the state shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// RequireComponent guarantees that a PlacedBuilding2D exists, so the GetComponent fallbacks in
    /// Configure and ResolveReferences can find one.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlacedBuilding2D))]
    public sealed class ConstructionSite2D : MonoBehaviour, IVillageWorkProvider,
        IVariableVillageWorkPoseProvider, IPersistentVillageWorkProvider,
        IVillageWorkProgressSource
    {
        /// <summary>
        /// Overwritten by Configure from the upgrade or building definition. Readers use
        /// RequiredLaborMinutes, which never goes below 1, so the divisions by it stay finite.
        /// </summary>
        [SerializeField, Min(1f)] private float requiredLaborMinutes = 120f;
        /// <summary>
        /// Acts only as a floor in BuilderCapacity. The attribute keeps values that were serialized
        /// under the old field name.
        /// </summary>
        [FormerlySerializedAs("maximumConcurrentBuilders"), SerializeField, Min(1)] private int minimumBuilderCapacity = 4;
        [SerializeField] private PlacedBuilding2D building;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        /// <summary>
        /// Normalized progress; the site counts as complete at 1 or above.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float progress;
        [SerializeField] private bool workPaused;
        [SerializeField] private ConstructionWorkPriority workPriority = ConstructionWorkPriority.Normal;
        /// <summary>
        /// Filled once by CapturePresentation with the original colors and enabled flags that later
        /// states are computed from.
        /// </summary>
        private readonly List<SpriteState> spriteStates = new List<SpriteState>();
        private readonly List<BehaviourState> disabledBehaviours = new List<BehaviourState>();
        private readonly List<ColliderState> colliderStates = new List<ColliderState>();
        /// <summary>
        /// Builders holding a slot; destroyed villagers are pruned lazily by RemoveMissingBuilders.
        /// </summary>
        private readonly HashSet<VillagerBrain2D> reservedBuilders = new HashSet<VillagerBrain2D>();
        private bool registered;
        private bool presentationCaptured;
        /// <summary>
        /// Camp state snapshot taken in Configure; the camp speed applies only while the camp's
        /// current State is still this same object.
        /// </summary>
        private FoundingCampState foundingSession;
        public event Action<ConstructionSite2D> Completed;

        public UnityEngine.Object Owner => this;
        public PlacedBuilding2D Building => building;
        public float Progress => Mathf.Clamp01(progress);
        public bool IsComplete => progress >= 1f;
        public string WorkTargetId => building == null ? string.Empty : "construction:" + building.InstanceId;
        public VillageWorkType? ProgressWorkType => IsComplete ? (VillageWorkType?)null : VillageWorkType.Build;
        /// <summary>
        /// Derived from progress rather than stored, e.g. progress 0.25 against 120 required
        /// minutes gives 30.
        /// </summary>
        public float AccumulatedLaborMinutes => Progress * RequiredLaborMinutes;
        public float RequiredLaborMinutes => Mathf.Max(1f, requiredLaborMinutes);
        public int LaborMultiplier => foundingSession == SettlementFoundingCamp.State ? SettlementFoundingCamp.ConstructionSpeed(building) : 1;
        /// <summary>
        /// Returns the identity of whichever builder the set enumerates first, or empty when there
        /// are no builders or that builder has no VillageResident2D.
        /// </summary>
        public string AssignedResidentId
        {
            get
            {
                RemoveMissingBuilders();
                foreach (VillagerBrain2D builder in reservedBuilders)
                {
                    return builder.GetComponent<VillageResident2D>()?.EnsureIdentity() ?? string.Empty;
                }
                return string.Empty;
            }
        }
        public int ActiveBuilderCount
        {
            get
            {
                RemoveMissingBuilders();
                return reservedBuilders.Count;
            }
        }
        /// <summary>
        /// During an upgrade the improvement's level is clamped to 1–3; otherwise the definition's
        /// level is used, falling back to 1 when it is missing.
        /// </summary>
        public int MinimumBuilderLevel => building?.Improvement?.IsUpgrading == true
            ? Mathf.Clamp(building.Improvement.Definition.minimumLaborLevel, 1, 3)
            : building?.Definition?.MinimumBuilderLevel ?? 1;
        private bool Qualified(VillagerBrain2D worker) => ProfessionCapability.Meets(worker, VillageLaborRole.Builder, MinimumBuilderLevel);
        public bool IsWorkPaused => workPaused;
        public ConstructionWorkPriority WorkPriority => workPriority;
        public float RemainingLaborMinutes => Mathf.Max(0f, RequiredLaborMinutes - AccumulatedLaborMinutes);
        /// <summary>
        /// Each step of the enum's underlying value adds 25, so value 0 gives 70 and value 2 gives
        /// 120.
        /// </summary>
        public int WorkOfferPriority => 70 + (int)workPriority * 25;
        public int BuilderCapacity
        {
            get
            {
                Vector2Int footprint = building?.Definition != null ? building.Definition.Footprint : Vector2Int.one;
                // A building site can need more hands when it occupies more cells.
                // The configured value remains a lower bound.
                int footprintDemand = Mathf.Clamp(footprint.x + footprint.y, 2, 12);
                return Mathf.Max(Mathf.Max(1, minimumBuilderCapacity), footprintDemand);
            }
        }

        /// <summary>
        /// Edit-mode enabling does nothing; in play mode missing references are filled before
        /// registering, because Register needs the work board.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                ResolveReferences();
                Register();
            }
        }

        /// <summary>
        /// Reservations are dropped, so re-enabling starts with no builders.
        /// </summary>
        private void OnDisable()
        {
            Unregister();
            reservedBuilders.Clear();
        }

        /// <summary>
        /// The order matters: capture the presentation before applying the construction state, and
        /// register last, once progress and pause are set. Upgrade labor comes from the improvement
        /// definition unclamped; the RequiredLaborMinutes getter enforces the minimum of 1. A site
        /// configured with progress 1 never registers.
        /// </summary>
        public void Configure(PlacedBuilding2D placedBuilding, float normalizedProgress = 0f,
            VillageWorkBoard2D board = null, bool paused = false,
            ConstructionWorkPriority priority = ConstructionWorkPriority.Normal)
        {
            building = placedBuilding != null ? placedBuilding : GetComponent<PlacedBuilding2D>();
            foundingSession = SettlementFoundingCamp.State;
            workBoard = board != null ? board : FindAnyObjectByType<VillageWorkBoard2D>();
            requiredLaborMinutes = building?.Improvement?.IsUpgrading == true
                ? building.Improvement.Definition.laborMinutes
                : building?.Definition != null ? Mathf.Max(1f, building.Definition.ConstructionLaborMinutes) : 120f;
            progress = Mathf.Clamp01(normalizedProgress);
            workPaused = paused;
            workPriority = priority;
            CapturePresentation();
            ApplyConstructionState();
            // A supply-trip component is added at most once, and only when the founding camp
            // reports construction for this building.
            if (SettlementFoundingCamp.HasConstruction(building) &&
                GetComponent<ConstructionSupplyTrip2D>() == null)
            {
                gameObject.AddComponent<ConstructionSupplyTrip2D>();
            }
            Register();
        }

        /// <summary>
        /// Rejects the request when materials are not ready, the worker is unqualified, the site is
        /// complete, paused or full, the building is missing or unregistered, or the villager
        /// cannot Build. It also fails when no free perimeter pose exists.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager,
            ItemInventory2D stockpile, Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;
            RemoveMissingBuilders();
            if (!SettlementFoundingCamp.MaterialsReady(building) || !Qualified(worker) || IsComplete || workPaused ||
                reservedBuilders.Count >= BuilderCapacity
                || building == null || !building.IsRegistered || villager == null ||
                !villager.CanPerform(VillageWorkType.Build))
            {
                return false;
            }
            if (!TryResolveWorkPose(worker, workerPosition, null, out Vector2 workPosition,
                    out Vector2 facing))
            {
                return false;
            }

            // Priority drops by one per reserved builder, so emptier sites rank higher; e.g. 95
            // with two builders becomes 93.
            offer = new VillageWorkOffer(this, VillageWorkType.Build, workPosition, facing,
                WorkOfferPriority - reservedBuilders.Count, RequiredLaborMinutes);
            return true;
        }

        /// <summary>
        /// Rechecks qualification, capacity and state because they can change between the offer and
        /// the reservation. A duplicate reservation, or an offer from another provider or of
        /// another work type, is refused.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            RemoveMissingBuilders();
            if (worker == null || !Qualified(worker) || reservedBuilders.Contains(worker) ||
                reservedBuilders.Count >= BuilderCapacity || IsComplete || workPaused ||
                !ReferenceEquals(offer.Provider, this) || offer.WorkType != VillageWorkType.Build)
            {
                return false;
            }

            reservedBuilders.Add(worker);
            return true;
        }

        /// <summary>
        /// Checks qualification, site state and offer identity, but not capacity or materials, so a
        /// builder keeps a reservation after others join.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            return !IsComplete && !workPaused
                && worker != null && Qualified(worker) &&
                reservedBuilders.Contains(worker) && ReferenceEquals(offer.Provider, this)
                && offer.WorkType == VillageWorkType.Build;
        }

        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            // Allows 0.001 minutes of float slack, e.g. 119.9995 of 120 accumulated minutes
            // passes.
            if (!IsReservationValid(worker, offer, stockpile) || AccumulatedLaborMinutes + 0.001f < RequiredLaborMinutes)
            {
                return false;
            }
            progress = 1f;
            FinishConstruction();
            return true;
        }

        /// <summary>
        /// Removing a worker that holds no reservation has no effect.
        /// </summary>
        public void Release(VillagerBrain2D worker) => reservedBuilders.Remove(worker);

        /// <summary>
        /// The worker must hold a reservation and stand at a current work position that
        /// VillageWorkEligibility accepts. It returns true even when AddLaborMinutes adds nothing,
        /// such as when materials are not ready.
        /// </summary>
        public bool TryAddLabor(VillagerBrain2D worker, float laborMinutes, bool allowCompletion = true)
        {
            if (worker == null || !worker.CurrentWorkPosition.HasValue ||
                !VillageWorkEligibility.CanContribute(worker, worker.CurrentWorkPosition.Value) ||
                !reservedBuilders.Contains(worker) ||
                IsComplete || workPaused || laborMinutes <= 0f)
            {
                return false;
            }

            AddLaborMinutes(laborMinutes, allowCompletion);
            return true;
        }

        /// <summary>
        /// Scales the input by LaborMultiplier, caps the total at the requirement, and returns the
        /// unscaled minutes actually consumed. Example: 120 required, 100 done, 10 minutes at speed
        /// 3 gives 130, capped to 120; the site finishes and 20/3 ≈ 6.67 is returned.
        /// </summary>
        public float AddLaborMinutes(float laborMinutes, bool allowCompletion = true)
        {
            if (IsComplete || workPaused || laborMinutes <= 0f)
            {
                return 0f;
            }

            float previousLabor = AccumulatedLaborMinutes;
            // No labor is accepted while the founding camp reports that materials are missing.
            if (!SettlementFoundingCamp.MaterialsReady(building)) return 0f;
            int speed = LaborMultiplier;
            // Without completion allowed, labor stops just short of the requirement.
            float updatedLabor = Mathf.Min(allowCompletion ? RequiredLaborMinutes :
                Mathf.Max(0f, RequiredLaborMinutes - 0.01f), previousLabor + laborMinutes * speed);
            progress = updatedLabor / RequiredLaborMinutes;
            // Uses the same 0.001 tolerance as TryComplete, so float rounding cannot leave the
            // site stuck just below complete.
            if (updatedLabor + 0.001f >= RequiredLaborMinutes)
            {
                FinishConstruction();
            }
            else
            {
                ApplyVisualProgress();
            }
            // Dividing by speed converts the applied labor back into worker minutes; with
            // completion disallowed at speed 1, 120 required and 119 done, adding 5 returns 0.99.
            return (updatedLabor - previousLabor) / speed;
        }

        /// <summary>
        /// Only a reserved builder on an unfinished site can move. Passing the current offer
        /// position lets the resolver pick a different perimeter pose.
        /// </summary>
        public bool TryGetAlternateWorkPose(VillagerBrain2D worker, VillageWorkOffer currentOffer,
            Vector2 workerPosition, out Vector2 position, out Vector2 facingDirection)
        {
            position = default;
            facingDirection = default;
            if (worker == null || !reservedBuilders.Contains(worker) || IsComplete)
            {
                return false;
            }

            return TryResolveWorkPose(worker, workerPosition, currentOffer.Position, out position, out facingDirection);
        }

        /// <summary>
        /// Progress never decreases here: at 30 of 120, a value of 60 gives 0.5, while 20 leaves
        /// 0.25. Reaching the full requirement finishes construction.
        /// </summary>
        public void SetWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            if (workType != VillageWorkType.Build || IsComplete)
            {
                return;
            }

            progress = Mathf.Clamp01(Mathf.Max(AccumulatedLaborMinutes, laborMinutes) / RequiredLaborMinutes);
            if (IsComplete)
            {
                FinishConstruction();
                return;
            }
            ApplyVisualProgress();
        }

        public void ClearWorkProgress()
        {
            // The site's own progress is the durable state; there is no separate progress to clear.
        }

        public void RestoreWorkProgress(VillageWorkType workType, float laborMinutes)
            => SetWorkProgress(workType, laborMinutes);

        /// <summary>
        /// Skips labor, materials and reservation checks entirely.
        /// </summary>
        public void CompleteImmediately()
        {
            if (IsComplete)
            {
                return;
            }

            progress = 1f;
            FinishConstruction();
        }

        /// <summary>
        /// Each builder flushes its earned labor while the old pause state still holds. The loop
        /// iterates a copy, so the set can change during those calls. Clearing the set forces
        /// builders to seek new offers, and the placement service is told the building changed.
        /// </summary>
        public void SetWorkPaused(bool paused)
        {
            if (IsComplete || workPaused == paused)
            {
                return;
            }

            foreach (VillagerBrain2D builder in new List<VillagerBrain2D>(reservedBuilders))
            {
                builder?.FlushEarnedLabor();
            }

            workPaused = paused;
            reservedBuilders.Clear();
            FindAnyObjectByType<BuildingPlacementService2D>()?.NotifyBuildingChanged(building);
        }

        /// <summary>
        /// Undefined enum values are ignored. The same flush-then-clear step makes builders
        /// re-reserve against offers at the new priority.
        /// </summary>
        public void SetWorkPriority(ConstructionWorkPriority priority)
        {
            if (!System.Enum.IsDefined(typeof(ConstructionWorkPriority), priority) ||
                workPriority == priority)
            {
                return;
            }

            foreach (VillagerBrain2D builder in new List<VillagerBrain2D>(reservedBuilders))
            {
                builder?.FlushEarnedLabor();
            }

            workPriority = priority;
            reservedBuilders.Clear();
            FindAnyObjectByType<BuildingPlacementService2D>()?.NotifyBuildingChanged(building);
        }

        /// <summary>
        /// Treats the footprint's half-size as the site's rectangle around the transform. A
        /// candidate pose is accepted when there is no board, or when the board reports it
        /// available to this worker.
        /// </summary>
        private bool TryResolveWorkPose(VillagerBrain2D worker, Vector2 workerPosition,
            Vector2? currentPose, out Vector2 position, out Vector2 facing)
        {
            Vector2 center = transform.position;
            Vector2Int footprint = building?.Definition != null ? building.Definition.Footprint : Vector2Int.one;
            return VillageWorkPoseUtility.TryResolvePerimeterPose(center,
                new Vector2(footprint.x * 0.5f, footprint.y * 0.5f), 0.35f, 0.75f, workerPosition,
                navigationGrid, 3, out position, out facing,
                candidate => workBoard == null || workBoard.IsWorkPoseAvailable(worker, candidate), currentPose);
        }

        private void RemoveMissingBuilders()
        {
            // The Unity null comparison also matches builders whose objects have been destroyed.
            reservedBuilders.RemoveWhere(builder => builder == null);
        }

        /// <summary>
        /// ApplyConstructionState must run before MoveActorsOutsideCompletedBuilding, because the
        /// exit search relies on the restored, enabled colliders. Unregistering before the event
        /// fires stops new offers from a finished site.
        /// </summary>
        private void FinishConstruction()
        {
            if (!IsComplete)
            {
                progress = 1f;
            }

            reservedBuilders.Clear();
            if (foundingSession == SettlementFoundingCamp.State) SettlementFoundingCamp.ConstructionSpeed(building);
            ApplyConstructionState();
            MoveActorsOutsideCompletedBuilding();
            Unregister();
            Completed?.Invoke(this);
            FindAnyObjectByType<BuildingPlacementService2D>()?.NotifyBuildingChanged(building);
        }

        /// <summary>
        /// Runs only with a navigation grid and a movement-blocking building. The search radius is
        /// measured in navigation cells, e.g. a 3x2 footprint with build cell 1 and nav cell 0.5
        /// gives ceil(6)+4 = 10.
        /// </summary>
        private void MoveActorsOutsideCompletedBuilding()
        {
            if (navigationGrid == null || building?.Definition?.BlocksMovement != true)
            {
                return;
            }
            // Syncs transforms so the overlap queries see the current positions of objects.
            Physics2D.SyncTransforms();
            var overlaps = new List<Collider2D>();
            var movedBodies = new HashSet<Rigidbody2D>();
            var filter = new ContactFilter2D { useTriggers = false };
            int searchRadius = Mathf.CeilToInt(Mathf.Max(building.Definition.Footprint.x,
                building.Definition.Footprint.y) * (FindAnyObjectByType<SettlementBuildGrid2D>()?.CellSize ?? 1f)
                / navigationGrid.CellSize) + 4;
            foreach (ConstructionSite2D.ColliderState state in colliderStates)
            {
                if (state.Target == null || !state.Target.enabled || state.Target.isTrigger)
                {
                    continue;
                }
                state.Target.Overlap(filter, overlaps);
                foreach (Collider2D overlap in overlaps)
                {
                    Rigidbody2D body = overlap.attachedRigidbody;
                    // Skips static bodies, bodies belonging to any building, and bodies already
                    // moved through another collider of this site.
                    if (body == null || body.bodyType == RigidbodyType2D.Static ||
                        body.GetComponentInParent<PlacedBuilding2D>() != null ||
                        !movedBodies.Add(body))
                    {
                        continue;
                    }
                    if (TryFindExitPosition(body, searchRadius, out Vector2 target))
                    {
                        // Villagers are placed through their navigation agent; other bodies are
                        // teleported with velocity zeroed.
                        var agent = body.GetComponent<VillagerNavigationAgent2D>();
                        if (agent != null)
                        {
                            agent.AlignAt(target);
                        }
                        else
                        {
                            body.position = target;
                            body.transform.position = new Vector3(target.x, target.y,
                                body.transform.position.z);
                            body.linearVelocity = Vector2.zero;
                        }
                    }
                }
            }
            // Syncs again so later physics queries in the same frame see the moved bodies.
            Physics2D.SyncTransforms();
        }

        /// <summary>
        /// Searches square rings of growing radius around the body's cell and returns the nearest
        /// walkable cell center from the first ring that has a fit. A cell fits when the body's
        /// collider bounds, moved there and padded by 0.04, overlap no enabled solid collider of
        /// this site. A body with no enabled solid colliders of its own is not moved.
        /// </summary>
        private bool TryFindExitPosition(Rigidbody2D body, int radius, out Vector2 target)
        {
            target = default;
            if (!navigationGrid.TryWorldToIndex(body.position, out int origin))
            {
                return false;
            }
            navigationGrid.GetCoordinates(origin, out int ox, out int oy);
            Collider2D[] entityColliders = body.GetComponentsInChildren<Collider2D>();
            bool hasLocalBounds = false;
            Bounds localBounds = default;
            foreach (Collider2D collider in entityColliders)
            {
                if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != body)
                {
                    continue;
                }
                if (!hasLocalBounds)
                {
                    localBounds = collider.bounds;
                    hasLocalBounds = true;
                }
                else
                {
                    localBounds.Encapsulate(collider.bounds);
                }
            }
            if (!hasLocalBounds)
            {
                return false;
            }
            // Keeps the bounds' offset from the transform, so a candidate is tested where the
            // colliders would actually end up.
            Vector3 localOffset = localBounds.center - body.transform.position;
            for (int r = 0; r <= radius; r++)
            {
                float bestDistance = float.PositiveInfinity;
                for (int y = oy - r; y <= oy + r; y++)
                {
                    for (int x = ox - r; x <= ox + r; x++)
                    {
                        // Keeps only cells exactly r away in Chebyshev distance, so each ring is
                        // visited once; r = 0 is the body's own cell.
                        if (Mathf.Max(Mathf.Abs(x - ox), Mathf.Abs(y - oy)) != r ||
                            !navigationGrid.TryCoordinatesToIndex(x, y, out int cell) ||
                            !navigationGrid.IsWalkable(cell))
                        {
                            continue;
                        }
                        Vector2 candidate = navigationGrid.GetCellCenter(cell);
                        var candidateBounds = new Bounds((Vector3)candidate + localOffset,
                            localBounds.size + new Vector3(0.04f, 0.04f, 0f));
                        bool intersects = false;
                        foreach (ColliderState state in colliderStates)
                        {
                            if (state.Target != null && state.Target.enabled && !state.Target.isTrigger &&
                                candidateBounds.Intersects(state.Target.bounds))
                            {
                                intersects = true;
                                break;
                            }
                        }
                        float distance = (candidate - body.position).sqrMagnitude;
                        if (!intersects && distance < bestDistance)
                        {
                            target = candidate;
                            bestDistance = distance;
                        }
                    }
                }
                // A finite best distance means this ring produced a fit; farther rings are never
                // searched.
                if (!float.IsPositiveInfinity(bestDistance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only fills references that are missing, so values set in the inspector or by Configure
        /// are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (building == null)
            {
                building = GetComponent<PlacedBuilding2D>();
            }
            if (workBoard == null)
            {
                workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            }
            if (navigationGrid == null)
            {
                navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
        }

        /// <summary>
        /// The flag prevents double registration, and a complete site never registers.
        /// </summary>
        private void Register()
        {
            if (!registered && !IsComplete && workBoard != null)
            {
                workBoard.Register(this);
                registered = true;
            }
        }

        /// <summary>
        /// The flag is reset even without a board, so a later Register call can try again.
        /// </summary>
        private void Unregister()
        {
            if (registered && workBoard != null)
            {
                workBoard.Unregister(this);
            }

            registered = false;
        }

        /// <summary>
        /// Runs once and includes inactive children. The captured states are the originals, before
        /// any construction changes.
        /// </summary>
        private void CapturePresentation()
        {
            if (presentationCaptured)
            {
                return;
            }

            presentationCaptured = true;
            foreach (SpriteRenderer renderer in GetComponentsInChildren<SpriteRenderer>(true))
            {
                spriteStates.Add(new SpriteState(renderer, renderer.color));
            }

            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
            {
                colliderStates.Add(new ColliderState(collider, collider.enabled));
            }

            foreach (NavigationObstacle2D obstacle in GetComponentsInChildren<NavigationObstacle2D>(true))
            {
                disabledBehaviours.Add(new BehaviourState(obstacle, obstacle.enabled));
            }
        }

        /// <summary>
        /// While building, colliders and navigation obstacles are disabled so the site stays
        /// passable. When the site is finished or upgrading, each is re-enabled only if it was
        /// enabled when captured.
        /// </summary>
        private void ApplyConstructionState()
        {
            CapturePresentation();
            bool showFinished = IsComplete || building?.Improvement?.IsUpgrading == true;
            foreach (ColliderState state in colliderStates)
            {
                if (state.Target != null)
                {
                    state.Target.enabled = showFinished && state.WasEnabled;
                }
            }

            foreach (BehaviourState state in disabledBehaviours)
            {
                if (state.Target != null)
                {
                    state.Target.enabled = showFinished && state.WasEnabled;
                }
            }

            ApplyVisualProgress();
        }

        /// <summary>
        /// Alpha rises in quarter steps: floor(progress×4) gives 0.28, 0.44, 0.60 or 0.76, e.g.
        /// progress 0.6 gives 0.60. The value multiplies each sprite's original alpha, and a
        /// finished or upgrading site shows 1.
        /// </summary>
        private void ApplyVisualProgress()
        {
            float progressAlpha = IsComplete || building?.Improvement?.IsUpgrading == true
                ? 1f
                : 0.28f + Mathf.Floor(Progress * 4f) * 0.16f;
            foreach (SpriteState state in spriteStates)
            {
                if (state.Target == null)
                {
                    continue;
                }

                Color color = state.Original;
                color.a *= Mathf.Clamp01(progressAlpha);
                state.Target.color = color;
            }
        }

        /// <summary>
        /// Pairs a renderer with the color it had at capture.
        /// </summary>
        private readonly struct SpriteState
        {
            public SpriteState(SpriteRenderer target, Color original)
            {
                Target = target;
                Original = original;
            }

            public SpriteRenderer Target { get; }
            public Color Original { get; }
        }

        /// <summary>
        /// Pairs a collider with its enabled flag at capture.
        /// </summary>
        private readonly struct ColliderState
        {
            public ColliderState(Collider2D target, bool wasEnabled)
            {
                Target = target;
                WasEnabled = wasEnabled;
            }

            public Collider2D Target { get; }
            public bool WasEnabled { get; }
        }

        /// <summary>
        /// Pairs a navigation obstacle with its enabled flag at capture.
        /// </summary>
        private readonly struct BehaviourState
        {
            public BehaviourState(Behaviour target, bool wasEnabled)
            {
                Target = target;
                WasEnabled = wasEnabled;
            }

            public Behaviour Target { get; }
            public bool WasEnabled { get; }
        }
    }
}
