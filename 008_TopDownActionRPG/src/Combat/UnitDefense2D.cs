/*
 * Decides what a hit does to a unit: blocking, hit stun, knockback, health damage, and a temporary
 * resolve state. ReceiveHit is the entry point. It ignores hits from the unit's own or the neutral
 * faction, scales damage by runtime armor and blocking, and applies stun only when the unit is
 * free or the hit continues the packet that stunned it. Each applied stun adds stagger pressure;
 * crossing a threshold, or enough interrupted attacks within a window, activates resolve, which
 * ignores ordinary stun and softens knockback until it expires or a resolve-breaking hit lands.
 * Update decays pressure and expires windows. Death, whether from a hit or from Health2D's Died
 * event, runs EnterDeathState once.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health2D))]
    public sealed class UnitDefense2D : MonoBehaviour
    {
        [SerializeField] private CombatFaction faction;
        [SerializeField] private Health2D health;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private CombatSpriteAnimator2D animator;
        [SerializeField] private AttackRunner2D attackRunner;
        [SerializeField] private PlayerCombatInput2D playerInput;
        [SerializeField] private bool canBlock;
        [SerializeField] private bool presentationMode;

        /// <summary>
        /// The blocking multipliers apply while the guard is up. Damage is scaled after runtime
        /// armor, so 20 damage at armor 0.5 while blocking at 0.3 leaves 3.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float blockedDamageMultiplier = 0.3f;
        [SerializeField, Range(0f, 1f)] private float blockedKnockbackMultiplier = 0.5f;
        [SerializeField, Range(0f, 1f)] private float blockingMovementMultiplier = 0.4f;
        /// <summary>
        /// Set only through ConfigureRuntimeArmor, which clamps it to 0.25..1.
        /// </summary>
        private float runtimeDamageTakenMultiplier = 1f;

        [Header("Stagger Pressure / Resolve")]
        [SerializeField] private bool enableResolve = true;
        /// <summary>
        /// Each stun adds max(minimumPressurePerStagger, hitStun), plus the bonus if the stun
        /// interrupted an attack. A 0.2 s stun adds 0.3, or 0.55 when interrupting; two such hits
        /// reach 1.1, which is at least the default threshold of 1.
        /// </summary>
        [SerializeField, Min(0f)] private float minimumPressurePerStagger = 0.3f;
        [SerializeField, Min(0f)] private float interruptedAttackPressureBonus = 0.25f;
        [SerializeField, Min(0.1f)] private float resolvePressureThreshold = 1f;
        [SerializeField, Min(0f)] private float pressureDecayDelay = 1f;
        [SerializeField, Min(0f)] private float pressureDecayPerSecond = 0.5f;
        [SerializeField, Min(0.1f)] private float resolveDuration = 1.2f;
        [SerializeField, Min(0f)] private float resolveCooldown = 5f;
        [SerializeField, Range(0f, 1f)] private float resolveKnockbackMultiplier = 0.5f;
        [SerializeField, Min(0.1f)] private float interruptionWindow = 2.5f;
        [SerializeField, Min(1)] private int interruptionsToTriggerResolve = 2;

        /// <summary>
        /// The time at which hit stun ends; CanAct stays false until then.
        /// </summary>
        private float canActAt;
        /// <summary>
        /// The source and combo sequence identify the hit packet behind the current stun, so later
        /// hits from that same packet may refresh it.
        /// </summary>
        private GameObject staggerSource;
        private int staggerComboSequence;
        private float staggerPressure;
        /// <summary>
        /// Negative infinity means the decay delay has always passed before the first stagger.
        /// </summary>
        private float lastStaggerAt = float.NegativeInfinity;
        private float resolveUntil;
        /// <summary>
        /// The end of the last resolve plus the cooldown; resolve cannot start again before this
        /// time.
        /// </summary>
        private float nextResolveAllowedAt;
        private float interruptionWindowStartedAt;
        private int interruptionsInWindow;
        private bool blocking;
        private bool deathHandled;
        private bool resolveVisualActive;

        public event Action<CombatHitResolution> HitResolved;

        public CombatFaction Faction => faction;
        public bool CanBlock => canBlock;
        public bool PresentationMode => presentationMode;
        public bool IsBlocking => blocking;
        public bool IsDead => health != null && health.IsDead;
        public bool CanAct => !IsDead && Time.time >= canActAt;
        public bool IsPlayerControlled => playerInput != null;
        public bool IsResolveActive => !IsDead && Time.time < resolveUntil;
        /// <summary>
        /// For example, a pressure of 0.55 against a threshold of 1 gives 0.55. The Min attribute
        /// only limits inspector input, so the zero guard still matters.
        /// </summary>
        public float NormalizedStaggerPressure =>
            resolvePressureThreshold <= 0f
                ? 0f
                : Mathf.Clamp01(staggerPressure / resolvePressureThreshold);
        public int AppliedStaggerCount { get; private set; }
        public int InterruptedAttackCount { get; private set; }
        public int ResolveActivationCount { get; private set; }
        public int ArmorBreakReceivedCount { get; private set; }
        public Health2D Health => health;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            SubscribeToDeath();
        }

        private void OnDisable()
        {
            UnsubscribeFromDeath();
        }

        private void Update()
        {
            if (IsDead)
            {
                return;
            }

            // IsResolveActive is purely time-based, so this is the only place the resolve visual
            // is switched off when resolve runs out on its own.
            if (resolveVisualActive && !IsResolveActive)
            {
                resolveVisualActive = false;
                animator?.SetResolveActive(false);
            }

            // Pressure falls only after pressureDecayDelay without a new stagger. At 0.5 per
            // second, a pressure of 0.9 reaches zero 1.8 s after the delay ends.
            if (staggerPressure > 0f
                && Time.time - lastStaggerAt >= pressureDecayDelay)
            {
                staggerPressure = Mathf.Max(
                    0f,
                    staggerPressure - pressureDecayPerSecond * Time.deltaTime);
            }

            // An expired interruption window resets the count even when no new interruption
            // arrives.
            if (interruptionsInWindow > 0
                && Time.time - interruptionWindowStartedAt > interruptionWindow)
            {
                interruptionsInWindow = 0;
            }
        }

        /// <summary>
        /// A guard is granted only if blocking is allowed, the unit can act, and an attack runner
        /// exists and is idle. A request made during stun or an attack therefore also drops an
        /// active guard.
        /// </summary>
        public void SetBlocking(bool value)
        {
            // Runtime talents and upgrades can revoke block availability while
            // the component instance remains alive. Never trust a stale value.
            bool next = value && canBlock && CanAct
                && attackRunner != null && !attackRunner.IsBusy;
            if (next == blocking)
            {
                return;
            }

            blocking = next;
            animator.SetBlocking(blocking);
            // A guard is a readiness stance, not a two-second impulse: mobility
            // must persist for the complete hold and return on release.
            motor.SetActionSpeedMultiplier(
                blocking ? blockingMovementMultiplier : 1f);
        }

        /// <summary>
        /// An active guard is dropped before blocking is revoked, so the movement speed multiplier
        /// returns to 1.
        /// </summary>
        public void ConfigureRuntimeBlockCapability(bool blockAvailable)
        {
            if (!blockAvailable && blocking)
            {
                SetBlocking(false);
            }

            canBlock = blockAvailable;
        }

        /// <summary>
        /// For example, 0.1 becomes 0.25 and 1.5 becomes 1.
        /// </summary>
        public void ConfigureRuntimeArmor(float damageTakenMultiplier)
        {
            runtimeDamageTakenMultiplier = Mathf.Clamp(
                damageTakenMultiplier, 0.25f, 1f);
        }

        /// <summary>
        /// Enabling turns off blocking and resolve, restores full health and clears resolve state.
        /// Disabling does not restore canBlock or enableResolve.
        /// </summary>
        public void ConfigurePresentationMode(bool enabled)
        {
            if (blocking)
            {
                SetBlocking(false);
            }

            presentationMode = enabled;
            if (!enabled)
            {
                return;
            }

            // A deployed settlement is the subject of intelligence, not a
            // temporary squad whose silhouette disappears mid-observation.
            canBlock = false;
            enableResolve = false;
            health?.RestoreFull();
            ResetResolveState();
        }

        public DamageResult ReceiveHit(DamageInfo damage)
        {
            // Hits from the unit's own faction, from the neutral faction, or against a dead unit
            // change nothing and raise no event.
            if (IsDead
                || damage.SourceFaction == faction
                || damage.SourceFaction == CombatFaction.Neutral)
            {
                return DamageResult.Ignored;
            }

            // In presentation mode a hit deals no damage, stun or knockback, but is still reported
            // as Damaged with zero damage.
            if (presentationMode)
            {
                HitResolved?.Invoke(new CombatHitResolution(
                    damage.SourceFaction,
                    faction,
                    0f,
                    false,
                    DamageResult.Damaged));
                return DamageResult.Damaged;
            }

            float amount = damage.Amount * runtimeDamageTakenMultiplier;
            float knockback = damage.Knockback;
            DamageResult result;
            // Captured now because a killing hit runs EnterDeathState, which clears blocking
            // before HitResolved is raised.
            bool wasBlocking = blocking;
            if (blocking)
            {
                amount *= blockedDamageMultiplier;
                knockback *= blockedKnockbackMultiplier;
                animator.PlayBlockImpact();
                result = DamageResult.Blocked;
            }
            else
            {
                // A resolve-breaking hit ends resolve first. IsResolveActive is then false, so the
                // same hit goes on to stun normally.
                if (IsResolveActive && damage.BreaksResolve)
                {
                    BreakResolve();
                }

                bool resolve = IsResolveActive && !damage.BreaksResolve;
                float hitStun = Mathf.Max(0f, damage.HitStun);
                // Normal stun may refresh the same hit packet; a new packet
                // must find a free recovery window. Resolve ignores ordinary
                // stagger until the unit is physically broken.
                bool coolingDown = Time.time < canActAt;
                bool samePacket = staggerSource == damage.Source
                    && staggerComboSequence == damage.ComboSequence;
                // Stun lands only when resolve is off, the stun is positive, and either no stun is
                // running or this hit belongs to the current stun's packet. A different packet
                // arriving mid-stun still deals damage and knockback.
                if (!resolve && hitStun > 0f && (!coolingDown || samePacket))
                {
                    bool interruptedAttack = attackRunner != null
                        && attackRunner.CancelByHitStun();
                    staggerSource = damage.Source;
                    staggerComboSequence = damage.ComboSequence;
                    // The Max never shortens a running stun. If stun ends at t=2.0, a same-packet
                    // hit at 1.5 with 0.4 s stun gives max(2.0, 1.9) = 2.0.
                    canActAt = Mathf.Max(canActAt, Time.time + hitStun);
                    motor.LockMovement(Mathf.Max(0f, canActAt - Time.time));
                    // The hurt animation plays for at least 0.18 s, even for very short stuns.
                    animator.PlayHurt(Mathf.Max(0.18f, hitStun));
                    RegisterAppliedStagger(
                        hitStun,
                        interruptedAttack);
                }
                else if (resolve)
                {
                    knockback *= resolveKnockbackMultiplier;
                }
                result = DamageResult.Damaged;
            }

            if (knockback > 0f)
            {
                // The impulse uses the already scaled knockback. A zero direction normalizes to a
                // zero vector, so no push is applied.
                motor.ApplyImpulse(damage.Direction.normalized * knockback);
            }

            // The damage reported is the actual health change, never below zero, rather than the
            // requested amount.
            float beforeHealth = health.Current;
            bool died = health.ApplyDamage(amount);
            float damageDealt = Mathf.Max(0f, beforeHealth - health.Current);
            // A kill overrides the Blocked or Damaged result.
            if (died)
            {
                EnterDeathState();
                result = DamageResult.Killed;
            }

            HitResolved?.Invoke(new CombatHitResolution(
                damage.SourceFaction,
                faction,
                damageDealt,
                wasBlocking,
                result));
            return result;
        }

        /// <summary>
        /// Unsubscribes from the old health before swapping references, then resets counters and
        /// resolve state and resubscribes. Blocking and the stun timer are left as they were.
        /// </summary>
        public void Configure(
            CombatFaction unitFaction,
            Health2D unitHealth,
            UnitMotor2D unitMotor,
            UnitFacing2D unitFacing,
            CombatSpriteAnimator2D spriteAnimator,
            AttackRunner2D attacks)
        {
            UnsubscribeFromDeath();
            faction = unitFaction;
            health = unitHealth;
            motor = unitMotor;
            facing = unitFacing;
            animator = spriteAnimator;
            attackRunner = attacks;
            deathHandled = false;
            AppliedStaggerCount = 0;
            InterruptedAttackCount = 0;
            ResolveActivationCount = 0;
            ArmorBreakReceivedCount = 0;
            ResetResolveState();
            SubscribeToDeath();
        }

        private void HandleDeath(Health2D _)
        {
            EnterDeathState();
        }

        /// <summary>
        /// Both ReceiveHit and the Died event can reach this for the same death, so deathHandled
        /// makes it run once. Colliders on inactive children are disabled too.
        /// </summary>
        private void EnterDeathState()
        {
            if (deathHandled)
            {
                return;
            }

            deathHandled = true;
            blocking = false;
            ResetResolveState();
            attackRunner?.Cancel();
            motor?.SetControlEnabled(false);
            motor?.Stop();
            if (motor != null)
            {
                motor.enabled = false;
            }
            animator?.PlayDeath();
            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
            {
                collider.enabled = false;
            }

            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                body.simulated = false;
            }
        }

        /// <summary>
        /// Removing before adding keeps a single subscription. While the component is disabled it
        /// does nothing, and OnEnable subscribes later.
        /// </summary>
        private void SubscribeToDeath()
        {
            if (!isActiveAndEnabled || health == null)
            {
                return;
            }

            health.Died -= HandleDeath;
            health.Died += HandleDeath;
        }

        private void UnsubscribeFromDeath()
        {
            if (health != null)
            {
                health.Died -= HandleDeath;
            }
        }

        /// <summary>
        /// Only fills references that are still unassigned, and only from the same GameObject.
        /// </summary>
        private void ResolveReferences()
        {
            if (health == null) health = GetComponent<Health2D>();
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            if (animator == null) animator = GetComponent<CombatSpriteAnimator2D>();
            if (attackRunner == null) attackRunner = GetComponent<AttackRunner2D>();
            if (playerInput == null) playerInput = GetComponent<PlayerCombatInput2D>();
        }

        private void RegisterAppliedStagger(float hitStun, bool interruptedAttack)
        {
            AppliedStaggerCount++;
            lastStaggerAt = Time.time;
            float pressure = Mathf.Max(minimumPressurePerStagger, hitStun);
            if (interruptedAttack)
            {
                InterruptedAttackCount++;
                pressure += interruptedAttackPressureBonus;
                RegisterInterruptedAttackInWindow();
            }

            staggerPressure += pressure;
            // Pressure keeps building while resolve is disabled or cooling down; only the
            // activation is skipped.
            if (!enableResolve || Time.time < nextResolveAllowedAt)
            {
                return;
            }

            bool pressureExceeded = staggerPressure >= resolvePressureThreshold;
            bool repeatedInterruptions =
                interruptionsInWindow >= interruptionsToTriggerResolve;
            if (pressureExceeded || repeatedInterruptions)
            {
                ActivateResolve();
            }
        }

        private void RegisterInterruptedAttackInWindow()
        {
            // The window starts at the first interruption. With a 2.5 s window, interruptions at
            // t=0 and t=2 count 2, while t=0 and t=3 restart the count at 1.
            if (interruptionsInWindow <= 0
                || Time.time - interruptionWindowStartedAt > interruptionWindow)
            {
                interruptionWindowStartedAt = Time.time;
                interruptionsInWindow = 0;
            }
            interruptionsInWindow++;
        }

        private void ActivateResolve()
        {
            // For example, at t=10 with a duration of 1.2 and a cooldown of 5, resolve lasts until
            // 11.2 and can next start at 16.2.
            resolveUntil = Time.time + Mathf.Max(0.1f, resolveDuration);
            nextResolveAllowedAt = resolveUntil + Mathf.Max(0f, resolveCooldown);
            staggerPressure = 0f;
            interruptionsInWindow = 0;
            ResolveActivationCount++;
            resolveVisualActive = true;
            animator?.SetResolveActive(true);
        }

        private void BreakResolve()
        {
            if (!IsResolveActive)
            {
                return;
            }
            // Ending resolve early keeps the cooldown computed at activation.
            resolveUntil = Time.time;
            resolveVisualActive = false;
            ArmorBreakReceivedCount++;
            animator?.SetResolveActive(false);
        }

        /// <summary>
        /// Clears pressure, timers and the visual, but not the counters.
        /// </summary>
        private void ResetResolveState()
        {
            staggerPressure = 0f;
            lastStaggerAt = float.NegativeInfinity;
            resolveUntil = 0f;
            nextResolveAllowedAt = 0f;
            interruptionsInWindow = 0;
            resolveVisualActive = false;
            animator?.SetResolveActive(false);
        }
    }
}
