using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition.Generation;
using TopDownActionRPG.Siege;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace TopDownActionRPG.Tests
{
    // The developer sandboxes, each started as the player starts it (--scene NAME) and driven by its own inputs.
    // A sandbox that reads the game's command-line switches runs in the player's own process, started with them,
    // since the game reads them from Environment.GetCommandLineArgs.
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

        [Fact]
        public void CampRebuiltTwiceInOneFrameKeepsOneCamp()
        {
            using GameSession session = new GameSession("CampGenerationSandbox");
            session.Run("frames 2");
            ProceduralCampEnvironment2D environment = Object.FindAnyObjectByType<ProceduralCampEnvironment2D>();
            environment.SetArchetype(CampArchetype.Stockade);
            environment.SetSeed(20);
            session.Run("frames 2");
            Assert.Single(environment.transform.Cast<Transform>(), child => child.name == "Generated Camp");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void SiegePassPlaysToItsEndAndReturnsToTheVillage()
        {
            using GameSession session = new GameSession("SiegePassSandbox");
            SiegeBattleFlow2D flow = Object.FindAnyObjectByType<SiegeBattleFlow2D>();
            Assert.Equal(SiegeBattlePhase.Defending, flow.Phase);
            for (int second = 0; second < 90 && flow.Phase != SiegeBattlePhase.Victory && flow.Phase != SiegeBattlePhase.Defeat; second++)
                session.Run("wait 1");
            Assert.True(flow.Phase == SiegeBattlePhase.Victory || flow.Phase == SiegeBattlePhase.Defeat, flow.Phase.ToString());

            session.Run("key E", "frames 2");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.False(CampaignSession.State.siege.inProgress);
            Assert.Equal(1, CampaignSession.State.siege.victories + CampaignSession.State.siege.defeats);
            Assert.Equal(0, session.Exceptions);
        }

        // The field battle is lost, then the defenders fell every assaulter before any breaches the village.
        [Fact]
        public void SiegePassAssaultFelledBeforeABreachIsAVictory()
        {
            using GameSession session = new GameSession("SiegePassSandbox");
            SiegeBattleFlow2D flow = Object.FindAnyObjectByType<SiegeBattleFlow2D>();
            void Fell(CombatFaction faction)
            {
                foreach (UnitDefense2D unit in Object.FindObjectsByType<UnitDefense2D>(FindObjectsInactive.Exclude).Where(u => u.Faction == faction))
                    unit.Health.ApplyDamage(unit.Health.Maximum);
                session.Run("frames 5");
            }
            Fell(CombatFaction.Player);
            Assert.Equal(SiegeBattlePhase.AssaultingDefenses, flow.Phase);
            Fell(CombatFaction.Enemy);
            Assert.Equal(SiegeBattlePhase.Victory, flow.Phase);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void SiegeBootstrapWithoutItsFiveBarriersBuildsNothing()
        {
            using GameSession session = new GameSession("Empty");
            GameObject host = new GameObject("Siege Pass");
            host.SetActive(false);
            host.AddComponent<SiegeBattleBootstrap2D>().Configure(
                new[] { Resources.Load<GameObject>("Combat/Units/AllySoldier") },
                new[] { Resources.Load<GameObject>("Combat/Units/OrcRaider") },
                new[] { Resources.Load<GameObject>("Sandboxes/SiegePass/StoneWall") },
                new[] { Resources.Load<GameObject>("Sandboxes/SiegePass/PassTree") },
                Resources.Load<TerrainVisualPalette>("World/TerrainVisualPalette"),
                Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"), null);

            // The content is checked on waking, before the map is made or a siege begins.
            host.SetActive(true);
            Assert.Equal(1, session.Exceptions);
            Assert.Null(GameObject.Find("World"));
            Assert.False(CampaignSession.State.siege.inProgress);
        }

        [Fact]
        public void FarmingLoopSowsWatersAndHarvestsCarrots()
        {
            // Sow the first plot, water it, advance to the first day of autumn with T, harvest.
            string[] script = new[] { "frames 2", "key E", "frames 2", "key E", "wait 1" }
                .Concat(Enumerable.Repeat(new[] { "key T", "frames 2" }, 14).SelectMany(step => step))
                .Concat(new[] { "screen", "key E", "frames 2", "screen" }).ToArray();
            string output = RunPlayer(script, "--scene", "GameplayLoopSandbox", "-prototypeAccess");

            string[] screens = output.Split("种植沙盒");
            Assert.Contains("第 15 天    水量 5/6\n胡萝卜种子 2    胡萝卜 0", screens[1].Replace("\r", ""));
            Assert.Matches(@"胡萝卜种子 \d+    胡萝卜 [1-9]", screens[2]);
        }

        [Fact]
        public void VisualSandboxToolsAddAFamilyToTheVillage()
        {
            string output = RunPlayer(new[] { "wait 1", "screen", "click +1户", "wait 0.5", "screen" }, "-visualSandbox");

            Assert.Contains("家庭 4 · 居民 11", output);
            Assert.Contains("家庭 5 · 居民 13", output);
            Assert.Contains("已添加 1 户1级家庭", output);
        }

        [Fact]
        public void VisualSandboxPrepareRunsTheVillageLifeDemoSavesAndQuits()
        {
            string data = RunPlayerIn(null, "-visualSandbox", "-villageLifeDemo", "-visualSandboxPrepare", "--frames", "3600").data;

            // The sandbox saves into its own save root, and the demo marks itself done in the campaign.
            string save = File.ReadAllText(Path.Combine(data, "Visual-Sandbox", "Saves", "autosave", "current.json"));
            Assert.Contains("villageLifeDemoVersion\\\":2", save);
        }

        // Runs the player (stubs/Player, beside the tests) in its own process with these arguments and the script,
        // in a new data folder, checks that it exited 0 (no exception escaped the game) and returns what it printed.
        private static string RunPlayer(string[] script, params string[] arguments) => RunPlayerIn(script, arguments).output;

        // As RunPlayer, without a script when there is none; also the data folder it ran in.
        private static (string output, string data) RunPlayerIn(string[] script, params string[] arguments)
        {
            string folder = Path.Combine(Path.GetTempPath(), "topdown-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string scriptFile = Path.Combine(folder, "script.txt");
            if (script != null) File.WriteAllLines(scriptFile, script);
            string host = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            ProcessStartInfo start = new ProcessStartInfo(host) { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string argument in script == null ? arguments : arguments.Concat(new[] { "--script", scriptFile }))
                start.ArgumentList.Add(argument);
            start.Environment["TOPDOWN_DATA_PATH"] = Path.Combine(folder, "data");
            using Process player = Process.Start(start);
            Task<string> output = player.StandardOutput.ReadToEndAsync(), errors = player.StandardError.ReadToEndAsync();
            if (!player.WaitForExit(60000)) player.Kill(true);
            player.WaitForExit();
            Assert.True(player.ExitCode == 0, errors.Result);
            return (output.Result, start.Environment["TOPDOWN_DATA_PATH"]);
        }
    }
}
