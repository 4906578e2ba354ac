// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: they keep the values set on them, by name or property id; no shader runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyValues globals = new PropertyValues();
        // Geometry, the queue of a shader without a Queue tag: the stand-in reads no shader source.
        internal int renderQueue = 2000;

        private Shader() { }

        // A blank shader of that name, the same object on every call.
        public static Shader Find(string name)
        {
            lock (found)
            {
                if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        // A stable id per name, as Unity's.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
    }

    public class Material : Object
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static Material spriteDefault;
        internal readonly PropertyValues values = new PropertyValues();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        // The placeholder Resources makes for a material file: Unity's shader for one that cannot be found.
        private Material() : this(Shader.Find("Hidden/InternalErrorShader")) { }

        // A missing shader or source throws, as in Unity.
        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            values.CopyFrom(source.values);
            keywords.UnionWith(source.keywords);
        }

        // The material a new SpriteRenderer gets in a 2D Universal Render Pipeline project.
        internal static Material SpriteDefault
        {
            get
            {
                if (spriteDefault == null)
                    spriteDefault = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default")) { name = "Sprite-Lit-Default" };
                return spriteDefault;
            }
        }

        // Instantiate gives a copy with its own values.
        internal override Object CloneAsset() => new Material(this) { hideFlags = hideFlags };

        public Shader shader { get; set; }

        // The shader's queue until one is set.
        public int renderQueue
        {
            get => queue >= 0 || shader == null ? queue : shader.renderQueue;
            set => queue = value;
        }

        public Texture mainTexture { get => values.Get<Texture>(MainTex); set => values.Set(MainTex, value); }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        // A property counts as present once a value is set on it.
        public bool HasProperty(int nameID) => values.Has(nameID);

        public Color GetColor(int nameID) => values.Get<Color>(nameID);
        public float GetFloat(int nameID) => values.Get<float>(nameID);
        public void SetColor(int nameID, Color value) => values.Set(nameID, value);
        public void SetColor(string name, Color value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public void SetTexture(string name, Texture value) => values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => values.Set(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public MaterialPropertyBlock() { }

        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(string name, float value) => values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => values.Set(Shader.PropertyToID(name), value);
        // The array is copied, as Unity copies it.
        public void SetVectorArray(int nameID, Vector4[] values) => this.values.Set(nameID, values.Clone());
    }

    // Shader property values by property id.
    internal sealed class PropertyValues
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal void Set(int id, object value) => values[id] = value;
        internal bool Has(int id) => values.ContainsKey(id);
        internal T Get<T>(int id) => values.TryGetValue(id, out object value) && value is T t ? t : default;
        internal void Clear() => values.Clear();

        internal void CopyFrom(PropertyValues other)
        {
            values.Clear();
            if (other == null) return;
            foreach (KeyValuePair<int, object> pair in other.values) values[pair.Key] = pair.Value;
        }
    }
}
