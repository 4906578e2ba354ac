using System;

namespace TopDownActionRPG.GameSave
{
    /// <summary>
    /// User settings as GameSettingsState captures and applies them, and as a save carries them.
    /// An uninitialized instance is ignored by Apply.
    /// </summary>
    [Serializable]
    public sealed class GameSettingsSaveData
    {
        public bool initialized;
        public bool fullscreen;
        public int qualityLevel;
        public int vSyncCount;
        public float masterVolume;
        public bool muted;
        public bool villagerChatterDisabled;
        public bool cloudShadowsDisabled;
        public bool weatherEffectsDisabled;
        public float environmentVolume;
        public string language;
    }
}
