using System.Linq;
using System.Text.RegularExpressions;
using TopDownActionRPG.Expedition.Generation;
using UnityEngine;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // The developer sandboxes, each started as the player starts it (--scene NAME) and driven by its own inputs.
    public class SandboxTests
    {
        [Fact]
        public void CombatSandboxKnightWoundsTheOrc()
        {
            using GameSession session = new GameSession("CombatSandbox");
            // Aim right at the orc as it closes in, release the left button for a light attack, let the swing land.
            string screen = session.Run("mouse 1800 540", "wait 0.5", "mouseclick 1800 540", "wait 0.5", "screen");

            Match health = Regex.Match(screen, @"兽人  (\d+) / (\d+) 生命");
            Assert.True(health.Success, screen);
            Assert.True(int.Parse(health.Groups[1].Value) < int.Parse(health.Groups[2].Value), screen);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void CampSandboxRerollsAndSwitchesLayouts()
        {
            using GameSession session = new GameSession("CampGenerationSandbox");
            session.Run("frames 2");
            ProceduralCampEnvironment2D environment = Object.FindAnyObjectByType<ProceduralCampEnvironment2D>();
            Assert.Equal(12, environment.CurrentLayout.Seed);
            Assert.NotEmpty(environment.transform.Find("Generated Camp/Fence Tiles").Cast<Transform>());

            session.Run("key R", "frames 2");
            Assert.Equal(13, environment.CurrentLayout.Seed);
            session.Run("key Digit3", "frames 2");
            Assert.Equal(CampArchetype.Stockade, environment.Archetype);
            // The old camp goes when the new one is built.
            Assert.Single(environment.transform.Cast<Transform>(), child => child.name == "Generated Camp");
            Assert.Equal(0, session.Exceptions);
        }
    }
}
