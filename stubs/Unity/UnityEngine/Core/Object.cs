// Stand-in for Unity's UnityEngine.Object: identity, names, destruction, finding and cloning of engine objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only these two of Unity's HideFlags members are declared; None, HideInHierarchy and the
    /// other single flags do not exist in this stub.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        /// <summary>
        /// Unity also has InstanceID, which this stub leaves out.
        /// </summary>
        None = 0
    }

    public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        private readonly int m_Id;

        internal EntityId(int id) { m_Id = id; }

        public int CompareTo(EntityId other) => m_Id.CompareTo(other.m_Id);
        public bool Equals(EntityId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Id.ToString();
    }

    public class MissingReferenceException : Exception
    {
        internal MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        private static int s_NextId;
        internal int m_InstanceId = ++s_NextId;
        internal bool m_Destroyed;
        private string m_Name = string.Empty;

        public string name { get => GetName(); set => SetName(value); }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() { CheckAlive(); return m_Name; }
        internal virtual void SetName(string value) { CheckAlive(); m_Name = value; }

        public EntityId GetEntityId() => new EntityId(m_InstanceId);

        // Unity throws this when a destroyed object is used; the check runs only where Unity's would.
        internal void CheckAlive()
        {
            if (m_Destroyed)
                throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.\n" +
                    "Your script should either check if it is null or you should not destroy the object.");
        }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = lhs is null, rhsNull = rhs is null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return lhs.m_InstanceId == rhs.m_InstanceId;
        }

        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override int GetHashCode() => m_InstanceId;

        public override string ToString() => m_Destroyed ? "null" : $"{GetName()} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            PlayerLoopHost.QueueDestroy(obj, t);
        }

        /// <summary>
        /// There is no asset check here: Unity's DestroyImmediate refuses to destroy an asset
        /// unless allowDestroyingAssets is passed, and this stub has no such overload.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go is null || go.m_Destroyed) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyHandle());
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<Object> found = ObjectIndex.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true);
            return found.Count > 0 ? (T)found[0] : null;
        }

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);

        /// <summary>
        /// sortMode is ignored; the order is whatever ObjectIndex.Find builds, while Unity's None
        /// promises no order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> found = ObjectIndex.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)found[i];
            return result;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, position, rotation);

        // A copy of a non-scene object (asset): fields copied as Instantiate copies them, a new identity.
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceId = ++s_NextId;
            Cloner.CopyFields(this, copy, new Dictionary<Object, Object>());
            return copy;
        }
    }

    // Every live component by its concrete type, and the ScriptableObjects, for the Find* queries.
    internal static class ObjectIndex
    {
        private static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        private static readonly Dictionary<Type, List<Component>[]> lookup = new Dictionary<Type, List<Component>[]>();
        internal static readonly List<ScriptableObject> ScriptableObjects = new List<ScriptableObject>();

        // Changes whenever a component is added or removed.
        internal static int Version;
        // Changes whenever a component comes or goes, an object is activated or deactivated, or a transform changes parent.
        internal static int Structure;

        internal static void Add(Component component)
        {
            Version++;
            Structure++;
            Type type = component.GetType();
            if (!byType.TryGetValue(type, out List<Component> list))
            {
                byType[type] = list = new List<Component>();
                lookup.Clear();
            }
            list.Add(component);
        }

        internal static void Remove(Component component)
        {
            Version++;
            Structure++;
            if (byType.TryGetValue(component.GetType(), out List<Component> list)) list.Remove(component);
        }

        internal static void Clear()
        {
            Version++;
            Structure++;
            byType.Clear();
            lookup.Clear();
            ScriptableObjects.Clear();
        }

        // Creation order, which is what FindObjectsSortMode.None gives here.
        internal static List<Object> Find(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> result = new List<Object>();
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                foreach (GameObject go in Transform.HierarchyOrder())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    result.Add(go);
                    if (firstOnly) return result;
                }
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
            {
                if (!lookup.TryGetValue(type, out List<Component>[] lists))
                {
                    List<List<Component>> matching = new List<List<Component>>();
                    foreach (KeyValuePair<Type, List<Component>> pair in byType)
                        if (type.IsAssignableFrom(pair.Key)) matching.Add(pair.Value);
                    lookup[type] = lists = matching.ToArray();
                }
                int start = result.Count;
                foreach (List<Component> list in lists)
                {
                    foreach (Component component in list)
                    {
                        if (!includeInactive && !component.m_GameObject.activeInHierarchy) continue;
                        result.Add(component);
                        if (firstOnly && lists.Length == 1) return result;
                    }
                }
                if (lists.Length > 1)
                {
                    result.Sort(start, result.Count - start, Comparer<Object>.Create((a, b) => a.m_InstanceId.CompareTo(b.m_InstanceId)));
                    if (firstOnly && result.Count > 1) result.RemoveRange(1, result.Count - 1);
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                foreach (ScriptableObject so in ScriptableObjects)
                {
                    if (!type.IsInstanceOfType(so)) continue;
                    result.Add(so);
                    if (firstOnly) return result;
                }
            }
            return result;
        }
    }
}
