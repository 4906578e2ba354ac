/*
 * Gives item sprites a cropped view for the world and sets up sorting layers for lights. Resolve
 * loads a visual catalog once and caches, for each source sprite, a new sprite cut to its visible
 * pixel bounds, with pixels per unit picked from the cropped size; sprites not in the catalog pass
 * through unchanged. Reset empties the static cache and destroys the sprites it created.
 * WorldRenderLayers adds the Ground sorting layer to scene lights that already light objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace TopDownActionRPG.Presentation
{
    public static class WorldItemPresentation
    {
        private static readonly Dictionary<Sprite, Sprite> views = new();
        private static readonly List<Sprite> generated = new();
        private static bool loaded;
        /// <summary>
        /// Classifies small items by id prefix; a null id is never small.
        /// </summary>
        public static bool SmallItem(string id) => id != null && (id.StartsWith("food_") || id.StartsWith("meal_") || id.StartsWith("drink_") || id.StartsWith("produce_") || id.StartsWith("seed_") || id.StartsWith("ration_"));
        public static float PixelsPerUnit(Vector2 visiblePixels, bool small = false)
        {
            float dominant = Mathf.Max(visiblePixels.x, visiblePixels.y);
            // For example, a 12x9 crop gives 16 normally but 32 when small, since 12 exceeds the
            // small threshold of 10.
            return dominant <= (small ? 10f : 16f) ? 16f : 32f;
        }
        /// <summary>
        /// Inverts the parent's absolute x and y scale so the child keeps unit size; a parent scale
        /// of (2, -0.5) gives (0.5, 2), and magnitudes below .001 are raised to .001 to avoid
        /// dividing by zero.
        /// </summary>
        public static Vector3 LocalScale(Vector3 parentScale) => new(1f / Mathf.Max(.001f, Mathf.Abs(parentScale.x)), 1f / Mathf.Max(.001f, Mathf.Abs(parentScale.y)), 1f);
        /// <summary>
        /// Runs at subsystem registration, so a new play session starts with an empty cache and
        /// reloads the catalog.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            foreach (var sprite in generated) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            generated.Clear(); views.Clear(); loaded = false;
        }
        public static Sprite Resolve(Sprite source)
        {
            if (source == null) return null;
            if (!loaded)
            {
                // Set before reading, so a missing catalog is not looked up again.
                loaded = true;
                var catalog = ArtResources.Load<WorldItemVisualCatalog>("WorldItemVisuals");
                if (catalog != null) foreach (var entry in catalog.entries)
                {
                    // The first entry for a source wins; later duplicates are skipped.
                    if (entry.source == null || views.ContainsKey(entry.source)) continue;
                    var visible = entry.visiblePixels;
                    if (visible.width <= 0f || visible.height <= 0f) { Debug.LogWarning("Empty world item bounds for " + entry.source.name + "; using the original sprite."); views[entry.source] = entry.source; continue; }
                    // Visible bounds are offset from the sprite's own rect, so sprites packed into
                    // a shared texture are cropped within their own region.
                    var rect = new Rect(entry.source.rect.position + visible.position, visible.size);
                    var view = Sprite.Create(entry.source.texture, rect, Vector2.one * .5f, PixelsPerUnit(visible.size, entry.small));
                    view.name = entry.source.name + " world";
                    views.Add(entry.source, view);
                    // A cropped sprite maps to itself.
                    views.Add(view, view);
                    // Tracked so Reset can destroy it.
                    generated.Add(view);
                }
            }
            return views.TryGetValue(source, out var result) ? result : source;
        }
    }
    public sealed class WorldItemVisualCatalog : ScriptableObject
    {
        [Serializable] public struct Entry { public Sprite source; public Rect visiblePixels; public bool small; }
        public Entry[] entries = Array.Empty<Entry>();
    }
    public static class WorldRenderLayers
    {
        public const string Ground = "Ground", Objects = "Default";
        public const int FarmSoilOrder = -9960;
        public static void IncludeGroundInSceneLights()
        {
            int ground=SortingLayer.NameToID(Ground), objects=SortingLayer.NameToID(Objects);
            // Lights that do not target Objects, or that already include Ground, are left
            // unchanged.
            foreach(var l in UnityEngine.Object.FindObjectsByType<Light2D>()){var layers=l.targetSortingLayers;if(layers==null||!layers.Contains(objects)||layers.Contains(ground))continue;l.targetSortingLayers=layers.Append(ground).ToArray();}
        }
    }
}
