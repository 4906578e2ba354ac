/*
 * Turns a resident's mood record into localized UI strings: a summary line, the list of active
 * conditions, and rows for an event history. Every call reads the current mood through
 * VillageMood, so asking about an unknown resident id creates a record for it there, and Compact
 * puts the summary above the conditions.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Settlement.Mood;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class MoodText
    {
        public static string Summary(string id)
        {
            double value = VillageMood.Value(id);
            MoodBand band = MoodRules.Band(value);
            // Efficiency comes back as a fraction and is shown as a whole percentage, so 0.874 is
            // shown as 87.
            return GameLocalization.Format("mood.summary", Math.Round(value),
                GameLocalization.Get("mood.band." + band), Math.Round(MoodRules.Efficiency(value, VillageMood.Settings) * 100));
        }

        public static string Conditions(string id)
        {
            var p = VillageMood.Get(id);
            // None is skipped because HasFlag(None) is true for every value; the listed order
            // follows the enum declaration.
            var keys = Enum.GetValues(typeof(MoodCondition)).Cast<MoodCondition>()
                .Where(c => c != MoodCondition.None && p.conditions.HasFlag(c))
                .Select(c => GameLocalization.Get("mood.condition." + c));
            string joined = string.Join(" · ", keys);
            // With no active conditions the joined text is empty, so a single all-good message
            // takes its place.
            return joined.Length > 0 ? joined : GameLocalization.Get("mood.conditions_good");
        }

        public static string EventDescription(MoodEventRecord e)
        {
            string text = GameLocalization.Get("mood.event." + e.kind);
            if (e.kind == MoodEventKind.Meal)
            {
                // A meal's context may be an item id or a household recipe id, so the item catalog
                // is checked first and the recipe is used only when no item matches.
                var item = CampaignSession.FindItemDefinition(e.context);
                if (item != null) text += " · " + item.DisplayName;
                else
                {
                    var recipe = HouseholdCooking.Recipe(e.context);
                    if (recipe != null) text += " · " + GameLocalization.Get(recipe.nameKey);
                }
            }
            if (e.kind == MoodEventKind.Achievement)
            {
                var recipe = ProductionCatalog.Load()?.FindRecipe(e.context);
                if (recipe != null) text += " · " + recipe.DisplayName;
            }
            return text;
        }

        public static string EventRow(MoodEventRecord e, bool detailed = false)
        {
            // e.minute counts from the start of day 1, so 2950 becomes day 3 at 01:10 (2950 / 1440
            // = 2, plus 1; 2950 % 1440 = 70).
            int day = (int)(e.minute / 1440d) + 1;
            int minute = (int)(e.minute % 1440d);
            // Only positive deltas need an explicit plus sign because negative ones already format
            // with a minus; "0.#" keeps at most one decimal, so 1.5 becomes "+1.5" and -2 becomes
            // "-2".
            string change = e.delta > 0 ? "+" + e.delta.ToString("0.#") : e.delta.ToString("0.#");
            string result = GameLocalization.Format("mood.event_row", day,
                string.Format("{0:00}:{1:00}", minute / 60, minute % 60), EventDescription(e), change);
            if (detailed && e.kind == MoodEventKind.Meal)
                result += "\n" + GameLocalization.Format("mood.expectation", e.level);
            return result;
        }

        public static string Compact(string id)
        {
            return Summary(id) + "\n" + Conditions(id);
        }
    }
}
