// Stand-in for Unity's Sprite: keeps its texture, rect, pivot, pixels per unit, border and geometry; bounds follow from them as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0 }
    // Rectangle is what a sprite outside any atlas reports.
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }
    public enum SpritePackingRotation { None = 0 }

    public sealed class Sprite : Object
    {
        // Outlines in local units. The stand-in traces no fallback outline from the alpha channel, so a created sprite has none.
        private readonly List<Vector2[]> physicsShapes = new List<Vector2[]>();
        private Bounds localBounds;

        // The blank placeholder Resources makes for an image file: one clear pixel, Unity's import defaults.
        private Sprite() : this(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f, Vector4.zero) { }

        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
            this.border = border;
            localBounds = ToLocal(Vector2.zero, rect.size);
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // Left, bottom, right, top in pixels.
        public Vector4 border { get; private set; }
        public Bounds bounds => localBounds;

        // A sprite made at runtime is in no atlas: it is its own texture rect.
        public bool packed => false;
        public SpritePackingMode packingMode => SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => textureRect.position - rect.position;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, (SpriteMeshType)1, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        // pivot is a fraction of rect, as Unity takes it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite(texture, rect, Vector2.Scale(pivot, rect.size), pixelsPerUnit, border);

        // A box in pixels of the rect, as local units around the pivot.
        private Bounds ToLocal(Vector2 min, Vector2 max)
        {
            var bounds = new Bounds();
            bounds.SetMinMax((min - pivot) / pixelsPerUnit, (max - pivot) / pixelsPerUnit);
            return bounds;
        }

        // Vertices in pixels of the rect; bounds become the box around them.
        public void OverrideGeometry(Vector2[] vertices, ushort[] triangles)
        {
            Vector2 min = vertices[0], max = vertices[0];
            foreach (Vector2 v in vertices) { min = Vector2.Min(min, v); max = Vector2.Max(max, v); }
            localBounds = ToLocal(min, max);
        }

        public int GetPhysicsShapeCount() => physicsShapes.Count;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            physicsShape.Clear();
            physicsShape.AddRange(physicsShapes[shapeIdx]);
            return physicsShape.Count;
        }
    }
}
