/*
 * Polls the keyboard and gamepad each frame, turns them into one movement vector, and passes it to
 * the motor and the directional animator. It also starts rolls. The pause menu can suppress
 * everything. Otherwise movement is zeroed while an owner holds a block or, when configured, while
 * the action coordinator reports an active interaction. A roll press goes to the roll controller
 * with the current direction, and movement input stays zeroed while the roll lasts. Other
 * components block movement through SetMovementBlocked with themselves as owner, and only the
 * stored owner can lift the block.
 */
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Reads the supported keyboard and gamepad devices, drives the shared
    /// movement motor, and coordinates the directional character animator.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(UnitMotor2D))]
    [RequireComponent(typeof(EightDirectionSpriteAnimator2D))]
    public sealed class SettlementPlayerInput2D : MonoBehaviour
    {
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private EightDirectionSpriteAnimator2D animator;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        [SerializeField] private PlayerRollController2D rollController;
        [SerializeField] private bool blockDuringCoordinatedInteraction;
        /// <summary>
        /// Holds one owner at a time. A newer blocker replaces the previous one, and only the
        /// stored owner clears it.
        /// </summary>
        private Object movementBlockOwner;

        public Vector2 MoveInput { get; private set; }
        public bool IsMovementBlocked => movementBlockOwner != null;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Re-enabling hands control back to the motor and clears its attack, charge and
            // interaction locks.
            motor?.SetControlEnabled(true);
            motor?.SetAttackMovementLocked(false);
            motor?.SetChargeMovementLocked(false);
            motor?.SetInteractionMovementLocked(false);
        }

        private void OnDisable()
        {
            // Zeroing on disable stops the motor and the animation from carrying on with the last
            // input.
            MoveInput = Vector2.zero;
            motor?.SetMoveInput(Vector2.zero);
            animator?.SetMotion(Vector2.zero, 0f);
        }

        private void Update()
        {
            // Returning early leaves the motor with whatever input it was last given.
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }
            bool blockMovement = movementBlockOwner != null ||
                (blockDuringCoordinatedInteraction && actionCoordinator != null && actionCoordinator.IsInteractionActive);
            Vector2 input = blockMovement ? Vector2.zero : ReadMoveInput();
            // Diagonal keys give a length of about 1.41, which is normalized to 1. Stick values of
            // length 1 or less pass through unchanged.
            if (input.sqrMagnitude > 1f)
            {
                input.Normalize();
            }

            // TryRoll receives the direction read this frame, or zero if no direction is held.
            if (!blockMovement && WasRollPressedThisFrame())
            {
                rollController?.TryRoll(input);
            }

            // Checked after TryRoll, so a roll started this frame already suppresses walking
            // input.
            if (rollController != null && rollController.IsRolling)
            {
                input = Vector2.zero;
            }

            MoveInput = input;
            motor?.SetMoveInput(input);
            // The animator gets the input as its direction and the motor's real velocity magnitude
            // as its speed, or zero when there is no motor.
            animator?.SetMotion(input, motor != null ? motor.Velocity.magnitude : 0f);
        }

        /// <summary>
        /// Assigns the given references directly, nulls included. Only the roll controller is
        /// looked up on the GameObject, and only if it is still unset.
        /// </summary>
        public void Configure(
            UnitMotor2D unitMotor,
            EightDirectionSpriteAnimator2D spriteAnimator,
            PlayerActionCoordinator2D coordinator)
        {
            motor = unitMotor;
            animator = spriteAnimator;
            actionCoordinator = coordinator;
            if (rollController == null)
            {
                rollController = GetComponent<PlayerRollController2D>();
            }
        }

        public void SetMovementBlocked(Object owner, bool blocked)
        {
            // A null owner is ignored, since it could never be matched later to clear the block.
            if (owner == null)
            {
                return;
            }

            if (blocked)
            {
                // Motor and animator are zeroed at once instead of waiting for the next Update.
                movementBlockOwner = owner;
                MoveInput = Vector2.zero;
                motor?.SetMoveInput(Vector2.zero);
                animator?.SetMotion(Vector2.zero, 0f);
            }
            else if (movementBlockOwner == owner)
            {
                // A release from any owner other than the stored one is ignored.
                movementBlockOwner = null;
            }
        }

        private Vector2 ReadMoveInput()
        {
            // Takes whichever device has the larger deflection, compared by squared length. On a
            // tie the keyboard wins.
            Vector2 best = Vector2.zero;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Opposing keys cancel: D with A gives 0, and D alone gives 1.
                float x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f) -
                    (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                float y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f) -
                    (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
                Vector2 keyboardInput = new Vector2(x, y);
                if (keyboardInput.sqrMagnitude > best.sqrMagnitude)
                {
                    best = keyboardInput;
                }
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                Vector2 gamepadInput = gamepad.leftStick.ReadValue();
                if (gamepadInput.sqrMagnitude > best.sqrMagnitude)
                {
                    best = gamepadInput;
                }
            }

            return best;
        }
        private static bool WasRollPressedThisFrame()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.spaceKey.wasPressedThisFrame)
            {
                return true;
            }
            Gamepad gamepad = Gamepad.current;
            // Space or the gamepad east button starts a roll, but only on the frame the press
            // begins.
            return gamepad != null && gamepad.buttonEast.wasPressedThisFrame;
        }

        /// <summary>
        /// Fills in only the references left empty in the inspector.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null)
            {
                motor = GetComponent<UnitMotor2D>();
            }

            if (animator == null)
            {
                animator = GetComponent<EightDirectionSpriteAnimator2D>();
            }

            if (actionCoordinator == null)
            {
                actionCoordinator = GetComponent<PlayerActionCoordinator2D>();
            }

            if (rollController == null)
            {
                rollController = GetComponent<PlayerRollController2D>();
            }
        }
    }
}
