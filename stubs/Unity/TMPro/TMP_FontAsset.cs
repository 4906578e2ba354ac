// Stand-in for TextMesh Pro's font assets and settings: they keep their values; no glyphs are rendered.
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
        public Material material;

        public FaceInfo faceInfo { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public int atlasWidth { get; internal set; }
        public int atlasHeight { get; internal set; }
        public int atlasPadding { get; internal set; }
        public GlyphRenderMode atlasRenderMode { get; internal set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public bool getFontFeatures { get; set; } = true;

        // A dynamic asset sampling the font at the given size: its atlas starts at 1x1 (a dynamic atlas grows as glyphs
        // are added), its material carries the atlas and its sizes. Null without a font face to load, as in TMP.
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.faceInfo = new FaceInfo { pointSize = samplingPointSize };
            asset.atlasWidth = atlasWidth;
            asset.atlasHeight = atlasHeight;
            asset.atlasPadding = atlasPadding;
            asset.atlasRenderMode = renderMode;
            asset.atlasTextures = new[] { new Texture2D(1, 1) };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            asset.material.mainTexture = asset.atlasTexture;
            asset.material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            asset.material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            asset.material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            return asset;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset loaded;
        private static bool looked;

        // TMP's default font, read once from the Resources folder where TMP Essentials put it (again once destroyed);
        // null when it is not there.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (!looked || loaded is not null && loaded == null)
                {
                    looked = true;
                    loaded = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
                }
                return loaded;
            }
        }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static readonly int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
    }

    public class FastAction<A>
    {
        private readonly System.Collections.Generic.List<System.Action<A>> calls = new System.Collections.Generic.List<System.Action<A>>();

        public void Add(System.Action<A> rhs)
        {
            if (!calls.Contains(rhs)) calls.Add(rhs);
        }

        public void Remove(System.Action<A> rhs) => calls.Remove(rhs);

        internal void Call(A a)
        {
            foreach (var call in calls.ToArray()) call(a);
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<Object> TEXT_CHANGED_EVENT = new FastAction<Object>();
    }
}
