/*
 * Describes one loot table entry: an item, a drop chance from 0 to 1, and a quantity range.
 */
using System;
using UnityEngine;
using TopDownActionRPG.Items;

namespace TopDownActionRPG.Loot
{
    [Serializable]
    public struct LootEntry
    {
        public ItemDefinition item;
        [Range(0f, 1f)] public float dropChance;
        [Min(1)] public int minimumQuantity;
        [Min(1)] public int maximumQuantity;
    }
}
