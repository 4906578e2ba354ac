/*
 * Builds a tiling grayscale noise texture and a single quad covering the terrain renderer's grid,
 * then draws it as a hidden child object using the cloud shadow shader from a palette. Each Update
 * scrolls the texture offset from the seed plus wind times travel time. Travel time accumulates
 * from frame time, or, when a settlement clock is attached, is derived from the clock. Strength is
 * scaled by weather cloud cover, night and the cloud shadow setting. Whenever resourcesDirty is
 * set, Refresh destroys everything from the previous build and recreates it.
 */
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Renders a downward cloud shadow over the entire procedural
    /// terrain from one full-world-sized mesh pass.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ProceduralTerrainRenderer))]
    public sealed class ProceduralCloudShadow : MonoBehaviour
    {
        /// <summary>
        /// Stops travel time from accumulating, but only when no clock is attached.
        /// </summary>
        [SerializeField] private bool paused;
        [Header("Cloud Shape")]
        [SerializeField, Range(64, 256)] private int textureSize = 128;
        [SerializeField] private int seed = 7719;
        /// <summary>
        /// World units covered by one repeat of the texture; its reciprocal is sent to the shader
        /// as the world-to-UV factor.
        /// </summary>
        [SerializeField, Min(8f)] private float cloudRepeatWorldSize = 64f;
        /// <summary>
        /// Noise periods across the texture in the first octave; each further octave doubles this
        /// count.
        /// </summary>
        [SerializeField, Range(1, 4)] private int baseNoisePeriods = 2;
        [SerializeField, Range(1, 5)] private int noiseOctaves = 3;
        [SerializeField, Range(0.2f, 0.8f)] private float noisePersistence = 0.5f;

        [Header("Movement")]
        [SerializeField] private Vector2 windWorldUnitsPerSecond = new Vector2(0.08f, 0.025f);
        [SerializeField] private Color shadowTint = new Color(0.38f, 0.52f, 0.63f, 1f);
        [SerializeField, Range(0f, 0.6f)] private float shadowStrength = 0.28f;
        /// <summary>
        /// Both thresholds go to the shader as they stand. When a clock is attached,
        /// CreateCloudTexture overwrites them from the generated texture.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float lightThreshold = 0.48f;
        [SerializeField, Range(0f, 1f)] private float darkThreshold = 0.61f;
        [Header("Shadow")]
        [SerializeField] private TerrainVisualPalette visualPalette;
        [SerializeField] private int sortingOrder = 1000;

        private ProceduralTerrainRenderer terrainRenderer;
        private GameObject shadowObject;
        private Mesh shadowMesh;
        private Material shadowMaterial;
        private MeshRenderer shadowRenderer;
        private Texture2D cloudTexture;
        private float travelTime;
        private SettlementClock2D clock;
        /// <summary>
        /// Starts true so the first Update after creation builds resources, even if OnEnable's
        /// Refresh failed.
        /// </summary>
        private bool resourcesDirty = true;

        private static readonly int MainTextureId = Shader.PropertyToID("_MainTex");
        private static readonly int CloudOffsetId = Shader.PropertyToID("_CloudOffset");
        private static readonly int WorldToUvId = Shader.PropertyToID("_WorldToUv");
        private static readonly int ShadowTintId = Shader.PropertyToID("_ShadowTint");
        private static readonly int ShadowStrengthId = Shader.PropertyToID("_ShadowStrength");
        private static readonly int LightThresholdId = Shader.PropertyToID("_LightThreshold");
        private static readonly int DarkThresholdId = Shader.PropertyToID("_DarkThreshold");
        public float EffectiveStrength { get; private set; }
        public Vector2 CloudOffset { get; private set; }

        /// <summary>
        /// Overrides the shape settings with fixed values and marks the resources dirty; the
        /// rebuild happens in the next Update. The seed comes from the terrain renderer only if it
        /// has already been cached by OnEnable or Refresh, and falls back to 7719 otherwise.
        /// </summary>
        public void ConfigureSettlement(SettlementClock2D source)
        {
            clock = source;
            textureSize = 128;
            cloudRepeatWorldSize = 32f;
            baseNoisePeriods = 4;
            shadowStrength = 0.42f;
            seed = terrainRenderer != null ? terrainRenderer.Seed : 7719;
            resourcesDirty = true;
        }

        private void OnEnable()
        {
            terrainRenderer = GetComponent<ProceduralTerrainRenderer>();
            // Re-enabling our host object starts a fresh deterministic cloud
            // cycle; scene reloads and domain resets leave no stale child mesh.
            travelTime = 0f;
            resourcesDirty = true;
            Refresh();
        }

        private void OnDisable() { Cleanup(); }
        private void OnDestroy() { Cleanup(); }

        private void OnValidate()
        {
            textureSize = Mathf.Clamp(textureSize, 64, 256);
            cloudRepeatWorldSize = Mathf.Max(8f, cloudRepeatWorldSize);
            baseNoisePeriods = Mathf.Clamp(baseNoisePeriods, 1, 4);
            noiseOctaves = Mathf.Clamp(noiseOctaves, 1, 5);
            // Raises darkThreshold so it is never below lightThreshold.
            darkThreshold = Mathf.Max(lightThreshold, darkThreshold);
            resourcesDirty = true;
        }

        private void Update()
        {
            // Refresh clears the dirty flag before it can fail on a missing shader. In that case
            // shadowMaterial stays null and this method returns early each frame until something
            // dirties the resources again.
            if (resourcesDirty) Refresh();
            if (shadowMaterial == null) return;

            if (clock != null)
            {
                // With a clock, travel time is recomputed from in-game time every frame, so the
                // same day and minute always give the same cloud position. For example, day 2 at
                // minute 600 gives (1440 + 600) * 0.5 = 1020.
                travelTime = (((clock.CurrentDay - 1) * 1440f)
                    + clock.MinuteOfDay) * 0.5f;
            }
            else if (Application.isPlaying && !paused)
            {
                travelTime += Time.deltaTime;
            }

            // Full cloud cover (1) leaves 0.4 of the base strength. For example, 0.42 * 0.4 =
            // 0.168 at daytime, where Night returns 0. With no active weather the cover counts as
            // 0.
            EffectiveStrength = (1f - (SettlementWeather2D.Active?.Current.cloud ?? 0f) * 0.6f)
                * shadowStrength
                * (clock != null ? 1f - EnvironmentPalette.Night(clock.MinuteOfDay) : 1f);
            if (Application.isPlaying && !GameSettingsState.CloudShadowsEnabled)
                EffectiveStrength = 0f;
            shadowMaterial.SetFloat(ShadowStrengthId, EffectiveStrength);
            // Hides the quad entirely when the shadow would be invisible, so it is not drawn at
            // all.
            if (shadowRenderer != null) shadowRenderer.enabled = EffectiveStrength > 0.0001f;
            float worldToUv = 1f / cloudRepeatWorldSize;
            Vector2 seedOffset = SeedOffset(seed);
            // For example, wind (0.08, 0.025), a travel time of 100 and a repeat size of 64 give a
            // UV offset of (0.125, 0.0390625) on top of the seed offset.
            Vector2 travelOffset = windWorldUnitsPerSecond * travelTime * worldToUv;
            CloudOffset = seedOffset + travelOffset;
            shadowMaterial.SetVector(CloudOffsetId, CloudOffset);
        }

        public void Refresh()
        {
            resourcesDirty = false;
            // Destroys the previous object, mesh, material and texture, so repeated refreshes do
            // not accumulate copies.
            Cleanup();
            if (terrainRenderer == null) terrainRenderer = GetComponent<ProceduralTerrainRenderer>();

            // A palette assigned in the inspector takes precedence over the terrain renderer's
            // palette.
            var palette = visualPalette != null ? visualPalette
                : terrainRenderer != null ? terrainRenderer.VisualPalette : null;
            var shader = palette != null ? palette.CloudShadowShader : null;
            if (shader == null)
            {
                Debug.LogWarning(
                    "Procedural cloud shadow needs a TerrainVisualPalette with a shader.",
                    this);
                return;
            }

            cloudTexture = CreateCloudTexture();
            shadowMaterial = new Material(shader)
            {
                name = "Procedural Cloud Shadow Material",
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3100
            };
            shadowMaterial.SetTexture(MainTextureId, cloudTexture);
            shadowMaterial.SetFloat(WorldToUvId, 1f / cloudRepeatWorldSize);
            shadowMaterial.SetColor(ShadowTintId, shadowTint);
            shadowMaterial.SetFloat(ShadowStrengthId, shadowStrength);
            shadowMaterial.SetFloat(LightThresholdId, lightThreshold);
            shadowMaterial.SetFloat(DarkThresholdId, darkThreshold);

            shadowMesh = CreateShadowMesh();
            shadowObject = new GameObject(
                "Procedural Cloud Shadow",
                typeof(MeshFilter),
                typeof(MeshRenderer));
            // Keeps the generated child out of the hierarchy and out of saved scenes.
            shadowObject.hideFlags = HideFlags.HideAndDontSave;
            // Passing false keeps the identity local transform, so the mesh vertices are
            // interpreted in the host's space.
            shadowObject.transform.SetParent(transform, false);
            shadowObject.GetComponent<MeshFilter>().sharedMesh = shadowMesh;
            var renderer = shadowObject.GetComponent<MeshRenderer>();
            shadowRenderer = renderer;
            renderer.sharedMaterial = shadowMaterial;
            renderer.sortingOrder = sortingOrder;
            // This reset only has a lasting effect without a clock, because Update overwrites
            // travelTime when a clock is attached.
            travelTime = 0f;
        }

        private Texture2D CreateCloudTexture()
        {
            // The linear flag prevents sRGB conversion of the noise values. Repeat wrapping lets
            // the scrolling offset tile seamlessly, and point filtering keeps the pixel-art look.
            var texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false, true)
            {
                name = "Procedural Cloud Mask",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 0,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[textureSize * textureSize];
            // Scales the seed's 0..1 offset so that different seeds sample distant regions of
            // Perlin space.
            Vector2 textureOffset = SeedOffset(seed) * 173.31f;
            for (int y = 0; y < textureSize; y++)
            {
                float v = y / (float)textureSize;
                for (int x = 0; x < textureSize; x++)
                {
                    float u = x / (float)textureSize;
                    float value = TileableFbm(u, v, textureOffset);
                    pixels[y * textureSize + x] = new Color(value, value, value, 1f);
                }
            }
            // With a clock, the thresholds come from the texture's own distribution: the light
            // threshold sits at the 60th percentile and the dark one at the 82nd. For a 128 x 128
            // texture these are sorted indices 9830 and 13434. Each value is snapped to an 8-bit
            // level plus half a step, so it lies between two representable texel values.
            if (clock != null)
            {
                var values = new float[pixels.Length];
                for (int i = 0; i < pixels.Length; i++) values[i] = pixels[i].r;
                System.Array.Sort(values);
                lightThreshold = (Mathf.Round(values[(int)(values.Length * 0.6f)] * 255f) + 0.5f) / 255f;
                darkThreshold = (Mathf.Round(values[(int)(values.Length * 0.82f)] * 255f) + 0.5f) / 255f;
            }
            texture.SetPixels(pixels);
            // No mipmaps are built, and the CPU-side pixel copy is released after upload.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Fractal sum of tileable Perlin octaves, normalised by total amplitude so the result
        /// stays in Perlin's range. For example, 3 octaves at persistence 0.5 use weights 1, 0.5
        /// and 0.25 (total 1.75) at 2, 4 and 8 periods.
        /// </summary>
        private float TileableFbm(float u, float v, Vector2 offset)
        {
            float sum = 0f;
            float amplitude = 1f;
            float totalAmplitude = 0f;
            int periods = baseNoisePeriods;
            for (int octave = 0; octave < noiseOctaves; octave++)
            {
                // Shifts each octave by a different amount so the octaves do not line up with one
                // another.
                var octaveOffset = offset + new Vector2(octave * 7.13f, octave * 11.71f);
                sum += TileablePerlin(u, v, periods, octaveOffset) * amplitude;
                totalAmplitude += amplitude;
                amplitude *= noisePersistence;
                periods *= 2;
            }
            return sum / Mathf.Max(0.0001f, totalAmplitude);
        }

        /// <summary>
        /// Blending between samples at x and x - periods, weighted by u (and likewise for y), makes
        /// u = 0 and u = 1 evaluate the same noise point. The edges therefore match when periods is
        /// an integer.
        /// </summary>
        private static float TileablePerlin(float u, float v, int periods, Vector2 offset)
        {
            float x = u * periods;
            float y = v * periods;
            // Blend four repeated Perlin samples across the texture seam.
            float a = Mathf.PerlinNoise(x + offset.x, y + offset.y);
            float b = Mathf.PerlinNoise(x - periods + offset.x, y + offset.y);
            float c = Mathf.PerlinNoise(x + offset.x, y - periods + offset.y);
            float d = Mathf.PerlinNoise(x - periods + offset.x, y - periods + offset.y);
            float top = Mathf.Lerp(a, b, u);
            float bottom = Mathf.Lerp(c, d, u);
            return Mathf.Lerp(top, bottom, v);
        }

        private Mesh CreateShadowMesh()
        {
            // Assumes terrainRenderer is non-null; Refresh only reaches this call after the
            // palette path has succeeded.
            float spacing = terrainRenderer.Spacing;
            // The quad spans from one spacing before the origin to Width * spacing and Height *
            // spacing, at z -0.25.
            float min = -spacing;
            float maxX = terrainRenderer.Width * spacing;
            float maxY = terrainRenderer.Height * spacing;
            var mesh = new Mesh
            {
                name = "Procedural Cloud Shadow Mesh",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = new[]
                {
                    new Vector3(min, min, -0.25f),
                    new Vector3(min, maxY, -0.25f),
                    new Vector3(maxX, maxY, -0.25f),
                    new Vector3(maxX, min, -0.25f)
                },
                uv = new[]
                {
                    Vector2.zero,
                    Vector2.up,
                    Vector2.one,
                    Vector2.right
                },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Cleanup()
        {
            // Each destroyed resource is nulled so later checks and a repeated Cleanup skip it.
            if (shadowObject != null)
            {
                DestroyTemporaryObject(shadowObject);
                shadowObject = null;
            }
            if (shadowMesh != null)
            {
                DestroyTemporaryObject(shadowMesh);
                shadowMesh = null;
            }
            if (shadowMaterial != null)
            {
                DestroyTemporaryObject(shadowMaterial);
                shadowMaterial = null;
            }
            if (cloudTexture != null)
            {
                DestroyTemporaryObject(cloudTexture);
                cloudTexture = null;
            }
        }

        private static Vector2 SeedOffset(int value)
        {
            // Multiplying by the fractional parts of the golden ratio and of sqrt(2) spreads
            // neighbouring seeds apart, and each component ends up in [0, 1).
            float x = Mathf.Repeat(value * 0.6180339f, 1f);
            float y = Mathf.Repeat(value * 0.4142136f, 1f);
            return new Vector2(x, y);
        }

        private static void DestroyTemporaryObject(UnityEngine.Object target)
        {
            // Destroy is deferred and only allowed in play mode; edit mode, including
            // ExecuteAlways updates, needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
