namespace TopDownActionRPG.Settlement
{
    /// <summary>Editable central settings and metadata for resident mood events.</summary>
    [UnityEngine.CreateAssetMenu(menuName = "Settlement/Resident Mood Settings")]
    public sealed class MoodSettingsAsset : UnityEngine.ScriptableObject
    {
        public const string ResourcePath = "Settlement/MoodSettings";
        /// <summary>
        /// Public and preinitialized, so a new asset has editable rules instead of null.
        /// </summary>
        public Mood.MoodSettings rules = new Mood.MoodSettings();
    }
}
