/*
 * Moves a unit's Rigidbody2D each physics step by adding three velocities: locomotion steered
 * toward the movement input, knockback that decays to zero, and an attack lunge that covers a set
 * distance. Callers send input through SetMoveInput and scale or block locomotion through speed
 * multipliers, three lock flags, a timed lock and a control switch. While any of these blocks
 * movement, the locomotion target is zero, but knockback and attack motion still apply.
 * FixedUpdate writes the body's velocity outright, replacing whatever else set it since the
 * previous step.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class UnitMotor2D : MonoBehaviour
    {
        [SerializeField]
        private Rigidbody2D body;

        [SerializeField, Min(0f)]
        private float maximumSpeed = 4.25f;

        [SerializeField, Min(0f)]
        private float acceleration = 28f;

        [SerializeField, Min(0f)]
        private float deceleration = 24f;

        [SerializeField, Min(0f)]
        private float knockbackDamping = 18f;

        private Vector2 moveInput;

        private Vector2 locomotionVelocity;

        private Vector2 knockbackVelocity;

        private Vector2 attackMotionVelocity;

        private Vector2 attackMotionDirection;

        private float attackMotionSpeed;

        private float attackMotionRemaining;

        /// <summary>
        /// Kept in 0 to 1, so actions can slow or halt locomotion but never speed it up.
        /// </summary>
        private float actionSpeedMultiplier = 1f;

        /// <summary>
        /// Game time until which movement stays locked; LockMovement only ever pushes it later.
        /// </summary>
        private float movementLockedUntil;

        private bool attackMovementLocked;

        private bool chargeMovementLocked;

        private float terrainSpeedMultiplier = 1f;

        private float locomotionSpeedMultiplier = 1f;

        private float simulationSpeed = 1f;

        private bool controlEnabled = true;

        private bool interactionMovementLocked;

        public void SetLocomotionSpeedMultiplier(float value)
        {
            // Kept in 0.1 to 1, so this multiplier can slow locomotion but never stop it.
            locomotionSpeedMultiplier = Mathf.Clamp(value, 0.1f, 1f);
        }

        public void SetSimulationSpeed(float value)
        {
            // Scales only the locomotion target, not knockback or attack motion; zero halts
            // walking.
            simulationSpeed = Mathf.Max(0f, value);
        }

        public void SetTerrainSpeedMultiplier(float value)
        {
            terrainSpeedMultiplier = Mathf.Clamp(value, 0.5f, 2f);
        }


        public Vector2 Velocity => body != null ? body.linearVelocity : Vector2.zero;

        public Vector2 MoveInput => moveInput;

        public float MaximumSpeed => maximumSpeed;

        /// <summary>
        /// Movement is allowed only when control is on, none of the three lock flags is set and the
        /// timed lock has passed.
        /// </summary>
        public bool CanMove =>
            controlEnabled &&
            !attackMovementLocked &&
            !chargeMovementLocked &&
            !interactionMovementLocked &&
            Time.time >= movementLockedUntil;

        private void Awake()
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }
        }

        /// <summary>
        /// Clears motion, input and the charge and interaction locks, but the attack lock, control
        /// switch, timed lock and multipliers carry over into the next enable.
        /// </summary>
        private void OnDisable()
        {
            moveInput = Vector2.zero;
            locomotionVelocity = Vector2.zero;
            knockbackVelocity = Vector2.zero;
            attackMotionVelocity = Vector2.zero;
            attackMotionRemaining = 0f;
            chargeMovementLocked = false;
            interactionMovementLocked = false;

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
            }
        }

        private void FixedUpdate()
        {
            // Input longer than 1 is normalized so diagonals are not faster: (1, 1) becomes about
            // (0.707, 0.707). Shorter input such as (0.5, 0) is kept, which gives partial speed.
            var normalizedInput = moveInput.sqrMagnitude > 1f
                ? moveInput.normalized
                : moveInput;
            var desiredLocomotion = CanMove
                ? normalizedInput *
                  maximumSpeed *
                  actionSpeedMultiplier *
                  terrainSpeedMultiplier *
                  locomotionSpeedMultiplier *
                  simulationSpeed
                : Vector2.zero;
            // Uses the acceleration rate while there is a target and the deceleration rate
            // otherwise. With acceleration 28 and a 0.02 s step, speed rises 0.56 per step, so it
            // reaches 4.25 in about 8 steps.
            var rate = desiredLocomotion.sqrMagnitude > 0.0001f
                ? acceleration
                : deceleration;
            locomotionVelocity = Vector2.MoveTowards(
                locomotionVelocity,
                desiredLocomotion,
                rate * Time.fixedDeltaTime);
            // Knockback fades linearly: at 18 per second and 0.02 s per step it loses 0.36 per
            // step, so an impulse of 3 is gone in about 9 steps.
            knockbackVelocity = Vector2.MoveTowards(
                knockbackVelocity,
                Vector2.zero,
                knockbackDamping * Time.fixedDeltaTime);
            UpdateAttackMotion();
            body.linearVelocity = locomotionVelocity + knockbackVelocity + attackMotionVelocity;
        }

        public void SetMoveInput(Vector2 input)
        {
            moveInput = input;
        }

        public void SetActionSpeedMultiplier(float multiplier)
        {
            actionSpeedMultiplier = Mathf.Clamp01(multiplier);
        }

        /// <summary>
        /// Walking velocity is cut at once only when the lock turns on, so repeated locking calls
        /// do not keep overwriting the body's velocity.
        /// </summary>
        public void SetAttackMovementLocked(bool locked)
        {
            if (locked && !attackMovementLocked)
            {
                StopLocomotionVelocity();
            }

            attackMovementLocked = locked;
        }

        public void SetChargeMovementLocked(bool locked)
        {
            if (locked && !chargeMovementLocked)
            {
                StopLocomotionVelocity();
            }

            chargeMovementLocked = locked;
        }

        public void SetInteractionMovementLocked(bool locked)
        {
            if (locked && !interactionMovementLocked)
            {
                StopLocomotionVelocity();
            }

            interactionMovementLocked = locked;
        }

        public void LockMovement(float duration)
        {
            // A shorter lock never cuts short a longer one, and a negative duration counts as
            // zero.
            movementLockedUntil = Mathf.Max(
                movementLockedUntil,
                Time.time + Mathf.Max(0f, duration));
        }

        public void ApplyImpulse(Vector2 velocity)
        {
            // Impulses add up with any knockback still fading.
            knockbackVelocity += velocity;
        }

        public void BeginAttackMotion(Vector2 direction, float distance, float duration)
        {
            // A zero direction falls back to +x.
            var normalizedDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector2.right;
            var clampedDistance = Mathf.Max(0f, distance);
            // The duration is at least one physics step, which keeps the speed finite. Example:
            // distance 1 over 0.25 s gives 4 units per second.
            var clampedDuration = Mathf.Max(Time.fixedDeltaTime, duration);

            attackMotionDirection = normalizedDirection;
            attackMotionRemaining = clampedDistance;
            attackMotionSpeed = clampedDistance / clampedDuration;
            // The lunge velocity is set by UpdateAttackMotion in the next FixedUpdate.
            attackMotionVelocity = Vector2.zero;
        }

        public void CancelAttackMotion()
        {
            // While attack-locked, locomotion is already zero, so this leaves only knockback on
            // the body and removes the lunge now instead of at the next step.
            if (body != null && attackMovementLocked)
            {
                body.linearVelocity = knockbackVelocity;
            }

            attackMotionVelocity = Vector2.zero;
            attackMotionDirection = Vector2.zero;
            attackMotionSpeed = 0f;
            attackMotionRemaining = 0f;
        }

        public void SetControlEnabled(bool enabled)
        {
            controlEnabled = enabled;

            // Turning control off also drops input and walking velocity at once; knockback and
            // attack motion go on.
            if (!enabled)
            {
                moveInput = Vector2.zero;
                locomotionVelocity = Vector2.zero;
            }
        }

        /// <summary>
        /// Clears every motion source but keeps all locks and multipliers as they are.
        /// </summary>
        public void Stop()
        {
            moveInput = Vector2.zero;
            locomotionVelocity = Vector2.zero;
            knockbackVelocity = Vector2.zero;
            CancelAttackMotion();

            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
            }
        }

        public void Configure(Rigidbody2D rigidbody2D, float speed)
        {
            body = rigidbody2D;
            maximumSpeed = Mathf.Max(0f, speed);
        }

        private void UpdateAttackMotion()
        {
            // Runs every physics step; with no distance left it resets the attack state each time.
            if (attackMotionRemaining <= 0f || attackMotionSpeed <= 0f)
            {
                CancelAttackMotion();
                return;
            }

            // The last step is cut to the distance that remains, and the velocity is taken from
            // the step so one physics step covers it exactly. Example: 0.04 left at speed 4 with a
            // 0.02 s step gives a step of 0.04 and a velocity of 2.
            var step = Mathf.Min(
                attackMotionRemaining,
                attackMotionSpeed * Time.fixedDeltaTime);
            attackMotionRemaining -= step;
            attackMotionVelocity = attackMotionDirection *
                                   (step / Time.fixedDeltaTime);

            // Snaps a tiny remainder to zero so the next step ends the motion.
            if (attackMotionRemaining <= 0.0001f)
            {
                attackMotionRemaining = 0f;
            }
        }

        private void StopLocomotionVelocity()
        {
            locomotionVelocity = Vector2.zero;

            if (body != null)
            {
                // Keeps knockback and the lunge on the body while removing walking velocity now
                // rather than at the next FixedUpdate.
                body.linearVelocity = knockbackVelocity + attackMotionVelocity;
            }
        }
    }
}
