/*
 * Runs a calendar of 7-day seasons and 28-day years, counted from seasonStartDay plus
 * seasonElapsedOffset. While seasonStartDay is 0 or less, the calendar reports spring, day 1 and
 * grace text. DaysUntilWinter and ReserveDays place a day within the year, where days 21 to 27 are
 * winter. Food reserve targets and localized season and food reports are built on top of that.
 * StartAfterSettlement starts the calendar, and MigrateFourDayCalendar moves older elapsed counts
 * onto 7-day seasons.
 */
using System;
using System.Globalization;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement
{
    public static class SettlementSeasons
    {
        public const int DaysPerSeason = 7;
        public const int TransportBufferDays = 2;
        /// <summary>
        /// Example: 15 elapsed days gives 15 / 7 = 2, the third season of the cycle.
        /// </summary>
        public static SettlementSeason At(SettlementState state, int day)
            => state == null || state.seasonStartDay <= 0 ? SettlementSeason.Spring
            : (SettlementSeason)((Elapsed(state, day) / DaysPerSeason) % 4);
        /// <summary>
        /// Days before the start count as 0, and the long math is clamped into int range.
        /// </summary>
        public static int Elapsed(SettlementState state, int day)
            => state == null || state.seasonStartDay <= 0 ? 0
            : unchecked((int)Math.Clamp((long)day - state.seasonStartDay + state.seasonElapsedOffset, 0L, int.MaxValue));
        public static int Year(SettlementState state, int day) => Elapsed(state, day) / 28;
        /// <summary>
        /// Keeps the current season and day within it while changing season length from 4 to 7
        /// days. Example: old elapsed 9 gives 2 * 7 + 1 = 15. Only seasonElapsedOffset is
        /// rewritten.
        /// </summary>
        public static void MigrateFourDayCalendar(SettlementState state)
        {
            if (state == null || state.seasonStartDay <= 0) return;
            long oldElapsed = Math.Max(0, (long)state.day - state.seasonStartDay + state.seasonElapsedOffset);
            long newElapsed = oldElapsed / 4 * DaysPerSeason + oldElapsed % 4;
            state.seasonElapsedOffset = (int)Math.Clamp(newElapsed - ((long)state.day - state.seasonStartDay), int.MinValue, int.MaxValue);
        }
        public static int DayInSeason(SettlementState state, int day)
            => state == null || state.seasonStartDay <= 0 ? 1 : Elapsed(state, day) % DaysPerSeason + 1;
        public static bool IsWinter(int day) => CampaignSession.IsInitialized
            && At(CampaignSession.Settlement, day) == SettlementSeason.Winter;
        public static int DaysUntilWinter(SettlementState state, int day)
        {
            if (state == null || state.seasonStartDay <= 0) return -1;
            // Winter starts at position 21, so during winter this returns 0.
            int position = Elapsed(state, day) % 28, untilWinter = 21 - position;
            return untilWinter >= 0 ? untilWinter : 0;
        }
        /// <summary>Days of food to keep in reserve, including the transport buffer.
        /// An Autumn without a harvest adds a full extra year.</summary>
        public static int ReserveDays(SettlementState state, int day, bool currentAutumnHasHarvest = true)
        {
            // Counts days to the end of the current year's winter. Example: position 10 gives 18 +
            // 2 = 20. An autumn without a harvest adds another 28.
            int position = Elapsed(state, day) % 28,
                winterDays = 28 - position;
            if (winterDays <= 0 || (At(state, day) == SettlementSeason.Autumn && !currentAutumnHasHarvest))
                winterDays += 28;
            return winterDays + TransportBufferDays;
        }
        public static int ReserveTarget(SettlementState state, int day, int dailyFood,
            bool currentAutumnHasHarvest = true)
            => (int)Math.Min(int.MaxValue, (long)Math.Max(0, dailyFood) * ReserveDays(state, day, currentAutumnHasHarvest));
        public static string Label(SettlementState state, int day)
            => state != null && state.seasonStartDay > 0
                ? GameLocalization.Format("season.date", GameLocalization.Get("season." + At(state, day).ToString().ToLowerInvariant()),
                    DayInSeason(state, day), DaysPerSeason)
                : GameLocalization.Get("season.grace");
        public static string FoodReport(SettlementState state, int day, int food, int dailyFood,
            bool compact = false, bool currentAutumnHasHarvest = true)
        {
            // Days of food on hand to one decimal in invariant culture, or a dash when nothing is
            // needed.
            string coverage = dailyFood <= 0 ? "—" : ((float)food / dailyFood).ToString("0.0", CultureInfo.InvariantCulture);
            string current = GameLocalization.Format(compact ? "season.food_compact" : "season.food", food, dailyFood, coverage);
            int untilWinter = DaysUntilWinter(state, day);
            // Before seasons start, only a grace hint follows the current figures.
            if (untilWinter < 0) return $"{current}\n{GameLocalization.Get(compact ? "season.grace_compact" : "season.grace_hint")}";
            int reserve = ReserveTarget(state, day, dailyFood, currentAutumnHasHarvest);
            return $"{current}\n{(untilWinter == 0 ? GameLocalization.Get(compact ? "season.winter_compact" : "season.winter_hint") : GameLocalization.Format(compact ? "season.warning_compact" : "season.warning", untilWinter))}"
                + $"\n{GameLocalization.Format(compact ? "season.reserve_compact" : "season.reserve", reserve, Math.Max(0, reserve - food))}";
        }
        public static void StartAfterSettlement(CampaignState campaign)
        {
            // Sets the start once, to the current day or at least 1.
            if (campaign?.settlement != null && campaign.settlement.seasonStartDay <= 0)
                campaign.settlement.seasonStartDay = Math.Max(1, campaign.settlement.day);
        }
    }
}
