// The host's part: stands in for Unity's player. Boots the game, then ticks frames or runs a script of commands.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        // dotnet run --project stubs/Player -- [--scene NAME] [--script FILE] [--frames N] [game args]
        // Arguments it does not know are the game's (Environment.GetCommandLineArgs).
        public static int Main(string[] args)
        {
            string scene = "StartMenu", script = null;
            int frames = -1;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--scene") scene = args[++i];
                else if (args[i] == "--script") script = args[++i];
                else if (args[i] == "--frames") frames = int.Parse(args[++i]);
            }
            ScriptRunner runner = new ScriptRunner(Console.Out);
            try
            {
                Assembly.Load("TopDownActionRPG");
                PlayerLoopHost.Boot(scene);
                if (frames >= 0) runner.FrameLimit = frames;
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
