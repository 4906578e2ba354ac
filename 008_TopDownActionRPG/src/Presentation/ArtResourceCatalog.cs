/*
 * Loads art assets by path, first from an optional catalog asset named ArtContent found through
 * Resources, then from Resources itself. The catalog's entries become one ordinal, path-keyed
 * dictionary that Load and LoadAll share until ResetCache clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    /// <summary>Opt-in exact-path asset catalog; its absence preserves Resources fallback.</summary>
    public sealed class ArtResourceCatalog : ScriptableObject
    {
        public Entry[] entries = Array.Empty<Entry>();

        [Serializable]
        public sealed class Entry
        {
            public string path;
            public UnityEngine.Object[] assets = Array.Empty<UnityEngine.Object>();
        }
    }

    /// <summary>Scene/platform wrapper around the loose Resources art content.</summary>
    public static class ArtResources
    {
        /// <summary>
        /// Stays null while no catalog exists, so each lookup tries Resources.Load again until one
        /// is found.
        /// </summary>
        private static Dictionary<string, UnityEngine.Object[]> entries;

        /// <summary>Required after replacing or deleting the assigned catalog in one session.</summary>
        public static void ResetCache() => entries = null;

        /// <summary>
        /// Runs at subsystem registration so a new play session does not reuse the previous
        /// session's dictionary.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => ResetCache();

        private static Dictionary<string,UnityEngine.Object[]> Entries {
            get {
                if (entries!=null) return entries;
                ArtResourceCatalog catalog=Resources.Load<ArtResourceCatalog>("ArtContent");
                // Duplicate or null entry paths make ToDictionary throw here.
                return catalog==null ? null : entries=catalog.entries.ToDictionary(e=>e.path,e=>e.assets,StringComparer.Ordinal);
            }
        }

        private static T Match<T>(UnityEngine.Object asset) where T:UnityEngine.Object {
            if (asset is T exact) return exact;
            // A component type can also match a GameObject entry, through that object's component
            // of the type.
            return asset is GameObject game && typeof(Component).IsAssignableFrom(typeof(T))
                ? game.GetComponent(typeof(T)) as T : null;
        }

        /// <summary>Resources-shaped load using an exact entry, then Resources fallback.</summary>
        public static T Load<T>(string path) where T:UnityEngine.Object {
            // An entry's assets are tried in order and the first that matches T wins; an entry
            // with no match falls through to Resources.
            if (path!=null && Entries!=null && Entries.TryGetValue(path, out var retained))
                foreach (var asset in retained) if (Match<T>(asset) is {} exact) return exact;
            return Resources.Load<T>(path);
        }

        public static T[] LoadAll<T>(string path) where T:UnityEngine.Object {
            // Matches a path and everything beneath it: "Units" matches "Units" and "Units/Knight"
            // but not "UnitsOld"; a null or empty path matches every entry.
            var loaded=new List<T>(); string prefix=string.IsNullOrEmpty(path)?"":path.TrimEnd('/')+"/";
            if (Entries!=null) foreach (var entry in Entries)
                if (entry.Key==path||entry.Key.StartsWith(prefix,StringComparison.Ordinal))
                    foreach (var asset in entry.Value)
                        if (Match<T>(asset) is {} exact && !loaded.Contains(exact)) loaded.Add(exact);
            // Resources results come after catalog results, and assets already gathered are
            // skipped.
            foreach (T fallback in Resources.LoadAll<T>(path)) if (!loaded.Contains(fallback)) loaded.Add(fallback);
            return loaded.ToArray();
        }
    }
}
