// Stand-in for Unity's UnityEngine.UI.Text (legacy UI text): holds its text and settings; draws nothing.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string value = string.Empty;

        public string text { get => value; set { this.value = value ?? string.Empty; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        // Unity lays out glyph quads; the stand-in builds no glyphs.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }
}
