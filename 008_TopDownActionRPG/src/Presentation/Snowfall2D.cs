/*
 * Draws snow as one dynamic mesh of rotated, atlas-textured quads that is rebuilt from scratch in
 * each LateUpdate, once Configure has supplied the weather source. Flakes are not simulated. World
 * space is cut into fixed boxes, each with a set of emission slots. Each flake's lifetime,
 * direction, speed, position, atlas frame and rotation are recomputed from a deterministic hash of
 * box, slot and generation, together with the weather's visual clock, so the same time always
 * yields the same flakes. Each drawn flake is also recorded as a Sample, readable through Samples
 * until the next frame clears it.
 */
using System.Collections.Generic;
using UnityEngine;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.WorldMap;

namespace TopDownActionRPG.Presentation
{
    /// <summary>Renders the current weather's snowfall as atlas-textured flakes.
    /// This class is only presentation.</summary>
    public sealed class Snowfall2D : MonoBehaviour
    {
        private const float Pixel = 1f / 16f;
        public const int ParticleLimit = 5 * 96;
        public const int AtlasColumns = 3;
        public const int AtlasRows = 3;
        public const float BaseLifetime = 2.5f;
        public const float LifetimeRandomness = .25f;
        public const float SpreadDegrees = 21.037f;
        public const float MinSpeed = 50f * Pixel;
        public const float MaxSpeed = 150f * Pixel;
        public const float FlakeSize = 3f * Pixel;

        private const int EmissionSlots = 200;
        private const float BoxWidth = 25f;
        private const float BoxHeight = 12.5f;

        /// <summary>
        /// Holds one mesh object plus the CPU-side lists that DrawSnow fills through Quad; Clear
        /// empties the lists and Submit copies them into the mesh.
        /// </summary>
        private sealed class AirLayer
        {
            public GameObject Root;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public readonly List<Vector3> Vertices = new(1408);
            public readonly List<Vector2> Uvs = new(1408);
            public readonly List<Color> Colors = new(1408);
            public readonly List<int> Triangles = new(2112);

            public void Clear() { Vertices.Clear(); Uvs.Clear(); Colors.Clear(); Triangles.Clear(); }
            public void Submit()
            {
                // Clearing first drops the old triangle indices, so a shorter vertex list is never
                // set while stale, larger indices still reference it.
                Mesh.Clear();
                Mesh.SetVertices(Vertices); Mesh.SetUVs(0, Uvs); Mesh.SetColors(Colors); Mesh.SetTriangles(Triangles, 0);
                Mesh.RecalculateBounds();
            }
        }

        private AirLayer snow;
        private Material material;
        private SettlementWeather2D weather;
        /// <summary>
        /// Rebuilt every frame alongside the mesh, and DrawSnow stops adding once it holds
        /// ParticleLimit (480) entries.
        /// </summary>
        private readonly List<Sample> samples = new(ParticleLimit);

        public Texture2D Texture { get; private set; }
        public int ParticleCount => samples.Count;
        public bool Visible => snow != null && snow.Renderer.enabled;
        public IReadOnlyList<Sample> Samples => samples;

        public void Configure(SettlementWeather2D source)
        {
            // LateUpdate does nothing until this runs: its weather null check also guards the
            // layer and material created here.
            weather = source;
            Texture = ArtResources.Load<Texture2D>("Environment/Snowflake");
            material = new Material(ArtResources.Load<Shader>("Environment/Snowflakes")) { mainTexture = Texture };
            snow = CreateLayer("Tutorial Atlas Snow", 2600);
        }

        private AirLayer CreateLayer(string name, int order)
        {
            var layer = new AirLayer();
            layer.Root = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            layer.Root.transform.SetParent(transform, false);
            layer.Root.transform.position = Vector3.zero;
            layer.Mesh = new Mesh { name = name }; layer.Mesh.MarkDynamic();
            layer.Root.GetComponent<MeshFilter>().sharedMesh = layer.Mesh;
            layer.Renderer = layer.Root.GetComponent<MeshRenderer>();
            layer.Renderer.sharedMaterial = material; layer.Renderer.sortingOrder = order;
            return layer;
        }

        /// <summary>
        /// Maps a box coordinate and salt to a value in [0, 1) taken from the low 16 bits, so
        /// identical inputs give the same value every frame.
        /// </summary>
        private static float Hash(int x, int y, int salt)
        {
            unchecked
            {
                uint n = (uint)(x * 374761393 + y * 668265263 + salt * 1274126177);
                n = (n ^ (n >> 13)) * 1274126177u;
                return (n & 0xffff) / 65536f;
            }
        }

