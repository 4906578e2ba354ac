// Stand-in for Unity's UI input handling as the player drives it (placeholder; the UI stand-in fills it).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class HostUi
    {
        internal static bool Click(string text) => false;

        internal static void PointerMoved(Vector2 screenPosition) { }

        internal static void PointerClicked(Vector2 screenPosition) { }

        internal static void KeyPressed(string key) { }

        internal static List<string> ScreenLines() => new List<string>();
    }
}
