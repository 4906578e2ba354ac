/*
 * Checks the pure mood rules against values worked out by hand, using default settings and no game
 * session. Mood decays exponentially toward an equilibrium, and most expected values below come
 * from that formula.
 */
using System;
using TopDownActionRPG.Settlement.Mood;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class MoodRulesTests
    {
        /// <summary>
        /// Shared default settings; the baseline and event tests build their own.
        /// </summary>
        private static readonly MoodSettings S = new MoodSettings();
        /// <summary>
        /// Decay rate ln 2 / 360 ≈ 0.001925 per minute, a half-life of 360 minutes. The condition
        /// rates are divided by 60 to put them on the same per-minute footing.
        /// </summary>
        private static readonly double K = Math.Log(2) / 6 / 60;

        [Theory]
        [InlineData(19.9, MoodBand.Miserable, 0.5)]
        [InlineData(20, MoodBand.Low, 0.9)]
        [InlineData(40, MoodBand.Normal, 1.0)]
        [InlineData(60, MoodBand.Normal, 1.0)]
        [InlineData(60.1, MoodBand.Good, 1.2)]
        [InlineData(80, MoodBand.Excellent, 1.5)]
        public void BandsSetWorkEfficiency(double value, MoodBand band, double efficiency)
        {
            // Edges fall as 19.9 Miserable, 20 Low, 60 still Normal, 60.1 Good and 80 Excellent;
            // efficiency is compared exactly.
            Assert.Equal(band, MoodRules.Band(value));
            Assert.Equal(efficiency, MoodRules.Efficiency(value, S));
        }

        [Fact]
        public void ColdOutweighsUnclothedAndConditionsAdd()
        {
            // Conditions are flags whose rates add: Cold with Unclothed gives −3, Unclothed with
            // Hungry gives −5.
            Assert.Equal(-3, MoodRules.ConditionRate(MoodCondition.Cold | MoodCondition.Unclothed, S));
            Assert.Equal(-5, MoodRules.ConditionRate(MoodCondition.Unclothed | MoodCondition.Hungry, S));
            Assert.Equal(55, MoodRules.Baseline(new MoodSettings { baseline = 90 }));
        }

        [Fact]
        public void MoodSettlesTowardTheConditionEquilibrium()
        {
            var p = new ResidentMoodState { conditionRate = -3 };
            // 1e6 minutes is thousands of half-lives, so the prediction equals the equilibrium: 50
            // − 0.05 / 0.001925 ≈ 24.03. Resting halves the pull to about 37.02, and a −30 rate
            // would go below zero, so it is held at 0.
            Assert.Equal(50 - 3 / 60.0 / K, MoodRules.Predict(p, 1e6, S), 6);
            p.activity = MoodActivity.Resting;
            Assert.Equal(50 - 1.5 / 60.0 / K, MoodRules.Predict(p, 1e6, S), 6);
            p.conditionRate = -30;
            Assert.Equal(0, MoodRules.Predict(p, 1e6, S));
        }

        [Fact]
        public void RestResetsContinuousWorkAfterHalfAnHour()
        {
            var p = new ResidentMoodState { continuousWorkMinutes = 300, activity = MoodActivity.Resting };
            // The second argument is a minute, not a length: rest up to minute 20 is too short,
            // minute 30 clears the work, and a later call at minute 10 leaves the settled minute
            // at 30.
            MoodRules.Advance(p, 20, S);
            Assert.Equal(300, p.continuousWorkMinutes);
            MoodRules.Advance(p, 30, S);
            Assert.Equal(0, p.continuousWorkMinutes);
            MoodRules.Advance(p, 10, S);
            Assert.Equal(30, p.lastSettledMinute);
        }

        [Fact]
        public void WorkIsWeightedByTheBandsItPassesThrough()
        {
            var p = new ResidentMoodState { value = 85 };
            // Mood falls from 85 toward 24 and crosses 80 after t minutes: 1.5 before, 1.2 after.
            double eq = 50 - 3 / 60.0 / K, t = Math.Log((85 - eq) / (80 - eq)) / K;
            // Here t = ln(60.97 / 55.97) / K ≈ 44.4 minutes, so the work is about 44.4 × 1.5 +
            // 15.6 × 1.2 ≈ 85.3. With the last argument false, the state is left untouched.
            Assert.Equal(t * 1.5 + (60 - t) * 1.2, MoodRules.Work(p, 60, 60, MoodWork.Ordinary, S, false), 6);
            Assert.Equal((85, 0), (p.value, p.lastSettledMinute));
        }

        [Fact]
        public void WorkPastSixHoursAddsOvertime()
        {
            ResidentMoodState fresh = new ResidentMoodState(), tired = new ResidentMoodState { continuousWorkMinutes = 300 };
            MoodRules.Work(fresh, 120, 120, MoodWork.Ordinary, S, true);
            // The tired worker's 300 + 120 minutes passes 360, so overtime lowers his mood below
            // the fresh worker's.
            MoodRules.Work(tired, 120, 120, MoodWork.Ordinary, S, true);
            Assert.True(tired.value < fresh.value);
            Assert.Equal((420, 120), (tired.continuousWorkMinutes, tired.lastSettledMinute));
        }

        [Fact]
        public void EventsApplyOnceAndNeverBeforeTheSettledTime()
        {
            var p = new ResidentMoodState { value = 95 };
            var s = new MoodSettings { historyLimit = 1 };
            // 95 + 20 is capped at 100. The same id "a" is refused, and so is an event at minute
            // 5, which is before the settled minute 10. historyLimit 1 keeps only "b".
            Assert.True(MoodRules.Event(p, MoodEventKind.Achievement, "a", 0, 20, 1, null, s));
            Assert.Equal(100, p.value);
            Assert.False(MoodRules.Event(p, MoodEventKind.Achievement, "a", 10, 20, 1, null, s));
            Assert.True(MoodRules.Event(p, MoodEventKind.Meal, "b", 10, -5, 1, null, s));
            Assert.False(MoodRules.Event(p, MoodEventKind.Meal, "c", 5, -5, 1, null, s));
            Assert.Equal("b", Assert.Single(p.events).id);
        }

        [Theory]
        [InlineData(0, 1, 8)]
        [InlineData(0, 3, -8)]
        [InlineData(0, 9, -12)]
        [InlineData(7, 2, 0)]
        public void MealsPleaseLessAsHouseholdsRise(int quality, int level, double delta)
        {
            // At quality 0 the meal pleases at level 1 (+8) and displeases at levels 3 and 9;
            // quality 7 at level 2 gives 0.
            Assert.Equal(delta, MoodRules.MealDelta(quality, level));
        }

        [Theory]
        [InlineData(50, 0.34, 1)]
        [InlineData(50, 0.74, 0)]
        [InlineData(50, 0.75, -1)]
        [InlineData(90, 0.84, 1)]
        public void ConversationOutcomeFollowsMood(double mood, double roll, int outcome)
        {
            // At mood 50, rolls below 0.35 come out positive and rolls from 0.75 negative; at mood
            // 90 a roll of 0.84 is still positive.
            Assert.Equal(outcome, MoodRules.ConversationOutcome(mood, roll));
        }

        [Fact]
        public void NormalizeKeepsTheFirstOfDuplicatesAndRepairsValues()
        {
            var state = new VillageMoodState();
            state.residents.Add(new ResidentMoodState { residentId = "a", value = double.NaN, conditionRate = 4, lastSettledMinute = 500 });
            state.residents.Add(new ResidentMoodState { residentId = "a", value = 10 });
            state.residents.Add(new ResidentMoodState { residentId = " " });
            // The first "a" is kept; NaN becomes 50, rate 4 becomes 0, and the settled minute 500
            // is cut to the current minute 100. The blank id is dropped.
            MoodRules.Normalize(state, 100, S);
            var p = Assert.Single(state.residents);
            Assert.Equal((50.0, 0.0, 100.0), (p.value, p.conditionRate, p.lastSettledMinute));
        }
    }
}
