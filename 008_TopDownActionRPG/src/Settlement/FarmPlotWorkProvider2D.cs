/*
 * Exposes one farm plot as work on a settlement labor board. A villager asks for an offer,
 * reserves it, has it revalidated, and completes it; completion calls the plot's own soil,
 * planting, watering or harvest method against a stockpile. TryGetOffer picks the first applicable
 * chore in the order till, harvest, water, plant, and places the villager beside the plot using
 * the animator's tool contact offset, or a fixed north/south fallback. Two reservation slots, one
 * for board work and one for ambient hoeing, each block the other, so at most one villager holds
 * the plot at a time. Progress tracks a single work type with accumulated labor minutes, and is
 * registered with the board on enable in play mode and unregistered on disable.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Adapts a scene-authored farm plot to the settlement labor board. Villagers may till, plant,
    /// water, or harvest without any player input. Harvest and water are checked before planting so
    /// crops are not neglected.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FarmPlot2D))]
    public sealed class FarmPlotWorkProvider2D : MonoBehaviour, IVillageWorkProvider,
        IVariableVillageWorkPoseProvider, IPersistentVillageWorkProvider, IVillageWorkProgressSource
    {
        /// <summary>
        /// Filled from this GameObject in Awake and Register when left empty; while it is still
        /// null, offers, reservations and validity checks all return false.
        /// </summary>
        [SerializeField]
        private FarmPlot2D plot;

        /// <summary>
        /// Found through FarmSceneServices in Register when unset. While null, IsPoseAvailable
        /// treats every pose as free and nothing is registered.
        /// </summary>
        [SerializeField]
        private VillageWorkBoard2D workBoard;

        /// <summary>
        /// Middle fallback in PreferredCrop, after the zone's planned crop; Configure overwrites
        /// it.
        /// </summary>
        [SerializeField]
        private CropDefinition preferredCrop;

        /// <summary>
        /// While null, IsApproachable accepts any position.
        /// </summary>
        [SerializeField]
        private DynamicNavigationGrid2D navigationGrid;

        /// <summary>
        /// Its position is the plot center for every pose; TryResolveWorkPose falls back to the
        /// transform position, but TryGetAlternateWorkPose returns false without it.
        /// </summary>
        [Header("Interaction")]
        [Tooltip("Approximate center that villagers face while working.")]
        [SerializeField]
        private VillageInteractionPoint2D interactionPoint;

        /// <summary>
        /// Clamped to at least 0.1 where used; it is the offset of the north and south fallback
        /// poses from the interaction point.
        /// </summary>
        [Tooltip("Fallback distance used only when both side work poses are blocked.")]
        [SerializeField, Min(0.1f)]
        private float workDistance = 0.8f;

        /// <summary>
        /// Cell radius for the grid's nearest-walkable search and for the pose utility's search.
        /// </summary>
        [SerializeField, Min(1)]
        private int approachSearchRadiusCells = 2;

        [Header("Ambient Farm Chore")]
        [SerializeField]
        private bool allowAmbientHoeing = true;

        /// <summary>
        /// The two components are read as an unordered range with a 0.1-second floor, so (2.8, 1.6)
        /// still gives durations from 1.6 to 2.8 seconds.
        /// </summary>
        [SerializeField]
        private Vector2 ambientHoeDurationSeconds = new(1.6f, 2.8f);

        /// <summary>
        /// Base priorities; TryCreateOffer adds the zone's WorkPriorityOffset, so harvest 90 with
        /// an offset of -10 is offered at 80.
        /// </summary>
        [Header("Priorities")]
        [SerializeField]
        private int harvestPriority = 90;

        [SerializeField]
        private int waterPriority = 80;

        [SerializeField]
        private int tillPriority = 70;

        [SerializeField]
        private int plantPriority = 85;

        /// <summary>
        /// Each value is both the offer duration and the RequiredLaborMinutes for its chore;
        /// Configure overwrites all of them except tilling.
        /// </summary>
        [Header("Game Minutes Per Plot")]
        [SerializeField, Min(0.1f)]
        private float plantingMinutes = 30f;

        [SerializeField, Min(0.1f)]
        private float tillingMinutes = 45f;

        [SerializeField, Min(0.1f)]
        private float wateringMinutes = 20f;

        [SerializeField, Min(0.1f)]
        private float harvestingMinutes = 35f;

        /// <summary>
        /// Board-work holder. Both reservation methods require this and ambientReservedBy to be
        /// null, so the two slots never hold workers at once.
        /// </summary>
        private VillagerBrain2D reservedBy;
        private VillagerBrain2D ambientReservedBy;
        /// <summary>
        /// Describes one in-progress chore; PrepareWorkProgress zeroes the minutes whenever the
        /// type changes.
        /// </summary>
        private VillageWorkType? progressWorkType;
        private float accumulatedLaborMinutes;
        /// <summary>
        /// Prevents a second Register call and limits Unregister to a board this provider actually
        /// joined.
        /// </summary>
        private bool registered;

        /// <inheritdoc />
        public Object Owner => this;

        /// <summary>The farm plot this provider serves.</summary>
        public FarmPlot2D Plot => plot;

        /// <summary>Crop to plant: the field's planned crop, else the configured crop, else the plot's default.</summary>
        public CropDefinition PreferredCrop =>
            zone?.PlannedCrop ?? preferredCrop ?? plot?.DefaultCrop;

        /// <summary>
        /// Set only through BindZone. While null, work is always enabled, priorities get no offset
        /// and PreferredCrop skips the planned crop.
        /// </summary>
        private FarmZone2D zone;

        /// <summary>Field this plot is bound to, if any.</summary>
        public FarmZone2D Zone => zone;

        private bool Qualified(VillagerBrain2D worker)
        {
            // Required level comes from the crop growing in the plot, else PreferredCrop, else 1;
            // an empty plot whose preferred crop needs level 3 accepts only farmers at level 3 or
            // above.
            return ProfessionCapability.Meets(worker, VillageLaborRole.Farmer,
                plot?.Crop?.MinimumFarmerLevel ?? PreferredCrop?.MinimumFarmerLevel ?? 1);
        }

        /// <inheritdoc />
        public bool IsWorkEnabled => zone == null || !zone.IsWorkPaused;

        /// <inheritdoc />
        public string WorkTargetId
        {
            get
            {
                // A parent building's instance id wins; otherwise the id is built from the
                // position in hundredths, so (12.34, -3.2) gives "farm:1234:-320", and two plots
                // closer than half a hundredth share an id.
                var building = GetComponentInParent<PlacedBuilding2D>();
                if (building != null && !string.IsNullOrWhiteSpace(building.InstanceId))
                    return building.InstanceId;
                var position = (Vector2)transform.position;
                return $"farm:{Mathf.RoundToInt(position.x * 100f)}:" +
                       $"{Mathf.RoundToInt(position.y * 100f)}";
            }
        }

        /// <inheritdoc />
        public VillageWorkType? ProgressWorkType => progressWorkType;

        /// <inheritdoc />
        public float AccumulatedLaborMinutes => Mathf.Max(0f, accumulatedLaborMinutes);

        /// <inheritdoc />
        public float RequiredLaborMinutes => progressWorkType switch
        {
            VillageWorkType.TillSoil => Mathf.Max(0.1f, tillingMinutes),
            VillageWorkType.Plant => Mathf.Max(0.1f, plantingMinutes),
            VillageWorkType.Water => Mathf.Max(0.1f, wateringMinutes),
            VillageWorkType.Harvest => Mathf.Max(0.1f, harvestingMinutes),
            _ => 0f
        };

        /// <inheritdoc />
        public string AssignedResidentId => ResolveResidentId(reservedBy);

        /// <inheritdoc />
        public VillagerBrain2D AssignedWorker => reservedBy;

        /// <summary>Binds this reusable plot to its authoritative field.</summary>
        public void BindZone(FarmZone2D fieldZone) => zone = fieldZone;

        /// <summary>Flushes the labor earned by the reserved worker.</summary>
        public void FlushEarnedLabor() => reservedBy?.FlushEarnedLabor();

        /// <summary>
        /// Register repeats both lookups; the child search includes inactive children.
        /// </summary>
        private void Awake()
        {
            if (plot == null)
                plot = GetComponent<FarmPlot2D>();

            if (interactionPoint == null)
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
        }

        private void OnEnable()
        {
            // Only in play mode, so enabling the component in the editor leaves the board
            // untouched.
            if (Application.isPlaying)
                Register();
        }

        private void OnDisable()
        {
            // Unregisters only from a board that Register actually joined.
            if (registered && workBoard != null)
                workBoard.Unregister(this);

            registered = false;
            // Both reservations are dropped so a disabled plot holds no worker; progress type and
            // minutes are kept.
            ClearReservation();
            ambientReservedBy = null;
        }

        /// <summary>
        /// Loads establishment recipe values. Work priorities and cadence remain scene-authored.
        /// </summary>
        public void Configure(FarmPlot2D farmPlot, CropDefinition crop,
            float plantMinutes, float waterMinutes, float harvestMinutes,
            VillageInteractionPoint2D target = null)
        {
            plot = farmPlot;
            preferredCrop = crop;
            // Each minute value is clamped to at least 0.1; tilling minutes, priorities and the
            // board, grid and zone references are left as they were.
            plantingMinutes = Mathf.Max(0.1f, plantMinutes);
            wateringMinutes = Mathf.Max(0.1f, waterMinutes);
            harvestingMinutes = Mathf.Max(0.1f, harvestMinutes);
            // With no explicit target, the child search includes inactive children.
            interactionPoint = target != null
                ? target : GetComponentInChildren<VillageInteractionPoint2D>(true);
        }

        /// <inheritdoc />
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager,
            ItemInventory2D stockpile, Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;

            // Any existing reservation, board or ambient, makes the plot unavailable to everyone
            // else.
            if (!Qualified(worker) || !IsWorkEnabled || plot == null || reservedBy != null ||
                ambientReservedBy != null || villager == null)
            {
                return false;
            }

            // Only the first chore whose plot condition and villager permission both hold is
            // tried; if no pose is found for it, the method returns false without falling through
            // to later chores.
            if (plot.CanPrepareSoil() && villager.CanPerform(VillageWorkType.TillSoil))
            {
                return TryCreateOffer(worker, VillageWorkType.TillSoil, tillPriority, tillingMinutes,
                    workerPosition, out offer);
            }

            // Harvest is offered only when the stockpile can also take the produce.
            if (plot.IsHarvestReady && villager.CanPerform(VillageWorkType.Harvest) &&
                plot.CanHarvestInto(stockpile))
            {
                return TryCreateOffer(worker, VillageWorkType.Harvest, harvestPriority,
                    harvestingMinutes, workerPosition, out offer);
            }

            if (plot.NeedsWater && villager.CanPerform(VillageWorkType.Water))
            {
                return TryCreateOffer(worker, VillageWorkType.Water, waterPriority,
                    wateringMinutes, workerPosition, out offer);
            }

            var crop = PreferredCrop;

            // The crop comes from the PreferredCrop chain, and CanPlant receives it even when
            // every source is null.
            return plot.CanPlant(crop, stockpile) && villager.CanPerform(VillageWorkType.Plant) &&
                   TryCreateOffer(worker, VillageWorkType.Plant, plantPriority,
                       plantingMinutes, workerPosition, out offer);
        }

        /// <inheritdoc />
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            // Offers from another provider are rejected; qualification is rechecked in case the
            // worker changed since the offer.
            if (worker == null || !Qualified(worker) || reservedBy != null || ambientReservedBy != null ||
                !ReferenceEquals(offer.Provider, this))
            {
                return false;
            }

            reservedBy = worker;
            // The bound field records everyone who reserves work on it.
            zone?.RecordParticipant(worker);
            return true;
        }

        /// <inheritdoc />
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            // Called by TryComplete, so these checks also guard completion.
            if (worker == null || !Qualified(worker) || reservedBy != worker ||
                !ReferenceEquals(offer.Provider, this) || plot == null)
            {
                return false;
            }

            // Re-checks the plot condition for the offer's chore against the current plot and
            // stockpile; an unknown work type is never valid.
            return offer.WorkType switch
            {
                VillageWorkType.Plant => plot.CanPlant(PreferredCrop, stockpile),
                VillageWorkType.TillSoil => plot.CanPrepareSoil(),
                VillageWorkType.Water => plot.NeedsWater,
                VillageWorkType.Harvest => plot.CanHarvestInto(stockpile),
                _ => false
            };
        }

        /// <inheritdoc />
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            // Never defer consumption until animation completion; a finite stockpile can be gone
            // while the villager is moving. Revalidate here as the last authoritative guard.
            if (!IsReservationValid(worker, offer, stockpile))
                return false;

            // The plot's result is returned as is; the reservation and progress are left
            // untouched, and clearing the reservation is left to Release.
            return offer.WorkType switch
            {
                VillageWorkType.Plant => plot.TryPlantFrom(PreferredCrop, stockpile),
                VillageWorkType.TillSoil => plot.TryPrepareSoil(),
                VillageWorkType.Water => plot.TryWater(),
                VillageWorkType.Harvest => plot.TryHarvestInto(stockpile),
                _ => false
            };
        }

        /// <inheritdoc />
        public void Release(VillagerBrain2D worker)
        {
            // Calls from anyone other than the current holder are ignored.
            if (reservedBy == worker)
                ClearReservation();
        }

        /// <inheritdoc />
        public bool TryGetAlternateWorkPose(VillagerBrain2D worker, VillageWorkOffer currentOffer,
            Vector2 workerPosition, out Vector2 position, out Vector2 facingDirection)
        {
            position = default;
            facingDirection = default;
            // Only the current holder gets an alternate pose, and it is measured from the
            // interaction point, so without one there is none.
            if (reservedBy != worker || interactionPoint == null)
                return false;

            var animator = worker.GetComponent<VillagerSpriteAnimator2D>();
            // The primary path asks the pose utility for the pose on the side opposite the current
            // offer, using the same contact and availability checks as TryResolveWorkPose.
            if (animator != null &&
                animator.TryGetSideToolContactFromFeet(currentOffer.WorkType, out var contactOffset) &&
                VillageWorkPoseUtility.TryResolveOppositeSidePose(
                    interactionPoint.Position, contactOffset, animator.FootOffsetFromRoot,
                    currentOffer.Position, navigationGrid, approachSearchRadiusCells,
                    out position, out facingDirection, candidate => IsPoseAvailable(worker, candidate)))
            {
                return true;
            }

            var distance = Mathf.Max(0.1f, workDistance);
            var center = interactionPoint.Position;
            var north = center + Vector2.up * distance;
            var south = center + Vector2.down * distance;
            // True when the current offer is nearer the north pose; with center (0,0), distance
            // 0.8 and the offer at (0,0.8), south is 2.56 away squared and north 0, so the
            // alternate is the south pose facing up.
            var offerUsesNorth = (currentOffer.Position - south).sqrMagnitude >
                                 (currentOffer.Position - north).sqrMagnitude;
            var candidate = offerUsesNorth ? south : north;
            // The mirrored pose must be reachable on the grid and unclaimed on the board,
            // otherwise there is no alternate.
            if (!IsApproachable(candidate) || !IsPoseAvailable(worker, candidate))
                return false;

            position = candidate;
            facingDirection = offerUsesNorth ? Vector2.up : Vector2.down;
            return true;
        }

        /// <inheritdoc />
        public void SetWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            // A different type first resets progress; the given minutes then overwrite it, clamped
            // at zero.
            PrepareWorkProgress(workType);
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        /// <inheritdoc />
        public void ClearWorkProgress()
        {
            progressWorkType = null;
            accumulatedLaborMinutes = 0f;
        }

        /// <inheritdoc />
        public void RestoreWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            // Sets the type directly, so the given minutes are kept even when the type differs
            // from the current one.
            progressWorkType = workType;
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        /// <summary>
        /// Provides genuine cultivation presence when no authoritative work is reserved. Preparing an
        /// already open soil buffer never consumes seed, water, or stored produce.
        /// </summary>
        public bool TryGetAmbientOffer(VillagerBrain2D worker, VillagerDefinition villager,
            ItemInventory2D stockpile, Vector2 workerPosition, out VillageAmbientActivityOffer offer)
        {
            offer = default;
            // Ambient hoeing needs already prepared soil and a villager able to plant or harvest;
            // any reservation blocks it.
            if (!allowAmbientHoeing || !IsWorkEnabled || plot == null || !plot.SoilPrepared ||
                villager == null || reservedBy != null || ambientReservedBy != null ||
                (!villager.CanPerform(VillageWorkType.Plant) && !villager.CanPerform(VillageWorkType.Harvest)))
            {
                return false;
            }

            // A stocked bed is already usable. Do not manufacture an endless hoeing loop merely to
            // create visible movement while meaningful planting/watering/harvest work is unstaffed.
            if (TryGetOffer(worker, villager, stockpile, workerPosition, out _))
                return false;

            // Orders and clamps the configured range so that the minimum is at least 0.1 and the
            // maximum is never below the minimum.
            var minimumSeconds = Mathf.Max(0.1f, Mathf.Min(ambientHoeDurationSeconds.x,
                ambientHoeDurationSeconds.y));
            var maximumSeconds = Mathf.Max(minimumSeconds, Mathf.Max(ambientHoeDurationSeconds.x,
                ambientHoeDurationSeconds.y));

            // The pose is resolved with the planting tool when the villager can plant, otherwise
            // with the harvest tool.
            var ambientWork = villager.CanPerform(VillageWorkType.Plant)
                ? VillageWorkType.Plant
                : VillageWorkType.Harvest;
            // Use the same side contact pose as reserved work so that nearby villagers
            // do not settle on the same point.
            if (!TryResolveWorkPose(worker, ambientWork, workerPosition,
                    out var position, out var facing))
            {
                return false;
            }

            // Duration is drawn at random between the clamped minimum and maximum.
            offer = new VillageAmbientActivityOffer(this, position, facing,
                Random.Range(minimumSeconds, maximumSeconds));
            return true;
        }

        /// <inheritdoc />
        public bool TryReserveAmbient(VillagerBrain2D worker, VillageAmbientActivityOffer offer)
        {
            // Same guards as TryReserve, but the zone does not record the worker as a participant.
            if (worker == null || !Qualified(worker) || reservedBy != null || ambientReservedBy != null ||
                !ReferenceEquals(offer.Provider, this))
            {
                return false;
            }

            ambientReservedBy = worker;
            return true;
        }

        /// <inheritdoc />
        public bool IsAmbientReservationValid(VillagerBrain2D worker, VillageAmbientActivityOffer offer)
        {
            // Checks only ownership and that no board reservation has appeared; the plot's state
            // is not rechecked.
            return worker != null && ambientReservedBy == worker && reservedBy == null &&
                   ReferenceEquals(offer.Provider, this) && plot != null;
        }

        /// <inheritdoc />
        public void ReleaseAmbient(VillagerBrain2D worker)
        {
            if (ambientReservedBy == worker)
                ambientReservedBy = null;
        }

        private bool TryCreateOffer(VillagerBrain2D worker, VillageWorkType workType,
            int priority, float duration, Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;
            // Progress is prepared only once a pose exists, so a failed pose leaves the current
            // progress untouched.
            if (!TryResolveWorkPose(worker, workType, workerPosition, out var position, out var facing))
                return false;

            PrepareWorkProgress(workType);
            // The duration is passed through without clamping, while the priority gets the zone
            // offset.
            offer = new VillageWorkOffer(this, workType, position, facing,
                priority + (zone?.WorkPriorityOffset ?? 0), duration);
            return true;
        }

        private bool TryResolveWorkPose(VillagerBrain2D worker, VillageWorkType workType,
            Vector2 workerPosition, out Vector2 position, out Vector2 facing)
        {
            // Without an interaction point, the plot's own transform is the center.
            var plotPosition = interactionPoint != null ? interactionPoint.Position : (Vector2)transform.position;
            // Use the exact visible side-tool contact instead of the body pivot. This keeps the hoe
            // at the plot edge while preventing the villager's body from overlapping crop art.
            var animator = worker != null ? worker.GetComponent<VillagerSpriteAnimator2D>() : null;
            // The side pose puts the villager's tool contact point, measured from the feet, at the
            // plot and is accepted only when the board reports it free.
            if (animator != null &&
                animator.TryGetSideToolContactFromFeet(workType, out var contactOffset) &&
                VillageWorkPoseUtility.TryResolveSidePose(
                    plotPosition, contactOffset, animator.FootOffsetFromRoot, workerPosition,
                    navigationGrid, approachSearchRadiusCells, out position, out facing,
                    candidate => IsPoseAvailable(worker, candidate)))
            {
                return true;
            }

            // The fallback tries a pose below and above the center and keeps the reachable, free
            // one nearest the worker. With the center at (0,0), worker at (1,2) and distance 0.8,
            // south is 8.84 away squared and north 2.44, so north wins facing (0,-1).
            var distance = Mathf.Max(0.1f, workDistance);
            var candidates = new[] { Vector2.down * distance, Vector2.up * distance };
            var hasBest = false;
            var bestDistance = float.PositiveInfinity;
            position = default;
            facing = default;

            foreach (var candidate in candidates)
            {
                var candidatePosition = plotPosition + candidate;
                if (!IsApproachable(candidatePosition) || !IsPoseAvailable(worker, candidatePosition))
                    continue;

                var candidateDistance = (candidatePosition - workerPosition).sqrMagnitude;
                // The strict comparison keeps the south pose on a tie, since it is checked first.
                if (!hasBest || candidateDistance < bestDistance)
                {
                    hasBest = true;
                    position = candidatePosition;
                    facing = -candidate.normalized;
                    bestDistance = candidateDistance;
                }
            }

            if (hasBest)
                return true;

            position = default;
            facing = default;
            return false;
        }

        private bool IsApproachable(Vector2 position)
        {
            // Without a grid every point passes; otherwise the point must lie on the grid and have
            // a walkable cell within the search radius.
            return navigationGrid == null ||
                   navigationGrid.TryWorldToIndex(position, out _) &&
                   navigationGrid.FindNearestWalkableIndex(position, approachSearchRadiusCells) >= 0;
        }

        private bool IsPoseAvailable(VillagerBrain2D worker, Vector2 position)
        {
            // The board decides whether another worker already claims this position.
            return workBoard == null || workBoard.IsWorkPoseAvailable(worker, position);
        }

        private void ClearReservation()
        {
            reservedBy = null;
        }

        private void PrepareWorkProgress(VillageWorkType workType)
        {
            // Repeating the same type keeps the accumulated minutes, so a new offer for unfinished
            // work does not lose progress.
            if (progressWorkType == workType)
                return;

            progressWorkType = workType;
            accumulatedLaborMinutes = 0f;
        }

        private static string ResolveResidentId(VillagerBrain2D worker)
        {
            // Empty string when there is no worker or it has no resident component.
            var resident = worker != null ? worker.GetComponent<VillageResident2D>() : null;
            return resident != null ? resident.EnsureIdentity() : string.Empty;
        }

        private void Register()
        {
            if (plot == null)
                plot = GetComponent<FarmPlot2D>();

            if (interactionPoint == null)
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);

            // Missing board and grid references are looked up through FarmSceneServices.
            if (workBoard == null)
                workBoard = FarmSceneServices.WorkBoard(this);
            if (navigationGrid == null)
                navigationGrid = FarmSceneServices.Navigation(this);

            // The flag makes repeated enables register only once.
            if (!registered && workBoard != null)
            {
                workBoard.Register(this);
                registered = true;
            }
        }
    }
}
