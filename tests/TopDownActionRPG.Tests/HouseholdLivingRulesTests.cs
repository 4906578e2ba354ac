/*
 * Checks the household living rules on hand-built states, with no scene involved. Each test builds
 * a day history from the fully supplied day, calls the static rule methods directly, and asserts
 * the level, shortage count, upgrade flags or day records left behind. Evaluate is called with
 * rising day numbers, so state carried between calls, such as the shortage count and the pruned
 * days, is checked across steps.
 */
using System.Collections.Generic;
using TopDownActionRPG.Settlement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class HouseholdLivingRulesTests
    {
        // One fully supplied day for a household of 4: housed, heated, clothed, furnished, and meals
        // of two staple families, meat and vegetables, each a quarter of the need.
        private static HouseholdDietDay Full(int day) => new HouseholdDietDay
        {
            day = day, required = 4, housed = true, heated = true, clothed = true, furnished = true,
            meals = new List<HouseholdFoodReceipt>
            {
                new HouseholdFoodReceipt { family = "wheat", staple = true, amount = 1 },
                new HouseholdFoodReceipt { family = "barley", staple = true, amount = 1 },
                new HouseholdFoodReceipt { family = "meat", meat = true, amount = 1 },
                new HouseholdFoodReceipt { family = "veg", vegetable = true, amount = 1 }
            }
        };

        private static HouseholdLivingState State(int level, params HouseholdDietDay[] days) =>
            new HouseholdLivingState { level = level, manualVersion = 1, days = new List<HouseholdDietDay>(days) };

        [Fact]
        public void SustainableNeedsTheWholeWindowAndGivesTheHighestLevelMet()
        {
            // Days 2 to 4 leave the four-day window short and give 1. Adding day 1 fills the
            // window, and the highest level met is 3.
            Assert.Equal(1, HouseholdLivingRules.Sustainable(State(1, Full(2), Full(3), Full(4)), 4));
            Assert.Equal(3, HouseholdLivingRules.Sustainable(State(1, Full(1), Full(2), Full(3), Full(4)), 4));
        }

        [Fact]
        public void LevelThreeFoodNeedsAQuarterEachOfTwoStaplesMeatAndVegetables()
        {
            HouseholdDietDay[] days = { Full(1), Full(2), Full(3), Full(4) };
            Assert.True(HouseholdLivingRules.FoodSupports(days, 3));
            // With the second staple renamed to wheat, only one staple family is left, which fails
            // level 3 but still meets level 2.
            foreach (var d in days) d.meals[1].family = "wheat";
            Assert.False(HouseholdLivingRules.FoodSupports(days, 3));
            Assert.True(HouseholdLivingRules.FoodSupports(days, 2));
            // FoodSupports also looks at heating: one unheated day in the window fails even level
            // 1.
            days[0].heated = false;
            Assert.False(HouseholdLivingRules.FoodSupports(days, 1));
        }

        [Fact]
        public void LevelFourAlsoNeedsCulture()
        {
            var days = new[] { Full(1), Full(2), Full(3), Full(4) };
            Assert.False(HouseholdLivingRules.Supports(days, 4));
            // Culture on a single day of the four is enough for level 4. UpgradeReady stays false
            // for a household already at level 4.
            days[2].culture = 1;
            Assert.True(HouseholdLivingRules.Supports(days, 4));
            Assert.False(HouseholdLivingRules.UpgradeReady(State(4, days), 4));
        }

        [Fact]
        public void FourFailingDaysDropALevelAndCancelThePreparedUpgrade()
        {
            var s = State(3);
            s.prepareUpgrade = true;
            // An empty history evaluated at day 3 counts three shortage days without dropping a
            // level. Day 4 makes four, which drops the level to 2, resets the count, clears
            // preparation and sets the target to 2.
            HouseholdLivingRules.Evaluate(s, 3);
            Assert.Equal((3, 3), (s.level, s.shortageDays));
            HouseholdLivingRules.Evaluate(s, 4);
            Assert.Equal((2, 0, false, 2), (s.level, s.shortageDays, s.prepareUpgrade, s.target));
        }

        [Fact]
        public void ASatisfiedDayResetsTheShortageAndOldDaysArePruned()
        {
            var s = State(1, Full(3), Full(6), Full(9), Full(10));
            s.shortageDays = 2;
            s.lastEvaluatedDay = 2;
            HouseholdLivingRules.Evaluate(s, 3);
            Assert.Equal(0, s.shortageDays);
            // With the window ending at day 10, days 6 and earlier are pruned, leaving 9 and 10.
            HouseholdLivingRules.Evaluate(s, 10);
            Assert.Equal(new[] { 9, 10 }, s.days.ConvertAll(d => d.day));
            Assert.Equal(0, s.shortageDays);
        }

        [Fact]
        public void OldSavesDerivePreparationFromTheirTargetOnce()
        {
            var s = new HouseholdLivingState { level = 2, target = 3, happiness = 80, qualifyingDays = 5 };
            // On an old save, preparation is derived from a target above the level, happiness
            // becomes 50, qualifying days reset, and manualVersion is set to 1. A second call
            // restores the target to 3.
            HouseholdLivingRules.Normalize(s);
            Assert.Equal((true, 3, 50, 0, 1), (s.prepareUpgrade, s.target, s.happiness, s.qualifyingDays, s.manualVersion));
            s.target = 1;
            HouseholdLivingRules.Normalize(s);
            Assert.Equal((true, 3), (s.prepareUpgrade, s.target));
        }

        [Fact]
        public void DayRecordsOnlyGrowAndLegacyDaysKeepTheirNeed()
        {
            var s = State(1);
            HouseholdLivingRules.Day(s, 5, 4, 4);
            // A second record for day 5 with smaller numbers keeps 4 and 4 and adds nothing.
            var d = HouseholdLivingRules.Day(s, 5, 2, 1);
            Assert.Equal((4, 4, 1), (d.required, d.people, s.days.Count));
            d.legacyFoodUnits = true;
            // A legacy day keeps its need of 4 even when 9 is asked.
            Assert.Equal(4, HouseholdLivingRules.Day(s, 5, 9).required);
        }
    }
}
