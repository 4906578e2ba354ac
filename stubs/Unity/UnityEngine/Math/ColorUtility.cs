// Stand-in for Unity's ColorUtility: parses html colour strings.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's ColorUtility also turns colours into html strings with ToHtmlStringRGB and
    /// ToHtmlStringRGBA, but this stub only parses them.
    /// </summary>
    public static class ColorUtility
    {
        // The literal colour names Unity accepts, as RRGGBBAA.
        private static readonly Dictionary<string, uint> named = new Dictionary<string, uint>
        {
            ["red"] = 0xff0000ff, ["cyan"] = 0x00ffffff, ["blue"] = 0x0000ffff, ["darkblue"] = 0x0000a0ff,
            ["lightblue"] = 0xadd8e6ff, ["purple"] = 0x800080ff, ["yellow"] = 0xffff00ff, ["lime"] = 0x00ff00ff,
            ["fuchsia"] = 0xff00ffff, ["white"] = 0xffffffff, ["silver"] = 0xc0c0c0ff, ["grey"] = 0x808080ff,
            ["black"] = 0x000000ff, ["orange"] = 0xffa500ff, ["brown"] = 0xa52a2aff, ["maroon"] = 0x800000ff,
            ["green"] = 0x008000ff, ["olive"] = 0x808000ff, ["navy"] = 0x000080ff, ["teal"] = 0x008080ff,
            ["aqua"] = 0x00ffffff, ["magenta"] = 0xff00ffff,
        };

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" (alpha defaults to FF) or a name; case-insensitive.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            uint rgba;
            if (htmlString[0] != '#')
            {
                if (!named.TryGetValue(htmlString.ToLowerInvariant(), out rgba)) return false;
            }
            else
            {
                string hex = htmlString.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    string full = "";
                    foreach (char c in hex) full += new string(c, 2);
                    hex = full;
                }
                if (hex.Length == 6) hex += "ff";
                if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgba)) return false;
            }
            color = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            return true;
        }
    }
}
