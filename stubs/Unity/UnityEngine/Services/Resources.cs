// Stand-in for Unity's Resources: loads by path from the Resources folder beside the build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] textExtensions = { ".txt", ".html", ".htm", ".xml", ".bytes", ".json", ".csv", ".yaml", ".fnt" };
        private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        // The asset at path (a file of that name with any extension), or null when there is none.
        public static T Load<T>(string path) where T : Object
        {
            string folder = Path.GetDirectoryName(Path.Combine(Root, path)), name = Path.GetFileName(path);
            if (!Directory.Exists(folder)) return null;
            string file = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name && Fits(f, typeof(T)));
            return file == null ? null : (T)LoadFile(file, typeof(T));
        }

        // Every asset of the type in the folder at path and below it, or the one file at path.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Path.Combine(Root, path);
            if (!Directory.Exists(folder))
            {
                T single = Load<T>(path);
                return single == null ? new T[0] : new[] { single };
            }
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Where(f => Fits(f, typeof(T))).Select(f => (T)LoadFile(f, typeof(T))).Where(o => o != null).ToArray();
        }

        // The loaded assets of the type, then the live objects of the type, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in loaded.Values) if (asset is T t && t != null && !found.Contains(t)) found.Add(t);
            foreach (Object live in ObjectIndex.Find(typeof(T), true, false))
                if (!found.Contains((T)live)) found.Add((T)live);
            return found.ToArray();
        }

        // Text files are TextAssets, .json files also stand for ScriptableObject assets, any other
        // file is art. Prefabs (GameObject, components) are not shipped.
        private static bool Fits(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".meta" || type.IsAbstract || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) return false;
            if (type == typeof(TextAsset)) return textExtensions.Contains(ext);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ext == ".json";
            return !textExtensions.Contains(ext);
        }

        private static Object LoadFile(string file, Type type)
        {
            if (loaded.TryGetValue((file, type), out Object cached) && cached != null) return cached;
            Object asset;
            if (type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllText(file));
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
                asset = ScriptableObject.CreateInstance(type, so => JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so));
            else asset = (Object)Activator.CreateInstance(type, nonPublic: true);
            asset.name = Path.GetFileNameWithoutExtension(file);
            loaded[(file, type)] = asset;
            return asset;
        }
    }
}
