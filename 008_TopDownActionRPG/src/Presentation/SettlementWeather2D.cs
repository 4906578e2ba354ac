/*
 * Drives settlement weather visuals from the campaign state. SettlementWeather2D turns the clock
 * into an absolute settlement minute, evaluates the weather frame, advances snow cover through
 * SnowAccumulation and publishes wind and snow as global shader values each LateUpdate. Configure
 * sets the static Active instance and the clock, then adds PixelWeather2D, SnowSurface2D and
 * WeatherAudio2D, each configured with this instance. A preview frame and cover replace the
 * evaluated values for display, while snow keeps being simulated from the real weather.
 * SnowSurface2D periodically moves eligible ground, soil, roof, wall and deposit renderers onto
 * its own material and tags each with per-renderer snow data.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Runs before components with default execution order, so the weather frame is refreshed
    /// before they read it in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-115)]
    public sealed class SettlementWeather2D : MonoBehaviour
    {
        static readonly int WindId = Shader.PropertyToID("_SettlementWind");
        Material vegetationMaterial;
        float nextDiscovery;
        WeatherFrame preview;
        float previewCover;

        public static SettlementWeather2D Active { get; private set; }
        public SettlementClock2D Clock { get; private set; }
        public WeatherFrame Current { get; private set; } = new WeatherFrame();
        /// <summary>
        /// While a preview is set, the preview cover is reported instead of the simulated cover
        /// stored in the campaign state.
        /// </summary>
        public float SnowCover => preview == null ? CampaignSession.State.weather.snowCover : previewCover;
        internal int HouseSnowStep { get; private set; }

        /// <summary>
        /// The cover is clamped to 0..1 and Refresh is called at once so Current reflects the
        /// preview without waiting for the next Update.
        /// </summary>
        public void SetVisualPreview(WeatherFrame frame, float cover = 0f)
        {
            preview = frame;
            previewCover = Mathf.Clamp01(cover);
            Refresh();
        }

        public double VisualSeconds => CampaignSession.State.weather.visualSeconds;

        public void Configure(SettlementClock2D clock)
        {
            Active = this;
            Clock = clock;
            Refresh();
            vegetationMaterial = new Material(ArtResources.Load<Shader>("Environment/VegetationWind"));
            DiscoverVegetation();
            gameObject.AddComponent<PixelWeather2D>().Configure(this);
            gameObject.AddComponent<SnowSurface2D>().Configure(this);
            gameObject.AddComponent<WeatherAudio2D>().Configure(this);
        }

        /// <summary>
        /// Returns early without a clock or an initialized campaign, leaving Current unchanged;
        /// otherwise creates missing weather state and normalises it against the campaign id before
        /// evaluating.
        /// </summary>
        public void Refresh()
        {
            if (Clock == null || !CampaignSession.IsInitialized) return;
            CampaignState state = CampaignSession.State;
            SettlementWeatherState weather = state.weather ??= new SettlementWeatherState();
            weather.Normalize(CampaignSession.State.campaignId);
            // CurrentDay is 1-based; weather is anchored at minute zero of Day 1.
            double minute = (Clock.CurrentDay - 1) * 1440d + Clock.MinuteOfDay;
            // Snow is advanced from the evaluated weather before the preview override, so previews
            // never change accumulated cover.
            Current = SettlementWeather.Evaluate(weather, CampaignSession.Settlement, minute);
            SnowAccumulation.Advance(weather, CampaignSession.Settlement, minute);
            Current = preview ?? Current;
        }

        void DiscoverVegetation()
        {
            void Bind(SpriteRenderer sprite, float amplitude)
            {
                if (sprite == null || sprite.GetComponent<VegetationWind2D>() != null) return;
                sprite.gameObject.AddComponent<VegetationWind2D>()
                    .Configure(sprite, vegetationMaterial, amplitude);
            }

            SettlementTerrainArt art = Object.FindAnyObjectByType<ProceduralTerrainRenderer>()?.SettlementArt;
            // The season value at the current day is cast to an int and passed to MatureTree;
            // without a clock it is 0.
            int worldYear = Clock != null ? (int)SettlementSeasons.At(CampaignSession.Settlement, Clock.CurrentDay) : 0;
            foreach (TreeResource2D tree in Object.FindObjectsByType<TreeResource2D>())
            {
                SpriteRenderer sprite = tree.WindRenderer;
                // Standing trees get the art's mature sprite when one exists and differs from the
                // sprite the bend mesh was built from.
                if (tree.IsStanding && sprite != null
                    && art?.MatureTree(tree.Definition?.TreeId, worldYear) is { } mature
                    && VegetationBendMesh.Source(sprite.sprite) != mature)
                            sprite.sprite = mature;
                // Trees bend with amplitude 0.2, crops and wild plants with 0.14; Bind skips
                // renderers that already carry a wind component, so repeated discovery is
                // harmless.
                Bind(sprite, 0.2f);
            }
            foreach (FarmPlot2D plot in Object.FindObjectsByType<FarmPlot2D>())
                Bind(plot.WindRenderer, 0.14f);
            foreach (FlaxPlantVisual2D flax in Object.FindObjectsByType<FlaxPlantVisual2D>())
                flax.ApplyWind(vegetationMaterial);
            foreach (WildCropSource2D wild in Object.FindObjectsByType<WildCropSource2D>())
                Bind(wild.GetComponent<SpriteRenderer>(), 0.14f);
        }

        void Update()
        {
            Refresh();
            // Visual time advances only while the clock runs and neither the clock's nor the
            // engine's time scale is zero, and each frame adds at most 0.1 seconds so a long hitch
            // cannot jump the animation.
            if (Clock != null && Clock.TimePasses && Clock.InternalTimeScale > 0f && Time.timeScale > 0f)
                CampaignSession.State.weather.visualSeconds += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        }

        void LateUpdate()
        {
            // Packs visual time wrapped at 36000 seconds, wind strength, direction and an on/off
            // flag into one global vector; the flag is 0 when weather effects are disabled or the
            // world map is open.
            Shader.SetGlobalVector(WindId, new Vector4((float)(VisualSeconds % 36000),
                Current.wind, Current.direction,
                GameSettingsState.WeatherEffectsEnabled && !WorldMapController2D.IsOpen ? 1 : 0));
            float cover = GameSettingsState.WeatherEffectsEnabled && !WorldMapController2D.IsOpen
                ? SnowCover : 0f;
            Shader.SetGlobalFloat("_SettlementSnowCover", cover);
            // Cover is split into five bands capped at step 4: cover 0.5 gives step 2, and full
            // cover gives 5, clamped to 4. Housing is only notified when the step changes.
            int houseSnowStep = Mathf.Min(4, Mathf.FloorToInt(cover * 5f));
            if (houseSnowStep != HouseSnowStep)
            {
                HouseSnowStep = houseSnowStep;
                foreach (PlacedBuilding2D building in SettlementSceneIndex.Buildings)
                    if (building.TryGetComponent(out HousingAppearance2D housing))
                        housing.RefreshSnow(houseSnowStep);
            }
            if (Time.unscaledTime < nextDiscovery) return;
            nextDiscovery = Time.unscaledTime + 2f;
            DiscoverVegetation();
        }

        void OnDestroy()
        {
            // Only the active instance clears the static reference and the global wind and snow
            // values, so destroying a stale instance does not wipe the live one's state.
            if (Active == this)
            {
                Active = null;
                Shader.SetGlobalVector(WindId, Vector4.zero);
                Shader.SetGlobalFloat("_SettlementSnowCover", 0f);
            }

            if (vegetationMaterial != null) Destroy(vegetationMaterial);
        }
    }

    /// <summary>
    /// Integrates snow cover one settlement minute at a time from the last minute processed up to
    /// the requested minute, storing progress in the weather state.
    /// </summary>
    public static class SnowAccumulation
    {
        public static void Advance(SettlementWeatherState state, SettlementState calendar, double minute)
        {
            double target = System.Math.Floor(System.Math.Max(0, minute));
            // The first call only records the starting minute, so no snow is accumulated for time
            // before the state was initialised.
            if (!state.snowCoverInitialized)
            {
                state.snowCoverInitialized = true;
                state.snowCoverMinute = target;
                return;
            }

            double from = System.Math.Floor(state.snowCoverMinute);
            if (target < from)
            {
                // Old saves or administrative clock changes cannot run backwards.
                state.snowCoverMinute = target;
                return;
            }
            if (target == from) return;
            // Gaps longer than 46080 minutes, which is 32 days, are cut to the last 46080 minutes
            // and start from bare ground.
            if (target - from > 46080)
            {
                from = target - 46080;
                state.snowCover = 0f;
            }
            int segment = -1;
            WeatherFrame current = null, next = null;
            for (double t = from; t < target; t++)
            {
                // Sample each settlement minute's center so repeated calendar
                // wrap points accumulate exactly as intended once.
                double sample = t + 0.5;
                int s = (int)(sample / SettlementWeather.SegmentMinutes);
                if (s != segment)
                {
                    segment = s;
                    // Frames for a segment are generated once per segment change; the state's
                    // cached current and next frames are reused when the segment matches, with
                    // generation as a fallback if either is null.
                    current = s == state.segment ? state.current : SettlementWeather.Generate(state.seed, s, calendar);
                    next = s == state.segment ? state.next : SettlementWeather.Generate(state.seed, s + 1, calendar);
                    current ??= SettlementWeather.Generate(state.seed, s, calendar);
                    next ??= SettlementWeather.Generate(state.seed, s + 1, calendar);
                }
                double stepMinute = sample - s * (double)SettlementWeather.SegmentMinutes;
                // Within each segment the weather holds the current frame until minute 210, then
                // smooth-steps to the next frame over 30 minutes, reaching it at minute 240.
                float blend = Mathf.SmoothStep(0, 1, Mathf.Clamp01((float)(stepMinute - 210.0) / 30f));
                float snow = Mathf.Lerp(current.snow, next.snow, blend);
                float rain = Mathf.Lerp(current.rain, next.rain, blend);
                // Day is 1-based to match the calendar: minutes 0 to 1439 are day 1.
                int day = (int)(t / 1440.0) + 1;
                bool winter = SettlementSeasons.At(calendar, day) == SettlementSeason.Winter;
                // Melt is much slower in winter and grows with rain. Full snow adds 0.0032 per
                // minute with no melt; with no snow or rain outside winter cover drops 0.0018 per
                // minute, so full cover clears in about 556 minutes.
                float melt = winter ? 0.00012f + rain * 0.0018f : 0.0018f + rain * 0.0015f;
                state.snowCover = Mathf.Clamp01(state.snowCover + snow * 0.0032f - melt * (1f - snow));
            }
            state.snowCoverMinute = target;
        }
    }

    /// <summary>
    /// Puts snow on ground, soil, roofs, building walls and mining deposits by swapping their
    /// material for a shared snow-capable one and setting per-renderer shape data in a property
    /// block, re-scanning once per unscaled second.
    /// </summary>
    public sealed class SnowSurface2D : MonoBehaviour
    {
        readonly System.Collections.Generic.Dictionary<Renderer, Material> replaced = new();
        readonly System.Collections.Generic.List<Renderer> obsolete = new();
        Material material;
        MaterialPropertyBlock properties;
        float nextDiscovery;

        public int SurfaceCount => replaced.Count;

        public void Configure(SettlementWeather2D weather)
        {
            material = new Material(ArtResources.Load<Shader>("Environment/VegetationWind"));
            material.SetVector("_WindShape", new Vector4(0, 1, 0, 0));
            properties = new MaterialPropertyBlock();
            Discover();
        }

        void LateUpdate()
        {
            if (Time.unscaledTime < nextDiscovery) return;
            nextDiscovery = Time.unscaledTime + 1f;
            Discover();
        }

        void Discover()
        {
            // Destroyed renderers are gathered first and removed afterwards because the dictionary
            // cannot be changed while its keys are being enumerated.
            obsolete.Clear();
            foreach (Renderer renderer in replaced.Keys)
                if (renderer == null) obsolete.Add(renderer);
            foreach (Renderer renderer in obsolete) replaced.Remove(renderer);
            foreach (Renderer renderer in FindObjectsByType<Renderer>())
            {
                if (renderer.GetComponentInParent<Canvas>() != null) continue;
                if (renderer.GetComponentInParent<VillagerSpriteAnimator2D>() != null) continue;
                Material source = renderer.sharedMaterial;
                if (source == null) continue;
                string shader = source.shader.name;
                // Renderers already on the snow material stay eligible so their property block is
                // refreshed each pass; others need one of the three default sprite shaders.
                if (source != material && shader != "Sprites/Default"
                    && shader != "Universal Render Pipeline/2D/Sprite-Lit-Default"
                    && shader != "Universal Render Pipeline/2D/Sprite-Unlit-Default") continue;
                // Shape codes used below: 0 none, 1 ground or farm soil, 2 mining deposit, 3 roof
                // with a profile whose w component is positive.
                int shape = 0;
                float bottom = 0, scaleY = 1;
                Vector4 roof = Vector4.zero;
                Vector4 bounds = Vector4.zero;
                if (renderer is TilemapRenderer terrain && renderer.sortingLayerName == "Ground")
                {
                    ProceduralTerrainRenderer generated = renderer.GetComponentInParent<ProceduralTerrainRenderer>();
                    if (generated?.UsesAuthoredSnow(terrain) ?? false) continue;
                    shape = 1;
                }
                else if (renderer is SpriteRenderer sprite && sprite.sprite != null)
                {
                    PlacedBuilding2D building = sprite.GetComponentInParent<PlacedBuilding2D>();
                    if (sprite.GetComponentInParent<FarmPlot2D>() != null)
                    { if (sprite.name == "Soil") shape = 1; }
                    else if (building != null && building.IsOperational)
                    {
                        HousingAppearance2D housing = building.GetComponent<HousingAppearance2D>();
                        roof = housing != null ? housing.SnowRoof : BuildingSnowRoof.Profile(sprite.sprite);
                        if (roof.w > 0) shape = 3;
                    }
                    else if (sprite.GetComponentInParent<MiningDeposit2D>() != null) shape = 2;
                    Bounds local = sprite.sprite.bounds;
                    // Bottom and inverse height map the sprite's vertical extent to 0..1: bounds
                    // starting at y -0.5 with height 2 give bottom -0.5 and scaleY 0.5; sizes
                    // below 0.01 are floored to avoid huge factors.
                    bottom = local.min.y;
                    scaleY = 1f / Mathf.Max(0.01f, local.size.y);
                    bounds = new Vector4(local.min.x, local.min.y,
                        1f / Mathf.Max(0.01f, local.size.x), scaleY);
                }
                SpriteRenderer wall = renderer as SpriteRenderer;
                bool roofedWall = wall != null
                    && wall.GetComponentInParent<PlacedBuilding2D>() != null
                    && VillageOcclusion2D.IsBuildingSurface(wall);
                // Building wall surfaces are kept even without a shape so they still receive the
                // roof exclusion data.
                if (shape == 0 && !roofedWall) continue;
                if (!replaced.ContainsKey(renderer))
                {
                    replaced.Add(renderer, renderer.sharedMaterial);
                    renderer.sharedMaterial = material;
                }
                // The shared block is first filled from the renderer's own block so other
                // properties already set on it are kept, then cleared after writing so nothing
                // carries over to the next renderer.
                renderer.GetPropertyBlock(properties);
                properties.SetVector("_SnowShape", new Vector4(shape, bottom, scaleY, 0));
                properties.SetVector("_SnowBounds", bounds);
                properties.SetVector("_SnowRoof", roof);
                properties.SetVector("_SnowRoofExclude",
                    renderer.GetComponentInParent<HousingAppearance2D>()?.SnowRoofExclusion ?? Vector4.zero);
                renderer.SetPropertyBlock(properties);
                properties.Clear();
            }
        }

        void OnDestroy()
        {
            // Only renderers still on the snow material get their original back before the
            // material is destroyed.
            foreach (System.Collections.Generic.KeyValuePair<Renderer, Material> pair in replaced)
                if (pair.Key != null && pair.Key.sharedMaterial == material)
                    pair.Key.sharedMaterial = pair.Value;
            if (material != null) Destroy(material);
        }
    }
}
