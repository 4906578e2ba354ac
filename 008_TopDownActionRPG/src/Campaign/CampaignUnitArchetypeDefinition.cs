/*
 * Editor-created asset describing one unit archetype: its identity and callsigns, combat prefab
 * and portrait, starting roster levels, training unlocks, upkeep and promotion targets. The public
 * accessors clamp or fall back on raw inspector values, so bad or empty data still gives usable
 * results. Level progression comes from cumulativeExperienceThresholds: its length is the maximum
 * level, and entry i is the total experience needed for level i + 1. DisplayName and
 * DefaultCallsign are translated, while PersistentCallsign returns untranslated text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    /// <summary>
    /// Reusable prototype unit data. A combat prefab supplies the shared controller,
    /// while this definition controls campaign identity, starting profile and casualty cost.
    /// </summary>
    [CreateAssetMenu(menuName = "Top-Down RPG/Campaign/Unit Archetype",
        fileName = "CampaignUnitArchetype")]
    public sealed class CampaignUnitArchetypeDefinition : ScriptableObject
    {
        [SerializeField] private string archetypeId = "unit_archetype";
        [SerializeField] private string displayName = "Unit";
        [SerializeField] private string defaultCallsign = "Recruit";
        [SerializeField] private GameObject combatPrefab;
        [SerializeField] private Sprite portrait;
        [SerializeField] private bool includedInStartingRoster = true;
        [SerializeField] private int[] startingRosterLevels = Array.Empty<int>();
        [SerializeField, Min(0)] private int startingOrder;

        [Header("Training Unlocks")]
        [SerializeField] private bool supportsBlock;
        [SerializeField, Min(1)] private int blockUnlockLevel = 3;
        /// <summary>
        /// Entry i is the level at which attack index i unlocks; the defaults unlock attacks 0, 1
        /// and 2 at levels 1, 2 and 4.
        /// </summary>
        [SerializeField] private int[] attackUnlockLevels = { 1, 2, 4 };
        /// <summary>
        /// Its length sets MaximumLevel (4 with these defaults). ResolveLevel skips entry 0, so
        /// level 1 needs no experience.
        /// </summary>
        [SerializeField] private int[] cumulativeExperienceThresholds = { 0, 45, 120, 230 };

        [Header("Daily Upkeep")]
        [SerializeField, Min(1)] private int dailyFoodCost = 1;

        [Header("Promotion")]
        [SerializeField, Min(1)] private int promotionUnlockLevel = 2;
        [SerializeField] private string[] promotionTargetArchetypeIds = Array.Empty<string>();

        public string ArchetypeId => archetypeId;
        /// <summary>
        /// Falls back to the asset's own name when no display name is set, then translates the
        /// result.
        /// </summary>
        public string DisplayName => TopDownActionRPG.Localization.GameLocalization
            .TranslateSource(string.IsNullOrWhiteSpace(displayName)
                ? name
                : displayName);
        /// <summary>
        /// Uses the translated DisplayName when no callsign is set.
        /// </summary>
        public string DefaultCallsign => string.IsNullOrWhiteSpace(defaultCallsign)
            ? DisplayName
            : TopDownActionRPG.Localization.GameLocalization.TranslateCallsign(
                defaultCallsign);

        /// <summary>Locale-independent identity callsign for the explicit equality barrier.</summary>
        public string PersistentCallsign => !string.IsNullOrWhiteSpace(defaultCallsign)
            ? defaultCallsign
            : !string.IsNullOrWhiteSpace(displayName)
                ? displayName
                : name;

        public GameObject CombatPrefab => combatPrefab;
        /// <summary>
        /// Without an explicit portrait, uses the sprite of the first SpriteRenderer found in the
        /// combat prefab's hierarchy, or null when there is no prefab or renderer.
        /// </summary>
        public Sprite Portrait
        {
            get
            {
                if (portrait != null) return portrait;
                SpriteRenderer spriteRenderer = combatPrefab != null
                    ? combatPrefab.GetComponentInChildren<SpriteRenderer>() : null;
                return spriteRenderer != null ? spriteRenderer.sprite : null;
            }
        }
        public bool IncludedInStartingRoster => includedInStartingRoster;
        public int StartingOrder => startingOrder;
        public int PromotionUnlockLevel => Mathf.Max(1, promotionUnlockLevel);
        public IReadOnlyList<string> PromotionTargetArchetypeIds =>
            promotionTargetArchetypeIds ?? Array.Empty<string>();
        /// <summary>
        /// A null or empty threshold array still gives a maximum level of 1.
        /// </summary>
        public int MaximumLevel => Mathf.Max(1,
            cumulativeExperienceThresholds?.Length ?? 1);
        public int DailyFoodCost => Mathf.Max(1, dailyFoodCost);

        /// <summary>
        /// With the default unlock level of 3, this is true from level 3 upward, but only if
        /// supportsBlock is set.
        /// </summary>
        public bool CanBlockAtLevel(int level)
        {
            return supportsBlock && level >= Mathf.Max(1, blockUnlockLevel);
        }

        /// <summary>
        /// Levels below 1 count as 1. With unlock levels {1,2,4}, level 3 gives [0,1]. The result
        /// is never empty: if nothing unlocks, or the array is null, it returns [0].
        /// </summary>
        public int[] GetUnlockedAttackIndices(int level)
        {
            int effectiveLevel = Mathf.Max(1, level);
            var indices = new System.Collections.Generic.List<int>();
            int count = attackUnlockLevels?.Length ?? 0;
            for (int i = 0; i < count; i++)
            {
                if (effectiveLevel >= Mathf.Max(1, attackUnlockLevels[i]))
                    indices.Add(i);
            }

            if (indices.Count == 0)
                indices.Add(0);
            return indices.ToArray();
        }

        /// <summary>
        /// Walks the thresholds from entry 1 and stops at the first one not reached. With
        /// {0,45,120,230}, 130 experience passes 45 and 120, stops at 230, and resolves to level 3.
        /// Thresholds are expected to rise, since any entry after the first unmet one is never
        /// checked.
        /// </summary>
        public int ResolveLevel(int experience)
        {
            int clampedExperience = Mathf.Max(0, experience);
            int resolved = 1;
            int count = cumulativeExperienceThresholds?.Length ?? 0;
            // Slot zero is the unconditional level-one entry.
            for (int i = 1; i < count; i++)
            {
                if (clampedExperience < Mathf.Max(0, cumulativeExperienceThresholds[i]))
                    break;
                resolved = i + 1;
            }
            return Mathf.Clamp(resolved, 1, MaximumLevel);
        }

        /// <summary>
        /// Returns a copy with each authored level clamped to 1..MaximumLevel. Authored levels are
        /// returned even when includedInStartingRoster is false. With none authored, it gives a
        /// single level-1 entry if the archetype is included, otherwise an empty array.
        /// </summary>
        public int[] GetStartingRosterLevels()
        {
            if (startingRosterLevels != null && startingRosterLevels.Length > 0)
            {
                var levels = new int[startingRosterLevels.Length];
                for (int i = 0; i < levels.Length; i++)
                    levels[i] = Mathf.Clamp(startingRosterLevels[i], 1, MaximumLevel);
                return levels;
            }

            return includedInStartingRoster
                ? new[] { 1 }
                : Array.Empty<int>();
        }

        /// <summary>
        /// The level is clamped to 1..MaximumLevel before it is used as an index. With the default
        /// thresholds, level 3 gives 120 and level 0 gives 0. A null array gives 0.
        /// </summary>
        public int GetExperienceThresholdForLevel(int level)
        {
            int index = Mathf.Clamp(level, 1, MaximumLevel) - 1;
            if (cumulativeExperienceThresholds == null
                || index >= cumulativeExperienceThresholds.Length)
                return 0;
            return Mathf.Max(0, cumulativeExperienceThresholds[index]);
        }

        /// <summary>
        /// The level must reach the promotion unlock level (at least 1), and the target must appear
        /// in the list with an exact, case-sensitive match.
        /// </summary>
        public bool CanPromoteTo(int level, string targetArchetypeId)
        {
            if (level < Mathf.Max(1, promotionUnlockLevel)
                || string.IsNullOrWhiteSpace(targetArchetypeId)
                || promotionTargetArchetypeIds == null)
                return false;

            foreach (string candidate in promotionTargetArchetypeIds)
                if (string.Equals(candidate, targetArchetypeId,
                        StringComparison.Ordinal))
                    return true;
            return false;
        }
    }
}
