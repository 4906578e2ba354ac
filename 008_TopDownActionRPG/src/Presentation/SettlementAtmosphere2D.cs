/*
 * Switches unlit world sprites and tilemaps to a lit settlement material, adds night lights to
 * qualifying buildings and lays a night-tint sprite over each procedural terrain. Configure must
 * run first: it stores the clock, builds the halo sprite and materials, creates the veils, runs
 * the first discovery and then adds the weather component and, when a commander is present,
 * occlusion. Update shows the veils only at night and repeats discovery once per unscaled second
 * so renderers and buildings spawned later are picked up. OnDestroy undoes the material swaps and
 * destroys what it created.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TopDownActionRPG.Presentation
{
    public sealed class SettlementAtmosphere2D : MonoBehaviour
    {
        /// <summary>
        /// Maps each swapped renderer to the material it had before, so OnDestroy can put it back;
        /// destroyed renderers are pruned at the start of each discovery.
        /// </summary>
        readonly Dictionary<Renderer, Material> replaced = new();
        readonly List<BuildingNightLight2D> lamps = new();
        readonly List<GameObject> veils = new();
        Material lit;
        Material emission;
        Material veilMaterial;
        Sprite veilSprite;
        Texture2D cookieTexture;
        Sprite cookie;
        SettlementClock2D clock;
        float nextDiscovery;

        public int ConvertedMaterials => replaced.Count;
        /// <summary>
        /// Counts only lamps whose components still exist, since destroyed entries stay in the list
        /// until the next discovery prunes them.
        /// </summary>
        public int LampCount => lamps.Count(x => x != null);

        public void Configure(SettlementClock2D source)
        {
            clock = source;
            lit = ArtResources.Load<Material>("Environment/SettlementLit");
            emission = new Material(ArtResources.Load<Shader>("Environment/WindowEmission"));
            cookieTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Builds a stepped radial falloff: alpha comes from the distance of each pixel centre
            // to the texture centre over a radius of 16, quantised to fifths. The pixel next to
            // the centre is about 0.71 away, giving 0.956, times 5, floored to 4, so alpha 0.8;
            // corner pixels are beyond 16 and get 0.
            Color[] pixels = new Color[1024];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    Vector2 offset = new Vector2(x + 0.5f, y + 0.5f) - Vector2.one * 32 * 0.5f;
                    float alpha = Mathf.Floor(Mathf.Clamp01(1f - offset.magnitude / 16f) * 5f) / 5f;
                    pixels[y * 32 + x] = new Color(1, 1, 1, alpha);
                }
            cookieTexture.SetPixels(pixels);
            cookieTexture.Apply(false, true);
            // At 16 pixels per unit the 32-pixel halo spans two world units, pivoted at its
            // centre.
            cookie = Sprite.Create(cookieTexture, new Rect(0, 0, 32, 32), Vector2.one * 0.5f, 16f);
            cookie.name = "Stepped house halo";
            foreach (ProceduralTerrainRenderer renderer in FindObjectsByType<ProceduralTerrainRenderer>())
            {
                ProceduralCloudShadow shadow = renderer.GetComponent<ProceduralCloudShadow>();
                if (shadow == null) shadow = renderer.gameObject.AddComponent<ProceduralCloudShadow>();
                shadow.ConfigureSettlement(clock);
                // Veil material and sprite are created once and shared by every terrain; the
                // sprite is one world unit wide, so the veil's local scale equals its world size.
                if (veilMaterial is null) veilMaterial = new Material(ArtResources.Load<Shader>("Environment/NightVeil"));
                if (veilSprite is null) veilSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), Vector2.one * 0.5f, Texture2D.whiteTexture.width);
                GameObject glow = new GameObject("Night Air Tint");
                glow.transform.SetParent(renderer.transform, false);
                // Centres the veil on the grid of cell centres and pads it by one cell on each
                // side; with Width 10 and Spacing 1 it sits at 4.5 and is 12 units wide.
                glow.transform.localPosition = new Vector3((renderer.Width - 1) * renderer.Spacing * 0.5f, (renderer.Height - 1) * renderer.Spacing * 0.5f, 0);
                glow.transform.localScale = new Vector3((renderer.Width + 2) * renderer.Spacing, (renderer.Height + 2) * renderer.Spacing, 1);
                SpriteRenderer spriteRenderer = glow.AddComponent<SpriteRenderer>();
                spriteRenderer.sprite = veilSprite;
                spriteRenderer.sharedMaterial = veilMaterial;
                spriteRenderer.sortingOrder = 1500;
                veils.Add(glow);
            }
            Discover();
            gameObject.AddComponent<SettlementWeather2D>().Configure(clock);
            if (TryGetComponent(out CommanderController2D commander))
                gameObject.AddComponent<VillageOcclusion2D>().Configure(commander);
        }

        void Update()
        {
            if (clock == null) return;
            // Veils are hidden unless the palette's night factor is above a tiny threshold, so
            // daytime frames skip drawing the overlay.
            foreach (GameObject overlay in veils) if (overlay != null)
                    overlay.GetComponent<SpriteRenderer>().enabled =
                        EnvironmentPalette.Night(clock.MinuteOfDay) > 0.0001f;
            if (Time.unscaledTime < nextDiscovery) return;
            nextDiscovery = Time.unscaledTime + 1f;
            Discover();
        }

        void Discover()
        {
            foreach (Renderer renderer in replaced.Keys.Where(x => x == null).ToArray()) replaced.Remove(renderer);
            foreach (Renderer renderer in FindObjectsByType<Renderer>())
            {
                // Only sprite and tilemap renderers outside UI canvases qualify, and only while
                // they still use one of the two default unlit sprite shaders; renderers already in
                // the map are not touched again.
                if (renderer is not SpriteRenderer && renderer is not TilemapRenderer) continue;
                if (renderer.GetComponentInParent<Canvas>() != null) continue;
                Material material = renderer.sharedMaterial;
                if (material == null || lit == null || replaced.ContainsKey(renderer)) continue;
                string shader = material.shader.name;
                if (shader != "Sprites/Default" && shader != "Universal Render Pipeline/2D/Sprite-Unlit-Default") continue;
                replaced.Add(renderer, material);
                renderer.sharedMaterial = lit;
            }
            foreach (PlacedBuilding2D building in SettlementSceneIndex.Buildings)
            {
                // Since && binds tighter than ||, a building is skipped when it has no definition,
                // when it has no housing and is not the blacksmith, or when it already has a lamp.
                if (building.Definition == null || building.HousingCapacity <= 0
                    && building.Definition.BuildingId != "building_blacksmith" || building.GetComponent<BuildingNightLight2D>() != null) continue;
                BuildingNightLight2D lamp = building.gameObject.AddComponent<BuildingNightLight2D>();
                lamp.Configure(building, clock, emission, cookie);
                lamps.Add(lamp);
            }
            lamps.RemoveAll(x => x == null);
            // Lamps are ranked by 2D squared distance to the main camera, or to the origin without
            // one, and only the 24 nearest are marked within budget.
            Vector3 camera = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            int rank = 0;
            foreach (BuildingNightLight2D lamp in lamps
                         .OrderBy(x => ((Vector2)x.transform.position - (Vector2)camera).sqrMagnitude))
                lamp.WithinBudget = rank++ < 24;
        }

        void OnDestroy()
        {
            // A renderer is restored only if it still holds the lit material, so a material
            // assigned to it later is left in place.
            foreach (KeyValuePair<Renderer, Material> pair in replaced)
                if (pair.Key != null && pair.Key.sharedMaterial == lit) pair.Key.sharedMaterial = pair.Value;
            foreach (GameObject overlay in veils) if (overlay != null) Destroy(overlay);
            if (veilSprite != null) Destroy(veilSprite);
            if (veilMaterial != null) Destroy(veilMaterial);
            if (emission != null) Destroy(emission);
            if (cookie != null) Destroy(cookie);
            if (cookieTexture != null) Destroy(cookieTexture);
        }
    }
}
