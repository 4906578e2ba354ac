/*
 * Holds the rules for a settlement's lordship layer and loads the content they run on. Validate
 * checks a JSON-loaded catalog of laws, law groups, court cases and recipes. Normalize repairs
 * saved state so each catalog group has one law slot. Laws are queued for the next day, activated
 * by AdvancePolicies and then locked for a minimum number of days. TryIssue rolls court cases from
 * hashes of a seed and the day, so the same seed and day give the same result, and Conclude
 * settles them into pairwise relationship scores. Recognize matches paid cooking ingredients
 * against recipe requirements, and LordshipContent loads, validates and caches the catalog once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Presentation;

namespace TopDownActionRPG.Settlement.Governance
{
    public static partial class LordshipRules
    {
        /// <summary>
        /// Gives a stable 32-bit value per string, so day rolls repeat for the same seed. Each
        /// character is XORed into the state, which is then multiplied. Extra shift-and-multiply
        /// rounds spread the bits. A null text hashes like an empty string.
        /// </summary>
        public static uint Hash(string text)
        {
            unchecked
            {
                uint h = 2166136261u; string s = text ?? "";
                for (int i = 0; i < s.Length; i++) { h = (h ^ s[i]) * 16777619; }
                h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15; h *= 0x846ca68b; return h ^ (h >> 16);
            }
        }
        /// <summary>
        /// True only when Unity can parse the string as an HTML-style colour.
        /// </summary>
        static bool Color(string html) => ColorUtility.TryParseHtmlString(html, out _);
        /// <summary>
        /// Throws ArgumentException on the first broken rule. The catalog is therefore either fully
        /// usable or never cached by LordshipContent.
        /// </summary>
        public static void Validate(LordshipCatalog c)
        {
            if (c == null || c.recipes == null || c.groups == null || c.laws == null || c.cases == null || c.recipes.Any(x => x == null) || c.groups.Any(x => x == null) || c.laws.Any(x => x == null) || c.cases.Any(x => x == null)) { throw new ArgumentException("Missing content arrays"); }
            void Unique(IEnumerable<string> ids) { var a = ids.ToArray(); if (a.Any(string.IsNullOrWhiteSpace) || a.Distinct().Count() != a.Length) { throw new ArgumentException("Duplicate or missing content ID"); } }
            // IDs must be non-blank and unique within each list. Recipes, groups, laws and cases
            // are checked separately, so the same ID may appear in two different lists.
            Unique(c.recipes.Select(x => x.id)); Unique(c.groups.Select(x => x.id)); Unique(c.laws.Select(x => x.id)); Unique(c.cases.Select(x => x.id));
            // A group's default law must exist and must belong to that group. Active relies on
            // this as its fallback.
            foreach (var g in c.groups) { if (c.Law(g.defaultLaw)?.group != g.id) { throw new ArgumentException("Invalid default law"); } }
            foreach (var l in c.laws) { if (!c.groups.Any(g => g.id == l.group) || l.minimumDays < 0 || l.workEndOffsetHours < -4 || l.workEndOffsetHours > 3 || !float.IsFinite(l.trainingMultiplier) || l.trainingMultiplier < 1f || l.trainingMultiplier > 3f || !float.IsFinite(l.birthBonus) || l.birthBonus < 0f || l.birthBonus > 0.2f || l.familyFoodPerDay < 0) { throw new ArgumentException("Invalid law effect"); } }
            foreach (var r in c.recipes) { if (r.quality < 0 || r.quality > 3 || !Color(r.soupColor) || !Color(r.garnishColor) || r.requirements == null || r.requirements.Length == 0 || r.requirements.Any(q => q == null || q.items == null || q.items.Length == 0 || q.distinctItems < 1 || q.distinctItems > q.items.Length || !float.IsFinite(q.minimumFraction) || q.minimumFraction <= 0f || q.minimumFraction > 1f)) { throw new ArgumentException("Invalid recipe"); } }
            foreach (var k in c.cases)
            {
                if (k.choices == null || k.choices.Any(x => x == null)) { throw new ArgumentException("Missing case choices"); }
                Unique(k.choices.Select(x => x.id)); if (k.weight < 1 || k.choices.Length < 2 || k.choices.Length > 3 || (!string.IsNullOrEmpty(k.requiredLaw) && c.Law(k.requiredLaw) == null)) { throw new ArgumentException("Invalid case"); }
                // Every case needs at least one choice that costs no food and queues no law. This
                // keeps a case settleable whatever the settlement holds.
                if (!k.choices.Any(x => x.foodA + x.foodB == 0 && string.IsNullOrEmpty(x.queueLaw))) { throw new ArgumentException("Case needs a resource-independent fallback"); }
                foreach (var x in k.choices) { if (x.foodA < 0 || x.foodB < 0 || x.foodA + x.foodB > 20 || Math.Abs(x.moodA) > 30 || Math.Abs(x.moodB) > 30 || Math.Abs(x.relation) > 20 || (!string.IsNullOrEmpty(x.queueLaw) && c.Law(x.queueLaw) == null)) { throw new ArgumentException("Invalid case consequence"); } }
            }
        }
        public static void Normalize(LordshipState s, LordshipCatalog c, int day)
        {
            if (s.laws == null) { s.laws = new List<LawSlotState>(); } if (s.cases == null) { s.cases = new List<CourtCaseState>(); } if (s.relationships == null) { s.relationships = new List<CivicRelationship>(); } if (s.aidedFamilies == null) { s.aidedFamilies = new List<string>(); }
            s.laws = s.laws.Where(x => x != null && !string.IsNullOrEmpty(x.group)).GroupBy(x => x.group).Select(g => g.First()).ToList();
            foreach (var group in c.groups) { if (!s.laws.Any(l => l.group == group.id)) { s.laws.Add(new LawSlotState { group = group.id, active = group.defaultLaw }); } }
            // Only known laws are checked against their slot's group. Unknown IDs pass here and
            // are handled by Active's fallback and AdvancePolicies' skip.
            foreach (var law in s.laws) { if (law.activeDay < 0 || law.lockedUntil < 0 || law.pendingDay < 0 || (c.Law(law.active) is { } a && a.group != law.group) || (c.Law(law.pending) is { } b && b.group != law.group)) { throw new ArgumentException("Invalid law state"); } }
            s.cases = s.cases.Where(x => x != null && !string.IsNullOrEmpty(x.id)).GroupBy(x => x.id).Select(g => g.First()).ToList();
            // At most one case may await a verdict. TryIssue relies on the single Pending entry.
            if (s.cases.Count(x => x.Pending) > 1) { throw new ArgumentException("Multiple pending court cases"); }
            foreach (var entry in s.cases) { if (entry.choices == null || entry.choices.Length < 2 || entry.choices.Length > 3 || entry.choices.Any(x => x == null || x.foodA < 0 || x.foodB < 0 || x.foodA + x.foodB > 20 || Math.Abs(x.moodA) > 30 || Math.Abs(x.moodB) > 30 || Math.Abs(x.relation) > 20) || string.IsNullOrEmpty(entry.partyA) || string.IsNullOrEmpty(entry.partyB) || entry.partyA == entry.partyB) { throw new ArgumentException("Invalid court record"); } }
            s.relationships.RemoveAll(x => x == null || string.IsNullOrEmpty(x.a) || string.IsNullOrEmpty(x.b) || x.a == x.b);
            foreach (var x in s.relationships) { x.value = Math.Clamp(x.value, -20, 20); }
            s.quietDays = Math.Clamp(s.quietDays, 0, 8); s.sequence = Math.Max(1, s.sequence);
            // Keeps new IDs from colliding with saved ones. For example, a saved "court:7" raises
            // sequence to at least 8.
            foreach (var x in s.cases) { if (x.id.StartsWith("court:", StringComparison.Ordinal) && int.TryParse(x.id.Substring(6), out var n)) { s.sequence = Math.Max(s.sequence, n + 1); } }
            s.aidedFamilies = s.aidedFamilies.Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            // Runs once per state. Setting lastRollDay to the load day means the first court roll
            // can only happen on a later day.
            if (!s.initialized) { s.initialized = true; s.lastRollDay = Math.Max(1, day); }
        }
        /// <summary>
        /// Falls back to the group's default when the slot is missing or names an unknown law.
        /// Returns null only if the group itself is unknown.
        /// </summary>
        public static LawDefinition Active(LordshipState s, LordshipCatalog c, string group)
        {
            var slot = s.laws.FirstOrDefault(x => x.group == group);
            var law = c.Law(slot?.active);
            if (law == null) { law = c.Law(c.groups.FirstOrDefault(g => g.id == group)?.defaultLaw); }
            return law;
        }
        public static string CanQueue(LordshipState s, LordshipCatalog c, string lawId, int day)
        {
            var law = c.Law(lawId); if (law == null) { return "lordship.unavailable"; }
            // Expects Normalize to have created a slot for the law's group, because First throws
            // otherwise. A law activated on day 5 with minimumDays 3 gets lockedUntil 8, so
            // queuing works again from day 8.
            var slot = s.laws.First(x => x.group == law.group); return day < slot.lockedUntil ? "lordship.locked" : null;
        }
        /// <summary>
        /// Queuing the already active law clears any pending change. Otherwise the law waits with
        /// pendingDay set to the next day.
        /// </summary>
        public static bool Queue(LordshipState s, LordshipCatalog c, string id, int day) { if (CanQueue(s, c, id, day) != null) { return false; } var slot = s.laws.First(x => x.group == c.Law(id).group); slot.pending = id == slot.active ? null : id; slot.pendingDay = string.IsNullOrEmpty(slot.pending) ? 0 : day + 1; return true; }
        public static void AdvancePolicies(LordshipState s, LordshipCatalog c, int day)
        {
            // An unknown pending ID is left in place and is never activated.
            foreach (var slot in s.laws) { if (string.IsNullOrEmpty(slot.pending) || slot.pendingDay > day) { continue; } var law = c.Law(slot.pending); if (law == null) { continue; } slot.active = slot.pending; slot.activeDay = day; slot.lockedUntil = day + law.minimumDays; slot.pending = null; slot.pendingDay = 0; }
        }
        /// <summary>
        /// The chance starts at 0.2 and rises 0.05 per quiet day up to 0.6. For example, 3 quiet
        /// days give 0.35, and 8 or more give 0.6.
        /// </summary>
        public static double CaseChance(LordshipState s) { return Math.Min(.6, .2 + s.quietDays * .05); }
        public static CourtCaseState TryIssue(LordshipState s, LordshipCatalog c, int day, string seed, IReadOnlyList<Citizen> citizens)
        {
            if (s.Pending != null || day <= s.lastRollDay) { return null; }
            // lastRollDay is recorded before the remaining checks, so each day gets at most one
            // roll even when it issues nothing.
            s.lastRollDay = day;
            // After a verdict on day 10, no case can be issued on days 10 or 11. Two distinct
            // families are needed so that party B can come from another family than A.
            if (day <= s.lastResolvedDay + 1 || citizens.Select(x => x.Family).Distinct().Count() < 2) { return null; }
            var available = c.cases.Where(x => string.IsNullOrEmpty(x.requiredLaw) || s.laws.Any(l => l.active == x.requiredLaw)).ToArray();
            if (available.Length == 0) { return null; }
            // Dividing by 2^32 maps the hash into [0,1). A miss adds a quiet day, which raises the
            // next day's chance.
            if (Hash(seed + ":court:" + day) / 4294967296.0 >= CaseChance(s)) { s.quietDays = Math.Min(8, s.quietDays + 1); return null; }
            int r = (int)(Hash(seed + ":case:" + day) % (uint)available.Sum(x => x.weight)); var def = available[0];
            // Weighted pick. With weights 2 and 5 the sum is 7. If r is 4, the first case fails
            // 4<2, r drops to 2, and the second case is chosen since 2<5.
            foreach (var x in available) { if (r < x.weight) { def = x; break; } r -= x.weight; }
            var a = citizens[(int)(Hash(seed + ":party-a:" + day) % (uint)citizens.Count)];
            var others = citizens.Where(x => x.Family != a.Family).ToArray(); var b = others[(int)(Hash(seed + ":party-b:" + day) % (uint)others.Length)];
            // The choices are copied via Copy, which gives the case record its own choice objects.
            var e = new CourtCaseState { id = "court:" + (s.sequence++), definitionId = def.id, titleKey = def.titleKey, bodyKey = def.bodyKey, partyA = a.Id, partyB = b.Id, partyAName = a.Name, partyBName = b.Name, issuedDay = day, choices = def.choices.Select(x => x.Copy()).ToArray() };
            s.cases.Add(e); s.quietDays = 0; Trim(s); return e;
        }
        /// <summary>
        /// The pair is looked up in either order. A pair with no record scores 0.
        /// </summary>
        public static int Relationship(LordshipState s, string a, string b) { return s.relationships.FirstOrDefault(x => x.a == a && x.b == b || x.a == b && x.b == a)?.value ?? 0; }
        public static void Conclude(LordshipState s, CourtCaseState entry, CaseChoiceDefinition choice, int day)
        {
            if (!entry.Pending) { throw new InvalidOperationException("Case already settled"); }
            var rel = s.relationships.FirstOrDefault(x => x.a == entry.partyA && x.b == entry.partyB || x.a == entry.partyB && x.b == entry.partyA);
            if (rel == null) { rel = new CivicRelationship { a = entry.partyA, b = entry.partyB }; s.relationships.Add(rel); }
            // Setting lastResolvedDay here starts the cooldown checked in TryIssue. The
            // relationship value stays within -20..20.
            rel.value = Math.Clamp(rel.value + choice.relation, -20, 20); entry.choiceId = choice.id; entry.resolvedDay = day; entry.read = true; s.lastResolvedDay = day;
            Trim(s);
        }
        /// <summary>
        /// Keeps only the 16 most recently issued settled cases. Pending cases are never removed.
        /// </summary>
        private static void Trim(LordshipState s) { foreach (var x in s.cases.Where(x => !x.Pending).OrderByDescending(x => x.issuedDay).Skip(16).ToArray()) { s.cases.Remove(x); } }
        public static RecipeDefinition Recognize(LordshipCatalog c, IEnumerable<CookingIngredient> paid)
        {
            var ingredients = paid.Where(x => x.Amount > 0).GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
            int total = ingredients.Values.Sum(); if (total == 0) { return null; }
            // For each requirement, the listed items must supply at least minimumFraction of all
            // paid amounts, and at least distinctItems of them must be present. The 0.0001 absorbs
            // float error. For example, with a total of 10, A=4 and B=3 against [A,B] at 0.6, 7 ≥
            // 6 passes. Highest priority wins, with ties broken by ordinal ID.
            return c.recipes.Where(r => r.requirements.All(q => q.items.Sum(id => ingredients.TryGetValue(id, out int a) ? a : 0) + .0001 >= total * q.minimumFraction && q.items.Count(id => ingredients.TryGetValue(id, out int a) && a > 0) >= q.distinctItems)).OrderByDescending(r => r.priority).ThenBy(r => r.id, StringComparer.Ordinal).FirstOrDefault();
        }
    }
    public static class LordshipContent
    {
        static LordshipCatalog catalog;
        public static LordshipCatalog Catalog
        {
            get
            {
                // The catalog is cached only after validation succeeds. A failed load throws, and
                // the next access tries again.
                if (catalog != null) { return catalog; }
                TextAsset a = ArtResources.Load<TextAsset>("Settlement/LordshipCatalog");
                if (a == null) { throw new InvalidOperationException("Missing lordship content catalog"); }
                LordshipCatalog datum = JsonUtility.FromJson<LordshipCatalog>(a.text);
                LordshipRules.Validate(datum);
                catalog = datum;
                return datum;
            }
        }
    }
}
