/*
 * Defines caravan phases and visit stages.
 */
using TopDownActionRPG.Items;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public enum CaravanPhase { Absent, Arriving, Trading, Leaving }
    public enum CaravanVisitStage
    {
        /// <summary>
        /// WaitingForRoute is set to 8, the value it would take anyway after Complete at 7; the int
        /// values follow this order.
        /// </summary>
        WaitingForSite, Entering, Unloading, Open, Resting, Packing, Exiting, Complete, WaitingForRoute = 8
    }
}
