/*
 * Enumerates player animation states, from idle and walking to tool actions.
 */
using UnityEngine;

namespace TopDownActionRPG.Characters
{
    public enum PlayerAnimationAction
    {
        Idle,
        Walk,
        Roll,
        Chop,
        Mine,
        Hoe,
        Water
    }
}
