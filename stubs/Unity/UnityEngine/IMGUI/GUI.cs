// Stand-in for Unity's IMGUI (GUI, GUILayout).
// Nothing is drawn; labels, boxes and buttons of each OnGUI pass are recorded for the screen print, and a button returns true in the pass after the player clicked it.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin current;

        static GUI() { GuiPass.Hook(); }

        public static GUISkin skin
        {
            get
            {
                if (current == null) current = ScriptableObject.CreateInstance<GUISkin>();
                return current;
            }
            set => current = value;
        }

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static void Label(Rect position, string text) => GuiPass.Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => GuiPass.Record(text);

        public static void Box(Rect position, string text) => GuiPass.Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => GuiPass.Record(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiPass.Record(content.text);

        public static bool Button(Rect position, string text) => GuiPass.Button(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => GuiPass.Button(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GuiPass.Button(position, content.text);

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // The player does not scroll, so the position comes back unchanged; the view's contents are offset by it.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            GuiPass.Push(new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y));
            return scrollPosition;
        }

        public static void EndScrollView() => GuiPass.Pop();

        // The window's title is recorded and its contents drawn by func inside its rect, which comes back unmoved.
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiPass.Record(text);
            GuiPass.Push(clientRect.position);
            try { func(id); }
            finally { GuiPass.Pop(); }
            return clientRect;
        }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    // Layout is not computed: a GUILayout button has no rect, so only a click by label reaches it.
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) => GuiPass.Push(screenRect.position);
        public static void BeginArea(Rect screenRect, GUIStyle style) => GuiPass.Push(screenRect.position);
        public static void EndArea() => GuiPass.Pop();

        public static bool Button(string text, params GUILayoutOption[] options) => GuiPass.Button(null, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiPass.Record(text);

        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
    }

    // One OnGUI pass: what it showed, the GUI-space origin of nested areas, and the click armed for it.
    internal static class GuiPass
    {
        private static List<string> lines = new List<string>(), lastLines = new List<string>();
        private static List<string> buttons = new List<string>(), lastButtons = new List<string>();
        private static readonly Stack<Vector2> origins = new Stack<Vector2>();
        private static Vector2 origin;
        private static string armedLabel;
        private static Vector2? armedPoint;

        static GuiPass()
        {
            PlayerLoopHost.GuiPassStarting += Begin;
            PlayerLoopHost.GuiPassEnded += End;
        }

        internal static void Hook() { }

        private static void Begin()
        {
            lines.Clear();
            buttons.Clear();
            origins.Clear();
            origin = Vector2.zero;
            GUI.enabled = true;
            GUI.color = Color.white;
            var pointer = EventSystems.UiEvents.PointerPosition;
            Event.current = new Event { mousePosition = pointer is Vector2 p ? new Vector2(p.x, Screen.height - p.y) : Vector2.zero };
        }

        // The pass's lines become the screen's; an armed click not taken by this pass is dropped.
        private static void End()
        {
            (lastLines, lines) = (lines, lastLines);
            (lastButtons, buttons) = (buttons, lastButtons);
            armedLabel = null;
            armedPoint = null;
            Event.current = null;
        }

        internal static List<string> LastLines => lastLines;

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) lines.Add(text);
        }

        internal static void Push(Vector2 offset)
        {
            origins.Push(origin);
            origin += offset;
        }

        internal static void Pop()
        {
            if (origins.Count > 0) origin = origins.Pop();
        }

        internal static bool Button(Rect? position, string text)
        {
            Record(text);
            if (!GUI.enabled) return false;
            if (!string.IsNullOrEmpty(text)) buttons.Add(text);
            if (armedLabel != null && text != null && text.Contains(armedLabel))
            {
                armedLabel = null;
                return true;
            }
            if (armedPoint is Vector2 p && position is Rect r && new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height).Contains(p))
            {
                armedPoint = null;
                return true;
            }
            return false;
        }

        // Arms the next pass for an enabled button of the last pass whose label contains text.
        internal static bool ArmLabel(string text)
        {
            if (!lastButtons.Exists(b => b.Contains(text))) return false;
            armedLabel = text;
            return true;
        }

        // Arms the next pass for the GUI.Button under a screen point (GUI space has y down from the top).
        internal static void ArmPoint(Vector2 screen) => armedPoint = new Vector2(screen.x, Screen.height - screen.y);
    }
}
