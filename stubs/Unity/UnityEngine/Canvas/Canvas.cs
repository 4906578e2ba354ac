// Stand-in for Unity's Canvas: keeps its values and fits a screen-space root canvas's RectTransform to the screen.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode mode;
        private float scale = 1f;

        static Canvas() { UiEvents.Hook(); }

        public static event Action preWillRenderCanvases;

        public RenderMode renderMode { get => mode; set { mode = value; Drive(); } }
        public float scaleFactor { get => scale; set { scale = value; Drive(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public Camera worldCamera { get; set; }

        // The outermost enabled canvas from here up.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                foreach (var c in GetComponentsInParent<Canvas>())
                    if (c.isActiveAndEnabled) root = c;
                return root;
            }
        }

        public static void ForceUpdateCanvases() => UiEvents.UpdateCanvases();

        internal static void RaisePreWillRender() => preWillRenderCanvases?.Invoke();

        // GraphicRaycaster.eventCamera: none for an overlay canvas (screen space is world space there).
        internal Camera EventCamera()
        {
            var root = rootCanvas;
            if (root.mode == RenderMode.ScreenSpaceOverlay || root.mode == RenderMode.ScreenSpaceCamera && root.worldCamera == null) return null;
            return root.worldCamera != null ? root.worldCamera : Camera.main;
        }

        // The sorting order the canvas draws with: its own when it overrides or is the root, else its root's.
        internal int SortingOrder()
        {
            foreach (var c in GetComponentsInParent<Canvas>())
                if (c.isActiveAndEnabled && (c.overrideSorting || c == c.rootCanvas)) return c.sortingOrder;
            return sortingOrder;
        }

        private void OnEnable() => Drive();

        // A root screen-space canvas covers the screen: size screen / scaleFactor, centred on the screen (overlay) or
        // on the camera's view at planeDistance, scaled to fill it.
        internal void Drive()
        {
            var rt = transform as RectTransform;
            if (rt == null || mode == RenderMode.WorldSpace || !isActiveAndEnabled || rootCanvas != this || scale <= 0f) return;
            var screen = new Vector2(Screen.width, Screen.height);
            var camera = EventCamera();
            Vector3 scaling = new Vector3(scale, scale, 1f), position = new Vector3(screen.x / 2f, screen.y / 2f, 0f);
            if (camera != null)
            {
                Vector3 a = camera.ScreenToWorldPoint(new Vector3(0f, 0f, planeDistance));
                Vector3 b = camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, planeDistance));
                float k = screen.x > 0f ? (b.x - a.x) / (screen.x / scale) : 0f;
                scaling = new Vector3(k, k, k);
                position = (a + b) / 2f;
            }
            // Written only on a change, so the transform is not marked changed every frame.
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != screen / scale) rt.sizeDelta = screen / scale;
            if (!Same(rt.localScale, scaling)) rt.localScale = scaling;
            if (!Same(rt.position, position)) rt.position = position;
        }

        private static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        // The vertices of the mesh the graphic last built; Clear empties it.
        internal int vertexCount;

        public void Clear() => vertexCount = 0;
    }
}
