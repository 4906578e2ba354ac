/*
 * Keeps the player's display, quality, audio, toggle and language settings in static fields,
 * pushes them into Unity's Screen, QualitySettings and AudioListener, and stores them in
 * PlayerPrefs. LoadPreferencesAndApply runs before the first scene loads: it reads PlayerPrefs
 * into a GameSettingsSaveData and hands it to Apply, which clamps values, sets the fields and
 * engine state and marks the class initialized. Setters call EnsureInitialized first and then
 * SavePreferences, which rewrites every key from current state. Capture and NormalizeOrCapture
 * build or clean the GameSettingsSaveData objects that travel with saves.
 */
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.GameSave
{
    /// <summary>
    /// Applies user-facing runtime settings using Unity Display/Audio/Quality APIs.
    /// No managed Win32/Kernel/User32 calls are used.
    /// </summary>
    public static class GameSettingsState
    {
        /// <summary>
        /// Windowed mode always requests this size, whatever the monitor's resolution.
        /// </summary>
        private const int PreferredWindowWidth = 1920;
        private const int PreferredWindowHeight = 1080;
        /// <summary>
        /// A stored version below this, including an absent key read as 0, makes startup ignore the
        /// stored fullscreen flag and start windowed. For example, a stored 1 is below 2, so
        /// fullscreen is forced false and the version is then written as 2.
        /// </summary>
        private const int DisplayDefaultsVersion = 2;
        private const string FullscreenKey = "game_settings.fullscreen";
        private const string DisplayDefaultsVersionKey = "game_settings.display_defaults_version";
        private const string QualityKey = "game_settings.quality";
        private const string VSyncKey = "game_settings.vsync";
        private const string MasterVolumeKey = "game_settings.master_volume";
        private const string MuteKey = "game_settings.mute";
        /// <summary>
        /// The cloud and chatter keys store a disabled flag, so 1 means off and an absent key (read
        /// as 0) means on.
        /// </summary>
        private const string CloudKey = "game_settings.cloud_shadows_disabled";
        private const string ChatterKey = "game_settings.villager_chatter_disabled";
        private const string LanguageKey = "game_settings.language";

        /// <summary>
        /// Holds the unmuted level; while muted, AudioListener.volume is 0 but this value is kept,
        /// so unmuting restores it.
        /// </summary>
        private static float masterVolume = 1f;
        private static bool muted;
        public static float MasterVolume => masterVolume;
        public static bool Muted => muted;
        private static bool weatherEffectsEnabled = true;
        public static bool WeatherEffectsEnabled
        {
            get
            {
                // Until Apply has run, the getter reads PlayerPrefs directly, so code running
                // early in startup still sees the stored choice.
                if (!initialized) return PlayerPrefs.GetInt("game_settings.weather_disabled", 0) == 0;
                return weatherEffectsEnabled;
            }
        }
        private static float environmentVolume = 0.7f;
        public static float EnvironmentVolume
        {
            get
            {
                if (!initialized) return PlayerPrefs.GetFloat("game_settings.environment_volume", 0.7f);
                return environmentVolume;
            }
        }
        public static void SetWeatherEffects(bool enabled)
        {
            // Loads stored preferences first, so a later first load cannot overwrite this change
            // and SavePreferences writes the other settings from loaded values rather than field
            // defaults.
            EnsureInitialized();
            weatherEffectsEnabled = enabled;
            SavePreferences();
        }
        public static void SetEnvironmentVolume(float volume)
        {
            EnsureInitialized();
            environmentVolume = Mathf.Clamp01(volume);
            SavePreferences();
        }
        private static bool cloudShadowsEnabled = true;
        public static bool CloudShadowsEnabled
        {
            get
            {
                if (!initialized)
                    return PlayerPrefs.GetInt(CloudKey, 0) == 0;
                return cloudShadowsEnabled;
            }
        }
        public static void SetCloudShadows(bool enabled)
        {
            EnsureInitialized();
            cloudShadowsEnabled = enabled;
            SavePreferences();
        }
        private static bool villagerChatterEnabled = true;
        public static bool VillagerChatterEnabled
        {
            get
            {
                if (!initialized)
                    return PlayerPrefs.GetInt(ChatterKey, 0) == 0;
                return villagerChatterEnabled;
            }
        }
        public static void SetVillagerChatter(bool enabled)
        {
            EnsureInitialized();
            villagerChatterEnabled = enabled;
            SavePreferences();
        }
        public static void SetLanguage(GameLanguage language)
        {
            EnsureInitialized();
            // SavePreferences afterwards stores GameLocalization.CurrentCode, so the language that
            // SetLanguage actually chose is what gets persisted.
            GameLocalization.SetLanguage(language, true);
            SavePreferences();
        }

        /// <summary>
        /// Set only inside Apply.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Limits the write-failure warning to once per process.
        /// </summary>
        private static bool preferenceWriteWarningShown;

        private static void EnsureInitialized()
        {
            if (!initialized)
                LoadPreferencesAndApply();
        }

        /// <summary>
        /// The stored settings, the language among them, take effect when the player starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void LoadPreferencesAndApply()
        {
            // A key absent or older than the defaults version means stored fullscreen data
            // predates the current display defaults.
            bool migrateLegacyFullscreen = PlayerPrefs.GetInt(DisplayDefaultsVersionKey, 0) < DisplayDefaultsVersion;
            // Passes false for persistPreferences, so loading does not immediately write the same
            // values back.
            Apply(new GameSettingsSaveData
            {
                initialized = true,
                fullscreen = !migrateLegacyFullscreen && PlayerPrefs.GetInt(FullscreenKey, 0) != 0,
                qualityLevel = PlayerPrefs.GetInt(QualityKey, QualitySettings.GetQualityLevel()),
                vSyncCount = PlayerPrefs.GetInt(VSyncKey, QualitySettings.vSyncCount > 0 ? 1 : 0),
                masterVolume = PlayerPrefs.GetFloat(MasterVolumeKey, initialized ? masterVolume : AudioListener.volume),
                muted = PlayerPrefs.GetInt(MuteKey, 0) != 0,
                villagerChatterDisabled = PlayerPrefs.GetInt(ChatterKey, 0) != 0,
                cloudShadowsDisabled = PlayerPrefs.GetInt(CloudKey, 0) != 0,
                weatherEffectsDisabled = PlayerPrefs.GetInt("game_settings.weather_disabled", 0) != 0,
                environmentVolume = PlayerPrefs.GetFloat("game_settings.environment_volume", 0.7f),
                language = PlayerPrefs.GetString(LanguageKey, GameLocalization.CurrentCode)
            }, false);
            // Persists the forced windowed mode and the new version, so the migration happens only
            // once.
            if (migrateLegacyFullscreen)
                SavePreferences(false);
        }

        public static void Apply(GameSettingsSaveData settings, bool persistPreferences = true)
        {
            // A null or uninitialized object changes nothing.
            if (settings == null || !settings.initialized)
                return;
            string[] qualityNames = QualitySettings.names;
            // Clamps to the levels the project defines. With three levels, a stored 5 becomes 2.
            // With no level names, the current level is kept.
            int quality = qualityNames != null && qualityNames.Length > 0
                ? Mathf.Clamp(settings.qualityLevel, 0, qualityNames.Length - 1)
                : QualitySettings.GetQualityLevel();
            // Set before SetLanguage and the engine calls, so getters reached from them read the
            // fields rather than PlayerPrefs.
            initialized = true;
            masterVolume = Mathf.Clamp01(settings.masterVolume);
            muted = settings.muted;
            villagerChatterEnabled = !settings.villagerChatterDisabled;
            cloudShadowsEnabled = !settings.cloudShadowsDisabled;
            weatherEffectsEnabled = !settings.weatherEffectsDisabled;
            environmentVolume = Mathf.Clamp01(settings.environmentVolume);
            // A blank language falls back to the current one and is written back into the caller's
            // object.
            settings.language = string.IsNullOrWhiteSpace(settings.language) ? GameLocalization.CurrentCode : settings.language;
            GameLocalization.SetLanguage(GameLocalization.FromCode(settings.language), true);
            ApplyDisplayMode(settings.fullscreen);
            if (qualityNames != null && qualityNames.Length > 0)
                QualitySettings.SetQualityLevel(quality, true);
            // Vsync is reduced to on or off: a stored 2 becomes 1.
            QualitySettings.vSyncCount = settings.vSyncCount > 0 ? 1 : 0;
            AudioListener.volume = muted ? 0f : masterVolume;
            if (persistPreferences)
                SavePreferences(settings.fullscreen);
        }

        /// <summary>
        /// Replaces only master volume and mute, and the display mode when fullscreen is given, as
        /// a change of Screen.fullScreen shows only after the frame. Quality, vsync, toggles and
        /// language are taken from the current state.
        /// </summary>
        public static void ApplyCurrentRuntimeSettings(
            float configuredMasterVolume,
            bool configuredMute,
            bool persistPreferences = true,
            bool? fullscreen = null)
        {
            // The toggles and environment volume go through the public getters, so before
            // initialization they come from PlayerPrefs rather than field defaults.
            Apply(new GameSettingsSaveData
            {
                initialized = true,
                fullscreen = fullscreen ?? Screen.fullScreen,
                qualityLevel = QualitySettings.GetQualityLevel(),
                vSyncCount = QualitySettings.vSyncCount > 0 ? 1 : 0,
                masterVolume = configuredMasterVolume,
                muted = configuredMute,
                villagerChatterDisabled = !VillagerChatterEnabled,
                cloudShadowsDisabled = !CloudShadowsEnabled,
                weatherEffectsDisabled = !WeatherEffectsEnabled,
                environmentVolume = EnvironmentVolume,
                language = GameLocalization.CurrentCode
            }, persistPreferences);
        }

        public static GameSettingsSaveData Capture()
        {
            // Loads stored preferences first, so an early capture returns them and not field
            // defaults.
            if (!initialized)
                LoadPreferencesAndApply();
            return new GameSettingsSaveData
            {
                initialized = true,
                fullscreen = Screen.fullScreen,
                qualityLevel = QualitySettings.GetQualityLevel(),
                vSyncCount = QualitySettings.vSyncCount > 0 ? 1 : 0,
                masterVolume = masterVolume,
                muted = muted,
                villagerChatterDisabled = !VillagerChatterEnabled,
                cloudShadowsDisabled = !CloudShadowsEnabled,
                weatherEffectsDisabled = !WeatherEffectsEnabled,
                environmentVolume = EnvironmentVolume,
                language = GameLocalization.CurrentCode
            };
        }

        /// <summary>
        /// Mutates and returns the given object without applying anything. Quality level and
        /// environment volume are left as they are; Apply clamps them when the data is used.
        /// </summary>
        public static GameSettingsSaveData NormalizeOrCapture(GameSettingsSaveData settings)
        {
            if (settings == null || !settings.initialized)
                return Capture();
            settings.masterVolume = Mathf.Clamp01(settings.masterVolume);
            settings.vSyncCount = settings.vSyncCount > 0 ? 1 : 0;
            // Round-trips the code through FromCode and ToCode, so any code is rewritten in
            // GameLocalization's own form.
            settings.language = string.IsNullOrWhiteSpace(settings.language) ? GameLocalization.CurrentCode : GameLocalization.ToCode(GameLocalization.FromCode(settings.language));
            settings.initialized = true;
            return settings;
        }

        /// <summary>
        /// Writes every setting at once. Quality and vsync are read back from QualitySettings, so
        /// they match what Apply set. A given fullscreen value replaces Screen.fullScreen for a
        /// change not yet visible.
        /// </summary>
        private static void SavePreferences(bool? fullscreen = null)
        {
            try
            {
                PlayerPrefs.SetInt(FullscreenKey, (fullscreen ?? Screen.fullScreen) ? 1 : 0);
                // Stamps the current defaults version, so a stored fullscreen flag is trusted on
                // the next start.
                PlayerPrefs.SetInt(DisplayDefaultsVersionKey, DisplayDefaultsVersion);
                PlayerPrefs.SetInt(ChatterKey, villagerChatterEnabled ? 0 : 1);
                PlayerPrefs.SetInt(CloudKey, cloudShadowsEnabled ? 0 : 1);
                PlayerPrefs.SetInt("game_settings.weather_disabled", weatherEffectsEnabled ? 0 : 1);
                PlayerPrefs.SetFloat("game_settings.environment_volume", environmentVolume);
                PlayerPrefs.SetInt(QualityKey, QualitySettings.GetQualityLevel());
                PlayerPrefs.SetInt(VSyncKey, QualitySettings.vSyncCount > 0 ? 1 : 0);
                PlayerPrefs.SetFloat(MasterVolumeKey, masterVolume);
                PlayerPrefs.SetInt(MuteKey, muted ? 1 : 0);
                PlayerPrefs.SetString(LanguageKey, GameLocalization.CurrentCode);
                // Flushes the values to storage now rather than at quit.
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException)
            {
                if (!preferenceWriteWarningShown)
                    Debug.LogWarning("Local settings could not be saved. Current-session settings remain active.");
                // The in-memory settings stay applied even when storage fails.
                preferenceWriteWarningShown = true;
            }
        }

        private static void ApplyDisplayMode(bool fullscreen)
        {
            if (!fullscreen)
            {
                Screen.SetResolution(PreferredWindowWidth, PreferredWindowHeight, FullScreenMode.Windowed);
                return;
            }
            // Fullscreen uses the monitor's current resolution with FullScreenWindow. Mathf.Max
            // keeps a reported zero dimension from reaching SetResolution.
            Resolution monitorResolution = Screen.currentResolution;
            Screen.SetResolution(
                Mathf.Max(1, monitorResolution.width),
                Mathf.Max(1, monitorResolution.height),
                FullScreenMode.FullScreenWindow);
        }
    }
}
