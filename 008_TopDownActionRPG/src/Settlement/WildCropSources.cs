/*
 * Keeps wild crop node state consistent and regrows exhausted nodes over time. Normalize drops
 * null or blank ids and keeps the first node for each id. It clamps labor to 0..120, except for
 * idle_berry_ nodes, which have no upper limit, and clears designation and labor on unavailable
 * nodes. Advance regrows once per autumn, and AdvanceForage regrows once per season.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class WildCropSources
    {
        public const string RetiredBuilding = "building_seed_nursery";
        public const float LaborMinutes = 120;
        public static void Normalize(WildCropSourcesState state)
        {
            if (state.nodes == null) state.nodes = new();
            state.nodes = state.nodes.Where(n => n != null && !string.IsNullOrWhiteSpace(n.id)).GroupBy(n => n.id, StringComparer.Ordinal).Select(g => g.First()).ToList();
            foreach (var node in state.nodes)
            {
                float max = node.id.StartsWith("idle_berry_", StringComparison.Ordinal) ? float.MaxValue : LaborMinutes;
                // Non-finite labor resets to 0.
                node.labor = float.IsFinite(node.labor) ? Math.Clamp(node.labor, 0, max) : 0;
                node.lastAutumn = Math.Max(-1, node.lastAutumn);
                if (!node.available) { node.designated = false; node.labor = 0; }
            }
        }
        public static void AdvanceForage(WildCropSourceState node, SettlementState calendar, int day)
        {
            int season = SettlementSeasons.Elapsed(calendar, day) / SettlementSeasons.DaysPerSeason;
            // The first call only records the current season, so no regrowth happens on
            // initialization.
            if (!node.seasonalForageInitialized) { node.seasonalForageInitialized = true; node.forageSeason = season; return; }
            if (season <= node.forageSeason) return;
            node.forageSeason = season;
            if (!node.available) { node.available = true; node.designated = false; node.labor = 0; }
        }
        public static void Advance(WildCropSourceState node, SettlementState calendar, int day, bool allowRegrowth = true)
        {
            if (calendar == null || calendar.seasonStartDay <= 0) return;
            int elapsed = SettlementSeasons.Elapsed(calendar, day);
            int cycle = 28;
            // Counts autumns as the second half of each 28-day cycle. Elapsed 10 gives -1, 20
            // gives 0, 30 gives 0 and 42 gives 1, so the count rises on day 14 of each cycle. This
            // matches the -1 floor set in Normalize.
            int autumn = elapsed / cycle - (elapsed % cycle < 14 ? 1 : 0);
            if (autumn <= node.lastAutumn) return;
            node.lastAutumn = autumn;
            // The autumn is recorded even when regrowth is disallowed, so that autumn cannot
            // regrow the node later.
            if (!node.available && allowRegrowth) { node.available = true; node.designated = false; node.labor = 0; }
        }
    }
}
