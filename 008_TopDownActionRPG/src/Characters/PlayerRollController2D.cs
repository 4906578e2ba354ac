/*
 * Runs a dodge roll. TryRoll checks the roll state, cooldown, animator and coordinator, picks a
 * direction, starts the roll animation and locks the motor, after which FixedUpdate moves the body
 * by the curve-driven distance each physics step. FinishRoll ends the roll from three paths: the
 * animation's finish callback, FixedUpdate reaching full progress, or the component being
 * disabled. It clears the roll state, starts the cooldown and unlocks the motor, and its rolling
 * guard makes repeated calls for the same roll do nothing.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Interaction;
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    /// <summary>
    /// Performs a short dodge roll that moves the body along a distance curve
    /// while the roll animation plays.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerRollController2D : MonoBehaviour, IPlayerInteractionBlocker
    {
        private const int CurrentContentVersion = 2;

        [SerializeField]
        private EightDirectionSpriteAnimator2D animator;

        [SerializeField]
        private UnitMotor2D motor;

        [SerializeField]
        private Rigidbody2D body;

        [SerializeField]
        private PlayerActionCoordinator2D actionCoordinator;

        [SerializeField, HideInInspector]
        private int contentVersion;

        [SerializeField, Min(0.1f)]
        private float distance = 2.5f;

        [SerializeField, Min(0.05f)]
        private float duration = 0.4f;

        /// <summary>
        /// Maps normalized time (0 to 1) to the fraction of the total distance covered. The default
        /// curve front-loads the motion, reaching 0.55 of the distance at a quarter of the duration
        /// and 0.85 at 0.55.
        /// </summary>
        [SerializeField]
        private AnimationCurve distanceProgress = CreateDefaultDistanceProgress();

        [SerializeField, Min(0f)]
        private float cooldown = 0.12f;

        private Vector2 direction;
        private float elapsed;
        /// <summary>
        /// Distance already applied this roll. Each step moves only the difference between the
        /// curve target and this value, so the total follows the curve whatever the step size.
        /// </summary>
        private float travelledDistance;
        private float cooldownUntil;
        private bool rolling;

        public bool IsRolling => rolling;
        public bool BlocksInteraction => IsRolling;
        public int ContentVersion => contentVersion;

        private void Awake()
        {
            ResolveReferences();
        }

        private void FixedUpdate()
        {
            if (!IsRolling || body == null)
            {
                return;
            }
            // Elapsed is capped at duration, so progress reaches exactly 1 on the final step and
            // the roll ends there.
            elapsed = Mathf.Min(duration, elapsed + Time.fixedDeltaTime);
            float progress = Mathf.Clamp01(elapsed / duration);

            float distanceFraction = Mathf.Clamp01(distanceProgress != null
                ? distanceProgress.Evaluate(progress)
                : progress);

            float targetDistance = distance * distanceFraction;
            // Max(0, …) keeps the body from moving backward if a custom curve dips. For example,
            // with distance 2.5, reaching progress 0.25 on the default curve sets the target to
            // 1.375 units.
            float step = Mathf.Max(0f, targetDistance - travelledDistance);
            travelledDistance = targetDistance;
            if (step > 0f)
            {
                body.MovePosition(body.position + direction * step);
            }

            if (progress >= 1f)
            {
                FinishRoll();
            }
        }

        private void OnDisable()
        {
            FinishRoll();
        }

        public bool TryRoll(Vector2 requestedDirection)
        {
            ResolveReferences();
            // The roll only checks that the coordinator allows interaction; it never claims an
            // interaction through it.
            if (IsRolling || Time.time < cooldownUntil || animator == null
                || animator.IsActionPlaying
                || (actionCoordinator != null && !actionCoordinator.CanStartInteraction))
            {
                return false;
            }
            Vector2 facing = animator.FacingVector;
            // Direction falls back from the requested vector to the animator's facing, then to
            // straight down when both are near zero.
            direction = requestedDirection.sqrMagnitude > 0.0001f
                ? requestedDirection.normalized
                : facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.down;
            if (!animator.TryPlayAction(PlayerAnimationAction.Roll, direction, null, FinishRoll, 1))
            {
                return false;
            }
            // The motor lock and rolling flag are set only after the animation has started, so a
            // refused animation leaves no state to undo.
            motor?.SetInteractionMovementLocked(true);
            rolling = true;
            elapsed = 0f;
            travelledDistance = 0f;
            return true;
        }

        public void Configure(
            EightDirectionSpriteAnimator2D spriteAnimator,
            UnitMotor2D unitMotor,
            Rigidbody2D rigidbody2D,
            PlayerActionCoordinator2D coordinator,
            float rollDistance = 2.5f,
            float rollDuration = 0.4f,
            float rollCooldown = 0.12f)
        {
            animator = spriteAnimator;
            motor = unitMotor;
            body = rigidbody2D;
            actionCoordinator = coordinator;
            distance = Mathf.Max(0.1f, rollDistance);
            duration = Mathf.Max(0.05f, rollDuration);
            distanceProgress = CreateDefaultDistanceProgress();
            cooldown = Mathf.Max(0f, rollCooldown);
            contentVersion = CurrentContentVersion;
        }

        private void FinishRoll()
        {
            if (!IsRolling)
            {
                return;
            }
            rolling = false;
            elapsed = 0f;
            travelledDistance = 0f;
            cooldownUntil = Time.time + cooldown;
            motor?.SetInteractionMovementLocked(false);
        }

        private void ResolveReferences()
        {
            if (animator == null)
            {
                animator = GetComponent<EightDirectionSpriteAnimator2D>();
            }
            if (motor == null)
            {
                motor = GetComponent<UnitMotor2D>();
            }
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }
            if (actionCoordinator == null)
            {
                actionCoordinator = GetComponent<PlayerActionCoordinator2D>();
            }
        }

        private static AnimationCurve CreateDefaultDistanceProgress()
        {
            return new AnimationCurve(
                new Keyframe(0f, 0f, 2.2f, 2.2f),
                new Keyframe(0.25f, 0.55f, 2.2f, 1f),
                new Keyframe(0.55f, 0.85f, 1f, 0.333333f),
                new Keyframe(1f, 1f, 0.333333f, 0f));
        }
    }
}
