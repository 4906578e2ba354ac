/*
 * Builds the village's building catalogue in code. Wood and stone item definitions are loaded from
 * Resources, and a local Cost helper turns wood and stone counts into item lists. Two cottage
 * improvements are created, with the second linked to the first. Each entry of the returned array
 * comes from Define, which loads the matching prefab from Resources/Buildings, takes its sprite
 * and sprite offset, configures a fresh BuildingDefinition and writes the optional research,
 * improvement and upgrade-only fields by name. Improvement fills a BuildingImprovementDefinition's
 * public fields directly. Nothing is cached, so every call loads the resources again and returns
 * new instances.
 */
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The village's building definitions as they were authored as assets, each with its prefab equivalent,
    /// for the SettlementSandbox scene's BuildingPlacementController2D.
    /// </summary>
    public static class SettlementBuildings
    {
        /// <summary>
        /// Returns a new array on each call, with entries in the order written below. Every entry
        /// needs its prefab under Resources/Buildings, because Define reads it at once.
        /// </summary>
        public static BuildingDefinition[] CreateDefinitions()
        {
            // Both items are captured by the Cost lambda, so every cost list built below shares
            // these two loaded definitions.
            ItemDefinition wood = Resources.Load<ItemDefinition>("Items/resource_wood");
            ItemDefinition stone = Resources.Load<ItemDefinition>("Items/resource_stone");
            // Leaves out a material whose count is zero: Cost(20, 8) gives wood 20 and stone 8,
            // Cost(2, 0) gives only wood 2, and Cost(0, 3) gives only stone 3.
            ItemAmount[] Cost(int woodCount, int stoneCount) => stoneCount == 0 ? new[] { new ItemAmount(wood, woodCount) }
                : woodCount == 0 ? new[] { new ItemAmount(stone, stoneCount) }
                : new[] { new ItemAmount(wood, woodCount), new ItemAmount(stone, stoneCount) };

            // Created first because insulation names it as its next step. The chain is insulation
            // (level 1, 360 labor minutes, one extra bed), then this extension (level 2, 480
            // minutes, two extra beds), both under warm_homes with a heating multiplier of 0.5.
            BuildingImprovementDefinition extension = Improvement("improvement.cottage_extension", "warm_homes", 2,
                Cost(16, 12), 480f, 2, 0.5f, null);
            // Only this first step is attached to a building, the wooden cottage; the extension is
            // reached solely through its next link.
            BuildingImprovementDefinition insulation = Improvement("improvement.cottage_insulation", "warm_homes", 1,
                Cost(8, 16), 360f, 1, 0.5f, extension);

            // Named arguments fill only the settings in which a building differs. Every other
            // optional setting keeps Define's default: no housing, the village build zone, zero
            // labor, no research, no improvement and not upgrade-only.
            return new[]
            {
                Define("building_wooden_cottage", "Wooden Cottage", "WoodenCottage", 5, 3, Cost(20, 8), true,
                    "A timber home for one household.",
                    "Houses one family of up to four. Insulation adds beds and halves heating fuel.", housing: 4, improvement: insulation),
                Define("building_storehouse", "Warehouse", "Storehouse", 4, 2, Cost(12, 4), true,
                    "Holds the village's materials, food and equipment.",
                    "Carers and available residents deliver ground supplies here.", labor: 240f),
                Define("building_well", "Well", "Well", 2, 2, Cost(6, 8), true,
                    "A stone-lined well for drinking water.",
                    "Domestic workers fetch household water here; it replaces the limited camp water."),
                Define("building_study", "Study", "Study", 3, 2, Cost(16, 6), true,
                    "A quiet room with desks and shelves.",
                    "Scholars write books here. Spend books on technology."),
                Define("building_tailor", "Tailor Shop", "Tailor", 3, 2, Cost(14, 4), true,
                    "A workshop for cutting and sewing garments.",
                    "Tailors make household clothing from leather, wool and cloth."),
                Define("building_sawmill", "Sawmill", "Sawmill", 3, 2, Cost(18, 6), true,
                    "Saw benches for cutting logs.",
                    "Workers saw wood into planks for furniture, transport and tools.", research: ResearchProgression.Woodwork),
                Define("building_carpenter", "Carpenter Workshop", "Carpenter", 3, 2, Cost(16, 4), true,
                    "Build furniture for advanced households.",
                    "4 planks to one furniture set, 120 labor minutes. Carpenters start at I; level III households need one set per three residents, delivered home.",
                    research: ResearchProgression.Furniture),
                Define("building_furnace", "Furnace", "Furnace", 2, 2, Cost(8, 16), true,
                    "A clay furnace for smelting ore.",
                    "Smelts iron ore into ingots on its own timer; it needs no workers.", research: SettlementResearch.BasicIronworking),
                Define("building_charcoal_kiln", "Charcoal Kiln", "CharcoalKiln", 2, 2, Cost(6, 12), true,
                    "An earth-covered kiln for charring wood.",
                    "Burns wood into charcoal on its own timer; it needs no workers.", research: SettlementResearch.BasicIronworking),
                Define("building_blacksmith", "Smithy", "Blacksmith", 3, 2, Cost(14, 12), true,
                    "Smiths make weapons and armor here.",
                    "Assigned blacksmiths craft equipment through one shared production queue.", research: SettlementResearch.BasicIronworking),
                Define("building_farm_plot", "Farm Plot", "FarmPlot", 1, 1, null, false,
                    "A tilled plot of farmland.",
                    "Farmers sow, water and harvest one crop here.", zone: SettlementZoneType.Farmland, research: ResearchProgression.Farming),
                Define("building_pasture_sign", "Pasture Sign", "PastureSign", 1, 1, Cost(1, 0), false,
                    "Mark a fenced grass enclosure for sheep.",
                    "Manage livestock in an enclosed pen. Space determines housing; actual grazing determines food. Assign shepherds to graze outside when grass is scarce.",
                    research: ResearchProgression.Husbandry),
                Define("building_pasture_gate", "Pasture Gate", "PastureGate", 1, 1, Cost(3, 0), false,
                    "A wooden gate set into a fence line.",
                    "Opens for villagers and led animals and keeps livestock in. R turns it; F flips the swing.",
                    research: ResearchProgression.Husbandry),
                Define("building_chicken_coop", "Chicken Coop", "ChickenCoop", 2, 2, Cost(10, 0), true,
                    "Build inside a closed enclosure with a reachable gate.",
                    "Raises chickens and provides a place to collect eggs.", research: ResearchProgression.Husbandry),
                Define("building_pasture_barn", "Livestock Barn", "PastureBarn", 3, 2, Cost(18, 4), true,
                    "Build inside a closed enclosure with a reachable gate.",
                    "Houses sheep, cattle or pigs. Choose one species for each enclosure.", research: ResearchProgression.Husbandry),
                Define("building_wooden_fence", "Wooden Fence", "WoodenFence", 1, 1, Cost(2, 0), false,
                    "A light fence of wooden rails.",
                    "Joins neighbouring fences and gates into a closed line."),
                Define("building_small_stone_fence", "Low Stone Wall", "SmallStoneFence", 1, 1, Cost(0, 3), false,
                    "A low wall of fitted stones.",
                    "Joins neighbouring walls and gates; it withstands raiders longer than wood."),
                Define("building_large_stone_fence", "Stone Wall", "LargeStoneFence", 1, 1, Cost(0, 6), false,
                    "A tall wall of mortared stone.",
                    "Joins neighbouring walls and gates; the sturdiest barrier against raiders."),
                Define("building_training_ground", "Training Ground", "TrainingGround", 4, 3, Cost(10, 0), false,
                    "An open yard for staggered militia practice.",
                    "Four training places. Reserves borrow actual weapons, walk here and return equipment after practice.",
                    labor: 240f, research: "militia_training"),
                Define("building_expedition_table", "Expedition Table", "ExpeditionTable", 2, 1, Cost(6, 0), true,
                    "A map table for planning expeditions.",
                    "Open the expedition plan here to muster and send out troops."),
                Define("building_sheep_pen", "Sheep Pen", "SheepPen", 3, 3, Cost(12, 0), false,
                    "An old pen for a small flock.",
                    "Replaced by fenced pastures; existing pens keep their sheep.", research: ResearchProgression.Husbandry),
                Define("building_seed_nursery", "Seed Nursery", "SeedNursery", 2, 2, Cost(8, 0), true,
                    "Beds for raising seedlings.",
                    "Retired: seeds now come from harvests and wild plants."),
                Define("building_compost_yard", "Compost Yard", "CompostYard", 2, 2, Cost(6, 2), false,
                    "Heaps for rotting down waste.",
                    "Retired: no longer built.", upgradeOnly: true),
                Define("building_dining_hall", "Dining Hall", "DiningHall", 4, 3, Cost(24, 10), true,
                    "A long hall with tables for shared meals.",
                    "Retired: households now cook and serve supper at home.", upgradeOnly: true),
            };
        }

        /// <summary>
        /// Makes one BuildingDefinition from its prefab. The prefab must exist and hold a
        /// SpriteRenderer somewhere in its hierarchy, or the calls below throw instead of returning
        /// null.
        /// </summary>
        private static BuildingDefinition Define(string id, string displayName, string prefab, int width, int height,
            ItemAmount[] costs, bool blocksMovement, string description, string function, int housing = 0,
            SettlementZoneType zone = SettlementZoneType.VillageBuild, float labor = 0f, string research = null,
            BuildingImprovementDefinition improvement = null, bool upgradeOnly = false)
        {
            BuildingDefinition definition = ScriptableObject.CreateInstance<BuildingDefinition>();
            // The asset name is the prefab name, such as WoodenCottage, not the id.
            definition.name = prefab;
            // Loaded by the prefab argument under Buildings, so that argument has to be a prefab
            // file name there.
            GameObject building = Resources.Load<GameObject>("Buildings/" + prefab);
            // Passing true searches inactive children too, and the first renderer found supplies
            // both the sprite and the offset.
            SpriteRenderer look = building.GetComponentInChildren<SpriteRenderer>(true);
            // Width and height become the footprint, so the cottage is 5 by 3 and the farm plot 1
            // by 1. The sprite offset is the renderer's position relative to its own parent.
            definition.Configure(id, displayName, look.sprite, look.transform.localPosition, building,
                new Vector2Int(width, height), costs, blocksMovement, housing, zone, description, function, labor);
            // Each of these three fields is written by its serialized name only when a caller
            // asked for it; otherwise whatever the definition already holds stays untouched.
            if (research != null) SerializedFields.Set(definition, "requiredResearchId", research);
            if (improvement != null) SerializedFields.Set(definition, "improvement", improvement);
            if (upgradeOnly) SerializedFields.Set(definition, "upgradeOnly", true);
            return definition;
        }

        /// <summary>
        /// Creates one step of an improvement chain; next is the step that follows, or null to end
        /// the chain.
        /// </summary>
        private static BuildingImprovementDefinition Improvement(string titleKey, string researchId, int laborLevel,
            ItemAmount[] costs, float laborMinutes, int extraBeds, float heatingMultiplier, BuildingImprovementDefinition next)
        {
            BuildingImprovementDefinition improvement = ScriptableObject.CreateInstance<BuildingImprovementDefinition>();
            // The title key doubles as the asset name, and the effect key appends _effect, so
            // insulation's effect key is improvement.cottage_insulation_effect.
            improvement.name = titleKey;
            improvement.titleKey = titleKey;
            improvement.effectKey = titleKey + "_effect";
            improvement.researchId = researchId;
            improvement.minimumLaborLevel = laborLevel;
            improvement.costs = costs;
            improvement.laborMinutes = laborMinutes;
            improvement.extraBeds = extraBeds;
            improvement.heatingMultiplier = heatingMultiplier;
            improvement.next = next;
            return improvement;
        }
    }
}
