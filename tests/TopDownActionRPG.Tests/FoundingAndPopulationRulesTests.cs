/*
 * Checks the founding camp rules and the population rules. The camp tests cover the opening
 * construction boost, which ends for good, and the food stability check over recorded days. The
 * population tests drive a FamilyGrowthState night by night through PopulationRules.ObserveNight.
 * Blocking reasons, the stable run, the seeded birth draw, pregnancy, maturing, recruiting and
 * isolation are all read back from that state.
 */
using TopDownActionRPG.Settlement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class FoundingAndPopulationRulesTests
    {
        [Fact]
        public void OpeningBuildsAreFastUntilTheQuotaIsMetThenNormalForGood()
        {
            var camp = FoundingCampRules.NewCampaign();
            // Only the cottage call gets speed 4. The storehouse and smithy calls, with their
            // different counts, both get 1.
            Assert.Equal(4, FoundingCampRules.ConstructionSpeed(camp, "building_wooden_cottage", 2, 0, 0));
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_storehouse", 0, 1, 0));
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_smithy", 0, 0, 0));
            // The call with counts 3, 1 and 1 is the one that sets openingConstructionFinished.
            // After it, even zero counts stay at speed 1.
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_well", 3, 1, 1));
            Assert.True(camp.openingConstructionFinished);
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_well", 0, 0, 0));
        }

        [Fact]
        public void SettlingOrAnOldSaveEndsTheOpeningBoost()
        {
            var camp = FoundingCampRules.NewCampaign();
            camp.version = 0;
            // A camp with version 0, as from an old save, gets no boost.
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_well", 0, 0, 0));
            camp = FoundingCampRules.NewCampaign();
            camp.settled = true;
            Assert.Equal(1, FoundingCampRules.ConstructionSpeed(camp, "building_well", 0, 0, 0));
            // Settling ends the boost and also sets the finished flag.
            Assert.True(camp.openingConstructionFinished);
        }

        [Fact]
        public void FoodIsStableAfterTwoMetDaysWithTwoDaysOfRations()
        {
            var camp = FoundingCampRules.NewCampaign();
            FoundingCampRules.Day(camp, 3).needsMet = true;
            // Day returns the same record when asked twice for day 3, so only two days exist.
            FoundingCampRules.Day(camp, 3).foodDelivered = 21;
            var day4 = FoundingCampRules.Day(camp, 4);
            day4.needsMet = true;
            day4.foodDelivered = 20;
            Assert.Equal(2, camp.days.Count);
            // Day 4's 20 falls short, while 21 passes. So the DailyFood threshold lies between the
            // two.
            Assert.False(FoundingCampRules.StableFood(camp, 5, FoundingCampRules.DailyFood));
            day4.foodDelivered = 21;
            Assert.True(FoundingCampRules.StableFood(camp, 5, FoundingCampRules.DailyFood));
            // Asked on day 4, only day 3 lies behind it, so there are not two met days.
            Assert.False(FoundingCampRules.StableFood(camp, 4, FoundingCampRules.DailyFood));
        }

        [Fact]
        public void BirthChanceGrowsWithStableNightsUpToTheCap()
        {
            var settings = new PopulationRuleSettings();
            // Two stable nights give no chance. Four give 0.12, and twenty hit the 0.30 cap.
            Assert.Equal(0, PopulationRules.BirthChance(2, settings));
            Assert.Equal(0.12, PopulationRules.BirthChance(4, settings), 6);
            Assert.Equal(0.30, PopulationRules.BirthChance(20, settings), 6);
        }

        private static readonly string[] Parents = { "ana", "bo" };

        /// <summary>
        /// A good night by default is two adults, no second count, capacity 4, needs met and mood
        /// 50, for family "fam".
        /// </summary>
        private static bool Night(FamilyGrowthState s, int day, int adults = 2, int capacity = 4, bool needs = true, double mood = 50) =>
            PopulationRules.ObserveNight(s, new FamilyPopulationCounts(adults, 0, adults), capacity, needs, mood, day, "fam", Parents, new PopulationRuleSettings());

        [Theory]
        [InlineData(1, 4, true, 50, "adults")]
        [InlineData(2, 2, true, 50, "full")]
        [InlineData(2, 4, false, 50, "needs")]
        [InlineData(2, 4, true, 39, "mood")]
        public void BlockedNightsExplainWhyAndBreakTheRun(int adults, int capacity, bool needs, double mood, string reason)
        {
            // The four cases are one adult, a full house of 2, unmet needs and mood 39. Each
            // resets the run of 5 stable days to 0.
            var s = new FamilyGrowthState { stableDays = 5, lastNight = 9 };
            Assert.False(Night(s, 10, adults, capacity, needs, mood));
            Assert.Equal((reason, 0), (s.blockedReason, s.stableDays));
            // A second good night on the same day 10 is not counted again and leaves the reason in
            // place.
            Assert.False(Night(s, 10));
            Assert.Equal(reason, s.blockedReason);
        }

        [Fact]
        public void BereavementAndCooldownBlockBirths()
        {
            var s = new FamilyGrowthState { bereavedUntilDay = 5 };
            // Day 5 is still bereaved, since bereavedUntilDay includes its own day.
            Night(s, 5);
            Assert.Equal("bereaved", s.blockedReason);
            PopulationRules.CommitBirth(s, 6);
            Night(s, 17);
            // After a birth on day 6 the cooldown still holds on day 17, and it clears on day 18
            // with a new run of 1.
            Assert.Equal("cooldown", s.blockedReason);
            Night(s, 18);
            Assert.Equal(("", 1), (s.blockedReason, s.stableDays));
        }

        [Fact]
        public void GoodNightsInARowLeadToADeterministicPregnancy()
        {
            var s = new FamilyGrowthState();
            Night(s, 1);
            Night(s, 3);
            // The skipped day 2 breaks the run, so night 3 starts it again at 1.
            Assert.Equal(1, s.stableDays);
            int day = 4;
            while (!Night(s, day) && day < 500) day++;
            Assert.Contains(s.pregnantResidentId, Parents);
            Assert.InRange(s.pendingBirthDay, day + 3, day + 6);
            // The draw is the stable hash of the family, night and birth index scaled by 2^32. The
            // same inputs always give the same pregnancy.
            Assert.Equal(PopulationRules.StableHash("fam:night:" + day + ":birth:0") / 4294967296.0, s.lastDraw);
            Assert.True(s.lastDraw < s.lastChance);
            // AdvanceFamily reports the birth only on pendingBirthDay, not the day before.
            Assert.False(PopulationRules.AdvanceFamily(s, new FamilyPopulationCounts(2, 0, 2), s.pendingBirthDay - 1));
            Assert.True(PopulationRules.AdvanceFamily(s, new FamilyPopulationCounts(2, 0, 2), s.pendingBirthDay));
            Night(s, day + 1);
            Assert.Equal("pregnant", s.blockedReason);
        }

        [Fact]
        public void ChildrenMatureOnlyOnTheirSetDay()
        {
            var child = new ResidentPopulationState { age = ResidentAgeStage.Child, adultOnDay = 24 };
            // The child matures on adultOnDay itself and not a day earlier.
            Assert.False(PopulationRules.Mature(child, 23));
            Assert.True(PopulationRules.Mature(child, 24));
            // A child whose adultOnDay was never set does not mature, even by day 99.
            Assert.False(PopulationRules.Mature(new ResidentPopulationState { age = ResidentAgeStage.Child }, 99));
        }

        [Fact]
        public void RecruitingLeavesCareAtHome()
        {
            // With counts (3, 0, 3) one may be recruited, with (3, 2, 3) two may be, and with (1,
            // 0, 5) none.
            Assert.Equal(1, new FamilyPopulationCounts(3, 0, 3).Recruitable);
            Assert.Equal(2, new FamilyPopulationCounts(3, 2, 3).Recruitable);
            Assert.Equal(0, new FamilyPopulationCounts(1, 0, 5).Recruitable);
        }

        [Fact]
        public void IsolationStartsOnTheFirstLoneDayAndClearsWhenJoined()
        {
            var s = new FamilyGrowthState();
            // isolatedSinceDay records the first lone day, 3, and a second lone day does not move
            // it.
            PopulationRules.AdvanceFamily(s, new FamilyPopulationCounts(1, 0, 1), 3);
            PopulationRules.AdvanceFamily(s, new FamilyPopulationCounts(1, 0, 1), 4);
            Assert.Equal(3, s.isolatedSinceDay);
            PopulationRules.AdvanceFamily(s, new FamilyPopulationCounts(2, 0, 2), 5);
            // Two adults clear the isolation back to 0.
            Assert.Equal(0, s.isolatedSinceDay);
        }
    }
}
