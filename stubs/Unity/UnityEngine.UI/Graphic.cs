// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, VertexHelper).
// They keep their values, and a dirty graphic rebuilds its mesh (OnPopulateMesh) in the frame's canvas update.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color tint = Color.white;
        private CanvasRenderer renderer;

        static Graphic() { UiEvents.Hook(); }

        public virtual Color color { get => tint; set { if (tint.Equals(value)) return; tint = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // The texture the graphic draws with: white unless a graphic brings its own.
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        // The nearest active and enabled canvas from here up.
        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (renderer == null) renderer = GetComponent<CanvasRenderer>();
                if (renderer == null) renderer = gameObject.AddComponent<CanvasRenderer>();
                return renderer;
            }
        }

        public virtual void SetVerticesDirty() => UiEvents.Dirty.Add(this);
        /// <summary>
        /// A material change only queues the same mesh rebuild here, while Unity updates the
        /// material separately.
        /// </summary>
        public virtual void SetMaterialDirty() => UiEvents.Dirty.Add(this);

        protected override void OnEnable()
        {
            base.OnEnable();
            SetVerticesDirty();
        }

        // A quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// The built mesh is dropped and only its vertex count reaches the CanvasRenderer, whereas
        /// Unity hands the mesh to it.
        /// </summary>
        internal virtual void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            canvasRenderer.vertexCount = vh.currentVertCount;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// With no OnPopulateMesh override, an Image draws the plain coloured quad whatever its sprite
    /// or type, unlike Unity.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        private Sprite image;

        public Sprite sprite { get => image; set { image = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    /// <summary>
    /// The texture and uvRect are never drawn with; only the base quad is built.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        private Texture image;

        public Texture texture { get => image; set { image = value; SetVerticesDirty(); } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
            => AddVert(new UIVertex { position = position, color = color, uv0 = uv0 });

        public void AddVert(UIVertex v) => vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }
}
