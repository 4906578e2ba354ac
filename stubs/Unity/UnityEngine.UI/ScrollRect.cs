// Stand-in for Unity's UnityEngine.UI.ScrollRect.
// It keeps its values; the normalized positions are read from and written to the content's place in the viewport, as Unity computes them.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        /// <summary>
        /// Unity's MovementType also has Unrestricted = 0, which this stub leaves out.
        /// </summary>
        public enum MovementType { Elastic = 1, Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// movementType, inertia and scrollSensitivity are only stored: this stub handles no drag
        /// or scroll events, unlike Unity's ScrollRect.
        /// </summary>
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Unity links this scrollbar's value to the content position; here it is only stored.
        /// </summary>
        public Scrollbar verticalScrollbar { get; set; }

        public Vector2 normalizedPosition
        {
            get => new Vector2(Normalized(0), Normalized(1));
            set
            {
                SetNormalized(value.x, 0);
                SetNormalized(value.y, 1);
            }
        }

        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(value, 1); }

        private static float At(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The content's corners in the viewport's space.
        private void ContentBounds(out Vector2 min, out Vector2 max)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            min = max = View.InverseTransformPoint(corners[0]);
            foreach (var corner in corners)
            {
                Vector2 p = View.InverseTransformPoint(corner);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }

        private float Normalized(int axis)
        {
            if (content == null) return 0f;
            ContentBounds(out var cmin, out var cmax);
            var view = View.rect;
            float contentSize = At(cmax, axis) - At(cmin, axis), viewSize = At(view.size, axis);
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize)) return At(view.min, axis) > At(cmin, axis) ? 1f : 0f;
            return (At(view.min, axis) - At(cmin, axis)) / (contentSize - viewSize);
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            ContentBounds(out var cmin, out var cmax);
            var view = View.rect;
            float hidden = At(cmax, axis) - At(cmin, axis) - At(view.size, axis);
            float target = At(view.min, axis) - value * hidden;
            var position = content.anchoredPosition;
            float moved = At(position, axis) + target - At(cmin, axis);
            if (Mathf.Abs(At(position, axis) - moved) <= 0.01f) return;
            content.anchoredPosition = axis == 0 ? new Vector2(moved, position.y) : new Vector2(position.x, moved);
        }
    }
}
