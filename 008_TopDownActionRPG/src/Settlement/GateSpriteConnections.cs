using System.Collections.Generic;
using TopDownActionRPG.Buildings.Fences;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Derives missing connected gate sprites from palette-identical fence links on adjacent cells.
    /// Direction is grid-derived, while attachment arms remain sparse contextual facts.
    /// Derived textures cannot be serialized as patches; they exist only while this scene instance is alive.
    /// </summary>
    internal static class GateSpriteConnections
    {
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session. That drops
        /// sprites left over from an earlier session, and unsubscribing first keeps the unload
        /// handler registered exactly once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            Clear(default);
            // Fence-end sprites reuse their source texture, so only the sprite objects are
            // destroyed here.
            foreach (Sprite sprite in fenceEnds.Values) Object.Destroy(sprite);
            fenceEnds.Clear();
            SceneManager.sceneUnloaded -= Clear;
            SceneManager.sceneUnloaded += Clear;
        }

        /// <summary>
        /// The neighbour sprites are part of the key, so a different neighbouring fence frame
        /// produces its own derived texture.
        /// </summary>
        private static readonly Dictionary<(Sprite Source, Sprite A, Sprite B, bool Vertical), Sprite> cache = new Dictionary<(Sprite Source, Sprite A, Sprite B, bool Vertical), Sprite>();
        private static readonly Dictionary<(Sprite Source, int Passages), Sprite> fenceEnds = new Dictionary<(Sprite Source, int Passages), Sprite>();
        private static void Clear(Scene _)
        {
            // Derived gate sprites own their textures, so both are destroyed on every scene
            // unload.
            foreach (Sprite sprite in cache.Values) if (sprite != null) { Object.Destroy(sprite.texture); Object.Destroy(sprite); }
            cache.Clear();
        }

        /// <summary>
        /// Passages of 0 return the source unchanged. Clipped sprites persist across scene unloads
        /// until the next SubsystemRegistration.
        /// </summary>
        internal static Sprite HanaFenceEnd(Sprite source, int passages)
        {
            if (source == null || passages == 0) return source;
            var key = (source, passages);
            if (fenceEnds.TryGetValue(key, out Sprite cached)) return cached;
            // These point bits describe the same fixed H, I, T, and straight-line fence frames used by every fence instance.
            Rect rect = source.rect;
            // Bit 8 trims 4 px from the left, 4 trims 8 px from the bottom, 2 trims 4 px from the
            // right and 1 trims 2 px from the top. For example, 12 moves the origin by (4, 8) and
            // shrinks the rect by the same amount.
            Vector2 origin = new Vector2(((passages & 8) != 0 ? 4 : 0), ((passages & 4) != 0 ? 8 : 0));
            rect.position += origin;
            rect.size -= origin + new Vector2(((passages & 2) != 0 ? 4 : 0), ((passages & 1) != 0 ? 2 : 0));
            // The pivot is shifted by the trimmed origin and renormalized, so it stays on the same
            // texture pixel.
            Sprite clipped = Sprite.Create(source.texture, rect, (source.pivot - origin) / rect.size, source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            clipped.name = source.name + " gate end " + passages;
            return fenceEnds[key] = clipped;
        }

        public static Sprite Resolve(Sprite source, SettlementBuildGrid2D grid, Vector2Int anchor, bool vertical)
        {
            // GetPixels needs a readable texture; otherwise the authored sprite is used as is.
            if (source == null || grid == null || !source.texture.isReadable) return source;
            Vector2Int back = vertical ? Vector2Int.up : Vector2Int.right;
            // A neighbour counts only when it is registered, operational, a connectable barrier
            // and has a SpriteRenderer.
            SpriteRenderer End(Vector2Int cell) => grid.TryGetOccupant(cell, out PlacedBuilding2D b) && b.IsRegistered && b.IsOperational &&
                    b.TryGetComponent(out ConnectableBarrier2D _) && b.TryGetComponent(out SpriteRenderer link) ? link : null;
            // a is the cell below or to the left of the gate; c is the cell above or to the right.
            SpriteRenderer a = End(anchor - back), c = End(anchor + back);
            if (a == null && c == null) return source;
            var key = (source, a != null ? a.sprite : null, c != null ? c.sprite : null, vertical);
            if (cache.TryGetValue(key, out Sprite cached)) return cached;
            int width = (int)source.rect.width, height = (int)source.rect.height;
            Color[] pixels = source.texture.GetPixels((int)source.rect.x, (int)source.rect.y, width, height);
            Vector2 origin = grid.GetPlacementCenter(anchor, Vector2Int.one);
            void RemoveSharedPixels(SpriteRenderer end, bool fenceInFront)
            {
                Sprite fence = end != null ? end.sprite : null;
                // A different pixels-per-unit would make the pixel offset below the wrong scale,
                // so such fences are ignored.
                if (fence == null || !fence.texture.isReadable || fence.pixelsPerUnit != source.pixelsPerUnit) return;
                int fenceWidth = (int)fence.rect.width, fenceHeight = (int)fence.rect.height;
                Color[] fencePixels = fence.texture.GetPixels((int)fence.rect.x, (int)fence.rect.y, fenceWidth, fenceHeight);
                // The displayed gate has a one-by-one footprint and both authored sprites share that
                // size, origin, and pivot; their displacement is one signed whole-texture slide.
                Vector2 offset = (origin - (Vector2)end.transform.position) * source.pixelsPerUnit -
                    source.pivot + fence.pivot;
                // The slide is rounded to whole pixels; sub-pixel misalignment is dropped.
                int dx = Mathf.RoundToInt(offset.x), dy = Mathf.RoundToInt(offset.y);
                RemoveOverlap(pixels, width, height, fencePixels, fenceWidth, fenceHeight, dx, dy, fenceInFront);
            }
            // Only for a vertical gate is the lower neighbour treated as drawn in front.
            RemoveSharedPixels(a, vertical);
            RemoveSharedPixels(c, false);
            // Point filtering and clamping keep the edited pixel art crisp at its edges.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { name = source.name + " connected gate", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Apply keeps the texture readable and builds no mipmaps.
            texture.SetPixels(pixels); texture.Apply(false, false);
            Sprite result = Sprite.Create(texture, new Rect(0, 0, width, height), source.pivot / new Vector2(width, height), source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            result.name = texture.name; cache.Add(key, result); return result;
        }

        /// <summary>
        /// Clears gate pixels, stored row-major from the bottom, that the slid fence covers.
        /// Colours are compared exactly, so any channel difference keeps the gate pixel.
        /// </summary>
        internal static void RemoveOverlap(Color[] gate, int width, int height, Color[] fence,
            int w, int h, int dx, int dy, bool fenceInFront = false)
        {
            // The gate itself remains meaningful; the matching fence pixels inside its one-by-one footprint
            // are removed, leaving the gate panel's distinct paint for that authored link view.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    int fenceX = x + dx, fenceY = y + dy;
                    if (fenceX < 0 || fenceY < 0 || fenceX >= w || fenceY >= h) continue;
                    int gateIndex = x + y * width;
                    Color gatePixel = gate[gateIndex], fencePixel = fence[fenceX + fenceY * w];
                    if (gatePixel.a <= 0 || fencePixel.a <= 0) continue;
                    bool sameColour = gatePixel.r == fencePixel.r && gatePixel.g == fencePixel.g && gatePixel.b == fencePixel.b;
                    // A front fence owns lower pixels where sprites overlap, including connecting
                    // arms whose fractional alpha is below opaque.
                    if (fenceInFront && fencePixel.a == 1 ||
                        sameColour && (gatePixel.a == fencePixel.a || gatePixel.a < 1 && fencePixel.a < 1))
                        gate[gateIndex] = Color.clear;
                }
        }
    }
}
