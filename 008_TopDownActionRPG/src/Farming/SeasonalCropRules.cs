/*
 * Holds the state of one crop plot and the stateless rules that act on it against a settlement
 * calendar. CanSow and CanHarvest only answer questions. SettleDay is the only step that grows the
 * crop: it adds one day's growth, spends a wet day and turns the plot into residue before Winter.
 * Normalize clamps every field back into its valid range. A calendar with seasonStartDay of 0 or
 * less turns off harvesting and growth. No method checks crop or calendar for null.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Farming
{
    /// <summary>
    /// Mutable state of one plot. plantedYear and protectedUntilAutumnYear use -1 to mean unset,
    /// and residue blocks sowing, harvesting and further growth.
    /// </summary>
    [System.Serializable]
    public sealed class SeasonalCropState
    {
        public float progress;
        public int wetDays;
        public int plantedYear = -1;
        public int lastSettledDay;
        public int protectedUntilAutumnYear = -1;
        public bool residue;

        /// <summary>
        /// A shallow copy via MemberwiseClone. Every field is a value type, so the copy shares
        /// nothing with the original.
        /// </summary>
        public SeasonalCropState Copy()
        {
            return (SeasonalCropState)MemberwiseClone();
        }
    }

    /// <summary>
    /// Pure rules for the one-season test crop. The player explicitly chooses
    /// sowing; nothing advances automatically when the farm world reloads.
    /// </summary>
    public static class SeasonalCropRules
    {
        /// <summary>
        /// The upper limit Normalize applies to wetDays; SettleDay spends one wet day per settled
        /// day.
        /// </summary>
        public const int WetDaysPerWatering = 2;
        /// <summary>
        /// Share of a full wet day's growth that the crop gains on a day with no wet days left.
        /// </summary>
        public const float DryGrowthMultiplier = 0.25f;

        /// <summary>
        /// When seasonStartDay is 0 or less, the planted-year test is skipped and only the residue
        /// and season tests apply.
        /// </summary>
        public static bool CanSow(
            SeasonalCropState crop,
            SettlementState calendar,
            int day,
            SettlementSeason sowingSeason = SettlementSeason.Spring)
        {
            // A field is sown once per year. Residual yield on the next Spring
            // day must not allow a second sowing action.
            return !crop.residue &&
                SettlementSeasons.At(calendar, day) == sowingSeason &&
                (calendar.seasonStartDay <= 0 ||
                    crop.plantedYear != SettlementSeasons.Year(calendar, day));
        }

        /// <summary>
        /// A crop at progress 1 can be harvested on any Autumn day. Once DayInSeason reaches 3, a
        /// crop at 0.6 or more also qualifies. A calendar without a start day never allows harvest.
        /// </summary>
        public static bool CanHarvest(
            SeasonalCropState crop,
            SettlementState calendar,
            int day,
            SettlementSeason harvestSeason = SettlementSeason.Autumn)
        {
            // Mature produce is payable only inside Autumn; it remains on the
            // field after Autumn ends until Winter residue marks the plot.
            return calendar.seasonStartDay > 0 &&
                !crop.residue &&
                SettlementSeasons.At(calendar, day) == harvestSeason &&
                (crop.progress >= 1f ||
                    (SettlementSeasons.DayInSeason(calendar, day) >= 3 &&
                        crop.progress >= 0.6f));
        }

        /// <summary>
        /// Multiplies fullYield (raised to at least 1) by progress clamped to 0..1, floors the
        /// result and never returns less than 1. A fullYield of 10 at progress 0.65 gives
        /// floor(6.5) = 6, and progress 0 still gives 1.
        /// </summary>
        public static int Yield(int fullYield, float progress)
        {
            // A small epsilon prevents 11 * (1 / 11) from becoming 0.999999.
            return System.Math.Max(
                1,
                (int)System.Math.Floor(System.Math.Max(1, fullYield) *
                    System.Math.Clamp(progress, 0f, 1f) + 0.00001f));
        }

        public static void SettleDay(
            SeasonalCropState crop,
            SettlementState calendar,
            int endingDay,
            int fullWetDays,
            bool survivesWinter = false)
        {
            // Settling the same day or an earlier day again changes nothing, so repeated or
            // out-of-order calls have no effect.
            if (endingDay <= crop.lastSettledDay)
            {
                return;
            }

            // Recorded before the residue and calendar checks, so days that pass while the plot is
            // inert still count as settled.
            crop.lastSettledDay = endingDay;
            if (crop.residue || calendar.seasonStartDay <= 0)
            {
                return;
            }

            // Winter is a suspended dormant day.
            if (SettlementSeasons.At(calendar, endingDay) != SettlementSeason.Winter)
            {
                // Each non-Winter day adds 1/fullWetDays when wet, or a quarter of that when dry,
                // capped at 1. With fullWetDays of 8 that is 0.125 wet and 0.03125 dry.
                crop.progress = System.Math.Min(
                    1f,
                    crop.progress +
                    (crop.wetDays > 0 ? 1f : DryGrowthMultiplier) /
                    System.Math.Max(1, fullWetDays));
            }

            // Wet days drain by one on every settled day, Winter days included.
            crop.wetDays = System.Math.Max(0, crop.wetDays - 1);

            // When the next day is Winter and this year has reached protectedUntilAutumnYear, the
            // crop becomes residue. With the default of -1 every year qualifies unless
            // survivesWinter is set.
            if (!survivesWinter &&
                SettlementSeasons.At(calendar, endingDay + 1) == SettlementSeason.Winter &&
                SettlementSeasons.Year(calendar, endingDay) >= crop.protectedUntilAutumnYear)
            {
                crop.residue = true;
                crop.wetDays = 0;
            }
        }

        public static void Normalize(SeasonalCropState crop)
        {
            // NaN and infinities reset progress to 0; finite values are clamped into 0..1.
            crop.progress = float.IsFinite(crop.progress)
                ? System.Math.Clamp(crop.progress, 0f, 1f)
                : 0f;
            crop.wetDays = System.Math.Clamp(crop.wetDays, 0, WetDaysPerWatering);
            crop.plantedYear = System.Math.Max(-1, crop.plantedYear);
            crop.lastSettledDay = System.Math.Max(0, crop.lastSettledDay);
            crop.protectedUntilAutumnYear = System.Math.Max(-1, crop.protectedUntilAutumnYear);
        }
    }
}
