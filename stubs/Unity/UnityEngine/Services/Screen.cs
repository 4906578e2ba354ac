// Stand-in for Unity's Screen, Resolution and FullScreenMode: a headless 1920x1080 display.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public struct Resolution
    {
        public int width { get; internal set; }
        public int height { get; internal set; }

        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        // The headless monitor; the window starts filling it.
        internal const int MonitorWidth = 1920, MonitorHeight = 1080;
        private static int windowWidth = MonitorWidth, windowHeight = MonitorHeight;
        internal static FullScreenMode fullScreenMode = FullScreenMode.FullScreenWindow;

        public static int width => windowWidth;
        public static int height => windowHeight;
        public static Rect safeArea => new Rect(0f, 0f, windowWidth, windowHeight);

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        // In a window this is the desktop's resolution, in full screen the screen's own.
        public static Resolution currentResolution
            => fullScreen ? new Resolution { width = windowWidth, height = windowHeight } : new Resolution { width = MonitorWidth, height = MonitorHeight };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            windowWidth = width;
            windowHeight = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
