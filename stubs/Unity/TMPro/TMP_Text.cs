// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI, TextMeshPro, text info, link lookup).
// They hold their text and settings; text info and preferred sizes come from the plain estimate of TextEstimate.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = string.Empty;
        private float size = 36f, spacing;
        private Vector4 margins;
        private bool rich = true;
        private TextAlignmentOptions align = TextAlignmentOptions.TopLeft;
        private TextOverflowModes overflow = TextOverflowModes.Overflow;
        private TextWrappingModes wrapping = TextWrappingModes.Normal;
        private TMP_FontAsset fontAsset;
        private Material sharedMaterial;
        private readonly TMP_TextInfo info = new TMP_TextInfo();
        private string laidOut;

        public string text { get => value; set { if (this.value == value) return; this.value = value; SetVerticesDirty(); } }
        public float fontSize { get => size; set => Set(ref size, value); }
        public float lineSpacing { get => spacing; set => Set(ref spacing, value); }
        public Vector4 margin { get => margins; set => Set(ref margins, value); }
        public bool richText { get => rich; set => Set(ref rich, value); }
        public TextAlignmentOptions alignment { get => align; set => Set(ref align, value); }
        public TextOverflowModes overflowMode { get => overflow; set => Set(ref overflow, value); }
        public TextWrappingModes textWrappingMode { get => wrapping; set => Set(ref wrapping, value); }
        /// <summary>
        /// Font style, auto sizing and the visible-character, line and page settings are only
        /// stored: they neither mark the label dirty nor change the layout, unlike TMP, where they
        /// change the generated text.
        /// </summary>
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool extraPadding { get; set; }
        public float outlineWidth { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;

        // As TMP's setters: a change marks the label for the frame's mesh generation.
        private void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        // A font whose atlas the shared material does not show brings its own material, as TMP's LoadFontAsset does.
        public TMP_FontAsset font
        {
            get => fontAsset;
            set
            {
                fontAsset = value;
                if (value != null && (sharedMaterial == null || sharedMaterial.mainTexture != value.atlasTexture)) sharedMaterial = value.material;
                SetVerticesDirty();
            }
        }

        public Material fontSharedMaterial { get => sharedMaterial; set { sharedMaterial = value; SetMaterialDirty(); } }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Reading textInfo lays the text out on the spot if anything changed, whereas TMP
                // hands back the info from its last mesh generation.
                Layout();
                return info;
            }
        }

        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, 0f).y;

        public Vector2 GetPreferredValues(string text) => Preferred(text, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height) => Preferred(text, width);

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !IsActive()) return;
            Layout();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        // TMP loads the default font for a label that has none when it is enabled.
        protected override void OnEnable()
        {
            base.OnEnable();
            if (font == null) font = TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// No geometry is built and the mesh stays empty, unlike TMP, which fills it with a quad
        /// for each visible glyph.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        // The frame's mesh generation of a changed label, which TMP announces.
        internal override void Rebuild()
        {
            Layout();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        internal static string Plain(string s) => Parse(s, true, null, true);

        // The characters shown, rich-text tags taken out (<br> gives a line break, and in a printed text <pos=…> a space)
        // and their links collected.
        private static string Parse(string s, bool rich, List<TMP_LinkInfo> links, bool printed = false)
        {
            s = s ?? string.Empty;
            if (!rich) return s;
            var plain = new StringBuilder();
            int open = -1;
            for (int i = 0; i < s.Length; i++)
            {
                int end = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (end < 0)
                {
                    plain.Append(s[i]);
                    continue;
                }
                // Every <…> pair is removed, tags TMP does not know included, and only link, br
                // and pos have any effect; TMP shows an unknown tag as text and lets tags such as
                // size change the layout.
                string tag = s.Substring(i + 1, end - i - 1);
                if (tag.StartsWith("link=") && links != null)
                {
                    open = links.Count;
                    links.Add(new TMP_LinkInfo { id = tag.Substring(5).Trim('"', '\''), linkTextfirstCharacterIndex = plain.Length });
                }
                else if (tag == "/link" && open >= 0)
                {
                    Close(links, open, plain.Length);
                    open = -1;
                }
                else if (tag == "br") plain.Append('\n');
                else if (tag.StartsWith("pos=") && printed) plain.Append(' ');
                i = end;
            }
            if (open >= 0) Close(links, open, plain.Length);
            return plain.ToString();
        }

        private static void Close(List<TMP_LinkInfo> links, int index, int end)
        {
            var link = links[index];
            link.linkTextLength = end - link.linkTextfirstCharacterIndex;
            links[index] = link;
        }

        private Vector2 Preferred(string s, float width)
        {
            var m = margins;
            var size = TextEstimate.Measure(Parse(s, rich, null), this.size, width > 0f && wrapping != TextWrappingModes.NoWrap ? width - m.x - m.z : 0f);
            return new Vector2(size.x + m.x + m.z, size.y + m.y + m.w);
        }

        // Lays the text out in the rect when text, settings or rect changed: lines wrap at the rect's width less the
        // margins, lines sit from the top, middle or bottom by the alignment, and Page overflow splits them into pages.
        private void Layout()
        {
            var rt = rectTransform;
            Rect r = rt != null ? rt.rect : default;
            var m = margins;
            string key = $"{value}|{size}|{spacing}|{m.x},{m.y},{m.z},{m.w}|{rich}|{align}|{overflow}|{wrapping}|{r.x},{r.y},{r.width},{r.height}";
            if (key == laidOut) return;
            laidOut = key;
            var links = new List<TMP_LinkInfo>();
            string plain = Parse(value, rich, links);
            int n = plain.Length;
            var line = new int[n];
            var x = new float[n];
            float width = r.width - m.x - m.z, height = r.height - m.y - m.w;
            int lines = TextEstimate.Place(plain, size, wrapping == TextWrappingModes.NoWrap ? 0f : Mathf.Max(width, 0.001f), line, x);
            // Every character advances by the same amount for a given size, whereas TMP takes each
            // glyph's own advance from the font.
            float advance = TextEstimate.Advance(size), lineHeight = TextEstimate.LineHeight(size) + size * 0.01f * spacing;
            int perPage = overflow == TextOverflowModes.Page ? Mathf.Max(1, Mathf.FloorToInt(height / lineHeight)) : Mathf.Max(lines, 1);
            var lineWidth = new float[lines];
            for (int i = 0; i < n; i++)
                if (plain[i] != '\n' && plain[i] != ' ') lineWidth[line[i]] = Mathf.Max(lineWidth[line[i]], x[i] + advance);
            int horizontal = (int)align & 0xFF, vertical = (int)align & 0xFF00;
            float shown = Mathf.Min(lines, perPage) * lineHeight;
            float top = (vertical & 0xC00) != 0 ? r.yMin + m.w + shown
                : (vertical & 0x1200) != 0 ? (r.yMax - m.y + r.yMin + m.w + shown) / 2f
                : r.yMax - m.y;
            info.characterCount = n;
            info.characterInfo = new TMP_CharacterInfo[n];
            for (int i = 0; i < n; i++)
            {
                int ln = line[i];
                float left = r.xMin + m.x + (horizontal == 2 ? (width - lineWidth[ln]) / 2f : horizontal == 4 ? width - lineWidth[ln] : 0f) + x[i];
                float baseLine = top - (ln % perPage) * lineHeight - size;
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    lineNumber = ln, baseLine = baseLine, pointSize = size,
                    area = new Rect(left, baseLine - size * 0.25f, advance, size * 1.2f)
                };
            }
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            info.pageCount = lines == 0 ? 0 : (lines + perPage - 1) / perPage;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // World-space TMP text, sorted with the renderers.
    public class TextMeshPro : TMP_Text
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public int pageCount;
    }

    public struct TMP_CharacterInfo
    {
        public int lineNumber;
        public float baseLine;
        public float pointSize;
        internal Rect area;
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => id;
    }

    public static class TMP_TextUtilities
    {
        // The index of the link with a character under the screen position, else -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var info = text.textInfo;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out var local)) return -1;
            for (int i = 0; i < info.linkCount; i++)
            {
                var link = info.linkInfo[i];
                for (int c = link.linkTextfirstCharacterIndex; c < link.linkTextfirstCharacterIndex + link.linkTextLength && c < info.characterCount; c++)
                    if (info.characterInfo[c].area.Contains(local)) return i;
            }
            return -1;
        }
    }
}
