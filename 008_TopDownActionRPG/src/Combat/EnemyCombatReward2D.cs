/*
 * Gives an enemy its experience value and carrot seed drop chance from a three-level tier stored
 * on this component. Resolve returns the unit's existing component. Failing that, it infers a tier
 * from the GameObject name and adds a component with it, so later calls reuse that result. The
 * static Configure likewise reuses or adds the component before setting the tier.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    public sealed class EnemyCombatReward2D : MonoBehaviour
    {
        public const int RegularExperience = 5;
        public const int EliteExperience = 15;
        public const int WarlordExperience = 30;

        [SerializeField]
        private EnemyCombatRewardTier tier;

        public EnemyCombatRewardTier Tier => tier;
        public int ExperienceValue => GetExperienceValue(tier);
        /// <summary>
        /// Regular enemies drop seeds half the time; Elite and Warlord always do.
        /// </summary>
        public float CarrotSeedDropChance => tier == EnemyCombatRewardTier.Regular ? 0.5f : 1f;

        public void Configure(EnemyCombatRewardTier rewardTier)
        {
            tier = rewardTier;
        }

        public static EnemyCombatReward2D Configure(
            GameObject unit,
            EnemyCombatRewardTier rewardTier)
        {
            if (unit == null) return null;
            EnemyCombatReward2D reward = unit.GetComponent<EnemyCombatReward2D>();
            // Adds the component only when absent, so calling this again just changes the tier.
            if (reward == null) reward = unit.AddComponent<EnemyCombatReward2D>();
            reward.Configure(rewardTier);
            return reward;
        }

        public static EnemyCombatReward2D Resolve(SimpleMeleeBrain2D unit)
        {
            if (unit == null) return null;
            EnemyCombatReward2D existing = unit.GetComponent<EnemyCombatReward2D>();
            if (existing != null) return existing;

            string unitName = unit.name ?? string.Empty;
            // Case-insensitive substring checks, with Warlord tested first, so a name holding both
            // "Warlord" and "EliteOrc" yields Warlord; names matching neither rule are Regular.
            EnemyCombatRewardTier inferred = unitName.IndexOf(
                "Warlord",
                System.StringComparison.OrdinalIgnoreCase) >= 0
                ? EnemyCombatRewardTier.Warlord
                : unitName.IndexOf(
                    "EliteOrc",
                    System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    unitName.IndexOf(
                        "ArmoredOrc",
                        System.StringComparison.OrdinalIgnoreCase) >= 0
                    ? EnemyCombatRewardTier.Elite
                    : EnemyCombatRewardTier.Regular;
            return Configure(unit.gameObject, inferred);
        }

        /// <summary>
        /// Any other value, including an undefined enum value, falls back to the regular 5
        /// experience.
        /// </summary>
        public static int GetExperienceValue(EnemyCombatRewardTier rewardTier) =>
            rewardTier switch
            {
                EnemyCombatRewardTier.Warlord => WarlordExperience,
                EnemyCombatRewardTier.Elite => EliteExperience,
                _ => RegularExperience
            };
    }
}
