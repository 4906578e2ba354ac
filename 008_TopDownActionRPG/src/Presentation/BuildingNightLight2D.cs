/*
 * Adds a night glow to a placed building. Configure picks the building's largest sprite, then
 * creates a window overlay sprite under that sprite and a sprite-type Light2D under this object.
 * Each LateUpdate copies the source sprite's flip, color and sorting onto the overlay, and centers
 * and sizes the lamp on the source bounds. Both are shown only while the building is operational,
 * its sprite is shown and the clock's night factor is above zero. Disabling this component hides
 * both, and destroying it removes them.
 */
using System.Linq;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using SettlementClock = TopDownActionRPG.Settlement.SettlementClock2D;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Order 100 makes this LateUpdate run after components with a lower order, so it copies the
    /// source sprite's final state for the frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class BuildingNightLight2D : MonoBehaviour
    {
        private PlacedBuilding2D building;
        private SettlementClock clock;
        private SpriteRenderer source;
        private SpriteRenderer windows;
        private HousingAppearance2D housing;
        private Light2D lamp;
        public bool WithinBudget { get; set; }
        public Light2D Lamp => lamp;
        /// <summary>
        /// Only the chosen source renderer maps to the overlay; any other renderer gives null.
        /// </summary>
        internal SpriteRenderer WindowFor(SpriteRenderer renderer) => renderer == source ? windows : null;

        public void Configure(PlacedBuilding2D owner, SettlementClock time, Material material, Sprite cookie)
        {
            building = owner;
            clock = time;
            housing = owner.GetComponent<HousingAppearance2D>();
            // The sprite with the largest bounds area wins. If no child has a sprite, nothing is
            // created and LateUpdate stays idle.
            source = owner.GetComponentsInChildren<SpriteRenderer>()
                .Where(x => x.sprite != null)
                .OrderByDescending(x => x.bounds.size.x * x.bounds.size.y)
                .FirstOrDefault();
            if (source == null) return;
            var child = new GameObject("Warm Window Glass");
            child.transform.SetParent(source.transform, false);
            windows = child.AddComponent<SpriteRenderer>();
            windows.sharedMaterial = material;
            var light = new GameObject("Pixel House Halo");
            light.transform.SetParent(transform, false);
            lamp = light.AddComponent<Light2D>();
            lamp.lightType = Light2D.LightType.Sprite;
            lamp.lightCookieSprite = cookie;
            lamp.color = new Color(1f, 0.68f, 0.3f);
            lamp.intensity = 0f;
            lamp.blendStyleIndex = 0;
            lamp.overlapOperation = Light2D.OverlapOperation.Additive;
        }

        private void LateUpdate()
        {
            if (!source || !windows || !clock) return;
            bool lit = building.IsOperational && source.enabled && source.gameObject.activeInHierarchy;
            var night = EnvironmentPalette.Night(clock.MinuteOfDay);
            windows.enabled = lit && night > .001f;
            windows.sprite = housing && housing.WindowMask ? housing.WindowMask : source.sprite;
            windows.flipX = source.flipX;
            windows.flipY = source.flipY;
            windows.color = source.color;
            windows.sortingLayerID = source.sortingLayerID;
            // One above the source, so the overlay draws on top of it.
            windows.sortingOrder = source.sortingOrder + 1;
            var bounds = source.bounds;
            lamp.transform.position = bounds.center;
            // Adds a padding of 2.5 to each half-extent: a 4 by 2 sprite (extents 2 and 1) gives a
            // scale of 4.5 by 3.5.
            lamp.transform.localScale = new Vector3(bounds.extents.x + 2.5f, bounds.extents.y + 2.5f, 1f);
            // The lamp also needs WithinBudget. Its intensity scales with night, so at half night
            // it is 0.65 × 0.5 = 0.325.
            lamp.enabled = lit && night > .001f && WithinBudget;
            lamp.intensity = .65f * night;
        }

        private void OnDisable()
        {
            if (windows) windows.enabled = false;
            if (lamp) lamp.enabled = false;
        }

        private void OnDestroy()
        {
            // The overlay hangs under the source sprite rather than this object, so it has to be
            // destroyed explicitly.
            if (windows) Destroy(windows.gameObject);
            if (lamp) Destroy(lamp.gameObject);
        }
    }
}
