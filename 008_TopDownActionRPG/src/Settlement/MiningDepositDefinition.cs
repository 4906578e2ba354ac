/*
 * Holds the tuning for one kind of mining deposit, either authored as an asset or filled in by
 * Configure, and exposes it through getters that clamp out-of-range values. MiningDeposit2D reads
 * the id, sprite, collider shape, output item and yield range from it. The clamps in both the
 * getters and Configure keep the yield minimum at 1 or more and the maximum no smaller than the
 * minimum.
 */
using UnityEngine;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Defines a stable, reusable mineral deposit (e.g. surface stone) with a single standing sprite.
    /// </summary>
    [CreateAssetMenu(
        fileName = "MiningDeposit",
        menuName = "Top-Down RPG/Settlement/Mining Deposit")]
    public sealed class MiningDepositDefinition : ScriptableObject
    {
        /// <summary>
        /// Used in designation ids, and compared against a specific id to count player stone
        /// mining.
        /// </summary>
        [SerializeField]
        string depositId;

        [SerializeField]
        string displayName;

        /// <summary>
        /// The Range attribute only limits the inspector; MinimumMinerLevel clamps to 1 to 4 again.
        /// </summary>
        [SerializeField, Range(1, 4)]
        int minimumLaborLevel = 1;

        [SerializeField]
        Sprite standingSprite;

        [SerializeField]
        ItemDefinition outputItem;

        [SerializeField, Min(0.1f)]
        float workDurationMinutes = 60f;

        [SerializeField, Min(1)]
        int minimumYield = 1;

        [SerializeField, Min(1)]
        int maximumYield = 2;

        [SerializeField]
        int workPriority = 55;

        [SerializeField]
        Vector2 colliderSize = new Vector2(0.7f, 0.5f);

        [SerializeField]
        Vector2 colliderOffset = new Vector2(0f, 0.25f);

        public int MinimumMinerLevel => Mathf.Clamp(minimumLaborLevel, 1, 4);
        public string DepositId => depositId;
        /// <summary>
        /// A blank display name falls back to the asset's name before translation.
        /// </summary>
        public string DisplayName => GameLocalization.TranslateSource(string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public Sprite StandingSprite => standingSprite;
        public ItemDefinition OutputItem => outputItem;
        public float WorkDurationMinutes => Mathf.Max(0.1f, workDurationMinutes);
        public int MinimumYield => Mathf.Max(1, minimumYield);
        /// <summary>
        /// Example: minimum 3 and maximum 2 give a maximum of 3, so the yield range is never
        /// inverted.
        /// </summary>
        public int MaximumYield => Mathf.Max(MinimumYield, maximumYield);
        public int WorkPriority => workPriority;
        public Vector2 ColliderSize => colliderSize;
        public Vector2 ColliderOffset => colliderOffset;

        /// <summary>
        /// Configures the definition from code when no asset is supplied.
        /// </summary>
        public void Configure(
            string stableId,
            string depositDisplayName,
            Sprite sprite,
            ItemDefinition item,
            float durationMinutes,
            int minYield,
            int maxYield,
            int priority,
            Vector2 collisionSize,
            Vector2 collisionOffset)
        {
            depositId = stableId;
            displayName = depositDisplayName;
            standingSprite = sprite;
            outputItem = item;
            // Applies the same clamps as the getters. For example, minYield 0 and maxYield -3 are
            // stored as 1 and 1.
            workDurationMinutes = Mathf.Max(0.1f, durationMinutes);
            minimumYield = Mathf.Max(1, minYield);
            maximumYield = Mathf.Max(minimumYield, maxYield);
            workPriority = priority;
            colliderSize = collisionSize;
            colliderOffset = collisionOffset;
        }
    }
}
