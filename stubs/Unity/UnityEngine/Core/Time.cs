// Stand-in for Unity's Time: each frame advances a fixed 1/60 s scaled by timeScale, so every run repeats.
namespace UnityEngine
{
    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;

        private static double s_Time, s_UnscaledTime, s_DeltaTime, s_FixedTime;
        internal static bool s_InFixedStep;

        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : (float)s_DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_UnscaledTime;
        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime => frameCount > 0 ? (float)FrameSeconds : 0f;
        public static float unscaledTime => (float)s_UnscaledTime;

        internal static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        internal static double unscaledTimeAsDouble => s_UnscaledTime;

        internal static void Advance()
        {
            frameCount++;
            s_DeltaTime = FrameSeconds * timeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += FrameSeconds;
        }

        // Whether one more fixed step fits in the scaled time that has passed; takes it if so.
        internal static bool TakeFixedStep()
        {
            if (s_FixedTime + fixedDeltaTime > s_Time) return false;
            s_FixedTime += fixedDeltaTime;
            return true;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_DeltaTime = s_FixedTime = 0;
            s_InFixedStep = false;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }
}
