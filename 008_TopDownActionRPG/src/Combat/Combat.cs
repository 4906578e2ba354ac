/*
 * Defines navigation request priorities and the melee engagement enums.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Values rank the causes from Optimization at 10 up to PathInvalid at 90.
    /// </summary>
    public enum NavigationRequestPriority
    {
        Optimization = 10,
        DestinationMoved = 30,
        NoPath = 70,
        PathInvalid = 90
    }

    public enum MeleeEngagementState { NoTarget, Navigating, Aligning, Engaged }
    /// <summary>
    /// Six slots, three per side: upper, middle and lower.
    /// </summary>
    public enum EngagementSlotId { LeftUpper, LeftMiddle, LeftLower, RightUpper, RightMiddle, RightLower }
}
