/*
 * Serializable female and male counts of one species for trade.
 */
using System;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class LivestockTradeStock
    {
        public string speciesId;
        public int females, males;
    }
}
