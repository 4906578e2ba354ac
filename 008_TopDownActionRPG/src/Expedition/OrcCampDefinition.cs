/*
 * A ScriptableObject asset describing one orc camp: its tier, id, display text, terrain seed,
 * props, barrier prefabs, prerequisite, duration, loot tables and experience rewards. The getters
 * clamp the stored values, so invalid inspector data still yields values in range. The Configure
 * methods let code fill an asset, applying the same defaults and clamps. Display strings are
 * stored as source text and translated through GameLocalization each time they are read.
 */
using System;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [CreateAssetMenu(fileName = "OrcCamp", menuName = "Top-Down RPG/Expedition/Orc Camp")]
    public sealed class OrcCampDefinition : ScriptableObject
    {
        public OrcCampTier Tier => tier;
        public string CampId => campId;
        /// <summary>
        /// Translation happens on every read, so a language change applies without rewriting the
        /// asset.
        /// </summary>
        public string DisplayName => GameLocalization.TranslateSource(displayName);
        public string ThreatLabel => GameLocalization.TranslateSource(threatLabel);
        /// <summary>
        /// Never less than 1, even if the field was serialized as 0.
        /// </summary>
        public int EnemyCopiesPerPrefab => Mathf.Max(1, enemyCopiesPerPrefab);
        /// <summary>
        /// The count depends only on the tier: RiverOutpost gives 6, AshenCamp 10 and any other
        /// tier 15. It does not depend on EnemyCopiesPerPrefab.
        /// </summary>
        public int ExpectedEnemyCount =>
            tier == OrcCampTier.RiverOutpost ? 6 : tier == OrcCampTier.AshenCamp ? 10 : 15;
        public int TerrainSeed => terrainSeed;
        public GameObject OuterBarrierPrefab => outerBarrierPrefab;
        public GameObject InnerBarrierPrefab => innerBarrierPrefab;
        /// <summary>
        /// A null array comes back as empty, so callers can loop without a null check.
        /// </summary>
        public OrcCampPropPlacement[] EnvironmentProps => environmentProps ?? Array.Empty<OrcCampPropPlacement>();
        public int EnvironmentPropCount => EnvironmentProps.Length;
        public string PrerequisiteCampId => prerequisiteCampId;
        /// <summary>
        /// ExpeditionService passes this value to CampaignSession when an expedition begins.
        /// Negative stored values read as 0.
        /// </summary>
        public int DurationDays => Mathf.Max(0, durationDays);
        public LootTableDefinition EnemyLootTable => enemyLootTable;
        public LootTableDefinition VictoryRewardTable => victoryRewardTable;
        /// <summary>
        /// A fraction from 0 to 1; a stored 1.4 reads as 1 and -0.2 reads as 0.
        /// </summary>
        public float DefeatLootRetention => Mathf.Clamp01(defeatLootRetention);
        public int VictoryExperience => Mathf.Max(0, victoryExperience);
        public int DefeatExperience => Mathf.Max(0, defeatExperience);

        public void Configure(OrcCampTier campTier, string id, string name, string threat, int enemyCopies, int seed)
        {
            tier = campTier;
            // Blank inputs get the same defaults as the field initializers.
            campId = string.IsNullOrWhiteSpace(id) ? "orc_camp" : id;
            displayName = string.IsNullOrWhiteSpace(name) ? "ORC CAMP" : name;
            threatLabel = string.IsNullOrWhiteSpace(threat) ? "THREAT I" : threat;
            enemyCopiesPerPrefab = Mathf.Max(1, enemyCopies);
            terrainSeed = seed;
        }

        public void ConfigureEnvironment(OrcCampPropPlacement[] props)
        {
            environmentProps = props ?? Array.Empty<OrcCampPropPlacement>();
        }

        public void ConfigureBarriers(GameObject outerPrefab, GameObject innerPrefab = null)
        {
            outerBarrierPrefab = outerPrefab;
            innerBarrierPrefab = innerPrefab;
        }

        public void ConfigureCampaign(
            string prerequisiteId,
            LootTableDefinition perEnemyLoot,
            LootTableDefinition victoryRewards,
            float retainedLootOnDefeat,
            int expeditionDurationDays = 1)
        {
            // A null prerequisite is stored as an empty string.
            prerequisiteCampId = prerequisiteId ?? string.Empty;
            enemyLootTable = perEnemyLoot;
            victoryRewardTable = victoryRewards;
            // Clamps are applied on write too, so the stored fields agree with the getters.
            defeatLootRetention = Mathf.Clamp01(retainedLootOnDefeat);
            durationDays = Mathf.Max(0, expeditionDurationDays);
        }

        public void ConfigureExperienceRewards(int experienceOnVictory, int experienceOnDefeat)
        {
            victoryExperience = Mathf.Max(0, experienceOnVictory);
            defeatExperience = Mathf.Max(0, experienceOnDefeat);
        }

        /// <summary>
        /// The Min and Range attributes only limit inspector input. The getters clamp again for
        /// values set through serialized data.
        /// </summary>
        [SerializeField] private OrcCampTier tier;
        [SerializeField] private string campId = "orc_camp";
        [SerializeField] private string displayName = "ORC CAMP";
        [SerializeField] private string threatLabel = "THREAT I";
        [SerializeField, Min(1)] private int enemyCopiesPerPrefab = 1;
        [SerializeField] private int terrainSeed = 241107;
        [SerializeField] private OrcCampPropPlacement[] environmentProps = Array.Empty<OrcCampPropPlacement>();
        [Header("Authored Barriers")]
        [SerializeField] private GameObject outerBarrierPrefab;
        [SerializeField] private GameObject innerBarrierPrefab;
        [Header("Campaign Progression")]
        [SerializeField] private string prerequisiteCampId = string.Empty;
        [SerializeField, Min(0)] private int durationDays = 1;
        [SerializeField] private LootTableDefinition enemyLootTable;
        [SerializeField] private LootTableDefinition victoryRewardTable;
        [SerializeField, Range(0f, 1f)] private float defeatLootRetention = 0.5f;
        [SerializeField, Min(0)] private int victoryExperience = 45;
        [SerializeField, Min(0)] private int defeatExperience = 15;
    }
}
