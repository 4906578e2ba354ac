using System;
using System.IO;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.UI;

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

        // The village (--scene SettlementSandbox, or New Game from the title) with the guide's opening card answered,
        // so that time runs.
        public static GameSession Village(bool newGame = false)
        {
            var session = newGame ? new GameSession() : new GameSession("SettlementSandbox");
            if (newGame) session.Run("frames 1", "click " + GameLocalization.Get("save.new_game"));
            session.Run("frames 3", "click " + GameLocalization.Get("guide.start"), "frames 2", "click " + GameLocalization.Get("guide.dismiss"), "frames 2");
            return session;
        }

        // The screen point where a world point shows, as the player's script writes it.
        public static string Screen(Vector2 world)
        {
            Vector3 point = Camera.main.WorldToScreenPoint(world);
            return FormattableString.Invariant($"{point.x} {point.y}");
        }

        // The script command that clicks where a world point shows.
        public static string ClickAt(Vector3 world) => "mouseclick " + Screen(world);

        // The script command that clicks a UI button, found by its object name, where the player sees it.
        public static string Press(string buttonName) => Press(UnityEngine.Object.FindObjectsByType<Button>().First(b => b.name == buttonName));

        public static string Press(Selectable control)
        {
            var rect = (RectTransform)control.transform;
            Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
            return FormattableString.Invariant($"mouseclick {point.x} {point.y}");
        }

        // A click on a UI control where the player sees it, and two frames for it to take effect.
        public static void Click(GameSession game, Selectable control) => game.Run(Press(control), "frames 2");

        // A drag with the left button from one world point to another.
        public static string[] Drag(Vector3 from, Vector3 to)
        {
            Vector3 a = Camera.main.WorldToScreenPoint(from), b = Camera.main.WorldToScreenPoint(to);
            return new[] { $"mouse {a.x:0} {a.y:0}", "hold leftButton", "frames 1", $"mouse {b.x:0} {b.y:0}", "frames 1", "release leftButton", "frames 2" };
        }

        // The text of a key in the game's current language, a printed screen's lines, an item by id, the scene's object of a type.
        public static string T(string key) => GameLocalization.Get(key);

        public static string[] Lines(string screen) => screen.Split('\n', StringSplitOptions.TrimEntries);

        public static ItemDefinition Item(string itemId) => Resources.Load<ItemDefinition>("Items/" + itemId);

        public static TObject Find<TObject>() where TObject : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<TObject>();

        public void Dispose()
        {
            PlayerLoopHost.Shutdown();
            PlayerLoopHost.Reset();
        }
    }
}
