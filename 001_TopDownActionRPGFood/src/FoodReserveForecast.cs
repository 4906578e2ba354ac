using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Food
{
    /// <summary>A lot of stored food with its expiry day. A lot expires on its day, and what
    /// spoils can no longer be eaten.</summary>
    public readonly struct ReserveFoodLot
    {
        /// <summary>How much food this lot holds.</summary>
        public readonly int Quantity;

        /// <summary>The day it perishes; <c>0</c> means it keeps indefinitely.</summary>
        public readonly int ExpiresOnDay;

        public ReserveFoodLot(int quantity, int expiresOnDay)
        {
            Quantity = quantity;
            ExpiresOnDay = expiresOnDay;
        }
    }

    /// <summary>How long a reserve carries its people over a horizon. Pure and stateless.</summary>
    public readonly struct FoodReserveEstimate
    {
        /// <summary>Whole days the reserve fully covered, counted from the first.</summary>
        public readonly int FullDays;

        /// <summary>The horizon evaluated, in days.</summary>
        public readonly int Horizon;

        /// <summary>Total demand the reserve could not meet over the horizon: zero when it covers
        /// the whole horizon.</summary>
        public readonly long Shortfall;

        /// <summary>Food lost to spoilage before it could be eaten.</summary>
        public readonly long Spoilage;

        /// <summary>Whether the horizon is covered end to end.</summary>
        public bool CoversHorizon { get { return Shortfall == 0; } }

        public FoodReserveEstimate(int fullDays, int horizon, long shortfall, long spoilage)
        {
            FullDays = fullDays;
            Horizon = horizon;
            Shortfall = shortfall;
            Spoilage = spoilage;
        }
    }

    /// <summary>Forecasts how long a reserve feeds a population, from the reserve's
    /// composition and the group's demand. Pure: it reads no game state and changes none.</summary>
    public static class FoodReserveForecast
    {
        /// <summary>Run each day, soonest-expiring lot first; whatever a day does not cover is
        /// added to the shortfall.</summary>
        public static FoodReserveEstimate Estimate(IEnumerable<ReserveFoodLot> source, int ageDay, int dailyDemand, int horizon)
        {
            // Negative inputs act as zero. A horizon of 0 gives an all-zero estimate, and zero
            // demand covers every day.
            horizon = Math.Max(0, horizon);
            dailyDemand = Math.Max(0, dailyDemand);
            ageDay = Math.Max(0, ageDay);

            // Soonest expiry first. A lot that never expires sorts last, so it is used for what is left.
            ReserveFoodLot[] lots = (source ?? Enumerable.Empty<ReserveFoodLot>())
                .Where(l => l.Quantity > 0 && l.ExpiresOnDay <= 0 || (l.Quantity > 0 && l.ExpiresOnDay > ageDay))
                .OrderBy(l => l.ExpiresOnDay <= 0 ? long.MaxValue : l.ExpiresOnDay)
                .ToArray();
            // Empty lots and lots already expired by ageDay were dropped above, so they never
            // count as spoilage. remaining holds each lot's stock, drawn down day by day.
            long[] remaining = lots.Select(l => (long)l.Quantity).ToArray();

            long shortfall = 0;
            long spoilage = 0;
            int fullDays = 0;

            for (int day = 0; day < horizon; day++)
            {
                long demand = dailyDemand;
                for (int i = 0; i < lots.Length; i++)
                {
                    // Spoilage is checked before eating, so a lot is never eaten on its expiry
                    // day. Example: demand 3 and 10 units expiring at ageDay + 2. Days 0 and 1 eat
                    // 3 each, and day 2 spoils the last 4. The long cast keeps ageDay + day from
                    // overflowing.
                    if (lots[i].ExpiresOnDay > 0 && lots[i].ExpiresOnDay <= (long)ageDay + day)
                    {
                        spoilage += remaining[i];
                        remaining[i] = 0;
                    }

                    long eaten = Math.Min(demand, remaining[i]);
                    remaining[i] -= eaten;
                    demand -= eaten;
                }

                // What no lot could supply today is added here and is not carried into the next
                // day's demand.
                shortfall += demand;

                // Shortfall only grows, so no day after the first short one counts. FullDays is
                // the unbroken run from day 0.
                if (shortfall == 0)
                    fullDays++;
            }

            return new FoodReserveEstimate(fullDays, horizon, shortfall, spoilage);
        }
    }
}
