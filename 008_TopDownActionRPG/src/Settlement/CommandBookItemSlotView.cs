using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// One fixed item slot of the stores page: the bound item's icon, name and campaign stock.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookItemSlotView : MonoBehaviour
    {
        [SerializeField] private ItemDefinition item;
        [SerializeField] private RawImage iconImage;
        [SerializeField] private TextMeshProUGUI nameLabel;
        [SerializeField] private TextMeshProUGUI countLabel;

        /// <summary>Null while the slot is empty.</summary>
        public ItemDefinition Item => item;

        /// <summary>
        /// Only assigns the references. They fill on the next Refresh.
        /// </summary>
        public void Configure(ItemDefinition slotItem, RawImage icon, TextMeshProUGUI itemNameLabel, TextMeshProUGUI itemCountLabel)
        {
            item = slotItem;
            iconImage = icon;
            nameLabel = itemNameLabel;
            countLabel = itemCountLabel;
        }

        public void BindItem(ItemDefinition slotItem)
        {
            item = slotItem;
            Refresh();
        }

        /// <summary>
        /// An empty slot shows a transparent icon, the empty-storage name and no count.
        /// </summary>
        public void Refresh()
        {
            bool hasIcon = item != null && item.Icon != null;
            if (iconImage != null)
            {
                iconImage.texture = hasIcon ? item.Icon.texture : null;
                iconImage.color = hasIcon ? Color.white : new Color(1f, 1f, 1f, 0f);
            }
            if (nameLabel != null) nameLabel.text = item != null ? item.DisplayName : GameLocalization.Get("ui.empty_storage");
            if (countLabel != null) countLabel.text = item != null ? CampaignSession.GetItemCount(item).ToString() : string.Empty;
        }
    }
}
