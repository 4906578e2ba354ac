// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture): they keep their size, settings and pixels; nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int pixelWidth, pixelHeight;
        internal bool readable;

        public int width => pixelWidth;
        public int height => pixelHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public bool isReadable => readable;
    }

    // Pixels are kept as RGBA32, 8 bits a channel, rows from the bottom up.
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private static Texture2D white;

        // The blank 1 x 1 placeholder Resources makes for an image file.
        private Texture2D() : this(1, 1) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            pixelWidth = width;
            pixelHeight = height;
            readable = true;
            pixels = new Color32[width * height];
        }

        // Unity's 4 x 4 all-white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        // Out-of-range coordinates are clamped or repeated by wrapMode, as Unity does.
        private int Index(int x, int y) => Wrap(y, pixelHeight) * pixelWidth + Wrap(x, pixelWidth);

        private int Wrap(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(value, 0, size - 1);
            int m = value % size;
            return m < 0 ? m + size : m;
        }

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    block[row * blockWidth + column] = pixels[(y + row) * pixelWidth + x + column];
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);

        // RGBA32 bytes, four a pixel.
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        // Nothing to upload; makeNoLongerReadable clears isReadable.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            pixelWidth = width;
            pixelHeight = height;
        }

        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public bool useMipMap { get; set; }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() => created = false;
    }
}
