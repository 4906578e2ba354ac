/*
 * Computes and settles each day's wood for home heating. FuelPerHome sets the daily cost by
 * season: 0 before seasons start, during grace or in summer; 1 in spring and autumn; 2 in winter;
 * 3 in a cold snap. Each insulated home counts as half a home, and the leftover fraction is
 * carried in the ledger so half-units add up to whole pieces. Settle opens one ledger per day and
 * then pays from inventory whenever wood is available, tracking unpaid days up to 3, which drive
 * the work penalty. Report turns these figures into localized text.
 */
using System;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Stored on SettlementState.heating.
    /// </summary>
    [Serializable] public sealed class SettlementHeatingState
    {
        /// <summary>
        /// graceUntilDay is the last fuel-free day; lastDay is the day the ledger covers; required
        /// and consumed are that day's totals; unheatedDays counts consecutive unpaid days, capped
        /// at 3.
        /// </summary>
        public int graceUntilDay, lastDay, required, consumed, unheatedDays;
        // Insulation's half homes must save up, then burn one whole piece at a
        // time. This is deliberately deterministic and replaces direct rounding.
        public float fractionalFuel;
    }

    public static class SettlementHeating
    {
        public const string FuelItemId = "resource_wood";
        /// <summary>Cold snaps only begin after the first full year.</summary>
        private const int YearDays = 28;
        /// <summary>
        /// Cold snaps fall on days 3 and 4 of winter, and only from the second year on.
        /// </summary>
        public static bool IsColdSnap(SettlementState state, int day)
        {
            if (state == null || state.seasonStartDay <= 0) return false;
            int season = SettlementSeasons.Elapsed(state, day);
            if (season < YearDays || SettlementSeasons.At(state, day) != SettlementSeason.Winter) return false;
            int inSeason = SettlementSeasons.DayInSeason(state, day);
            return inSeason == 3 || inSeason == 4;
        }
        /// <summary>How many days ahead (0..3) the next cold snap comes, or -1.</summary>
        public static int ColdSnapIn(SettlementState state, int day)
        {
            // 0 means a snap is active today.
            for (int ahead = 0; ahead <= 3; ahead++)
                if (IsColdSnap(state, day + ahead)) return ahead;
            return -1;
        }
        public static int FuelPerHome(SettlementState state, int day)
        {
            // Example: a winter day after grace that is not a snap costs 2 per home.
            int fuel = state != null && state.seasonStartDay > 0 && day > (state.heating?.graceUntilDay ?? 0)
                && SettlementSeasons.At(state, day) != SettlementSeason.Summer
                ? SettlementSeasons.At(state, day) == SettlementSeason.Winter ? (IsColdSnap(state, day) ? 3 : 2) : 1
                : 0;
            return fuel;
        }
        public static int Demand(SettlementState state, int day, int occupiedHomes, int insulated = 0)
        {
            // Once today's ledger is open its stored requirement is returned, so displays match
            // what was charged.
            if (state != null && state.heating?.lastDay == day) return state.heating.required;
            // The carried fraction is added only when fuel is due. Example: 3 homes with 1
            // insulated in spring gives 2.5, shown as 2 with no carry.
            double exact = ExactDemand(state, day, occupiedHomes, insulated), value =
                exact + (FuelPerHome(state, day) > 0 ? state?.heating?.fractionalFuel ?? 0f : 0f);
            return (int)Math.Min(int.MaxValue, Math.Floor(value));
        }
        /// <summary>
        /// insulated is clamped into 0 to homes, and each insulated home saves half its fuel.
        /// </summary>
        private static double ExactDemand(SettlementState state, int day, int homes, int insulated)
            => (Math.Max(0, homes) - Math.Clamp(insulated, 0, Math.Max(0, homes)) * .5) * FuelPerHome(state, day);
        public static int ReserveTarget(SettlementState state, int day, int occupiedHomes, int insulated = 0)
        {
            // Sums demand over the next winter, or over the rest of the current one, without the
            // fractional carry.
            int untilWinter = SettlementSeasons.DaysUntilWinter(state, day);
            if (untilWinter < 0) return 0; // Seasons have not started yet.
            int firstWinter = day + untilWinter,
                remaining = untilWinter == 0 ? SettlementSeasons.DaysPerSeason - SettlementSeasons.DayInSeason(state, day) + 1 : SettlementSeasons.DaysPerSeason;
            double needed = 0;
            for (int offset = 0; offset < remaining; offset++)
            {
                int targetDay = firstWinter + offset;
                // If today's ledger is already open, only its unpaid part is counted for today.
                needed += targetDay == day && state.heating?.lastDay == day
                    ? Math.Max(0, state.heating.required - state.heating.consumed)
                    : ExactDemand(state, targetDay, occupiedHomes, insulated);
            }
            // Rounded up so partial pieces still need a whole piece in reserve.
            return (int)Math.Clamp(Math.Ceiling(needed), 0d, int.MaxValue);
        }
        /// <summary>
        /// Applies only to today's ledger and only while fuel is due.
        /// </summary>
        public static bool HasShortage(SettlementState state, int day)
            => state?.heating != null && state.heating.lastDay == day && state.heating.required > state.heating.consumed
                && FuelPerHome(state, day) > 0;
        public static float WorkMultiplier(SettlementState state, int day)
            => HasShortage(state, day) && state.heating.unheatedDays >= 3 ? .9f : 1f;
        public static bool Settle(SettlementState state, int day, int occupiedHomes,
            ItemInventory2D inventory, ItemDefinition fuel, int insulated = 0)
        {
            if (state == null || inventory == null || day < 1) return false;
            state.heating ??= new SettlementHeatingState();
            var ledger = state.heating;
            // Ledgers never move backwards; earlier days are rejected.
            if (day < ledger.lastDay) return false;
            // Also moves the settlement's day forward to the settled day.
            state.day = Math.Max(state.day, day); bool changed = false;
            if (day > ledger.lastDay)
            {
                // The unpaid streak continues only if yesterday's ledger exists and was left
                // unpaid; a gap or a paid day restarts it.
                int previousToZero = ledger.lastDay == day - 1 && ledger.required > ledger.consumed
                    ? ledger.unheatedDays : 0;
                double exact = ExactDemand(state, day, occupiedHomes, insulated),
                    exactWithCarry = exact + (exact > 0 ? ledger.fractionalFuel : 0f);
                ledger.required = (int)Math.Min(int.MaxValue, Math.Floor(exactWithCarry));
                if (exact > 0) ledger.fractionalFuel = (float)(exactWithCarry - Math.Floor(exactWithCarry));
                // The streak goes up now and is cleared below once the day is fully paid.
                ledger.lastDay = day; ledger.consumed = 0; ledger.unheatedDays = ledger.required > 0
                    ? Math.Min(3, previousToZero + 1) : 0; changed = true;
            }
            // Payment may be partial; later calls on the same day pay more as wood arrives.
            int payment = Math.Min(ledger.required - ledger.consumed, inventory.GetCount(fuel));
            // consumed is increased in the callback passed to TryExchange.
            if (payment > 0 && inventory.TryExchange(new[] { new ItemAmount(fuel, payment, 0) }, Array.Empty<ItemAmount>(),
                () => { ledger.consumed += payment; if (ledger.consumed >= ledger.required) ledger.unheatedDays = 0; })) changed = true;
            // Also clears the streak on days with nothing required.
            if (ledger.consumed >= ledger.required) ledger.unheatedDays = 0;
            return changed;
        }
        /// <summary>
        /// Starts a fresh ledger. If the current day is in winter, fuel is waived until the end of
        /// that winter: day 3 of the season gives grace until day + 4.
        /// </summary>
        public static void MigrateLegacy(SettlementState state)
        {
            if (state == null) return;
            state.heating = new SettlementHeatingState();
            if (SettlementSeasons.At(state, state.day) == SettlementSeason.Winter)
                state.heating.graceUntilDay = state.day + SettlementSeasons.DaysPerSeason - SettlementSeasons.DayInSeason(state, state.day);
        }
        /// <summary>
        /// Clamps loaded values into valid ranges and keeps the carried fraction finite and below
        /// 1.
        /// </summary>
        public static void Normalize(SettlementState state)
        {
            state.heating ??= new SettlementHeatingState();
            var ledger = state.heating;
            ledger.lastDay = Math.Clamp(ledger.lastDay, 0, state.day);
            ledger.graceUntilDay = Math.Clamp(ledger.graceUntilDay, 0, state.day + SettlementSeasons.DaysPerSeason);
            ledger.required = Math.Max(0, ledger.required);
            ledger.consumed = Math.Clamp(ledger.consumed, 0, ledger.required);
            ledger.unheatedDays = ledger.required > ledger.consumed ? Math.Clamp(ledger.unheatedDays, 0, 3) : 0;
            ledger.fractionalFuel = float.IsFinite(ledger.fractionalFuel) ? Math.Clamp(ledger.fractionalFuel, 0f, .999f) : 0f;
        }
        public static string Report(SettlementState state, int day, int homes, int wood, int insulated = 0)
        {
            if (state == null || state.seasonStartDay <= 0) return string.Empty;
            // During grace only the grace notice is shown.
            if (day <= (state.heating?.graceUntilDay ?? 0))
                return GameLocalization.Get("heating.legacy_grace");
            int reserve = ReserveTarget(state, day, homes, insulated), due = Demand(state, day, homes, insulated);
            string text = GameLocalization.Format("heating.reserve", wood, reserve, Math.Max(0, reserve - wood))
                + "\n" + GameLocalization.Format("heating.use", homes, due);
            if (HasShortage(state, day)) text += "\n" + GameLocalization.Get(
                WorkMultiplier(state, day) < 1f ? "heating.cold_work" : "heating.cold");
            int snapIn = ColdSnapIn(state, day);
            // A snap today takes priority, then a warning before one; the general rule line
            // appears only when there is no snap soon and no shortage.
            text += snapIn == 0
                ? "\n" + GameLocalization.Get("heating.snap_active")
                : snapIn > 0 ? "\n" + GameLocalization.Format("heating.snap_warning", snapIn)
                : HasShortage(state, day) ? string.Empty : "\n" + GameLocalization.Get("heating.rule");
            return text;
        }

    }
}
