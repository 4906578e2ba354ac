/*
 * Creates and settles neighbour requests that sit in the world-event inbox beside ordinary trade
 * requests. Offer adds at most one aid request or supply contract per caravan visit.
 * SettleDeadlines expires unanswered offers and breaches overdue accepted ones, while Accept,
 * DeclineOrAbandon and Deliver move an entry through its statuses. Accept takes the deposit from
 * trade coins, a breach forfeits it, and a delivery pays it back with the order coins. Breach and
 * Deliver both end in Finish, which records the relation change through
 * FactionRelations.ApplyOutcome, keyed by the entry id.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.WorldEvents;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Non-fatal neighbour requests negotiated through the ordinary accept/decline/read-later inbox.</summary>
    public static class DiplomaticRequests
    {
        /// <summary>
        /// Offers only during trading, to a contacted neighbour that will still trade, and at most
        /// once per caravan visit.
        /// </summary>
        public static void Offer(WorldEventInboxState inbox, SettlementTradeState trade, TradeCatalog catalog, int day)
        {
            if (
                trade.phase != CaravanPhase.Trading
                || !FactionRelations.IsNeighbor(trade.factionId)
                || !FactionRelations.CanTrade(trade)
                || FactionRelations.Find(trade, trade.factionId)?.contacted != true
                || trade.visit <= inbox.lastDiplomaticVisit
            )
                return;
            // The visit is marked as handled before the cap check below, so a visit that meets a
            // full inbox gets no request later, even if space frees up.
            inbox.lastDiplomaticVisit = trade.visit;
            // No new request while two or more non-trade events are still pending.
            if (inbox.events.Count(e => e.kind != WorldEventKind.TradeRequest && WorldEventInbox.IsPending(e)) >= 2)
                return;

            // Alternates kind by visit block and neighbour position, e.g. visit 5 for the
            // neighbour at index 0: 5/4 = 1, 1 + 0 = 1, which is odd, so it is an aid request.
            bool aid =
                (trade.visit / 4 + Array.IndexOf(FactionRelations.Neighbors, trade.factionId)) % 2 == 1;
            // Highland asks for wood and every other neighbour asks for stone; without a catalogue
            // entry for that item nothing is offered.
            string itemId = trade.factionId == FactionRelations.Highland ? "resource_wood" : "resource_stone";
            TradeGood good = catalog.Find(itemId);
            if (good == null)
                return;

            // Unique per faction and visit; the same id becomes the order receipt, so
            // FactionRelations applies the outcome only once.
            string id = "diplomacy:" + trade.factionId + ":" + trade.visit;
            if (WorldEventInbox.Find(inbox, id) != null)
                return;
            // Aid asks for 20 items and pays 20 × sell price + 12, e.g. 72 coins at a price of 3;
            // a supply contract asks for 8 and pays none. Both give 2 days to answer and 8 to
            // deliver.
            int amount = aid ? 20 : 8;
            inbox.events.Add(
                new WorldEventState
                {
                    id = id,
                    factionId = trade.factionId,
                    organizationId = aid ? "merchants_guild" : "settlement_council",
                    kind = aid ? WorldEventKind.AidRequest : WorldEventKind.SupplyContract,
                    issuedDay = day,
                    order = new TradeOrderState
                    {
                        receiptId = id,
                        factionId = trade.factionId,
                        itemId = itemId,
                        quantity = amount,
                        coins = aid ? amount * good.sellPrice + 12 : 0,
                        deadlineDay = day + 8,
                    },
                    diplomacy = new DiplomaticTerms
                    {
                        responseDeadline = day + 2,
                        deposit = aid ? 5 : 0,
                        successRelation = aid ? 12 : 10,
                        failureRelation = aid ? -12 : -6,
                    },
                }
            );
        }

        /// <summary>
        /// Checks run in order for each pending diplomatic entry: expiry of an unanswered offer,
        /// then breach of an overdue accepted order, then a one-time reminder.
        /// </summary>
        public static void SettleDeadlines(WorldEventInboxState inbox, SettlementTradeState trade, int day)
        {
            foreach (
                WorldEventState entry in inbox.events.Where(e =>
                    e.kind != WorldEventKind.TradeRequest && e.diplomacy != null && WorldEventInbox.IsPending(e)
                )
            )
            {
                // An expired offer goes through no Finish, so the faction relation does not
                // change.
                if (entry.status == WorldEventStatus.Offered && day > entry.diplomacy.responseDeadline)
                    entry.status = WorldEventStatus.Expired;
                else if (entry.status == WorldEventStatus.Accepted && day > entry.order.deadlineDay)
                    Breach(entry, trade, entry.order.deadlineDay + 1);
                else if (entry.status == WorldEventStatus.Accepted && !entry.deadlineReminded && day >= entry.order.deadlineDay - 1)
                {
                    // With deadline 18 the reminder fires on day 17 or 18; the flag keeps it to a
                    // single unread, unannounced notice.
                    entry.deadlineReminded = true;
                    entry.read = false;
                    entry.announced = false;
                }
            }
        }

        /// <summary>
        /// The response deadline is inclusive. A faction with no relation record passes the
        /// hostility test, because null is not Hostile.
        /// </summary>
        public static bool CanAccept(WorldEventState entry, SettlementTradeState trade, int day)
        {
            return entry?.diplomacy != null
                && trade != null
                && entry.status == WorldEventStatus.Offered
                && day <= entry.diplomacy.responseDeadline
                && trade.coins >= entry.diplomacy.deposit
                && FactionRelations.Find(trade, entry.factionId)?.attitude != FactionAttitude.Hostile;
        }

        public static bool Accept(WorldEventState entry, SettlementTradeState trade, int day)
        {
            if (!CanAccept(entry, trade, day))
                return false;
            // depositHeld is set only for a positive deposit, so a zero-deposit contract has
            // nothing to refund or forfeit.
            trade.coins -= entry.diplomacy.deposit;
            entry.diplomacy.depositHeld = entry.diplomacy.deposit > 0;
            entry.status = WorldEventStatus.Accepted;
            entry.read = true;
            return true;
        }

        /// <summary>
        /// Declining an offer costs no relation. Abandoning an accepted order is a breach dated
        /// today. Any other status is left alone and returns false.
        /// </summary>
        public static bool DeclineOrAbandon(WorldEventState entry, SettlementTradeState trade, int day)
        {
            if (entry?.diplomacy == null)
                return false;
            if (entry.status == WorldEventStatus.Offered)
            {
                entry.status = WorldEventStatus.Declined;
                entry.read = true;
                return true;
            }
            if (entry.status != WorldEventStatus.Accepted)
                return false;
            Breach(entry, trade, day);
            return true;
        }

        private static void Breach(WorldEventState entry, SettlementTradeState trade, int day)
        {
            entry.status = WorldEventStatus.Breached;
            // depositLost records whether a deposit was actually held before this breach.
            entry.diplomacy.depositLost = entry.diplomacy.depositHeld;
            entry.diplomacy.depositHeld = false;
            Finish(entry, trade, day, entry.diplomacy.failureRelation, "diplomacy.breached");
        }

        /// <summary>
        /// Marks the entry unread and unannounced so the inbox shows the result. ApplyOutcome
        /// ignores a receipt it has already seen.
        /// </summary>
        private static void Finish(WorldEventState entry, SettlementTradeState trade, int day, int relation, string reason)
        {
            entry.diplomacy.settledDay = day;
            entry.diplomacy.relationOutcome = relation;
            entry.read = false;
            entry.announced = false;
            FactionRelations.ApplyOutcome(trade, entry.factionId, entry.id, day, relation, reason);
        }

        public static bool CanDeliver(
            WorldEventState entry,
            SettlementTradeState trade,
            TradeCatalog catalog,
            ItemInventory2D inventory,
            int day
        )
        {
            // The delivery deadline is inclusive, and delivery needs an open caravan of a faction
            // that will trade.
            if (
                entry?.diplomacy == null
                || entry.status != WorldEventStatus.Accepted
                || day > entry.order.deadlineDay
                || trade.phase != CaravanPhase.Trading
                || !FactionRelations.CanTrade(trade)
                || inventory == null
            )
                return false;
            TradeGood good = catalog.Find(entry.order.itemId);
            // Summed in long so the check below can refuse a payout that would push trade.coins
            // past int.MaxValue.
            long reward = entry.order.coins + (entry.diplomacy.depositHeld ? entry.diplomacy.deposit : 0L);
            // Stock left after delivery must stay at or above the reserve, e.g. 30 stone − 8 = 22
            // meets a reserve of 20.
            return good != null
                && reward + trade.coins <= int.MaxValue
                && inventory.GetCount(good.item) - entry.order.quantity >= SettlementTrade.Reserve(trade, good);
        }

        public static bool Deliver(
            WorldEventState entry,
            SettlementTradeState trade,
            TradeCatalog catalog,
            ItemInventory2D inventory,
            int day
        )
        {
            if (!CanDeliver(entry, trade, catalog, inventory, day))
                return false;
            var order = entry.order;
            TradeGood good = catalog.Find(order.itemId);
            // Gives the order quantity and takes nothing back. The callback records the delivery,
            // pays out and finishes the entry, and the method returns TryExchange's result.
            return inventory.TryExchange(
                new[] { new ItemAmount(good.item, order.quantity) },
                Array.Empty<ItemAmount>(),
                () =>
                {
                    // The world map is passed only when a campaign session exists; otherwise null
                    // is passed.
                    WorldMap.WorldCaravanTravel.RecordDelivery(
                        CampaignSession.IsInitialized ? CampaignSession.State.worldMap : null,
                        trade,
                        order
                    );
                    // Order coins plus any refunded deposit, e.g. 72 + 5 = 77 for an aid request.
                    trade.coins += order.coins + (entry.diplomacy.depositHeld ? entry.diplomacy.deposit : 0);
                    entry.diplomacy.depositHeld = false;
                    entry.status = WorldEventStatus.Fulfilled;
                    Finish(
                        entry,
                        trade,
                        day,
                        entry.diplomacy.successRelation,
                        entry.kind == WorldEventKind.AidRequest ? "diplomacy.aided" : "diplomacy.fulfilled"
                    );
                }
            );
        }
    }
}
