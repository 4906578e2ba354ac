// Stand-in for Unity's GameObject: components, activation, tag, layer and scene of a scene object.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Scene;
        internal string m_Tag = "Untagged";
        internal int m_Layer;

        // The scene handle of prefab assets: in no scene, not found by the Find queries, no messages run.
        internal const int AssetScene = -1;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.ActiveHandle;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_Transform = (Transform)AddRaw(rect ? typeof(RectTransform) : typeof(Transform));
            Transform.Roots.Add(m_Transform);
            if (components == null) return;
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get { CheckAlive(); return m_Transform; } }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        /// <summary>
        /// The setter takes any string here, while Unity throws a UnityException when the tag is
        /// not defined in the tag manager.
        /// </summary>
        public string tag { get { CheckAlive(); return m_Tag; } set { CheckAlive(); m_Tag = value; } }

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_Layer = value;
            }
        }

        public Scene scene => new Scene(m_Scene);

        public void SetActive(bool value)
        {
            CheckAlive();
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            ObjectIndex.Structure++;
            if (activeInHierarchy != was) Lifecycle.RefreshHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            CheckAlive();
            if (type == typeof(RectTransform))
            {
                if (m_Transform is RectTransform) return null;
                ReplaceTransform();
                return m_Transform;
            }
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform))
            {
                Debug.LogError($"Can't add component '{type.Name}' to {name} because it is abstract, not a component or already present.");
                return null;
            }
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                if (!t.IsDefined(typeof(DisallowMultipleComponent), false) || GetComponent(t) == null) continue;
                Debug.LogError($"The component {type.Name} can't be added because {name} already contains the same component.");
                return null;
            }
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            }
            Component component = AddRaw(type);
            Lifecycle.Refresh(component);
            return component;
        }

        // Creates and registers a component without running its messages (Instantiate and the constructor use it).
        internal Component AddRaw(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            ObjectIndex.Add(component);
            Lifecycle.Register(component);
            return component;
        }

        // Adding a UI component puts a RectTransform in place of the Transform, as Unity does.
        private void ReplaceTransform()
        {
            Transform old = m_Transform;
            Vector3 localPosition = old.localPosition;
            RectTransform rect = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
            rect.m_GameObject = this;
            rect.m_Parent = old.m_Parent;
            rect.m_Children = old.m_Children;
            rect.m_LocalRotation = old.m_LocalRotation;
            rect.m_LocalScale = old.m_LocalScale;
            foreach (Transform child in rect.m_Children) child.m_Parent = rect;
            List<Transform> siblings = old.m_Parent != null ? old.m_Parent.m_Children : Transform.Roots;
            siblings[siblings.IndexOf(old)] = rect;
            m_Components[m_Components.IndexOf(old)] = rect;
            m_Transform = rect;
            rect.localPosition = localPosition;
            ObjectIndex.Remove(old);
            old.m_Destroyed = true;
            ObjectIndex.Add(rect);
        }

        // Makes this hierarchy a prefab asset, as a prefab builder's result is kept.
        internal void MakeAsset()
        {
            Transform.Roots.Remove(m_Transform);
            foreach (GameObject go in m_Transform.Subtree())
            {
                go.m_Scene = AssetScene;
                foreach (Component component in go.m_Components)
                {
                    ObjectIndex.Remove(component);
                    Lifecycle.Scripts.Remove(component);
                }
            }
        }

        internal void SetSceneRecursive(int handle)
        {
            m_Scene = handle;
            foreach (Transform child in m_Transform.m_Children) child.m_GameObject.SetSceneRecursive(handle);
        }

        public T GetComponent<T>()
        {
            CheckAlive();
            foreach (Component component in m_Components)
                if (component is T found) return found;
            return default;
        }

        public Component GetComponent(Type type)
        {
            CheckAlive();
            foreach (Component component in m_Components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            CheckAlive();
            List<T> result = new List<T>();
            foreach (Component component in m_Components)
                if (component is T found) result.Add(found);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive, true);
            return result.Count > 0 ? result[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive, false);
            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        internal T GetComponentInParent<T>(bool includeInactive)
        {
            CheckAlive();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component component in go.m_Components)
                    if (component is T found) return found;
            }
            return default;
        }

        // Depth first, this object first, whether active or not; below it inactive objects only when asked for.
        internal bool CollectInChildren<T>(List<T> result, bool includeInactive, bool firstOnly, bool searchRoot = true)
        {
            CheckAlive();
            if (!includeInactive && !searchRoot && !activeSelf) return false;
            foreach (Component component in m_Components)
            {
                if (!(component is T found)) continue;
                result.Add(found);
                if (firstOnly) return true;
            }
            foreach (Transform child in m_Transform.m_Children)
                if (child.m_GameObject.CollectInChildren(result, includeInactive, firstOnly, false) && firstOnly) return true;
            return false;
        }

        internal void CollectInParent<T>(List<T> result, bool includeInactive, bool firstOnly)
        {
            CheckAlive();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component component in go.m_Components)
                {
                    if (!(component is T found)) continue;
                    result.Add(found);
                    if (firstOnly) return;
                }
            }
        }

        // An active object by name, or by a path of names ("Parent/Child"; a leading '/' asks for a root).
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/", StringComparison.Ordinal);
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Transform.HierarchyOrder())
            {
                if (go.name != parts[0] || (rooted && go.m_Transform.m_Parent != null) || !go.activeInHierarchy) continue;
                Transform found = parts.Length == 1 ? go.m_Transform : go.m_Transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (found != null && found.m_GameObject.activeInHierarchy) return found.m_GameObject;
            }
            return null;
        }

        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws a
        /// UnityException.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Transform.HierarchyOrder())
                if (go.m_Tag == tag && go.activeInHierarchy) return go;
            return null;
        }
    }
}
