using System;
using System.IO;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Tests
{
    // Starts the game as the player does (hooks, then the first scene) in a new data folder, and drives it
    // through the player's ScriptRunner. Run returns what the script printed (screen, scene). The campaign starts
    // empty, as in a fresh player, and the game plays in English unless the data folder's settings say otherwise.
    public sealed class GameSession : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly Player.ScriptRunner runner;

        public GameSession(string scene = "StartMenu", string dataPath = null)
        {
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "topdown-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("TOPDOWN_DATA_PATH", DataPath);
            PlayerLoopHost.Reset();
            CampaignSession.Reset();
            GameLocalization.SetLanguage(GameLanguage.English, false);
            runner = new Player.ScriptRunner(output);
            PlayerLoopHost.Boot(scene);
        }

        public string DataPath { get; }

        public string Run(params string[] lines)
        {
            output.GetStringBuilder().Clear();
            runner.Run(lines);
            return output.ToString();
        }

        // Exceptions that escaped the game's code since the start, as the player counts them for its exit code.
        public int Exceptions => UnityEngine.Debug.ExceptionCount;

        public void Dispose()
        {
            PlayerLoopHost.Shutdown();
            PlayerLoopHost.Reset();
        }
    }
}
