using System;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.GameSave
{
    /// <summary>
    /// The payload of one save file, written and read by CampaignSaveRepository through
    /// JsonUtility. The checksum is blank inside the hashed payload; the envelope carries it.
    /// </summary>
    [Serializable]
    public sealed class CampaignSaveDocument
    {
        public CampaignSaveMetadata metadata;
        public CampaignState campaign;
        public GameSettingsSaveData settings;
        public string checksum;
    }

    /// <summary>
    /// What the save library and start menu show about a slot without reading the campaign. Times
    /// are Unix seconds.
    /// </summary>
    [Serializable]
    public sealed class CampaignSaveMetadata
    {
        public int schemaVersion;
        public bool sandboxMode;
        public int slot;
        public string saveId;
        public string campaignId;
        public long stateRevision;
        public long createdUtc;
        public long updatedUtc;
        public double playTimeSeconds;
        public string gameVersion;
        public string sceneName;
        public int currentDay;
    }
}
