// Stand-in for Unity's Application: paths, platform, version and quitting of the player.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's Application, taking the platform from the running OS and treating
    /// quitting as a requested flag and exit code for the player loop.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        internal static int ExitCode;
        private static bool s_QuittingRaised;

        public static event Action quitting;

        // The stand-in holds no list of scenes: every scene the game names is taken to be in the build.
        public static bool CanStreamedLevelBeLoaded(string levelName) => !string.IsNullOrEmpty(levelName);

        // The build folder, which holds the Resources folder.
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static bool isEditor => false;

        public static bool isPlaying { get; internal set; }

        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("TOPDOWN_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TopDownActionRPG");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static bool runInBackground { get; set; }

        // The game assembly's version stands for the player's bundle version.
        public static string version
        {
            get
            {
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetName().Name == "TopDownActionRPG") return assembly.GetName().Version?.ToString(3) ?? string.Empty;
                return string.Empty;
            }
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// Unlike Unity, which shuts the player down, this only records the code and sets a flag.
        /// </summary>
        public static void Quit(int exitCode)
        {
            ExitCode = exitCode;
            PlayerLoopHost.QuitRequested = true;
        }

        internal static void RaiseQuitting()
        {
            if (s_QuittingRaised) return;
            s_QuittingRaised = true;
            PlayerLoopHost.Raise(quitting);
        }

        internal static void Reset()
        {
            quitting = null;
            s_QuittingRaised = false;
            isPlaying = false;
            ExitCode = 0;
        }
    }
}
