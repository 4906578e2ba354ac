// The host's part: runs the player's script commands (DESIGN.md "The player") through the player loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace Player
{
    public class ScriptRunner
    {
        private readonly TextWriter output;

        // The game assembly is loaded here, so that PlayerLoopHost.Boot finds its [RuntimeInitializeOnLoadMethod] hooks.
        public ScriptRunner(TextWriter output)
        {
            this.output = output;
            Assembly.Load("TopDownActionRPG");
        }

        // The run stops once Time.frameCount reaches this, or the game quits.
        internal int FrameLimit = int.MaxValue;

        private bool Stopped => PlayerLoopHost.QuitRequested || Time.frameCount >= FrameLimit;

        public void Run(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                if (Stopped) return;
                Execute(line);
            }
        }

        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (command.ToLowerInvariant())
            {
                case "wait": Tick((int)Math.Ceiling(Number(argument) * 60f - 1e-4)); break;
                case "frames": Tick((int)Number(argument)); break;
                case "key":
                    Key(argument).Queue(true);
                    Key(argument).Queue(false);
                    HostUi.KeyPressed(argument);
                    break;
                case "hold":
                    Key(argument).Queue(true);
                    HostUi.KeyPressed(argument);
                    break;
                case "release": Key(argument).Queue(false); break;
                case "click":
                    if (!HostUi.Click(argument)) throw new InvalidOperationException($"click: no active button labelled '{argument}'");
                    break;
                case "mouse":
                    HostUi.PointerMoved(Move(argument));
                    break;
                case "mouseclick":
                    Vector2 point = Move(argument);
                    Mouse.current.leftButton.Queue(true);
                    Mouse.current.leftButton.Queue(false);
                    HostUi.PointerMoved(point);
                    HostUi.PointerClicked(point);
                    break;
                case "scroll": Mouse.current.Scroll(new Vector2(0f, Number(argument))); break;
                case "screen":
                    foreach (string text in HostUi.ScreenLines()) output.WriteLine(text);
                    break;
                case "scene": PrintScene(); break;
                case "quit": PlayerLoopHost.QuitRequested = true; break;
                default: throw new InvalidOperationException($"unknown script command '{command}'");
            }
        }

        internal void Tick(int frames)
        {
            for (int i = 0; i < frames && !Stopped; i++) PlayerLoopHost.Frame();
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        // A keyboard key by its control name, or a mouse button (leftButton, rightButton, middleButton).
        private static ButtonControl Key(string name)
            => Keyboard.current.Key(name) ?? MouseButton(name) ?? throw new InvalidOperationException($"unknown key '{name}'");

        private static ButtonControl MouseButton(string name) => name.ToLowerInvariant() switch
        {
            "leftbutton" => Mouse.current.leftButton,
            "rightbutton" => Mouse.current.rightButton,
            "middlebutton" => Mouse.current.middleButton,
            _ => null
        };

        private static Vector2 Move(string argument)
        {
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new InvalidOperationException($"expected X Y, got '{argument}'");
            Vector2 point = new Vector2(Number(parts[0]), Number(parts[1]));
            Mouse.current.MoveTo(point);
            return point;
        }

        // The active scene, then the objects kept by DontDestroyOnLoad: active objects with their components, indented.
        private void PrintScene()
        {
            Scene active = SceneManager.GetActiveScene();
            output.WriteLine("Scene: " + active.name);
            List<Transform> kept = new List<Transform>();
            foreach (Transform root in Transform.Roots)
            {
                if (root.gameObject.scene == active) Print(root, 1);
                else kept.Add(root);
            }
            if (kept.Count > 0) output.WriteLine("DontDestroyOnLoad:");
            foreach (Transform root in kept) Print(root, 1);
        }

        private void Print(Transform transform, int depth)
        {
            if (!transform.gameObject.activeSelf) return;
            List<string> names = new List<string>();
            foreach (Component component in transform.gameObject.GetComponents<Component>()) names.Add(component.GetType().Name);
            output.WriteLine(new string(' ', depth * 2) + transform.gameObject.name + " [" + string.Join(", ", names) + "]");
            for (int i = 0; i < transform.childCount; i++) Print(transform.GetChild(i), depth + 1);
        }
    }
}
