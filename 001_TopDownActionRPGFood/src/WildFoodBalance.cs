using System;

namespace TopDownActionRPG.Food
{
    /// <summary>
    /// Data-authored balance for non-farm food production. Keeping every constant here lets the
    /// project tune map richness, trip length and hunting recovery without rewriting systems.
    /// </summary>
    [Serializable]
    public sealed class WildFoodBalance
    {
        public const int SeasonDays = 7;

        /// <summary>
        /// The public fields below hold values as authored, and these getters clamp them: patches 0
        /// to 128, grounds 0 to 64, recovery at least one day.
        /// </summary>
        public int FoodPatchCount { get { return Math.Clamp(foodPatchCount, 0, 128); } }
        public int HuntingGroundCount { get { return Math.Clamp(huntingGroundCount, 0, 64); } }
        public int HuntingRecoveryDays { get { return Math.Max(1, huntingRecoveryDays); } }
        public float GatheringLaborMinutes { get { return Labor(gatheringLaborMinutes, 120); } }
        public float HuntingLaborMinutes(bool trapPaid) =>
            Labor(trapPaid ? trappingLaborMinutes : huntingLaborMinutes, 240);
        public float HuntingHandlingMinutes(bool trapPaid) =>
            Labor(trapPaid ? trappingHandlingMinutes : carcassHandlingMinutes, 100);

        /// <summary>
        /// A NaN or infinite entry falls back to the fixed default, and a finite one is raised to
        /// at least one minute. Handling falls back to 100 for both hunting and trapping.
        /// </summary>
        private static float Labor(float minutes, float fallback) =>
            float.IsFinite(minutes) ? Math.Max(1f, minutes) : fallback;

        public int foodPatchCount = 14;
        public int huntingGroundCount = 10;
        public int springYield = 12;
        public int summerYield = 12;
        public int autumnYield = 12;
        public int winterYield = 12;
        public int improvedGatheringBonus = 1;
        public float gatheringLaborMinutes = 120f;
        public int meatYield = 16;
        public int improvedMeatYield = 20;
        public int leatherYield = 1;
        public int improvedLeatherYield = 2;
        public int huntingRecoveryDays = 7;

        /// <summary>One hunter's labor to reach and collect a carcass.</summary>
        public float huntingLaborMinutes = 240f;
        /// <summary>One trapper's labor to prepare and place or tend traps.</summary>
        public float trappingLaborMinutes = 180f;
        /// <summary>Handling time for a hunted carcass.</summary>
        public float carcassHandlingMinutes = 100f;
        /// <summary>Handling time for a trapped catch.</summary>
        public float trappingHandlingMinutes = 75f;

        /// <summary>The seasonal forage available at a patch; nothing when the season yields
        /// nothing.</summary>
        public int GatherYield(int season, bool improved)
        {
            // Season 0 and any value outside 1 to 3 read as spring.
            int seasonYield = season switch { 1 => summerYield, 2 => autumnYield, 3 => winterYield, _ => springYield };
            if (seasonYield <= 0)
                return 0;
            // The bonus never revives a barren season. A negative bonus adds nothing, and the sum
            // saturates at int.MaxValue.
            return (int)Math.Min(int.MaxValue, (long)seasonYield + (improved ? Math.Max(0, improvedGatheringBonus) : 0));
        }

        /// <summary>
        /// A carcass gives at least one meat, while leather can be zero.
        /// </summary>
        public int MeatYield(bool improved) =>
            Math.Max(1, improved ? improvedMeatYield : meatYield);

        public int LeatherYield(bool improved) =>
            Math.Max(0, improved ? improvedLeatherYield : leatherYield);

        public int HuntingReadyDay(int day) =>
            Next(day, HuntingRecoveryDays);

        /// <summary>
        /// Negative days count from day 0, and the sum saturates instead of wrapping. Because
        /// recovery is at least 1, the ready day is later than max(0, day) unless it reaches
        /// int.MaxValue.
        /// </summary>
        private static int Next(int day, int days) =>
            (int)Math.Min(int.MaxValue, (long)Math.Max(0, day) + days);
    }
}
