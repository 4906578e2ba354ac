/*
 * Each frame, finds colliders within a radius of the actor, maps each to an interactable on the
 * collider or one of its parents, and keeps the best-scoring one as the current target. When the
 * interact button is pressed, it calls that target's TryInteract. Candidates are scored by
 * priority, distance, whether they are usable now, and whether the mouse pointer is over them.
 * SetCurrentTarget moves the highlight between targets and raises TargetChanged when the target or
 * its prompt state changes. A PlayerActionCoordinator2D, when present, can block both targeting
 * and interaction.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Interaction
{
    /// <summary>
    /// Picks the highest-scoring nearby interaction for the actor and
    /// triggers it when the interact input is pressed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerInteractor2D : MonoBehaviour
    {
        [SerializeField] private Transform actorRoot;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        [SerializeField, Min(0.1f)] private float interactionRadius = 1.15f;
        /// <summary>
        /// ~0 sets every bit, so all layers are queried by default.
        /// </summary>
        [SerializeField] private LayerMask interactionLayers = ~0;
        /// <summary>
        /// Starting size of the overlap buffer. QueryOverlaps doubles it, up to 256, whenever a
        /// query fills it.
        /// </summary>
        [SerializeField, Min(1)] private int overlapCapacity = 24;
        /// <summary>
        /// Input System control paths. CreateInput skips any that are empty or whitespace, so
        /// either device can be left unbound.
        /// </summary>
        [SerializeField] private string keyboardBinding = "<Keyboard>/e";
        [SerializeField] private string gamepadBinding = "<Gamepad>/buttonSouth";

        private InputAction interactAction;
        private Collider2D[] overlapResults;
        private ContactFilter2D contactFilter;
        private IInteractable2D currentTarget;
        private InteractionOption currentOption;

        /// <summary>
        /// Raised when the target reference, its prompt text or its CanInteract flag changes,
        /// including when the target clears to null.
        /// </summary>
        public event System.Action<PlayerInteractor2D> TargetChanged;

        public Transform ActorTransform => actorRoot != null ? actorRoot : transform;
        public string CurrentPrompt => currentOption.Prompt;
        public bool CanInteract => currentTarget != null && currentOption.CanInteract;

        private void Awake()
        {
            if (actorRoot == null)
                actorRoot = transform;

            // When no coordinator is assigned, one is looked up on the actor root, which may
            // itself have fallen back to this transform.
            if (actionCoordinator == null)
                actionCoordinator = ActorTransform.GetComponent<PlayerActionCoordinator2D>();

            CreateInput();
            RebuildQuery();
        }

        private void OnEnable()
        {
            interactAction?.Enable();
        }

        private void OnDisable()
        {
            interactAction?.Disable();
            // Clearing the target removes the highlight from the old target and notifies listeners
            // that no prompt is available.
            SetCurrentTarget(null, default);
        }

        private void OnDestroy()
        {
            interactAction?.Dispose();
        }

        private void OnValidate()
        {
            // Enforces the same lower bounds as the Min attributes. In play mode it also rebuilds
            // the buffer and filter, so inspector edits take effect at once.
            interactionRadius = Mathf.Max(0.1f, interactionRadius);
            overlapCapacity = Mathf.Max(1, overlapCapacity);

            if (Application.isPlaying)
                RebuildQuery();
        }

        private void Update()
        {
            ResolveTarget();

            if (currentTarget == null || !currentOption.CanInteract)
                return;

            if (actionCoordinator != null && !actionCoordinator.CanStartInteraction)
                return;

            if (interactAction != null && interactAction.WasPressedThisFrame())
            {
                currentTarget.TryInteract(this);
                // Resolves again right after interacting, so the prompt and highlight show the
                // target's new state in the same frame.
                ResolveTarget();
            }
        }

        /// <summary>Looks up a component on the actor root.</summary>
        public T GetCapability<T>() where T : Component
        {
            var root = ActorTransform;
            return root != null ? root.GetComponent<T>() : null;
        }

        public void Configure(
            Transform targetActorRoot,
            float radius,
            LayerMask layers,
            string keyboardControl,
            string gamepadControl)
        {
            actorRoot = targetActorRoot;
            // The coordinator is always replaced from the new root, and becomes null when the root
            // is null.
            actionCoordinator = actorRoot != null ? actorRoot.GetComponent<PlayerActionCoordinator2D>() : null;
            interactionRadius = Mathf.Max(0.1f, radius);
            interactionLayers = layers;
            keyboardBinding = keyboardControl;
            gamepadBinding = gamepadControl;

            if (Application.isPlaying)
            {
                // In play mode the old action is disposed and a new one with the new bindings is
                // enabled. Outside play mode only the fields change, and Awake builds input from
                // them later.
                interactAction?.Dispose();
                CreateInput();
                interactAction.Enable();
                RebuildQuery();
            }
        }

        private void ResolveTarget()
        {
            if (actionCoordinator != null && !actionCoordinator.CanStartInteraction)
            {
                SetCurrentTarget(null, default);
                return;
            }

            if (overlapResults == null || overlapResults.Length == 0)
                RebuildQuery();

            var count = QueryOverlaps();
            IInteractable2D selected = null;
            var selectedOption = new InteractionOption();
            var selectedScore = float.NegativeInfinity;
            var hasMouse = TryGetMouseWorldPosition(out var mouseWorld);

            for (var i = 0; i < count; i++)
            {
                var overlap = overlapResults[i];
                if (overlap == null || !TryFindInteractable(overlap, out var candidate) ||
                    candidate.InteractionTransform == null)
                {
                    continue;
                }

                var option = candidate.GetInteraction(this);
                // An empty prompt means the candidate offers nothing right now. Such a candidate
                // is never targeted, whatever its priority.
                if (string.IsNullOrWhiteSpace(option.Prompt))
                    continue;

                var distanceSqr = ((Vector2)candidate.InteractionTransform.position -
                    (Vector2)ActorTransform.position).sqrMagnitude;
                var pointerHit = hasMouse && ContainsPointer(candidate, overlap, mouseWorld);
                // Each priority step is worth 1000, being usable adds 100, and the pointer adds
                // 1,000,000, so hovering outweighs priority differences below 1000. For example,
                // priority 1 at one unit away and usable scores 1000 - 1 + 100 = 1099, while
                // priority 0 at half a unit and not usable scores -0.25.
                var score = candidate.InteractionPriority * 1000f - distanceSqr +
                    (option.CanInteract ? 100f : 0f) +
                    (pointerHit ? 1000000f : 0f);
                // On a tie, the earlier candidate in overlap order is kept.
                if (score <= selectedScore)
                    continue;

                selectedScore = score;
                selected = candidate;
                selectedOption = option;
            }

            SetCurrentTarget(selected, selectedOption);
        }

        private int QueryOverlaps()
        {
            while (true)
            {
                var count = Physics2D.OverlapCircle(
                    ActorTransform.position,
                    interactionRadius,
                    contactFilter,
                    overlapResults);
                // A full buffer may mean colliders were dropped, so the buffer doubles and the
                // query repeats, for example 24, 48, 96, 192, then 256. At 256 the method returns
                // whatever fit.
                if (count < overlapResults.Length || overlapResults.Length >= 256)
                    return count;

                var nextSize = Mathf.Min(overlapResults.Length * 2, 256);
                overlapResults = new Collider2D[nextSize];
            }
        }

        private void SetCurrentTarget(IInteractable2D target, InteractionOption option)
        {
            var targetChanged = !ReferenceEquals(currentTarget, target);
            var promptChanged = targetChanged ||
                currentOption.Prompt != option.Prompt ||
                currentOption.CanInteract != option.CanInteract;

            // The highlight moves only when the target reference changes, so a change to the
            // prompt alone does not toggle it off and on.
            if (targetChanged && currentTarget is IInteractionHighlight2D previous)
                previous.SetInteractionHighlighted(false);

            currentTarget = target;
            currentOption = option;

            if (targetChanged && currentTarget is IInteractionHighlight2D next)
                next.SetInteractionHighlighted(true);

            if (promptChanged)
                TargetChanged?.Invoke(this);
        }

        private void RebuildQuery()
        {
            overlapResults = new Collider2D[Mathf.Max(1, overlapCapacity)];
            contactFilter = new ContactFilter2D
            {
                useTriggers = true,
                useLayerMask = true,
                layerMask = interactionLayers,
            };
        }

        private void CreateInput()
        {
            interactAction = new InputAction("Interact", InputActionType.Button);
            if (!string.IsNullOrWhiteSpace(keyboardBinding))
                interactAction.AddBinding(keyboardBinding);
            if (!string.IsNullOrWhiteSpace(gamepadBinding))
                interactAction.AddBinding(gamepadBinding);
        }

        private static bool TryFindInteractable(
            Collider2D source,
            out IInteractable2D interactable)
        {
            // Walks from the collider's own object up through its parents, including inactive
            // components. The first IInteractable2D found is used.
            foreach (var behaviour in source.GetComponentsInParent<MonoBehaviour>(true))
            {
                if (behaviour is IInteractable2D candidate)
                {
                    interactable = candidate;
                    return true;
                }
            }

            interactable = null;
            return false;
        }

        private static bool TryGetMouseWorldPosition(out Vector2 worldPosition)
        {
            var mouse = Mouse.current;
            var camera = Camera.main;
            if (mouse == null || camera == null)
            {
                worldPosition = default;
                return false;
            }

            var screen = mouse.position.ReadValue();
            var world = camera.ScreenToWorldPoint(screen);
            // The z depth is dropped, and the point is used as a 2D world position.
            worldPosition = new Vector2(world.x, world.y);
            return true;
        }

        private static bool ContainsPointer(
            IInteractable2D candidate,
            Collider2D overlap,
            Vector2 worldPosition)
        {
            // A pointer target can define its own hit area. Otherwise the overlapping collider's
            // shape decides whether the pointer is over the candidate.
            if (candidate is IInteractionPointerTarget2D pointerTarget &&
                pointerTarget.ContainsInteractionPoint(worldPosition))
            {
                return true;
            }

            return overlap != null && overlap.OverlapPoint(worldPosition);
        }
    }
}
