// Stand-in for Unity's UnityEngine.UI.CanvasScaler and GraphicRaycaster.
// The scaler sets its canvas's scaleFactor from the screen size as Unity does; the raycaster marks a canvas whose graphics take pointer raycasts.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1 }
        public enum Unit { Points = 3 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        private void Update() => Handle();

        /// <summary>
        /// This stub sets only the canvas's scaleFactor, while Unity also passes
        /// referencePixelsPerUnit on to the canvas.
        /// </summary>
        private void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || canvas.rootCanvas != canvas || canvas.renderMode == RenderMode.WorldSpace) return;
            if (uiScaleMode == ScaleMode.ConstantPixelSize)
            {
                canvas.scaleFactor = scaleFactor;
                return;
            }
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            canvas.scaleFactor = screenMatchMode == ScreenMatchMode.Expand
                ? Mathf.Min(w, h)
                : Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
        }
    }

    /// <summary>
    /// The body is empty: unlike Unity's raycaster, this one casts no rays at the canvas graphics.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
