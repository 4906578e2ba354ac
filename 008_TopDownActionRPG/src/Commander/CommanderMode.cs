using TopDownActionRPG.GameSave;

namespace TopDownActionRPG.Commander
{
    /// <summary>
    /// Central policy for the colony-command mode.
    /// </summary>
    public static class CommanderMode
    {
        /// <summary>
        /// True while commander mode is active.
        /// </summary>
        public static bool Enabled => true;

        /// <summary>Preference key selecting the active commander slot.</summary>
        public const string SavePreference = "campaign.commander.0.5.38.activeSaveSlot";

        /// <summary>Directory containing commander saves for this persistent data path.</summary>
        public static string SaveDirectory => SnapshotBuildIdentity.SaveDirectory;
    }
}
