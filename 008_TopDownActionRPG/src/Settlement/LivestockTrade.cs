/*
 * Sells livestock from the visiting caravan into a player's pen. Normalize repairs saved stock
 * lists, and Restock refills them with a fixed supply per species. BlockReason runs every purchase
 * check and returns a message key, or null when the purchase may go ahead. Purchase changes coins,
 * stock and the pen only after that check passes. Prices and supply are chosen by species id, with
 * a default for any other id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement
{
    public static class LivestockTrade
    {
        /// <summary>
        /// Price per head by sex. Pigs cost 10 either way, and an unlisted species falls back to 12
        /// for a female and 10 for a male.
        /// </summary>
        public static int Price(LivestockSpecies species, bool female) => species.Id switch { "chicken" => female ? 4 : 3, "cow" => female ? 40 : 32, "pig" => 10, _ => female ? 12 : 10 };
        public static void Normalize(SettlementTradeState state)
        {
            // Drops null entries and species not in LivestockSpecies.All, then keeps only the
            // first entry for each species id.
            state.livestockStock ??= new(); state.livestockStock = state.livestockStock.Where(s => s != null && LivestockSpecies.All.Any(x => x.Id == s.speciesId)).GroupBy(s => s.speciesId).Select(g => g.First()).ToList();
            // Each head count is clamped to 0..99.
            foreach (var item in state.livestockStock) { item.females = Math.Clamp(item.females, 0, 99); item.males = Math.Clamp(item.males, 0, 99); }
            // A negative visit means no caravan has come yet, so an empty list is only refilled
            // once a visit exists.
            if (state.visit >= 0 && state.livestockStock.Count == 0) Restock(state);
        }
        /// <summary>
        /// Replaces the whole list with one entry per known species, with equal females and males,
        /// e.g. four hens and four roosters for chickens.
        /// </summary>
        public static void Restock(SettlementTradeState state) => state.livestockStock = LivestockSpecies.All.Select(s => { int n = Supply(s); return new LivestockTradeStock { speciesId = s.Id, females = n, males = n }; }).ToList();
        static int Supply(LivestockSpecies species) => species.Id switch { "chicken" => 4, "cow" => 1, "pig" => 2, _ => 3 };
        /// <summary>
        /// Null when there is no state or the species has no entry.
        /// </summary>
        public static LivestockTradeStock Stock(SettlementTradeState state, LivestockSpecies species) => state == null ? null : state.livestockStock?.FirstOrDefault(s => s.speciesId == species.Id);
        /// <summary>
        /// E.g. one cow and one bull cost 40 + 32 = 72.
        /// </summary>
        public static int Cost(LivestockSpecies species, int females, int males) => Price(species, true) * females + Price(species, false) * males;
        public static string BlockReason(SettlementTradeState trade, LivestockPenState pen, int females, int males)
        {
            // Checks run in this order and the first failure wins: research unlock, a tracked pen
            // with valid pasture, at most one animal of each sex and at least one in all, pen
            // space, an active trading caravan, stock, then coins.
            if (!ResearchProgression.Unlocked("animal_husbandry")) return "progression.husbandry_locked"; if (pen == null || !LivestockHusbandry.State.pens.Contains(pen) || !pen.pastureValid) return "livestock.market_pen"; if (females < 0 || males < 0 || females > 1 || males > 1 || females + males == 0) return "trade.failed"; if (LivestockTransfers.Free(pen) < females + males) return "livestock.market_space"; if (trade == null || trade.phase != CaravanPhase.Trading || !FactionRelations.CanTrade(trade)) return "livestock.market_absent";
            // The species comes from the pen, so a purchase always matches the animals already
            // kept there.
            var species = LivestockSpecies.For(pen); var stock = Stock(trade, species); if (stock == null || stock.females < females || stock.males < males) return "livestock.market_sold_out"; if (trade.coins < Cost(species, females, males)) return "livestock.market_funds"; return null;
        }
        public static bool Purchase(SettlementTradeState trade, LivestockPenState pen, int females, int males)
        {
            // All validation lives in BlockReason, so nothing below is changed unless it returned
            // null.
            if (BlockReason(trade, pen, females, males) != null) return false;
            var species = LivestockSpecies.For(pen); var stock = Stock(trade, species); var created = new List<LivestockAnimalState>();
            // Females take the lowest indices, and every animal starts at its species' maturity
            // age.
            for (int i = 0; i < females + males; i++) created.Add(new() { id = CampaignSession.AllocateRuntimeId(species.Id, true), female = i < females, age = species.MaturityDays, maturityDays = species.MaturityDays });
            trade.coins -= Cost(species, females, males); stock.females -= females; stock.males -= males; pen.sheep.AddRange(created); return true;
        }
    }
}
