// Stand-in for Unity's player loop: boot hooks, frames, end-of-frame destruction and scene loads (host API).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class PlayerLoopHost
    {
        private static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();

        internal static bool QuitRequested;

        internal static event Action FrameStarted, FixedStepped, GuiPassStarting, GuiPassEnded, FrameEnded;

        // [RuntimeInitializeOnLoadMethod] hooks in Unity's order around the first scene load.
        internal static void Boot(string firstScene)
        {
            Application.isPlaying = true;
            List<(RuntimeInitializeLoadType type, MethodInfo method)> hooks = Hooks();
            foreach (RuntimeInitializeLoadType type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunHooks(hooks, type);
            SceneManager.LoadNow(firstScene);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static List<(RuntimeInitializeLoadType, MethodInfo)> Hooks()
        {
            List<(RuntimeInitializeLoadType, MethodInfo)> hooks = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            string engine = typeof(Object).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a.GetName().Name, StringComparer.Ordinal))
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == engine)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute != null && method.GetParameters().Length == 0) hooks.Add((attribute.loadType, method));
                    }
                }
            }
            return hooks;
        }

        private static void RunHooks(List<(RuntimeInitializeLoadType type, MethodInfo method)> hooks, RuntimeInitializeLoadType type)
        {
            foreach ((RuntimeInitializeLoadType hookType, MethodInfo method) in hooks)
            {
                if (hookType != type) continue;
                try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception exception) { Debug.LogUnhandled(exception); }
            }
        }

        internal static void Frame()
        {
            FrameStarted?.Invoke();
            Time.Advance();
            UnityEngine.InputSystem.InputSystem.Update();
            Lifecycle.RunStarts();
            // Fixed steps repeat until the fixed clock catches up with scaled time, with no cap
            // like Unity's Time.maximumDeltaTime. With 1/60 s frames and the 0.02 s step, the
            // first frame takes no step, since 0.02 is more than 0.0167.
            while (Time.TakeFixedStep())
            {
                Time.s_InFixedStep = true;
                try
                {
                    Lifecycle.RunLoop(m => m.FixedUpdate);
                    FixedStepped?.Invoke();
                }
                finally { Time.s_InFixedStep = false; }
            }
            Lifecycle.RunStarts();
            Lifecycle.RunLoop(m => m.Update);
            Coroutine.Tick();
            Lifecycle.RunLoop(m => m.LateUpdate);
            GuiPassStarting?.Invoke();
            Lifecycle.RunLoop(m => m.OnGUI);
            GuiPassEnded?.Invoke();
            EndOfFrame();
            FrameEnded?.Invoke();
        }

        internal static void QueueDestroy(Object target, float delay) => pendingDestroys.Add((target, Time.timeAsDouble + delay));

        private static void EndOfFrame()
        {
            do
            {
                while (true)
                {
                    int index = pendingDestroys.FindIndex(p => p.due <= Time.timeAsDouble);
                    if (index < 0) break;
                    Object target = pendingDestroys[index].target;
                    pendingDestroys.RemoveAt(index);
                    Lifecycle.DestroyNow(target);
                }
            }
            while (SceneManager.LoadPending());
        }

        // Raises the quitting event once; the player calls it when it stops.
        internal static void Shutdown() => Application.RaiseQuitting();

        // For tests: everything destroyed and cleared so the next Boot starts a fresh play session.
        internal static void Reset()
        {
            for (int round = 0; round < 3 && Transform.Roots.Count > 0; round++)
                foreach (Transform root in Transform.Roots.ToArray()) Lifecycle.DestroyNow(root.m_GameObject);
            foreach (ScriptableObject so in ObjectIndex.ScriptableObjects.ToArray()) Lifecycle.DestroyNow(so);
            Transform.Roots.Clear();
            ObjectIndex.Clear();
            Lifecycle.Clear();
            Coroutine.Clear();
            pendingDestroys.Clear();
            SceneManager.Reset();
            Resources.Reset();
            Triggers2D.Reset();
            Time.Reset();
            Application.Reset();
            UnityEngine.InputSystem.InputSystem.Reset();
            QuitRequested = false;
            Debug.ExceptionCount = 0;
        }

        // Raises an event of the game's, each handler on its own: an exception is logged and the rest still run.
        internal static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try { handler.DynamicInvoke(args); }
                catch (TargetInvocationException exception) { Debug.LogUnhandled(exception.InnerException ?? exception); }
            }
        }
    }
}
