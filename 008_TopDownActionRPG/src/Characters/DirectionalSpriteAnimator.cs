/*
 * Cycles a SpriteRenderer through one of four directional frame lists, taken from an idle set or a
 * run set depending on whether the last reported speed exceeds a threshold. SetMotion is the
 * outside input: it updates facing and moving state, and each change restarts the cycle at frame
 * zero so a new clip never starts mid-way. Update advances the frame index by accumulated time,
 * and ApplyCurrentFrame writes the chosen sprite. LoadFrames copies the frame sets out of the
 * visual definition on Awake or Configure, with the outer index following the enum order Down,
 * Left, Right, Up.
 */
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    /// <summary>
    /// Applies idle and run frame sets based on the controlled player's recent movement.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class DirectionalSpriteAnimator : MonoBehaviour
    {
        /// <summary>
        /// The values are cast straight to ints and used as indexes into the outer frame-set
        /// arrays, so this order must match the Down, Left, Right, Up order the visual definition
        /// returns.
        /// </summary>
        private enum FacingDirection
        {
            Down,
            Left,
            Right,
            Up
        }

        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private DirectionalSpriteVisualDefinition visualDefinition;
        [SerializeField, Min(1f)] private float idleFramesPerSecond = 6f;
        [SerializeField, Min(1f)] private float runFramesPerSecond = 10f;
        [SerializeField, Min(0f)] private float movingSpeedThreshold = 0.08f;

        /// <summary>
        /// The outer index is a FacingDirection cast to int and the inner array holds that
        /// direction's frames; both sets are empty arrays when no definition is assigned.
        /// </summary>
        private Sprite[][] idleFrames;
        private Sprite[][] runFrames;
        private FacingDirection facing = FacingDirection.Down;
        private bool isMoving;
        private int frameIndex;
        private float frameTimer;

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            LoadFrames();
            ApplyCurrentFrame();
        }

        private void Update()
        {
            var frames = GetCurrentFrames();
            // There is nothing to animate for this direction, and returning here also keeps the
            // modulo below from dividing by zero.
            if (frames.Length == 0) return;

            var framesPerSecond = isMoving ? runFramesPerSecond : idleFramesPerSecond;
            frameTimer += Time.deltaTime;
            var secondsPerFrame = 1f / framesPerSecond;

            // A loop rather than a single step lets a long frame catch up: at 10 fps (0.1 s per
            // frame), a 0.25 s delta advances two frames and keeps the 0.05 s remainder.
            while (frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                frameIndex = (frameIndex + 1) % frames.Length;
            }

            ApplyCurrentFrame();
        }

        public void SetMotion(Vector2 desiredDirection, float currentSpeed)
        {
            // Near-zero input keeps the previous facing, so a character that stops keeps looking
            // the way it last moved.
            if (desiredDirection.sqrMagnitude > 0.0001f)
            {
                var resolvedDirection = ResolveFacing(desiredDirection);

                if (resolvedDirection != facing)
                {
                    facing = resolvedDirection;
                    ResetAnimation();
                }
            }

            // Moving state follows the reported speed, not the input direction, so the run clip
            // ends once speed drops to the threshold.
            var moving = currentSpeed > movingSpeedThreshold;

            if (moving != isMoving)
            {
                isMoving = moving;
                ResetAnimation();
            }
        }

        /// <summary>
        /// Without visuals only the renderer is swapped; the loaded frame sets stay, and the new
        /// renderer gets a sprite on the next Update.
        /// </summary>
        public void Configure(SpriteRenderer targetRenderer, DirectionalSpriteVisualDefinition visuals = null)
        {
            spriteRenderer = targetRenderer;

            if (visuals != null)
            {
                visualDefinition = visuals;
                LoadFrames();
            }
        }

        private void LoadFrames()
        {
            idleFrames = visualDefinition != null
                ? visualDefinition.CreateIdleFrameSet()
                : System.Array.Empty<Sprite[]>();
            runFrames = visualDefinition != null
                ? visualDefinition.CreateRunFrameSet()
                : System.Array.Empty<Sprite[]>();
        }

        /// <summary>
        /// Ties go to the horizontal axis: (1, 1) gives Right, while (0, -1) gives Down.
        /// </summary>
        private static FacingDirection ResolveFacing(Vector2 direction)
        {
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                return direction.x < 0f ? FacingDirection.Left : FacingDirection.Right;
            }

            return direction.y < 0f ? FacingDirection.Down : FacingDirection.Up;
        }

        private Sprite[] GetCurrentFrames()
        {
            var source = isMoving ? runFrames : idleFrames;

            // This guards against a definition that returns fewer than four sets or a facing
            // without an entry.
            if (source == null || (int)facing >= source.Length)
            {
                return System.Array.Empty<Sprite>();
            }

            return source[(int)facing] ?? System.Array.Empty<Sprite>();
        }

        private void ResetAnimation()
        {
            frameIndex = 0;
            frameTimer = 0f;
            ApplyCurrentFrame();
        }

        private void ApplyCurrentFrame()
        {
            var frames = GetCurrentFrames();

            if (spriteRenderer == null || frames.Length == 0)
            {
                return;
            }

            // The clamp keeps the index valid if the frame sets were replaced by shorter ones
            // without a reset.
            frameIndex = Mathf.Clamp(frameIndex, 0, frames.Length - 1);
            spriteRenderer.sprite = frames[frameIndex];
        }
    }
}
