/*
 * Keeps a serializable per-unit equipment record as a list of slot entries, read by slot and
 * written by a setter that adds, replaces or removes entries.
 */
namespace TopDownActionRPG.Campaign
{
    [System.Serializable]
    public sealed class CampaignUnitEquipmentState
    {
        public int version = 2;
        public EquipmentIssueStandard issueStandard = EquipmentIssueStandard.Standard;
        public System.Collections.Generic.List<CampaignEquipmentSlotState> slots = new System.Collections.Generic.List<CampaignEquipmentSlotState>();

        public string GetItemId(CampaignEquipmentSlot slot)
        {
            // Find takes the first matching entry, so with duplicate slots only the earlier one
            // counts; a null list or no match returns an empty string.
            var state = slots?.Find(candidate => candidate != null && candidate.slot == slot);
            return state?.itemId ?? string.Empty;
        }

        public void SetItem(CampaignEquipmentSlot slot, string itemId)
        {
            slots ??= new System.Collections.Generic.List<CampaignEquipmentSlotState>();
            var existing = slots.Find(candidate => candidate != null && candidate.slot == slot);
            // A null or whitespace id clears the slot by removing its entry.
            if (string.IsNullOrWhiteSpace(itemId))
            {
                if (existing != null)
                {
                    slots.Remove(existing);
                }

                return;
            }

            if (existing == null)
            {
                slots.Add(new CampaignEquipmentSlotState(slot, itemId));
                return;
            }

            // Only an existing entry gets a trimmed id and a condition clamped to 0..1, so 1.4
            // becomes 1.
            existing.itemId = itemId.Trim();
            existing.condition = System.Math.Clamp(existing.condition, 0f, 1f);
        }
    }
}
