// Stand-in for Unity's script lifecycle: message lookup, Awake/OnEnable/Start/OnDisable/OnDestroy and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The message methods of one type, found by name on the type or a base type (any access), as Unity finds them.
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        internal int Order;

        internal bool Loops => FixedUpdate != null || Update != null || LateUpdate != null || OnGUI != null;

        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages messages)) return messages;
            messages = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
            };
            cache[type] = messages;
            return messages;
        }

        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && !method.IsAbstract) return method;
            }
            return null;
        }
    }

    internal static class Lifecycle
    {
        // Components with a loop message, by [DefaultExecutionOrder] then creation.
        internal static readonly List<Component> Scripts = new List<Component>();
        internal static readonly List<Component> PendingStarts = new List<Component>();

        // Above zero while a scene or prefab builder runs in Edit Mode: Awake and OnEnable wait until it returns.
        private static int s_EditMode;

        // Runs a builder in Edit Mode (Application.isPlaying false), as the editor ran it when the scene was authored.
        internal static T InEditMode<T>(Func<T> build)
        {
            bool playing = Application.isPlaying;
            s_EditMode++;
            Application.isPlaying = false;
            try { return build(); }
            finally
            {
                s_EditMode--;
                Application.isPlaying = playing;
            }
        }

        // Awake and OnEnable of a loaded scene's objects, in execution order, then hierarchy order.
        internal static void AwakeLoaded(List<GameObject> objects)
        {
            List<Component> components = new List<Component>();
            foreach (GameObject go in objects) components.AddRange(go.m_Components);
            List<Component> ordered = components.OrderBy(c => Messages.For(c.GetType()).Order).ToList();
            foreach (Component component in ordered) Refresh(component);
        }

        internal static void Register(Component component)
        {
            Messages messages = Messages.For(component.GetType());
            if (!messages.Loops) return;
            int lo = 0, hi = Scripts.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Messages.For(Scripts[mid].GetType()).Order <= messages.Order) lo = mid + 1;
                else hi = mid;
            }
            Scripts.Insert(lo, component);
        }

        // A message of Unity's: an exception is logged and the loop goes on, as in Unity.
        internal static void Send(Object target, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                // Any message whose method returns an IEnumerator is started as a coroutine here,
                // Update included, whereas Unity reports an error when Update is written as a
                // coroutine.
                object result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine && target is MonoBehaviour behaviour) behaviour.StartCoroutine(routine);
            }
            catch (Exception exception)
            {
                Debug.LogUnhandled(exception, target);
            }
        }

        // Brings a component in line with its object's activity and its enabled flag: Awake once the object is
        // active, then OnEnable or OnDisable on a change; a newly enabled component waits for its Start.
        internal static void Refresh(Component component)
        {
            // While a builder runs, every component waits here, [ExecuteAlways] and
            // [ExecuteInEditMode] ones included, whereas the Unity editor calls Awake and OnEnable
            // on those in Edit Mode.
            if (component.m_Destroyed || component.m_GameObject == null || s_EditMode > 0 || component.m_GameObject.m_Scene == GameObject.AssetScene) return;
            Messages messages = Messages.For(component.GetType());
            bool active = component.m_GameObject.activeInHierarchy;
            if (active && !component.m_Awoken)
            {
                component.m_Awoken = true;
                Send(component, messages.Awake);
                if (component.m_Destroyed) return;
                active = component.m_GameObject.activeInHierarchy;
            }
            bool enable = active && component.SelfEnabled;
            if (enable && !component.m_EnabledState)
            {
                component.m_EnabledState = true;
                Send(component, messages.OnEnable);
                if (!component.m_Started && !component.m_StartQueued)
                {
                    component.m_StartQueued = true;
                    PendingStarts.Add(component);
                }
            }
            else if (!enable && component.m_EnabledState)
            {
                component.m_EnabledState = false;
                Send(component, messages.OnDisable);
            }
            if (!active && component is MonoBehaviour behaviour && behaviour.m_Coroutines > 0) Coroutine.StopAll(behaviour);
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            foreach (GameObject item in new List<GameObject>(go.m_Transform.Subtree()))
                foreach (Component component in item.m_Components.ToArray())
                    Refresh(component);
        }

        // Start of every enabled component that has not started, in execution order.
        internal static void RunStarts()
        {
            while (PendingStarts.Count > 0)
            {
                List<Component> batch = new List<Component>(PendingStarts);
                PendingStarts.Clear();
                batch.Sort((a, b) =>
                {
                    int order = Messages.For(a.GetType()).Order.CompareTo(Messages.For(b.GetType()).Order);
                    return order != 0 ? order : a.m_InstanceId.CompareTo(b.m_InstanceId);
                });
                foreach (Component component in batch)
                {
                    component.m_StartQueued = false;
                    if (component.m_Destroyed || component.m_Started || !component.m_EnabledState) continue;
                    component.m_Started = true;
                    Send(component, Messages.For(component.GetType()).Start);
                }
            }
        }

        // Calls one loop message on every started, enabled component that has it.
        internal static void RunLoop(Func<Messages, MethodInfo> pick)
        {
            foreach (Component component in Scripts.ToArray())
            {
                if (component.m_Destroyed || !component.m_Started || !component.m_EnabledState) continue;
                Send(component, pick(Messages.For(component.GetType())));
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is null || target.m_Destroyed) return;
            switch (target)
            {
                case GameObject go:
                    List<GameObject> tree = new List<GameObject>(go.m_Transform.Subtree());
                    foreach (GameObject item in tree)
                        foreach (Component component in item.m_Components.ToArray())
                            Disable(component);
                    foreach (GameObject item in tree)
                        foreach (Component component in item.m_Components.ToArray())
                            if (!component.m_Destroyed && component.m_Awoken) Send(component, Messages.For(component.GetType()).OnDestroy);
                    if (go.m_Destroyed) return;
                    Transform t = go.m_Transform;
                    if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                    else Transform.Roots.Remove(t);
                    foreach (GameObject item in tree)
                    {
                        foreach (Component component in item.m_Components) Forget(component);
                        item.m_Destroyed = true;
                    }
                    break;
                case Transform transform:
                    Debug.LogError($"Destroying the transform component of {transform.name} is not permitted. Destroy the GameObject instead.");
                    break;
                case Component component:
                    Disable(component);
                    if (component.m_Awoken) Send(component, Messages.For(component.GetType()).OnDestroy);
                    if (component.m_Destroyed) return;
                    component.m_GameObject?.m_Components.Remove(component);
                    Forget(component);
                    break;
                case ScriptableObject so:
                    Messages messages = Messages.For(so.GetType());
                    if (so.m_EnabledState)
                    {
                        so.m_EnabledState = false;
                        Send(so, messages.OnDisable);
                    }
                    Send(so, messages.OnDestroy);
                    ObjectIndex.ScriptableObjects.Remove(so);
                    so.m_Destroyed = true;
                    break;
                default:
                    target.m_Destroyed = true;
                    break;
            }
        }

        private static void Disable(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_Coroutines > 0) Coroutine.StopAll(behaviour);
            if (!component.m_EnabledState) return;
            component.m_EnabledState = false;
            Send(component, Messages.For(component.GetType()).OnDisable);
        }

        private static void Forget(Component component)
        {
            component.m_Destroyed = true;
            component.m_EnabledState = false;
            ObjectIndex.Remove(component);
            if (Messages.For(component.GetType()).Loops) Scripts.Remove(component);
        }

        internal static void Clear()
        {
            Scripts.Clear();
            PendingStarts.Clear();
            s_EditMode = 0;
        }
    }
}
