/*
 * Holds one serializable equipment entry: the slot, an item definition id (a null id becomes an
 * empty string) and a condition that both constructors and the field default start at 1.
 */
using System;

namespace TopDownActionRPG.Campaign
{
    /// <summary>Fixed equipment register for one persistent unit or depot stock line.</summary>
    [Serializable]
    public sealed class CampaignEquipmentSlotState
    {
        public CampaignEquipmentSlotState()
        {
        }

        public CampaignEquipmentSlotState(CampaignEquipmentSlot equipmentSlot, string definitionId)
        {
            slot = equipmentSlot;
            itemId = definitionId ?? string.Empty;
            condition = 1f;
        }

        public CampaignEquipmentSlot slot;
        public string itemId = string.Empty;
        public float condition = 1f;
    }
}
