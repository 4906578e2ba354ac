// Stand-in for Unity's UI input handling as the player drives it (HostUi, the host API of the UI).
// Clicks, pointer and keys reach the UI through UnityEngine.EventSystems.UiEvents; the screen print reads its labels and the last IMGUI pass.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    internal static class HostUi
    {
        static HostUi() { UiEvents.Hook(); }

        internal static bool Click(string text) => UiEvents.Click(text);

        internal static void PointerMoved(Vector2 screenPosition) => UiEvents.PointerMoved(screenPosition);

        internal static void PointerClicked(Vector2 screenPosition) => UiEvents.PointerClicked(screenPosition);

        internal static void KeyPressed(string key) => UiEvents.KeyPressed(key);

        // Every active label's text in hierarchy order, then the labels, boxes and buttons of the last OnGUI pass.
        internal static List<string> ScreenLines()
        {
            var lines = UiEvents.ScreenLines();
            lines.AddRange(GuiPass.LastLines);
            return lines;
        }
    }
}
