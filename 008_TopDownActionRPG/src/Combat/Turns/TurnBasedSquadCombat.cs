/*
 * Defines gear kinds and the four actions of turn-based squad combat.
 */
using UnityEngine;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.Combat.Turns
{
    public enum GearKind { Sword, GreatSword, Axe, Spear, Shield }
    public enum TurnAction { Move, Attack, Guard, Escape }
}
