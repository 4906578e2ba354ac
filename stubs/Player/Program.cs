// The host's part: stands in for Unity's player. Boots the game, then ticks frames or runs a script of commands.
using System;
using System.IO;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        // dotnet run --project stubs/Player -- [--scene NAME] [--script FILE] [--frames N] [game args]
        // Arguments it does not know are the game's (Environment.GetCommandLineArgs).
        public static int Main(string[] args)
        {
            try
            {
                string scene = "StartMenu", script = null;
                ScriptRunner runner = new ScriptRunner(Console.Out);
                for (int i = 0; i + 1 < args.Length; i++)
                {
                    if (args[i] == "--scene") scene = args[++i];
                    else if (args[i] == "--script") script = args[++i];
                    else if (args[i] == "--frames") runner.FrameLimit = int.Parse(args[++i]);
                }
                PlayerLoopHost.Boot(scene);
                if (script != null) runner.Run(File.ReadLines(script));
                else runner.Tick(int.MaxValue);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
            finally
            {
                PlayerLoopHost.Shutdown();
            }
            if (UnityEngine.Debug.ExceptionCount > 0)
            {
                Console.Error.WriteLine($"{UnityEngine.Debug.ExceptionCount} exception(s) were logged.");
                return 1;
            }
            return Application.ExitCode;
        }
    }
}
