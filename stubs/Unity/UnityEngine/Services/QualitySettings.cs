// Stand-in for Unity's QualitySettings: Unity's default quality levels, the highest in use.
namespace UnityEngine
{
    public static class QualitySettings
    {
        private static readonly string[] levels = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int level = levels.Length - 1;

        public static string[] names => (string[])levels.Clone();
        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored here. In Unity, false defers costly changes such as
        /// anti-aliasing.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, levels.Length - 1);
    }
}
