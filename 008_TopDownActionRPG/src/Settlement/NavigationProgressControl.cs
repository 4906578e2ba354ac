/*
 * Marks whether navigation progress is driven by the agent or by the caller.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    internal enum NavigationProgressControl { Agent, Caller }
}
