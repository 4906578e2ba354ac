/*
 * Checks the food forecasts and the wild food balance. FoodReserveForecast.Estimate walks lots of
 * food with expiry days against a daily demand over a horizon, reporting full days, shortfall,
 * spoilage and whether the horizon is covered. The WildFoodBalance tests pin the clamps on
 * gathering yields, hunting yields, recovery days and labor times.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Settlement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class FoodTests
    {
        [Fact]
        public void ReserveSpoilsOnItsExpiryDayBeforeItIsEaten()
        {
            // Demand 3, 10 units expiring at ageDay + 2: days 0 and 1 eat 3 each, day 2 spoils 4.
            var e = FoodReserveForecast.Estimate(new[] { new ReserveFoodLot(10, 7) }, 5, 3, 3);
            // Day 2 needs 3 that nothing can supply, so the shortfall is 3 and the horizon is not
            // covered.
            Assert.Equal((2, 3L, 4L, false), (e.FullDays, e.Shortfall, e.Spoilage, e.CoversHorizon));
        }

        [Fact]
        public void ReserveEatsSoonestExpiryFirstAndKeepingFoodLast()
        {
            // Twelve units meet 4 days × 3 exactly. If the expiry-0 lot, which the test name
            // treats as keeping food, were eaten first, the day-3 lot would lose 3 to spoilage.
            var e = FoodReserveForecast.Estimate(new[] { new ReserveFoodLot(6, 0), new ReserveFoodLot(6, 3) }, 0, 3, 4);
            Assert.Equal((4, 0L, 0L, true), (e.FullDays, e.Shortfall, e.Spoilage, e.CoversHorizon));
        }

        [Fact]
        public void ReserveDropsEmptyAndAlreadyExpiredLotsWithoutCountingSpoilage()
        {
            // The lot expiring on day 2, the current day, counts as neither food nor spoilage. So
            // both days go hungry: 2 × 4 = 8 short.
            var e = FoodReserveForecast.Estimate(new[] { new ReserveFoodLot(5, 2), new ReserveFoodLot(0, 0) }, 2, 4, 2);
            Assert.Equal((0, 8L, 0L), (e.FullDays, e.Shortfall, e.Spoilage));
        }

        [Fact]
        public void ReserveTreatsNegativeInputsAsZero()
        {
            var none = FoodReserveForecast.Estimate(null, -1, 5, -3);
            // A null lot list is allowed, and a horizon of -3 becomes 0.
            Assert.Equal((0, 0, 0L), (none.FullDays, none.Horizon, none.Shortfall));
            // A negative demand counts as no need, so all 3 days are full.
            Assert.Equal(3, FoodReserveForecast.Estimate(null, 0, -5, 3).FullDays);
        }

        [Fact]
        public void FoodReserveLastsToTheEndOfTheYear()
        {
            // Seasons from day 1: the year opens with 28 days to go, winter (day 22) with 7, each plus the 2-day buffer.
            var settlement = new SettlementState { seasonStartDay = 1 };
            Assert.Equal((30, 9), (SettlementSeasons.ReserveDays(settlement, 1), SettlementSeasons.ReserveDays(settlement, 22)));
        }

        [Theory]
        [InlineData(0, false, 12)]
        [InlineData(2, true, 9)]
        public void GatherYieldFollowsTheSeason(int season, bool improved, int expected)
        {
            var balance = new WildFoodBalance { autumnYield = 8, springYield = 12 };
            // Season 0 takes the spring yield of 12. Season 2 improved gives 9 from the autumn 8,
            // so the default bonus must add one.
            Assert.Equal(expected, balance.GatherYield(season, improved));
        }

        [Fact]
        public void GatherBonusNeverRevivesABarrenSeasonAndNeverSubtracts()
        {
            var balance = new WildFoodBalance { winterYield = 0, improvedGatheringBonus = -5, summerYield = int.MaxValue };
            // A winter yield of 0 stays 0 even with the bonus.
            Assert.Equal(0, balance.GatherYield(3, true));
            // The -5 bonus is ignored, leaving the unset spring yield at 12.
            Assert.Equal(12, balance.GatherYield(0, true));
            balance.improvedGatheringBonus = 3;
            // int.MaxValue plus 3 clamps rather than wrapping.
            Assert.Equal(int.MaxValue, balance.GatherYield(1, true));
        }

        [Fact]
        public void HuntKeepsAtLeastOneMeatAndNoNegativeLeather()
        {
            var balance = new WildFoodBalance { meatYield = 0, improvedMeatYield = 25, leatherYield = -2 };
            // A meat yield of 0 rises to 1, and a leather yield of -2 becomes 0. The improved
            // leather of 2 comes from the unset default.
            Assert.Equal((1, 25, 0, 2), (balance.MeatYield(false), balance.MeatYield(true), balance.LeatherYield(false), balance.LeatherYield(true)));
        }

        [Fact]
        public void HuntingGroundRecoversAtLeastOneDayLaterAndSaturates()
        {
            var balance = new WildFoodBalance { huntingRecoveryDays = 0 };
            // Even with zero recovery and a negative day, the ground is ready on day 1.
            Assert.Equal(1, balance.HuntingReadyDay(-10));
            balance.huntingRecoveryDays = 7;
            // Day 5 plus 7 recovery days gives 12. Near int.MaxValue the sum clamps.
            Assert.Equal(12, balance.HuntingReadyDay(5));
            Assert.Equal(int.MaxValue, balance.HuntingReadyDay(int.MaxValue - 3));
        }

        [Fact]
        public void LaborFallsBackOnBadValuesAndTrapsUseTheirOwnTimes()
        {
            var balance = new WildFoodBalance { huntingLaborMinutes = float.NaN, trappingLaborMinutes = 0.2f, gatheringLaborMinutes = float.PositiveInfinity };
            // NaN and infinity fall back to 240 and 120. The improved hunt uses the trapping time,
            // raised from 0.2 to 1.
            Assert.Equal((240f, 1f, 120f), (balance.HuntingLaborMinutes(false), balance.HuntingLaborMinutes(true), balance.GatheringLaborMinutes));
            Assert.Equal((100f, 75f), (balance.HuntingHandlingMinutes(false), balance.HuntingHandlingMinutes(true)));
        }
    }
}
