/*
 * Identifies the running snapshot build and chooses where saves go. Info lazily reads
 * BuildInfo.json next to the data folder and caches the result. It throws when that file's game
 * version or save schema does not match. A missing file leaves Info null, so the commit reads
 * "unpackaged" and the file is checked again on the next access. ResolveDefaultSaveRoot picks the
 * save root from command-line arguments, or otherwise from a sandbox path or a folder named for
 * this version.
 */
using System;
using System.IO;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.GameSave
{
    public static class SnapshotBuildIdentity
    {
        public const string Version = "0.5.38";
        public const string SaveRootSwitch = "-snapshotSaveRoot";
        private static SnapshotBuildInfo info;

        public static string SaveDirectory => Path.Combine("Snapshots", Version, "Saves-Commander");
        public static string SourceCommit => Info?.sourceCommit ?? "unpackaged";

        /// <summary>
        /// Editor and unpackaged builds show localized labels in place of a commit. The 70 passed
        /// here is the same value Info requires as the save schema.
        /// </summary>
        public static string DisplayLabel =>
            GameLocalization.Format("build.version_label", Version, ShortCommit switch
            {
                "editor" => GameLocalization.Get("build.editor_label"),
                "unpackaged" => GameLocalization.Get("build.unpacked_label"),
                _ => ShortCommit
            }, 70);

        /// <summary>
        /// Long hashes are cut to their first 12 characters; shorter strings pass through
        /// unchanged.
        /// </summary>
        private static string ShortCommit =>
            SourceCommit.Length <= 12 ? SourceCommit : SourceCommit.Substring(0, 12);

        public static SnapshotBuildInfo Info
        {
            get
            {
                if (info != null)
                    return info;
                string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "BuildInfo.json"));
                if (File.Exists(path))
                {
                    SnapshotBuildInfo parsed = JsonUtility.FromJson<SnapshotBuildInfo>(File.ReadAllText(path));
                    // A parse that yields null or a mismatched version or schema throws, not
                    // falling back silently.
                    if (parsed == null || parsed.gameVersion != Version ||
                        parsed.saveSchemaVersion != 70)
                        throw new InvalidDataException("BuildInfo does not match this snapshot player.");
                    info = parsed;
                }

                return info;
            }
        }

        /// <summary>
        /// The first occurrence of the switch wins, matched case-insensitively. Its next argument
        /// must be present, non-blank and not start with '-', or the method throws. The result is
        /// an absolute path.
        /// </summary>
        public static string ResolveDefaultSaveRoot(string persistentPath, string[] arguments)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                if (!string.Equals(arguments[i], SaveRootSwitch, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (i + 1 >= arguments.Length || string.IsNullOrWhiteSpace(arguments[i + 1]) ||
                    arguments[i + 1].StartsWith("-"))
                    throw new ArgumentException($"{SaveRootSwitch} requires an explicit directory.");
                return Path.GetFullPath(arguments[i + 1]);
            }

            // Without the switch, -visualSandbox selects the sandbox folder. Otherwise saves go
            // under Snapshots/<Version>/Saves-Commander in the persistent path.
            if (Array.Exists(arguments, x => string.Equals(x, "-visualSandbox", StringComparison.OrdinalIgnoreCase)))
                return Path.Combine(persistentPath, "Visual-Sandbox", "Saves");
            return Path.Combine(persistentPath, SaveDirectory);
        }
    }

    /// <summary>
    /// The fields are public so JsonUtility can fill them by matching JSON keys to field names.
    /// </summary>
    [Serializable]
    public sealed class SnapshotBuildInfo
    {
        public string gameVersion;
        public string milestoneId;
        public string sourceCommit;
        public string unityVersion;
        public int saveSchemaVersion;
        public string targetPlatform;
        public string buildUtc;
        public string saveDirectory;
        public int buildWarnings;
    }
}
