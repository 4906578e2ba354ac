/*
 * Bundles the idle and walk sprite frames for three facings (down, side, up), the work animations,
 * an integer sorting offset, per-state frame rates and a direction ratio. Values are set once,
 * through the internal constructor.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Stable villager animations.</summary>
    public sealed class VillagerAnimationSet
    {
        /// <summary>
        /// Each facing has its own frame array. Readonly only fixes which array is referenced; the
        /// frames inside can still be replaced by any code holding the array.
        /// </summary>
        internal readonly Sprite[] IdleDown;
        internal readonly Sprite[] IdleSide;
        internal readonly Sprite[] IdleUp;
        internal readonly Sprite[] WalkDown;
        internal readonly Sprite[] WalkSide;
        internal readonly Sprite[] WalkUp;
        internal readonly VillagerWorkAnimation[] WorkAnimations;
        internal readonly int ResourceWorkSortingOffset;
        internal readonly float IdleFramesPerSecond;
        internal readonly float WalkFramesPerSecond;
        internal readonly float WorkFramesPerSecond;
        internal readonly float DirectionSwitchRatio;

        /// <summary>
        /// Stores every argument exactly as given, with no null checks, clamping or copying, so
        /// null arrays or zero rates reach readers unchanged.
        /// </summary>
        internal VillagerAnimationSet(
            Sprite[] idleDown,
            Sprite[] idleSide,
            Sprite[] idleUp,
            Sprite[] walkDown,
            Sprite[] walkSide,
            Sprite[] walkUp,
            VillagerWorkAnimation[] workAnimations,
            int resourceWorkSortingOffset,
            float idleFramesPerSecond,
            float walkFramesPerSecond,
            float workFramesPerSecond,
            float directionSwitchRatio)
        {
            IdleDown = idleDown;
            IdleSide = idleSide;
            IdleUp = idleUp;
            WalkDown = walkDown;
            WalkSide = walkSide;
            WalkUp = walkUp;
            WorkAnimations = workAnimations;
            ResourceWorkSortingOffset = resourceWorkSortingOffset;
            IdleFramesPerSecond = idleFramesPerSecond;
            WalkFramesPerSecond = walkFramesPerSecond;
            WorkFramesPerSecond = workFramesPerSecond;
            DirectionSwitchRatio = directionSwitchRatio;
        }
    }
}
