/*
 * Serializable save data for settlement trading: the caravan's schedule and phase, coins, merchant
 * and livestock stock, player reserves, and the offered and active delivery orders.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// One delivery request, paid in coins and reward items when delivered on or before
    /// deadlineDay.
    /// </summary>
    [Serializable]
    public sealed class TradeOrderState
    {
        public string itemId;
        public int quantity;
        public int coins;
        public int deadlineDay;
        public string rewardItemId;
        public string factionId;
        public string receiptId;
        public int rewardQuantity;
    }

    [Serializable]
    public sealed class SettlementTradeState
    {
        public bool initialized;
        public int coins;
        /// <summary>
        /// 0 means no visit has been scheduled.
        /// </summary>
        public int firstArrivalDay;
        /// <summary>
        /// Stays -1 until the first visit, and LivestockTrade.Normalize only restocks once it is
        /// non-negative.
        /// </summary>
        public int visit = -1;
        /// <summary>
        /// The last day Advance processed; earlier days are ignored.
        /// </summary>
        public int lastDay;
        public CaravanPhase phase;
        public bool positionSaved;
        public float x;
        public float y;
        public List<CampaignItemState> merchantStock = new();
        public List<LivestockTradeStock> livestockStock = new();
        public List<CampaignItemState> reserves = new();
        public TradeOrderState offeredOrder;
        public TradeOrderState activeOrder;
        public int completedOrders;
        public int expiredOrders;
        public string factionId;
        public List<FactionRelationState> relations = new();
        public CaravanVisitState localVisit;
    }
}
