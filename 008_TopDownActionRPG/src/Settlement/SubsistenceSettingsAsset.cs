/*
 * Exposes the wild-food balance rules through one static lookup, backed by an optional
 * ScriptableObject asset, with built-in defaults when that asset is absent.
 */
using UnityEngine;
using TopDownActionRPG.Food;
using TopDownActionRPG.Presentation;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(menuName = "Top-Down RPG/Wild food balance")]
    /// <summary>Tunable food acquisition rules without recompiling input systems.</summary>
    public sealed class SubsistenceSettingsAsset : ScriptableObject
    {
        public WildFoodBalance rules = new WildFoodBalance();
        private static readonly WildFoodBalance fallback = new WildFoodBalance();
        private static SubsistenceSettingsAsset configuration;
        public static WildFoodBalance Rules
        {
            get
            {
                // Only a successful load is cached, so while the asset cannot be found each access
                // retries the load and returns the shared fallback rules.
                var asset = configuration ?? (configuration = ArtResources.Load<SubsistenceSettingsAsset>("Settlement/SubsistenceSettings"));
                return asset?.rules ?? fallback;
            }
        }
    }
}
