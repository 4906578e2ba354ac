/*
 * A dropped item in the world that the player picks up through the interaction system, driven by a
 * small state machine in Update. LaunchFrom starts an arc from a source point to the object's
 * position (Spawning), then a squash-and-rebound settle (Landing), an idle bob while waiting
 * (Available), and finally a shrink-and-fly toward the collector before the object destroys itself
 * (Collecting). The collider is disabled from launch until landing ends and again once collected.
 * Only Available accepts interaction, and the items are added to the interactor's ItemInventory2D
 * before Collected fires.
 */
using UnityEngine;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Presentation;

namespace TopDownActionRPG.Loot
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class WorldPickup2D : MonoBehaviour, IInteractable2D
    {
        private enum PickupState
        {
            Available,
            Spawning,
            Landing,
            Collecting
        }

        [Header("References")]
        [SerializeField] private Transform visualRoot;
        [SerializeField] private SpriteRenderer itemRenderer;
        [SerializeField] private Collider2D interactionCollider;

        [Header("Spawn Motion")]
        [SerializeField, Min(0.05f)] private float spawnDuration = 0.52f;
        [SerializeField, Min(0f)] private float arcHeight = 1f;
        [SerializeField] private AnimationCurve spawnArcCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.3f, 1f),
            new Keyframe(1f, 0f));
        [SerializeField] private AnimationCurve spawnScaleCurve = new AnimationCurve(
            new Keyframe(0f, 0.08f),
            new Keyframe(0.22f, 0.72f),
            new Keyframe(0.55f, 1.12f),
            new Keyframe(0.78f, 0.96f),
            new Keyframe(1f, 1f));

        [Header("Landing")]
        [SerializeField, Min(0.05f)] private float landingDuration = 0.22f;
        [SerializeField, Min(0f)] private float landingReboundHeight = 0.11f;
        [SerializeField] private AnimationCurve landingReboundCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.38f, 1f),
            new Keyframe(1f, 0f));
        [SerializeField, Range(0f, 0.5f)] private float landingSquash = 0.12f;
        [SerializeField] private AnimationCurve landingSquashCurve = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.28f, -0.35f),
            new Keyframe(0.58f, 0.12f),
            new Keyframe(1f, 0f));

        [Header("Idle")]
        [SerializeField, Min(0f)] private float bobAmplitude = 0.018f;
        [SerializeField, Min(0f)] private float bobFrequency = 1.2f;

        [Header("Collection")]
        [SerializeField, Min(0.05f)] private float collectDuration = 0.22f;
        [SerializeField] private Vector2 collectTargetOffset = new Vector2(0f, 0.55f);

        [SerializeField] private string promptFormat = "[E] 拾取{0}";
        [SerializeField] private int interactionPriority = 20;

        private ItemDefinition item;
        private int quantity = 1;
        /// <summary>
        /// Defaults to Available, so a pickup placed without LaunchFrom can be collected
        /// immediately and bobs in place.
        /// </summary>
        private PickupState state;
        private Vector2 spawnStart;
        /// <summary>
        /// Resting point read from the object's own transform in Awake and LaunchFrom; landing and
        /// bob offsets are applied around it.
        /// </summary>
        private Vector2 landingPosition;
        private Vector2 collectStart;
        private Transform collectTarget;
        /// <summary>
        /// Time.time when the current state began; each update turns elapsed time into 0–1
        /// progress.
        /// </summary>
        private float stateStartedAt;
        private Vector3 baseScale = Vector3.one;

        public Transform InteractionTransform => transform;
        public int InteractionPriority => interactionPriority;
        public ItemDefinition Item => item;
        public int Quantity => quantity;

        public event System.Action<WorldPickup2D> Collected;

        private void Awake()
        {
            if (visualRoot == null)
            {
                visualRoot = transform;
            }

            if (itemRenderer == null)
            {
                itemRenderer = visualRoot.GetComponent<SpriteRenderer>();
            }

            if (interactionCollider == null)
            {
                interactionCollider = GetComponent<Collider2D>();
            }

            baseScale = visualRoot.localScale;
            landingPosition = transform.position;
            stateStartedAt = Time.time;
            ApplyItemVisual();
        }

        private void Update()
        {
            switch (state)
            {
                case PickupState.Spawning:
                    UpdateSpawn();
                    break;
                case PickupState.Landing:
                    UpdateLanding();
                    break;
                case PickupState.Collecting:
                    UpdateCollection();
                    break;
                default:
                    UpdateIdle();
                    break;
            }
        }

        public InteractionOption GetInteraction(PlayerInteractor2D interactor)
        {
            if (state != PickupState.Available || item == null)
            {
                // The default option has CanInteract false, so busy or empty pickups offer
                // nothing.
                return default;
            }

            ItemInventory2D inventory = interactor.GetCapability<ItemInventory2D>();
            // A missing inventory or a failed CanAdd selects the full-inventory message, e.g. 9995
            // held plus 5 offered exceeds the 9999 cap.
            bool canPickup = inventory != null && inventory.CanAdd(item, quantity);
            string itemName = quantity > 1
                ? $"{item.DisplayName} x{quantity}"
                : item.DisplayName;
            string prompt = canPickup
                ? string.Format(Localization.GameLocalization.TranslateSource(promptFormat), itemName)
                : Localization.GameLocalization.Format("interaction.pickup_full", itemName);
            return new InteractionOption(prompt, canPickup);
        }

        public bool TryInteract(PlayerInteractor2D interactor)
        {
            if (state != PickupState.Available || item == null)
            {
                return false;
            }

            ItemInventory2D inventory = interactor.GetCapability<ItemInventory2D>();
            // TryAdd re-checks capacity, so a prompt shown earlier cannot add past the cap.
            if (inventory == null || !inventory.TryAdd(item, quantity))
            {
                return false;
            }

            Collected?.Invoke(this);
            // Switching to Collecting and disabling the collider prevents a second pickup during
            // the fly-out animation.
            state = PickupState.Collecting;
            stateStartedAt = Time.time;
            collectStart = visualRoot.position;
            // This transform is followed each frame; if it is destroyed mid-flight the pickup is
            // destroyed at once.
            collectTarget = interactor.ActorTransform;

            if (interactionCollider != null)
            {
                interactionCollider.enabled = false;
            }

            return true;
        }

        public void Configure(ItemDefinition pickupItem, int pickupQuantity)
        {
            item = pickupItem;
            quantity = Mathf.Max(1, pickupQuantity);
            ApplyItemVisual();
        }

        public void ConfigurePresentation(
            Transform targetVisualRoot,
            SpriteRenderer targetRenderer,
            Collider2D targetCollider)
        {
            // Only swaps references; the icon is applied by the next Configure call, and baseScale
            // keeps the value read in Awake.
            visualRoot = targetVisualRoot;
            itemRenderer = targetRenderer;
            interactionCollider = targetCollider;
        }

        public void LaunchFrom(Vector2 sourceWorldPosition)
        {
            // Without a visual root the pickup stays in its current state.
            if (visualRoot == null)
            {
                return;
            }

            state = PickupState.Spawning;
            stateStartedAt = Time.time;
            spawnStart = sourceWorldPosition;
            // landingPosition is read before visualRoot moves, which matters when visualRoot is
            // the object's own transform.
            landingPosition = transform.position;
            visualRoot.position = spawnStart;
            visualRoot.localScale = baseScale * spawnScaleCurve.Evaluate(0f);

            if (interactionCollider != null)
            {
                interactionCollider.enabled = false;
            }
        }

        private void UpdateSpawn()
        {
            // Progress is elapsed time over duration, clamped to 0–1; e.g. 0.26 s into the default
            // 0.52 s gives 0.5, and the divisor is floored at 0.05 s.
            float normalized = Mathf.Clamp01((Time.time - stateStartedAt) / Mathf.Max(0.05f, spawnDuration));
            Vector2 position = Vector2.Lerp(spawnStart, landingPosition, normalized);
            // The arc adds height above the straight line; with defaults it peaks at 1 unit 30% of
            // the way, and negative curve values are ignored.
            position.y += Mathf.Max(0f, spawnArcCurve.Evaluate(normalized)) * arcHeight;
            visualRoot.position = position;
            visualRoot.localScale = baseScale * Mathf.Max(0f, spawnScaleCurve.Evaluate(normalized));

            if (normalized < 1f)
            {
                return;
            }

            state = PickupState.Landing;
            stateStartedAt = Time.time;
            visualRoot.position = landingPosition;
            visualRoot.localScale = baseScale;
        }

        private void UpdateLanding()
        {
            float normalized = Mathf.Clamp01((Time.time - stateStartedAt) / Mathf.Max(0.05f, landingDuration));
            float height = Mathf.Max(0f, landingReboundCurve.Evaluate(normalized)) * landingReboundHeight;
            // Squash widens x and shortens y by the same amount; at the default 0.12 a curve value
            // of 1 gives scale 1.12 by 0.88, and the clamp keeps y at least half size.
            float squash = Mathf.Clamp(landingSquashCurve.Evaluate(normalized) * landingSquash, -0.5f, 0.5f);
            visualRoot.position = landingPosition + Vector2.up * height;
            visualRoot.localScale = new Vector3(
                baseScale.x * (1f + squash),
                baseScale.y * (1f - squash),
                baseScale.z);

            if (normalized < 1f)
            {
                return;
            }

            state = PickupState.Available;
            // Resetting the start time makes the idle bob begin at zero offset from the landing
            // spot.
            stateStartedAt = Time.time;
            visualRoot.position = landingPosition;
            visualRoot.localScale = baseScale;

            if (interactionCollider != null)
            {
                interactionCollider.enabled = true;
            }
        }

        private void UpdateIdle()
        {
            if (visualRoot == null)
            {
                return;
            }

            // One bob cycle takes 1/bobFrequency seconds; with defaults the item moves 0.018 units
            // up and down about 1.2 times a second.
            float bob = Mathf.Sin((Time.time - stateStartedAt) * bobFrequency * Mathf.PI * 2f)
                * bobAmplitude;
            visualRoot.position = landingPosition + Vector2.up * bob;
        }

        private void UpdateCollection()
        {
            if (collectTarget == null)
            {
                Destroy(gameObject);
                return;
            }

            float normalized = Mathf.Clamp01((Time.time - stateStartedAt) / Mathf.Max(0.05f, collectDuration));
            // Squared progress starts slow and speeds up; halfway in time the item has covered a
            // quarter of the path and kept 75% of its size.
            float eased = normalized * normalized;
            // The target is re-read each frame so the item follows a moving collector.
            Vector2 target = (Vector2)collectTarget.position + collectTargetOffset;
            visualRoot.position = Vector2.Lerp(collectStart, target, eased);
            visualRoot.localScale = baseScale * Mathf.Max(0f, 1f - eased);

            if (normalized >= 1f)
            {
                Destroy(gameObject);
            }
        }

        private void ApplyItemVisual()
        {
            if (itemRenderer != null)
            {
                itemRenderer.sprite = item != null ? item.Icon : null;
            }
        }
    }
}
