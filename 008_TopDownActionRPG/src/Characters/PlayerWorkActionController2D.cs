/*
 * Runs tool work actions such as hoe, water, chop and mine. TryPerform checks busy state, stamina
 * and the action coordinator, claims the interaction, locks movement, and asks the animator to
 * play the action toward a target for a set number of cycles. Stamina is charged inside the impact
 * callback and refunded if the caller's impact handler reports failure. Finish is the single
 * teardown path, reached from the animation's end or from Cancel: it unlocks movement, releases
 * the coordinator and then runs the caller's completion callback.
 */
using System;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Interaction;
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    /// <summary>Coordinates facing-locked work animations with authored action timing.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EightDirectionSpriteAnimator2D))]
    [RequireComponent(typeof(PlayerStamina2D))]
    public sealed class PlayerWorkActionController2D : MonoBehaviour
    {
        [Header("Stamina Cost")]
        [SerializeField, Min(0)]
        private int hoeCost = 10;

        [SerializeField, Min(0)]
        private int waterCost = 6;

        [SerializeField, Min(0)]
        private int chopCost = 15;

        [SerializeField, Min(0)]
        private int mineCost = 18;

        [Header("Animation Cycles Per Work Action")]
        [SerializeField, Min(1)]
        private int hoeCycles = 3;

        [SerializeField, Min(1)]
        private int waterCycles = 2;

        [SerializeField, Min(1)]
        private int chopCycles = 3;

        [SerializeField, Min(1)]
        private int mineCycles = 3;

        [SerializeField]
        private EightDirectionSpriteAnimator2D animator;

        [SerializeField]
        private PlayerStamina2D stamina;

        [SerializeField]
        private UnitMotor2D motor;

        [SerializeField]
        private PlayerActionCoordinator2D actionCoordinator;

        /// <summary>
        /// Completion callback for the action in progress. A non-null value also marks an action as
        /// pending for Cancel.
        /// </summary>
        private Action finishedCallback;

        /// <summary>
        /// Busy reflects any action playing on the animator, so an action started by another
        /// component on the same animator also counts.
        /// </summary>
        public bool IsBusy => animator != null && animator.IsActionPlaying;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnDisable()
        {
            Cancel();
        }

        public bool CanPerform(PlayerAnimationAction action)
        {
            ResolveReferences();
            // A missing coordinator allows the action, but a missing stamina component makes
            // HasEnoughStamina false and blocks it.
            return !IsBusy && HasEnoughStamina(action)
                && (actionCoordinator == null || actionCoordinator.CanStartInteraction);
        }

        public bool HasEnoughStamina(PlayerAnimationAction action)
        {
            ResolveReferences();
            return stamina != null && stamina.CanSpend(GetCost(action));
        }

        public bool TryPerform(
            PlayerAnimationAction action,
            Vector2 targetWorldPosition,
            Func<bool> onImpact,
            Action onFinished = null)
        {
            // Idle, Walk and Roll are not work actions and are refused, as is a call without an
            // impact handler.
            if (action == PlayerAnimationAction.Idle || action == PlayerAnimationAction.Walk
                || action == PlayerAnimationAction.Roll || onImpact == null
                || !CanPerform(action))
            {
                return false;
            }

            if (actionCoordinator != null && !actionCoordinator.TryBeginInteraction(this))
            {
                return false;
            }

            // Direction points from the player toward the target and is passed to the animator
            // without normalizing.
            Vector2 direction = targetWorldPosition - (Vector2)transform.position;
            motor?.SetInteractionMovementLocked(true);
            finishedCallback = onFinished;
            int preparedCost = GetCost(action);
            // Preserve failed-target animations: the item ability decides whether its authored
            // success point is reachable, then commits stamina only when an impact succeeds.
            bool started = animator.TryPlayAction(action, direction, () =>
            {
                // If stamina has dropped below the cost since the start check, the impact is
                // skipped, but the animation keeps playing.
                if (stamina == null || !stamina.TrySpend(preparedCost))
                {
                    return;
                }
                if (!onImpact())
                {
                    // Refund example: chop costs 15 with 20 stamina; the spend leaves 5, and a
                    // failed impact restores it to 20.
                    stamina.Restore(preparedCost);
                }
            }, Finish, GetCycleCount(action));
            // A refused start undoes the movement lock, the coordinator claim and the stored
            // callback, leaving state as it was before the call.
            if (!started)
            {
                motor?.SetInteractionMovementLocked(false);
                actionCoordinator?.EndInteraction(this);
                finishedCallback = null;
            }
            return started;
        }

        public void Cancel()
        {
            // With nothing playing and no pending callback there is nothing to cancel, so
            // OnDisable does not release the coordinator needlessly.
            if (!IsBusy && finishedCallback == null)
            {
                return;
            }
            animator?.CancelAction();
            Finish();
        }

        public void Configure(
            EightDirectionSpriteAnimator2D spriteAnimator,
            PlayerStamina2D playerStamina,
            UnitMotor2D unitMotor,
            PlayerActionCoordinator2D coordinator,
            int hoeStamina = 10,
            int waterStamina = 6,
            int chopStamina = 15,
            int mineStamina = 18,
            int hoeAnimationCycles = 3,
            int waterAnimationCycles = 2,
            int chopAnimationCycles = 3,
            int mineAnimationCycles = 3)
        {
            animator = spriteAnimator;
            stamina = playerStamina;
            motor = unitMotor;
            actionCoordinator = coordinator;
            hoeCost = Mathf.Max(0, hoeStamina);
            waterCost = Mathf.Max(0, waterStamina);
            chopCost = Mathf.Max(0, chopStamina);
            mineCost = Mathf.Max(0, mineStamina);
            hoeCycles = Mathf.Max(1, hoeAnimationCycles);
            waterCycles = Mathf.Max(1, waterAnimationCycles);
            chopCycles = Mathf.Max(1, chopAnimationCycles);
            mineCycles = Mathf.Max(1, mineAnimationCycles);
        }

        private int GetCost(PlayerAnimationAction action)
        {
            switch (action)
            {
                case PlayerAnimationAction.Hoe: return hoeCost;
                case PlayerAnimationAction.Water: return waterCost;
                case PlayerAnimationAction.Chop: return chopCost;
                case PlayerAnimationAction.Mine: return mineCost;
                default: return 0;
            }
        }

        private int GetCycleCount(PlayerAnimationAction action)
        {
            switch (action)
            {
                case PlayerAnimationAction.Hoe: return Mathf.Max(1, hoeCycles);
                case PlayerAnimationAction.Water: return Mathf.Max(1, waterCycles);
                case PlayerAnimationAction.Chop: return Mathf.Max(1, chopCycles);
                case PlayerAnimationAction.Mine: return Mathf.Max(1, mineCycles);
                // Values are clamped again, so the animator is always asked for at least one
                // cycle.
                default: return 1;
            }
        }

        private void Finish()
        {
            // The callback is read and cleared before it is invoked, so a callback that starts a
            // new action keeps that action's newly stored callback.
            Action callback = finishedCallback;
            finishedCallback = null;
            // Movement and the coordinator are released before the callback runs, so the caller
            // can start another action right away.
            motor?.SetInteractionMovementLocked(false);
            actionCoordinator?.EndInteraction(this);
            callback?.Invoke();
        }

        private void ResolveReferences()
        {
            if (animator == null)
            {
                animator = GetComponent<EightDirectionSpriteAnimator2D>();
            }
            if (stamina == null)
            {
                stamina = GetComponent<PlayerStamina2D>();
            }
            if (motor == null)
            {
                motor = GetComponent<UnitMotor2D>();
            }
            if (actionCoordinator == null)
            {
                actionCoordinator = GetComponent<PlayerActionCoordinator2D>();
            }
        }
    }
}
