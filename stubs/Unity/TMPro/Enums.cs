// Stand-in for TextMesh Pro's enums (values as TMP numbers them).
namespace TMPro
{
    public enum AtlasPopulationMode { Dynamic = 1 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    // Low byte: horizontal (1 left, 2 centre, 4 right); above it: vertical (0x100 top, 0x200 middle, 0x400 bottom, 0x1000 midline).
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3, Page = 5 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
}
