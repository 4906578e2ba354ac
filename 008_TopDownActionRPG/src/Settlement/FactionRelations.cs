/*
 * Keeps one relation record per neighbour faction (river, highland, town), with the itinerant id
 * as the fallback for every other faction id. Normalize repairs a loaded state: it drops unknown
 * and duplicate records, adds missing ones, clamps scores to -100..100 and recomputes attitudes.
 * Fulfill and ApplyOutcome change a score once per receipt id, then UpdateAttitude maps the score
 * to Friendly, Neutral or Hostile. CanTrade, Stock and Overview read that attitude to gate trade,
 * size caravan stock and build the relations text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class FactionRelationState
    {
        public string factionId;
        public bool contacted;
        public int score;
        public int lastChangedDay;
        public FactionAttitude attitude;
        public string lastReason;
        /// <summary>
        /// Receipt ids already applied. Fulfill and ApplyOutcome share this list, so an id credited
        /// by one is ignored by the other.
        /// </summary>
        public List<string> rewardedOrders = new List<string>();
    }

    /// <summary>Named, persistent partners whose caravan attitude and stocks respond to verified orders.</summary>
    public static class FactionRelations
    {
        public const string Neutral = "itinerant";
        public const string River = "river";
        public const string Highland = "highland";
        public const string Town = "town";
        public static readonly string[] Neighbors = { River, Highland, Town };

        public static bool IsNeighbor(string id)
        {
            return Array.IndexOf(Neighbors, id) >= 0;
        }

        public static string Name(string id)
        {
            // Any id that is not a neighbour is localised with the itinerant key.
            return GameLocalization.Get("faction." + (IsNeighbor(id) ? id : Neutral));
        }

        public static string ForVisit(int visit)
        {
            // Visits cycle through four factions, e.g. visit 6 → 2 → Highland and visit 8 → 0 →
            // itinerant. A negative visit gives a negative remainder and also falls to itinerant.
            switch (visit % 4)
            {
                case 1:
                    return River;
                case 2:
                    return Highland;
                case 3:
                    return Town;
                default:
                    return Neutral;
            }
        }

        public static FactionRelationState Find(SettlementTradeState state, string id)
        {
            return state?.relations?.FirstOrDefault(x => x.factionId == id);
        }

        public static void Normalize(SettlementTradeState state)
        {
            if (!IsNeighbor(state.factionId))
                state.factionId = Neutral;
            state.relations ??= new List<FactionRelationState>();
            // Keeps the first record per neighbour and discards nulls and unknown ids.
            state.relations = state.relations.Where(x => x != null && IsNeighbor(x.factionId)).GroupBy(x => x.factionId)
                .Select(g => g.First()).ToList();
            foreach (string id in Neighbors)
            {
                FactionRelationState relation = Find(state, id);
                if (relation == null)
                    state.relations.Add(relation = new FactionRelationState { factionId = id });
                // Each of the three neighbours ends with exactly one record, a clamped score, and
                // a de-duplicated list with no empty receipts.
                relation.score = Math.Clamp(relation.score, -100, 100);
                relation.rewardedOrders = (relation.rewardedOrders ?? new List<string>())
                    .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
                UpdateAttitude(relation);
            }
        }

        /// <summary>
        /// A faction becomes Friendly at 30 and stays Friendly down to 20, and the same holds on
        /// the hostile side. For example, 25 stays Friendly after Friendly but is Neutral after
        /// Neutral.
        /// </summary>
        private static void UpdateAttitude(FactionRelationState relation)
        {
            // A small hysteresis band at each boundary avoids attitude flickering after equal deliveries.
            relation.attitude = relation.score >= 30 || (relation.attitude == FactionAttitude.Friendly && relation.score >= 20)
                ? FactionAttitude.Friendly
                : relation.score <= -30 || (relation.attitude == FactionAttitude.Hostile && relation.score <= -20)
                    ? FactionAttitude.Hostile
                    : FactionAttitude.Neutral;
        }

        public static bool CanTrade(SettlementTradeState state)
        {
            // No record for the current faction, as with the itinerant caravan, counts as not
            // hostile, so trade is allowed.
            return Find(state, state?.factionId)?.attitude != FactionAttitude.Hostile;
        }

        /// <summary>Meeting a neighbouring caravan is itself ordinary information the player discovered.</summary>
        public static void Contact(SettlementTradeState state)
        {
            FactionRelationState relation = Find(state, state.factionId);
            if (relation != null)
                relation.contacted = true;
        }

        /// <summary>
        /// Adds 8, capped at 100, and marks the faction as contacted. An order with no receipt id
        /// is never credited.
        /// </summary>
        public static void Fulfill(SettlementTradeState state, TradeOrderState order, int day)
        {
            FactionRelationState relation = Find(state, order.factionId);
            if (relation == null || string.IsNullOrEmpty(order.receiptId) || relation.rewardedOrders.Contains(order.receiptId))
                return;
            relation.rewardedOrders.Add(order.receiptId);
            relation.contacted = true;
            relation.score = Math.Min(100, relation.score + 8);
            relation.lastChangedDay = day;
            relation.lastReason = "faction.fulfilled";
            UpdateAttitude(relation);
        }

        /// <summary>
        /// Unlike Fulfill, this does not mark the faction as contacted, and it can lower the score.
        /// </summary>
        public static void ApplyOutcome(SettlementTradeState state, string factionId, string receipt, int day, int delta, string reason)
        {
            FactionRelationState relation = Find(state, factionId);
            if (relation == null || relation.rewardedOrders.Contains(receipt))
                return;
            relation.rewardedOrders.Add(receipt);
            relation.score = Math.Clamp(relation.score + delta, -100, 100);
            relation.lastChangedDay = day;
            relation.lastReason = reason;
            UpdateAttitude(relation);
        }

        /// <summary>River has food, highland materials, and the town crafts; goods remain the canonical catalogue.</summary>
        public static int Stock(SettlementTradeState state, TradeGood good, string faction = null)
        {
            // Defaults to the faction of the current caravan.
            faction ??= state.factionId;
            string item = good.item.ItemId;
            bool specialty = faction == River
                ? item.StartsWith("seed_") || item.StartsWith("food_") || item.StartsWith("produce_") || item.StartsWith("ration_")
                : faction == Highland
                    ? item == "resource_stone" || item.Contains("iron") || item.StartsWith("equipment_")
                    : faction == Town && (item.Contains("clothing") || item.Contains("furniture"));
            // A negative stock counts as 0. For example, a specialty good with stock 5 at a
            // Friendly faction gives 5 × 2 + (5 + 1) / 2 = 13.
            int baseStock = Math.Max(0, good.stock);
            long multiplied = specialty ? (long)baseStock * 2 : baseStock;
            if (Find(state, faction)?.attitude == FactionAttitude.Friendly)
                multiplied += (baseStock + 1L) / 2;
            // Computed in long and capped at int.MaxValue before the cast.
            return (int)Math.Min(int.MaxValue, multiplied);
        }

        /// <summary>
        /// Gives two lines per neighbour plus the rules line, seven in all. The attitude and score
        /// stay hidden until the faction has been contacted.
        /// </summary>
        public static string Overview(SettlementTradeState state)
        {
            var lines = new List<string>();
            foreach (string id in Neighbors)
            {
                FactionRelationState r = Find(state, id);
                string attitude = r != null && r.contacted
                    ? GameLocalization.Format("faction.relation", GameLocalization.Get("faction." + r.attitude.ToString().ToLowerInvariant()), r.score)
                    : GameLocalization.Get("faction.unknown");
                lines.Add("<b>" + Name(id) + " · " + attitude + "</b>\n" + GameLocalization.Get("faction.goods." + id));
                lines.Add(r != null && !string.IsNullOrEmpty(r.lastReason)
                    ? GameLocalization.Format("faction.changed", r.lastChangedDay, GameLocalization.Get(r.lastReason))
                    : GameLocalization.Get("faction.no_change"));
            }
            lines.Add(GameLocalization.Get("faction.rules"));
            return string.Join("\n", lines);
        }
    }
}
