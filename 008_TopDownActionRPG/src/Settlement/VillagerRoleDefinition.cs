/*
 * Defines a villager role as an asset: the work types it may perform and a work duration
 * multiplier. The getters floor the multiplier at 0.1 and fall back to the asset's name when the
 * display name is blank. Configure fills an instance from code.
 */
using System;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(
        fileName = "VillagerRole",
        menuName = "Top-Down RPG/Settlement/Villager Role")]
    public sealed class VillagerRoleDefinition : ScriptableObject
    {
        [SerializeField]
        private string roleId;

        [SerializeField]
        private string displayName;

        [SerializeField]
        private VillageWorkType[] allowedWork = Array.Empty<VillageWorkType>();

        [SerializeField]
        [Min(0.1f)]
        private float workDurationMultiplier = 1f;

        public string RoleId => roleId;
        public string DisplayName => GameLocalization.TranslateSource(
            string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public float WorkDurationMultiplier => Mathf.Max(0.1f, workDurationMultiplier);

        /// <summary>
        /// A linear scan. An empty or null list permits nothing, and duplicate entries do no harm.
        /// </summary>
        public bool CanPerform(VillageWorkType workType)
        {
            if (allowedWork == null) return false;
            for (var index = 0; index < allowedWork.Length; index++)
                if (allowedWork[index] == workType) return true;
            return false;
        }

        /// <summary>
        /// A null work list is stored as an empty array, so CanPerform simply returns false. The
        /// given array is kept by reference.
        /// </summary>
        public void Configure(
            string stableId,
            string roleDisplayName,
            VillageWorkType[] allowedTypes,
            float durationMultiplier)
        {
            roleId = stableId;
            displayName = roleDisplayName;
            allowedWork = allowedTypes ?? Array.Empty<VillageWorkType>();
            workDurationMultiplier = Mathf.Max(0.1f, durationMultiplier);
        }
    }
}
