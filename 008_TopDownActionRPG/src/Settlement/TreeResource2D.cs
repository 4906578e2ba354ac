/*
 * Models one harvestable tree that grows through the stages of a lifecycle asset as its day cycle
 * advances. Players chop it over several actions, and automated workers fell it or clear it when a
 * work order is set; either way it leaves a stump that decays after a set number of days, or it
 * can be replanted at stage zero. The state lives in a few fields: stage, stage start day,
 * standing flag, felled day, chop count, reservation and work order. ApplyStateImmediately pushes
 * that state onto the sprites, collider, obstacle, sorting anchor and order outline after each
 * change. OnEnable or Configure sets up fresh state, and RestoreState and RestoreIdentity
 * overwrite it from saved data.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.GameSave;
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// One tree per GameObject. It serves as a player interaction target with a highlight and
    /// pointer hit-testing, and as a target for worker work designations.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TreeResource2D : MonoBehaviour, IInteractable2D, IInteractionHighlight2D, IInteractionPointerTarget2D, IResourceWorkDesignationTarget
    {
        /// <summary>
        /// In OnEnable, a raw serialized order equal to this value is remapped to LegacyWorkOrder,
        /// but only when it is undefined or unsupported. Any other failing value becomes None.
        /// </summary>
        private const int LegacyHarvestDesignatedValue = 1;

        [SerializeField] private TreeLifecycleDefinition lifecycle;
        /// <summary>
        /// Clamped to the range 0 to MatureStageIndex whenever it is resolved, so an oversized
        /// value starts the tree mature.
        /// </summary>
        [SerializeField, Min(0)] private int initialStageIndex;
        [SerializeField] private Transform standingVisual;
        [SerializeField] private SpriteRenderer bodyRenderer;
        [SerializeField] private SpriteRenderer canopyRenderer;
        [SerializeField] private SpriteRenderer stumpRenderer;
        [SerializeField] private BoxCollider2D trunkCollider;
        /// <summary>
        /// Found or created as a child named "Sort Anchor" by EnsureSortingAnchor when left
        /// unassigned.
        /// </summary>
        [SerializeField] private Transform sortAnchor;
        [SerializeField] private NavigationObstacle2D navigationObstacle;
        [SerializeField] private FarmDayCycle2D dayCycle;
        /// <summary>
        /// Empty until EnsureIdentity allocates a runtime id or RestoreIdentity supplies a saved
        /// one.
        /// </summary>
        [SerializeField] private string instanceId;
        /// <summary>
        /// The attribute keeps data serialized under the older field name. OnEnable checks the
        /// loaded value before it is used.
        /// </summary>
        [FormerlySerializedAs("workerHarvestDesignated"), SerializeField] private ResourceWorkOrder workerWorkOrder;

        private int currentStageIndex;
        /// <summary>
        /// The day the current stage began. Growth measures elapsed days from here and moves it
        /// forward by whole stage durations.
        /// </summary>
        private int stageStartedDay;
        private bool standing = true;
        /// <summary>
        /// Zero while standing. Once felled it holds the day of felling, which the stump decay
        /// check counts from.
        /// </summary>
        private int felledDay;
        /// <summary>
        /// Player chops landed on the current stage. It is reset by felling, growth, replanting and
        /// every (re)initialisation.
        /// </summary>
        private int playerChopActionsCompleted;
        /// <summary>
        /// Stops OnEnable from resetting state that Configure, ConfigureLifecycle, BeginAtStage or
        /// RestoreState already set.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Coroutine handles are kept so a newer animation or a state restore can stop the running
        /// one.
        /// </summary>
        private Coroutine shakeRoutine;
        private Coroutine fallRoutine;
        /// <summary>
        /// The single current holder of the work. Any other worker is refused until the holder
        /// releases it, and OnDisable clears it.
        /// </summary>
        private Object workReservation;
        /// <summary>
        /// Created lazily on the first designation. The material is created in code, so OnDestroy
        /// destroys it.
        /// </summary>
        private LineRenderer workOrderMarker;
        private Material workOrderMarkerMaterial;

        private bool interactionHighlighted;
        /// <summary>
        /// Set only when at least one renderer existed at capture time. A capture with no renderers
        /// assigned is retried on the next call.
        /// </summary>
        private bool baseColorsCaptured;
        private Color bodyBaseColor = Color.white;
        private Color canopyBaseColor = Color.white;
        private Color stumpBaseColor = Color.white;

        public TreeLifecycleDefinition Lifecycle => lifecycle;
        public string InstanceId => instanceId;
        /// <summary>
        /// Null when no lifecycle is assigned. Most actions check this before doing anything.
        /// </summary>
        public TreeDefinition Definition => lifecycle != null ? lifecycle.GetStage(currentStageIndex) : null;
        public int InitialStageIndex => lifecycle != null ? Mathf.Clamp(initialStageIndex, 0, lifecycle.MatureStageIndex) : 0;
        public int CurrentStageIndex => currentStageIndex;
        public bool IsStanding => standing;
        public SpriteRenderer WindRenderer => bodyRenderer;
        public int StageStartedDay => stageStartedDay;
        public int FelledDay => felledDay;
        public int PlayerChopActionsCompleted => playerChopActionsCompleted;
        /// <summary>
        /// Both the player chop path and the worker harvest path are gated on this, not only
        /// automated workers.
        /// </summary>
        public bool CanAutomatedWorkerHarvest => standing && lifecycle != null && lifecycle.CanAutomatedWorkerHarvest(currentStageIndex);
        public bool CanReplant => !standing && lifecycle != null;
        public bool HasWorkReservation => workReservation != null;

        public Object Owner => this;
        /// <summary>
        /// Reading this property allocates an instance id if the tree has none yet.
        /// </summary>
        public string WorkDesignationId => EnsureIdentity();
        public ResourceWorkOrder CurrentWorkOrder => workerWorkOrder;
        /// <summary>
        /// The order that a legacy serialized value maps to: Fell if the current stage can be
        /// harvested, otherwise ClearVegetation.
        /// </summary>
        public ResourceWorkOrder LegacyWorkOrder => CanAutomatedWorkerHarvest ? ResourceWorkOrder.Fell : ResourceWorkOrder.ClearVegetation;
        public bool CanChangeWorkDesignation => standing && lifecycle != null;
        public Bounds WorkDesignationBounds => ResolveDesignationBounds();

        public Transform InteractionTransform => transform;
        public int InteractionPriority => 15;

        /// <summary>
        /// Builds the prompt from checks taken in order: stage not ready, reserved by someone else,
        /// no room for the minimum yield, no work controller, stamina, then ability to perform.
        /// While the controller is busy it returns a default option. For example, with 3 required
        /// actions and 1 done, the prompt uses the progress format with 1 and 3.
        /// </summary>
        public InteractionOption GetInteraction(PlayerInteractor2D interactor)
        {
            var definition = Definition;
            var inventory = interactor.GetCapability<ItemInventory2D>();
            var workAction = interactor.GetCapability<PlayerWorkActionController2D>();
            if (!CanAutomatedWorkerHarvest || definition == null || definition.WoodItem == null)
                return new InteractionOption(TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.not_ready"), false);

            if (HasWorkReservation && !IsReservedBy(interactor))
                return new InteractionOption(TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.reserved"), false);

            if (inventory == null || !inventory.CanAdd(definition.WoodItem, definition.MinimumWoodYield))
                return new InteractionOption(TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.inventory_full"), false);

            int requiredActions = definition.RequiredPlayerChopActions;
            if (workAction == null)
                return new InteractionOption(TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.cannot_chop"), false);
            if (workAction.IsBusy)
                return default;
            if (!workAction.HasEnoughStamina(PlayerAnimationAction.Chop))
                return new InteractionOption(TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.no_stamina"), false);
            bool available = workAction.CanPerform(PlayerAnimationAction.Chop);
            return new InteractionOption(available
                ? requiredActions > 1
                    ? TopDownActionRPG.Localization.GameLocalization.Format("interaction.tree.chop_progress", definition.DisplayName, playerChopActionsCompleted, requiredActions)
                    : TopDownActionRPG.Localization.GameLocalization.Format("interaction.tree.chop", definition.DisplayName)
                : TopDownActionRPG.Localization.GameLocalization.Get("interaction.tree.cannot_chop"), available);
        }

        /// <summary>
        /// Reserves the tree for this interactor first. The chop callback shakes the tree and
        /// applies one chop, and TryPerform also receives a callback that releases the reservation.
        /// </summary>
        public bool TryInteract(PlayerInteractor2D interactor)
        {
            var workAction = interactor.GetCapability<PlayerWorkActionController2D>();
            var inventory = interactor.GetCapability<ItemInventory2D>();
            if (workAction == null || inventory == null || !TryReserveWork(interactor))
                return false;

            bool performed = workAction.TryPerform(
                PlayerAnimationAction.Chop,
                transform.position,
                () =>
                {
                    PlayAxeImpact(interactor.ActorTransform.position);
                    return TryApplyPlayerChop(inventory, interactor.ActorTransform.position);
                },
                () => ReleaseWork(interactor));
            // When the action is refused, the reservation taken above is released here so the tree
            // does not stay reserved.
            if (!performed)
                ReleaseWork(interactor);
            return performed;
        }

        /// <summary>
        /// Fails for a null worker or when another worker holds the tree. Reserving again by the
        /// current holder succeeds and changes nothing.
        /// </summary>
        public bool TryReserveWork(Object worker)
        {
            if (worker == null || (workReservation != null && workReservation != worker))
                return false;
            workReservation = worker;
            return true;
        }

        public bool IsReservedBy(Object worker)
        {
            return worker != null && workReservation == worker;
        }

        /// <summary>
        /// Only the current holder can clear the reservation. Calls from other workers are ignored.
        /// </summary>
        public void ReleaseWork(Object worker)
        {
            if (worker != null && workReservation == worker)
                workReservation = null;
        }

        /// <summary>
        /// Rolls a yield and fells the tree, then delivers the wood. If a VillageLogisticsService2D
        /// exists in the scene, the full roll becomes a pile at the tree. Otherwise the roll is
        /// capped to the stack space left in the inventory.
        /// </summary>
        public bool TryHarvestInto(ItemInventory2D inventory, Vector2 workerPosition)
        {
            var definition = Definition;
            if (!CanAutomatedWorkerHarvest || definition == null || definition.WoodItem == null || inventory == null)
                return false;

            var logistics = Object.FindAnyObjectByType<VillageLogisticsService2D>();
            // Integer Random.Range excludes its maximum, so the +1 makes MaximumWoodYield
            // reachable.
            int rolledYield = Random.Range(definition.MinimumWoodYield, definition.MaximumWoodYield + 1);
            int remainingStack = definition.WoodItem.MaximumStoredQuantity - inventory.GetCount(definition.WoodItem);
            int wood = logistics != null
                ? rolledYield
                : Mathf.Min(remainingStack, rolledYield);
            // Short-circuit order means Fell runs only after the yield and space checks pass. For
            // example, with minimum 2, maximum stack 20 and 19 held, the cap gives 1 wood, which
            // is below 2, so the tree stays standing.
            if (wood < definition.MinimumWoodYield || (logistics == null && !inventory.CanAdd(definition.WoodItem, wood)) || !Fell(workerPosition))
                return false;
            if (logistics != null)
                logistics.TryCreatePile(definition.WoodItem, wood, transform.position, null);
            else if (!inventory.TryAdd(definition.WoodItem, wood))
                return false;
            // Felling changes saved world state, so an autosave is requested after a successful
            // harvest.
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// Counts chops until the last required one, which harvests. With 3 required, the first
        /// chop gives 0+1&lt;3 and the count becomes 1, the second becomes 2, and the third (2+1=3)
        /// calls TryHarvestInto. With 1 or 0 required, the first chop harvests. A failed harvest
        /// leaves the count unchanged.
        /// </summary>
        public bool TryApplyPlayerChop(ItemInventory2D inventory, Vector2 workerPosition)
        {
            var definition = Definition;
            if (!CanAutomatedWorkerHarvest || definition == null || definition.WoodItem == null || inventory == null)
                return false;

            int requiredActions = definition.RequiredPlayerChopActions;
            if (playerChopActionsCompleted + 1 < requiredActions)
            {
                playerChopActionsCompleted++;
                CampaignSaveController.RequestAutosave();
                return true;
            }

            bool harvested = TryHarvestInto(inventory, workerPosition);
            // Only a player-driven felling is recorded in the session. Worker harvests call
            // TryHarvestInto directly.
            if (harvested)
                CampaignSession.RecordPlayerTreeFelled();
            return harvested;
        }

        /// <summary>
        /// Base colours are captured before any highlight tint is applied, so the tint is never
        /// mistaken for the base.
        /// </summary>
        private void OnEnable()
        {
            CaptureBaseColors();
            if (!initialized)
            {
                currentStageIndex = ResolveInitialStage();
                stageStartedDay = ResolveCurrentDay();
                standing = true;
                felledDay = 0;
                playerChopActionsCompleted = 0;
                initialized = true;
            }
            // Repairs a loaded order that is not a defined enum value or that the current state
            // cannot support.
            if (!System.Enum.IsDefined(typeof(ResourceWorkOrder), workerWorkOrder) || !SupportsWorkOrder(workerWorkOrder))
                workerWorkOrder = (int)workerWorkOrder == LegacyHarvestDesignatedValue
                    ? LegacyWorkOrder
                    : ResourceWorkOrder.None;
            // Subscribing again after a disable is safe, because SubscribeToDayCycle removes the
            // handler before adding it.
            SubscribeToDayCycle();
            ApplyStateImmediately();
        }

        /// <summary>
        /// Clearing the reservation, highlight and day subscription keeps a disabled tree from
        /// holding a worker or receiving growth ticks.
        /// </summary>
        private void OnDisable()
        {
            workReservation = null;
            SetInteractionHighlighted(false);
            UnsubscribeFromDayCycle();
        }

        /// <summary>
        /// A material made with new Material is not destroyed with the GameObject, so it is
        /// destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (workOrderMarkerMaterial != null)
                Destroy(workOrderMarkerMaterial);
        }

        /// <summary>
        /// Rewires every reference and resets the tree to a fresh standing state at the clamped
        /// starting stage. It unsubscribes from the old day cycle before replacing it so the old
        /// cycle no longer calls this tree.
        /// </summary>
        public void Configure(TreeLifecycleDefinition treeLifecycle, int startingStageIndex, Transform standingRoot,
            SpriteRenderer body, SpriteRenderer canopy, SpriteRenderer stump, BoxCollider2D collider,
            NavigationObstacle2D obstacle, FarmDayCycle2D cycle)
        {
            UnsubscribeFromDayCycle();
            lifecycle = treeLifecycle;
            initialStageIndex = Mathf.Max(0, startingStageIndex);
            standingVisual = standingRoot;
            bodyRenderer = body;
            canopyRenderer = canopy;
            stumpRenderer = stump;
            trunkCollider = collider;
            navigationObstacle = obstacle;
            dayCycle = cycle;
            // Clearing the flag forces the colours to be read from the newly assigned renderers.
            baseColorsCaptured = false;
            CaptureBaseColors();
            standing = true;
            currentStageIndex = ResolveInitialStage();
            stageStartedDay = ResolveCurrentDay();
            felledDay = 0;
            playerChopActionsCompleted = 0;
            workerWorkOrder = ResourceWorkOrder.None;
            initialized = true;
            SubscribeToDayCycle();
            ApplyStateImmediately();
        }

        public void SetInteractionHighlighted(bool highlighted)
        {
            interactionHighlighted = highlighted;
            ApplyHighlightColors();
        }

        /// <summary>
        /// None is always allowed. Fell needs a harvestable standing stage, and ClearVegetation
        /// needs any standing tree with a lifecycle.
        /// </summary>
        public bool SupportsWorkOrder(ResourceWorkOrder order)
        {
            return order switch
            {
                ResourceWorkOrder.None => true,
                ResourceWorkOrder.Fell => CanAutomatedWorkerHarvest,
                ResourceWorkOrder.ClearVegetation => standing && lifecycle != null,
                _ => false
            };
        }

        /// <summary>
        /// An unsupported order is stored as None. The tint and the outline marker are then
        /// refreshed to match.
        /// </summary>
        public void SetWorkOrder(ResourceWorkOrder order)
        {
            workerWorkOrder = SupportsWorkOrder(order) ? order : ResourceWorkOrder.None;
            ApplyHighlightColors();
            RefreshWorkOrderMarker();
        }

        /// <summary>
        /// A hit test on renderer bounds rectangles, not sprite pixels. Hidden or spriteless
        /// renderers never match.
        /// </summary>
        public bool ContainsInteractionPoint(Vector2 worldPosition)
        {
            return RendererContainsPoint(bodyRenderer, worldPosition) ||
                   RendererContainsPoint(canopyRenderer, worldPosition) ||
                   RendererContainsPoint(stumpRenderer, worldPosition);
        }

        /// <summary>
        /// Swapping cycles unsubscribes from the old one first so only one cycle drives growth.
        /// </summary>
        public void ConfigureDayCycle(FarmDayCycle2D cycle)
        {
            UnsubscribeFromDayCycle();
            dayCycle = cycle;
            SubscribeToDayCycle();
        }

        /// <summary>
        /// Changes the lifecycle and restarts the stage clock today. Standing, felled day and chop
        /// count are left as they were.
        /// </summary>
        public void ConfigureLifecycle(TreeLifecycleDefinition treeLifecycle, int startingStageIndex)
        {
            lifecycle = treeLifecycle;
            initialStageIndex = Mathf.Max(0, startingStageIndex);
            currentStageIndex = ResolveInitialStage();
            stageStartedDay = ResolveCurrentDay();
            initialized = true;
            ApplyStateImmediately();
        }

        /// <summary>
        /// When a lifecycle exists, the collider is sized from the initial stage, not the current
        /// one, and the sorting anchor is then placed from it.
        /// </summary>
        public void RefreshSortingAnchor()
        {
            var stage = lifecycle != null ? lifecycle.GetStage(InitialStageIndex) : Definition;
            if (stage != null && trunkCollider != null)
            {
                trunkCollider.size = stage.TrunkColliderSize;
                trunkCollider.offset = stage.TrunkColliderOffset;
            }

            EnsureSortingAnchor();
        }

        /// <summary>
        /// Restarts as a fresh standing tree at the clamped stage, with no order and no chops,
        /// counting from today.
        /// </summary>
        public void BeginAtStage(int stageIndex)
        {
            initialStageIndex = Mathf.Max(0, stageIndex);
            currentStageIndex = ResolveInitialStage();
            stageStartedDay = ResolveCurrentDay();
            standing = true;
            felledDay = 0;
            playerChopActionsCompleted = 0;
            workerWorkOrder = ResourceWorkOrder.None;
            initialized = true;
            ApplyStateImmediately();
        }

        /// <summary>
        /// Save data is clamped: days to at least 1, and the chop count to one less than the
        /// required actions of the restored stage, so a restore never completes a chop. For
        /// example, required 3 and saved 5 gives 2. The count uses Definition, so it must come
        /// after currentStageIndex is set.
        /// </summary>
        public void RestoreState(int stageIndex, int savedStageStartedDay, bool savedStanding, int savedFelledDay, int savedPlayerChopActionsCompleted = 0)
        {
            initialStageIndex = Mathf.Max(0, stageIndex);
            currentStageIndex = ResolveInitialStage();
            stageStartedDay = Mathf.Max(1, savedStageStartedDay);
            standing = savedStanding;
            felledDay = savedStanding ? 0 : Mathf.Max(1, savedFelledDay);
            playerChopActionsCompleted = savedStanding
                ? Mathf.Clamp(savedPlayerChopActionsCompleted, 0, Mathf.Max(0, (Definition?.RequiredPlayerChopActions ?? 1) - 1))
                : 0;
            initialized = true;
            // Running shake or fall animations are stopped so ApplyStateImmediately can put the
            // visual at its rest pose without being overwritten.
            if (shakeRoutine != null)
            {
                StopCoroutine(shakeRoutine);
                shakeRoutine = null;
            }
            if (fallRoutine != null)
            {
                StopCoroutine(fallRoutine);
                fallRoutine = null;
            }
            ApplyStateImmediately();
        }

        /// <summary>
        /// Allocates a runtime id only when none is set. Later calls return the same id.
        /// </summary>
        public string EnsureIdentity()
        {
            if (string.IsNullOrWhiteSpace(instanceId))
                instanceId = CampaignSession.AllocateRuntimeId("tree");
            return instanceId;
        }

        /// <summary>
        /// A blank saved id falls back to keeping or allocating the current id.
        /// </summary>
        public void RestoreIdentity(string savedInstanceId)
        {
            if (!string.IsNullOrWhiteSpace(savedInstanceId))
                instanceId = savedInstanceId;
            else
                EnsureIdentity();
        }

        /// <summary>
        /// Restarts the shake from its start on every hit and spawns 2 leaves. It does nothing once
        /// the tree is down.
        /// </summary>
        public void PlayAxeImpact(Vector2 workerPosition)
        {
            if (!standing || standingVisual == null || Definition == null)
                return;

            if (shakeRoutine != null)
                StopCoroutine(shakeRoutine);
            shakeRoutine = StartCoroutine(ShakeTree(workerPosition));
            SpawnLeaves(2);
        }

        /// <summary>
        /// Switches to the felled state at once, with the collider and obstacle off and the order
        /// cleared, while the fall plays as an animation. The felled day falls back to 1 with no
        /// day cycle. It returns false if already down, so a tree is felled only once.
        /// </summary>
        public bool Fell(Vector2 workerPosition)
        {
            if (!standing || Definition == null)
                return false;

            standing = false;
            workerWorkOrder = ResourceWorkOrder.None;
            felledDay = dayCycle != null ? dayCycle.CurrentDay : 1;
            playerChopActionsCompleted = 0;
            SetObstacleActive(false);
            if (shakeRoutine != null)
            {
                StopCoroutine(shakeRoutine);
                shakeRoutine = null;
            }
            if (fallRoutine != null)
                StopCoroutine(fallRoutine);
            fallRoutine = StartCoroutine(FallTree(workerPosition));
            SpawnLeaves(7);
            RefreshWorkOrderMarker();
            return true;
        }

        /// <summary>
        /// A harvestable tree is felled for wood, leaving a stump. Any other standing tree is
        /// removed outright. Deactivating it before Destroy hides it and runs OnDisable at once,
        /// because Destroy only takes effect at the end of the frame.
        /// </summary>
        public bool TryClearVegetation(ItemInventory2D inventory, Vector2 workerPosition)
        {
            if (!standing || lifecycle == null)
                return false;

            if (CanAutomatedWorkerHarvest)
                return TryHarvestInto(inventory, workerPosition);

            workerWorkOrder = ResourceWorkOrder.None;
            workReservation = null;
            CampaignSaveController.RequestAutosave();
            gameObject.SetActive(false);
            Destroy(gameObject);
            return true;
        }

        /// <summary>
        /// Only a felled tree with a lifecycle can be replanted. It returns to stage 0, standing,
        /// with all counters cleared and the clock starting today.
        /// </summary>
        public bool TryReplantSmall()
        {
            if (!CanReplant)
                return false;
            if (shakeRoutine != null)
            {
                StopCoroutine(shakeRoutine);
                shakeRoutine = null;
            }
            if (fallRoutine != null)
            {
                StopCoroutine(fallRoutine);
                fallRoutine = null;
            }
            initialStageIndex = 0;
            currentStageIndex = 0;
            stageStartedDay = ResolveCurrentDay();
            standing = true;
            felledDay = 0;
            playerChopActionsCompleted = 0;
            workerWorkOrder = ResourceWorkOrder.None;
            ApplyStateImmediately();
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// A worker at or left of the trunk gives direction +1. The offset is sin(t*70)*0.055
        /// scaled by a linear decay over 0.18 s, so at t=0.09 the decay is 0.5 and the offset stays
        /// within 0.0275. It assumes the visual rests at local zero, which ApplyStateImmediately
        /// also uses.
        /// </summary>
        private IEnumerator ShakeTree(Vector2 workerPosition)
        {
            var origin = Vector3.zero;
            float direction = workerPosition.x <= transform.position.x ? 1f : -1f;
            float elapsed = 0f;
            while (elapsed < 0.18f)
            {
                elapsed += Time.deltaTime;
                float decay = 1f - Mathf.Clamp01(elapsed / 0.18f);
                float offset = Mathf.Sin(elapsed * 70f) * 0.055f * decay * direction;
                standingVisual.localPosition = origin + Vector3.right * offset;
                yield return null;
            }

            standingVisual.localPosition = origin;
            shakeRoutine = null;
        }

        /// <summary>
        /// The stump appears at the start of the fall. The visual rotates to -86 degrees when the
        /// worker is at or left of the trunk, tipping it toward +x, and to +86 otherwise. The
        /// ease-out cubic makes progress 0.5 reach 0.875 of the angle, about 75 degrees.
        /// </summary>
        private IEnumerator FallTree(Vector2 workerPosition)
        {
            if (stumpRenderer != null)
                stumpRenderer.enabled = true;
            if (standingVisual == null)
            {
                fallRoutine = null;
                yield break;
            }

            float targetAngle = workerPosition.x <= transform.position.x ? -86f : 86f;
            float elapsed = 0f;
            while (elapsed < 0.42f)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / 0.42f);
                float eased = 1f - Mathf.Pow(1f - progress, 3f);
                standingVisual.localRotation = Quaternion.Euler(0f, 0f, targetAngle * eased);
                yield return null;
            }
            // Hidden and reset upright so a later replant or state restore starts from the
            // standing pose.
            standingVisual.gameObject.SetActive(false);
            standingVisual.localPosition = Vector3.zero;
            standingVisual.localRotation = Quaternion.identity;
            fallRoutine = null;
        }

        /// <summary>
        /// Each leaf is a separate unparented GameObject placed randomly above the trunk and
        /// animated by a coroutine run on this component. Nothing spawns when the stage has no leaf
        /// sprite.
        /// </summary>
        private void SpawnLeaves(int count)
        {
            var definition = Definition;
            var sprite = definition != null ? definition.LeafParticle : null;
            if (sprite == null)
                return;

            for (int index = 0; index < count; index++)
            {
                var leafObject = new GameObject("Falling Leaf");
                leafObject.transform.position = transform.position +
                    new Vector3(Random.Range(-0.45f, 0.45f), Random.Range(1.1f, 2.2f), 0f);
                var leafRenderer = leafObject.AddComponent<SpriteRenderer>();
                leafRenderer.sprite = sprite;
                leafRenderer.sortingOrder = 900;
                StartCoroutine(AnimateLeaf(leafObject.transform, leafRenderer,
                    new Vector2(Random.Range(-0.9f, 0.9f), Random.Range(0.2f, 1.1f))));
            }
        }

        /// <summary>
        /// Applies gravity of 2.2 units per second squared, spins 160 degrees per second and fades
        /// alpha linearly to zero over 0.75 s, then destroys the leaf. The null check covers a leaf
        /// destroyed elsewhere.
        /// </summary>
        private static IEnumerator AnimateLeaf(Transform leaf, SpriteRenderer renderer, Vector2 velocity)
        {
            float elapsed = 0f;
            while (leaf != null && elapsed < 0.75f)
            {
                float delta = Time.deltaTime;
                elapsed += delta;
                velocity.y -= 2.2f * delta;
                leaf.position += (Vector3)(velocity * delta);
                leaf.Rotate(0f, 0f, 160f * delta);
                var color = renderer.color;
                color.a = 1f - Mathf.Clamp01(elapsed / 0.75f);
                renderer.color = color;
                yield return null;
            }

            if (leaf != null)
                Destroy(leaf.gameObject);
        }

        /// <summary>
        /// A stump is destroyed once currentDay - felledDay reaches StumpLifetimeDays, or 2 with no
        /// lifecycle. A standing tree catches up on several stages at once when days are skipped.
        /// </summary>
        private void HandleDayAdvanced(int currentDay)
        {
            if (!standing)
            {
                int decayDays = lifecycle != null ? lifecycle.StumpLifetimeDays : 2;
                if (currentDay - felledDay >= decayDays)
                    Destroy(gameObject);
                return;
            }

            if (lifecycle == null)
                return;

            bool changed = false;
            // stageStartedDay advances by each duration rather than jumping to today, so leftover
            // days carry over. For example, stage 0 needs 3 days and stage 1 needs 2, started day
            // 1, now day 7: 6>=3 gives start 4 and stage 1, then 3>=2 gives start 6 and stage 2. A
            // duration of 0 or less stops growth at that stage.
            while (currentStageIndex < lifecycle.MatureStageIndex)
            {
                int duration = lifecycle.GetDaysToNextStage(currentStageIndex);
                if (duration <= 0 || currentDay - stageStartedDay < duration)
                    break;

                stageStartedDay += duration;
                currentStageIndex++;
                changed = true;
            }

            if (changed)
            {
                // Chop progress belongs to a stage and is cleared when the tree grows.
                playerChopActionsCompleted = 0;
                ApplyStateImmediately();
            }
        }

        /// <summary>
        /// Makes visuals and blocking match the state fields. The canopy renderer is always
        /// switched off here. The stump sprite is set even while standing but only shown once
        /// felled. Colliders are sized before EnsureSortingAnchor, which reads them.
        /// </summary>
        private void ApplyStateImmediately()
        {
            var definition = Definition;
            if (definition != null)
            {
                if (bodyRenderer != null)
                    bodyRenderer.sprite = definition.StandingBody;
                if (canopyRenderer != null)
                    canopyRenderer.enabled = false;
                if (stumpRenderer != null)
                    stumpRenderer.sprite = definition.Stump;
                if (trunkCollider != null)
                {
                    trunkCollider.size = definition.TrunkColliderSize;
                    trunkCollider.offset = definition.TrunkColliderOffset;
                }
                navigationObstacle?.SetSize(definition.TrunkColliderSize);
            }

            EnsureSortingAnchor();
            if (standingVisual != null)
            {
                // Resetting position and rotation here overrides any mid-animation pose.
                standingVisual.gameObject.SetActive(standing);
                standingVisual.localPosition = Vector3.zero;
                standingVisual.localRotation = Quaternion.identity;
            }
            if (stumpRenderer != null)
                stumpRenderer.enabled = !standing;
            SetObstacleActive(standing);
            ApplyHighlightColors();
            RefreshWorkOrderMarker();
        }

        /// <summary>
        /// Puts the anchor at the bottom edge of the trunk collider. Offset (0, 0.3) and size (0.6,
        /// 0.4) give anchor y 0.1. The canopy gets sorting offset 1 so it draws over body and stump
        /// at the same anchor. Without a trunk collider nothing is placed.
        /// </summary>
        private void EnsureSortingAnchor()
        {
            if (trunkCollider == null)
                return;

            if (sortAnchor == null)
            {
                sortAnchor = transform.Find("Sort Anchor");
                if (sortAnchor == null)
                {
                    var anchorObject = new GameObject("Sort Anchor");
                    sortAnchor = anchorObject.transform;
                    sortAnchor.SetParent(transform, false);
                }
            }

            var offset = trunkCollider.offset;
            var size = trunkCollider.size;
            sortAnchor.localPosition = new Vector3(offset.x, offset.y - size.y * 0.5f, 0f);
            ConfigureSorter(bodyRenderer, 0);
            ConfigureSorter(canopyRenderer, 1);
            ConfigureSorter(stumpRenderer, 0);
        }

        /// <summary>
        /// Adds a TopDownSpriteSorter to the renderer when it lacks one, then points it at the
        /// shared anchor.
        /// </summary>
        private void ConfigureSorter(SpriteRenderer renderer, int sortingOffset)
        {
            if (renderer == null)
                return;

            var sorter = renderer.GetComponent<TopDownSpriteSorter>();
            if (sorter == null)
                sorter = renderer.gameObject.AddComponent<TopDownSpriteSorter>();
            sorter.Configure(renderer, sortAnchor, sortingOffset);
        }

        /// <summary>
        /// Reads each renderer's colour only once, so later tinted colours are not taken as the
        /// base.
        /// </summary>
        private void CaptureBaseColors()
        {
            if (baseColorsCaptured)
                return;
            if (bodyRenderer != null)
                bodyBaseColor = bodyRenderer.color;
            if (canopyRenderer != null)
                canopyBaseColor = canopyRenderer.color;
            if (stumpRenderer != null)
                stumpBaseColor = stumpRenderer.color;
            baseColorsCaptured = bodyRenderer != null || canopyRenderer != null || stumpRenderer != null;
        }

        private void ApplyHighlightColors()
        {
            CaptureBaseColors();
            ApplyHighlightColor(bodyRenderer, bodyBaseColor);
            ApplyHighlightColor(canopyRenderer, canopyBaseColor);
            ApplyHighlightColor(stumpRenderer, stumpBaseColor);
        }

        /// <summary>
        /// Blends 48% toward a gold tone while keeping the base alpha. Pure white becomes about (1,
        /// 0.923, 0.616).
        /// </summary>
        private void ApplyHighlightColor(SpriteRenderer renderer, Color baseColor)
        {
            if (renderer == null)
                return;
            var color = baseColor;
            if (interactionHighlighted)
            {
                var highlight = new Color(1f, 0.84f, 0.2f, baseColor.a);
                color = Color.Lerp(color, highlight, 0.48f);
            }
            color.a = baseColor.a;
            renderer.color = color;
        }

        /// <summary>
        /// Skips all work when no marker exists and none is needed, so undesignated trees never
        /// create one. The outline is a closed four-point world-space loop around the designation
        /// bounds, orange for Fell and gold otherwise, recomputed on each refresh.
        /// </summary>
        private void RefreshWorkOrderMarker()
        {
            bool marked = standing && workerWorkOrder != ResourceWorkOrder.None;
            if (!marked && workOrderMarker == null)
                return;

            if (workOrderMarker == null)
            {
                var markerObject = new GameObject("Work Order Outline");
                markerObject.transform.SetParent(transform, false);
                workOrderMarker = markerObject.AddComponent<LineRenderer>();
                workOrderMarkerMaterial = new Material(Shader.Find("Sprites/Default"));
                workOrderMarker.sharedMaterial = workOrderMarkerMaterial;
                workOrderMarker.useWorldSpace = true;
                workOrderMarker.loop = true;
                workOrderMarker.positionCount = 4;
                workOrderMarker.startWidth = workOrderMarker.endWidth = 0.065f;
                workOrderMarker.sortingOrder = 31998;
            }

            workOrderMarker.enabled = marked;
            if (!marked)
                return;

            var color = workerWorkOrder == ResourceWorkOrder.Fell
                ? new Color(1f, 0.48f, 0.16f, 0.96f)
                : new Color(1f, 0.82f, 0.2f, 0.96f);
            workOrderMarker.startColor = workOrderMarker.endColor = color;

            var bounds = ResolveDesignationBounds();
            // Bounds.Expand grows the size by 0.18 on each axis, which is 0.09 beyond each edge.
            bounds.Expand(0.18f);
            workOrderMarker.SetPosition(0, new Vector3(bounds.min.x, bounds.min.y));
            workOrderMarker.SetPosition(1, new Vector3(bounds.max.x, bounds.min.y));
            workOrderMarker.SetPosition(2, new Vector3(bounds.max.x, bounds.max.y));
            workOrderMarker.SetPosition(3, new Vector3(bounds.min.x, bounds.max.y));
        }

        /// <summary>
        /// Unions the bounds of enabled renderers that have sprites. Standing, that is normally the
        /// body; felled, the stump. With none, a one-unit box at the tree position is returned.
        /// </summary>
        private Bounds ResolveDesignationBounds()
        {
            bool found = false;
            Bounds result = new Bounds(transform.position, Vector3.one);
            var renderers = new[] { bodyRenderer, canopyRenderer, stumpRenderer };
            foreach (var renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || renderer.sprite == null)
                    continue;
                if (!found)
                {
                    result = renderer.bounds;
                    found = true;
                }
                else
                    result.Encapsulate(renderer.bounds);
            }
            return result;
        }

        /// <summary>
        /// The point takes the bounds' own centre z, so depth never decides the result.
        /// </summary>
        private static bool RendererContainsPoint(SpriteRenderer renderer, Vector2 worldPosition)
        {
            if (renderer == null || !renderer.enabled || renderer.sprite == null)
                return false;

            var bounds = renderer.bounds;
            return bounds.Contains(new Vector3(worldPosition.x, worldPosition.y, bounds.center.z));
        }

        /// <summary>
        /// A missing lifecycle always gives stage 0.
        /// </summary>
        private int ResolveInitialStage()
        {
            return lifecycle != null ? Mathf.Clamp(initialStageIndex, 0, lifecycle.MatureStageIndex) : 0;
        }

        /// <summary>
        /// Day numbers are kept at 1 or above, and 1 is used without a day cycle.
        /// </summary>
        private int ResolveCurrentDay()
        {
            return dayCycle != null ? Mathf.Max(1, dayCycle.CurrentDay) : 1;
        }

        /// <summary>
        /// The trunk collider and the navigation obstacle switch together, so a felled tree neither
        /// blocks movement nor pathing.
        /// </summary>
        private void SetObstacleActive(bool active)
        {
            if (trunkCollider != null)
                trunkCollider.enabled = active;
            if (navigationObstacle != null)
                navigationObstacle.enabled = active;
        }

        /// <summary>
        /// Does nothing while inactive, so OnEnable later makes the subscription. Removing the
        /// handler before adding it keeps repeated calls from registering it twice.
        /// </summary>
        private void SubscribeToDayCycle()
        {
            if (!isActiveAndEnabled || dayCycle == null)
                return;
            dayCycle.DayAdvanced -= HandleDayAdvanced;
            dayCycle.DayAdvanced += HandleDayAdvanced;
        }

        /// <summary>
        /// Safe to call when not subscribed, since removing an absent handler has no effect.
        /// </summary>
        private void UnsubscribeFromDayCycle()
        {
            if (dayCycle != null)
                dayCycle.DayAdvanced -= HandleDayAdvanced;
        }
    }
}
