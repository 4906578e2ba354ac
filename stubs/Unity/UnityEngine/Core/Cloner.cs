// Stand-in for Unity's Instantiate: copies a hierarchy with its components' serialized fields, remapping
// references to objects inside the copied hierarchy onto their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly object Skip = new object();
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component component) CopyFields(component, pair.Value, map);
            root.name = source.name + "(Clone)";
            Transform t = root.m_Transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation);
            }
            else if (parent == null || worldPositionStays)
            {
                t.position = source.m_Transform.position;
                t.rotation = source.m_Transform.rotation;
                t.SetParent(parent, true);
            }
            else t.SetParent(parent, false);
            Lifecycle.RefreshHierarchy(root);
            return original is Component ? map[original] : root;
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_ActiveSelf = source.m_ActiveSelf;
            copy.m_Tag = source.m_Tag;
            copy.m_Layer = source.m_Layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            foreach (Component component in source.m_Components)
                map[component] = component is Transform ? copy.m_Transform : copy.AddRaw(component.GetType());
            foreach (Transform child in source.m_Transform.m_Children)
                CopyHierarchy(child.m_GameObject, map).m_Transform.SetParentRaw(copy.m_Transform);
            return copy;
        }

        // Unity's serialization rules: game scripts copy public and [SerializeField] fields; the engine's own
        // components copy all their fields but those marked [NonSerialized].
        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            bool engine = source.GetType().Assembly == Engine;
            foreach (FieldInfo field in Fields(source.GetType()))
            {
                object value = Copy(field.GetValue(source), map, depth, engine);
                if (value != Skip) field.SetValue(target, value);
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Assembly == Engine;
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (engine || (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), false))))
                        fields.Add(field);
                }
            }
            return fieldCache[type] = fields.ToArray();
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth, bool engine = false)
        {
            if (value == null) return null;
            if (value is Object obj) return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (depth > 10 || value is Delegate) return Skip;
            if (type.IsValueType)
            {
                // In a game script, a struct without [Serializable], or one from a System
                // namespace, is copied as it stands here, while Unity does not serialize such a
                // field, so its clone keeps the field's default.
                if (type.Assembly == Engine || !type.IsDefined(typeof(SerializableAttribute), false) || IsSystem(type)) return value;
                object boxed = Activator.CreateInstance(type);
                CopyFields(value, boxed, map, depth + 1);
                return boxed;
            }
            // Arrays and lists nested in one another are copied as well, which Unity's serializer
            // does not do: it leaves such fields out.
            if (value is Array array)
            {
                if (array.Rank != 1) return Skip;
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = Copy(array.GetValue(i), map, depth + 1);
                    copy.SetValue(item == Skip ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object element = Copy(item, map, depth + 1);
                    if (element != Skip) copy.Add(element);
                }
                return copy;
            }
            if (engine && (value is IDictionary || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))))
                return Activator.CreateInstance(type, value);
            if (IsSystem(type) || !type.IsDefined(typeof(SerializableAttribute), false) || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return Skip;
            object instance = Activator.CreateInstance(type, true);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }

        private static bool IsSystem(Type type) => type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal);
    }
}
