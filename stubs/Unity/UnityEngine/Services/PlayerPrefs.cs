// Stand-in for Unity's PlayerPrefs: preferences kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        // Read on first use and again when the data folder changes; written by Save and at exit, as Unity does.
        private static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                // Reloads whenever persistentDataPath changes, so each session's data folder keeps
                // its own preferences. Unity's store does not follow persistentDataPath.
                if (values != null && loadedFrom == path) return values;
                if (values == null) AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
                loadedFrom = path;
                values = new Dictionary<string, object>();
                if (File.Exists(path))
                    foreach (var pair in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)))
                        values[pair.Key] = pair.Value is long l ? (int)l : pair.Value is double d ? (float)d : pair.Value;
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value;

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void Save()
        {
            if (values == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
                File.WriteAllText(loadedFrom, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
            catch (IOException e)
            {
                throw new PlayerPrefsException("Could not store preference values: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PlayerPrefsException("Could not store preference values: " + e.Message);
            }
        }
    }

    public sealed class PlayerPrefsException : Exception
    {
        internal PlayerPrefsException(string error) : base(error) { }
    }
}
