// Stand-in for Unity's Font: a named font asset; no glyphs are rasterised.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        // Resources names the font after its file.
        private Font() { }
    }
}
