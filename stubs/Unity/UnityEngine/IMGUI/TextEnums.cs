// Stand-in for Unity's text and drawing enums shared by IMGUI and UnityEngine.UI.
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum ScaleMode { StretchToFill = 0 }

    public enum HorizontalWrapMode { Wrap = 0 }

    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public class RectOffset
    {
        /// <summary>
        /// Unity makes these public properties, but here they are internal fields that outside code
        /// cannot reach.
        /// </summary>
        internal int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }
}
