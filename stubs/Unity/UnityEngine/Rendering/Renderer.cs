// Stand-in for Unity's renderers (Renderer, SpriteRenderer, SpriteMask, LineRenderer) and sorting layers: they keep their values and world bounds; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum SpriteDrawMode { Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { VisibleInsideMask = 1 }

    public struct SortingLayer
    {
        // The game's sorting layers in drawing order; Default has id 0 as in every Unity project.
        private static readonly string[] names = { "Ground", "Default" };
        private static readonly int[] ids = { 1, 0 };

        internal static int[] layerIDs => (int[])ids.Clone();

        // 0 (Default) for an unknown name, as Unity.
        public static int NameToID(string name)
        {
            int index = Array.IndexOf(names, name);
            return index < 0 ? 0 : ids[index];
        }

        internal static string IDToName(int id)
        {
            int index = Array.IndexOf(ids, id);
            return index < 0 ? "<unknown layer>" : names[index];
        }

        // The drawing order relative to Default, which is 0.
        public static int GetLayerValueFromID(int id)
        {
            int index = Array.IndexOf(ids, id);
            return (index < 0 ? Array.IndexOf(ids, 0) : index) - Array.IndexOf(ids, 0);
        }
    }

    public class Renderer : Component
    {
        private Material shared;
        private bool instanced;
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }

        public Material sharedMaterial { get => shared; set { shared = value; instanced = false; } }

        // The first read makes this renderer its own copy of the shared material; a material set here is already its own.
        public Material material
        {
            get
            {
                if (!instanced && shared != null)
                {
                    shared = new Material(shared) { name = shared.name + " (Instance)" };
                    instanced = true;
                }
                return shared;
            }
            set { shared = value; instanced = true; }
        }

        // A copy of the block is kept; GetPropertyBlock fills the given block with it.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.values.CopyFrom(properties.values);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.values.CopyFrom(block?.values);

        public Bounds bounds => WorldBounds();

        // Whether an enabled camera's view holds this renderer's bounds.
        public bool isVisible
        {
            get
            {
                if (!enabled || forceRenderingOff || !gameObject.activeInHierarchy || !HasContent) return false;
                Bounds box = bounds;
                foreach (Camera camera in FindObjectsByType<Camera>())
                    if (camera != null && camera.isActiveAndEnabled && camera.Sees(box, gameObject.layer)) return true;
                return false;
            }
        }

        internal virtual bool HasContent => true;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The world box around a local box moved by the transform.
        internal Bounds ToWorld(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return world;
        }

        // A sprite's local box, mirrored by the flips.
        internal static Bounds Flip(Bounds local, bool flipX, bool flipY)
        {
            Vector3 center = local.center;
            if (flipX) center.x = -center.x;
            if (flipY) center.y = -center.y;
            return new Bounds(center, local.size);
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Sprite current;

        public SpriteRenderer() { sharedMaterial = Material.SpriteDefault; }

        // In simple draw mode, size follows the sprite.
        public Sprite sprite
        {
            get => current;
            set
            {
                current = value;
                if (drawMode == default && value != null) size = value.bounds.size;
            }
        }

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteMaskInteraction maskInteraction { get; set; }

        internal override bool HasContent => current != null;

        // Simple mode: the sprite's box; sliced and tiled: size placed around the sprite's pivot.
        internal override Bounds WorldBounds()
        {
            if (current == null) return base.WorldBounds();
            Bounds local = current.bounds;
            if (drawMode != default)
            {
                Vector2 pivot = current.rect.size.x > 0f && current.rect.size.y > 0f ? current.pivot / current.rect.size : Vector2.zero;
                Vector2 center = Vector2.Scale(new Vector2(0.5f - pivot.x, 0.5f - pivot.y), size);
                local = new Bounds(center, size);
            }
            return ToWorld(Flip(local, flipX, flipY));
        }
    }

    public sealed class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public float alphaCutoff { get; set; } = 0.2f;
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }

        internal override bool HasContent => sprite != null;
        internal override Bounds WorldBounds() => sprite == null ? base.WorldBounds() : ToWorld(sprite.bounds);
    }

    public sealed class LineRenderer : Renderer
    {
        // Unity's new line: two points one unit apart along z.
        private Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        // Fills up to positionCount points; the count is not changed.
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));

        internal override bool HasContent => positions.Length > 0;

        // The box around the points, grown by the widest end of the line.
        internal override Bounds WorldBounds()
        {
            if (positions.Length == 0) return base.WorldBounds();
            var box = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 point in positions) box.Encapsulate(point);
            if (!useWorldSpace) box = ToWorld(box);
            box.Expand(Math.Max(startWidth, endWidth) * widthMultiplier);
            return box;
        }
    }
}
