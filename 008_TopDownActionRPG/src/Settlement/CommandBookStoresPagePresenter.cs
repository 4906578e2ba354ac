/*
 * Fills the fixed item slots of the stores page from catalogs. On each Refresh, non-equipment
 * metalworking items and crop items go to the village slots, and metalworking items whose id
 * starts with equipment_ go to the armory. Each item goes only into an empty slot and only if no
 * slot already shows it, and then every slot redraws itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Presents the village stores and the armory. Panel structure is authored
    /// in the prefab; this presenter only assigns catalog item definitions to
    /// the free fixed slots.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookStoresPagePresenter : CommandBookPagePresenter
    {
        [Header("Village Stores")]
        [SerializeField] private CommandBookItemSlotView[] villageSlots = Array.Empty<CommandBookItemSlotView>();

        [Header("Armory")]
        [SerializeField] private CommandBookItemSlotView[] armorySlots = Array.Empty<CommandBookItemSlotView>();

        /// <summary>
        /// The catalogs are loaded on every call. Metalworking items are placed before crops, so
        /// they take the first free village slots.
        /// </summary>
        public override void Refresh()
        {
            MetalworkingCatalog metalCatalog = MetalworkingCatalog.Load();
            if (metalCatalog != null)
            {
                AddMissing(villageSlots, metalCatalog.Items.Where(x => x != null && !x.ItemId.StartsWith("equipment_", StringComparison.Ordinal)));
                AddMissing(armorySlots, metalCatalog.Items.Where(x => x != null && x.ItemId.StartsWith("equipment_", StringComparison.Ordinal)));
            }
            CropCatalog cropCatalog = CropCatalog.Load();
            if (cropCatalog != null) AddMissing(villageSlots, cropCatalog.Items);
            Refresh(villageSlots);
            Refresh(armorySlots);
        }

        /// <summary>
        /// Null arrays become empty arrays, so AddMissing and Refresh have nothing to do for that
        /// panel.
        /// </summary>
        public void Configure(CommandBookItemSlotView[] stores, CommandBookItemSlotView[] armory)
        {
            villageSlots = stores ?? Array.Empty<CommandBookItemSlotView>();
            armorySlots = armory ?? Array.Empty<CommandBookItemSlotView>();
        }

        /// <summary>
        /// Skips items already bound to any slot and binds each other item to the first slot with
        /// no item. When no slot is free the item is dropped, and existing bindings are never
        /// cleared.
        /// </summary>
        private static void AddMissing(CommandBookItemSlotView[] slots, IEnumerable<ItemDefinition> items)
        {
            if (slots == null) return;
            foreach (ItemDefinition item in items)
                if (!slots.Any(x => x != null && x.Item == item))
                    slots.FirstOrDefault(x => x != null && x.Item == null)?.BindItem(item);
        }

        private static void Refresh(CommandBookItemSlotView[] slots)
        {
            if (slots == null) return;
            foreach (CommandBookItemSlotView slot in slots) slot?.Refresh();
        }
    }
}
