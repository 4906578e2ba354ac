/*
 * Keeps an inbox of world events that mirrors settlement trade orders and diplomatic requests, so
 * the player can read, accept or decline them. Synchronize settles diplomatic deadlines, adds
 * entries for the active order and for any offered order while a caravan is arriving or trading,
 * re-derives each pending trade request's status from the trade state, and trims old finished
 * entries. Accept and Decline synchronize first, so their checks see current state, then either
 * hand non-trade entries to DiplomaticRequests or act on the trade's offered order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Settlement;
namespace TopDownActionRPG.WorldEvents {
[Serializable] public sealed class WorldEventState {
    /// <summary>
    /// issuedDay is the day Track first saw the order, and trimming ranks finished entries by it.
    /// </summary>
    public string id, factionId, organizationId; public WorldEventKind kind; public WorldEventStatus status; public int issuedDay;
    public bool read, announced, deadlineReminded; public TradeOrderState order; public DiplomaticTerms diplomacy;
}
[Serializable] public sealed class WorldEventInboxState { public List<WorldEventState> events=new List<WorldEventState>(); public int lastDiplomaticVisit=-1; }
public static class WorldEventInbox {
    public const string MerchantsGuild = "merchants_guild";
    public static bool IsPending(WorldEventState entry)=>entry.status==WorldEventStatus.Offered || entry.status==WorldEventStatus.Accepted;
    /// <summary>
    /// With no diplomacy the lifted comparison is false, so a finished trade request never asks for
    /// a notification.
    /// </summary>
    public static bool ShouldNotify(WorldEventState entry)=>IsPending(entry) || entry.diplomacy?.settledDay>0;
    public static WorldEventState Find(WorldEventInboxState inbox,string id)=>inbox?.events?.FirstOrDefault(x=>x.id==id);
    /// <summary>
    /// A null inbox or a null event list counts as zero unread.
    /// </summary>
    public static int Unread(WorldEventInboxState inbox)=>inbox?.events?.Count(x=>!x.read) ?? 0;
    /// <summary>
    /// Drops null entries, empty ids, non-neighbour factions, and entries whose order is missing or
    /// carries a different receipt id. Trade requests need nothing more; other kinds also need
    /// diplomacy with a non-negative deposit, a positive quantity and non-negative coins. Among
    /// duplicate ids the first survives. A null list becomes empty, but the inbox itself must not
    /// be null.
    /// </summary>
    public static void Normalize(WorldEventInboxState inbox) {
        inbox.events=(inbox.events ?? new List<WorldEventState>()).Where(x=>x!=null && !string.IsNullOrEmpty(x.id) && FactionRelations.IsNeighbor(x.factionId) &&
            x.order!=null && x.order.receiptId==x.id && (x.kind==WorldEventKind.TradeRequest ||
                (x.diplomacy!=null && x.diplomacy.deposit>=0 && x.order.quantity>0 && x.order.coins>=0))).GroupBy(x=>x.id).Select(x=>x.First()).ToList();
    }
    public static void Synchronize(WorldEventInboxState inbox,SettlementTradeState trade,int day) {
        if(inbox==null || trade==null) return;
        DiplomaticRequests.SettleDeadlines(inbox,trade,day);
        Track(inbox,trade.activeOrder,day);
        // An offer is only tracked and kept Offered during these two phases; in any other phase a
        // pending offer falls through to Withdrawn.
        bool offerArrived=trade.phase==CaravanPhase.Arriving || trade.phase==CaravanPhase.Trading;
        if(offerArrived) Track(inbox,trade.offeredOrder,day);
        foreach(var entry in inbox.events.Where(x=>x.kind==WorldEventKind.TradeRequest && IsPending(x))) {
            var state=FactionRelations.Find(trade,entry.factionId);
            // The checks run in order: a rewarded order counts as fulfilled even past its
            // deadline, and the deadline day itself is still valid. An accepted order that is no
            // longer active becomes Abandoned. An offer that disappears becomes Withdrawn.
            if(state?.rewardedOrders.Contains(entry.id)==true) entry.status=WorldEventStatus.Fulfilled;
            else if(day>entry.order.deadlineDay) entry.status=WorldEventStatus.Expired;
            else if(trade.activeOrder?.receiptId==entry.id) entry.status=WorldEventStatus.Accepted;
            else if(offerArrived && trade.offeredOrder?.receiptId==entry.id) entry.status=WorldEventStatus.Offered;
            else entry.status=entry.status==WorldEventStatus.Accepted ? WorldEventStatus.Abandoned : WorldEventStatus.Withdrawn;
            // Fires once from the day before the deadline: with deadlineDay 10 it triggers on day
            // 9. Clearing read and announced makes the entry resurface.
            if(entry.status==WorldEventStatus.Accepted && !entry.deadlineReminded && day>=entry.order.deadlineDay-1) { entry.deadlineReminded=true; entry.read=false; entry.announced=false; }
        }
        // Keeps the 24 newest finished entries by issuedDay and never removes pending ones;
        // ToArray snapshots the query so the list can be modified inside the loop.
        foreach(var old in inbox.events.Where(x=>!IsPending(x)).OrderByDescending(x=>x.issuedDay).Skip(24).ToArray()) inbox.events.Remove(old);
    }
    private static void Track(WorldEventInboxState inbox,TradeOrderState order,int day) {
        // The entry id is the order's receipt id, so each order gets at most one entry.
        if(order==null || !FactionRelations.IsNeighbor(order.factionId) || string.IsNullOrEmpty(order.receiptId) || Find(inbox,order.receiptId)!=null) return;
        inbox.events.Add(new WorldEventState{id=order.receiptId,factionId=order.factionId,organizationId=MerchantsGuild,issuedDay=day,order=order});
    }
    public static bool Accept(WorldEventInboxState inbox,SettlementTradeState trade,string id,int day) {
        Synchronize(inbox,trade,day);
        var entry=Find(inbox,id);
        // A null entry also fails this test, so an unknown id is passed to
        // DiplomaticRequests.Accept as null.
        if(entry?.kind!=WorldEventKind.TradeRequest) return DiplomaticRequests.Accept(entry,trade,day);
        // The entry must still be Offered and still be the trade's current offer.
        if(entry?.status!=WorldEventStatus.Offered || trade.offeredOrder?.receiptId!=id) return false;
        bool accepted=SettlementTrade.AcceptOrder(trade,day,true);
        // The second Synchronize re-derives the entry's status from the trade state as it stands
        // after the acceptance.
        if(accepted) { entry.read=true; Synchronize(inbox,trade,day); }
        return accepted;
    }
    public static bool Decline(WorldEventInboxState inbox,SettlementTradeState trade,string id,int day) {
        Synchronize(inbox,trade,day);
        var entry=Find(inbox,id);
        if(entry?.kind!=WorldEventKind.TradeRequest) return DiplomaticRequests.DeclineOrAbandon(entry,trade,day);
        if(entry?.status!=WorldEventStatus.Offered || trade.offeredOrder?.receiptId!=id) return false;
        // Declined is not a pending status, so later Synchronize calls leave it untouched.
        trade.offeredOrder=null; entry.status=WorldEventStatus.Declined; entry.read=true;
        return true;
    }
}}
