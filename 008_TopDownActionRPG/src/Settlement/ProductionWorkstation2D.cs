/*
 * Runs a village production station. One primary workstation per placed building owns the shared
 * ProductionQueue, the recipe list and the worker reservations, and sibling workstations forward
 * their calls to it through Authority. Players queue orders through the interaction panel, and
 * TickTimed advances timed recipes. Villagers find work through TryGetOffer, claim it with
 * TryReserve, then call TryAddLabor repeatedly to push labor minutes into the head batch until it
 * completes. Each reservation records the order id and batch it was taken against and stops being
 * valid once the queue head changes. Queue state is saved per station id and merged into the
 * primary's queue on restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Production;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class ProductionWorkstation2D : MonoBehaviour, IInteractable2D, IVillageWorkProvider,
        IVariableVillageWorkPoseProvider, IPersistentVillageWorkProvider, IVillageWorkProgressSource,
        IContinuousVillageWorkProvider, IProductionRecipeSource, IProductionInventory
    {
        /// <summary>
        /// Cached settlement used to cap and record cook and production labor. It is null until the
        /// scene search finds one.
        /// </summary>
        private VillageDailyWorkSettlement2D cachedDaily;
        private float nextDailyLookupAt;
        private VillageDailyWorkSettlement2D Daily
        {
            get
            {
                // While nothing is cached, the scene search runs at most once per unscaled second,
                // so a missing settlement object is not searched for every frame. Unscaled time
                // keeps this throttle running while time scale is zero.
                if (cachedDaily == null && Time.unscaledTime >= nextDailyLookupAt)
                {
                    cachedDaily = FindAnyObjectByType<VillageDailyWorkSettlement2D>();
                    nextDailyLookupAt = Time.unscaledTime + 1f;
                }
                return cachedDaily;
            }
        }
        /// <summary>
        /// Holds every enabled workstation, primary or not. Filtering happens when the set is read,
        /// not when stations are added.
        /// </summary>
        private static readonly HashSet<ProductionWorkstation2D> activeStations = new HashSet<ProductionWorkstation2D>();
        /// <summary>
        /// Lazy filter that runs again on each enumeration. It drops destroyed, disabled and
        /// non-primary stations and those whose building is not operational.
        /// </summary>
        public static IEnumerable<ProductionWorkstation2D> ActiveStations =>
            activeStations.Where(x => x != null && x.isActiveAndEnabled && x.IsPrimary && x.IsConstructionReady);
        /// <summary>
        /// Allocation-free form of ActiveStations. It clears the caller's list first, then applies
        /// the same filter.
        /// </summary>
        public static void CollectActiveStations(List<ProductionWorkstation2D> destination)
        {
            destination.Clear();
            foreach (var station in activeStations)
                if (station != null && station.isActiveAndEnabled && station.IsPrimary && station.IsConstructionReady)
                    destination.Add(station);
        }
        /// <summary>
        /// Empties the static set at subsystem registration, so stations from an earlier play
        /// session are not carried into the next one when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetRegistry() => activeStations.Clear();

        /// <summary>
        /// Used in StationId for save matching. It also elects the primary: the ordinally smallest
        /// key in a building wins.
        /// </summary>
        [SerializeField] private string stationKey = "main";
        [SerializeField] private ProductionFacilityDefinition facilityDefinition;
        [SerializeField] private ProductionRecipeDefinition[] recipes = Array.Empty<ProductionRecipeDefinition>();
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private TopDownActionRPG.Combat.DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private VillageInteractionPoint2D interactionPoint;
        [SerializeField, Min(1)] private int approachSearchRadiusCells = 2;
        [SerializeField, Min(0.1f)] private float workPoseClearance = 0.42f;
        private ProductionQueue queue;
        /// <summary>
        /// Restored orders keyed by saved station id. When several saved stations map to the same
        /// primary, their orders are merged into one queue.
        /// </summary>
        private readonly Dictionary<string, List<ProductionOrder>> restoredSources = new Dictionary<string, List<ProductionOrder>>();
        /// <summary>
        /// Restored pause flags keyed by saved station id. The queue is paused if any of them is
        /// true.
        /// </summary>
        private readonly Dictionary<string, bool> restoredPauseSources = new Dictionary<string, bool>();
        /// <summary>
        /// The last inventory passed to TryQueue or TryCompleteQueuedOrder. When set, it takes
        /// precedence over the work board's stockpile.
        /// </summary>
        private ItemInventory2D explicitInventory;
        private bool registered;
        private ProductionWorkstation2D cachedAuthority;
        private ProductionFacilityDefinition cachedFacility;
        private ProductionRecipeDefinition[] cachedRecipes;
        /// <summary>
        /// Zero means no explicit limit, and MaxConcurrentWorkers then falls back to the facility
        /// capacity.
        /// </summary>
        private int workerLimit;
        private VillageWorkforceManager2D workforce;
        /// <summary>
        /// Unscaled time after which CanStaffRecipe recomputes qualifiedLevel. Zero forces a
        /// recompute.
        /// </summary>
        private float nextCapabilityRefresh;
        /// <summary>
        /// Highest labor level, from 0 to 4, that any worker assigned to the required role was last
        /// found to meet.
        /// </summary>
        private int qualifiedLevel;
        /// <summary>
        /// Elects the primary as the workstation with the ordinally smallest stationKey among all
        /// ProductionWorkstation2D under the same PlacedBuilding2D, inactive ones included. With
        /// keys "main" and "oven", "main" wins. Without a building the station is its own
        /// authority, and that result is not cached. Configure clears the cache.
        /// </summary>
        public ProductionWorkstation2D Authority
        {
            get
            {
                if (cachedAuthority != null) return cachedAuthority;
                var building = GetComponentInParent<PlacedBuilding2D>();
                if (building == null) return this;
                return cachedAuthority = building.GetComponentsInChildren<ProductionWorkstation2D>(true).OrderBy(x => x.stationKey, StringComparer.Ordinal).FirstOrDefault() ?? this;
            }
        }
        public bool IsPrimary => Authority == this;
        /// <summary>
        /// A station with no parent building counts as ready.
        /// </summary>
        public bool IsConstructionReady => GetComponentInParent<PlacedBuilding2D>()?.IsOperational ?? true;
        public ProductionFacilityDefinition FacilityDefinition
        {
            get
            {
                // Resolution order: the improvement's completed facility, which is never cached,
                // then the cached value, then this station's own serialized definition, then the
                // first non-null definition among sibling workstations in stationKey order.
                if (!IsPrimary) return Authority.FacilityDefinition;
                var improvement = GetComponentInParent<BuildingImprovement2D>();
                if (improvement?.IsImproved == true && improvement.CompletedDefinition.facility != null)
                    return improvement.CompletedDefinition.facility;
                if (cachedFacility != null) return cachedFacility;
                if (facilityDefinition != null) return cachedFacility = facilityDefinition;
                var building = GetComponentInParent<PlacedBuilding2D>();
                return cachedFacility = building == null ? null : building.GetComponentsInChildren<ProductionWorkstation2D>(true)
                    .OrderBy(workstation => workstation.stationKey, StringComparer.Ordinal)
                    .Select(workstation => workstation.facilityDefinition)
                    .FirstOrDefault(definition => definition != null);
            }
        }
        public VillageLaborRole RequiredWorkerRole => FacilityDefinition != null ? FacilityDefinition.WorkerRole : VillageLaborRole.None;
        public int FacilityWorkerCapacity => FacilityDefinition != null ? FacilityDefinition.MaxConcurrentWorkers : 1;
        /// <summary>
        /// Example: with a capacity of 3, a limit of 0 gives 3, a limit of 2 gives 2 and a limit of
        /// 5 gives 3.
        /// </summary>
        public int MaxConcurrentWorkers => Mathf.Clamp(workerLimit <= 0 ? FacilityWorkerCapacity : workerLimit, 1, FacilityWorkerCapacity);
        /// <summary>
        /// True when at least one recipe is active work that accepts villager contributions.
        /// </summary>
        public bool RequiresWorkers => Recipes.Any(recipe => recipe != null && recipe.ProcessKind == ProductionProcessKind.ActiveWork && (recipe.Contributors & WorkContributorKind.Villager) != 0);
        public int CurrentWorkerCount
        {
            get
            {
                // Only reserved workers who are working on this provider, are not on a meal break
                // and stand at their work position are counted. A reservation alone does not
                // count.
                if (!IsPrimary) return Authority.CurrentWorkerCount;
                PruneReservations();
                return workerReservations.Keys.Count(w => w != null && ReferenceEquals(w.CurrentWorkProvider, this)
                    && w.State == VillagerActivityState.Working && !w.IsOnMealBreak
                    && w.CurrentWorkPosition is { } a && w.IsAtWorkPosition(a));
            }
        }
        /// <summary>
        /// Reads the primary's reservations directly, so every sibling reports the same answer.
        /// </summary>
        public bool WorkersOnMealBreak => Authority.workerReservations.Keys.Any(w => w != null && w.IsOnMealBreak);
        public ProductionQueue Queue
        {
            get
            {
                // The queue exists only on the primary and is created on first access. The station
                // passes itself for both constructor parameters. CanStaffRecipe gates automatic
                // scheduling of active-work recipes. The completion handler is attached once, when
                // the queue is created.
                if (!IsPrimary) return Authority.Queue;
                if (queue == null)
                {
                    queue = new ProductionQueue(this, this) { AutomaticScheduling = true, CanStartRecipe = CanStaffRecipe };
                    queue.BatchCompleted += OnBatchCompleted;
                }
                return queue;
            }
        }
        /// <summary>
        /// Precedence on the primary: an improved building uses the facility's recipe list
        /// unfiltered and uncached. Otherwise it uses the cached non-null facility recipes. Without
        /// a facility it uses the distinct non-null recipes of every sibling workstation, rebuilt
        /// on each call. Without a building it uses the station's own array.
        /// </summary>
        public IReadOnlyList<ProductionRecipeDefinition> Recipes => IsPrimary
            ? (GetComponentInParent<BuildingImprovement2D>()?.IsImproved == true && FacilityDefinition != null
                ? FacilityDefinition.Recipes
                : cachedRecipes ?? (FacilityDefinition != null
                    ? cachedRecipes = FacilityDefinition.Recipes.Where(recipe => recipe != null).ToArray()
                    : GetComponentInParent<PlacedBuilding2D>() != null
                        ? GetComponentInParent<PlacedBuilding2D>()
                            .GetComponentsInChildren<ProductionWorkstation2D>(true)
                            .SelectMany(x => x.recipes)
                            .Where(x => x != null)
                            .Distinct()
                            .ToArray()
                        : recipes))
            : Authority.Recipes;

        public UnityEngine.Object Owner => this;
        public Transform InteractionTransform => interactionPoint != null ? interactionPoint.transform : transform;
        public int InteractionPriority => 24;
        public bool HasQueuedOrder => Queue.Head != null;
        public ProductionRecipeDefinition QueuedRecipe => FindRecipe(Queue.Head?.recipeId);
        /// <summary>
        /// Example: 30 of 120 required minutes gives 0.25. The result is clamped to the range 0 to
        /// 1, and it is 0 when no batch has started.
        /// </summary>
        public float ProgressNormalized => Queue.Head?.batch is { } b ? Mathf.Clamp01((float)(b.progressMinutes / b.requiredMinutes)) : 0;
        /// <summary>
        /// Saved queues are matched by this id. Without a building instance id, the world position
        /// is rounded to hundredths: position (1.234, -5.678) with key "main" gives
        /// "world:123:-568:main".
        /// </summary>
        public string StationId => (GetComponentInParent<PlacedBuilding2D>() is { } b && !string.IsNullOrWhiteSpace(b.InstanceId)
            ? b.InstanceId : $"world:{Mathf.RoundToInt(transform.position.x * 100f)}:{Mathf.RoundToInt(transform.position.y * 100f)}") + ":" + stationKey;
        public string WorkTargetId => $"production:{StationId}";
        public VillageWorkType? ProgressWorkType => QueuedRecipe?.WorkType;
        public float AccumulatedLaborMinutes => (float)(Queue.Head?.batch?.progressMinutes ?? 0);
        /// <summary>
        /// Before a batch exists, this falls back to the queued recipe's LaborMinutes, and to 0
        /// when nothing is queued.
        /// </summary>
        public float RequiredLaborMinutes => (float)(Queue.Head?.batch?.requiredMinutes ?? QueuedRecipe?.LaborMinutes ?? 0);
        public string AssignedResidentId
        {
            get
            {
                // Reports the reserved worker whose resident identity sorts first ordinally, or an
                // empty string when there are no reservations.
                if (!IsPrimary) return Authority.AssignedResidentId;
                PruneReservations();
                var worker = workerReservations.Keys
                    .OrderBy(candidate => candidate.GetComponent<VillageResident2D>()?.EnsureIdentity(), StringComparer.Ordinal)
                    .FirstOrDefault();
                return worker == null ? string.Empty : worker.GetComponent<VillageResident2D>()?.EnsureIdentity() ?? string.Empty;
            }
        }
        public ProductionStatus Status => Queue.EvaluateStatus();
        public bool ProductionPaused => Queue.IsPaused;
        /// <summary>
        /// A retired station refuses new queueing and policy changes, and on restore it keeps only
        /// orders that are already in progress.
        /// </summary>
        public bool IsRetired => GetComponentInParent<PlacedBuilding2D>()?.Definition?.BuildingId == "building_seed_nursery";
        /// <summary>
        /// Earned labor is flushed only when moving from running to paused. Pausing then drops
        /// every reservation, so workers must reserve again after resuming.
        /// </summary>
        public void SetProductionPaused(bool paused)
        {
            if (paused && !Queue.IsPaused)
                foreach (var worker in Authority.workerReservations.Keys.ToArray())
                    worker?.FlushEarnedLabor();
            Queue.IsPaused = paused;
            if (paused) Authority.workerReservations.Clear();
        }
        /// <summary>
        /// Treats target as a stock level for the first output. A target of 10 with 4 stored sets a
        /// fixed quantity of 6; with 12 stored it sets 0. Disabling sets 0. The recipe must have at
        /// least one output.
        /// </summary>
        public bool SetProductPolicy(ProductionRecipeDefinition recipe, bool enabled, int target)
        {
            if (IsRetired || !IsConstructionReady || recipe == null || !Recipes.Contains(recipe)) return false;
            return Queue.SetFixedQuantity(recipe.RecipeId, enabled ? Mathf.Max(0, target - GetStoredCount(recipe.Outputs[0].item.ItemId)) : 0);
        }
        public bool AdjustProductionQuantity(ProductionRecipeDefinition recipe, int delta)
        {
            if (IsRetired || !IsConstructionReady || recipe == null || !Recipes.Contains(recipe)) return false;
            // Increases require research to be unlocked, but decreases are allowed so orders for
            // locked recipes can still be reduced.
            if (delta >= 0 && !recipe.IsResearchUnlocked) return false;
            return Queue.AdjustFixedQuantity(recipe.RecipeId, delta);
        }
        /// <summary>
        /// Timed recipes can always start. Active-work recipes start only if some assigned worker
        /// reaches the recipe's MinimumLaborLevel. The level is recomputed at most every 0.5
        /// unscaled seconds, and each worker's check starts above the level already found, so
        /// levels that are already known are skipped.
        /// </summary>
        private bool CanStaffRecipe(string recipeId)
        {
            var recipe = FindRecipe(recipeId);
            if (recipe == null) return false;
            if (recipe.ProcessKind == ProductionProcessKind.Timed) return true;
            if (Time.unscaledTime >= nextCapabilityRefresh)
            {
                nextCapabilityRefresh = Time.unscaledTime + 0.5f;
                // The scene search runs only while the field holds no reference at all.
                if (ReferenceEquals(workforce, null)) workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
                qualifiedLevel = 0;
                if (workforce != null)
                    foreach (var worker in workforce.GetWorkersSnapshot())
                        if (worker != null && worker.IsAssignedTo(RequiredWorkerRole))
                            for (int level = qualifiedLevel + 1; level <= 4; level++)
                                if (ProfessionCapability.Meets(worker, RequiredWorkerRole, level)) qualifiedLevel = level;
            }
            return qualifiedLevel >= recipe.MinimumLaborLevel;
        }

        /// <summary>
        /// Written on the primary because the queue's CanStartRecipe callback is bound to the
        /// primary instance.
        /// </summary>
        public void InvalidateStaffingCache() => Authority.nextCapabilityRefresh = 0f;

        private void Awake() => ResolveReferences();
        /// <summary>
        /// Registration with the work board happens only in play mode.
        /// </summary>
        private void OnEnable() { activeStations.Add(this); if (Application.isPlaying) Register(); }
        /// <summary>
        /// Disabling unregisters from the board and drops all reservations held here.
        /// </summary>
        private void OnDisable() { activeStations.Remove(this); if (registered && workBoard != null) workBoard.Unregister(this); registered = false; workerReservations.Clear(); }

        /// <summary>
        /// Runtime setup. A blank key becomes "main". The authority, facility and recipe caches are
        /// cleared so they are resolved again from the new values.
        /// </summary>
        public void Configure(string stableStationKey, ProductionRecipeDefinition[] availableRecipes,
            VillageWorkBoard2D board = null, TopDownActionRPG.Combat.DynamicNavigationGrid2D grid = null,
            VillageInteractionPoint2D target = null, ProductionFacilityDefinition facility = null)
        {
            stationKey = string.IsNullOrWhiteSpace(stableStationKey) ? "main" : stableStationKey;
            recipes = availableRecipes ?? Array.Empty<ProductionRecipeDefinition>();
            facilityDefinition = facility;
            cachedRecipes = null;
            cachedAuthority = null;
            cachedFacility = null;
            workBoard = board;
            navigationGrid = grid;
            interactionPoint = target;
            if (Application.isPlaying) Register();
        }

        public InteractionOption GetInteraction(PlayerInteractor2D interactor) =>
            new InteractionOption(GameLocalization.Get("production.manage"), IsConstructionReady && Recipes.Count > 0);

        public bool TryInteract(PlayerInteractor2D interactor)
        {
            if (!IsConstructionReady) return false;
            // The panel is opened on the primary, so siblings edit the shared queue.
            ProductionPanel2D.Open(Authority);
            return true;
        }

        public bool TryQueue(ProductionRecipeDefinition recipe, ItemInventory2D inventory) => TryQueue(recipe, 1, inventory);
        /// <summary>
        /// Checks readiness and retirement before forwarding to the primary. The inventory is
        /// remembered for later exchanges. The recipe must belong to Recipes.
        /// </summary>
        public bool TryQueue(ProductionRecipeDefinition recipe, int quantity, ItemInventory2D inventory = null)
        {
            if (!IsConstructionReady || IsRetired) return false;
            if (!IsPrimary) return Authority.TryQueue(recipe, quantity, inventory);
            if (inventory != null) explicitInventory = inventory;
            return recipe != null && Recipes.Contains(recipe) && Queue.Enqueue(recipe.RecipeId, quantity);
        }
        public ProductionBatch CreateBatch(string recipeId)
        {
            // Returns null for unknown or research-locked recipes.
            var recipe = FindRecipe(recipeId); return recipe != null && recipe.IsResearchUnlocked ? recipe.CreateBatch() : null;
        }
        public ProductionRecipeDefinition FindRecipe(string id) => string.IsNullOrEmpty(id) ? null : Recipes.FirstOrDefault(x => x != null && x.RecipeId == id);

        /// <summary>
        /// Food accounting stamps inputs, when an inventory exists, and always stamps outputs,
        /// before any resolution. The exchange fails if there is no inventory or any amount fails
        /// to resolve. Otherwise the commit action is handed to the inventory's own exchange.
        /// </summary>
        public bool TryExchange(IReadOnlyList<ProductionAmount> inputs, IReadOnlyList<ProductionAmount> outputs, Action commit)
        {
            var inv = ResolveInventory();
            if (inv != null) Food.FoodProductionAccounting.StampInputs(inv, inputs);
            Food.FoodProductionAccounting.StampOutputs(outputs);
            return inv != null && TryResolveAmounts(inputs, out var toConsume) && TryResolveAmounts(outputs, out var produced)
                && inv.TryExchange(toConsume, produced, commit);
        }
        public int GetStoredCount(string itemId) { var inv = ResolveInventory(); var item = ResolveItem(itemId); return inv != null && item != null ? inv.GetCount(item) : 0; }
        /// <summary>
        /// Clamps the limit to between 1 and the capacity, then drops reservations beyond it,
        /// keeping workers in ordinal identity order. A limit of 1 with three reserved workers
        /// keeps only the first. It always returns true.
        /// </summary>
        public bool SetWorkerLimit(int limit)
        {
            if (!IsPrimary) return Authority.SetWorkerLimit(limit);
            workerLimit = Mathf.Clamp(limit, 1, FacilityWorkerCapacity); PruneReservations();
            foreach (var worker in workerReservations.Keys.Where(candidate => candidate != null)
                .OrderBy(candidate => candidate.GetComponent<VillageResident2D>()?.EnsureIdentity(), StringComparer.Ordinal)
                .Skip(workerLimit).ToArray()) workerReservations.Remove(worker);
            return true;
        }
        /// <summary>
        /// Fails the whole list on any null or non-positive amount or unknown item. Amounts with
        /// lots become one entry per unexpired lot with positive quantity, and the amount's own
        /// quantity is ignored. Five flour in lots of 3 (unexpired) and 2 (expired) resolves to 3.
        /// Amounts without lots get expiry day 0.
        /// </summary>
        private bool TryResolveAmounts(IReadOnlyList<ProductionAmount> amounts, out ItemAmount[] resolved)
        {
            var result = new List<ItemAmount>();
            ProductionCatalog.Load();
            foreach (var a in amounts ?? Array.Empty<ProductionAmount>())
            {
                if (a == null || a.quantity <= 0) { resolved = null; return false; }
                var item = ResolveItem(a.itemId);
                if (item == null) { resolved = null; return false; }
                if (a.lots is { Count: > 0 })
                    foreach (var l in a.lots)
                        if (l.quantity > 0 && !Food.FoodStorage.Expired(l.expiresOnDay))
                            result.Add(new ItemAmount(item, l.quantity, l.expiresOnDay));
                if (a.lots == null || a.lots.Count == 0)
                    result.Add(new ItemAmount(item, a.quantity, 0));
            }
            resolved = result.ToArray(); return true;
        }

        /// <summary>
        /// Primary only. Expired inputs are discarded first, and a head batch with expired inputs
        /// blocks everything else. Scheduling runs before the pause check, so the head can change
        /// even while paused.
        /// </summary>
        public void TickTimed(float minutes)
        {
            if (!IsPrimary) return;
            Food.FoodProductionAccounting.DiscardExpired(this);
            if (Food.FoodProductionAccounting.HasExpiredInputs(Queue.Head?.batch)) return;
            Queue.Schedule();
            if (Queue.IsPaused) return;
            var head = Queue.Head?.orderId;
            // The process kind comes from the started batch, or from the queued recipe when no
            // batch exists.
            if ((Queue.Head?.batch?.processKind ?? QueuedRecipe?.ProcessKind) == ProductionProcessKind.Timed)
                Queue.Advance(ProductionProcessKind.Timed, minutes);
            // A finished batch completes here only when no worker holds a reservation.
            if (Queue.Head?.paused == false && Queue.Head.batch is { } timed
                && timed.progressMinutes >= timed.requiredMinutes && workerReservations.Count == 0)
                Queue.CompleteHead();
            // A new head order makes every reservation, which was tied to the old order, stale.
            if (Queue.Head?.orderId != head) workerReservations.Clear();
        }

        /// <summary>
        /// Only the primary makes offers. Worker capability is checked only before a batch starts,
        /// so once work has begun any worker in the right role may continue it. Cook recipes also
        /// need the daily settlement to allow this worker more than zero labor. The QueuedRecipe
        /// null test comes before the Queue.Head reads that follow it.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager,
            ItemInventory2D stockpile, Vector2 workerPosition, out VillageWorkOffer offer)
        {
            offer = default;
            Queue.Schedule();
            if (Queue.IsPaused || Status != ProductionStatus.Queued && Status != ProductionStatus.Working) return false;
            if (!IsConstructionReady || !IsPrimary || villager == null || worker == null
                || !worker.IsAssignedTo(RequiredWorkerRole) || QueuedRecipe == null || Queue.Head.paused
                || (Queue.Head.batch == null && !ProfessionCapability.Meets(worker, RequiredWorkerRole, QueuedRecipe.MinimumLaborLevel))
                || !villager.CanPerform(QueuedRecipe.WorkType)
                || (QueuedRecipe.WorkType == VillageWorkType.Cook
                    && Daily is { } kitchenDaily
                    && kitchenDaily.LimitProductionLabor(worker, QueuedRecipe.WorkType, 1f) <= 0f)) return false;
            PruneReservations();
            // Stops duplicate reservations by one worker and caps reservations at
            // MaxConcurrentWorkers.
            if (workerReservations.ContainsKey(worker) || workerReservations.Count >= MaxConcurrentWorkers) return false;
            // When no batch has started, a preview batch is built only to check its kind, progress
            // and contributors. It is not stored.
            var effective = Queue.Head.batch ?? QueuedRecipe.CreateBatch();
            if (Food.FoodProductionAccounting.HasExpiredInputs(effective)) return false;
            if (effective == null || effective.processKind != ProductionProcessKind.ActiveWork || effective.progressMinutes >= effective.requiredMinutes
                || (effective.contributors & WorkContributorKind.Villager) == 0) return false;
            // Before the first batch starts, the inventory must be able to cover the recipe's
            // inputs.
            if (Queue.Head.batch == null && (ResolveInventory() == null || !ResolveInventory().CanConsume(QueuedRecipe.Inputs))) return false;

            // Default pose is one unit below the target, facing up. It is replaced by whichever
            // pose search succeeds.
            Vector2 target = interactionPoint != null ? interactionPoint.Position : (Vector2)transform.position; Vector2 workPosition = target + Vector2.down; Vector2 facing = Vector2.up;
            // With an interaction point and an animator tool contact, a side pose is tried first,
            // using the cook contact for cooking and the furniture contact for everything else.
            // Otherwise, or when it fails, the perimeter fallback is used. The offer is refused if
            // neither search succeeds.
            if (interactionPoint != null && worker != null && worker.TryGetComponent<VillagerSpriteAnimator2D>(out var animator)
                && animator.TryGetSideToolContactFromFeet(QueuedRecipe.WorkType == VillageWorkType.Cook ? VillageWorkType.Cook : VillageWorkType.MakeFurniture, out var contactByFeet))
            {
                if (!VillageWorkPoseUtility.TryResolveSidePose(target, contactByFeet, animator.FootOffsetFromRoot, workerPosition, navigationGrid, approachSearchRadiusCells, out workPosition, out facing, candidate => IsPoseAvailable(worker, candidate))
                    && !TryResolveFallbackPose(worker, target, workerPosition, out workPosition, out facing)) return false;
            }
            else if (!TryResolveFallbackPose(worker, target, workerPosition, out workPosition, out facing)) return false;
            offer = new VillageWorkOffer(this, QueuedRecipe.WorkType, workPosition, facing, QueuedRecipe.WorkPriority, RequiredLaborMinutes);
            return true;
        }

        /// <summary>
        /// Queue.Prepare runs last, so the head is prepared only after every other check passes.
        /// The reservation then captures the order id and the batch present after Prepare.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (!IsPrimary) return Authority.TryReserve(worker, offer);
            PruneReservations();
            if (worker == null || !worker.IsAssignedTo(RequiredWorkerRole) || workerReservations.ContainsKey(worker) || workerReservations.Count >= MaxConcurrentWorkers || Queue.Head == null
                || (Queue.Head.batch == null && !ProfessionCapability.Meets(worker, RequiredWorkerRole, QueuedRecipe.MinimumLaborLevel)) || !ReferenceEquals(offer.Provider, this)
                || offer.WorkType != QueuedRecipe?.WorkType || !IsPoseAvailable(worker, offer.Position) || !Queue.Prepare()) return false;
            workerReservations.Add(worker, new WorkerReservation { OrderId = Queue.Head.orderId, Batch = Queue.Head.batch });
            return true;
        }

        /// <summary>
        /// The stockpile argument is unused. The reservation must point to the same batch object as
        /// the head, so a replaced or missing batch invalidates it.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile) =>
            !Queue.IsPaused && worker != null && worker.IsAssignedTo(RequiredWorkerRole) && workerReservations.TryGetValue(worker, out var r)
            && Queue.Head?.orderId == r.OrderId && r.Batch != null && ReferenceEquals(r.Batch, Queue.Head?.batch)
            && Queue.Head?.paused == false && ReferenceEquals(offer.Provider, this) && offer.WorkType == QueuedRecipe?.WorkType;

        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile) =>
            IsReservationValid(worker, offer, stockpile) && TryCompleteQueuedOrder(stockpile);
        /// <summary>
        /// Steps: eligibility, no expired inputs, valid reservation, then labor is capped by the
        /// daily settlement. The batch id is assigned on first labor because OnBatchCompleted
        /// ignores batches without one. Only the minutes AdvanceHead actually added are credited.
        /// With allowCompletion false, progress may reach the requirement while completion is left
        /// to a later call. Reservations are cleared on completion or a head change.
        /// </summary>
        public bool TryAddLabor(VillagerBrain2D worker, VillageWorkOffer currentOffer, float laborMinutes, bool allowCompletion, out bool completed)
        {
            completed = false;
            if (!VillageWorkEligibility.CanContribute(worker, currentOffer.Position)) return false;
            if (Food.FoodProductionAccounting.HasExpiredInputs(Queue.Head?.batch)) return false;
            if (!IsReservationValid(worker, currentOffer, ResolveInventory())) return false;
            var head = Queue.Head.orderId; var batch = Queue.Head.batch; batch.batchId ??= System.Guid.NewGuid().ToString("N");
            var daily = Daily; laborMinutes = daily != null ? daily.LimitProductionLabor(worker, currentOffer.WorkType, laborMinutes) : laborMinutes;
            double before = batch.progressMinutes;
            double added = Queue.AdvanceHead(ProductionProcessKind.ActiveWork, laborMinutes, WorkContributorKind.Villager, false, out completed);
            if (added > 0)
            {
                // Labor is credited per resident id. Workers without a VillageResident2D or an id
                // add progress without being credited.
                string id = worker.GetComponent<VillageResident2D>()?.ResidentId;
                if (!string.IsNullOrEmpty(id))
                {
                    batch.laborContributors ??= new List<ProductionContribution>();
                    var contribution = batch.laborContributors.FirstOrDefault(c => c.residentId == id);
                    if (contribution == null) batch.laborContributors.Add(contribution = new ProductionContribution { residentId = id });
                    contribution.minutes += added;
                }
            }
            if (allowCompletion && batch.progressMinutes >= batch.requiredMinutes) completed = Queue.CompleteHead();
            daily?.RecordProductionLabor(worker, currentOffer.WorkType, (float)added);
            if (completed || Queue.Head?.orderId != head) workerReservations.Clear();
            return added > 0 || completed;
        }

        public bool TryCompleteQueuedOrder(ItemInventory2D inventory)
        {
            // A supplied inventory is remembered before completing, so the completion exchange
            // uses it.
            if (inventory != null) explicitInventory = inventory;
            var done = Queue.CompleteHead();
            if (done) workerReservations.Clear();
            return done;
        }

        /// <summary>
        /// Residents who gave at least the lesser of 10 minutes and 10% of the required minutes get
        /// an achievement. With 60 required minutes the threshold is 6; with 300 it is 10.
        /// </summary>
        private void OnBatchCompleted(string recipeId, ProductionBatch batch)
        {
            var recipe = FindRecipe(recipeId);
            if (recipe == null || batch.laborContributors == null || string.IsNullOrEmpty(batch.batchId)) return;
            foreach (var contribution in batch.laborContributors)
                if (contribution.minutes >= Math.Min(10.0, batch.requiredMinutes * 0.1))
                    VillageMood.Achievement(contribution.residentId, batch.batchId, recipeId, recipe.MinimumLaborLevel);
        }
        public void Release(VillagerBrain2D worker) => workerReservations.Remove(worker);

        /// <summary>
        /// Only reserved workers with an animator get an alternate pose, and only when an
        /// interaction point exists. The search looks on the side opposite the current offer
        /// position.
        /// </summary>
        public bool TryGetAlternateWorkPose(VillagerBrain2D worker, VillageWorkOffer currentOffer, Vector2 workerPosition, out Vector2 position, out Vector2 facingDirection)
        {
            position = default; facingDirection = default;
            if (workerReservations.ContainsKey(worker) && interactionPoint != null && worker != null && worker.TryGetComponent<VillagerSpriteAnimator2D>(out var animator))
                if (animator.TryGetSideToolContactFromFeet(currentOffer.WorkType == VillageWorkType.Cook ? VillageWorkType.Cook : VillageWorkType.MakeFurniture, out var contact))
                    return VillageWorkPoseUtility.TryResolveOppositeSidePose(interactionPoint.Position, contact, animator.FootOffsetFromRoot, currentOffer.Position, navigationGrid, approachSearchRadiusCells, out position, out facingDirection, candidate => IsPoseAvailable(worker, candidate));
            return false;
        }

        /// <summary>
        /// Searches around the building collider's bounds, or around a 0.35 by 0.25 half-size box
        /// at the target when there is no collider. The center is shifted by the worker's
        /// navigation body offset. Clearance is at least 0.1 plus one grid cell: 0.42 with a 0.5
        /// cell gives 0.92.
        /// </summary>
        private bool TryResolveFallbackPose(VillagerBrain2D worker, Vector2 target, Vector2 workerPosition, out Vector2 position, out Vector2 facing)
        {
            var building = GetComponentInParent<PlacedBuilding2D>()?.GetComponent<BoxCollider2D>();
            Vector2 obstacleCenter = building != null ? (Vector2)building.bounds.center : target; var navigationAgent = worker.GetComponent<VillagerNavigationAgent2D>();
            Vector2 physicsCenter = obstacleCenter - (navigationAgent != null ? navigationAgent.NavigationBodyOffset : Vector2.zero);
            Vector2 extents = building != null ? (Vector2)building.bounds.extents : new Vector2(0.35f, 0.25f);
            return VillageWorkPoseUtility.TryResolvePerimeterPose(physicsCenter, extents, Mathf.Max(0.1f, workPoseClearance) + (navigationGrid != null ? navigationGrid.CellSize : 0f), 0.7f, workerPosition, navigationGrid, approachSearchRadiusCells, out position, out facing, candidate => IsPoseAvailable(worker, candidate));
        }
        /// <summary>
        /// A pose must be free on the work board and lie on a walkable grid cell at the worker's
        /// body-offset position. Without a grid, every free pose passes.
        /// </summary>
        private bool IsPoseAvailable(VillagerBrain2D worker, Vector2 position)
        {
            if (workBoard != null && !workBoard.IsWorkPoseAvailable(worker, position)) return false;
            Vector2 movementPosition = position + (worker.GetComponent<VillagerNavigationAgent2D>()?.NavigationBodyOffset ?? Vector2.zero);
            return navigationGrid == null || (navigationGrid.TryWorldToIndex(movementPosition, out var index) && navigationGrid.IsWalkable(index));
        }
        /// <summary>
        /// Can only raise progress, capped at the required minutes. With 20 of 60 minutes done, 80
        /// sets 60 and 10 leaves 20. It is ignored while paused, when no batch exists, or when the
        /// type differs.
        /// </summary>
        public void SetWorkProgress(VillageWorkType type, float minutes)
        {
            if (Queue.IsPaused || Queue.Head?.batch == null || Queue.Head.paused || QueuedRecipe?.WorkType != type) return;
            Queue.Head.batch.progressMinutes = Math.Max(Queue.Head.batch.progressMinutes, Math.Min(Queue.Head.batch.requiredMinutes, Math.Max(0, minutes)));
        }
        public void ClearWorkProgress() { }
        public void RestoreWorkProgress(VillageWorkType type, float minutes) => SetWorkProgress(type, minutes);

        /// <summary>
        /// Only the primary saves, and siblings return null. The saved worker limit is the
        /// effective MaxConcurrentWorkers, not the raw field.
        /// </summary>
        public Campaign.ProductionQueueState CaptureQueueState() =>
            IsPrimary ? new Campaign.ProductionQueueState { stationId = StationId, version = 5,
                productionPaused = Queue.IsPaused, orders = Queue.Capture(), materialReserves = Queue.CaptureMaterialReserves(),
                workerLimit = MaxConcurrentWorkers } : null;
        /// <summary>
        /// A state for any station in a building is merged into the primary. Versions below 2 carry
        /// one legacy recipe. Below 5, single-item orders are migrated using each recipe's
        /// LegacyOutputQuantity. Versions 4 and up carry the pause flag and material reserves, and
        /// versions 3 and up carry a worker limit.
        /// </summary>
        public bool RestoreQueueState(Campaign.ProductionQueueState state)
        {
            if (state == null || state.stationId != StationId) return false;
            var orders = new List<ProductionOrder>();
            if (state.version >= 2)
                orders.AddRange(state.orders ?? new List<ProductionOrder>());
            else if (!string.IsNullOrEmpty(state.recipeId))
            {
                var legacyBatch = Authority.CreateBatch(state.recipeId);
                // A legacy recipe with no batch available is kept as a paused order flagged for
                // unresolved payment, carrying its old progress.
                if (legacyBatch == null)
                    orders.Add(new ProductionOrder { recipeId = state.recipeId, remaining = 1, paused = true,
                        unresolvedLegacyPayment = true, legacyProgressMinutes = state.accumulatedLaborMinutes });
                else
                {
                    // For this legacy recipe, only inputs with the one listed item id stay in the
                    // rebuilt batch.
                    if (state.recipeId == "recipe_forge_sword") legacyBatch.inputs.RemoveAll(x => x.itemId != "material_iron_ingot");
                    legacyBatch.progressMinutes = Math.Min(legacyBatch.requiredMinutes, Math.Max(0, state.accumulatedLaborMinutes));
                    orders.Add(new ProductionOrder { recipeId = state.recipeId, remaining = 1, batch = legacyBatch });
                }
            }
            if (state.version < 5) orders = Authority.Queue.MigrateSingleItems(orders, id => Authority.FindRecipe(id)?.LegacyOutputQuantity ?? 1);
            // Retired stations keep only started or unresolved orders, each turned into a
            // non-policy fixed amount of 1.
            if (Authority.IsRetired) orders = orders.Where(order => order != null && (order.batch != null || order.unresolvedLegacyPayment))
                .Select(order => { var copy = order.Copy(); copy.isPolicy = false; copy.policyEnabled = false; copy.mode = ProductionOrderMode.FixedAmount; copy.remaining = 1; return copy; }).ToList();
            Authority.restoredSources[state.stationId] = orders;
            // The whole queue is rebuilt from every restored source in ordinal station-id order,
            // so restoring siblings one after another accumulates their orders.
            Authority.Queue.Restore(Authority.restoredSources.OrderBy(x => x.Key, StringComparer.Ordinal).SelectMany(x => x.Value));
            // Older saves take the pause flag from the first order. The queue is paused if any
            // restored source is paused.
            Authority.restoredPauseSources[state.stationId] = state.version >= 4 ? state.productionPaused : state.orders?.FirstOrDefault()?.paused == true;
            Authority.Queue.IsPaused = Authority.restoredPauseSources.Values.Any(paused => paused);
            if (state.version >= 3)
            {
                Authority.Queue.RestoreMaterialReserves(state.version >= 4 ? state.materialReserves : null);
                Authority.workerLimit = Mathf.Clamp(state.workerLimit <= 0 ? Authority.FacilityWorkerCapacity : state.workerLimit, 1, Authority.FacilityWorkerCapacity);
            }
            else
            {
                Authority.Queue.RestoreMaterialReserves(null);
                Authority.workerLimit = Authority.FacilityWorkerCapacity;
            }
            return true;
        }
        /// <summary>
        /// Call before restoring a save. Otherwise restoredSources from an earlier load are merged
        /// into the new queue. Primary only.
        /// </summary>
        public void ClearQueueForRestore()
        {
            if (!IsPrimary) return;
            Queue.Restore(null);
            Queue.IsPaused = false;
            Queue.RestoreMaterialReserves(null);
            workerLimit = FacilityWorkerCapacity;
            restoredSources.Clear();
            restoredPauseSources.Clear();
            workerReservations.Clear();
        }

        /// <summary>
        /// Only the primary is registered with the board, and only once until OnDisable resets the
        /// flag.
        /// </summary>
        private void Register() { ResolveReferences(); if (!registered && IsPrimary && workBoard != null) { workBoard.Register(this); registered = true; } }
        private void ResolveReferences()
        {
            if (workBoard == null) workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            if (navigationGrid == null) navigationGrid = FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
            if (interactionPoint == null) interactionPoint = GetComponentInChildren<VillageInteractionPoint2D>(true);
        }
        private ItemInventory2D ResolveInventory() { ResolveReferences(); return explicitInventory != null ? explicitInventory : workBoard != null ? workBoard.Stockpile : null; }
        /// <summary>
        /// Lookup order: the production catalog, then the campaign session, then the items named in
        /// this station's recipe inputs and outputs.
        /// </summary>
        private ItemDefinition ResolveItem(string itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return null;
            var catalog = ProductionCatalog.Load();
            var item = catalog != null ? catalog.FindItem(itemId) : null;
            if (item == null) item = Campaign.CampaignSession.FindItemDefinition(itemId);
            return item ?? Recipes.SelectMany(recipe => recipe.Inputs.Concat(recipe.Outputs)).Select(amount => amount.item)
                .FirstOrDefault(candidate => candidate != null && candidate.ItemId == itemId);
        }
        /// <summary>
        /// Null gives "-". Entries with no item or a non-positive quantity are skipped, so a list
        /// with only such entries gives an empty string.
        /// </summary>
        public static string FormatAmounts(IReadOnlyList<ItemAmount> amounts) => amounts == null ? "-" : string.Join(" + ",
            amounts.Where(x => x.item != null && x.quantity > 0).Select(x => $"{x.quantity} {x.item.DisplayName}"));

        private sealed class WorkerReservation { public string OrderId; public ProductionBatch Batch; }
        /// <summary>
        /// Keyed by worker. The reservation ties each worker to the head order and batch at the
        /// time of reservation.
        /// </summary>
        private readonly Dictionary<VillagerBrain2D, WorkerReservation> workerReservations = new Dictionary<VillagerBrain2D, WorkerReservation>();
        /// <summary>
        /// Reused buffer, so pruning does not allocate each time.
        /// </summary>
        private readonly List<VillagerBrain2D> staleWorkers = new List<VillagerBrain2D>(4);
        /// <summary>
        /// Removes destroyed workers. They are collected first because a dictionary cannot be
        /// changed while its keys are being enumerated.
        /// </summary>
        private void PruneReservations()
        {
            if (workerReservations.Count == 0) return;
            staleWorkers.Clear();
            foreach (var worker in workerReservations.Keys)
                if (worker == null) staleWorkers.Add(worker);
            foreach (var worker in staleWorkers)
                workerReservations.Remove(worker);
            staleWorkers.Clear();
        }
    }
}
