// Stand-in for Unity's RectTransform: anchors, pivot and size kept, rect and position worked out from the parent rect.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// Only Horizontal is declared, unlike Unity's Axis, which also has Vertical = 1, so the
        /// vertical branch of SetSizeWithCurrentAnchors is reached only through a cast such as
        /// (Axis)1.
        /// </summary>
        public enum Axis
        {
            Horizontal = 0
        }

        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }

        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }

        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Changed(); } }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; Changed(); }
        }

        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }

        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }

        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 current = offsetMin;
                float dx = value.x - current.x, dy = value.y - current.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x - dx, m_SizeDelta.y - dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * (1f - m_Pivot.x), m_AnchoredPosition.y + dy * (1f - m_Pivot.y));
                Changed();
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 current = offsetMax;
                float dx = value.x - current.x, dy = value.y - current.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + dx * m_Pivot.x, m_AnchoredPosition.y + dy * m_Pivot.y);
                Changed();
            }
        }

        // The size is sizeDelta plus the part of the parent rect between the anchors; the pivot sits at (0, 0).
        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize();
                float width = m_SizeDelta.x + (m_AnchorMax.x - m_AnchorMin.x) * parentSize.x;
                float height = m_SizeDelta.y + (m_AnchorMax.y - m_AnchorMin.y) * parentSize.y;
                return new Rect(-m_Pivot.x * width, -m_Pivot.y * height, width, height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            if (axis == Axis.Horizontal) m_SizeDelta = new Vector2(size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x), m_SizeDelta.y);
            else m_SizeDelta = new Vector2(m_SizeDelta.x, size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y));
            Changed();
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // localPosition follows from anchoredPosition and the anchor point in the parent rect.
        internal override Vector3 GetLocalPosition()
        {
            Vector2 anchor = AnchorReference();
            return new Vector3(anchor.x + m_AnchoredPosition.x, anchor.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 anchor = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - anchor.x, value.y - anchor.y);
            m_LocalPosition.z = value.z;
        }

        private Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform parent)) return new Vector2(0f, 0f);
            Rect r = parent.rect;
            return new Vector2(r.x + r.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                r.y + r.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        private Vector2 ParentSize()
        {
            if (!(m_Parent is RectTransform parent)) return new Vector2(0f, 0f);
            Rect r = parent.rect;
            return new Vector2(r.width, r.height);
        }
    }
}
