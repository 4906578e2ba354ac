/*
 * Describes one crop as editor data: its seed and produce items, growth and withered sprite
 * sequences, watering pace, yield range and seasons. Each numeric getter clamps its raw field
 * again, so a value stored below its minimum still reads as valid. Configure sets most of the same
 * fields from code with the same clamps. The sprite getters clamp the stage index, and RollYield
 * draws a count from the clamped yield range.
 */
using System;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [CreateAssetMenu(fileName = "CropDefinition", menuName = "Top-Down RPG/Farming/Crop Definition")]
    public sealed class CropDefinition : ScriptableObject
    {
        [SerializeField] [Range(1, 4)] private int minimumLaborLevel = 1;
        [SerializeField] private string cropId;
        [SerializeField] private string displayName;
        [SerializeField] private ItemDefinition seedItem;
        [SerializeField] private ItemDefinition produceItem;
        [SerializeField] private Sprite[] growthSprites = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] witheredSprites = Array.Empty<Sprite>();
        [SerializeField] [Min(1)] private int wateredDaysPerStage = 1;
        [SerializeField] [Min(1)] private int minimumYield = 1;
        [SerializeField] [Min(1)] private int maximumYield = 3;
        [SerializeField] [Min(1)] private int seedYield = 1;
        [SerializeField] [Min(1)] private int fullWetDays = 5;
        [SerializeField] private bool survivesWinter;
        [SerializeField] private SettlementSeason sowingSeason;
        [SerializeField] private SettlementSeason harvestSeason = SettlementSeason.Autumn;

        public int MinimumFarmerLevel => Mathf.Clamp(minimumLaborLevel, 1, 4);
        public SettlementSeason SowingSeason => sowingSeason;
        public SettlementSeason HarvestSeason => harvestSeason;
        public int FullWetDays => Mathf.Max(1, fullWetDays);
        public bool SurvivesWinter => survivesWinter;

        public string CropId => cropId;
        /// <summary>
        /// Falls back to the asset's own name when no display name is set, then translates
        /// whichever text was chosen.
        /// </summary>
        public string DisplayName => Localization.GameLocalization.TranslateSource(
            string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public ItemDefinition SeedItem => seedItem;
        public ItemDefinition ProduceItem => produceItem;
        /// <summary>
        /// The number of growth stages is the number of growth sprites, and zero when there are
        /// none.
        /// </summary>
        public int GrowthStageCount => growthSprites?.Length ?? 0;
        public int WateredDaysPerStage => Mathf.Max(1, wateredDaysPerStage);
        public int MinimumYield => Mathf.Max(1, minimumYield);
        /// <summary>
        /// Never below the minimum: with a minimum of 3 and a maximum of 2, both read as 3.
        /// </summary>
        public int MaximumYield => Mathf.Max(MinimumYield, maximumYield);
        public int SeedYield => Mathf.Max(1, seedYield);
        public int GrowthDays => FullWetDays;
        /// <summary>
        /// With a minimum of 1 and a maximum of 3, this gives 2.0.
        /// </summary>
        public float AverageYield => (MinimumYield + MaximumYield) * 0.5f;

        public Sprite GetGrowthSprite(int stage)
        {
            if (growthSprites == null || growthSprites.Length == 0)
            {
                return null;
            }

            // Out-of-range stages clamp to the ends: stage 7 with 4 sprites returns index 3, and a
            // negative stage returns the first sprite.
            return growthSprites[Mathf.Clamp(stage, 0, growthSprites.Length - 1)];
        }

        public Sprite GetWitheredSprite(int stage)
        {
            if (witheredSprites == null || witheredSprites.Length == 0)
            {
                return null;
            }

            // Offset by one, so stages 0 and 1 both show the first withered sprite and stage 3
            // shows index 2.
            var index = Mathf.Clamp(stage - 1, 0, witheredSprites.Length - 1);
            return witheredSprites[index];
        }

        /// <summary>
        /// The integer overload of Random.Range excludes its upper bound, so the +1 makes
        /// MaximumYield reachable: 1 to 3 rolls 1, 2 or 3.
        /// </summary>
        public int RollYield() => UnityEngine.Random.Range(MinimumYield, MaximumYield + 1);

        /// <summary>
        /// Leaves the labor level and both seasons unchanged.
        /// </summary>
        public void Configure(
            string stableId,
            string cropDisplayName,
            ItemDefinition seeds,
            ItemDefinition produce,
            Sprite[] growth,
            Sprite[] withered,
            int daysPerStage,
            int yieldMinimum,
            int yieldMaximum,
            int harvestedSeedQuantity = 2,
            int seasonalWetDays = 5,
            bool canSurviveWinter = false)
        {
            fullWetDays = Mathf.Max(1, seasonalWetDays);
            survivesWinter = canSurviveWinter;
            cropId = stableId;
            displayName = cropDisplayName;
            seedItem = seeds;
            produceItem = produce;
            growthSprites = growth ?? Array.Empty<Sprite>();
            witheredSprites = withered ?? Array.Empty<Sprite>();
            wateredDaysPerStage = Mathf.Max(1, daysPerStage);
            minimumYield = Mathf.Max(1, yieldMinimum);
            // Compares against the already clamped minimum, so the maximum is at least 1.
            maximumYield = Mathf.Max(minimumYield, yieldMaximum);
            seedYield = Mathf.Max(1, harvestedSeedQuantity);
        }
    }
}
