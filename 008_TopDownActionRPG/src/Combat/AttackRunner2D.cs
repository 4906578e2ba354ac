/*
 * Runs a unit's melee attacks as timed sequences: an optional charge-up preparation, then an
 * attack body whose animation frames are mapped onto seconds to decide when forward steps and hit
 * windows fire. Callers start an attack through TryStartAttack or TryStartPreparedAttack. They may
 * then queue the attack named by chainToAttackIndex, which replaces the current one once
 * ChainStartTime is reached. Update advances elapsed time each frame, begins motion events on the
 * motor, overlaps the hit shape against physics colliders and sends DamageInfo to each new
 * Hurtbox2D owner. Per-hit-event target sets and counters are reused across attacks and reported
 * through HitEventResolved when an attack is cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [System.Serializable]
    public sealed class AttackPreparationSpec
    {
        /// <summary>
        /// Preparation length in seconds; zero turns preparation off (see IsEnabled), and the
        /// intro, charging and ready phases all fit inside this time.
        /// </summary>
        [Min(0f)] public float duration = 0f;

        [Header("Intro")]
        [Min(0)] public int introFirstFrame = 0;
        [Min(1)] public int introFrameCount = 2;
        [Min(1f)] public float introFramesPerSecond = 7f;

        [Header("Charging Loop")]
        [Min(0)] public int chargingFirstFrame = 2;
        [Min(1)] public int chargingFrameCount = 2;
        [Min(1f)] public float chargingFramesPerSecond = 6f;

        [Header("Ready Telegraph")]
        [Min(0)] public int readyFirstFrame = 4;
        [Min(1)] public int readyFrameCount = 2;
        [Min(1f)] public float readyFramesPerSecond = 6f;
        /// <summary>
        /// Seconds before the end of preparation at which the ready phase begins, subject to the
        /// clamp in ReadyStartTime.
        /// </summary>
        [Min(0f)] public float readyLeadTime = 0.33f;

        public bool IsEnabled => duration > 0f;

        /// <summary>
        /// Time the intro animation takes at its own frame rate, capped at duration. Example: 2
        /// frames at 7 fps take about 0.286 s, so a 1 s preparation spends its first 0.286 s in the
        /// intro.
        /// </summary>
        public float IntroDuration => Mathf.Min(
            Mathf.Max(0f, duration),
            Mathf.Max(1, introFrameCount) / Mathf.Max(1f, introFramesPerSecond));

        /// <summary>
        /// Start of the ready phase, kept between the end of the intro and the end of preparation.
        /// Example: duration 1, lead 0.33 and intro 0.286 give 0.67; with duration 0.3 the raw
        /// value of -0.03 is raised to the intro end of 0.286.
        /// </summary>
        public float ReadyStartTime => Mathf.Clamp(
            duration - Mathf.Max(0f, readyLeadTime),
            IntroDuration,
            duration);
    }

    [System.Serializable]
    public sealed class MeleeHitEvent
    {
        public string name = "Hit";
        /// <summary>
        /// Frame indices count from the attack's own first frame; both ends are clamped into
        /// 0..animationFrameCount-1 when converted to times.
        /// </summary>
        [Min(0)] public int firstActiveFrame = 2;
        [Min(0)] public int lastActiveFrame = 4;
        [Min(0f)] public float damage = 10f;
        /// <summary>
        /// Horizontal offset from the attack origin, mirrored to the left when attacking left;
        /// centerHeight is never mirrored.
        /// </summary>
        [Min(0f)] public float centerDistance = 0.65f;
        public float centerHeight = 0.38f;
        /// <summary>
        /// Box and Circle get their own overlap queries in QueryHitShape; any other value is
        /// treated as a horizontal capsule.
        /// </summary>
        public MeleeHitShape hitShape;
        /// <summary>
        /// Width and height of the hit area; each side is raised to at least 0.05 when querying,
        /// and Circle uses half the larger side as its radius.
        /// </summary>
        public Vector2 hitSize = new Vector2(1.4f, 0.8f);
        [Min(0f)] public float knockback = 3f;
        [Min(0f)] public float hitStun = 0.18f;
        public bool breaksResolve;

        /// <summary>
        /// Maps the first active frame to seconds by splitting duration evenly across
        /// animationFrameCount frames. Example: duration 0.5, 7 frames and frame 2 give 0.5*2/7 ≈
        /// 0.143 s.
        /// </summary>
        public float ActiveStartTime(MeleeAttackSpec attack)
        {
            int maxFrame = Mathf.Max(0, attack.animationFrameCount - 1);
            int clampedFirstFrame = Mathf.Clamp(firstActiveFrame, 0, maxFrame);
            return attack.duration * clampedFirstFrame / Mathf.Max(1, attack.animationFrameCount);
        }

        /// <summary>
        /// Returns the end of the last active frame, so the window includes that whole frame; the
        /// last frame is raised to at least the first. Example: frames 2..4 of 7 over 0.5 s end at
        /// 0.5*5/7 ≈ 0.357 s.
        /// </summary>
        public float ActiveEndTime(MeleeAttackSpec attack)
        {
            int maxFrame = Mathf.Max(0, attack.animationFrameCount - 1);
            int clampedFirstFrame = Mathf.Clamp(firstActiveFrame, 0, maxFrame);
            int clampedLastFrame = Mathf.Clamp(lastActiveFrame, clampedFirstFrame, maxFrame);
            return attack.duration * (clampedLastFrame + 1f) / Mathf.Max(1, attack.animationFrameCount);
        }
    }

    [System.Serializable]
    public sealed class AttackMotionEvent
    {
        public string name = "Forward Step";
        [Min(0)] public int firstFrame = 2;
        [Min(0)] public int lastFrame = 3;
        [Min(0f)] public float distance = 0.18f;

        /// <summary>
        /// Uses the same frame-to-seconds mapping as MeleeHitEvent.ActiveStartTime; the motion
        /// begins in the frame whose elapsed span crosses this time.
        /// </summary>
        public float StartTime(MeleeAttackSpec attack)
        {
            int maxFrame = Mathf.Max(0, attack.animationFrameCount - 1);
            int clampedFirstFrame = Mathf.Clamp(firstFrame, 0, maxFrame);
            return attack.duration * clampedFirstFrame / Mathf.Max(1, attack.animationFrameCount);
        }

        /// <summary>
        /// Length of the step covering frames firstFrame..lastFrame inclusive, never shorter than
        /// one fixed physics step. Example: frames 2..3 of 7 over 0.5 s give 0.5*2/7 ≈ 0.143 s.
        /// </summary>
        public float Duration(MeleeAttackSpec attack)
        {
            int maxFrame = Mathf.Max(0, attack.animationFrameCount - 1);
            int clampedFirstFrame = Mathf.Clamp(firstFrame, 0, maxFrame);
            int clampedLastFrame = Mathf.Clamp(lastFrame, clampedFirstFrame, maxFrame);
            int frameCount = clampedLastFrame - clampedFirstFrame + 1;
            return Mathf.Max(Time.fixedDeltaTime, attack.duration * frameCount / Mathf.Max(1, attack.animationFrameCount));
        }
    }

    [System.Serializable]
    public sealed class MeleeAttackSpec
    {
        public string name = "Attack";
        public string animationKey = "Attack01";
        /// <summary>
        /// Length of the attack body in seconds, not counting preparation; every frame-based time
        /// in the events is a fraction of it.
        /// </summary>
        [Min(0.05f)] public float duration = 0.50f;
        [Min(1)] public int animationFrameCount = 7;
        /// <summary>
        /// First clip frame handed to the animator; hit, motion and chain frame indices do not add
        /// this offset.
        /// </summary>
        [Min(0)] public int animationStartFrame = 0;
        public AttackPreparationSpec preparation = new AttackPreparationSpec();
        public MeleeHitEvent[] hitEvents = System.Array.Empty<MeleeHitEvent>();
        public AttackMotionEvent[] motionEvents = System.Array.Empty<AttackMotionEvent>();
        /// <summary>
        /// Seconds after the body ends before CanStartAttack allows another attack, applied only
        /// when the attack finishes normally, not on chaining or Cancel. Values serialized under
        /// the name cooldown still load into this field.
        /// </summary>
        [Min(0f), UnityEngine.Serialization.FormerlySerializedAs("cooldown")]
        public float recoveryAfterAttack = 0.12f;
        [Min(0)] public int chainStartFrame = 0;
        /// <summary>
        /// Index that a queued follow-up must name; -1 or any out-of-range value means no chain can
        /// be queued.
        /// </summary>
        public int chainToAttackIndex = -1;

        /// <summary>
        /// Earliest body time at which a queued chained attack takes over. Example: frame 3 of 7
        /// over 0.5 s gives about 0.214 s; frame 0 lets a queued chain replace the attack on the
        /// next Update after queuing.
        /// </summary>
        public float ChainStartTime
        {
            get
            {
                int maxFrame = Mathf.Max(0, animationFrameCount - 1);
                int clampedFrame = Mathf.Clamp(chainStartFrame, 0, maxFrame);
                return duration * clampedFrame / Mathf.Max(1, animationFrameCount);
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class AttackRunner2D : MonoBehaviour
    {
        /// <summary>
        /// Overlap queries write into a fixed buffer of this size; colliders beyond it in one query
        /// are not seen.
        /// </summary>
        private const int HitCandidateCapacity = 64;

        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitDefense2D defense;
        [SerializeField] private CombatSpriteAnimator2D animator;
        [SerializeField] private Transform attackOrigin;
        [SerializeField] private MeleeAttackSpec[] attacks = System.Array.Empty<MeleeAttackSpec>();
        private readonly Collider2D[] hitCandidates = new Collider2D[HitCandidateCapacity];
        private ContactFilter2D hitContactFilter;
        /// <summary>
        /// Indexed by hit event: targets already evaluated in the current attack, so each target is
        /// hit at most once by each event while that event stays active across frames.
        /// </summary>
        private HashSet<UnitDefense2D>[] evaluatedTargetsByHit = System.Array.Empty<HashSet<UnitDefense2D>>();
        /// <summary>
        /// Indexed by hit event: whether the event's window was reached in the current attack; only
        /// these events report through HitEventResolved.
        /// </summary>
        private bool[] observedHitEvents = System.Array.Empty<bool>();
        /// <summary>
        /// Indexed by hit event: how many targets returned a result other than Ignored.
        /// </summary>
        private int[] acceptedTargetsByHit = System.Array.Empty<int>();
        private MeleeAttackSpec currentAttack;
        private LineRenderer debugOutline;

        private float elapsed = 0f;
        /// <summary>
        /// Time.time value until which CanStartAttack stays false after a finished attack.
        /// </summary>
        private float attackLockedUntil = 0f;
        private Vector2 attackDirection = Vector2.right;
        /// <summary>
        /// Incremented at every attack body start and stamped on each DamageInfo.
        /// </summary>
        private int attackSequence = 0;
        private int comboSequenceCounter = 0;
        private int currentAttackIndex = -1;
        private int currentComboSequence = 0;
        /// <summary>
        /// -1 means no chained attack is queued.
        /// </summary>
        private int queuedAttackIndex = -1;
        private int queuedComboSequence = 0;
        /// <summary>
        /// Set once any target blocked, took damage or died during this attack; decides whether
        /// Miss is reported on finish and picks the debug outline color.
        /// </summary>
        private bool acceptedHit = false;
        private bool preparing = false;
        private bool[] startedMotionEvents = System.Array.Empty<bool>();
        /// <summary>
        /// -1 until the first phase plays; then 0 is the intro, 1 charging and 2 ready.
        /// </summary>
        private int preparationPhase = -1;
        /// <summary>
        /// Raised once per observed hit event when the attack is cleared, carrying the number of
        /// targets that accepted that event.
        /// </summary>
        public event System.Action<AttackHitEventResolution> HitEventResolved;

        public bool IsBusy => currentAttack != null;
        public bool IsPreparing => currentAttack != null && preparing;
        /// <summary>
        /// Seconds left in preparation, or zero when no preparation is running.
        /// </summary>
        public float PreparationRemaining
        {
            get
            {
                if (!IsPreparing)
                {
                    return 0f;
                }
                return Mathf.Max(0f, currentAttack.preparation.duration - elapsed);
            }
        }

        /// <summary>
        /// Also false while the recovery lock from the last finished attack runs, and whenever no
        /// UnitDefense2D was found.
        /// </summary>
        public bool CanStartAttack =>
            currentAttack == null
            && defense != null
            && defense.CanAct
            && !defense.IsBlocking
            && Time.time >= attackLockedUntil;

        public int CurrentComboSequence => currentComboSequence;
        public int NextChainedAttackIndex => currentAttack != null ? currentAttack.chainToAttackIndex : -1;
        public int AttackCount => attacks?.Length ?? 0;

        public float BaseDamage(int attackIndex = 0)
        {
            if (!IsValidAttackIndex(attackIndex)) return 0f;
            float total = 0f;
            foreach (MeleeHitEvent hit in attacks[attackIndex].hitEvents ?? System.Array.Empty<MeleeHitEvent>())
            {
                total += Mathf.Max(0f, hit.damage);
            }
            return total;
        }

        /// <summary>
        /// Last melee attack outcome - Miss when the attack ended without
        /// touching any valid target, otherwise the outcome of the most
        /// recently resolved hit.
        /// </summary>
        public AttackOutcome LastOutcome { get; private set; }
        /// <summary>
        /// Read from unscaled time, so it is unaffected by Time.timeScale.
        /// </summary>
        public float LastOutcomeAtRealtime { get; private set; }
        /// <summary>
        /// Counts only attacks stopped through CancelByHitStun, including ones still preparing.
        /// </summary>
        public int InterruptedAttackCount { get; private set; }
        public float LastInterruptedAtRealtime { get; private set; }

        /// <summary>
        /// ResolveReferences fills any unassigned parts from this GameObject. Tracking arrays are
        /// pre-sized to the largest attack's event counts, so later attack starts do not resize
        /// them.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            hitContactFilter = ContactFilter2D.noFilter;
            WarmReusableAttackBuffers();
            CombatFeedback2D.EnsureReady();
            debugOutline = CombatDebugDraw2D.CreateLine(
                transform,
                "Attack Hitbox Debug",
                new Color(1.0f, 0.30f, 0.12f, 0.95f),
                0.035f
            );
        }

        /// <summary>
        /// Each frame covers the span previousElapsed..elapsed; motion and hit events fire when
        /// their times fall in that span, so a long frame cannot skip them.
        /// </summary>
        private void Update()
        {
            if (currentAttack == null)
            {
                SetDebugVisible(false);
                return;
            }

            float previousElapsed = elapsed;
            elapsed += Time.deltaTime;

            // While preparing, the body logic is skipped entirely; UpdatePreparation resets
            // elapsed to 0 when it ends, so body timing starts from zero.
            if (preparing)
            {
                UpdatePreparation();
                SetDebugVisible(false);
                return;
            }
            StartMotionEvents(currentAttack, previousElapsed);

            ApplyAttackHits(currentAttack, previousElapsed);
            UpdateDebugOutline();

            // The chain check runs before the finish check, so a queued attack replaces this one
            // without a Miss report or a recovery lock. It also requires the queued index to still
            // match chainToAttackIndex.
            if (queuedAttackIndex >= 0
                && currentAttack.chainToAttackIndex == queuedAttackIndex
                && elapsed >= currentAttack.ChainStartTime)
            {
                TransitionToQueuedAttack();
                return;
            }

            // Reached only when no chain took over this frame.
            if (elapsed >= currentAttack.duration)
            {
                FinishAttack();
            }
        }

        /// <summary>
        /// Releases the movement locks, any attack motion and the charge animation; the current
        /// attack state itself is left as is.
        /// </summary>
        private void OnDisable()
        {
            motor?.CancelAttackMotion();
            motor?.SetAttackMovementLocked(false);
            motor?.SetChargeMovementLocked(false);
            animator?.CancelCharge();
            SetDebugVisible(false);
        }

        /// <summary>
        /// Returns a positive id. If incrementing wraps the counter past int.MaxValue into
        /// negatives, it restarts at 1, since 0 stands for no combo in the rest of this class.
        /// </summary>
        public int CreateComboSequence()
        {
            comboSequenceCounter++;
            if (comboSequenceCounter <= 0)
                comboSequenceCounter = 1;
            return comboSequenceCounter;
        }

        /// <summary>
        /// Checks first, so a combo id is consumed only when the attack can start.
        /// </summary>
        public bool TryStartAttack(int index)
        {
            if (!CanStartAttack || index < 0 || index >= attacks.Length)
                return false;
            return TryStartAttack(index, CreateComboSequence());
        }

        public bool TryStartAttack(int index, int comboSequence)
        {
            return TryStartAttackInternal(index, comboSequence, false);
        }

        /// <summary>
        /// Starts the body directly, skipping preparation even if the attack defines one.
        /// </summary>
        public bool TryStartPreparedAttack(int index, int comboSequence)
        {
            return TryStartAttackInternal(index, comboSequence, true);
        }

        private bool TryStartAttackInternal(int index, int comboSequence, bool preparationCompleted)
        {
            if (!CanStartAttack || index < 0 || index >= attacks.Length)
                return false;

            // A non-positive combo id gets a fresh one.
            int resolvedComboSequence = comboSequence > 0 ? comboSequence : CreateComboSequence();
            StartAttack(index, resolvedComboSequence, preparationCompleted);
            return true;
        }

        /// <summary>
        /// Only the attack named by the current chainToAttackIndex can be queued, and only with the
        /// current combo id; a second successful call overwrites the earlier queue.
        /// </summary>
        public bool TryQueueChainedAttack(int index, int comboSequence)
        {
            if (currentAttack == null
                || currentAttack.chainToAttackIndex != index
                || index < 0
                || index >= attacks.Length
                || comboSequence != currentComboSequence)
            {
                return false;
            }

            queuedAttackIndex = index;
            queuedComboSequence = comboSequence;
            return true;
        }

        public bool TryQueueNextChainedAttack(int comboSequence)
        {
            return currentAttack != null && TryQueueChainedAttack(currentAttack.chainToAttackIndex, comboSequence);
        }

        public bool IsValidAttackIndex(int index) => index >= 0 && index < AttackCount;

        public string GetAttackAnimationKey(int index)
        {
            if (!IsValidAttackIndex(index)) return string.Empty;
            return attacks[index].animationKey;
        }

        public int GetChainedAttackIndex(int index)
        {
            if (!IsValidAttackIndex(index)) return -1;
            return attacks[index].chainToAttackIndex;
        }

        /// <summary>
        /// Follows chainToAttackIndex links from the opening attack, counting distinct attacks
        /// until an invalid index or a repeat. Example: 0→1→2→0 gives 3; 0→1→-1 gives 2.
        /// </summary>
        public int GetChainLength(int openingAttackIndex)
        {
            if (!IsValidAttackIndex(openingAttackIndex)) return 0;
            var visited = new HashSet<int>();
            int current = openingAttackIndex;
            while (IsValidAttackIndex(current) && visited.Add(current))
            {
                current = attacks[current].chainToAttackIndex;
            }
            return visited.Count;
        }

        /// <summary>
        /// Stops at once without reporting an outcome or starting a recovery lock; hit-event
        /// metrics are still flushed through ClearCurrentAttack.
        /// </summary>
        public void Cancel()
        {
            if (currentAttack == null) return;
            ClearCurrentAttack();
            motor.CancelAttackMotion();
            motor.SetAttackMovementLocked(false);
            motor.SetChargeMovementLocked(false);
            animator.CancelCharge();
            animator.CancelAttack();
            SetDebugVisible(false);
        }

        public bool CancelByHitStun()
        {
            if (currentAttack == null)
                return false;
            InterruptedAttackCount++;
            LastInterruptedAtRealtime = Time.unscaledTime;
            Cancel();
            return true;
        }

        /// <summary>
        /// Overrides the serialized references; defense and the attack list are not set here.
        /// </summary>
        public void Configure(
            UnitFacing2D unitFacing,
            UnitMotor2D unitMotor,
            CombatSpriteAnimator2D spriteAnimator,
            Transform origin
        )
        {
            facing = unitFacing;
            motor = unitMotor;
            animator = spriteAnimator;
            attackOrigin = origin;
        }

        /// <summary>
        /// Resets per-attack state, including any queued chain, then either enters preparation or
        /// starts the body. Preparation is skipped when already completed, when it is missing, or
        /// when its duration is zero.
        /// </summary>
        private void StartAttack(int index, int comboSequence, bool preparationCompleted = false)
        {
            currentAttack = attacks[index];
            currentAttackIndex = index;
            currentComboSequence = comboSequence;
            elapsed = 0f;
            acceptedHit = false;
            queuedAttackIndex = -1;
            queuedComboSequence = 0;

            preparationPhase = -1;
            preparing = !preparationCompleted
                && currentAttack.preparation != null
                && currentAttack.preparation.IsEnabled;
            if (preparing)
            {
                StartPreparation();
                return;
            }

            StartAttackBody();
        }

        /// <summary>
        /// Preparation locks movement for charging rather than attacking; StartAttackBody swaps the
        /// two locks.
        /// </summary>
        private void StartPreparation()
        {
            motor.SetAttackMovementLocked(false);
            motor.SetChargeMovementLocked(true);
            motor.CancelAttackMotion();
            PlayPreparationPhase(0);
            SetDebugVisible(false);
        }

        /// <summary>
        /// Ends preparation once elapsed reaches its duration, discarding the overshoot by
        /// resetting elapsed to 0. Otherwise it picks the phase by time. Example: with duration 1,
        /// intro 0.286 and ready start 0.67, phase 0 runs to 0.286, phase 1 to 0.67, and phase 2
        /// after that.
        /// </summary>
        private void UpdatePreparation()
        {
            AttackPreparationSpec preparation = currentAttack.preparation;
            if (preparation == null || elapsed >= preparation.duration)
            {
                preparing = false;
                elapsed = 0f;
                preparationPhase = -1;
                motor.SetChargeMovementLocked(false);
                animator.CancelCharge();
                StartAttackBody();
                return;
            }

            int desiredPhase = elapsed >= preparation.ReadyStartTime
                ? 2
                : elapsed >= preparation.IntroDuration ? 1 : 0;
            PlayPreparationPhase(desiredPhase);
        }

        private void PlayPreparationPhase(int phase)
        {
            // Calls the animator only when the phase changes, so repeated per-frame calls with the
            // same phase do nothing.
            if (preparationPhase == phase || currentAttack?.preparation == null) return;
            preparationPhase = phase;

            AttackPreparationSpec preparation = currentAttack.preparation;
            switch (phase)
            {
                case 0:
                    animator.PlayChargePhase(
                        currentAttack.animationKey,
                        preparation.introFirstFrame,
                        preparation.introFrameCount,
                        preparation.introFramesPerSecond,
                        false
                    );
                    break;
                case 1:
                    animator.PlayChargePhase(
                        currentAttack.animationKey,
                        preparation.chargingFirstFrame,
                        preparation.chargingFrameCount,
                        preparation.chargingFramesPerSecond,
                        true
                    );
                    break;
                default:
                    animator.PlayChargePhase(
                        currentAttack.animationKey,
                        preparation.readyFirstFrame,
                        preparation.readyFrameCount,
                        preparation.readyFramesPerSecond,
                        true
                    );
                    break;
            }
        }

        /// <summary>
        /// Direction is read from facing once here and kept for the whole body, defaulting to right
        /// when there is no facing component. Tracking for this attack's hit and motion events is
        /// reset before any Update can fire them.
        /// </summary>
        private void StartAttackBody()
        {
            attackSequence++;
            attackDirection = facing != null && !facing.FacingRight
                ? Vector2.left
                : Vector2.right;
            int hitEventCount = currentAttack.hitEvents?.Length ?? 0;
            PrepareHitTracking(hitEventCount);
            PrepareMotionTracking(currentAttack.motionEvents?.Length ?? 0);
            motor.SetChargeMovementLocked(false);
            motor.SetAttackMovementLocked(true);
            motor.CancelAttackMotion();

            animator.PlayAttackSegment(
                currentAttack.animationKey,
                currentAttack.animationStartFrame,
                currentAttack.animationFrameCount,
                currentAttack.duration
            );
            UpdateDebugOutline();
        }

        /// <summary>
        /// Queued values are copied first because ClearCurrentAttack resets them; the chained
        /// attack goes through StartAttack and may run its own preparation.
        /// </summary>
        private void TransitionToQueuedAttack()
        {
            int nextIndex = queuedAttackIndex;
            int nextComboSequence = queuedComboSequence;

            motor.CancelAttackMotion();
            ClearCurrentAttack();
            StartAttack(nextIndex, nextComboSequence, false);
        }

        /// <summary>
        /// Each motion event starts once, in the frame whose span reaches its start time; a start
        /// time of 0 fires on the first body frame because previousElapsed is 0 then.
        /// </summary>
        private void StartMotionEvents(MeleeAttackSpec attack, float previousElapsed)
        {
            AttackMotionEvent[] events = attack.motionEvents ?? System.Array.Empty<AttackMotionEvent>();
            for (int index = 0; index < events.Length; index++)
            {
                if (startedMotionEvents[index])
                {
                    continue;
                }

                AttackMotionEvent motionEvent = events[index];
                float startTime = motionEvent.StartTime(attack);
                if (previousElapsed <= startTime && elapsed >= startTime)
                {
                    startedMotionEvents[index] = true;
                    motor.BeginAttackMotion(attackDirection, motionEvent.distance, motionEvent.Duration(attack));
                }
            }
        }

        /// <summary>
        /// An event is processed in every frame whose span overlaps its active window, not only the
        /// first; repeat hits on one target are filtered out in ApplyHitEvent.
        /// </summary>
        private void ApplyAttackHits(MeleeAttackSpec attack, float previousElapsed)
        {
            MeleeHitEvent[] hitEvents = attack.hitEvents ?? System.Array.Empty<MeleeHitEvent>();
            EnsureHitTrackingCapacity(hitEvents.Length);
            for (int index = 0; index < hitEvents.Length; index++)
            {
                MeleeHitEvent hit = hitEvents[index];
                float activeStart = hit.ActiveStartTime(attack);
                float activeEnd = hit.ActiveEndTime(attack);
                bool justActivated = previousElapsed <= activeEnd && elapsed >= activeStart;

                if (!justActivated) continue;

                observedHitEvents[index] = true;
                ApplyHitEvent(hit, index);
            }
        }

        /// <summary>
        /// Skips colliders without a Hurtbox2D, this unit itself, dead targets, and targets this
        /// hit event already evaluated. A target is marked evaluated before ReceiveHit, so even an
        /// Ignored result is not retried by this event.
        /// </summary>
        private void ApplyHitEvent(MeleeHitEvent hit, int hitIndex)
        {
            Vector2 center = ResolveHitCenter(hit);
            int hitCount = QueryHitShape(hit, center);
            var alreadyEvaluated = evaluatedTargetsByHit[hitIndex];

            for (int index = 0; index < hitCount; index++)
            {
                var candidate = hitCandidates[index];
                var hurtbox = candidate.GetComponent<Hurtbox2D>();
                var target = hurtbox != null ? hurtbox.Owner : null;

                if (target == null || target == defense || target.IsDead)
                    continue;

                if (alreadyEvaluated.Contains(target))
                    continue;

                alreadyEvaluated.Add(target);
                Vector2 closestPoint = candidate.ClosestPoint(center);
                var damage = new DamageInfo(
                    gameObject,
                    attackSequence,
                    currentComboSequence,
                    hitIndex,
                    defense.Faction,
                    hit.damage,
                    closestPoint,
                    attackDirection,
                    hit.knockback,
                    hit.hitStun,
                    hit.breaksResolve
                );

                var result = hurtbox.ReceiveHit(damage);
                // Every non-Ignored result counts toward this event's HitEventResolved report.
                if (result != DamageResult.Ignored)
                {
                    acceptedTargetsByHit[hitIndex]++;
                }

                // A hit with either side in presentation mode never uses the control camera and
                // passes false as the last feedback argument; otherwise the control camera is used
                // when either unit is player controlled.
                bool presentationOnlyHit = defense.PresentationMode || target.PresentationMode;
                bool feedbackUsesControlCamera = !presentationOnlyHit
                    && (defense.IsPlayerControlled || target.IsPlayerControlled);
                // Results other than Blocked, Damaged and Killed leave acceptedHit and LastOutcome
                // unchanged.
                switch (result)
                {
                    case DamageResult.Blocked:
                        acceptedHit = true;
                        ReportOutcome(AttackOutcome.Blocked);
                        CombatFeedback2D.Play(result, closestPoint, feedbackUsesControlCamera, !presentationOnlyHit);
                        break;
                    case DamageResult.Damaged:
                        acceptedHit = true;
                        ReportOutcome(AttackOutcome.Hit);
                        CombatFeedback2D.Play(result, closestPoint, feedbackUsesControlCamera, !presentationOnlyHit);
                        break;
                    case DamageResult.Killed:
                        acceptedHit = true;
                        ReportOutcome(AttackOutcome.Killed);
                        CombatFeedback2D.Play(result, closestPoint, feedbackUsesControlCamera, !presentationOnlyHit);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns how many colliders were written into hitCandidates, at most its 64 slots; the
        /// noFilter contact filter applies no layer or depth restriction.
        /// </summary>
        private int QueryHitShape(MeleeHitEvent hit, Vector2 center)
        {
            Vector2 size = new Vector2(Mathf.Max(0.05f, hit.hitSize.x), Mathf.Max(0.05f, hit.hitSize.y));

            return hit.hitShape switch
            {
                MeleeHitShape.Box => Physics2D.OverlapBox(center, size, 0f, hitContactFilter, hitCandidates),
                MeleeHitShape.Circle => Physics2D.OverlapCircle(center, Mathf.Max(size.x, size.y) * 0.5f, hitContactFilter, hitCandidates),
                _ => Physics2D.OverlapCapsule(
                    center,
                    size,
                    CapsuleDirection2D.Horizontal,
                    0f,
                    hitContactFilter,
                    hitCandidates
                )
            };
        }

        /// <summary>
        /// Mirrors only the horizontal offset by attack direction. Example: origin (2, 0), distance
        /// 0.65 and height 0.38 while attacking left give (1.35, 0.38).
        /// </summary>
        private Vector2 ResolveHitCenter(MeleeHitEvent hit)
        {
            var originPos = (Vector2)(attackOrigin != null ? attackOrigin.position : transform.position);
            float sideOffset = attackDirection.x >= 0f ? hit.centerDistance : -hit.centerDistance;
            return originPos + new Vector2(sideOffset, hit.centerHeight);
        }

        /// <summary>
        /// The recovery lock uses Max so it never shortens a lock already in place; Miss is
        /// reported only if no target blocked, took damage or died.
        /// </summary>
        private void FinishAttack()
        {
            float recovery = currentAttack.recoveryAfterAttack;
            if (!acceptedHit)
                ReportOutcome(AttackOutcome.Miss);
            attackLockedUntil = Mathf.Max(attackLockedUntil, Time.time + recovery);
            motor.CancelAttackMotion();
            motor.SetAttackMovementLocked(false);
            motor.SetChargeMovementLocked(false);
            ClearCurrentAttack();
            SetDebugVisible(false);
        }

        /// <summary>
        /// Metrics are flushed before currentAttack is cleared because the flush reads its hit
        /// events.
        /// </summary>
        private void ClearCurrentAttack()
        {
            FlushHitEventMetrics();
            currentAttack = null;
            currentAttackIndex = -1;
            currentComboSequence = 0;
            queuedAttackIndex = -1;
            queuedComboSequence = 0;
            preparationPhase = -1;
            elapsed = 0f;
            acceptedHit = false;
            preparing = false;
            ClearTrackedTargets();
        }

        private void ReportOutcome(AttackOutcome outcome)
        {
            LastOutcome = outcome;
            LastOutcomeAtRealtime = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the first hit event whose window includes elapsed, with both ends inclusive;
        /// returns null while idle or preparing.
        /// </summary>
        private MeleeHitEvent FindActiveHitEvent()
        {
            if (currentAttack == null)
            {
                return null;
            }

            if (preparing)
            {
                return null;
            }

            MeleeHitEvent[] hitEvents = currentAttack.hitEvents ?? System.Array.Empty<MeleeHitEvent>();
            foreach (MeleeHitEvent hit in hitEvents)
            {
                if (elapsed >= hit.ActiveStartTime(currentAttack) && elapsed <= hit.ActiveEndTime(currentAttack))
                {
                    return hit;
                }
            }

            return null;
        }

        /// <summary>
        /// Drawn only when debug drawing is enabled and a hit window is active; the outline is
        /// green after an accepted hit and orange otherwise.
        /// </summary>
        private void UpdateDebugOutline()
        {
            var hit = FindActiveHitEvent();
            bool show = currentAttack != null && hit != null && CombatDebugSettings.Enabled;
            SetDebugVisible(show);
            if (!show)
            {
                return;
            }

            Vector2 center = ResolveHitCenter(hit);
            Color color = acceptedHit
                ? new Color(0.30f, 1.0f, 0.35f, 0.95f)
                : new Color(1.0f, 0.30f, 0.12f, 0.95f);
            CombatDebugDraw2D.SetShape(debugOutline, hit.hitShape, center, hit.hitSize, color);
        }

        private void SetDebugVisible(bool visible)
        {
            if (debugOutline != null)
            {
                debugOutline.enabled = visible;
            }
        }

        /// <summary>
        /// Fills only references left unassigned, taking them from this GameObject; the attack
        /// origin falls back to this transform.
        /// </summary>
        private void ResolveReferences()
        {
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (defense == null) defense = GetComponent<UnitDefense2D>();
            if (animator == null) animator = GetComponent<CombatSpriteAnimator2D>();
            if (attackOrigin == null) attackOrigin = transform;
        }

        /// <summary>
        /// Null attack entries are skipped.
        /// </summary>
        private void WarmReusableAttackBuffers()
        {
            int maxHitEvents = 0;
            int maxMotionEvents = 0;
            foreach (MeleeAttackSpec attack in attacks ?? System.Array.Empty<MeleeAttackSpec>())
            {
                if (attack == null)
                {
                    continue;
                }
                maxHitEvents = Mathf.Max(maxHitEvents, attack.hitEvents?.Length ?? 0);
                maxMotionEvents = Mathf.Max(maxMotionEvents, attack.motionEvents?.Length ?? 0);
            }
            EnsureHitTrackingCapacity(maxHitEvents);
            EnsureMotionTrackingCapacity(maxMotionEvents);
        }

        /// <summary>
        /// Resets only the first hitEventCount slots, since slots beyond that belong to no event of
        /// this attack.
        /// </summary>
        private void PrepareHitTracking(int hitEventCount)
        {
            EnsureHitTrackingCapacity(hitEventCount);
            for (int index = 0; index < hitEventCount; index++)
            {
                evaluatedTargetsByHit[index].Clear();
                observedHitEvents[index] = false;
                acceptedTargetsByHit[index] = 0;
            }
        }

        /// <summary>
        /// Arrays only grow, and new slots start as null, false or 0. Every slot below
        /// requiredCount gets a set, so later Clear and Contains calls always have one.
        /// </summary>
        private void EnsureHitTrackingCapacity(int requiredCount)
        {
            if (evaluatedTargetsByHit.Length < requiredCount)
            {
                System.Array.Resize(ref evaluatedTargetsByHit, requiredCount);
            }
            if (observedHitEvents.Length < requiredCount)
            {
                System.Array.Resize(ref observedHitEvents, requiredCount);
            }
            if (acceptedTargetsByHit.Length < requiredCount)
            {
                System.Array.Resize(ref acceptedTargetsByHit, requiredCount);
            }
            for (int index = 0; index < requiredCount; index++)
            {
                evaluatedTargetsByHit[index] ??= new HashSet<UnitDefense2D>();
            }
        }

        /// <summary>
        /// Skipped while preparing, since no hit window is checked then. Each observed event
        /// reports once with its accepted count, which may be 0; without a defense component the
        /// attacker is reported as Player.
        /// </summary>
        private void FlushHitEventMetrics()
        {
            if (currentAttack == null || preparing)
            {
                return;
            }

            int hitEventCount = currentAttack.hitEvents?.Length ?? 0;
            CombatFaction attacker = defense != null ? defense.Faction : CombatFaction.Player;
            for (int index = 0; index < hitEventCount; index++)
            {
                if (!observedHitEvents[index])
                {
                    continue;
                }
                HitEventResolved?.Invoke(new AttackHitEventResolution(attacker, acceptedTargetsByHit[index]));
                observedHitEvents[index] = false;
                acceptedTargetsByHit[index] = 0;
            }
        }

        /// <summary>
        /// Clears the started flags for this attack's motion events only.
        /// </summary>
        private void PrepareMotionTracking(int motionEventCount)
        {
            EnsureMotionTrackingCapacity(motionEventCount);
            if (motionEventCount > 0)
            {
                System.Array.Clear(startedMotionEvents, 0, motionEventCount);
            }
        }

        private void EnsureMotionTrackingCapacity(int requiredCount)
        {
            if (startedMotionEvents.Length < requiredCount)
            {
                System.Array.Resize(ref startedMotionEvents, requiredCount);
            }
        }

        /// <summary>
        /// Clears every slot, not just the current attack's, so no state carries over to the next
        /// attack.
        /// </summary>
        private void ClearTrackedTargets()
        {
            for (int index = 0; index < evaluatedTargetsByHit.Length; index++)
            {
                evaluatedTargetsByHit[index]?.Clear();
                if (index < observedHitEvents.Length)
                {
                    observedHitEvents[index] = false;
                }
                if (index < acceptedTargetsByHit.Length)
                {
                    acceptedTargetsByHit[index] = 0;
                }
            }
        }
    }
}
