/*
 * Defines world event kinds and the statuses an event can hold, from offered to breached.
 */
namespace TopDownActionRPG.WorldEvents
{
    public enum WorldEventKind
    {
        TradeRequest,
        AidRequest,
        SupplyContract
    }

    public enum WorldEventStatus
    {
        Offered,
        Accepted,
        Fulfilled,
        Declined,
        Abandoned,
        Expired,
        Withdrawn,
        Breached
    }
}
