// Stand-in for Unity's UnityEngine.UI layout components (layout groups, ContentSizeFitter, LayoutElement, LayoutRebuilder, RectMask2D).
// They keep their values; no layout is computed, so LayoutRebuilder.ForceRebuildLayoutImmediate moves nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredHeight { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    // Clips its children to its rect: raycasts outside the rect, shrunk by padding (left, bottom, right, top), miss them.
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }

        internal bool Holds(Vector2 screen, Camera camera)
        {
            var rt = transform as RectTransform;
            if (rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, camera, out var p)) return false;
            var r = rt.rect;
            return p.x >= r.xMin + padding.x && p.x <= r.xMax - padding.z && p.y >= r.yMin + padding.y && p.y <= r.yMax - padding.w;
        }
    }
}
