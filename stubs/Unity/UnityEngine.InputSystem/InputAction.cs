// Stand-in for Unity's Input System actions: bindings by control path ("<Keyboard>/w"), 2DVector composites,
// read from the devices while the action is enabled.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value = 0,
        Button = 1
    }

    public sealed class InputAction : IDisposable
    {
        // A plain binding has a path; a composite has its parts (Up/Down/Left/Right) instead.
        internal sealed class Binding
        {
            internal string Path;
            internal readonly Dictionary<string, string> Parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly List<Binding> m_Bindings = new List<Binding>();
        private bool m_Enabled;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }

        public InputActionType type { get; }

        public string expectedControlType { get; set; }

        /// <summary>
        /// Only the path is kept here; the interactions, processors and groups arguments are
        /// dropped, while Unity applies them to the binding.
        /// </summary>
        public void AddBinding(string path, string interactions = null, string processors = null, string groups = null)
            => m_Bindings.Add(new Binding { Path = path });

        /// <summary>
        /// The composite name is ignored, so every composite reads as a 2DVector, whereas Unity
        /// builds the composite type it names.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            Binding binding = new Binding();
            m_Bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        public void Enable() => m_Enabled = true;

        public void Disable() => m_Enabled = false;

        public void Dispose() => m_Enabled = false;

        /// <summary>
        /// This stub reads only Vector2 and float, while Unity reads any value type its bound
        /// controls produce.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)ReadVector();
            if (typeof(TValue) == typeof(float)) return (TValue)(object)ReadFloat();
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
        }

        public bool IsPressed() => Any(b => b.isPressed);

        public bool WasPressedThisFrame() => Any(b => b.wasPressedThisFrame);

        public bool WasReleasedThisFrame() => Any(b => b.wasReleasedThisFrame) && !Any(b => b.isPressed);

        private bool Any(Func<ButtonControl, bool> test)
        {
            if (!m_Enabled) return false;
            foreach (Binding binding in m_Bindings)
            {
                if (binding.Path != null && Button(binding.Path) is ButtonControl button && test(button)) return true;
                foreach (string part in binding.Parts.Values)
                    if (Button(part) is ButtonControl key && test(key)) return true;
            }
            return false;
        }

        private float ReadFloat()
        {
            float value = 0f;
            if (!m_Enabled) return value;
            foreach (Binding binding in m_Bindings)
                if (binding.Path != null && Button(binding.Path) is ButtonControl button) value = Math.Max(value, button.ReadValue());
            return value;
        }

        // The most actuated binding wins, as the Input System resolves a Value action.
        private Vector2 ReadVector()
        {
            Vector2 best = new Vector2(0f, 0f);
            if (!m_Enabled) return best;
            foreach (Binding binding in m_Bindings)
            {
                Vector2 value = binding.Path != null ? Stick(binding.Path) : Composite(binding);
                if (value.sqrMagnitude > best.sqrMagnitude) best = value;
            }
            return best;
        }

        // The 2DVector composite in its default (digital, normalized) mode.
        private static Vector2 Composite(Binding binding)
        {
            float Part(string part) => binding.Parts.TryGetValue(part, out string path) && Button(path) is ButtonControl b ? b.ReadValue() : 0f;
            Vector2 value = new Vector2(Part("Right") - Part("Left"), Part("Up") - Part("Down"));
            return value.sqrMagnitude > 0f ? value.normalized : value;
        }

        /// <summary>
        /// Only keyboard keys, the three mouse buttons and the gamepad's south and east buttons
        /// resolve here; any other path gives null and never actuates, whereas Unity resolves any
        /// control path.
        /// </summary>
        private static ButtonControl Button(string path)
        {
            (string device, string control) = Split(path);
            switch (device)
            {
                case "keyboard": return Keyboard.current?.Key(control);
                case "mouse":
                    Mouse mouse = Mouse.current;
                    if (mouse == null) return null;
                    return control == "leftbutton" ? mouse.leftButton : control == "rightbutton" ? mouse.rightButton : control == "middlebutton" ? mouse.middleButton : null;
                case "gamepad":
                    Gamepad pad = Gamepad.current;
                    if (pad == null) return null;
                    return control == "buttonsouth" ? pad.buttonSouth : control == "buttoneast" ? pad.buttonEast : null;
            }
            return null;
        }

        private static Vector2 Stick(string path)
        {
            (string device, string control) = Split(path);
            Gamepad pad = Gamepad.current;
            if (device != "gamepad" || pad == null) return new Vector2(0f, 0f);
            return control == "leftstick" ? pad.leftStick.ReadValue() : control == "rightstick" ? pad.rightStick.ReadValue() : new Vector2(0f, 0f);
        }

        private static (string device, string control) Split(string path)
        {
            int slash = path.IndexOf('/');
            if (slash < 0) return (string.Empty, path.ToLowerInvariant());
            return (path.Substring(0, slash).Trim('<', '>').ToLowerInvariant(), path.Substring(slash + 1).ToLowerInvariant());
        }

        public struct CompositeSyntax
        {
            private readonly Binding m_Binding;

            internal CompositeSyntax(Binding binding) { m_Binding = binding; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                m_Binding.Parts[name] = binding;
                return this;
            }
        }
    }
}
