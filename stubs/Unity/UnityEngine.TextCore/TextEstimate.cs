// Stand-in for Unity's text measuring (TextCore): a plain deterministic estimate, not real glyph metrics. Every
// character advances half the font size; a line is 1.2 font sizes high.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
    }

    internal static class TextEstimate
    {
        internal static float Advance(float size) => size * 0.5f;

        internal static float LineHeight(float size) => size * 1.2f;

        // Places each character of s on a line at an x offset; a line breaks at '\n' and, when width > 0, before a word
        // that would pass width (inside a word only when it alone is too long). Returns the line count (0 for "").
        internal static int Place(string s, float size, float width, int[] line, float[] x)
        {
            float advance = Advance(size), cx = 0f;
            int ln = 0, wordStart = -1;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n')
                {
                    line[i] = ln;
                    x[i] = cx;
                    ln++;
                    cx = 0f;
                    wordStart = -1;
                    continue;
                }
                if (c == ' ') wordStart = -1;
                else if (wordStart < 0) wordStart = i;
                if (width > 0f && c != ' ' && cx > 0f && cx + advance > width)
                {
                    int from = wordStart < i && line[wordStart] == ln && x[wordStart] > 0f ? wordStart : i;
                    ln++;
                    cx = 0f;
                    for (int j = from; j < i; j++)
                    {
                        line[j] = ln;
                        x[j] = cx;
                        cx += advance;
                    }
                }
                line[i] = ln;
                x[i] = cx;
                cx += advance;
            }
            return s.Length == 0 ? 0 : ln + 1;
        }

        // The widest line and the line count of s laid out at width (0: no wrapping).
        internal static Vector2 Measure(string s, float size, float width)
        {
            s = s ?? string.Empty;
            var line = new int[s.Length];
            var x = new float[s.Length];
            int lines = Place(s, size, width, line, x);
            float widest = 0f;
            for (int i = 0; i < s.Length; i++)
                if (s[i] != '\n' && s[i] != ' ') widest = Mathf.Max(widest, x[i] + Advance(size));
            return new Vector2(widest, lines * LineHeight(size));
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}
