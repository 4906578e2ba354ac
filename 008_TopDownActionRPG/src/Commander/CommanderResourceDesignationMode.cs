/*
 * Lists the commander's resource designation modes, such as fields, felling, mining, gathering and
 * roads.
 */
using UnityEngine;

namespace TopDownActionRPG.Commander
{
    public enum CommanderResourceDesignationMode
    {
        None,
        PlanField,
        Fell,
        ClearVegetation,
        Mine,
        Cancel,
        ExpandField,
        ShrinkField,
        Gather,
        PlanRoad
    }

}
