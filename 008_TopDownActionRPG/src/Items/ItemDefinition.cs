/*
 * Defines item assets and the serializable item-plus-quantity record used to describe stacks,
 * costs and rewards. ItemDefinition gives a localized display name that falls back to the asset
 * name. Its stack size is clamped to at least one, and every item shares the same stored-quantity
 * cap.
 */
using System;
using UnityEngine;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Items
{
    [Serializable]
    public struct ItemAmount
    {
        public ItemDefinition item;
        [Min(1)] public int quantity;
        public int expiresOnDay;

        public ItemAmount(ItemDefinition itemDefinition, int amount = 1, int expirationDay = 0)
        {
            item = itemDefinition;
            // Quantities below one are raised to one, so ItemAmount(item, 0) describes one item; a
            // default-constructed struct still has quantity 0.
            quantity = Mathf.Max(1, amount);
            expiresOnDay = expirationDay;
        }
    }

    [CreateAssetMenu(fileName = "ItemDefinition", menuName = "Top-Down RPG/Items/Item Definition")]
    public sealed class ItemDefinition : ScriptableObject
    {
        public const int SharedStorageLimit = 9999;

        [SerializeField] private string itemId;
        [SerializeField] private string displayName;
        [SerializeField] private Sprite icon;
        [SerializeField, Min(1)] private int maximumStack = 99;

        public string ItemId => itemId;
        public string DisplayName => GameLocalization.TranslateSource(
            string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public Sprite Icon => icon;
        public int MaximumStack => Mathf.Max(1, maximumStack);
        public int MaximumStoredQuantity => SharedStorageLimit;

        /// <summary>
        /// Sets up an instance from code, applying the same clamp as MaximumStack, so maxStack 0 is
        /// stored as 1.
        /// </summary>
        public void Configure(string stableId, string itemDisplayName, Sprite itemIcon, int maxStack)
        {
            itemId = stableId;
            displayName = itemDisplayName;
            icon = itemIcon;
            maximumStack = Mathf.Max(1, maxStack);
        }
    }
}
