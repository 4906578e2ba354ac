using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.UI
{
    // Plays the title menu's village backdrop as a looping four-frame animation. The artwork's
    // frames sit in a 2x4 grid with the bare cycle in the top two rows and the snowy cycle in
    // the bottom two rows; SetSnow switches between the two cycles.
    [RequireComponent(typeof(RawImage))]
    public sealed class TitleVillageBackdrop : MonoBehaviour
    {
        private const int FramesPerSecond = 4;

        private RawImage backdrop;
        private float elapsed;
        private int displayedFrame = -1;
        private bool snowy = true;

        // Uv rect of the given animation frame (0..3) of the bare or snowy cycle; rows are
        // flipped to match RawImage's bottom-left uv origin.
        public static Rect FrameRect(int frame, bool snowy)
        {
            int row = (frame / 2) + (snowy ? 2 : 0);
            // For example, frame 2 snowy gives row 3, so the rect is (0, 0, 0.5, 0.25).
            return new Rect((frame % 2) * 0.5f, (3 - row) * 0.25f, 0.5f, 0.25f);
        }

        private void Awake()
        {
            backdrop = GetComponent<RawImage>();
        }

        public void SetSnow(bool showSnow)
        {
            snowy = showSnow;
            // Forces a redraw, since the frame index may be unchanged while the cycle has
            // switched.
            displayedFrame = -1;
            DrawFrame();
        }

        private void Update()
        {
            // Unscaled time keeps the loop running while Time.timeScale is zero; Repeat holds
            // elapsed in [0, 1).
            elapsed = Mathf.Repeat(elapsed + Time.unscaledDeltaTime, 1f);
            DrawFrame();
        }

        private void DrawFrame()
        {
            // SetSnow can run before Awake, when backdrop is still unset.
            if (backdrop == null)
            {
                backdrop = GetComponent<RawImage>();
            }

            // The clamp keeps the index within 0..3 if elapsed ever reaches 1. For example,
            // elapsed 0.6 gives frame 2.
            int frame = Mathf.Min(3, (int)(elapsed * FramesPerSecond));
            if (displayedFrame == frame)
            {
                return;
            }

            backdrop.uvRect = FrameRect(frame, snowy);
            displayedFrame = frame;
        }
    }
}
