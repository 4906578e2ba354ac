/*
 * Drives a SpriteRenderer through eight-direction idle, walk and one-shot action clips. It has two
 * frame sources. If a PlayerAnimationSet2D is assigned, it takes priority and supplies down, side
 * and up clips, and left facings show the side clip mirrored. Otherwise it uses loose serialized
 * walk clips in five poses, and sideways and diagonal clips are mirrored by flipX according to
 * which way their source art faces. SetMotion and SetFacing update facing and moving state.
 * TryPlayAction starts an action that blocks motion updates until it finishes or is cancelled,
 * firing an impact callback at a set frame and a completion callback at the end. Update either
 * steps the action or cycles the locomotion clip by time.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Characters
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class EightDirectionSpriteAnimator2D : MonoBehaviour
    {
        /// <summary>
        /// The values run counter-clockwise from Right in 45-degree steps, so each one's position
        /// equals the octant index that ResolveFacing computes.
        /// </summary>
        private enum FacingDirection
        {
            Right,
            UpRight,
            Up,
            UpLeft,
            Left,
            DownLeft,
            Down,
            DownRight
        }

        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private PlayerAnimationSet2D animationSet;

        /// <summary>
        /// Only a down-facing idle clip exists here; other directions at rest show a still frame
        /// from their walk clip.
        /// </summary>
        [Header("Idle")]
        [SerializeField] private Sprite[] idleDown = System.Array.Empty<Sprite>();

        [Header("Walk (single-sided source clips are mirrored)")]
        [SerializeField] private Sprite[] walkDown = System.Array.Empty<Sprite>();
        [FormerlySerializedAs("walkDownRight")]
        [SerializeField] private Sprite[] walkDownDiagonal = System.Array.Empty<Sprite>();
        [FormerlySerializedAs("walkRight")]
        [SerializeField] private Sprite[] walkHorizontal = System.Array.Empty<Sprite>();
        [FormerlySerializedAs("walkUpRight")]
        [SerializeField] private Sprite[] walkUpDiagonal = System.Array.Empty<Sprite>();
        [SerializeField] private Sprite[] walkUp = System.Array.Empty<Sprite>();

        [Header("Source Artwork Direction")]
        [Tooltip("Enable when the unflipped horizontal clip faces left.")]
        [SerializeField] private bool horizontalSourceFacesLeft = true;
        [Tooltip("Enable when the unflipped diagonal clips face left.")]
        [SerializeField] private bool diagonalSourceFacesLeft = true;

        [Header("Timing")]
        [SerializeField, Min(1f)] private float idleFramesPerSecond = 10f;
        [SerializeField, Min(1f)] private float walkFramesPerSecond = 10f;
        [SerializeField, Min(0f)] private float movingSpeedThreshold = 0.05f;

        private FacingDirection facing = FacingDirection.Down;
        private bool isMoving;
        private int frameIndex;
        private float frameTimer;
        /// <summary>
        /// This is non-null only while an action plays, and IsActionPlaying is derived from it.
        /// </summary>
        private PlayerDirectionalAnimation2D activeAction;
        private Sprite[] activeActionFrames = System.Array.Empty<Sprite>();
        private System.Action impactCallback;
        private System.Action completedCallback;
        /// <summary>
        /// True once the impact callback has fired for the current pass, or while it is being held
        /// back for a non-final cycle.
        /// </summary>
        private bool actionImpactInvoked;
        /// <summary>
        /// A value above one means the action repeats exactly that many times and ignores Loop; at
        /// one, Loop decides between repeating and finishing.
        /// </summary>
        private int actionCycleCount = 1;
        private int completedActionCycles;

        public Vector2 FacingVector => DirectionToVector(facing);
        public bool IsActionPlaying => activeAction != null;
        public PlayerAnimationSet2D AnimationSet => animationSet;

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            ApplyCurrentFrame();
        }

        private void Update()
        {
            if (IsActionPlaying)
            {
                UpdateAction();
                return;
            }

            var frameCount = GetCurrentFrameCount();

            if (frameCount <= 0)
            {
                return;
            }

            var fps = isMoving ? walkFramesPerSecond : idleFramesPerSecond;
            // The set's clip rate replaces the serialized rate fields whenever a set is assigned.
            if (animationSet != null)
            {
                fps = animationSet.Get(isMoving ? PlayerAnimationAction.Walk : PlayerAnimationAction.Idle).FramesPerSecond;
            }

            // At least one frame per second, so secondsPerFrame is at most one second and never a
            // division by zero.
            var secondsPerFrame = 1f / Mathf.Max(1f, fps);

            frameTimer += Time.deltaTime;

            while (frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                frameIndex = (frameIndex + 1) % frameCount;
            }

            ApplyCurrentFrame();
        }

        public void SetMotion(Vector2 desiredDirection, float currentSpeed)
        {
            // While an action plays, facing and moving state are locked; motion reported in that
            // time is dropped, not queued.
            if (IsActionPlaying)
            {
                return;
            }

            if (desiredDirection.sqrMagnitude > 0.0001f)
            {
                SetFacingInternal(desiredDirection);
            }

            var moving = currentSpeed > movingSpeedThreshold;

            if (moving != isMoving)
            {
                isMoving = moving;
                ResetAnimation();
            }
        }

        /// <summary>
        /// Changes facing without touching moving state, and unlike SetMotion it is not blocked
        /// while an action plays.
        /// </summary>
        public void SetFacing(Vector2 direction)
        {
            if (direction.sqrMagnitude > 0.0001f)
            {
                SetFacingInternal(direction);
            }
        }

        public bool TryPlayAction(
            PlayerAnimationAction action,
            Vector2 direction,
            System.Action onImpact = null,
            System.Action onCompleted = null,
            int cycleCount = 1)
        {
            // Idle and Walk are the locomotion loops cycled by Update, so they cannot start as
            // actions, and a second action is refused while one is playing.
            if (animationSet == null || IsActionPlaying || action == PlayerAnimationAction.Idle || action == PlayerAnimationAction.Walk)
            {
                return false;
            }

            if (direction.sqrMagnitude > 0.0001f)
            {
                SetFacingInternal(direction);
            }

            var definition = animationSet.Get(action);
            // Frames are resolved once, for the facing at the start of the action.
            var frames = definition?.Resolve(FacingVector);
            if (definition == null || frames == null || frames.Length == 0)
            {
                return false;
            }

            activeAction = definition;
            activeActionFrames = frames;
            impactCallback = onImpact;
            completedCallback = onCompleted;
            actionCycleCount = Mathf.Max(1, cycleCount);
            completedActionCycles = 0;
            // With several cycles the impact starts out suppressed, so it does not fire on the
            // first pass; see UpdateAction for when it is re-armed.
            actionImpactInvoked = actionCycleCount > 1;
            frameIndex = 0;
            frameTimer = 0f;
            ApplyActionFrame();
            return true;
        }

        /// <summary>
        /// Returns to the locomotion frame at index zero; the completion callback is not invoked.
        /// </summary>
        public void CancelAction()
        {
            if (!IsActionPlaying)
            {
                return;
            }

            ClearAction();
            ResetAnimation();
        }

        /// <summary>
        /// Switches to loose-clip mode by clearing animationSet; null arrays become empty, and the
        /// rates are floored at one.
        /// </summary>
        public void Configure(
            SpriteRenderer targetRenderer,
            Sprite[] downIdleFrames,
            Sprite[] downWalkFrames,
            Sprite[] downDiagonalWalkFrames,
            Sprite[] horizontalWalkFrames,
            Sprite[] upDiagonalWalkFrames,
            Sprite[] upWalkFrames,
            float idleFps = 10f,
            float walkFps = 10f,
            bool horizontalClipFacesLeft = true,
            bool diagonalClipsFaceLeft = true)
        {
            spriteRenderer = targetRenderer;
            animationSet = null;
            idleDown = downIdleFrames ?? System.Array.Empty<Sprite>();
            walkDown = downWalkFrames ?? System.Array.Empty<Sprite>();
            walkDownDiagonal = downDiagonalWalkFrames ?? System.Array.Empty<Sprite>();
            walkHorizontal = horizontalWalkFrames ?? System.Array.Empty<Sprite>();
            walkUpDiagonal = upDiagonalWalkFrames ?? System.Array.Empty<Sprite>();
            walkUp = upWalkFrames ?? System.Array.Empty<Sprite>();
            idleFramesPerSecond = Mathf.Max(1f, idleFps);
            walkFramesPerSecond = Mathf.Max(1f, walkFps);
            horizontalSourceFacesLeft = horizontalClipFacesLeft;
            diagonalSourceFacesLeft = diagonalClipsFaceLeft;
            ResetAnimation();
        }

        /// <summary>
        /// Switches to set mode: it clears the loose clips, faces Down, stops moving, and drops any
        /// running action without calling its completion callback.
        /// </summary>
        public void Configure(SpriteRenderer targetRenderer, PlayerAnimationSet2D playerAnimationSet)
        {
            spriteRenderer = targetRenderer;
            animationSet = playerAnimationSet;
            idleDown = System.Array.Empty<Sprite>();
            walkDown = System.Array.Empty<Sprite>();
            walkDownDiagonal = System.Array.Empty<Sprite>();
            walkHorizontal = System.Array.Empty<Sprite>();
            walkUpDiagonal = System.Array.Empty<Sprite>();
            walkUp = System.Array.Empty<Sprite>();
            facing = FacingDirection.Down;
            isMoving = false;
            ClearAction();
            ResetAnimation();
        }

        private void SetFacingInternal(Vector2 direction)
        {
            var resolvedDirection = ResolveFacing(direction);

            if (resolvedDirection == facing)
            {
                return;
            }

            facing = resolvedDirection;
            ResetAnimation();
        }

        private void ResetAnimation()
        {
            frameIndex = 0;
            frameTimer = 0f;
            ApplyCurrentFrame();
        }

        private void ApplyCurrentFrame()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            if (animationSet != null)
            {
                ApplyAnimationSetFrame();
                return;
            }

            var frames = GetDirectionalWalkFrames();
            // Only idle while facing Down uses the dedicated idle clip; every other idle direction
            // falls back to its walk clip.
            var useIdleDownFrame = !isMoving &&
                                   facing == FacingDirection.Down &&
                                   idleDown != null &&
                                   idleDown.Length > 0;

            if (useIdleDownFrame)
            {
                frames = idleDown;
            }

            if (frames == null || frames.Length == 0)
            {
                return;
            }

            // At rest without an idle clip, frame zero of the walk clip is held as a still pose,
            // whatever frameIndex is.
            var displayedFrameIndex = (useIdleDownFrame || isMoving)
                ? Mathf.Clamp(frameIndex, 0, frames.Length - 1)
                : 0;

            spriteRenderer.sprite = frames[displayedFrameIndex];
            spriteRenderer.flipX = IsMirrored(facing);
        }

        private int GetCurrentFrameCount()
        {
            if (animationSet != null)
            {
                var frames = animationSet.Get(isMoving ? PlayerAnimationAction.Walk : PlayerAnimationAction.Idle)?.Resolve(FacingVector);
                return frames?.Length ?? 0;
            }

            if (!isMoving &&
                facing == FacingDirection.Down &&
                idleDown != null &&
                idleDown.Length > 0)
            {
                return idleDown.Length;
            }

            var walkFrames = GetDirectionalWalkFrames();

            // At rest the walk clip counts as one still frame, or zero when the clip is missing,
            // so Update does not cycle it.
            if (!isMoving || walkFrames == null || walkFrames.Length == 0)
            {
                return walkFrames == null || walkFrames.Length == 0 ? 0 : 1;
            }

            return walkFrames.Length;
        }

        private Sprite[] GetDirectionalWalkFrames()
        {
            // Left and right share a clip, as do both up diagonals and both down diagonals; flipX
            // tells the sides apart.
            return facing switch
            {
                FacingDirection.Down => walkDown,
                FacingDirection.DownLeft or FacingDirection.DownRight => walkDownDiagonal,
                FacingDirection.Right or FacingDirection.Left => walkHorizontal,
                FacingDirection.UpRight or FacingDirection.UpLeft => walkUpDiagonal,
                FacingDirection.Up => walkUp,
                _ => System.Array.Empty<Sprite>()
            };
        }

        private static FacingDirection ResolveFacing(Vector2 direction)
        {
            const float octantDegrees = 45f;
            // Atan2 gives -180 to 180 degrees, and dividing by 45 then rounding picks the nearest
            // octant; (1, 0.5) is about 26.6 degrees, 0.59 octants, so it rounds to 1 and gives
            // UpRight.
            var octantCount = Mathf.RoundToInt(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg / octantDegrees);
            // C# remainder keeps the sign of a negative operand, hence the correction below: (-1,
            // -0.01) gives about -179.4 degrees, rounds to -4, and becomes 4, Left.
            octantCount %= 8;

            if (octantCount < 0)
            {
                octantCount += 8;
            }

            return octantCount switch
            {
                0 => FacingDirection.Right,
                1 => FacingDirection.UpRight,
                2 => FacingDirection.Up,
                3 => FacingDirection.UpLeft,
                4 => FacingDirection.Left,
                5 => FacingDirection.DownLeft,
                6 => FacingDirection.Down,
                _ => FacingDirection.DownRight
            };
        }

        /// <summary>
        /// Flips when the wanted side is opposite to the source art; with horizontalSourceFacesLeft
        /// true, Right is flipped and Left is shown as drawn, and diagonals follow the same rule
        /// with their own flag.
        /// </summary>
        private bool IsMirrored(FacingDirection direction)
        {
            if (direction is FacingDirection.Right or FacingDirection.Left)
            {
                return (direction == FacingDirection.Right) == horizontalSourceFacesLeft;
            }

            var isRightDiagonal = direction is FacingDirection.UpRight or FacingDirection.DownRight;

            if (direction is FacingDirection.UpRight or FacingDirection.UpLeft or FacingDirection.DownRight or FacingDirection.DownLeft)
            {
                return isRightDiagonal == diagonalSourceFacesLeft;
            }

            // Down and Up are never flipped.
            return false;
        }

        private void UpdateAction()
        {
            if (activeActionFrames == null || activeActionFrames.Length == 0)
            {
                FinishAction();
                return;
            }

            // FramesPerSecond is already at least one, so this stays finite.
            var secondsPerFrame = 1f / activeAction.FramesPerSecond;
            frameTimer += Time.deltaTime;

            // The IsActionPlaying check is repeated on each step because an impact callback fired
            // by ApplyActionFrame can cancel the action in the middle of this loop.
            while (IsActionPlaying && frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                frameIndex++;

                // Past the last frame: the action either repeats a counted cycle, restarts as a
                // loop, or ends.
                if (frameIndex >= activeActionFrames.Length)
                {
                    if (actionCycleCount > 1)
                    {
                        completedActionCycles++;
                        if (completedActionCycles >= actionCycleCount)
                        {
                            FinishAction();
                            return;
                        }

                        frameIndex = 0;
                        // Re-arms the impact only for the final cycle: with three cycles it stays
                        // suppressed after the first pass (1 < 2) and is re-armed after the second
                        // (2 < 2 is false).
                        actionImpactInvoked = completedActionCycles < actionCycleCount - 1;
                    }
                    else if (activeAction.Loop)
                    {
                        frameIndex = 0;
                        // Looping actions fire the impact once on each pass.
                        actionImpactInvoked = false;
                    }
                    else
                    {
                        FinishAction();
                        return;
                    }
                }

                ApplyActionFrame();
            }
        }

        private void ApplyAnimationSetFrame()
        {
            // Resolve maps all four diagonals to the side clip, because their facing vectors have
            // equal x and y magnitudes, and left facings then show that clip mirrored.
            var frames = animationSet.Get(isMoving ? PlayerAnimationAction.Walk : PlayerAnimationAction.Idle)?.Resolve(FacingVector);
            if (frames == null || frames.Length == 0)
            {
                return;
            }

            spriteRenderer.sprite = frames[Mathf.Clamp(frameIndex, 0, frames.Length - 1)];
            spriteRenderer.flipX = IsFacingLeft();
        }

        private void ApplyActionFrame()
        {
            if (!IsActionPlaying || spriteRenderer == null || activeActionFrames == null || activeActionFrames.Length == 0)
            {
                return;
            }

            var clampedFrame = Mathf.Clamp(frameIndex, 0, activeActionFrames.Length - 1);
            spriteRenderer.sprite = activeActionFrames[clampedFrame];
            spriteRenderer.flipX = IsFacingLeft();

            // The impact fires once the shown frame reaches ImpactFrame, which is clamped into
            // range; using >= also catches an impact frame skipped by a large time step.
            if (!actionImpactInvoked && clampedFrame >= Mathf.Clamp(activeAction.ImpactFrame, 0, activeActionFrames.Length - 1))
            {
                actionImpactInvoked = true;
                impactCallback?.Invoke();
            }
        }

        private void FinishAction()
        {
            // The callback is captured before ClearAction nulls it, and it is invoked last so it
            // can start a new action once state is already reset.
            var completed = completedCallback;
            ClearAction();
            ResetAnimation();
            completed?.Invoke();
        }

        private void ClearAction()
        {
            activeAction = null;
            activeActionFrames = System.Array.Empty<Sprite>();
            impactCallback = null;
            completedCallback = null;
            actionImpactInvoked = false;
            actionCycleCount = 1;
            completedActionCycles = 0;
        }

        private bool IsFacingLeft()
        {
            return facing == FacingDirection.Left || facing == FacingDirection.UpLeft || facing == FacingDirection.DownLeft;
        }

        /// <summary>
        /// Diagonal components are 1/√2, so every vector returned has unit length.
        /// </summary>
        private static Vector2 DirectionToVector(FacingDirection direction)
        {
            return direction switch
            {
                FacingDirection.Right => Vector2.right,
                FacingDirection.UpRight => new Vector2(0.70710677f, 0.70710677f),
                FacingDirection.Up => Vector2.up,
                FacingDirection.UpLeft => new Vector2(-0.70710677f, 0.70710677f),
                FacingDirection.Left => Vector2.left,
                FacingDirection.DownLeft => new Vector2(-0.70710677f, -0.70710677f),
                FacingDirection.Down => Vector2.down,
                FacingDirection.DownRight => new Vector2(0.70710677f, -0.70710677f),
                _ => Vector2.down
            };
        }
    }
}
