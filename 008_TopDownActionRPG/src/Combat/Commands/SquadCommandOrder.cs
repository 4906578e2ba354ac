/*
 * Lists the orders a squad can receive: none, move or attack.
 */
using UnityEngine;
using TopDownActionRPG.Items;

namespace TopDownActionRPG.Combat.Commands
{
    public enum SquadCommandOrder
    {
        None,
        Move,
        Attack
    }
}
