using System;
using System.Reflection;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// Writes a serialized field by its name, as the editor's serializer writes a scene or prefab, for the
    /// fields a class offers no Configure method for. Only fields Unity serializes (public, or marked
    /// [SerializeField]) are written; naming any other field is a builder's mistake and throws.
    /// </summary>
    internal static class SerializedFields
    {
        internal static T Set<T>(T target, string fieldName, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, flags);
                if (field == null) continue;
                if (!field.IsPublic && !field.IsDefined(typeof(UnityEngine.SerializeField), false))
                    throw new ArgumentException($"{type.Name}.{fieldName} is not a serialized field.");
                field.SetValue(target, value);
                return target;
            }
            throw new ArgumentException($"{target.GetType().Name} has no field {fieldName}.");
        }
    }
}
