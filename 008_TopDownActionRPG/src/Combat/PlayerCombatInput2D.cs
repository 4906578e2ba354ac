/*
 * Turns player input into movement, aiming, blocking and attacks each frame, using input actions
 * it builds in code. Update resets everything when the unit is dead, when the coordinator
 * disallows combat or when defense cannot act. Otherwise it moves the motor, aims while no attack
 * runs and calls ProcessCombatInput. A short press and release gives a light attack or a queued
 * chain step. Holding past the start delay plays the charge phases, and releasing in the Ready
 * phase fires the heavy attack. Openings that fail to start are buffered briefly and retried, and
 * all hold timing uses unscaled time.
 */
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    public sealed class PlayerCombatInput2D : MonoBehaviour, IPlayerInteractionBlocker
    {
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private AttackRunner2D attackRunner;
        [SerializeField] private UnitDefense2D defense;
        [SerializeField] private CombatSpriteAnimator2D animator;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        [SerializeField] private Camera worldCamera;
        [SerializeField] private PixelPerfectPresentationCamera pixelPresentation;
        [SerializeField, Min(-1)] private int lightAttackStartIndex = 0;
        [SerializeField, Min(-1)] private int heavyAttackIndex = 2;
        /// <summary>
        /// Hold time before any charge visuals start; a release before this still reads as a tap
        /// and gives a light attack.
        /// </summary>
        [SerializeField, Min(0f)] private float heavyChargeStartDelay = 0.22f;
        /// <summary>
        /// Minimum hold before the heavy is ready; the effective time is HeavyChargeDuration, which
        /// is longer if start delay plus intro exceeds this.
        /// </summary>
        [SerializeField, Min(0.1f)] private float heavyHoldThreshold = 1.35f;
        [SerializeField] private HeavyChargePresentation heavyCharge = new HeavyChargePresentation();
        [SerializeField, Min(0.05f)] private float inputBufferDuration = 0.15f;

        private InputAction moveAction;
        private InputAction attackAction;
        private InputAction blockAction;
        private InputAction debugAction;
        private InputAction restartAction;
        private float attackPressedAt;
        /// <summary>
        /// Buffered opening state, where an index of -1 means nothing is buffered; a retry reuses
        /// the stored combo sequence, and the prepared flag picks the prepared start path.
        /// </summary>
        private float bufferedOpeningExpiresAt = -1f;
        private int bufferedOpeningAttackIndex = -1;
        private int bufferedOpeningComboSequence;
        private bool bufferedOpeningWasPrepared;
        private bool attackHeld;
        /// <summary>
        /// Set at press time and kept until release, so a hold that touched blocking can neither
        /// charge nor fire, even after block is let go.
        /// </summary>
        private bool attackCancelledByBlock;
        /// <summary>
        /// The charge stage being shown; it is read at release to choose between the heavy attack,
        /// the light attack or no attack.
        /// </summary>
        private HeavyChargePhase heavyChargePhase;

        public bool HasLightAttack => attackRunner != null && attackRunner.IsValidAttackIndex(lightAttackStartIndex);
        public int LightComboLength => attackRunner == null ? 0 : attackRunner.GetChainLength(lightAttackStartIndex);
        public bool HasHeavyAttack => attackRunner != null && attackRunner.IsValidAttackIndex(heavyAttackIndex);
        public bool CanBlock => defense != null && defense.CanBlock;
        /// <summary>
        /// True while attack is held, an attack runs, or the unit is blocking, dead or unable to
        /// act.
        /// </summary>
        public bool BlocksInteraction => attackHeld || (attackRunner != null && attackRunner.IsBusy) || (defense != null && (!defense.CanAct || defense.IsBlocking || defense.IsDead));
        public bool IsHeavyReady => attackHeld && !attackCancelledByBlock && HasHeavyAttack && attackRunner != null && !attackRunner.IsBusy &&
            defense != null && defense.CanAct && Time.unscaledTime - attackPressedAt >= HeavyChargeDuration;
        /// <summary>
        /// Runs from 0 at the end of the start delay to 1 at HeavyChargeDuration. With defaults the
        /// span is 1.35 - 0.22 = 1.13 s, so 0.785 s into the hold gives 0.5; the 0.01 floor keeps
        /// the divisor positive.
        /// </summary>
        public float HeavyChargeNormalized => attackHeld && !attackCancelledByBlock && HasHeavyAttack && attackRunner != null && !attackRunner.IsBusy
            ? Mathf.Clamp01((Time.unscaledTime - attackPressedAt - heavyChargeStartDelay) / Mathf.Max(0.01f, HeavyChargeDuration - heavyChargeStartDelay))
            : 0f;
        /// <summary>
        /// Ready can never come before the intro ends: with defaults max(1.35, 0.22 + 0.286) = 1.35
        /// s. A null heavyCharge counts the intro as 0.1 s.
        /// </summary>
        private float HeavyChargeDuration => Mathf.Max(
            heavyHoldThreshold,
            heavyChargeStartDelay + (heavyCharge?.IntroDuration ?? 0.1f));

        private enum HeavyChargePhase
        {
            None,
            Intro,
            Charging,
            Ready
        }

        /// <summary>
        /// Actions are created here so they exist before OnEnable enables them.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CreateActions();
        }

        private void OnEnable()
        {
            moveAction?.Enable();
            attackAction?.Enable();
            blockAction?.Enable();
            debugAction?.Enable();
            restartAction?.Enable();
        }

        /// <summary>
        /// Update stops while disabled, so movement, blocking and any charge or buffered attack are
        /// reset here.
        /// </summary>
        private void OnDisable()
        {
            moveAction?.Disable();
            attackAction?.Disable();
            blockAction?.Disable();
            debugAction?.Disable();
            restartAction?.Disable();
            motor?.SetMoveInput(Vector2.zero);
            defense?.SetBlocking(false);
            ClearPendingAttack();
        }

        /// <summary>
        /// The actions are built in code, so this component disposes them itself.
        /// </summary>
        private void OnDestroy()
        {
            moveAction?.Dispose();
            attackAction?.Dispose();
            blockAction?.Dispose();
            debugAction?.Dispose();
            restartAction?.Dispose();
        }

        private void Update()
        {
            // Restart reloads the active scene by build index and skips the rest of the frame.
            if (restartAction.WasPressedThisFrame())
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
                return;
            }
            if (debugAction.WasPressedThisFrame()) CombatDebugSettings.Toggle();

            // This path zeroes movement and clears pending attacks but does not change blocking.
            if (defense.IsDead)
            {
                motor.SetMoveInput(Vector2.zero);
                ClearPendingAttack();
                return;
            }

            if (actionCoordinator != null && !actionCoordinator.AllowsCombat)
            {
                motor.SetMoveInput(Vector2.zero);
                defense.SetBlocking(false);
                ClearPendingAttack();
                return;
            }

            if (!defense.CanAct)
            {
                motor.SetMoveInput(Vector2.zero);
                defense.SetBlocking(false);
                ClearPendingAttack();
                return;
            }

            Vector2 move = moveAction.ReadValue<Vector2>();
            // Only vectors longer than 1 are normalized: (1, 1) becomes about (0.71, 0.71), while
            // a partial stick tilt keeps its smaller length.
            if (move.sqrMagnitude > 1f) move.Normalize();
            motor.SetMoveInput(move);

            // Aim stays frozen while an attack runs, so a swing keeps its starting direction.
            if (!attackRunner.IsBusy) UpdateAim();

            ProcessCombatInput();
        }

        /// <summary>
        /// Injects references directly; the pixel camera is re-read from the given camera, and the
        /// animator is left unchanged.
        /// </summary>
        public void Configure(
            UnitMotor2D unitMotor,
            UnitFacing2D unitFacing,
            AttackRunner2D attacks,
            UnitDefense2D unitDefense,
            Camera camera,
            PlayerActionCoordinator2D coordinator = null)
        {
            motor = unitMotor;
            facing = unitFacing;
            attackRunner = attacks;
            defense = unitDefense;
            actionCoordinator = coordinator;
            worldCamera = camera;
            pixelPresentation = worldCamera != null ? worldCamera.GetComponent<PixelPerfectPresentationCamera>() : null;
        }

        public void SetActionCoordinator(PlayerActionCoordinator2D coordinator)
        {
            actionCoordinator = coordinator;
        }

        private void ProcessCombatInput()
        {
            // Needs both block permission and a held button; this value gates charging, firing and
            // the buffer later in the frame.
            bool wantsBlock = CanBlock && blockAction.IsPressed();

            if (attackAction.WasPressedThisFrame())
            {
                attackHeld = true;
                attackPressedAt = Time.unscaledTime;
                attackCancelledByBlock = wantsBlock || defense.IsBlocking;
            }

            // A block press cancels a held attack and drops any buffered opening.
            if (CanBlock && blockAction.WasPressedThisFrame())
            {
                attackCancelledByBlock |= attackHeld;
                bufferedOpeningAttackIndex = -1;
                bufferedOpeningComboSequence = 0;
                bufferedOpeningWasPrepared = false;
            }

            defense.SetBlocking(wantsBlock);

            if (attackAction.WasReleasedThisFrame())
            {
                // The phase is copied before EndHeavyChargePresentation resets it to None; without
                // the copy every release would read as a tap.
                HeavyChargePhase releasedPhase = heavyChargePhase;
                bool executeAttack = attackHeld && !attackCancelledByBlock && !wantsBlock && !defense.IsBlocking;
                attackHeld = false;
                attackCancelledByBlock = false;
                EndHeavyChargePresentation();

                if (executeAttack)
                {
                    // The heavy attack fires only from Ready, through the prepared start path; a
                    // release during Intro or Charging gives no attack, and a release in None
                    // gives a light attack.
                    if (HasHeavyAttack && releasedPhase == HeavyChargePhase.Ready)
                    {
                        RequestOpeningAttack(heavyAttackIndex, preparationCompleted: true);
                    }
                    else if (releasedPhase == HeavyChargePhase.None)
                    {
                        RequestLightAttack();
                    }
                }
            }

            // Runs after release handling so a release ends the charge display in the same frame;
            // the buffer check comes last and may retry an opening that just failed.
            UpdateHeavyChargePresentation(wantsBlock);
            TryConsumeBufferedOpening(wantsBlock);
        }

        /// <summary>
        /// While an attack runs, a light press asks the runner to queue the next chained step of
        /// the current combo sequence.
        /// </summary>
        private void RequestLightAttack()
        {
            if (attackRunner.IsBusy)
            {
                attackRunner.TryQueueNextChainedAttack(attackRunner.CurrentComboSequence);
                return;
            }

            if (HasLightAttack)
            {
                RequestOpeningAttack(lightAttackStartIndex);
            }
        }

        /// <summary>
        /// A busy runner or an invalid index returns without buffering. A failed start is buffered
        /// with its new sequence only if the unit can act: a failure at 10.00 s stays retryable
        /// until 10.15 s by default.
        /// </summary>
        private void RequestOpeningAttack(int attackIndex, bool preparationCompleted = false)
        {
            if (attackRunner.IsBusy || !attackRunner.IsValidAttackIndex(attackIndex)) return;
            int sequence = attackRunner.CreateComboSequence();
            bool started = preparationCompleted
                ? attackRunner.TryStartPreparedAttack(attackIndex, sequence)
                : attackRunner.TryStartAttack(attackIndex, sequence);
            if (started)
            {
                bufferedOpeningAttackIndex = -1;
                bufferedOpeningComboSequence = 0;
                bufferedOpeningWasPrepared = false;
            }
            else if (defense.CanAct)
            {
                bufferedOpeningAttackIndex = attackIndex;
                bufferedOpeningComboSequence = sequence;
                bufferedOpeningWasPrepared = preparationCompleted;
                bufferedOpeningExpiresAt = Time.unscaledTime + inputBufferDuration;
            }
        }

        /// <summary>
        /// The buffer is dropped on block or expiry and waits while the runner is busy. It is
        /// cleared once a retry starts, and a failed retry on an idle runner stays buffered until
        /// it expires.
        /// </summary>
        private void TryConsumeBufferedOpening(bool wantsBlock)
        {
            if (bufferedOpeningAttackIndex < 0)
            {
                return;
            }

            if (wantsBlock || defense.IsBlocking || Time.unscaledTime > bufferedOpeningExpiresAt)
            {
                bufferedOpeningAttackIndex = -1;
                bufferedOpeningComboSequence = 0;
                bufferedOpeningWasPrepared = false;
                return;
            }
            if (attackRunner.IsBusy)
            {
                return;
            }
            bool started = bufferedOpeningWasPrepared
                ? attackRunner.TryStartPreparedAttack(bufferedOpeningAttackIndex, bufferedOpeningComboSequence)
                : attackRunner.TryStartAttack(bufferedOpeningAttackIndex, bufferedOpeningComboSequence);
            if (started)
            {
                bufferedOpeningAttackIndex = -1;
                bufferedOpeningComboSequence = 0;
                bufferedOpeningWasPrepared = false;
            }
        }

        private void ClearPendingAttack()
        {
            attackHeld = false;
            attackCancelledByBlock = false;
            bufferedOpeningAttackIndex = -1;
            bufferedOpeningComboSequence = 0;
            bufferedOpeningWasPrepared = false;
            EndHeavyChargePresentation();
        }

        /// <summary>
        /// Any condition that would stop the heavy attack from firing ends the display, so charge
        /// visuals show only for a hold that can still become a heavy.
        /// </summary>
        private void UpdateHeavyChargePresentation(bool wantsBlock)
        {
            if (!attackHeld || attackCancelledByBlock || !HasHeavyAttack || attackRunner == null ||
                attackRunner.IsBusy || defense == null || !defense.CanAct || wantsBlock || defense.IsBlocking)
            {
                EndHeavyChargePresentation();
                return;
            }

            float chargeTime = Time.unscaledTime - attackPressedAt;
            if (chargeTime < heavyChargeStartDelay)
            {
                EndHeavyChargePresentation();
                return;
            }

            // With defaults, nothing shows under 0.22 s, the intro plays until about 0.506 s, and
            // the charging loop runs until 1.35 s, when Ready begins.
            HeavyChargePhase requiredPhase = chargeTime < heavyChargeStartDelay + heavyCharge.IntroDuration
                ? HeavyChargePhase.Intro
                : chargeTime < HeavyChargeDuration ? HeavyChargePhase.Charging : HeavyChargePhase.Ready;
            SetHeavyChargePhase(requiredPhase);
        }

        /// <summary>
        /// None is reapplied on every call, so the motor and animator are reset each frame no
        /// charge shows. Other phases return early when unchanged, so each animation starts only
        /// once, and entering any phase locks movement.
        /// </summary>
        private void SetHeavyChargePhase(HeavyChargePhase phase)
        {
            if (phase == HeavyChargePhase.None)
            {
                heavyChargePhase = HeavyChargePhase.None;
                motor?.SetChargeMovementLocked(false);
                animator?.CancelCharge();
                return;
            }
            if (heavyChargePhase == phase)
            {
                return;
            }
            heavyChargePhase = phase;
            motor?.SetChargeMovementLocked(true);
            string animationKey = attackRunner?.GetAttackAnimationKey(heavyAttackIndex);
            // The intro plays once, while the charging and ready phases loop until the phase
            // changes.
            switch (phase)
            {
                case HeavyChargePhase.Intro:
                    animator?.PlayChargePhase(animationKey, heavyCharge.introFirstFrame, heavyCharge.introFrameCount, heavyCharge.introFramesPerSecond, loop: false);
                    break;
                case HeavyChargePhase.Charging:
                    animator?.PlayChargePhase(animationKey, heavyCharge.chargingFirstFrame, heavyCharge.chargingFrameCount, heavyCharge.chargingFramesPerSecond, loop: true);
                    break;
                case HeavyChargePhase.Ready:
                    animator?.PlayChargePhase(animationKey, heavyCharge.readyFirstFrame, heavyCharge.readyFrameCount, heavyCharge.readyFramesPerSecond, loop: true);
                    break;
            }
        }

        private void EndHeavyChargePresentation()
        {
            SetHeavyChargePhase(HeavyChargePhase.None);
        }

        /// <summary>
        /// A right-stick x beyond 0.2 either way picks pure left or right and overrides the mouse.
        /// Otherwise the mouse position is mapped to world space, using the pixel-perfect camera's
        /// mapping when it succeeds.
        /// </summary>
        private void UpdateAim()
        {
            Vector2 gamepad = Gamepad.current != null ? Gamepad.current.rightStick.ReadValue() : Vector2.zero;
            if (Mathf.Abs(gamepad.x) >= 0.2f)
            {
                facing.SetAimDirection(gamepad.x >= 0f ? Vector2.right : Vector2.left);
                return;
            }

            if (Mouse.current == null || worldCamera == null) return;
            Vector2 screenPoint = Mouse.current.position.ReadValue();
            if (pixelPresentation != null &&
                pixelPresentation.TryScreenToWorldPoint(screenPoint, out Vector2 presentedWorld))
            {
                facing.SetAimDirection(presentedWorld - (Vector2)transform.position);
                return;
            }

            // The depth is the negated camera z, which is the camera's distance to the z = 0
            // plane.
            Vector3 world = worldCamera.ScreenToWorldPoint(new Vector3(
                screenPoint.x,
                screenPoint.y,
                -worldCamera.transform.position.z));
            facing.SetAimDirection((Vector2)world - (Vector2)transform.position);
        }

        /// <summary>
        /// Unassigned references fall back to components on this GameObject and to Camera.main.
        /// </summary>
        private void ResolveReferences()
        {
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            if (attackRunner == null) attackRunner = GetComponent<AttackRunner2D>();
            if (defense == null) defense = GetComponent<UnitDefense2D>();
            if (animator == null) animator = GetComponent<CombatSpriteAnimator2D>();
            if (actionCoordinator == null) actionCoordinator = GetComponent<PlayerActionCoordinator2D>();
            if (worldCamera == null) worldCamera = Camera.main;
            if (pixelPresentation == null)
            {
                pixelPresentation = worldCamera != null
                    ? worldCamera.GetComponent<PixelPerfectPresentationCamera>()
                    : null;
            }
        }

        private void OnValidate()
        {
            heavyChargeStartDelay = Mathf.Max(0f, heavyChargeStartDelay);
            heavyHoldThreshold = Mathf.Max(0.1f, heavyHoldThreshold);
            inputBufferDuration = Mathf.Max(0.05f, inputBufferDuration);
            // Recreates a missing heavyCharge before validating it.
            heavyCharge ??= new HeavyChargePresentation();
            heavyCharge.Validate();
        }

        private void CreateActions()
        {
            // Move uses WASD, arrow keys and the left stick. Attack is bound to left mouse or
            // right trigger, block to right mouse or left trigger, F3 to the debug toggle and R to
            // restart.
            moveAction = new InputAction("Move", InputActionType.Value, expectedControlType: "Vector2");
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
            attackAction = new InputAction("Attack", InputActionType.Button, binding: "<Mouse>/leftButton");
            attackAction.AddBinding("<Gamepad>/rightTrigger");
            blockAction = new InputAction("Block", InputActionType.Button, binding: "<Mouse>/rightButton");
            blockAction.AddBinding("<Gamepad>/leftTrigger");
            debugAction = new InputAction("CombatDebug", InputActionType.Button, binding: "<Keyboard>/f3");
            restartAction = new InputAction("Restart", InputActionType.Button, binding: "<Keyboard>/r");
        }
    }
}