        /// <summary>Opacity over a particle's normalized age: fades in over the first 20 %,
        /// then dissolves out over the final 30 %.</summary>
        public static float LifeOpacity(float age)
        {
            // Example: age .1 gives fadeIn SmoothStep(.5) = .5 with dissolve 1, so opacity .5; age
            // .85 gives fadeIn 1 and dissolve 1 - .5 = .5.
            float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / .2f));
            float dissolve = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - .7f) / .3f));
            return fadeIn * dissolve;
        }

        private void LateUpdate()
        {
            // weather is set only in Configure, so this check also keeps an unconfigured snow
            // layer from being touched.
            if (weather == null || Camera.main == null) return;
            bool show = GameSettingsState.WeatherEffectsEnabled && !WorldMapController2D.IsOpen;
            snow.Renderer.enabled = show;
            // The mesh is cleared and submitted even when hidden or snowless, so flakes from the
            // previous frame never linger.
            samples.Clear(); snow.Clear();
            if (show && Texture != null && weather.Current.snow > .001f)
            {
                var camera = Camera.main;
                Vector2 center = camera.transform.position;
                // Half extents of an orthographic view in world units.
                Vector2 half = new Vector2(camera.orthographicSize * camera.aspect, camera.orthographicSize);
                DrawSnow(center, half);
            }
            snow.Submit();
        }

        private void DrawSnow(Vector2 center, Vector2 half)
        {
            var frame = weather.Current;
            double time = weather.VisualSeconds;
            // Emission density is reduced on large viewports so the total
            // number of flakes stays bounded.
            float viewportArea = half.x * half.y * 4f;
            // Example: half = (10, 5.625) gives area 225, and 105000 / (225 * 200) ≈ 2.33 clamps
            // to 1, so emission equals frame.snow; an area of 1050 would halve it.
            float emission = frame.snow * Mathf.Min(1f, 1050f * 100f / Mathf.Max(1f, viewportArea * EmissionSlots));
            // Margin around the view when choosing boxes: the farthest a flake can drift is
            // MaxSpeed 9.375 times BaseLifetime 2.5 = 23.4375 units, just under this, so flakes
            // spawned outside the view that drift into it are still found.
            float blowback = 23.625f;
            int x0 = Mathf.FloorToInt((center.x - half.x - blowback) / BoxWidth), x1 = Mathf.FloorToInt((center.x + half.x + blowback) / BoxWidth);
            int y0 = Mathf.FloorToInt((center.y - half.y - blowback) / BoxHeight), y1 = Mathf.FloorToInt((center.y + half.y + blowback) / BoxHeight);
            // The y argument is fixed at -1, so the base angle lies in (-π, 0) and flakes always
            // move downward, tilted sideways by direction times wind.
            float angle = Mathf.Atan2(-1f, frame.direction * frame.wind);
            for (int sy = y0; sy <= y1 && samples.Count < ParticleLimit; sy++)
                for (int sx = x0; sx <= x1 && samples.Count < ParticleLimit; sx++)
                    for (int index = 0; index < EmissionSlots && samples.Count < ParticleLimit; index++)
                    {
                        int salt = index * 17 + 31;
                        // A slot is active only when its fixed hash is at or below emission, so
                        // raising snow density adds slots without moving existing ones.
                        if (Hash(sx, sy, salt) > emission) continue;
                        // Each slot respawns every BaseLifetime seconds, offset by its index;
                        // the generation reseeds its lifetime, angle, speed, position and atlas frame.
                        double spawnTime = time / BaseLifetime + index / 200.0;
                        int generation = (int)System.Math.Floor(spawnTime);
                        // Example: time 5 and index 100 give spawnTime 2 + .5 = 2.5, generation 2
                        // and age .5 * 2.5 = 1.25 seconds.
                        float age = (float)((spawnTime - generation) * BaseLifetime);
                        int g = salt + generation * 7919;
                        // Lifetime falls in (1.875, 2.5]; once age passes it, the slot stays empty
                        // until its next generation.
                        float lifeTime = BaseLifetime * (1f - Hash(sx, sy, g + 1) * LifetimeRandomness); if (age >= lifeTime) continue;
                        float normalizedAge = age / lifeTime;
                        float life = LifeOpacity(normalizedAge);
                        // Nearly transparent flakes at either end of their life are skipped rather
                        // than drawn.
                        if (life < .012f) continue;
                        float a = angle + Mathf.Lerp(-SpreadDegrees, SpreadDegrees, Hash(sx, sy, g + 2)) * Mathf.Deg2Rad;
                        Vector2 velocity = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Mathf.Lerp(MinSpeed, MaxSpeed, Hash(sx, sy, g + 3));
                        // The spawn point is a hashed spot inside the box, then advanced along the
                        // velocity by the current age.
                        Vector2 p = new Vector2((sx + Hash(sx, sy, g + 4)) * BoxWidth, (sy + Hash(sx, sy, g + 5)) * BoxHeight) + velocity * age;
                        // Culls flakes whose centre lies more than FlakeSize beyond the view edge.
                        if (Mathf.Abs(p.x - center.x) > half.x + FlakeSize || Mathf.Abs(p.y - center.y) > half.y + FlakeSize) continue;
                        // Picks one of the nine atlas cells, 0 to 8.
                        int frameIndex = Mathf.FloorToInt(Hash(sx, sy, g + 6) * AtlasColumns * AtlasRows);
                        float quadAngle = Hash(sx, sy, g + 7) * Mathf.PI * 2f;
                        Quad(snow, p, FlakeSize, quadAngle, new Color(1, 1, 1, life), frameIndex);
                        samples.Add(new Sample(new Vector2Int(sx, sy), index, frameIndex, generation, p, velocity, FlakeSize, life, lifeTime, quadAngle, normalizedAge));
                    }
        }

        /// <summary>
        /// Appends one square of side size centred on point and rotated by angle: four vertices,
        /// four UVs, four colours and the two triangles (i, i+1, i+2) and (i, i+2, i+3).
        /// </summary>
        private static void Quad(AirLayer layer, Vector2 point, float size, float angle, Color color, int frame)
        {
            Vector2 right = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); right *= size * .5f;
            Vector2 up = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle)); up *= size * .5f;
            int i = layer.Vertices.Count;
            layer.Vertices.Add(point - right - up); layer.Vertices.Add(point + right - up);
            layer.Vertices.Add(point + right + up); layer.Vertices.Add(point - right + up);
            // Frames count rows from the top while UV v grows upward, hence the row flip; example:
            // frame 5 is column 2, row 1, giving UV origin (2/3, 1/3).
            Vector2 uv = new Vector2((frame % AtlasColumns) / (float)AtlasColumns, (AtlasRows - 1 - frame / AtlasColumns) / (float)AtlasRows);
            Vector2 cell = new Vector2(1f / AtlasColumns, 1f / AtlasRows);
            layer.Uvs.Add(uv);
            layer.Uvs.Add(uv + new Vector2(cell.x, 0));
            layer.Uvs.Add(uv + cell);
            layer.Uvs.Add(uv + new Vector2(0, cell.y));
            for (int vertex = 0; vertex < 4; vertex++) layer.Colors.Add(color);
            layer.Triangles.Add(i); layer.Triangles.Add(i + 1); layer.Triangles.Add(i + 2); layer.Triangles.Add(i);
            layer.Triangles.Add(i + 2); layer.Triangles.Add(i + 3);
        }

        /// <summary>
        /// Read-only snapshot of one drawn flake, including the box, slot, generation and
        /// normalized Age it was derived from.
        /// </summary>
        public readonly struct Sample
        {
            public readonly Vector2Int Cell;
            public readonly int Slot;
            public readonly int Frame;
            public readonly int Generation;
            public readonly Vector2 Position;
            public readonly Vector2 Velocity;
            public readonly float Size;
            public readonly float Alpha;
            public readonly float Lifetime;
            public readonly float Angle;
            public readonly float Age;
            public Sample(Vector2Int cell, int slot, int frame, int generation, Vector2 position, Vector2 velocity, float size, float alpha, float lifetime, float angle, float age)
            { Cell = cell; Slot = slot; Frame = frame; Generation = generation; Position = position; Velocity = velocity; Size = size; Alpha = alpha; Lifetime = lifetime; Angle = angle; Age = age; }
        }

        private void OnDestroy()
        {
            // Releases the objects Configure created; the loaded Texture is not destroyed here.
            foreach (var layer in new[] { snow })
            {
                if (layer == null) continue;
                if (layer.Root != null) Destroy(layer.Root);
                if (layer.Mesh != null) Destroy(layer.Mesh);
            }
            if (material != null) Destroy(material);
        }
    }
}
