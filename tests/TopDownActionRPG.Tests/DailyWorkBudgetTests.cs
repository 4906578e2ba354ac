/*
 * Checks DailyWorkBudget.Calculate, which turns a day's inputs and the carried fraction into a
 * whole job quota plus a remainder. The tests cover a normal day, float rounding, days that do no
 * work, and saturation on huge inputs. They also check that NormalizeRemainder resets bad carries.
 */
using TopDownActionRPG.Settlement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class DailyWorkBudgetTests
    {
        [Fact]
        public void WholeJobsAreDoneAndTheFractionCarriesOver()
        {
            // The expected values fit 3 × 2 × 1.5 × 1 plus the 0.4 carry, which is 9.4, split into
            // 9 whole jobs with 0.4 left over.
            var budget = DailyWorkBudget.Calculate(3, 2, 1.5f, 1f, 0.4f, true);
            Assert.Equal(9, budget.Quota);
            Assert.Equal(0.4f, budget.Remainder, 4);
        }

        [Fact]
        public void FloatRoundingDoesNotLoseAJob()
        {
            // 10 x 0.7f is 6.9999998 in float.
            var budget = DailyWorkBudget.Calculate(10, 1, 0.7f, 1f, 0f, true);
            // An exact 7 with no remainder is required, so flooring the raw float product to 6
            // would fail.
            Assert.Equal((7, 0f), (budget.Quota, budget.Remainder));
        }

        /// <summary>
        /// The cases are a disallowed day, no workers, NaN supply and negative supply. Each must
        /// give quota 0 and pass the 0.7 carry through unchanged.
        /// </summary>
        [Theory]
        [InlineData(false, 5, 1f)]
        [InlineData(true, 0, 1f)]
        [InlineData(true, 5, float.NaN)]
        [InlineData(true, 5, -1f)]
        public void BlockedDayDoesNoJobsButKeepsTheCarry(bool allowed, int workers, float supply)
        {
            var budget = DailyWorkBudget.Calculate(workers, 2, supply, 1f, 0.7f, allowed);
            Assert.Equal((0, 0.7f), (budget.Quota, budget.Remainder));
        }

        [Fact]
        public void HugeDaysSaturateAndBadCarriesReset()
        {
            // int.MaxValue squared times 4 overflows int, so the quota must clamp to int.MaxValue.
            var budget = DailyWorkBudget.Calculate(int.MaxValue, int.MaxValue, 2f, 2f, 0f, true);
            Assert.Equal((int.MaxValue, 0f), (budget.Quota, budget.Remainder));
            Assert.Equal(0f, DailyWorkBudget.NormalizeRemainder(float.NaN));
            Assert.True(DailyWorkBudget.NormalizeRemainder(5f) < 1f);
        }
    }
}
