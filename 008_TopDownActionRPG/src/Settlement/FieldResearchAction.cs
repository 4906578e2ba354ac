/*
 * Defines the research branches and the three research categories: food, crafts and society.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using TopDownActionRPG.Items;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using TopDownActionRPG.Prototypes.RigMotionLab;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Fourteen branches, from Scholarship at 0 to Military at 13.
    /// </summary>
    public enum ResearchBranch { Scholarship, Agriculture, Industry, Logistics, Community, Foraging, Hunting, Preservation, Husbandry, Woodwork, Textiles, Construction, Literature, Military }
    public enum ResearchCategory { Food, Crafts, Society }
}
