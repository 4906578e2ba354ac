using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using TopDownActionRPG.Items;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Simulation;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using TopDownActionRPG.Labor;
using TopDownActionRPG.Settlement.Navigation;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Production;
using TopDownActionRPG.Population;
using ActionSfx = TopDownActionRPG.Audio.ActionSoundCatalog.Sfx;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Fourteen branches, from Scholarship 0 to Military 13; declaration order sets each value.
    /// </summary>
    public enum ResearchBranch { Scholarship, Agriculture, Industry, Logistics, Community, Foraging, Hunting, Preservation, Husbandry, Woodwork, Textiles, Construction, Literature, Military }
    /// <summary>
    /// Food is 0, so an unset category reads as Food.
    /// </summary>
    public enum ResearchCategory { Food, Crafts, Society }
}
