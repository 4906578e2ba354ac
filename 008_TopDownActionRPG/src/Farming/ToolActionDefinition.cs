/*
 * Asset that describes one tool animation: its sprite frames, its playback rate, the frame on
 * which the tool's effect lands, the sprite's offset from the target, and whether to mirror the
 * sprite when facing right. The getters clamp the serialized values again, so an asset holding
 * out-of-range numbers still gives usable results, and Configure applies the same limits when the
 * asset is filled from code.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Farming
{
    [CreateAssetMenu(
        fileName = "ToolAction",
        menuName = "Top-Down RPG/Farming/Tool Action")]
    public sealed class ToolActionDefinition : ScriptableObject
    {
        [SerializeField] private Sprite[] frames = System.Array.Empty<Sprite>();
        [SerializeField, Min(1f)] private float framesPerSecond = 12f;
        [SerializeField, Min(0)] private int impactFrame = 4;
        /// <summary>
        /// Keeps data that was serialized under the former field name.
        /// </summary>
        [FormerlySerializedAs("localAnchor")]
        [SerializeField] private Vector2 targetAnchorOffset = new Vector2(0.75f, 0.4375f);
        [SerializeField] private bool flipXWhenFacingRight = true;

        public Sprite[] Frames => frames;
        public float FramesPerSecond => Mathf.Max(1f, framesPerSecond);
        /// <summary>
        /// Clamped to the last frame: an impactFrame of 4 with 3 frames returns 2.
        /// </summary>
        public int ImpactFrame => Mathf.Clamp(impactFrame, 0, Mathf.Max(0, frames.Length - 1));
        public Vector2 TargetAnchorOffset => targetAnchorOffset;
        public bool FlipXWhenFacingRight => flipXWhenFacingRight;
        /// <summary>
        /// Seconds for one full pass. Six frames at 12 fps last 0.5 seconds, and an action with no
        /// frames lasts 0.
        /// </summary>
        public float Duration => frames.Length == 0 ? 0f : frames.Length / FramesPerSecond;

        public void Configure(
            Sprite[] actionFrames,
            float fps,
            int eventFrame,
            Vector2 targetOffset,
            bool flipWhenFacingRight)
        {
            frames = actionFrames ?? System.Array.Empty<Sprite>();
            framesPerSecond = Mathf.Max(1f, fps);
            impactFrame = Mathf.Clamp(eventFrame, 0, Mathf.Max(0, frames.Length - 1));
            targetAnchorOffset = targetOffset;
            flipXWhenFacingRight = flipWhenFacingRight;
        }
    }
}
