/*
 * Declares the enums and string constants for campaign state: unit condition, expedition progress,
 * equipment issue standard, equipment slots and story event keys.
 */
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    public enum CampaignUnitCondition { Normal, LightInjury, SevereInjury }

    public enum PendingExpeditionStatus { None, InProgress, ResultReady }

    public enum EquipmentIssueStandard
    {
        Minimum,
        Standard,
        Full
    }

    /// <summary>
    /// Slot values are set explicitly, so casting to int gives 0, 1 or 3; no slot has the value 2.
    /// </summary>
    public enum CampaignEquipmentSlot { MainHand = 0, OffHand = 1, Armor = 3 }

    public static class CampaignStoryEvents
    {
        public const string OpeningOrcTribute = "opening_orc_tribute";
        public const string OpeningVillageResponse = "opening_village_response";
        public const string FirstCampDefiance = "first_camp_defiance";
        public const string OutpostInterrogation = "outpost_interrogation";
        public const string AshenCampIntel = "ashen_camp_intel";
        public const string WarlordEscape = "warlord_escape";
        public const string SiegeDemand = "siege_demand";
    }
}
