/*
 * Two components turn a mining deposit and a tree into jobs on a village work board. Each one
 * registers with the board when it is enabled in play mode. When asked for an offer, it checks the
 * worker, the resource's work order and the stockpile room, then looks for a standing pose beside
 * the interaction point, and falls back to a pose on the target's perimeter. Reserving an offer
 * also reserves the underlying resource, and completion checks the reservation again first.
 * Release or OnDisable drops both reservations. Each provider stores one labor-progress record
 * (work type plus accumulated minutes) that can be set, cleared or restored.
 */
using System;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Mining job for the MiningDeposit2D on the same object. At most one villager holds it at a
    /// time, and that villager must meet the deposit's minimum miner level.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MiningDeposit2D))]
    public sealed class MineWorkProvider2D : MonoBehaviour, IVillageWorkProvider, IVariableVillageWorkPoseProvider, IPersistentVillageWorkProvider,
        IVillageWorkProgressSource
    {
        [SerializeField] private MiningDeposit2D deposit;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [Header("Interaction")]
        [Tooltip("Visible child anchor on the rock. The pickaxe contact belongs to the miner prefab.")]
        [SerializeField] private VillageInteractionPoint2D interactionPoint;
        /// <summary>
        /// Search radius in navigation-grid cells, handed to every pose search. It is kept at 1 or
        /// more.
        /// </summary>
        [SerializeField, Min(1)] private int approachSearchRadiusCells = 2;

        /// <summary>
        /// The villager holding this job. While it is set, TryGetOffer and TryReserve refuse
        /// everyone.
        /// </summary>
        private VillagerBrain2D reservedBy;
        /// <summary>
        /// Null means no progress is tracked. A change of type through PrepareWorkProgress zeroes
        /// the accumulated minutes.
        /// </summary>
        private VillageWorkType? progressWorkType;
        private float accumulatedLaborMinutes;
        /// <summary>
        /// Stops Register from adding this provider twice, and tells OnDisable and Configure
        /// whether there is a board entry to remove.
        /// </summary>
        private bool registered;

        public UnityEngine.Object Owner => this;
        public MiningDeposit2D Deposit => deposit;
        /// <summary>
        /// Adds 100 to the offer priority when the deposit's output item id equals the settlement's
        /// preferred mining item id. For example, a WorkPriority of 10 becomes 110.
        /// </summary>
        public int PreferenceBonus => deposit?.Definition?.OutputItem != null
            && deposit.Definition.OutputItem.ItemId == TopDownActionRPG.Campaign.CampaignSession.Settlement.preferredMiningItemId ? 100 : 0;
        // 鉱床の再発見と再読み込み時の復元が同じ対象へ戻れるよう、放棄されやすい稼働個体ではなく領域として識別する。
        public string WorkTargetId
        {
            get
            {
                // The position is rounded to hundredths of a unit. With deposit id d at (3.456,
                // -1.2) the id is "mine:d:346:-120".
                Vector2 p = transform.position;
                // Without a definition the literal "deposit" is used, so two undefined deposits at
                // the same spot share one id.
                string id = deposit?.Definition?.DepositId ?? "deposit";
                return "mine:" + id + ":" + Mathf.RoundToInt(p.x * 100f) + ":" + Mathf.RoundToInt(p.y * 100f);
            }
        }
        public VillageWorkType? ProgressWorkType => progressWorkType;
        public float AccumulatedLaborMinutes => Mathf.Max(0f, accumulatedLaborMinutes);
        /// <summary>
        /// Zero when the deposit or its definition is missing.
        /// </summary>
        public float RequiredLaborMinutes => deposit?.Definition != null ? deposit.Definition.WorkDurationMinutes : 0f;
        /// <summary>
        /// Empty when nobody holds the job or the worker has no VillageResident2D.
        /// </summary>
        public string AssignedResidentId => ResolveResidentId(reservedBy);

        /// <summary>
        /// The true argument lets an inactive child interaction point be found.
        /// </summary>
        private void Awake()
        {
            if (deposit == null)
            {
                deposit = GetComponent<MiningDeposit2D>();
            }
            if (interactionPoint == null)
            {
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
            }
        }

        /// <summary>
        /// Registration runs only in play mode, so enabling the component in the editor leaves the
        /// board untouched.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                Register();
            }
        }

        /// <summary>
        /// Also releases the deposit reservation, so a disabled provider leaves no deposit locked
        /// to a worker.
        /// </summary>
        private void OnDisable()
        {
            if (registered && workBoard != null)
            {
                workBoard.Unregister(this);
            }
            registered = false;
            ClearReservation();
        }

        /// <summary>
        /// Rewires the provider at runtime. When the board changes, the entry on the old board is
        /// removed first, so Register adds it to the new one. A null board is later replaced by a
        /// scene lookup inside Register.
        /// </summary>
        public void Configure(MiningDeposit2D miningDeposit, VillageWorkBoard2D board, DynamicNavigationGrid2D grid, VillageInteractionPoint2D target = null)
        {
            if (registered && workBoard != null && workBoard != board)
            {
                workBoard.Unregister(this);
                registered = false;
            }
            deposit = miningDeposit;
            workBoard = board;
            navigationGrid = grid;
            interactionPoint = target != null ? target : GetComponentInChildren<VillageInteractionPoint2D>(true);
            if (Application.isPlaying)
            {
                Register();
            }
        }

        /// <summary>
        /// Offer checks, in order: miner capability (minimum level 1 when there is no definition),
        /// no current holder, a minable deposit with a Mine order and no deposit reservation, an
        /// output item, and a villager able to mine. Room for the minimum yield in the stockpile is
        /// only required when the scene has no VillageLogisticsService2D.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager, ItemInventory2D stockpile,
            Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;
            MiningDepositDefinition definition = deposit != null ? deposit.Definition : null;
            if (!ProfessionCapability.Meets(worker, VillageLaborRole.Miner, definition?.MinimumMinerLevel ?? 1)
                || reservedBy != null
                || deposit == null
                || !deposit.CanMine
                || deposit.CurrentWorkOrder != ResourceWorkOrder.Mine
                || deposit.HasWorkReservation
                || definition == null
                || definition.OutputItem == null
                || villager == null
                || !villager.CanPerform(VillageWorkType.MineStone)
                || (FindAnyObjectByType<VillageLogisticsService2D>() == null
                    && !stockpile.CanAdd(definition.OutputItem, definition.MinimumYield)))
            {
                return false;
            }

            // A side pose needs an interaction point, an animator and the animator's tool contact
            // for mining. If any of these is missing, the perimeter fallback is used around the
            // interaction point, the deposit or this object, in that order of preference.
            VillagerSpriteAnimator2D animator = worker != null ? worker.GetComponent<VillagerSpriteAnimator2D>() : null;
            Vector2 position;
            Vector2 facing;
            if (interactionPoint == null || animator == null || !animator.TryGetSideToolContactFromFeet(
                VillageWorkType.MineStone,
                out Vector2 toolContact))
            {
                Vector2 fallbackTarget = interactionPoint != null ? interactionPoint.Position : (Vector2)(deposit != null ? deposit.transform.position : transform.position);
                if (!TryResolveFallbackPose(worker, fallbackTarget, workerPosition, out position, out facing))
                {
                    return false;
                }
            }
            else if (!VillageWorkPoseUtility.TryResolveSidePose(
                    interactionPoint.Position,
                    toolContact,
                    animator.FootOffsetFromRoot,
                    workerPosition,
                    navigationGrid,
                    approachSearchRadiusCells,
                    out position,
                    out facing,
                    candidate => IsPoseAvailable(worker, candidate)))
            {
                // No free side pose was found, so the perimeter around the interaction point is
                // tried before giving up.
                if (!TryResolveFallbackPose(worker, interactionPoint.Position, workerPosition, out position, out facing))
                {
                    return false;
                }
            }

            // Priority is WorkPriority plus PreferenceBonus. The duration is the definition's
            // WorkDurationMinutes.
            offer = new VillageWorkOffer(
                this,
                VillageWorkType.MineStone,
                position,
                facing,
                definition.WorkPriority + PreferenceBonus,
                definition.WorkDurationMinutes);
            // Making an offer changes progress state. Minutes already counted for MineStone are
            // kept, so a re-offered job resumes; any other tracked type is reset to zero.
            PrepareWorkProgress(VillageWorkType.MineStone);
            return true;
        }

        /// <summary>
        /// The deposit's own TryReserveWork is the last check, so the deposit is only reserved when
        /// every other check passes. After that this provider records the holder.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (worker == null
                || !ProfessionCapability.Meets(worker, VillageLaborRole.Miner, deposit?.Definition?.MinimumMinerLevel ?? 1)
                || reservedBy != null
                || !ReferenceEquals(offer.Provider, this)
                || deposit == null
                || !deposit.CanMine
                || deposit.CurrentWorkOrder != ResourceWorkOrder.Mine
                || !deposit.TryReserveWork(worker))
            {
                return false;
            }
            reservedBy = worker;
            return true;
        }

        /// <summary>
        /// Repeats the offer conditions, and also requires that this worker holds both this
        /// provider and the deposit, and that the offer is for MineStone. The stockpile room rule
        /// is the same as in TryGetOffer.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile)
        {
            MiningDepositDefinition definition = deposit != null ? deposit.Definition : null;
            return worker != null
                && ProfessionCapability.Meets(worker, VillageLaborRole.Miner, definition?.MinimumMinerLevel ?? 1)
                && reservedBy == worker
                && ReferenceEquals(offer.Provider, this)
                && offer.WorkType == VillageWorkType.MineStone
                && deposit != null
                && deposit.CanMine
                && deposit.CurrentWorkOrder == ResourceWorkOrder.Mine
                && deposit.IsReservedBy(worker)
                && definition != null
                && definition.OutputItem != null
                && (FindAnyObjectByType<VillageLogisticsService2D>() != null
                    || stockpile.CanAdd(definition.OutputItem, definition.MinimumYield));
        }

        /// <summary>
        /// Returns the deposit's mining result. The reservation is not dropped here; Release or
        /// OnDisable does that.
        /// </summary>
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile)
        {
            if (!IsReservationValid(worker, offer, stockpile))
            {
                return false;
            }
            return deposit.TryMineInto(stockpile);
        }

        /// <summary>
        /// Calls from any worker other than the holder are ignored.
        /// </summary>
        public void Release(VillagerBrain2D worker)
        {
            if (reservedBy == worker)
            {
                ClearReservation();
            }
        }

        /// <summary>
        /// Only the holder gets an alternate pose. Only the side-pose search on the opposite side
        /// of the current offer's position is tried, with no perimeter fallback.
        /// </summary>
        public bool TryGetAlternateWorkPose(
            VillagerBrain2D worker,
            VillageWorkOffer currentOffer,
            Vector2 workerPosition,
            out Vector2 position,
            out Vector2 facingDirection)
        {
            position = default;
            facingDirection = default;
            VillagerSpriteAnimator2D animator = worker != null ? worker.GetComponent<VillagerSpriteAnimator2D>() : null;
            return reservedBy == worker
                && interactionPoint != null
                && animator != null
                && animator.TryGetSideToolContactFromFeet(VillageWorkType.MineStone, out Vector2 contact)
                && VillageWorkPoseUtility.TryResolveOppositeSidePose(
                    interactionPoint.Position,
                    contact,
                    animator.FootOffsetFromRoot,
                    currentOffer.Position,
                    navigationGrid,
                    approachSearchRadiusCells,
                    out position,
                    out facingDirection,
                    candidate => IsPoseAvailable(worker, candidate));
        }

        /// <summary>
        /// Perimeter search using fixed values and the same pose-availability filter as the side
        /// search.
        /// </summary>
        private bool TryResolveFallbackPose(VillagerBrain2D worker, Vector2 target, Vector2 workerPosition,
            out Vector2 position, out Vector2 facing)
        {
            return VillageWorkPoseUtility.TryResolvePerimeterPose(
                target,
                new Vector2(0.3f, 0.25f),
                0.65f,
                0.7f,
                workerPosition,
                navigationGrid,
                approachSearchRadiusCells,
                out position,
                out facing,
                candidate => IsPoseAvailable(worker, candidate));
        }

        /// <summary>
        /// Without a board, every candidate pose counts as free.
        /// </summary>
        private bool IsPoseAvailable(VillagerBrain2D worker, Vector2 position)
        {
            return workBoard == null || workBoard.IsWorkPoseAvailable(worker, position);
        }

        /// <summary>
        /// A new work type zeroes the minutes first. Then the given minutes replace them, with
        /// negatives clamped to 0 (-5 becomes 0).
        /// </summary>
        public void SetWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            PrepareWorkProgress(workType);
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        public void ClearWorkProgress()
        {
            progressWorkType = null;
            accumulatedLaborMinutes = 0f;
        }

        /// <summary>
        /// Ends in the same state as SetWorkProgress: the type is set and the minutes are clamped
        /// at zero.
        /// </summary>
        public void RestoreWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            progressWorkType = workType;
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        /// <summary>
        /// Runs from OnDisable even when nobody holds the job, passing the deposit a null worker.
        /// </summary>
        private void ClearReservation()
        {
            deposit?.ReleaseWork(reservedBy);
            reservedBy = null;
        }

        /// <summary>
        /// Keeps the accumulated minutes when the type is unchanged and zeroes them when it
        /// changes.
        /// </summary>
        private void PrepareWorkProgress(VillageWorkType workType)
        {
            if (progressWorkType == workType)
            {
                return;
            }
            progressWorkType = workType;
            accumulatedLaborMinutes = 0f;
        }

        /// <summary>
        /// EnsureIdentity is used so that the returned id is the one the resident component
        /// supplies.
        /// </summary>
        private static string ResolveResidentId(VillagerBrain2D worker)
        {
            VillageResident2D resident = worker != null ? worker.GetComponent<VillageResident2D>() : null;
            return resident != null ? resident.EnsureIdentity() : string.Empty;
        }

        /// <summary>
        /// Missing references are filled in lazily: the deposit and interaction point from this
        /// object, the board and grid from anywhere in the scene. Registration happens once, and
        /// only when a board exists.
        /// </summary>
        private void Register()
        {
            if (deposit == null)
            {
                deposit = GetComponent<MiningDeposit2D>();
            }
            if (interactionPoint == null)
            {
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
            }
            if (workBoard == null)
            {
                workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            }
            if (navigationGrid == null)
            {
                navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
            if (!registered && workBoard != null)
            {
                workBoard.Register(this);
                registered = true;
            }
        }
    }

    /// <summary>
    /// Tree job, always offered as ChopWood. It covers two orders: ClearVegetation on a standing
    /// tree, and Fell when the tree allows automated harvest. The holder's animator is also wired
    /// so that axe impacts play on the tree.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TreeResource2D))]
    public sealed class TreeWorkProvider2D : MonoBehaviour, IVillageWorkProvider, IVariableVillageWorkPoseProvider, IPersistentVillageWorkProvider,
        IVillageWorkProgressSource
    {
        [SerializeField] private TreeResource2D tree;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [Header("Interaction")]
        [Tooltip("Visible child anchor on the trunk. The axe contact belongs to the lumberjack prefab.")]
        [SerializeField] private VillageInteractionPoint2D interactionPoint;
        [SerializeField, Min(1)] private int approachSearchRadiusCells = 2;
        [Header("Immature Vegetation")]
        [SerializeField, Min(0.1f)] private float clearVegetationDurationMinutes = 60f;

        private VillagerBrain2D reservedBy;
        /// <summary>
        /// The holder's animator is kept so that the WorkImpact handler is removed from the same
        /// instance it was added to.
        /// </summary>
        private VillagerSpriteAnimator2D reservedAnimator;
        private VillageWorkType? progressWorkType;
        private float accumulatedLaborMinutes;
        private bool registered;

        public UnityEngine.Object Owner => this;
        public TreeResource2D Tree => tree;
        /// <summary>
        /// True whenever a tree is assigned.
        /// </summary>
        public bool IsInsideWorkZone => tree != null;
        public string WorkTargetId => tree != null ? tree.EnsureIdentity() : string.Empty;
        public VillageWorkType? ProgressWorkType => progressWorkType;
        public float AccumulatedLaborMinutes => Mathf.Max(0f, accumulatedLaborMinutes);
        /// <summary>
        /// Depends on the tracked work type. For ChopWood, a ClearVegetation order on a tree that
        /// cannot be harvested automatically uses the clearing duration (60 stays 60, 0.05 becomes
        /// 0.1). Otherwise ChopWood uses the definition's duration. With no definition, or no
        /// tracked type, the result is 0.
        /// </summary>
        public float RequiredLaborMinutes => progressWorkType switch
        {
            VillageWorkType.ChopWood => tree?.Definition != null
                ? tree.CurrentWorkOrder == ResourceWorkOrder.ClearVegetation && !tree.CanAutomatedWorkerHarvest
                    ? Mathf.Max(0.1f, clearVegetationDurationMinutes)
                    : tree.Definition.WorkDurationMinutes
                : 0f,
            VillageWorkType.VegetationClearing => Mathf.Max(0.1f, clearVegetationDurationMinutes),
            _ => 0f
        };
        public string AssignedResidentId => ResolveResidentId(reservedBy);

        private void Awake()
        {
            if (tree == null)
            {
                tree = GetComponent<TreeResource2D>();
            }
            if (interactionPoint == null)
            {
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
            }
        }

        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                Register();
            }
        }

        private void OnDisable()
        {
            if (registered && workBoard != null)
            {
                workBoard.Unregister(this);
            }
            registered = false;
            ClearReservation();
        }

        /// <summary>
        /// Unlike the mine provider, a null board or grid is replaced right away by a scene lookup.
        /// The sapling minutes are clamped to at least 0.1.
        /// </summary>
        public void Configure(
            TreeResource2D resource,
            VillageWorkBoard2D board,
            DynamicNavigationGrid2D grid,
            VillageInteractionPoint2D target = null,
            float saplingMinutes = 60f)
        {
            if (registered && workBoard != null && workBoard != board)
            {
                workBoard.Unregister(this);
                registered = false;
            }
            tree = resource;
            workBoard = board != null ? board : FindAnyObjectByType<VillageWorkBoard2D>();
            navigationGrid = grid != null ? grid : FindAnyObjectByType<DynamicNavigationGrid2D>();
            interactionPoint = target != null ? target : GetComponentInChildren<VillageInteractionPoint2D>(true);
            clearVegetationDurationMinutes = Mathf.Max(0.1f, saplingMinutes);
            if (Application.isPlaying)
            {
                Register();
            }
        }

        /// <summary>
        /// First gate: no holder, a tree with some work order, no tree reservation, a definition
        /// and a villager. This path has no profession-level check.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager, ItemInventory2D stockpile,
            Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;
            TreeDefinition definition = tree != null ? tree.Definition : null;
            if (reservedBy != null
                || tree == null
                || tree.CurrentWorkOrder == ResourceWorkOrder.None
                || tree.HasWorkReservation
                || definition == null
                || villager == null)
            {
                return false;
            }

            bool automatedHarvest = tree.CanAutomatedWorkerHarvest;
            // A clearing order on a standing tree starts work. A Fell order is only accepted while
            // automated harvest is possible. Any other combination gets no offer.
            bool start = tree.CurrentWorkOrder == ResourceWorkOrder.ClearVegetation && tree.IsStanding;
            bool resume = tree.CurrentWorkOrder == ResourceWorkOrder.Fell && automatedHarvest;
            // The wood item and stockpile room are only checked when automated harvest is
            // possible. Room is only required when the scene has no logistics service.
            if ((!start && !resume)
                || !villager.CanPerform(VillageWorkType.ChopWood)
                || (automatedHarvest && (definition.WoodItem == null
                    || (FindAnyObjectByType<VillageLogisticsService2D>() == null
                        && !stockpile.CanAdd(definition.WoodItem, definition.MinimumWoodYield)))))
            {
                return false;
            }

            VillageWorkType workType = VillageWorkType.ChopWood;
            // Starting a clearing adds 5, so a WorkPriority of 10 gives 15 for clearing and 10 for
            // a resumed fell.
            int priority = definition.WorkPriority + (start ? 5 : 0);
            // The duration follows automated harvest, not the work order. A harvestable tree under
            // a clearing order still gets the definition's duration.
            float duration = automatedHarvest ? definition.WorkDurationMinutes : clearVegetationDurationMinutes;
            if (!TryResolveWorkPose(worker, workerPosition, out Vector2 position, out Vector2 facing))
            {
                return false;
            }
            offer = new VillageWorkOffer(this, workType, position, facing, priority, duration);
            PrepareWorkProgress(workType);
            return true;
        }

        /// <summary>
        /// The order check repeats the start or resume rule. The tree's TryReserveWork runs last,
        /// so the tree is only reserved when everything else passes.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (worker == null
                || reservedBy != null
                || !ReferenceEquals(offer.Provider, this)
                || offer.WorkType != VillageWorkType.ChopWood
                || tree == null
                || (tree.CurrentWorkOrder == ResourceWorkOrder.Fell
                    ? !tree.CanAutomatedWorkerHarvest
                    : tree.CurrentWorkOrder != ResourceWorkOrder.ClearVegetation || !tree.IsStanding)
                || !tree.TryReserveWork(worker))
            {
                return false;
            }
            reservedBy = worker;
            reservedAnimator = worker.GetComponent<VillagerSpriteAnimator2D>();
            if (reservedAnimator != null)
            {
                // Removing the handler before adding it means a second reservation through the
                // same animator never subscribes twice.
                reservedAnimator.WorkImpact -= HandleWorkImpact;
                reservedAnimator.WorkImpact += HandleWorkImpact;
            }
            return true;
        }

        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile)
        {
            TreeDefinition definition = tree != null ? tree.Definition : null;
            // Besides the holder check, the tree must still record this worker as its reserver.
            if (worker == null || reservedBy != worker || !ReferenceEquals(offer.Provider, this)
                || tree == null || !tree.IsReservedBy(worker) || definition == null)
            {
                return false;
            }
            // Fell stays valid only while automated harvest is possible. Clearing stays valid only
            // while the tree stands.
            bool workOrderIsValid = tree.CurrentWorkOrder switch
            {
                ResourceWorkOrder.Fell => tree.CanAutomatedWorkerHarvest,
                ResourceWorkOrder.ClearVegetation => tree.IsStanding,
                _ => false
            };
            // && binds tighter than ||. The result is true when automated harvest is not possible;
            // otherwise it needs a wood item and either a logistics service or stockpile room.
            bool capacityIsValid = !tree.CanAutomatedWorkerHarvest || definition.WoodItem != null
                && (FindAnyObjectByType<VillageLogisticsService2D>() != null
                    || stockpile.CanAdd(definition.WoodItem, definition.MinimumWoodYield));
            return offer.WorkType == VillageWorkType.ChopWood
                && workOrderIsValid
                && capacityIsValid;
        }

        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile)
        {
            if (!IsReservationValid(worker, offer, stockpile))
            {
                return false;
            }
            // Every order except ClearVegetation harvests; clearing calls TryClearVegetation
            // instead. Both receive the worker's position.
            return tree.CurrentWorkOrder != ResourceWorkOrder.ClearVegetation
                ? tree.TryHarvestInto(stockpile, worker.transform.position)
                : tree.TryClearVegetation(stockpile, worker.transform.position);
        }

        public void Release(VillagerBrain2D worker)
        {
            if (reservedBy == worker)
            {
                ClearReservation();
            }
        }

        public bool TryGetAlternateWorkPose(
            VillagerBrain2D worker,
            VillageWorkOffer currentOffer,
            Vector2 workerPosition,
            out Vector2 position,
            out Vector2 facingDirection)
        {
            position = default;
            facingDirection = default;
            VillagerSpriteAnimator2D animator = worker != null ? worker.GetComponent<VillagerSpriteAnimator2D>() : null;
            // VegetationClearing has its tool contact looked up as ChopWood.
            VillageWorkType toolWorkType = currentOffer.WorkType == VillageWorkType.VegetationClearing
                ? VillageWorkType.ChopWood
                : currentOffer.WorkType;
            // Only the holder gets an alternate pose, and only through the opposite-side search,
            // with no perimeter fallback.
            return reservedBy == worker
                && interactionPoint != null
                && animator != null
                && animator.TryGetSideToolContactFromFeet(toolWorkType, out Vector2 contact)
                && VillageWorkPoseUtility.TryResolveOppositeSidePose(
                    interactionPoint.Position,
                    contact,
                    animator.FootOffsetFromRoot,
                    currentOffer.Position,
                    navigationGrid,
                    approachSearchRadiusCells,
                    out position,
                    out facingDirection,
                    candidate => IsPoseAvailable(worker, candidate));
        }

        /// <summary>
        /// Same clamp and type-change reset as the mine provider.
        /// </summary>
        public void SetWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            PrepareWorkProgress(workType);
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        public void ClearWorkProgress()
        {
            progressWorkType = null;
            accumulatedLaborMinutes = 0f;
        }

        public void RestoreWorkProgress(VillageWorkType workType, float laborMinutes)
        {
            progressWorkType = workType;
            accumulatedLaborMinutes = Mathf.Max(0f, laborMinutes);
        }

        /// <summary>
        /// Same cascade as the mine offer: a side pose when tool contact is known, otherwise or on
        /// failure the perimeter around the interaction point, tree or this object.
        /// </summary>
        private bool TryResolveWorkPose(VillagerBrain2D worker, Vector2 workerPosition, out Vector2 position, out Vector2 facing)
        {
            VillagerSpriteAnimator2D animator = worker != null ? worker.GetComponent<VillagerSpriteAnimator2D>() : null;
            if (interactionPoint == null || animator == null || !animator.TryGetSideToolContactFromFeet(VillageWorkType.ChopWood, out Vector2 toolContact))
            {
                Vector2 fallbackTarget = interactionPoint != null ? interactionPoint.Position : (Vector2)(tree != null ? tree.transform.position : transform.position);
                return TryResolveFallbackPose(worker, fallbackTarget, workerPosition, out position, out facing);
            }
            if (VillageWorkPoseUtility.TryResolveSidePose(
                    interactionPoint.Position,
                    toolContact,
                    animator.FootOffsetFromRoot,
                    workerPosition,
                    navigationGrid,
                    approachSearchRadiusCells,
                    out position,
                    out facing,
                    candidate => IsPoseAvailable(worker, candidate)))
            {
                return true;
            }
            return TryResolveFallbackPose(worker, interactionPoint.Position, workerPosition, out position, out facing);
        }

        /// <summary>
        /// Same perimeter search as the mine provider but with its own fixed values.
        /// </summary>
        private bool TryResolveFallbackPose(VillagerBrain2D worker, Vector2 target, Vector2 workerPosition, out Vector2 position, out Vector2 facing)
        {
            return VillageWorkPoseUtility.TryResolvePerimeterPose(
                target,
                new Vector2(0.2f, 0.2f),
                0.65f,
                0.7f,
                workerPosition,
                navigationGrid,
                approachSearchRadiusCells,
                out position,
                out facing,
                candidate => IsPoseAvailable(worker, candidate));
        }

        private bool IsPoseAvailable(VillagerBrain2D worker, Vector2 position)
        {
            return workBoard == null || workBoard.IsWorkPoseAvailable(worker, position);
        }

        /// <summary>
        /// Axe impacts play at the holder's position, and only for ChopWood impacts while the tree
        /// still stands.
        /// </summary>
        private void HandleWorkImpact(VillageWorkType workType)
        {
            if (workType != VillageWorkType.ChopWood
                || reservedBy == null
                || tree == null
                || !tree.IsStanding)
            {
                return;
            }
            tree.PlayAxeImpact(reservedBy.transform.position);
        }

        /// <summary>
        /// Unsubscribes from the stored animator before dropping it, so later impacts from that
        /// worker no longer reach this tree.
        /// </summary>
        private void ClearReservation()
        {
            tree?.ReleaseWork(reservedBy);
            if (reservedAnimator != null)
            {
                reservedAnimator.WorkImpact -= HandleWorkImpact;
            }
            reservedAnimator = null;
            reservedBy = null;
        }

        private void PrepareWorkProgress(VillageWorkType workType)
        {
            if (progressWorkType == workType)
            {
                return;
            }
            progressWorkType = workType;
            accumulatedLaborMinutes = 0f;
        }

        private static string ResolveResidentId(VillagerBrain2D worker)
        {
            VillageResident2D resident = worker != null ? worker.GetComponent<VillageResident2D>() : null;
            return resident != null ? resident.EnsureIdentity() : string.Empty;
        }

        /// <summary>
        /// Same lazy wiring and one-time registration as the mine provider.
        /// </summary>
        private void Register()
        {
            if (tree == null)
            {
                tree = GetComponent<TreeResource2D>();
            }
            if (interactionPoint == null)
            {
                interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
            }
            if (workBoard == null)
            {
                workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            }
            if (navigationGrid == null)
            {
                navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
            if (!registered && workBoard != null)
            {
                workBoard.Register(this);
                registered = true;
            }
        }
    }
}
