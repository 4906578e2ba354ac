/*
 * Represents a permanent mineable deposit that the player and other worker objects share through a
 * single reservation. A player interaction is checked by GetInteraction. TryInteract then reserves
 * the deposit and starts a mine action on the player's work controller. When that action
 * completes, it calls TryMineInto, which places a random yield either as a logistics pile below
 * the deposit or directly into the inventory. The reservation is released when the action ends or
 * fails to start. A stored work order, validated by SetWorkOrder, steers villager work and draws a
 * cyan outline while it is Mine. Hover highlighting tints the sprite from a base colour captured
 * once, so the capture must happen before any tint is applied.
 */
using UnityEngine;
using UnityEngine.Serialization;
using TopDownActionRPG.Characters;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Combat;
using System;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// A permanent mineral node that the player or a villager reserves and mines.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MiningDeposit2D : MonoBehaviour, Interaction.IInteractable2D, Interaction.IInteractionHighlight2D, Interaction.IInteractionPointerTarget2D, IResourceWorkDesignationTarget
    {
        [SerializeField]
        MiningDepositDefinition definition;

        [SerializeField]
        SpriteRenderer spriteRenderer;

        [SerializeField]
        BoxCollider2D depositCollider;

        [SerializeField]
        NavigationObstacle2D navigationObstacle;

        /// <summary>
        /// Villager work order saved with the deposit. The attribute lets data saved under the
        /// older field name load into this field. Awake and SetWorkOrder narrow it to None or Mine.
        /// </summary>
        [FormerlySerializedAs("workerMiningDesignated")]
        [SerializeField]
        ResourceWorkOrder workerWorkOrder;

        /// <summary>
        /// The worker holding the deposit, or null when free. It is compared by reference, so a
        /// worker must pass the same object to reserve, check and release.
        /// </summary>
        UnityEngine.Object workReservation;
        /// <summary>
        /// Outline created on first need by RefreshWorkOrderMarker and afterwards only enabled or
        /// disabled.
        /// </summary>
        LineRenderer workOrderMarker;
        /// <summary>
        /// Material created in code for the outline; this component owns it and destroys it in
        /// OnDestroy.
        /// </summary>
        Material workOrderMarkerMaterial;
        bool interactionHighlighted;
        /// <summary>
        /// Guards CaptureBaseColor so the untinted colour is read once; Configure clears it to
        /// recapture from a new renderer.
        /// </summary>
        bool baseColorCaptured;
        Color baseColor = Color.white;

        public MiningDepositDefinition Definition => definition;

        /// <summary>
        /// Indicates whether the deposit can currently be mined.
        /// </summary>
        public bool CanMine
            => isActiveAndEnabled && definition != null;

        public bool HasWorkReservation
            => workReservation != null;

        public UnityEngine.Object Owner
            => this;

        public string WorkDesignationId
        {
            get
            {
                // Builds an id from the deposit id and the position scaled by 100 and rounded. For
                // example, (3.456, -1.2) gives "mine:<id>:346:-120", so deposits whose positions
                // round to the same hundredths share an id.
                UnityEngine.Vector2 p = transform.position;
                string kind = definition != null ? definition.DepositId : "deposit";
                return "mine:" + kind + ":" + Mathf.RoundToInt(p.x * 100) + ":" + Mathf.RoundToInt(p.y * 100);
            }
        }
        public ResourceWorkOrder CurrentWorkOrder => workerWorkOrder;
        public ResourceWorkOrder LegacyWorkOrder => ResourceWorkOrder.Mine;
        public bool CanChangeWorkDesignation => CanMine;
        public Bounds WorkDesignationBounds
        {
            get
            {
                // Without a visible sprite, a unit-sized box at the deposit's position stands in
                // for the designation area.
                if (spriteRenderer != null && spriteRenderer.enabled && spriteRenderer.sprite != null) return spriteRenderer.bounds;
                return new Bounds(transform.position, Vector3.one);
            }
        }

        void Awake()
        {
            // Repairs a saved order that is not a defined enum value or not supported here. Gather
            // is carried over as Mine; anything else becomes None. Mine is only kept when
            // SupportsWorkOrder accepts it.
            if (!Enum.IsDefined(typeof(ResourceWorkOrder), workerWorkOrder) || !SupportsWorkOrder(workerWorkOrder))
                workerWorkOrder = workerWorkOrder == ResourceWorkOrder.Gather ? ResourceWorkOrder.Mine : ResourceWorkOrder.None;
            // Captures before tinting so the stored base colour is never an already highlighted
            // one.
            CaptureBaseColor();
            ApplyHighlightColor();
            RefreshWorkOrderMarker();
        }

        void OnDisable()
        {
            // Drops the reservation whoever holds it, and clears the highlight so the deposit is
            // untinted when re-enabled.
            workReservation = null;
            SetInteractionHighlighted(false);
        }

        void OnDestroy()
        {
            // A material made with new Material is not removed with the GameObject, so it is
            // destroyed here.
            if (workOrderMarkerMaterial != null)
                Destroy(workOrderMarkerMaterial);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the shown message: no
        /// definition or output, reserved by another worker, no room, no work controller, a busy
        /// controller, no stamina, then CanPerform.
        /// </summary>
        public InteractionOption GetInteraction(
            PlayerInteractor2D interactor)
        {
            var inventory = interactor.GetCapability<ItemInventory2D>();
            var workController = interactor.GetCapability<PlayerWorkActionController2D>();

            if (!CanMine || definition.OutputItem == null)
                return new InteractionOption(GameLocalization.Get("interaction.mine.unavailable"), false);
            if (HasWorkReservation && !IsReservedBy(interactor))
                return new InteractionOption(GameLocalization.Get("interaction.mine.reserved"), false);
            // Room is tested only for MinimumYield, the smallest amount TryMineInto will accept.
            if (inventory == null || !inventory.CanAdd(
                definition.OutputItem,
                definition.MinimumYield))
                return new InteractionOption(GameLocalization.Get("interaction.mine.inventory_full"), false);
            if (workController == null)
                return new InteractionOption(GameLocalization.Get("interaction.mine.cannot_mine"), false);
            // While the controller is busy, no option is offered at all, rather than a disabled
            // one.
            if (workController.IsBusy)
                return default;
            if (!workController.HasEnoughStamina(PlayerAnimationAction.Mine))
                return new InteractionOption(GameLocalization.Get("interaction.mine.no_stamina"), false);

            bool available = workController.CanPerform(
                PlayerAnimationAction.Mine);
            return new InteractionOption(
                available
                    ? GameLocalization.Format("interaction.mine.action", definition.DisplayName)
                    : GameLocalization.Get("interaction.mine.cannot_mine"),
                available);
        }

        public bool TryInteract(PlayerInteractor2D interactor)
        {
            var workController = interactor.GetCapability<PlayerWorkActionController2D>();
            var inventory = interactor.GetCapability<ItemInventory2D>();

            // The deposit is reserved for the interactor before the action starts, so another
            // worker cannot claim it mid-action.
            if (workController == null || inventory == null
                || !TryReserveWork(interactor))
                return false;

            // The first callback runs the actual mining when the action completes; the second
            // releases the reservation when the action ends.
            bool started = workController.TryPerform(
                PlayerAnimationAction.Mine,
                transform.position,
                () => {
                    bool mined = TryMineInto(inventory);
                    // Only a successful yield from the deposit with this exact id is counted for
                    // the campaign.
                    if (mined && definition != null && definition.DepositId == "deposit_surface_stone")
                        CampaignSession.RecordPlayerStoneMined();
                    return mined;
                },
                () => ReleaseWork(interactor));
            // An action that never started must not leave the deposit held.
            if (!started) ReleaseWork(interactor);
            return started;
        }

        /// <summary>
        /// Reserves the deposit for one worker at a time.
        /// </summary>
        public bool TryReserveWork(UnityEngine.Object worker)
        {
            // Succeeds when the deposit is free or already held by the same worker, so repeated
            // calls by one worker are harmless. A null worker is rejected. Because && binds
            // tighter than ||, the second test reads "held, and by someone else".
            if (worker == null || workReservation != null && workReservation != worker) return false;
            workReservation = worker;
            return true;
        }

        public bool IsReservedBy(UnityEngine.Object worker)
        {
            return worker != null && workReservation == worker;
        }

        public void ReleaseWork(UnityEngine.Object worker)
        {
            // Calls from a worker that does not hold the reservation are ignored.
            if (worker != null && workReservation == worker) workReservation = null;
        }

        public bool TryMineInto(ItemInventory2D inventory)
        {
            if (!CanMine || definition.OutputItem == null
                || inventory == null)
                return false;

            // The logistics service is looked up on every call; its presence decides where the
            // yield goes.
            var logistics = UnityEngine.Object.FindAnyObjectByType<VillageLogisticsService2D>();
            // Random.Range with ints excludes the upper bound, hence the +1. A yield of 1 to 2
            // rolls 1 or 2.
            int amount = UnityEngine.Random.Range(definition.MinimumYield,
                definition.MaximumYield + 1);
            int space = definition.OutputItem.MaximumStoredQuantity - inventory.GetCount(definition.OutputItem);
            // With a logistics service, the full roll goes to a pile and inventory space is
            // ignored. Otherwise the roll is capped by the item's remaining stack space.
            int placedAmount = logistics != null ? amount : Mathf.Min(space, amount);
            // Example without logistics: MaximumStoredQuantity 10, 9 held, roll 2, so space is 1
            // and 1 is added. With 10 held, space is 0, which is below a minimum of 1, so nothing
            // is mined.
            if (placedAmount < definition.MinimumYield
                || (logistics != null
                    ? !logistics.TryCreatePile(definition.OutputItem,
                        placedAmount,
                        transform.position + Vector3.down * 0.35f)
                    : !inventory.TryAdd(definition.OutputItem, placedAmount)))
                return false;
            // An autosave is requested only after a yield was actually placed.
            CampaignSaveController.RequestAutosave(0.75F);
            return true;
        }

        public void Configure(
            MiningDepositDefinition depositDefinition,
            SpriteRenderer renderer,
            BoxCollider2D collider,
            NavigationObstacle2D obstacle)
        {
            definition = depositDefinition;
            spriteRenderer = renderer;
            depositCollider = collider;
            navigationObstacle = obstacle;
            // Newly generated stone is visible to the village but deliberately
            // waits for an explicit order before any villager begins mining.
            workerWorkOrder = ResourceWorkOrder.None;
            // Clearing the flag makes CaptureBaseColor read the colour of the renderer just
            // assigned.
            baseColorCaptured = false;
            CaptureBaseColor();
            ApplyDefinition();
        }

        /// <summary>Shows the player's interaction target without adding interaction state to a save.</summary>
        public void SetInteractionHighlighted(bool highlighted)
        {
            interactionHighlighted = highlighted;
            ApplyHighlightColor();
        }

        public bool SupportsWorkOrder(ResourceWorkOrder order)
        {
            // None is always allowed; Mine only while the deposit can be mined.
            return order == ResourceWorkOrder.None
                || order == ResourceWorkOrder.Mine && CanMine;
        }

        public void SetWorkOrder(ResourceWorkOrder order)
        {
            // An unsupported order is stored as None instead of being rejected, then the tint and
            // outline are updated to match.
            workerWorkOrder = SupportsWorkOrder(order) ? order : ResourceWorkOrder.None;
            ApplyHighlightColor();
            RefreshWorkOrderMarker();
        }

        /// <summary>Checks whether a click intersects the visible stone sprite bounds.</summary>
        public bool ContainsInteractionPoint(Vector2 worldPosition)
        {
            if (spriteRenderer == null || !spriteRenderer.enabled || spriteRenderer.sprite == null) return false;

            Bounds bounds = spriteRenderer.bounds;
            // The test point takes the bounds' own z, so only x and y decide containment.
            return bounds.Contains(new Vector3(worldPosition.x, worldPosition.y, bounds.center.z));
        }


        /// <summary>
        /// Runs in the editor when serialized values change, so the sprite and collider follow the
        /// definition.
        /// </summary>
        void OnValidate()
        {
            ApplyDefinition();
        }

        void ApplyDefinition()
        {
            if (definition == null)
                return;

            if (spriteRenderer != null)
                spriteRenderer.sprite = definition.StandingSprite;

            if (depositCollider != null)
            {
                depositCollider.size = definition.ColliderSize;
                depositCollider.offset = definition.ColliderOffset;
            }

            // The navigation obstacle takes the collider size but not its offset.
            navigationObstacle?.SetSize(definition.ColliderSize);
            ApplyHighlightColor();
        }

        void CaptureBaseColor()
        {
            if (baseColorCaptured || spriteRenderer == null) return;

            baseColor = spriteRenderer.color;
            baseColorCaptured = true;
        }

        /// <summary>
        /// Example: a white base blended 48% toward (1, 0.84, 0.2) gives about (1, 0.923, 0.616).
        /// </summary>
        void ApplyHighlightColor()
        {
            CaptureBaseColor();
            if (spriteRenderer == null) return;

            Color target = baseColor;
            if (interactionHighlighted)
            {
                var marked = new Color(1f, 0.84f, 0.2f, baseColor.a);
                target = Color.Lerp(target, marked, 0.48F);
            }

            // Alpha always matches the captured base, so highlighting changes only the hue.
            target.a = baseColor.a;
            spriteRenderer.color = target;
        }

        void RefreshWorkOrderMarker()
        {
            bool visible = workerWorkOrder == ResourceWorkOrder.Mine && CanMine;
            // No outline object is created until one is first needed.
            if (!visible && workOrderMarker == null) return;
            if (workOrderMarker == null)
            {
                var holder = new GameObject("Work Order Outline");
                holder.transform.SetParent(transform, false);
                workOrderMarker = holder.AddComponent<LineRenderer>();
                workOrderMarkerMaterial = new Material(Shader.Find("Sprites/Default"));
                workOrderMarker.sharedMaterial = workOrderMarkerMaterial;
                workOrderMarker.useWorldSpace = true;
                workOrderMarker.loop = true;
                workOrderMarker.positionCount = 4;
                workOrderMarker.startWidth = workOrderMarker.endWidth = 0.065F;
                workOrderMarker.sortingOrder = 31998;
            }

            workOrderMarker.enabled = visible;
            if (!visible) return;

            var markerColor = new Color(0.22F, 0.78F, 1F, 0.96F);
            workOrderMarker.startColor = workOrderMarker.endColor = markerColor;
            // Expand adds its amount to the full size, so the outline sits 0.09 outside the sprite
            // bounds on each side.
            Bounds b = WorkDesignationBounds;
            b.Expand(0.18F);
            workOrderMarker.SetPosition(0, new Vector3(b.min.x, b.min.y));
            workOrderMarker.SetPosition(1, new Vector3(b.max.x, b.min.y));
            workOrderMarker.SetPosition(2, new Vector3(b.max.x, b.max.y));
            workOrderMarker.SetPosition(3, new Vector3(b.min.x, b.max.y));
        }

        public Transform InteractionTransform
            => transform;

        public int InteractionPriority
            => 15;
    }
}
