/*
 * Plays two generated looping noise clips, rain and wind, at volumes that follow the current
 * weather. Configure builds both clips and starts two silent non-spatial looping sources. Update
 * eases each volume toward its weather intensity times the environment volume, reduced while the
 * world map is open or time is paused. OnDestroy removes the sources and the generated clips.
 */
using TopDownActionRPG.GameSave;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public sealed class WeatherAudio2D : MonoBehaviour
    {
        private AudioSource rain, wind;
        private AudioClip rainClip, windClip;
        private SettlementWeather2D weather;
        public float RainVolume => rain != null ? rain.volume : 0f;

        public void Configure(SettlementWeather2D source)
        {
            weather = source;
            rainClip = Noise("Soft Rain", false);
            windClip = Noise("Low Wind", true);
            rain = Add(rainClip);
            wind = Add(windClip);
        }
        private AudioSource Add(AudioClip clip)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = 0f;
            source.spatialBlend = 0f;
            source.priority = 220;
            source.Play();
            return source;
        }
        private static AudioClip Noise(string name, bool low)
        {
            // stored is 176400 samples, which is 8 s at 22050 Hz. crossfade is the number of
            // samples blended at the loop seam.
            const int crossfade = 2048;
            const int stored = 176400;
            const int rate = 22050;
            // Fixed seeds make each clip identical on every run.
            System.Random random = new System.Random(low ? 3021 : 6119);
            float[] buffer = new float[stored];
            float state = 0f;
            // The loop runs twice the stored length and keeps only the second half, so the filter
            // has settled before any sample is kept.
            for (int i = 0; i < stored * 2; i++)
            {
                float white = (float)random.NextDouble() * 2f - 1f;
                // This is a one-pole low-pass filter. The 0.025 coefficient makes the wind far
                // darker than the rain at 0.5, and the gains 2 and 0.42 then rebalance the levels.
                state += (white - state) * (low ? 0.025f : 0.5f);
                if (i >= stored) buffer[i - stored] = state * (low ? 2f : 0.42f);
            }
            // The last 2048 samples fade toward the first 2048, so the tail ends where the clip's
            // start continues.
            for (int i = 0; i < crossfade; i++)
                buffer[stored - crossfade + i] = Mathf.Lerp(buffer[stored - crossfade + i], buffer[i], i / (float)crossfade);
            // The first 2048 samples are dropped because they now live in the blended tail. That
            // leaves 174352 samples, about 7.9 s, which loop without a jump.
            AudioClip result = AudioClip.Create(name, stored - crossfade, 1, rate, false);
            float[] data = new float[stored - crossfade];
            System.Array.Copy(buffer, crossfade, data, 0, data.Length);
            result.SetData(data, 0);
            return result;
        }
        private void Update()
        {
            if (weather == null) return;
            // With environment volume 1, an open map alone gives 0.12 and a pause alone gives 0.4.
            float scale = GameSettingsState.EnvironmentVolume * (WorldMap.WorldMapController2D.IsOpen ? .12f : 1f) * (Time.timeScale == 0f ? .4f : 1f);
            // Volume moves 0.20 per unscaled second, so it keeps fading while paused. With rain 1
            // and scale 1, the target is 0.30, reached from silence in 1.5 s.
            rain.volume = Mathf.MoveTowards(rain.volume, weather.Current.rain * .30f * scale, Time.unscaledDeltaTime * .20f);
            wind.volume = Mathf.MoveTowards(wind.volume, weather.Current.wind * .20f * scale, Time.unscaledDeltaTime * .20f);
        }
        private void OnDestroy()
        {
            if (rain != null) Destroy(rain);
            if (wind != null) Destroy(wind);
            if (rainClip != null) Destroy(rainClip);
            if (windClip != null) Destroy(windClip);
        }
    }
}
