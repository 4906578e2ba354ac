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
        // The file each path resolved to for a type (null: none), as the build's files don't change while it runs.
        private static readonly Dictionary<(string, Type), string> found = new Dictionary<(string, Type), string>();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        // The asset at path (a file of that name with any extension), or null when there is none.
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        internal static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!found.TryGetValue((path, type), out string file))
            {
                string folder = Path.GetDirectoryName(Path.Combine(Root, path)), name = Path.GetFileName(path);
                file = !Directory.Exists(folder) ? null : Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name && Fits(f, type) && ScriptFits(f, type));
                found[(path, type)] = file;
            }
            return file == null ? null : LoadFile(file, type);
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
                .Where(f => Fits(f, typeof(T)) && ScriptFits(f, typeof(T))).Select(f => (T)LoadFile(f, typeof(T))).Where(o => o != null).ToArray();
        }

        // A .json asset may name its class in "m_Script" (as Unity's asset files do); it then loads only as that class
        // or a base of it, so LoadAll<T> of a folder skips the assets of other classes.
        private static bool ScriptFits(string file, Type type)
        {
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || Path.GetExtension(file).ToLowerInvariant() != ".json") return true;
            string script = (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["m_Script"];
            return string.IsNullOrEmpty(script) || type.Name == script || AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes()).Any(t => t.Name == script && type.IsAssignableFrom(t));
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

        // Text files are TextAssets, .json files also stand for ScriptableObject assets, .prefab files for
        // prefabs (a GameObject or a component of its root), any other file is art.
        private static bool Fits(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".meta") return false;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) return ext == ".prefab";
            if (ext == ".prefab" || type.IsAbstract) return false;
            if (type == typeof(TextAsset)) return textExtensions.Contains(ext);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ext == ".json";
            return !textExtensions.Contains(ext);
        }

        private static Object LoadFile(string file, Type type)
        {
            if (Path.GetExtension(file).ToLowerInvariant() == ".prefab")
            {
                GameObject prefab = LoadPrefab(file);
                return prefab == null || type == typeof(GameObject) ? prefab : prefab.GetComponent(type);
            }
            if (loaded.TryGetValue((file, type), out Object cached) && cached != null) return cached;
            Object asset;
            if (type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllText(file));
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                // Kept before it is read, so that assets naming each other load once.
                asset = ScriptableObject.CreateInstance(type, so =>
                {
                    so.name = Path.GetFileNameWithoutExtension(file);
                    loaded[(file, type)] = so;
                    JsonUtility.FromAssetJson(File.ReadAllText(file), so);
                });
            }
            else if (type == typeof(Texture2D) && PngSize(file) is (int width, int height)) asset = new Texture2D(width, height);
            else asset = (Object)Activator.CreateInstance(type, nonPublic: true);
            asset.name = Path.GetFileNameWithoutExtension(file);
            loaded[(file, type)] = asset;
            return asset;
        }

        // A blank texture keeps the size of a PNG file, as Unity imports it; its pixels stay clear.
        private static (int, int)? PngSize(string file)
        {
            byte[] head = new byte[24];
            using (FileStream stream = File.OpenRead(file)) if (stream.Read(head, 0, 24) < 24) return null;
            if (head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G') return null;
            int Read(int at) => head[at] << 24 | head[at + 1] << 16 | head[at + 2] << 8 | head[at + 3];
            return (Read(16), Read(20));
        }

        // A .prefab file holds the full name of the game's static method that builds the prefab and returns its root.
        // It runs once, in Edit Mode; what it returns is kept as the asset, in no scene.
        private static GameObject LoadPrefab(string file)
        {
            if (loaded.TryGetValue((file, typeof(GameObject)), out Object cached) && cached != null) return (GameObject)cached;
            string line = File.ReadAllText(file).Trim();
            int dot = line.LastIndexOf('.');
            System.Reflection.MethodInfo build = dot < 0 ? null : SceneManagement.SceneManager.GameMethod(line.Substring(0, dot), line.Substring(dot + 1));
            if (build == null)
            {
                Debug.LogError($"The prefab {file} names no builder: '{line}'.");
                return null;
            }
            GameObject root = Lifecycle.InEditMode(() => (GameObject)build.Invoke(null, System.Reflection.BindingFlags.DoNotWrapExceptions, null, null, null));
            if (root == null) return null;
            root.MakeAsset();
            loaded[(file, typeof(GameObject))] = root;
            return root;
        }

        internal static void Reset()
        {
            loaded.Clear();
            found.Clear();
        }
    }
}
