/*
 * Chooses a sprite frame from the global game clock and writes it to a SpriteRenderer: the
 * serialized one, the sibling found in Awake, or one passed to Configure.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Plays already-bound sprite frames in a loop.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class LoopingSpriteAnimation2D : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private Sprite[] frames = System.Array.Empty<Sprite>();
        [SerializeField, Min(0.1f)] private float framesPerSecond = 5f;
        /// <summary>
        /// Starts at -1 so the first refresh always assigns a sprite; Configure resets it for the
        /// same reason.
        /// </summary>
        private int currentFrame = -1;

        private void Awake()
        {
            if (targetRenderer == null) targetRenderer = GetComponent<SpriteRenderer>();
            RefreshFrame();
        }

        private void Update()
        {
            RefreshFrame();
        }

        public void Configure(SpriteRenderer renderer, Sprite[] animationFrames, float fps)
        {
            targetRenderer = renderer;
            frames = animationFrames ?? System.Array.Empty<Sprite>();
            framesPerSecond = Mathf.Max(0.1f, fps);
            currentFrame = -1;
            RefreshFrame();
        }

        private void RefreshFrame()
        {
            if (targetRenderer == null || frames.Length == 0) return;
            // Frames come from Time.time rather than a per-instance timer, so instances with equal
            // rate and frame count stay in step: at 2.3 s and 5 fps, floor(11.5) = 11, and 11 % 4
            // gives frame 3.
            var frame = Mathf.FloorToInt(Time.time * framesPerSecond) % frames.Length;
            if (frame == currentFrame) return;
            currentFrame = frame;
            targetRenderer.sprite = frames[currentFrame];
        }
    }
}
