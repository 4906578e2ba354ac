// Stand-in for Unity's Input System devices: keyboard, mouse and gamepad controls, set by the player from its script.
// Each queued change takes effect at the start of a frame, one change per control a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unlike Unity's InputControl&lt;TValue&gt;, which is abstract and reads the device's state,
    /// this one returns a value the stub stores directly.
    /// </summary>
    public class InputControl<TValue> where TValue : struct
    {
        internal TValue m_Value;

        internal InputControl() { }

        public TValue ReadValue() => m_Value;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private readonly Queue<bool> m_Pending = new Queue<bool>();
        private int m_PressFrame = -1, m_ReleaseFrame = -1;

        internal ButtonControl() { }

        public bool isPressed => m_Value >= 0.5f;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

        internal void Queue(bool down) => m_Pending.Enqueue(down);

        internal void Apply()
        {
            if (m_Pending.Count == 0) return;
            bool down = m_Pending.Dequeue();
            if (down == isPressed) return;
            m_Value = down ? 1f : 0f;
            if (down) m_PressFrame = Time.frameCount;
            else m_ReleaseFrame = Time.frameCount;
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        // Input System control names of the keys.
        private static readonly string[] Names =
        {
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash", "leftBracket",
            "rightBracket", "minus", "equals", "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl", "escape",
            "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace", "pageDown", "pageUp", "home", "end", "insert", "delete",
            "numpadEnter", "numpadPlus", "numpadMinus", "numpadMultiply", "numpadDivide", "numpadPeriod"
        };

        /// <summary>
        /// No controls are built for capsLock, numLock, printScreen or the meta keys, though
        /// Unity's Keyboard has them, so Key gives null for those names.
        /// </summary>
        internal readonly Dictionary<string, ButtonControl> m_Keys = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        internal Keyboard()
        {
            foreach (string name in Names) m_Keys[name] = new ButtonControl();
            for (char c = 'a'; c <= 'z'; c++) m_Keys[c.ToString()] = new ButtonControl();
            for (int i = 0; i <= 9; i++)
            {
                m_Keys["digit" + i] = new ButtonControl();
                m_Keys["numpad" + i] = new ButtonControl();
            }
            for (int i = 1; i <= 12; i++) m_Keys["f" + i] = new ButtonControl();
        }

        public static Keyboard current { get; internal set; } = new Keyboard();

        // The key of that control name (case ignored), or null.
        internal ButtonControl Key(string name) => m_Keys.TryGetValue(name, out ButtonControl key) ? key : null;

        /// <summary>
        /// Only these key properties exist. Unity's Keyboard also has cKey, f2Key and the rest,
        /// whose controls are in m_Keys here but can be reached only through Key.
        /// </summary>
        public ButtonControl aKey => m_Keys["a"];
        public ButtonControl bKey => m_Keys["b"];
        public ButtonControl dKey => m_Keys["d"];
        public ButtonControl eKey => m_Keys["e"];
        public ButtonControl fKey => m_Keys["f"];
        public ButtonControl gKey => m_Keys["g"];
        public ButtonControl iKey => m_Keys["i"];
        public ButtonControl mKey => m_Keys["m"];
        public ButtonControl nKey => m_Keys["n"];
        public ButtonControl pKey => m_Keys["p"];
        public ButtonControl qKey => m_Keys["q"];
        public ButtonControl rKey => m_Keys["r"];
        public ButtonControl sKey => m_Keys["s"];
        public ButtonControl tKey => m_Keys["t"];
        public ButtonControl vKey => m_Keys["v"];
        public ButtonControl wKey => m_Keys["w"];
        public ButtonControl digit0Key => m_Keys["digit0"];
        public ButtonControl digit1Key => m_Keys["digit1"];
        public ButtonControl digit2Key => m_Keys["digit2"];
        public ButtonControl digit3Key => m_Keys["digit3"];
        public ButtonControl digit4Key => m_Keys["digit4"];
        public ButtonControl digit5Key => m_Keys["digit5"];
        public ButtonControl digit6Key => m_Keys["digit6"];
        public ButtonControl digit7Key => m_Keys["digit7"];
        public ButtonControl digit8Key => m_Keys["digit8"];
        public ButtonControl digit9Key => m_Keys["digit9"];
        public ButtonControl numpad0Key => m_Keys["numpad0"];
        public ButtonControl numpad1Key => m_Keys["numpad1"];
        public ButtonControl numpad2Key => m_Keys["numpad2"];
        public ButtonControl numpad3Key => m_Keys["numpad3"];
        public ButtonControl numpad4Key => m_Keys["numpad4"];
        public ButtonControl numpad5Key => m_Keys["numpad5"];
        public ButtonControl numpad6Key => m_Keys["numpad6"];
        public ButtonControl numpad7Key => m_Keys["numpad7"];
        public ButtonControl numpad8Key => m_Keys["numpad8"];
        public ButtonControl numpad9Key => m_Keys["numpad9"];
        public ButtonControl numpadEnterKey => m_Keys["numpadEnter"];
        public ButtonControl downArrowKey => m_Keys["downArrow"];
        public ButtonControl upArrowKey => m_Keys["upArrow"];
        public ButtonControl leftArrowKey => m_Keys["leftArrow"];
        public ButtonControl rightArrowKey => m_Keys["rightArrow"];
        public ButtonControl enterKey => m_Keys["enter"];
        public ButtonControl escapeKey => m_Keys["escape"];
        public ButtonControl spaceKey => m_Keys["space"];
        public ButtonControl tabKey => m_Keys["tab"];
        public ButtonControl minusKey => m_Keys["minus"];
        public ButtonControl leftShiftKey => m_Keys["leftShift"];
        public ButtonControl rightShiftKey => m_Keys["rightShift"];
        public ButtonControl f1Key => m_Keys["f1"];
        public ButtonControl f3Key => m_Keys["f3"];
        public ButtonControl f9Key => m_Keys["f9"];

        internal void Apply()
        {
            foreach (ButtonControl key in m_Keys.Values) key.Apply();
        }
    }

    public class Pointer
    {
        private Vector2 m_Moved;

        internal Pointer() { }

        public InputControl<Vector2> position { get; } = new InputControl<Vector2>();
        public InputControl<Vector2> delta { get; } = new InputControl<Vector2>();

        // The position changes at once, so UI events the player sends with the move see it; delta is the move
        // since the last frame, reported for the next frame.
        internal void MoveTo(Vector2 screenPosition)
        {
            m_Moved = new Vector2(m_Moved.x + screenPosition.x - position.m_Value.x, m_Moved.y + screenPosition.y - position.m_Value.y);
            position.m_Value = screenPosition;
        }

        internal virtual void Apply()
        {
            delta.m_Value = m_Moved;
            m_Moved = new Vector2(0f, 0f);
        }
    }

    public class Mouse : Pointer
    {
        internal Mouse() { }

        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public InputControl<Vector2> scroll { get; } = new InputControl<Vector2>();
        private Vector2 m_Scrolled;

        // The wheel turned since the last frame: it reads as scroll for one frame.
        internal void Scroll(Vector2 delta) => m_Scrolled = new Vector2(m_Scrolled.x + delta.x, m_Scrolled.y + delta.y);

        internal override void Apply()
        {
            base.Apply();
            scroll.m_Value = m_Scrolled;
            m_Scrolled = new Vector2(0f, 0f);
            leftButton.Apply();
            rightButton.Apply();
            middleButton.Apply();
        }
    }

    // No gamepad is ever plugged in here: current stays null.
    public class Gamepad
    {
        internal Gamepad() { }

        public static Gamepad current { get; internal set; }

        /// <summary>
        /// Unity's Gamepad also has the other face buttons, shoulders, triggers and d-pad; only
        /// these four controls exist here.
        /// </summary>
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public InputControl<Vector2> leftStick { get; } = new InputControl<Vector2>();
        public InputControl<Vector2> rightStick { get; } = new InputControl<Vector2>();
    }

    public class InputSettings
    {
        public enum ScrollDeltaBehavior
        {
            UniformAcrossAllPlatforms = 0,
            KeepPlatformSpecificInputRange = 1
        }

        /// <summary>
        /// Stored but never read by Mouse here, so scroll is always the summed raw delta; in the
        /// Input System this setting changes how scroll values are scaled.
        /// </summary>
        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; }
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; private set; } = new InputSettings();

        // Start of a frame: queued key, button and pointer changes take effect.
        internal static void Update()
        {
            Keyboard.current?.Apply();
            Mouse.current?.Apply();
        }

        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Gamepad.current = null;
            settings = new InputSettings();
        }
    }
}
