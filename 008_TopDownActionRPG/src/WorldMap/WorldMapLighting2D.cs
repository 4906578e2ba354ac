using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// Night on the world map: the relief darkens with the settlement clock, while the sites and
    /// the army's torches glow. Glows sit on the map in UV, so they follow pan and zoom.
    /// </summary>
    public sealed class WorldMapLighting2D : MonoBehaviour
    {
        static readonly Color NightTint = new Color(.32f, .36f, .55f);
        RawImage relief;
        SettlementClock2D clock;
        Image army;
        readonly Image[] sites = new Image[4];

        public void Configure(RawImage target)
        {
            relief = target;
            clock = FindAnyObjectByType<SettlementClock2D>();
            army = Glow("Army torchlight", new Color(1f, .55f, .2f), 16f);
            for (int i = 0; i < sites.Length; i++) sites[i] = Glow("Site light " + i, new Color(1f, .82f, .45f), 22f);
        }

        Image Glow(string name, Color color, float size)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.rectTransform.SetParent(transform, false);
            image.rectTransform.sizeDelta = Vector2.one * size;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        static void Place(Image glow, Vector2 uv)
        {
            glow.rectTransform.anchorMin = glow.rectTransform.anchorMax = uv;
            glow.rectTransform.anchoredPosition = Vector2.zero;
        }

        public void SetSites(WorldMapData map)
        {
            for (int i = 0; i < sites.Length; i++) Place(sites[i], map.sites[i]);
        }

        /// <summary>A point outside 0..1 puts the torches off the map.</summary>
        public void SetArmy(Vector2 uv) => Place(army, uv);

        void Update()
        {
            if (relief == null) return;
            float night = clock != null ? EnvironmentPalette.Night(clock.MinuteOfDay) : 0f;
            relief.color = Color.Lerp(Color.white, NightTint, night * .7f);
            // Glows keep their screen size as the map zooms, as the markers do.
            float scale = 1f / Mathf.Max(.01f, transform.localScale.x);
            foreach (Image glow in sites) Shine(glow, night, scale);
            Shine(army, night, scale);
        }

        static void Shine(Image glow, float night, float scale)
        {
            Color color = glow.color; color.a = night * .8f; glow.color = color;
            glow.rectTransform.localScale = Vector3.one * scale;
        }
    }
}
