/*
 * Draws rain as a pixel-snapped quad mesh that is rebuilt every frame over the camera view. Ground
 * splashes go into a second mesh on the Ground sorting layer, and both meshes share one material
 * created in Configure. The view is split into 2-unit cells. Each cell hashes deterministically
 * into whether it is sampled, whether it precipitates, its fall phase and its landing point.
 * Particles therefore stay tied to world cells and are animated by time rather than simulated.
 * Roof bounds of walled buildings, rediscovered every two seconds, hide particles under them.
 * Snowfall is left to an added Snowfall2D component whose count is included in ParticleCount.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;

namespace TopDownActionRPG.Presentation
{
    public sealed class PixelWeather2D : MonoBehaviour
    {
        public int SplashCount { get; private set; }
        public int SplashSortingOrder => splashRenderer != null ? splashRenderer.sortingOrder : 0;
        public int ParticleCount => rainParticleCount + (snowfall != null ? snowfall.ParticleCount : 0);
        public bool Visible => precipitationRenderer != null && precipitationRenderer.enabled;
        /// <summary>
        /// One pixel is 1/16 of a world unit, and every quad is snapped to this grid.
        /// </summary>
        private const float Pixel = 0.0625f;
        private SettlementWeather2D weather;
        private readonly List<Vector3> vertices = new List<Vector3>(12000);
        private readonly List<Color> colors = new List<Color>(12000);
        private readonly List<int> triangles = new List<int>(18000);
        private readonly List<Bounds> roofs = new List<Bounds>();
        private Mesh mesh; private Mesh splashMesh; private MeshRenderer splashRenderer; private GameObject splashes;
        private readonly List<Vector3> splashVertices = new List<Vector3>(2400);
        private readonly List<Color> splashColors = new List<Color>(2400);
        private readonly List<int> splashTriangles = new List<int>(3600);
        private Material material; private MeshRenderer precipitationRenderer;
        private GameObject particles;
        private float nextDiscovery;
        private Snowfall2D snowfall;
        private int rainParticleCount;
        /// <summary>
        /// LateUpdate does nothing until this has set the weather source. It also builds both mesh
        /// objects and the Snowfall2D component.
        /// </summary>
        public void Configure(SettlementWeather2D source)
        {
            weather = source; snowfall = gameObject.AddComponent<Snowfall2D>();
            snowfall.Configure(source); particles = new GameObject("Pixel Precipitation",
                typeof(MeshFilter), typeof(MeshRenderer));
            particles.transform.SetParent(transform, false);
            mesh = new Mesh { name = "Bounded Weather Mesh" }; mesh.MarkDynamic();
            particles.GetComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(ArtResources.Load<Shader>("Environment/WeatherParticles"));
            precipitationRenderer = particles.GetComponent<MeshRenderer>();
            precipitationRenderer.sharedMaterial = material; precipitationRenderer.sortingOrder = 2600;
            splashes = new GameObject("Ground Rain Splashes", typeof(MeshFilter), typeof(MeshRenderer));
            splashes.transform.SetParent(transform, false);
            splashMesh = new Mesh { name = "Ground Splash Mesh" }; splashMesh.MarkDynamic();
            splashes.GetComponent<MeshFilter>().sharedMesh = splashMesh;
            splashRenderer = splashes.GetComponent<MeshRenderer>();
            splashRenderer.sharedMaterial = material; splashRenderer.sortingOrder = -9959;
            splashRenderer.sortingLayerName = "Ground";
        }
        /// <summary>
        /// Mixes the cell coordinates and salt, keeps the low 16 bits and divides by 65536, giving
        /// a value in [0, 1) that never changes for the same inputs. Each salt feeds a separate
        /// use: 1 for precipitation, 2 for phase, 3 and 5 for landing offsets, 4 for sampling.
        /// </summary>
        private static float Hash(int x, int y, int salt)
        { int h = x * 374761393 + y * 668265263 + salt * 1274126177; return (uint)((h ^ (int)((uint)h >> 13)) * 1274126177 & 0xffff) / 65536f; }
        /// <summary>
        /// An inclusive test on x and y only; the z extent of the bounds is ignored.
        /// </summary>
        public bool IsRoofed(Vector2 point)
        { foreach (Bounds roof in roofs) if (point.x >= roof.min.x && point.x <= roof.max.x && point.y >= roof.min.y && point.y <= roof.max.y) return true; return false; }
        private void Discover()
        {
            // Only enclosed tent/house roofs block wind-slanted precipitation. Overhang trees,
            // barrels and furnishings remain open to weather.
            roofs.Clear();
            foreach (PlacedBuilding2D placed in SettlementSceneIndex.Buildings)
            {
                // The largest enabled sprite by bounds area is taken as the building's roof.
                SpriteRenderer roof = placed.GetComponentsInChildren<SpriteRenderer>()
                    .Where(r => r.enabled && r.sprite != null).OrderByDescending(r => r.bounds.size.x * r.bounds.size.y).FirstOrDefault();
                if (roof != null)
                {
                    // A building counts as walled when it has housing capacity or is one of three
                    // named building types.
                    bool walls = placed.HousingCapacity > 0 || placed.Definition?.BuildingId == "building_storehouse" ||
                        placed.Definition?.BuildingId == "building_blacksmith" || placed.Definition?.BuildingId == "building_tailor";
                    if (walls) roofs.Add(roof.bounds);
                }
            }
        }
        private void LateUpdate()
        {
            if (weather == null || Camera.main == null) return;
            // When hidden, both renderers are disabled and the meshes keep their last contents
            // until drawing resumes.
            bool visible = !WorldMapController2D.IsOpen && GameSettingsState.WeatherEffectsEnabled;
            precipitationRenderer.enabled = visible;
            splashRenderer.enabled = visible;
            if (!visible) return;
            if (Time.unscaledTime >= nextDiscovery) { nextDiscovery = Time.unscaledTime + 2f; Discover(); }
            WeatherFrame frame = weather.Current;
            vertices.Clear(); colors.Clear(); triangles.Clear();
            rainParticleCount = 0; SplashCount = 0; splashVertices.Clear(); splashColors.Clear(); splashTriangles.Clear();
            Camera cam = Camera.main;
            float halfH = cam.orthographicSize, halfW = halfH * cam.aspect;
            Vector2 center = cam.transform.position;
            // Wrapping at 36000 seconds keeps the time value small, so float precision holds in
            // the phase calculation.
            float time = (float)(weather.VisualSeconds % 36000d);
            float rainCloud = frame.rain;
            // For a camera at the origin with orthographicSize 5 and aspect 1.6, this covers x
            // tiles -4 to 4 and y tiles -3 to 3, which is 63 cells.
            int minTileX = Mathf.FloorToInt((center.x - halfW) / 2f), maxTileX = Mathf.CeilToInt((center.x + halfW) / 2f);
            int minTileY = Mathf.FloorToInt((center.y - halfH) / 2f), maxTileY = Mathf.CeilToInt((center.y + halfH) / 2f);
            // Never exceed the rain-streak budget just because a very low-zoom camera exposes
            // more landings; keep the same kind of pixel-hashed sparsity at any visible extent.
            float sampleDensity = Mathf.Min(1f, 540f / ((maxTileX - minTileX + 1) * (maxTileY - minTileY + 1)));
            // With 63 cells the sample density is capped at 1 and every cell is sampled. With 900
            // cells it is 0.6. The loops also stop at 600 particles.
            for (int y = minTileY; y <= maxTileY && rainParticleCount < 600; y++)
                for (int x = minTileX; x <= maxTileX && rainParticleCount < 600; x++)
                {
                    // At the same view extent, the same cells are skipped every frame.
                    if (Hash(x, y, 4) > sampleDensity) continue;
                    // A cell rains when v is at or below the rain amount. Otherwise it is skipped,
                    // except with strong wind, no snow and v below 0.12, which can only happen
                    // while rain is under 0.12.
                    float v = Hash(x, y, 1); if (v > rainCloud && !(frame.snow < 0.01f && frame.wind > .65f && v < .12f)) continue;
                    bool snow = v > rainCloud;
                    // For example, at time 10 with speed 1.4 and a phase hash of 0.3, the sum 14.3
                    // wraps to a phase of 0.3.
                    float speed = snow ? .7f : 1.4f, phase = Mathf.Repeat(time * speed + Hash(x, y, 2), 1);
                    Vector2 landing = RainLanding(x, y);
                    // At phase 0 the apex starts 2 units above the landing point. It is shifted
                    // against the wind direction by up to 0.8 times the wind strength.
                    Vector2 apex = landing + new Vector2(-frame.direction * frame.wind * (1 - phase) * .8f, (1 - phase) * 2f);
                    // Rain over a roofed landing is dropped entirely. The fall is remapped so the
                    // streak reaches the ground at phase 0.66; a phase of 0.33 gives falling 0.5
                    // and an apex 1 unit up.
                    if (!snow) { if (IsRoofed(landing)) continue; float falling = Mathf.Clamp01(phase / .66f); apex = landing + new Vector2(-frame.direction * frame.wind * (1 - falling) * .8f, (1 - falling) * 2f); }
                    // The particle count includes cells that are drawing a splash.
                    if (IsRoofed(apex)) continue; rainParticleCount++;
                    if (snow) Quad(apex, .3125f, Pixel, new Color(.82f, .87f, .82f, .18f));
                    else if (phase < .66f)
                        for (int j = 0; j < 3; j++) Quad(apex + new Vector2(-j * Pixel * frame.direction * frame.wind, j * Pixel * 2f), Pixel, .125f, new Color(.65f, .83f, .93f, .42f));
                    else
                    {
                        SplashCount++;
                        // The last 0.34 of the cycle is remapped to a splash age running from 0 to
                        // 1.
                        DrawSplash(landing, (phase - .66f) / .34f);
                    }
                }
            // Bounds are recalculated every frame so culling matches the freshly built geometry.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            splashMesh.Clear();
            splashMesh.SetVertices(splashVertices); splashMesh.SetColors(splashColors);
            splashMesh.SetTriangles(splashTriangles, 0); splashMesh.RecalculateBounds();
        }
        /// <summary>
        /// The result depends only on the cell coordinates, placing the landing point somewhere
        /// inside that cell's 2x2 square.
        /// </summary>
        public static Vector2 RainLanding(int x, int y)
            => new Vector2(x * 2 + Hash(x, y, 3) * 2f, y * 2 + Hash(x, y, 5) * 2f);
        private void DrawSplash(Vector2 landing, float age)
        {
            float night = EnvironmentPalette.Night(weather.Clock.MinuteOfDay);
            // Alpha fades from 0.7 at age 0 to 0.25 at age 1, then is scaled by one minus 0.4
            // times the night value.
            Color c = new Color(.72f, .86f, .95f, (.7f - age * .45f) * (1 - night * .4f));
            // For the first quarter of its age the splash is a single two-pixel dot. After that it
            // becomes two droplets spread 2 pixels apart, then 3, raised by one pixel until age
            // 0.65, over a dimmer base.
            if (age < .25f) { Quad(landing, .125f, Pixel, c, true); return; }
            float wide = (age < .65f ? 2 : 3) * Pixel, raise = age < .65f ? Pixel : 0;
            Quad(landing + new Vector2(-wide, raise), Pixel, Pixel, c, true);
            Quad(landing + new Vector2(wide, raise), Pixel, Pixel, c, true);
            Quad(landing + new Vector2(-.0625f, -.0625f), .125f, Pixel, c * new Color(1, 1, 1, .6f), true);
        }
        private void Quad(Vector2 p, float w, float h, Color color, bool ground = false)
        {
            // Snapping moves, for example, x 1.03 to round(16.48) × 1/16 = 1.0.
            p = new Vector2(Mathf.Round(p.x / Pixel) * Pixel, Mathf.Round(p.y / Pixel) * Pixel);
            List<Vector3> v = ground ? splashVertices : vertices;
            List<Color> c = ground ? splashColors : colors;
            List<int> t = ground ? splashTriangles : triangles;
            int b = v.Count;
            // Corners are added counterclockwise from the bottom left and split into the triangles
            // (b, b+1, b+2) and (b, b+2, b+3).
            v.Add(p); v.Add(p + Vector2.right * w); v.Add(p + new Vector2(w, h)); v.Add(p + Vector2.up * h);
            for (int k = 0; k < 4; k++) c.Add(color);
            t.Add(b); t.Add(b + 1); t.Add(b + 2); t.Add(b); t.Add(b + 2); t.Add(b + 3);
        }
        /// <summary>
        /// Meshes and materials created at runtime are not released with the component, so they are
        /// destroyed here along with their objects.
        /// </summary>
        private void OnDestroy() { if (splashes != null) Destroy(splashes); if (splashMesh != null) Destroy(splashMesh); if (particles != null) Destroy(particles); if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); }
    }
}
