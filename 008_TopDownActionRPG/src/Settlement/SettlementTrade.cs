/*
 * Runs the visiting trade caravan for the settlement: its schedule, cargo, prices per unit, coin
 * exchanges and delivery orders. Advance takes the current day and moves the shared
 * SettlementTradeState through visits and phases. At each new visit it restocks livestock and
 * cargo and posts one offered order. Quote prices trades unit by unit from merchant and player
 * holdings. CanExchange and TryExchange wrap Quote with phase, stock, reserve and overflow checks
 * and apply coin and stock changes through the inventory's exchange callback. AcceptOrder and
 * DeliverOrder move an order from offered to active to completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MapState = TopDownActionRPG.WorldMap.WorldMapState;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.WorldMap;

namespace TopDownActionRPG.Settlement
{
    public static class SettlementTrade
    {
        public const int VisitInterval = 6;
        public const int StayDays = 2;
        public const int StartingCoins = 30;
        /// <summary>
        /// Null before a campaign session exists, so callers must handle a missing state.
        /// </summary>
        public static SettlementTradeState State => CampaignSession.IsInitialized ? CampaignSession.State.trade : null;

        public static void Normalize(SettlementTradeState state)
        {
            // First-time setup gives the starting purse and sets visit to -1, meaning no caravan
            // has arrived yet.
            if (!state.initialized)
            {
                state.initialized = true;
                state.coins = StartingCoins;
                state.visit = -1;
            }

            // Faction and livestock normalization run before the coin clamp and the list cleanup.
            // LivestockTrade.Normalize only restocks once visit is non-negative.
            FactionRelations.Normalize(state);
            LivestockTrade.Normalize(state);
            CaravanVisitRules.Normalize(state);
            state.coins = Math.Max(0, state.coins);
            state.merchantStock ??= new();
            state.reserves ??= new();
            state.merchantStock = Clean(state.merchantStock);
            state.reserves = Clean(state.reserves);
            state.offeredOrder = CleanOrder(state.offeredOrder);
            state.activeOrder = CleanOrder(state.activeOrder);
            // A non-finite saved position is marked unsaved rather than used.
            if (!float.IsFinite(state.x) || !float.IsFinite(state.y)) state.positionSaved = false;
        }

        /// <summary>
        /// Drops null or unnamed entries, merges duplicate item ids by keeping the first, and
        /// floors quantities at zero.
        /// </summary>
        private static List<CampaignItemState> Clean(List<CampaignItemState> entries) =>
            entries.Where(x => x != null && !string.IsNullOrEmpty(x.itemId)).GroupBy(x => x.itemId)
                .Select(x => new CampaignItemState(x.Key, Math.Max(0, x.First().quantity))).ToList();

        /// <summary>
        /// An order with no item, no quantity or negative coins is treated as no order.
        /// </summary>
        private static TradeOrderState CleanOrder(TradeOrderState order) =>
            order == null || string.IsNullOrEmpty(order.itemId) || order.quantity <= 0 || order.coins < 0
                ? null : order;

        public static void Advance(SettlementTradeState state, TradeCatalog catalog, int day,
            bool unlocked, bool canForge, MapState map = null)
        {
            if (state == null || catalog == null) return;
            if (!state.initialized) Normalize(state);
            // Calls for a day earlier than the last one processed are ignored, so the schedule
            // never runs backward.
            if (day < state.lastDay) return;
            state.lastDay = day;
            // An accepted order past its deadline is dropped and counted as expired.
            if (state.activeOrder != null && day > state.activeOrder.deadlineDay)
            {
                state.activeOrder = null;
                state.expiredOrders++;
            }
            // A firstArrivalDay of 0 means the caravan is unscheduled. It is set only once trade
            // is unlocked, to StayDays after that day.
            if (state.firstArrivalDay == 0)
            {
                if (!unlocked) return;
                state.firstArrivalDay = day + StayDays;
            }
            if (day < state.firstArrivalDay) return;
            // E.g. trade unlocked on day 10 gives a first arrival on day 12. Day 20 is then visit
            // 1 (8 / 6) with within 2.
            int visit = (day - state.firstArrivalDay) / VisitInterval;
            int within = (day - state.firstArrivalDay) % VisitInterval;
            // This block runs once per visit, on the first Advance call that falls within that
            // visit.
            if (visit != state.visit)
            {
                state.visit = visit;
                LivestockTrade.Restock(state);
                state.factionId = FactionRelations.ForVisit(visit); state.positionSaved = false; state.localVisit = null;
                // A caravan already planned on the world map for this visit supplies the cargo if
                // its manifest is packed or non-empty. Otherwise cargo is packed here.
                var reserved = map?.caravans?.Find(j => j.visit == visit);
                state.merchantStock = reserved?.outboundManifest != null &&
                        (reserved.outboundPacked || reserved.outboundManifest.Count > 0)
                    ? Clean(reserved.outboundManifest) : PackCargo(state, catalog, visit);
                // If the first call of a visit comes after the stay window, the phase is Arriving,
                // and the Leaving branch below skips it for the rest of that visit.
                state.phase = within < StayDays ? CaravanPhase.Trading : CaravanPhase.Arriving;
                // The request alternates between wood and stone by visit, unless forging is
                // possible, in which case it asks for two basic swords.
                string wanted = canForge ? "equipment_sword_basic" :
                    visit % 2 == 0 ? "resource_wood" : "resource_stone";
                var good = catalog.Find(wanted);
                // Payment is quantity times sell price plus 8, e.g. 38 coins for ten wood at a
                // sell price of 3. The deadline is 8 days after the visit starts, two days into
                // the next visit.
                state.offeredOrder = good == null ? null : new TradeOrderState
                {
                    itemId = wanted, quantity = canForge ? 2 : 10,
                    coins = (canForge ? 2 : 10) * good.sellPrice + 8,
                    factionId = state.factionId,
                    receiptId = state.factionId + ":" + visit,
                    deadlineDay = state.firstArrivalDay + visit * VisitInterval + 8,
                    rewardItemId = "seed_radish", rewardQuantity = 3
                };
            }
            // When the faction will not trade, an Arriving phase is kept, any other phase becomes
            // Absent, and the offer is withdrawn.
            if (!FactionRelations.CanTrade(state))
            {
                state.phase = state.phase == CaravanPhase.Arriving ? CaravanPhase.Arriving : CaravanPhase.Absent;
                state.offeredOrder = null;
            }
            // Once the stay window has passed, a trading or absent caravan becomes Leaving and its
            // offer is withdrawn.
            if (within >= StayDays && state.phase != CaravanPhase.Arriving)
            {
                state.phase = CaravanPhase.Leaving;
                state.offeredOrder = null;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is scheduled. E.g. with a first arrival on day 12, day 15 gives
        /// 18, and day 18 itself gives 24, so an arrival day reports the following visit.
        /// </summary>
        public static int NextArrival(SettlementTradeState state, int day)
        {
            if (state == null || state.firstArrivalDay == 0) return 0;
            if (day < state.firstArrivalDay) return state.firstArrivalDay;
            return state.firstArrivalDay + ((day - state.firstArrivalDay) / VisitInterval + 1) * VisitInterval;
        }

        public static int Reserve(SettlementTradeState state, TradeGood good)
        {
            // Uses the saved reserve, or the good's default if none was set, and raises it to the
            // total cell count of scene farm zones that plant this good as their seed.
            int saved = state?.reserves.FirstOrDefault(x => x.itemId == good.item.ItemId)?.quantity ?? good.defaultReserve;
            int planted = UnityEngine.Object.FindObjectsByType<FarmZone2D>().Where(z => z.PlannedCrop?.SeedItem == good.item).Sum(z => z.CellCount);
            return Math.Max(saved, planted);
        }

        public static void SetReserve(SettlementTradeState state, TradeGood good, int amount)
        {
            if (state == null || good?.item == null) return;
            var reserve = state.reserves.FirstOrDefault(x => x.itemId == good.item.ItemId);
            if (reserve == null) state.reserves.Add(reserve = new(good.item.ItemId, 0));
            // Clamped to 0..9999.
            reserve.quantity = Mathf.Clamp(amount, 0, 9999);
        }

        /// <summary>
        /// 0 when the merchant carries none of this good.
        /// </summary>
        public static int Stock(SettlementTradeState state, TradeGood good) =>
            state?.merchantStock.FirstOrDefault(x => x.itemId == good.item.ItemId)?.quantity ?? 0;

        public static List<CampaignItemState> PackCargo(SettlementTradeState state, TradeCatalog catalog, int visit)
        {
            string faction = FactionRelations.ForVisit(visit);
            // Each catalog good with an item gets a quantity that depends on the faction of this
            // visit.
            var manifest = catalog.Goods.Where(g => g.item != null)
                .Select(g => new CampaignItemState(g.item.ItemId, FactionRelations.Stock(state, g, faction))).ToList();
            // Sorted by id with ordinal comparison, so the same visit always picks the same lots.
            var weaponLots = manifest.Where(lot => lot.quantity > 0 && CampaignEquipmentService.WeaponArtKey(lot.itemId) != null)
                .OrderBy(lot => lot.itemId, StringComparer.Ordinal).ToArray();
            if (weaponLots.Length == 0) return manifest;
            // Weapon lots are reshuffled while keeping their total. Each gets one, and the extras
            // go out two at a time to lots chosen by rotating from the visit number. E.g. three
            // weapons with 2, 1 and 1 give one extra, which lands on index visit % 3.
            int extra = weaponLots.Sum(lot => lot.quantity) - weaponLots.Length;
            foreach (var lot in weaponLots) lot.quantity = 1;
            for (int i = 0; i < extra; i++) weaponLots[((long)visit + i / 2) % weaponLots.Length].quantity++;
            return manifest;
        }

        public static long Quote(SettlementTradeState state, TradeGood good,
            ItemInventory2D inventory, int quantity, bool buy)
        {
            // Returns 0 for a non-positive quantity or a missing good or inventory.
            if (quantity <= 0 || good?.item == null || inventory == null) return 0;
            long start = Stock(state, good);
            long have = inventory.GetCount(good.item);
            // target is the merchant's reference stock and need the player's reference holding.
            // They are kept at least 1 and 2, so the divisions below never divide by zero.
            int target = Math.Max(1, good.stock);
            int need = Math.Max(2, good.defaultReserve > 0 ? good.defaultReserve : target / 2);
            // The multiplier ranges over 0.34..1.66. It moves up to ±0.48 as the merchant's stock
            // falls below or rises above target, and up to ±0.18 as the player's holding does
            // against need.
            double multiplier(double carried, double stored) =>
                1 + 0.48 * Math.Clamp((target - carried) / target, -1, 1) +
                0.18 * Math.Clamp((need - stored) / need, -1, 1);

            long total = 0;
            int direction = buy ? 1 : -1;
            for (int unit = 0; unit < quantity; unit++)
            {
                // Each unit is priced at its midpoint. Buying moves stock from merchant to player,
                // and selling moves it the other way.
                double position = direction * (unit + 0.5);
                double merchant = start - position;
                double player = have + position;
                double signal = multiplier(merchant, player);
                // E.g. with buy price 10, target 10, need 5, merchant 10 and player 0, the first
                // unit sees 9.5 and 0.5. The signal is 1 + 0.024 + 0.162 = 1.186, so the price is
                // 12.
                long buyAt = Math.Max(2, (long)Math.Round(good.buyPrice * signal, MidpointRounding.AwayFromZero));
                // Buy prices never drop below 2. A sell price is kept between 1 and one below the
                // buy price at the same point.
                long price = buy ? buyAt
                    : Math.Clamp((long)Math.Round(good.sellPrice * signal,
                        MidpointRounding.AwayFromZero), 1, buyAt - 1);
                // Once both terms of the multiplier are clamped at their limit, the price cannot
                // change, so the remaining units are charged at this price without looping.
                if (buy ? merchant <= 0 && player >= 2L * need : merchant >= 2L * target && player <= 0)
                    return total + price * (quantity - unit);
                total += price;
            }
            return total;
        }

        public static bool CanExchange(SettlementTradeState state, TradeGood good,
            ItemInventory2D inventory, int quantity, bool buy)
        {
            // Trading needs the Trading phase, a willing faction, a positive quantity, and a sell
            // price strictly below a positive buy price.
            if (state?.phase != CaravanPhase.Trading || !FactionRelations.CanTrade(state) ||
                good?.item == null || inventory == null || quantity <= 0 || good.buyPrice <= 0 ||
                good.sellPrice <= 0 || good.sellPrice >= good.buyPrice)
                return false;
            // Buying needs merchant stock and inventory room. Selling must leave the player at
            // least the reserve and must not overflow the merchant's int stock.
            if (buy
                ? Stock(state, good) < quantity || !inventory.CanAdd(good.item, quantity)
                : inventory.GetCount(good.item) - quantity < Reserve(state, good) ||
                  Stock(state, good) > int.MaxValue - quantity) return false;
            // A buy total must fit in the player's coins, and a sell total must not push coins
            // past int.MaxValue.
            return Quote(state, good, inventory, quantity, buy) <= (buy ? state.coins : int.MaxValue - state.coins);
        }

        public static bool TryExchange(SettlementTradeState state, TradeGood good,
            ItemInventory2D inventory, int quantity, bool buy)
        {
            if (!CanExchange(state, good, inventory, quantity, buy)) return false;
            var stock = state.merchantStock.FirstOrDefault(x => x.itemId == good.item.ItemId);
            // The price is quoted before the exchange, since the quote depends on the stock and
            // inventory counts that the exchange changes.
            int price = (int)Quote(state, good, inventory, quantity, buy);
            // When buying, units offered by an outstanding regional consignment count as supplied
            // from it. Their quoted value is added to the proceeds of this visit's world-map
            // caravan consignment.
            var outstanding = buy ? RegionalConsignment.Offered(state, good.item.ItemId) : null;
            int supplied = Math.Min(outstanding?.quantity ?? 0, quantity);
            long revenue = supplied > 0 ? Quote(state, good, inventory, supplied, true) : 0;
            var amount = new[] { new ItemAmount(good.item, quantity) };
            return inventory.TryExchange(buy ? Array.Empty<ItemAmount>() : amount,
                buy ? amount : Array.Empty<ItemAmount>(), () =>
                {
                    if (supplied > 0)
                    {
                        outstanding.quantity -= supplied;
                        CampaignSession.State.worldMap.caravans.Find(j => j.visit == state.visit)
                            .consignment.proceeds += revenue;
                    }
                    state.coins += buy ? -price : price;
                    // Selling a good the merchant lacked adds a new entry.
                    if (stock == null) state.merchantStock.Add(new CampaignItemState(good.item.ItemId, quantity));
                    else stock.quantity += buy ? -quantity : quantity;
                }
            );
        }

        public static bool AcceptOrder(SettlementTradeState state, int day, bool remotely = false)
        {
            // && binds tighter than ||, so the caravan must be Trading, or Arriving when accepted
            // remotely. Only one order can be active, and the offer must not be past its deadline.
            if (state == null || state.phase != CaravanPhase.Trading &&
                    (!remotely || state.phase != CaravanPhase.Arriving) || !FactionRelations.CanTrade(state) ||
                state.activeOrder != null || state.offeredOrder == null ||
                day > state.offeredOrder.deadlineDay) return false;
            state.activeOrder = state.offeredOrder;
            state.offeredOrder = null;
            return true;
        }

        public static bool DeliverOrder(SettlementTradeState state, TradeCatalog catalog,
            ItemInventory2D inventory, int day)
        {
            var order = state?.activeOrder;
            if (state?.phase != CaravanPhase.Trading || !FactionRelations.CanTrade(state) || order == null ||
                day > order.deadlineDay || inventory == null || catalog == null) return false;
            var need = catalog.Find(order.itemId);
            var reward = catalog.Find(order.rewardItemId);
            // Delivery fails if either item is missing from the catalog, the payment would
            // overflow coins, or handing over the goods would dip below the reserve.
            if (need == null || reward == null || order.coins > int.MaxValue - state.coins ||
                inventory.GetCount(need.item) - order.quantity < Reserve(state, need)) return false;
            // Gives the ordered goods and receives the reward items. The callback records the
            // delivery on the world map, credits the faction and pays the coins.
            return inventory.TryExchange(new[] { new ItemAmount(need.item, order.quantity) }, new[] { new ItemAmount(reward.item, order.rewardQuantity) }, () =>
            {
                WorldCaravanTravel.RecordDelivery(CampaignSession.IsInitialized
                    ? CampaignSession.State.worldMap : null, state, order);
                FactionRelations.Fulfill(state, order, day);
                state.coins += order.coins; state.activeOrder = null; state.completedOrders++;
            });
        }
    }
}
