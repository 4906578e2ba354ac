/*
 * Derives lighting values from game time and season.
 */
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public static class EnvironmentPalette
    {
        public static float Night(float minute)
        {
            // Wraps any minute, including negative ones, into a single day, then converts it to
            // hours.
            var h = Mathf.Repeat(minute, 1440f) / 60f;
            if (h < 5 || h >= 22) return 1;
            // Eases out from 5:00 to 8:00. Minute 390 (6.5 h) gives 1 − SmoothStep(0.5) = 0.5.
            if (h < 8) return 1 - Mathf.SmoothStep(0, 1, (h - 5) / 3);
            if (h < 17) return 0;
            return Mathf.SmoothStep(0, 1, (h - 17) / 5);
        }
        public static Color Season(SettlementSeason season)
        {
            var white = Color.white;
            var tint = season == SettlementSeason.Spring ? new Color(.65f, 1f, .72f) :
                season == SettlementSeason.Summer ? new Color(1f, .89f, .65f) :
                season == SettlementSeason.Autumn ? new Color(1f, .69f, .4f) : new Color(.56f, .76f, 1f);
            // Moves only 4% toward the tint. Any season other than the first three gets the blue
            // tint.
            return Color.Lerp(white, tint, .04f);
        }
    }
}
