/*
 * Produces deterministic settlement weather. Each campaign gets a seed hashed from its id, time is
 * cut into 240-minute segments, and each segment's frame is generated from the seed and segment
 * number, with precipitation odds set by the season. Evaluate caches the current and next frames
 * in SettlementWeatherState and blends into the next one over the last 30 minutes of each segment.
 */
using System;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class WeatherFrame
    {
        public float rain, snow, cloud, wind, direction;
        /// <summary>
        /// Direction is lerped too, so a flip from -1 to 1 passes through 0 mid-blend.
        /// </summary>
        public static WeatherFrame Blend(WeatherFrame a, WeatherFrame b, float t) => new()
        {
            rain = Mathf.Lerp(a.rain, b.rain, t), snow = Mathf.Lerp(a.snow, b.snow, t), cloud = Mathf.Lerp(a.cloud, b.cloud, t),
            wind = Mathf.Lerp(a.wind, b.wind, t), direction = Mathf.Lerp(a.direction, b.direction, t)
        };
        /// <summary>
        /// The checks run in order, so any snow above 0.08 wins over rain, and rain at 0.6 reads as
        /// heavy rain whatever the wind or cloud.
        /// </summary>
        public string Key => snow > 0.08f ? "weather.snow" : rain > 0.55f ? "weather.heavy_rain" : rain > 0.08f ? "weather.rain" : wind > 0.7f ? "weather.windy" : cloud > 0.55f ? "weather.overcast" : "weather.clear";
    }

    [Serializable]
    public sealed class SettlementWeatherState
    {
        public bool initialized;
        public int seed;
        public int segment = -1;
        public WeatherFrame current;
        public WeatherFrame next;
        public double visualSeconds;
        public bool snowCoverInitialized;
        public float snowCover;
        public double snowCoverMinute;
        public void Normalize(string campaignId)
        {
            if (!initialized)
            {
                unchecked
                {
                    // Computes 32-bit FNV-1a over the campaign id plus a suffix, masked to a
                    // non-negative int; a null id hashes as world. This runs only while
                    // initialized is false, so a serialized seed is kept across loads.
                    uint hash = 2166136261u; string id = (campaignId ?? "world") + ":weather";
                    foreach (char c in id) hash = (hash ^ c) * 16777619u;
                    seed = (int)hash & 0x7fffffff;
                }
                initialized = true; segment = -1;
            }
            if (!double.IsFinite(visualSeconds) || visualSeconds < 0) visualSeconds = 0;
            if (!float.IsFinite(snowCover)) snowCover = 0f;
            snowCover = Mathf.Clamp01(snowCover);
            if (!double.IsFinite(snowCoverMinute) || snowCoverMinute < 0) snowCoverMinute = 0;
        }
    }

    public static class SettlementWeather
    {
        public const int SegmentMinutes = 240;
        public static WeatherFrame Evaluate(SettlementWeatherState state, SettlementState calendar, double minute)
        {
            // Minute 465 falls in segment 1, since 465 / 240 truncates to 1.
            int segment = Math.Max(0, (int)(minute / SegmentMinutes));
            if (state.segment != segment || state.current == null || state.next == null)
            {
                // Moving forward exactly one segment promotes the cached next frame, so the
                // blended end of one segment matches the start of the next. Any other jump
                // regenerates both frames.
                state.current = state.segment + 1 == segment && state.next != null ? state.next : Generate(state.seed, segment, calendar);
                state.next = Generate(state.seed, segment + 1, calendar);
                state.segment = segment;
            }
            // t stays 0 until minute 210 of the segment and reaches 1 at 240. For example, minute
            // 465 is 225 minutes in, giving 0.5, which SmoothStep keeps at 0.5.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(minute - segment * SegmentMinutes - 210) / 30f));
            return WeatherFrame.Blend(state.current, state.next, t);
        }
        public static WeatherFrame Generate(int seed, int segment, SettlementState calendar)
        {
            // The same seed and segment always give the same frame.
            System.Random random = new(seed ^ (segment * 73856093));
            float draw = (float)random.NextDouble();
            // segment / 6 + 1 groups six 240-minute segments (1440 minutes) under one season
            // lookup.
            SettlementSeason season = SettlementSeasons.At(calendar, segment / 6 + 1);
            float chance = season == SettlementSeason.Winter ? 0.43f : season == SettlementSeason.Summer ? 0.2f : 0.35f;
            // Precipitation occurs with chance 0.43 in winter, 0.2 in summer and 0.35 otherwise,
            // at strength 0.25 to 0.95. In winter it falls as snow, and wet segments get 0.85
            // cloud.
            float wet = draw < chance ? 0.25f + (float)random.NextDouble() * 0.7f : 0;
            return new WeatherFrame { rain = season == SettlementSeason.Winter ? 0 : wet, snow = season == SettlementSeason.Winter ? wet : 0,
                cloud = wet > 0 ? 0.85f : (float)random.NextDouble() * 0.75f, wind = .1f + (float)random.NextDouble() * .85f, direction = random.Next(2) == 0 ? -1 : 1 };
        }
    }
}
