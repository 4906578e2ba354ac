/*
 * Holds the metalworking data (items, recipes, the blacksmith villager definition and
 * per-archetype recruitment and promotion costs) in one ScriptableObject asset. Load fetches the
 * asset once and keeps it in a static cache, and ResetCache clears that cache when play begins.
 * Configure replaces all four arrays at once, and the two Find methods scan them linearly and
 * return the first match.
 */
using System;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class UnitEquipmentRule
    {
        public string archetypeId;
        public ItemAmount[] recruitmentCosts = Array.Empty<ItemAmount>();
        public ItemAmount[] promotionCosts = Array.Empty<ItemAmount>();
    }

    [CreateAssetMenu(menuName = "Top-Down RPG/Settlement/Metalworking Catalog")]
    public sealed class MetalworkingCatalog : ScriptableObject
    {
        [SerializeField] private ItemDefinition[] items = Array.Empty<ItemDefinition>();
        [SerializeField] private ProductionRecipeDefinition[] recipes = Array.Empty<ProductionRecipeDefinition>();
        [SerializeField] private VillagerDefinition blacksmithDefinition;
        [SerializeField] private UnitEquipmentRule[] equipmentRules = Array.Empty<UnitEquipmentRule>();
        private static MetalworkingCatalog cached;

        public ItemDefinition[] Items => items;
        public ProductionRecipeDefinition[] Recipes => recipes;
        public VillagerDefinition BlacksmithDefinition => blacksmithDefinition;
        /// <summary>
        /// Returns the first non-null item whose ItemId equals id with ordinary string equality, or
        /// null when nothing matches.
        /// </summary>
        public ItemDefinition FindItem(string id) => Array.Find(items, x => x != null && x.ItemId == id);
        /// <summary>
        /// Returns the first rule whose archetypeId equals archetype, or null, so callers must
        /// handle archetypes that have no rule.
        /// </summary>
        public UnitEquipmentRule FindEquipment(string archetype) => Array.Find(equipmentRules, x => x != null && x.archetypeId == archetype);

        public void Configure(ItemDefinition[] registeredItems, ProductionRecipeDefinition[] registeredRecipes, VillagerDefinition blacksmith, UnitEquipmentRule[] rules)
        {
            // Null arguments become empty arrays because Array.Find throws on a null array, which
            // would break FindItem and FindEquipment.
            items = registeredItems ?? Array.Empty<ItemDefinition>(); recipes = registeredRecipes ?? Array.Empty<ProductionRecipeDefinition>();
            blacksmithDefinition = blacksmith; equipmentRules = rules ?? Array.Empty<UnitEquipmentRule>();
        }

        public static MetalworkingCatalog Load()
        {
            // A null load result is not cached, so every later call tries the load again until it
            // succeeds.
            return cached != null ? cached : cached = ArtResources.Load<MetalworkingCatalog>("Metalworking");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache()
        {
            // Runs at subsystem registration so a catalog cached in an earlier play session is not
            // reused.
            cached = null;
        }
    }
}
