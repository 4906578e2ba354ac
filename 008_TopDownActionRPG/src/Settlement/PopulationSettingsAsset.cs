/*
 * Serves population rules from an asset loaded lazily on first access and cached in a static
 * field. While no asset loads, each access tries the load again and returns a shared default
 * settings object.
 */
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(menuName = "Top-Down RPG/Population rules")]
    public sealed class PopulationSettingsAsset : ScriptableObject
    {
        public PopulationRuleSettings rules = new PopulationRuleSettings();
        private static PopulationSettingsAsset configuration;
        private static PopulationRuleSettings fallback = new PopulationRuleSettings();
        public static PopulationRuleSettings Rules =>
            (configuration ?? (configuration = ArtResources.Load<PopulationSettingsAsset>(
                "Settlement/PopulationSettings")))?.rules ?? fallback;
    }
}
