/*
 * Looks up player-facing text in a key-to-entry catalog that holds a Chinese, English and Korean
 * string per key, and returns the one for the shared current language. SetLanguage changes that
 * language and raises LanguageChanged, while Get, Format and GetLanguageOptionLabel read it on
 * each call. Text already shown in any language can be mapped back to its key through the
 * SourceKeys table, which TranslateSource and TranslateCallsign use to render it again.
 * ValidateCatalog checks entries for completeness, wrong scripts and matching format placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TopDownActionRPG.Localization
{
    /// <summary>
    /// SimplifiedChinese is value 0, the default of an unset GameLanguage; Get, ToCode and
    /// GetLanguageOptionLabel also fall back to it for any value they do not match.
    /// </summary>
    public enum GameLanguage
    {
        SimplifiedChinese,
        English,
        Korean
    }

    /// <summary>
    /// Resolves player-facing text by stable key in the current language.
    /// </summary>
    public static partial class GameLocalization
    {
        /// <summary>
        /// Holds the three translations of one catalog key.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(string chinese, string english, string korean)
            {
                Chinese = chinese;
                English = english;
                Korean = korean;
            }

            public string Chinese { get; }
            public string English { get; }
            public string Korean { get; }
        }

        public static event Action LanguageChanged;
        public static GameLanguage CurrentLanguage => currentLanguage;
        public static string CurrentCode => ToCode(currentLanguage);

        /// <summary>
        /// Yields three strings per entry, in Chinese, English, Korean order, without removing
        /// duplicates; the catalog is read only as the sequence is enumerated.
        /// </summary>
        public static IEnumerable<string> AllLocalizedText()
        {
            foreach (Entry entry in Entries.Values)
            {
                yield return entry.Chinese;
                yield return entry.English;
                yield return entry.Korean;
            }
        }

        /// <summary>
        /// An undefined value, such as (GameLanguage)7, becomes English. Setting the same language
        /// again returns false and raises nothing; with notify false the language still switches,
        /// just without the event.
        /// </summary>
        public static bool SetLanguage(GameLanguage language, bool notify = true)
        {
            if (!Enum.IsDefined(typeof(GameLanguage), language)) language = GameLanguage.English;
            bool changed = currentLanguage != language;
            currentLanguage = language;
            if (changed && notify) LanguageChanged?.Invoke();
            return changed;
        }

        public static string Get(string key)
        {
            // A blank or unknown key is returned as-is, and null becomes an empty string, so a
            // missing translation shows its key instead of failing.
            if (string.IsNullOrWhiteSpace(key) || !Entries.TryGetValue(key, out Entry entry)) return key ?? string.Empty;
            return currentLanguage switch
            {
                GameLanguage.English => entry.English,
                GameLanguage.Korean => entry.Korean,
                _ => entry.Chinese
            };
        }

        public static string Format(string key, params object[] arguments)
        {
            // Invariant culture keeps number and date formatting the same on every system locale.
            // A null argument array becomes empty, and string.Format throws FormatException if the
            // template references an index beyond the supplied arguments.
            return string.Format(CultureInfo.InvariantCulture, Get(key), arguments ?? Array.Empty<object>());
        }

        /// <summary>
        /// Unknown text is returned unchanged.
        /// </summary>
        public static string TranslateSource(string source)
        {
            // Known text in any of the three languages is turned into its key and rendered again
            // in the current language; null becomes an empty string.
            return TryGetKeyForSource(source, out string key) ? Get(key) : source ?? string.Empty;
        }

        public static string TranslateCallsign(string source)
        {
            // Accepts the recruit label in any language, optionally followed by a number, and
            // renders it in the current language; for example, English prefix plus " 007" becomes
            // the current label plus " 7".
            string value = source?.Trim() ?? string.Empty;
            if (!Entries.TryGetValue("company.recruit", out Entry entry)) return TranslateSource(value);
            foreach (string prefix in new[] { entry.Chinese, entry.English, entry.Korean })
            {
                // An exact, case-insensitive match of the bare label needs no number.
                if (string.Equals(value, prefix, StringComparison.OrdinalIgnoreCase)) return Get("company.recruit");
                // Blank prefixes are skipped, and the input must be longer than the prefix so a
                // suffix remains.
                if (string.IsNullOrWhiteSpace(prefix) || value.Length <= prefix.Length ||
                    !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string suffix = value[prefix.Length..].Trim();
                // NumberStyles.None rejects signs and inner spaces, so "-3" or "1 2" fall through
                // to TranslateSource; leading zeros are dropped because the parsed integer is
                // printed again.
                if (int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out int ordinal))
                    return $"{Get("company.recruit")} {ordinal}";
            }
            return TranslateSource(value);
        }

        public static bool TryGetKeyForSource(string source, out string key)
        {
            // The key stays null whenever false is returned, including for null or empty source.
            key = null;
            return !string.IsNullOrEmpty(source) && SourceKeys.TryGetValue(source, out key);
        }

        /// <summary>
        /// The label is written in the current language, not in the language it names.
        /// </summary>
        public static string GetLanguageOptionLabel(GameLanguage language) => language switch
        {
            GameLanguage.English => Get("language.english"),
            GameLanguage.Korean => Get("language.korean"),
            _ => Get("language.chinese")
        };

        public static string ToCode(GameLanguage language) => language switch
        {
            GameLanguage.English => "en",
            GameLanguage.Korean => "ko",
            _ => "zh-Hans"
        };

        public static GameLanguage FromCode(string code)
        {
            // Case and surrounding whitespace are ignored, so " EN-US " gives English and
            // "zh-Hans" from ToCode round-trips; null or unknown codes give English.
            return code?.Trim().ToLowerInvariant() switch
            {
                "en" or "en-us" or "en-gb" => GameLanguage.English,
                "ko" or "ko-kr" => GameLanguage.Korean,
                "zh" or "zh-cn" or "zh-hans" => GameLanguage.SimplifiedChinese,
                _ => GameLanguage.English
            };
        }

        /// <summary>
        /// Stops at the first failing entry and reports its key, checking completeness, then
        /// scripts, then placeholders.
        /// </summary>
        public static bool ValidateCatalog(out string error)
        {
            foreach (KeyValuePair<string, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                if (string.IsNullOrWhiteSpace(entry.Chinese) || string.IsNullOrWhiteSpace(entry.English) ||
                    string.IsNullOrWhiteSpace(entry.Korean))
                {
                    error = "Localization entry is incomplete: " + pair.Key;
                    return false;
                }
                string sourcePlaceholders = PlaceholderSignature(entry.Chinese);
                // The ranges cover CJK ideographs (including Extension A) and precomposed Hangul
                // syllables.
                bool englishHasHanOrHangul = Regex.IsMatch(entry.English, @"[\u3400-\u9FFF\uAC00-\uD7A3]");
                bool koreanHasHan = Regex.IsMatch(entry.Korean, @"[\u3400-\u9FFF]");
                bool chineseHasHangul = Regex.IsMatch(entry.Chinese, @"[\uAC00-\uD7A3]");
                // Korean identical to English counts as untranslated only if, after stripping
                // <...> tags, two lowercase Latin letters remain; "<b>OK</b>" reduces to "OK" and
                // passes.
                bool copiedEnglish = entry.Korean == entry.English &&
                    Regex.IsMatch(Regex.Replace(entry.English, @"<[^>]+>", string.Empty), @"[a-z]{2}");
                if (englishHasHanOrHangul || koreanHasHan || chineseHasHangul || copiedEnglish)
                {
                    error = "Unexpected language or untranslated text: " + pair.Key;
                    return false;
                }
                // Only the sets of indices are compared, so "{0} {0:N0}" and "{0}" both yield "0"
                // and match.
                if (sourcePlaceholders != PlaceholderSignature(entry.English) ||
                    sourcePlaceholders != PlaceholderSignature(entry.Korean))
                {
                    error = "Localization placeholders do not match: " + pair.Key;
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        private static string PlaceholderSignature(string value)
        {
            // SortedSet drops repeats and orders indices; "{1:F2} of {0}" becomes "1:F2"-free
            // signature "0,1".
            var values = new SortedSet<int>();
            foreach (Match match in Regex.Matches(value ?? string.Empty, @"\{(?<index>\d+)(?:[^}]*)\}"))
                if (int.TryParse(match.Groups["index"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int index)) values.Add(index);
            return string.Join(",", values);
        }

        private static Dictionary<string, string> BuildSourceKeys()
        {
            // Catalog texts go in first and TryAdd keeps the first key for a text, so a text
            // shared by two entries maps to whichever is enumerated first, and the aliases below
            // apply only to text no entry already uses.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Entry> item in Entries)
            {
                AddSourceKey(result, item.Value.Chinese, item.Key);
                AddSourceKey(result, item.Value.English, item.Key);
                AddSourceKey(result, item.Value.Korean, item.Key);
            }
            AddSourceKey(result, "士兵", "unit.soldier");
            AddSourceKey(result, "Soldier", "unit.soldier");
            AddSourceKey(result, "装甲斧兵", "unit.armored_axeman");
            AddSourceKey(result, "Armored Axeman", "unit.armored_axeman");
            AddSourceKey(result, "Cabbage", "item.cabbage");
            AddSourceKey(result, "Cabbage Seeds", "item.cabbage_seed");
            AddSourceKey(result, "卷心菜", "item.cabbage");
            AddSourceKey(result, "卷心菜种子", "item.cabbage_seed");
            AddSourceKey(result, "양배추", "item.cabbage");
            AddSourceKey(result, "양배추 씨앗", "item.cabbage_seed");
            AddSourceKey(result, "Radish", "item.radish");
            AddSourceKey(result, "Radish Seeds", "item.radish_seed");
            AddSourceKey(result, "萝卜", "item.radish");
            AddSourceKey(result, "萝卜种子", "item.radish_seed");
            AddSourceKey(result, "무", "item.radish");
            AddSourceKey(result, "무 씨앗", "item.radish_seed");
            AddSourceKey(result, "Assigned blacksmiths craft equipment through one shared production queue.", "production.blacksmith_function");
            AddSourceKey(result, "Mark a fenced grass enclosure for sheep.", "building.pasture_description");
            return result;
        }

        private static void AddSourceKey(Dictionary<string, string> result, string source, string key)
        {
            if (!string.IsNullOrEmpty(source)) result.TryAdd(source, key);
        }

        /// <summary>
        /// Chatter ids are stored under a "chatter." prefix, with arguments in Chinese, English,
        /// Korean order.
        /// </summary>
        internal static void AddChatterEntry(string id, string cn, string en, string ko)
            => Entries.Add("chatter." + id, new Entry(cn, en, ko));
    }
}
