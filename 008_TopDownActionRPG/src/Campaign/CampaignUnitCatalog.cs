/*
 * Editor-created asset listing the unit archetypes, the recruit choices and the injury rules. Its
 * accessors clamp the inspector values, so out-of-range data still yields usable thresholds and
 * recovery days.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    [CreateAssetMenu(menuName = "Top-Down RPG/Campaign/Unit Catalog",
        fileName = "CampaignUnitCatalog")]
    public sealed class CampaignUnitCatalog : ScriptableObject
    {
        [SerializeField] private CampaignUnitArchetypeDefinition[] units =
            Array.Empty<CampaignUnitArchetypeDefinition>();
        [SerializeField] private CampaignUnitArchetypeDefinition defaultRecruit;
        [SerializeField] private CampaignUnitArchetypeDefinition[] recruitOptions =
            Array.Empty<CampaignUnitArchetypeDefinition>();

        [Header("Injury Rules")]
        [SerializeField, Range(0.1f, 0.9f)] private float lightInjuryHealthThreshold = 0.5f;
        [SerializeField, Range(0.1f, 1f)] private float lightInjuryDeploymentHealth = 0.5f;
        [SerializeField, Min(1)] private int lightInjuryRecoveryDays = 1;
        [SerializeField, Min(1)] private int severeInjuryRecoveryDays = 2;

        public IReadOnlyList<CampaignUnitArchetypeDefinition> Units => units;
        public CampaignUnitArchetypeDefinition DefaultRecruit => defaultRecruit;
        /// <summary>
        /// Uses the authored recruit options when there are any. Otherwise it falls back to a
        /// one-item array with the default recruit, or an empty list when that is also unset.
        /// </summary>
        public IReadOnlyList<CampaignUnitArchetypeDefinition> RecruitOptions =>
            recruitOptions != null && recruitOptions.Length > 0
                ? recruitOptions
                : defaultRecruit != null
                    ? new[] { defaultRecruit }
                    : Array.Empty<CampaignUnitArchetypeDefinition>();

        /// <summary>
        /// These repeat the inspector ranges, so a value that bypasses the Range attributes is
        /// still held to 0.1–0.9 and 0.1–1, and both recovery times are at least one day.
        /// </summary>
        public float LightInjuryHealthThreshold =>
            Mathf.Clamp(lightInjuryHealthThreshold, 0.1f, 0.9f);
        public float LightInjuryDeploymentHealth =>
            Mathf.Clamp(lightInjuryDeploymentHealth, 0.1f, 1f);
        public int LightInjuryRecoveryDays => Mathf.Max(1, lightInjuryRecoveryDays);
        public int SevereInjuryRecoveryDays => Mathf.Max(1, severeInjuryRecoveryDays);
    }
}
