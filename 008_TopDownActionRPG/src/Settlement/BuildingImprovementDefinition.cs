/*
 * Authored data for one improvement a structure can receive: its research gate, localized title
 * key, labor tier and minutes, material costs, and the bed and heating values a placed building
 * reports once improved.
 */
using System;
using TopDownActionRPG.Items;
using UnityEngine;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement {
    [CreateAssetMenu(menuName = "Top-Down RPG/Settlement/Building Improvement")]
    public sealed class BuildingImprovementDefinition : ScriptableObject {
        public BuildingImprovementDefinition next;
        public string researchId;
        public string titleKey;
        /// <summary>
        /// Looked up by key through the localization table on every read.
        /// </summary>
        public string Title => GameLocalization.Get(titleKey);
        public string effectKey;
        [Range(1, 3)] public int minimumLaborLevel = 1;
        public ItemAmount[] costs = Array.Empty<ItemAmount>();
        public float laborMinutes = 360f;
        public int extraBeds;
        public float heatingMultiplier = 1f;
        public Sprite exterior;
        public ProductionFacilityDefinition facility;
    }
}
