// Stand-in for Unity's IMGUI styles (GUIStyle, GUIStyleState, GUIContent, GUISkin) and Event.
// They keep their values; sizes are the plain text estimate of UnityEngine.TextCore.TextEstimate.
using UnityEngine.TextCore;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIContent
    {
        /// <summary>
        /// Unity exposes text as a public read-write property, but here it is an internal read-only
        /// field that only the constructor sets.
        /// </summary>
        internal readonly string text;

        public GUIContent(string text) { this.text = text ?? string.Empty; }

        public static readonly GUIContent none = new GUIContent(string.Empty);
    }

    public sealed class GUIStyle
    {
        // The size a style with fontSize 0 takes: the estimate's stand-in for the skin font's own size.
        internal const int DefaultFontSize = 13;

        /// <summary>
        /// Unity's GUIStyle has a public parameterless constructor, but this one is internal, so
        /// outside code gets a style only from a skin or by copying one.
        /// </summary>
        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            alignment = other.alignment;
            border = Copy(other.border);
            padding = Copy(other.padding);
            clipping = other.clipping;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }

        public float lineHeight => TextEstimate.LineHeight(Size);

        public float CalcHeight(GUIContent content, float width)
            => TextEstimate.Measure(content.text, Size, wordWrap ? width - padding.left - padding.right : 0f).y + padding.top + padding.bottom;

        public Vector2 CalcSize(GUIContent content)
        {
            var size = TextEstimate.Measure(content.text, Size, 0f);
            return new Vector2(size.x + padding.left + padding.right, size.y + padding.top + padding.bottom);
        }

        private float Size => fontSize > 0 ? fontSize : DefaultFontSize;

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class Event
    {
        /// <summary>
        /// Unity's Event has a public constructor, but this one is internal.
        /// </summary>
        internal Event() { }

        // Set for the OnGUI pass only.
        public static Event current { get; internal set; }

        public Vector2 mousePosition { get; set; }
    }
}
