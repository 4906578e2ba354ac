/*
 * Pausing is tracked per owner object. The effective speed is zero while any owner holds a pause
 * and goes back to the set speed once every owner has released. Release reports whether the owner
 * held a pause, and SetSpeed and Reset both refuse negative or NaN speeds.
 */
using System;
using TopDownActionRPG.World.Simulation;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class SimulationTimeStateTests
    {
        [Fact]
        public void WorldStaysPausedUntilEveryOwnerReleases()
        {
            var time = new SimulationTimeState();
            time.SetSpeed(4f);
            object menu = new object(), dialog = new object();
            time.Pause(menu);
            time.Pause(menu);
            time.Pause(dialog);
            Assert.Equal(0f, time.EffectiveSpeed);
            // Menu paused twice, yet one Release lifts its hold, as the 4 after dialog's release
            // shows; the 0 here comes from dialog alone.
            Assert.True(time.Release(menu));
            Assert.Equal(0f, time.EffectiveSpeed);
            Assert.True(time.Release(dialog));
            Assert.Equal(4f, time.EffectiveSpeed);
        }

        [Fact]
        public void ReleasingAnUnknownOrNullOwnerReturnsFalse()
        {
            var time = new SimulationTimeState();
            Assert.False(time.Release(null));
            Assert.False(time.Release(new object()));
            Assert.Throws<ArgumentNullException>(() => time.Pause(null));
        }

        [Theory]
        [InlineData(-1f)]
        [InlineData(float.NaN)]
        public void InvalidSpeedIsRejectedAndResetKeepsThePauses(float speed)
        {
            var time = new SimulationTimeState();
            time.Pause("menu");
            Assert.Throws<ArgumentOutOfRangeException>(() => time.SetSpeed(speed));
            Assert.Throws<ArgumentOutOfRangeException>(() => time.Reset(speed));
            // Both refused calls changed nothing: the one pause stands and the speed is still the
            // default 1.
            Assert.Equal((1, 1f), (time.PauseCount, time.DesiredSpeed));
            time.Reset(2f);
            Assert.Equal((0, 2f), (time.PauseCount, time.EffectiveSpeed));
        }
    }
}
