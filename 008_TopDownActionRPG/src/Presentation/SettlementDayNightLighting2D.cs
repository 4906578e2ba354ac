/*
 * Drives the scene's global 2D light from a settlement clock's minute of day. It blends a fixed
 * table of colour and intensity keys, tints the result by season and dims it by cloud. Refresh
 * runs every frame from Update and also on the clock's TimeChanged event. Configure and the enable
 * callbacks move that subscription, so a replaced clock keeps no handler. Evaluate is static and
 * needs no instance.
 */
using TopDownActionRPG.Campaign; using TopDownActionRPG.Settlement; using UnityEngine; using UnityEngine.Rendering.Universal;
namespace TopDownActionRPG.Presentation
{
    [DefaultExecutionOrder(-110), DisallowMultipleComponent]
    public sealed class SettlementDayNightLighting2D : MonoBehaviour
    {
        /// <summary>
        /// One keyframe: a minute of the 0–1440 day and the colour and intensity the light has
        /// there. Keys must stay in ascending minute order for Evaluate's segment search.
        /// </summary>
        private readonly struct LightKey
        {
            public LightKey(float minute, Color color, float intensity) { Minute = minute; Color = color; Intensity = intensity; }
            public float Minute { get; } public Color Color { get; } public float Intensity { get; }
        }

        // Gentler than full moonlight: a lifted, slightly cool night.
        private static readonly LightKey[] Keys =
        {
            new LightKey(0f, new Color(.42f,.60f,1.00f), .46f),
            new LightKey(300f, new Color(.50f,.65f,1.00f), .47f),
            new LightKey(420f, new Color(.88f,.78f,.68f), .72f),
            new LightKey(600f, new Color(1.00f,.98f,.92f), .96f),
            new LightKey(780f, Color.white, 1f),
            new LightKey(1020f, new Color(1.00f,.91f,.78f), .90f),
            new LightKey(1200f, new Color(.88f,.55f,.40f), .62f),
            new LightKey(1320f, new Color(.42f,.60f,1.00f), .46f),
            new LightKey(1440f, new Color(.42f,.60f,1.00f), .46f)
        };
        [SerializeField] private SettlementClock2D clock;
        [SerializeField] private Light2D globalLight;
        public Light2D GlobalLight => globalLight;

        public void Configure(SettlementClock2D settlementClock)
        {
            if (clock != null) clock.TimeChanged -= HandleTimeChanged;
            clock = settlementClock;
            // Subscribing only while active and enabled avoids a second handler being added later
            // by OnEnable.
            if (isActiveAndEnabled && clock != null) clock.TimeChanged += HandleTimeChanged;
            EnsureLight();
            Refresh();
        }

        private void Awake()
        {
            if (clock == null) clock = FindAnyObjectByType<SettlementClock2D>();
            EnsureLight();
            Refresh();
        }
        private void OnEnable() { if (clock != null) clock.TimeChanged += HandleTimeChanged; }
        private void OnDisable() { if (clock != null) clock.TimeChanged -= HandleTimeChanged; }
        private void Update() => Refresh();

        private void HandleTimeChanged(SettlementClock2D _) => Refresh();

        private void EnsureLight()
        {
            if (globalLight != null) return;
            // The first global Light2D found is used; a new one is made only when none exists, as
            // a child of this object.
            foreach (Light2D candidate in FindObjectsByType<Light2D>())
                if (candidate.lightType == Light2D.LightType.Global) { globalLight = candidate; break; }
            if (globalLight != null) return;
            GameObject lightObject = new GameObject("Settlement Global Daylight 2D");
            lightObject.transform.SetParent(transform, false);
            globalLight = lightObject.AddComponent<Light2D>();
            globalLight.lightType = Light2D.LightType.Global;
            globalLight.blendStyleIndex = 0;
        }

        private void Refresh()
        {
            if (clock == null) return;
            EnsureLight();
            if (globalLight == null) return;
            // Re-activating and re-enabling on every refresh undoes anything else that switched
            // the light off.
            if (!globalLight.gameObject.activeSelf) globalLight.gameObject.SetActive(true);
            if (!globalLight.enabled) globalLight.enabled = true;
            Evaluate(clock.MinuteOfDay, out Color color, out float intensity);
            if (CampaignSession.IsInitialized)
                color *= EnvironmentPalette.Season(SettlementSeasons.At(CampaignSession.Settlement, clock.CurrentDay));
            globalLight.color = color;
            Shader.SetGlobalFloat("_SettlementNight", EnvironmentPalette.Night(clock.MinuteOfDay));
            // Weather adds its own light softening through one public reader.
            globalLight.intensity = intensity * (1f - (SettlementWeather2D.Active?.Current.cloud ?? 0f) * .12f);
        }

        public static void Evaluate(float minuteOfDay, out Color color, out float intensity)
        {
            // Wraps any minute into [0, 1440): −60 becomes 1380.
            float minute = Mathf.Repeat(minuteOfDay, 1440f);
            for (int index = 0; index < Keys.Length - 1; index++)
            {
                LightKey first = Keys[index];
                LightKey second = Keys[index + 1];
                // The first pair of neighbouring keys that encloses the minute wins, so a minute
                // exactly on a key takes the earlier segment at t = 1.
                if (minute < first.Minute || minute > second.Minute) continue;
                float t = Mathf.InverseLerp(first.Minute, second.Minute, minute);
                // Smoothstep eases each segment: minute 330 between keys 300 and 420 gives t =
                // 0.25, eased to 0.15625, so intensity ≈ 0.47 + 0.25 × 0.15625 ≈ 0.509.
                t = t * t * (3f - 2f * t);
                color = Color.Lerp(first.Color, second.Color, t);
                intensity = Mathf.Lerp(first.Intensity, second.Intensity, t);
                return;
            }
            // Reached only when no segment encloses the minute, as with a NaN input.
            color = Keys[0].Color; intensity = Keys[0].Intensity;
        }
    }
}
