/*
 * Draws water as chunk quads of 8×8 cells, all using one shared shader material, and bakes a
 * one-texel-per-cell distance mask from the WaterField. Initialize must run first: it loads the
 * shader, generates or loads the bed, noise and shore textures, and creates the mask and the chunk
 * quad sprite. RebuildAll and Refresh re-encode the whole mask and then create or remove chunks
 * around the affected cells. Update advances the animation clock and ambient colour, which
 * WaterReflections2D copies into its own material along with the mask.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TopDownActionRPG.Settlement
{
    public sealed class WaterSurface2D : MonoBehaviour
    {
        public const int PixelsPerCell = 32;
        public const int ChunkPixels = 256;

        private sealed class Chunk
        {
            public SpriteRenderer renderer;
        }

        /// <summary>
        /// Chunk keys are cell coordinates floor-divided by 8.
        /// </summary>
        private readonly Dictionary<Vector2Int, Chunk> chunks = new Dictionary<Vector2Int, Chunk>();
        private SettlementBuildGrid2D grid;
        private WaterField field;
        private SettlementClock2D clock;
        private SettlementDayNightLighting2D lighting;
        private Texture2D bed;
        private Texture2D noise;
        private Texture2D shoreFrames;
        private Texture2D quadTexture;
        private Sprite quadSprite;
        /// <summary>
        /// True only when the shore atlas was generated here, so OnDestroy destroys the generated
        /// texture but never the loaded asset.
        /// </summary>
        private bool ownsShoreFrames;
        public Texture2D ReflectionMask { get; private set; }
        public Material SurfaceMaterial { get; private set; }
        public float AnimationTime { get; private set; }
        public Color Ambient { get; private set; } = Color.white;
        public int ChunkCount => chunks.Count;
        /// <summary>
        /// Counts the mask uploads made by UpdateMask.
        /// </summary>
        public int TextureUploads { get; private set; }

        public void Initialize(SettlementBuildGrid2D buildGrid, WaterField waterField)
        {
            grid = buildGrid;
            field = waterField;
            // Either lookup may find nothing; Update copes with a missing clock or missing
            // lighting.
            clock = FindAnyObjectByType<SettlementClock2D>();
            lighting = FindAnyObjectByType<SettlementDayNightLighting2D>();
            Shader shader = ArtResources.Load<Shader>("Settlement/Water/PixelWater");
            if (shader == null) throw new System.InvalidOperationException("Pixel water shader is missing.");
            SurfaceMaterial = new Material(shader) { name = "Shared Pixel Water" };
            bed = WaterTextures.Bed(); noise = WaterTextures.Noise();
            SurfaceMaterial.SetTexture("_BedTex", bed); SurfaceMaterial.SetTexture("_NoiseTex", noise);
            shoreFrames = ArtResources.Load<Texture2D>("Settlement/Water/ShoreFrames");
            ownsShoreFrames = shoreFrames == null;
            if (ownsShoreFrames) shoreFrames = WaterTextures.ShoreFrames();
            SurfaceMaterial.SetTexture("_ShoreFrames", shoreFrames);
            SurfaceMaterial.SetFloat("_PixelScale", PixelsPerCell / grid.CellSize);
            // Holds one texel per grid cell in linear colour space, and bilinear filtering blends
            // the distances between neighbouring cells.
            ReflectionMask = new Texture2D(grid.GridSize.x, grid.GridSize.y, TextureFormat.RGBA32, false, true) { name = "Water footprint distance field" };
            ReflectionMask.filterMode = FilterMode.Bilinear; ReflectionMask.wrapMode = TextureWrapMode.Clamp;
            SurfaceMaterial.SetTexture("_DistanceMap", ReflectionMask);
            SurfaceMaterial.SetVector("_MapOrigin", grid.WorldOrigin); SurfaceMaterial.SetVector("_MapSize", (Vector2)grid.GridSize * grid.CellSize);
            quadTexture = new Texture2D(1, 1); quadTexture.SetPixel(0, 0, Color.white); quadTexture.Apply();
            // A pixels-per-unit of 1/(8·cellSize) makes the one-pixel sprite span exactly one
            // chunk. With a cell size of 0.5 that is 0.25 ppu, or 4 world units. The zero pivot
            // places each chunk at its lower-left corner.
            quadSprite = Sprite.Create(quadTexture, new Rect(0, 0, 1, 1), Vector2.zero, 1f / (8f * grid.CellSize), 0, SpriteMeshType.FullRect);
        }

        public void RebuildAll()
        {
            // Starts from the current chunk keys so that chunks which no longer have water are
            // visited and removed by Upload.
            HashSet<Vector2Int> keys = new HashSet<Vector2Int>(chunks.Keys);
            foreach (Vector2Int cell in field.Cells) AddNeighbors(keys, Key(cell));
            UpdateMask();
            foreach (Vector2Int key in keys) Upload(key);
        }

        /// <summary>
        /// Floor division keeps negative cells correct: cell -1 maps to chunk -1, whereas integer
        /// division would give 0.
        /// </summary>
        private static Vector2Int Key(Vector2Int cell) { return new Vector2Int(Mathf.FloorToInt(cell.x / 8f), Mathf.FloorToInt(cell.y / 8f)); }
        private static void AddNeighbors(HashSet<Vector2Int> keys, Vector2Int key)
        { for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) keys.Add(key + new Vector2Int(x, y)); }

        public void Refresh(IEnumerable<Vector2Int> changed)
        {
            HashSet<Vector2Int> keys = new HashSet<Vector2Int>();
            // Only chunks around the changed cells are revisited, but the whole mask is
            // re-encoded.
            foreach (Vector2Int cell in changed) AddNeighbors(keys, Key(cell));
            UpdateMask(); foreach (Vector2Int key in keys) Upload(key);
        }

        private void UpdateMask()
        {
            // Pixels default to zero, so cells without water encode as fully transparent black.
            // Every water cell must lie inside the grid for the index to be valid.
            Color32[] pixels = new Color32[grid.GridSize.x * grid.GridSize.y];
            foreach (Vector2Int cell in field.Cells) pixels[cell.y * grid.GridSize.x + cell.x] = new Color32(Encode(field.At(cell)), 0, 0, 255);
            ReflectionMask.SetPixels32(pixels); ReflectionMask.Apply(false, false); TextureUploads++;
        }
        /// <summary>
        /// Maps distances from -0.5 to 3.5 onto 0..255. A distance of 1.5 gives 0.5·255 = 127.5,
        /// which rounds to 128; a distance of 0 gives 31.875, which rounds to 32.
        /// </summary>
        private static byte Encode(float distance) { return (byte)Mathf.RoundToInt(Mathf.Clamp01((distance + .5f) / 4f) * 255); }

        private void Upload(Vector2Int key)
        {
            // Scans a 10×10 window that reaches one cell past the chunk's edges, so a chunk is
            // kept when water touches its border. The method only creates or removes the chunk
            // object; the water shape reaches the shader through the shared mask.
            Vector2Int origin = key * 8; bool any = false;
            for (int y = -1; y <= 8 && !any; y++)
                for (int x = -1; x <= 8; x++)
                    if (field.Cells.Contains(origin + new Vector2Int(x, y))) { any = true; break; }
            if (!any) { Remove(key); return; }
            if (!chunks.TryGetValue(key, out var chunk))
            {
                chunk = new Chunk();
                var go = new GameObject("Pixel Water " + key);
                go.transform.SetParent(transform, false);
                go.transform.position = grid.WorldOrigin + (Vector2)origin * grid.CellSize;
                chunk.renderer = go.AddComponent<SpriteRenderer>();
                chunk.renderer.sprite = quadSprite;
                chunk.renderer.sharedMaterial = SurfaceMaterial; chunk.renderer.sortingLayerName = "Ground";
                // Sits just below the reflection copies, which are drawn at orders -9968 to -9962.
                chunk.renderer.sortingOrder = -9970; chunks.Add(key, chunk);
            }
        }

        private void Remove(Vector2Int key)
        { if (!chunks.Remove(key, out var chunk)) return; chunk.renderer.gameObject.SetActive(false); Destroy(chunk.renderer.gameObject); }

        void Update()
        {
            if (SurfaceMaterial == null) return;
            // Advances only while the game time scale is positive and the clock, if one exists,
            // lets time pass with a positive rate. It adds unscaled delta, so the clock's speed
            // does not speed up the waves.
            if (Time.timeScale > 0f && (clock == null || (clock.TimePasses && clock.InternalTimeScale > 0f))) AnimationTime += Time.unscaledDeltaTime;
            // Ambient is the light colour multiplied by its intensity. Without a global light it
            // keeps its last value.
            if (lighting?.GlobalLight != null) Ambient = lighting.GlobalLight.color * lighting.GlobalLight.intensity;
            SurfaceMaterial.SetFloat("_WaterTime", AnimationTime); SurfaceMaterial.SetColor("_Ambient", Ambient);
        }

        void OnDestroy()
        {
            // Uses ToArray because Remove changes the dictionary.
            foreach (var key in chunks.Keys.ToArray()) Remove(key);
            if (SurfaceMaterial != null) Destroy(SurfaceMaterial);
            if (ReflectionMask != null) Destroy(ReflectionMask);
            if (bed != null) Destroy(bed); if (noise != null) Destroy(noise);
            if (ownsShoreFrames && shoreFrames != null) Destroy(shoreFrames);
            if (quadSprite != null) Destroy(quadSprite); if (quadTexture != null) Destroy(quadTexture);
        }
    }
    internal static class WaterTextures
    {
        private static float Hash(int x, int y) { return Mathf.Repeat(Mathf.Sin(x * 127.1f + y * 311.7f + 73.3f) * 43758.5453f, 1); }
        /// <summary>
        /// Positive modulo: -1 wraps to 127 for a size of 128.
        /// </summary>
        private static int Wrap(int x, int size) { return ((x % size) + size) % size; }
        private static Texture2D Texture(Color32[] pixels, string name, bool linear, int width = 128, int height = 128)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, linear) { name = name };
            // Point filtering and repeat wrap let the textures tile. Apply with true drops the
            // CPU-side copy, so the pixels cannot be read back afterwards.
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Repeat;
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
        public static Texture2D ShoreFrames()
        {
            // Sixteen frames of 16 rows each are stacked into a 128×256 atlas; frame f occupies
            // rows f·16 to f·16+15.
            Color32[] pixels = new Color32[128 * 256];
            for (int frame = 0; frame < 16; frame++)
            {
                float phase = frame / 16f;
                // Surge rises from 0 to 1 over the first quarter, holds until 0.4, falls back to 0
                // by 0.8, then stays at 0. Frame 10 gives phase 0.625 and a surge of 1 - 0.225·2.5
                // = 0.4375.
                float surge = phase < .25f ? phase * 4f : phase < .4f ? 1f : phase < .8f ? 1f - (phase - .4f) * 2.5f : 0f;
                for (int yy = 0; yy < 16; yy++)
                    for (int x = 0; x < 128; x++)
                    {
                        // The foam row sits at 1 + 9·surge with a ±0.5 sine ripple, so at full
                        // surge it is near row 10.
                        float line = 1.0f + surge * 9f + Mathf.Sin(x * Mathf.PI / 64f * 3f + frame * .15f) * .5f;
                        // Foam is drawn within 0.7 rows of the line and only between phases 0.08
                        // and 0.84. Gaps come from groups of 3 columns whose hash is 0.15 or less.
                        bool foam = Mathf.Abs(yy - line) < .7f && phase > .08f && phase < .84f && Hash(x / 3, frame / 3) > .15f;
                        byte value = foam ? (byte)255 : (byte)0; pixels[(frame * 16 + yy) * 128 + x] = new Color32(value, value, value, value);
                    }
            }
            return Texture(pixels, "Shore foam sixteen-frame atlas", true, 128, 256);
        }
        public static Texture2D Bed()
        {
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // Grain changes per 3×3 pixel block.
                float grain = Hash(x / 3, y / 3) * .045f; pixels[y * 128 + x] = new Color(.46f + grain, .48f + grain, .32f + grain);
            }
            for (int plant = 0; plant < 19; plant++)
            {
                int px = (int)(Hash(plant, 1) * 128), py = (int)(Hash(plant, 2) * 128);
                int rx = 2 + (int)(Hash(plant, 3) * 4), ry = 2 + (int)(Hash(plant, 4) * 3);
                // Each plant is an ellipse with radii of 2–5 pixels in x and 2–4 in y, wrapped
                // across the edges to stay seamless. Rows above the centre are lighter and the
                // rest are darker.
                for (int y = -ry; y <= ry; y++) for (int x = -rx; x <= rx; x++)
                        if ((float)(x * x) / (rx * rx) + (float)(y * y) / (ry * ry) <= 1) pixels[Wrap(py + y, 128) * 128 + Wrap(px + x, 128)] = y > 0 ? new Color(.55f, .58f, .43f) : new Color(.36f, .42f, .32f);
                // Every third plant also gets three short stalk strokes.
                if (plant % 3 == 0) for (int i = 0; i < 3; i++) for (int w = 0; w < 5; w++) pixels[Wrap(py + w, 128) * 128 + Wrap(px + i * 2 + (w / 3 % 2), 128)] = new Color(.30f, .43f, .27f);
            }
            return Texture(pixels, "Seamless water bed", false);
        }
        public static Texture2D Noise()
        {
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // The texture is divided into 16-pixel lattice cells, 8 per side. Lattice indices
                // wrap modulo 8, so the noise tiles seamlessly.
                float gx = x / 16f, gy = y / 16f;
                int ix = Mathf.FloorToInt(gx), iy = Mathf.FloorToInt(gy);
                // Applies smoothstep easing to the fractional position for smooth interpolation.
                float tx = gx - ix, ty = gy - iy; tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
                float wave = Mathf.Lerp(Mathf.Lerp(Hash(Wrap(ix, 8), Wrap(iy, 8)), Hash(Wrap(ix + 1, 8), Wrap(iy, 8)), tx),
                    Mathf.Lerp(Hash(Wrap(ix, 8), Wrap(iy + 1, 8)), Hash(Wrap(ix + 1, 8), Wrap(iy + 1, 8)), tx), ty);
                // Tracks the squared distances to the nearest and second-nearest jittered feature
                // points in the 3×3 surrounding lattice cells.
                float nearest = 100, distance = 100;
                for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                    {
                        int cx = ix + ox, cy = iy + oy; float px = cx + .2f + Hash(Wrap(cx, 8), Wrap(cy, 8)) * .6f, py = cy + .2f + Hash(Wrap(cx + 19, 8), Wrap(cy + 31, 8)) * .6f;
                        float candidate = (gx - px) * (gx - px) + (gy - py) * (gy - py);
                        if (candidate < nearest) { distance = nearest; nearest = candidate; }
                        else if (candidate < distance) distance = candidate;
                    }
                // The value approaches 1 where the two nearest points are almost equidistant,
                // which forms bright cell-border lines.
                float edge = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.025f, .17f, Mathf.Sqrt(distance) - Mathf.Sqrt(nearest)));
                // Red holds smooth value noise, green holds the border lines, and blue holds
                // per-pixel hash noise.
                pixels[y * 128 + x] = new Color(wave, edge, Hash(x, y));
            }
            return Texture(pixels, "Seamless water noise and caustics", true);
        }
    }
}
