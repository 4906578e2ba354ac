/*
 * Reads a Move input action each frame, shortens it to at most unit length and stores it in
 * moveInput, and each physics step eases the Rigidbody2D velocity toward that input times maximum
 * speed. Update also feeds the animator the input direction and the body's current speed, while
 * FixedUpdate applies the velocity change, so moveInput is the only state the two share. The
 * action is built in Awake, enabled and disabled with the component, and disposed on destroy.
 * Disabling also zeroes input and velocity, so the body does not keep drifting while the component
 * is inactive.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Characters
{
    /// <summary>
    /// Moves the player Rigidbody2D using a keyboard/gamepad Move action and drives
    /// DirectionalSpriteAnimator with the input direction and the Rigidbody2D speed.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class PlayerMovement2D : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private Rigidbody2D body;

        [SerializeField]
        private DirectionalSpriteAnimator directionalAnimator;

        [Header("Speed")]
        [SerializeField, Min(0f)]
        private float maximumSpeed = 4.25f;

        [SerializeField, Min(0f)]
        private float acceleration = 18f;

        [SerializeField, Min(0f)]
        private float deceleration = 14f;

        /// <summary>
        /// Scales acceleration when the input points more than 90 degrees away from current motion,
        /// so turning around is quicker than starting from rest; Min(1) keeps it from ever slowing
        /// a reversal.
        /// </summary>
        [SerializeField, Min(1f)]
        private float reverseAccelerationMultiplier = 1.6f;

        private InputAction moveAction;
        private Vector2 moveInput;

        public Vector2 MoveInput => moveInput;
        public Vector2 Velocity => body == null ? Vector2.zero : body.linearVelocity;

        private void Awake()
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (directionalAnimator == null)
            {
                directionalAnimator = GetComponent<DirectionalSpriteAnimator>();
            }

            CreateMoveAction();
        }

        private void OnEnable()
        {
            moveAction?.Enable();
        }

        private void OnDisable()
        {
            moveAction?.Disable();
            moveInput = Vector2.zero;

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
            }
        }

        private void OnDestroy()
        {
            moveAction?.Dispose();
        }

        private void Update()
        {
            moveInput = moveAction?.ReadValue<Vector2>() ?? Vector2.zero;

            // Keyboard composites give (1, 1) on diagonals, with squared length 2. Normalizing
            // gives about (0.707, 0.707), so diagonal movement is no faster than straight
            // movement, while a stick inside the unit circle keeps its analog magnitude.
            if (moveInput.sqrMagnitude > 1f)
            {
                moveInput.Normalize();
            }

            directionalAnimator?.SetMotion(moveInput, Velocity.magnitude);
        }

        private void FixedUpdate()
        {
            Vector2 currentVelocity = body.linearVelocity;
            bool hasInput = moveInput.sqrMagnitude > 0.0001f;
            Vector2 desiredVelocity = hasInput ? moveInput * maximumSpeed : Vector2.zero;
            // With a 0.02 s fixed step, acceleration 18 changes velocity by 0.36 per step, so
            // reaching 4.25 from rest takes about 12 steps; releasing the input uses deceleration
            // 14 instead.
            float speedChange = hasInput ? acceleration : deceleration;

            if (hasInput && currentVelocity.sqrMagnitude > 0.0001f)
            {
                float direction = Vector2.Dot(currentVelocity.normalized, desiredVelocity.normalized);
                if (direction < 0f)
                {
                    speedChange *= reverseAccelerationMultiplier;
                }
            }

            // MoveTowards limits the change of the whole velocity vector, so direction and
            // magnitude converge together and the target is never overshot.
            body.linearVelocity = Vector2.MoveTowards(
                currentVelocity,
                desiredVelocity,
                speedChange * Time.fixedDeltaTime);
        }

        public void Configure(
            Rigidbody2D rigidbody2D,
            DirectionalSpriteAnimator animator)
        {
            body = rigidbody2D;
            directionalAnimator = animator;
        }

        private void CreateMoveAction()
        {
            moveAction = new InputAction(
                name: "Move",
                type: InputActionType.Value,
                expectedControlType: "Vector2");

            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");

            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");

            moveAction.AddBinding("<Gamepad>/leftStick");
        }
    }
}
