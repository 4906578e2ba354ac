/*
 * Checks the data the village depends on by loading items, crops, recipes, metalworking, research
 * and food through ArtResources and the catalogs' Load methods, then asserting that ids, localized
 * names, shared instances and cross-references agree. xUnit builds a new instance of this class
 * for every test, so each test gets its own GameSession and disposes it afterwards. The first test
 * switches to Simplified Chinese and switches back to English in a finally block, so other tests
 * still read English labels. The last test starts a new game and runs frames before counting the
 * ground piles it lays out.
 */
using System;
using System.Linq;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // The data assets the village loads by path, read through the game's own loaders and lookups in a fresh play
    // session (the game caches its catalogs until the next session starts).
    public class VillageDataTests : IDisposable
    {
        /// <summary>
        /// One session per test instance; it is created before the test body runs and ended by
        /// Dispose.
        /// </summary>
        private readonly GameSession session = new GameSession();

        /// <summary>
        /// xUnit calls this after each test because the class implements IDisposable.
        /// </summary>
        public void Dispose() => session.Dispose();

        // Every item id the code and part 004 name.
        private static readonly string[] ItemIds =
        {
            "resource_wood", "resource_stone", "resource_iron_ore", "resource_wool", "resource_leather", "resource_hay",
            "resource_flax", "resource_wood_plank", "material_iron_ingot", "material_charcoal", "material_cloth", "food_wild_game",
            "food_smoked_game", "food_mutton", "food_chicken", "food_beef", "food_pork", "food_milk", "food_eggs", "food_cheese",
            "ration_dried_meat", "ration_dried_vegetables", "produce_carrot", "produce_cabbage", "produce_pumpkin", "produce_radish",
            "seed_carrot", "seed_cabbage", "seed_pumpkin", "seed_radish", "seed_flax", "meal_vegetable_stew", "meal_pumpkin_soup",
            "meal_roasted_cauliflower", "meal_strawberry_preserve", "meal_garden_plate", "drink_strawberry_wine",
            "equipment_sword_basic", "equipment_sword_broad", "equipment_greatsword_narrow", "equipment_greatsword_broad",
            "equipment_axe_hook", "equipment_battle_axe", "equipment_spear_basic", "equipment_spear_fine", "equipment_shield_iron",
            "equipment_armor_basic", "equipment_armor_leather", "equipment_iron_tools", "goods_basic_clothing", "goods_wool_clothing",
            "goods_household_furniture", "goods_cultural_volume", "knowledge_newspaper", "knowledge_magazine", "knowledge_novel",
            "knowledge_thesis",
        };

        [Fact]
        public void EveryItemIdResolvesToOneDefinitionNamedInTheCurrentLanguage()
        {
            // Set before any asset is loaded so display names come back translated; the finally
            // block restores English even when an assertion throws.
            GameLocalization.SetLanguage(GameLanguage.SimplifiedChinese, false);
            try
            {
                foreach (string id in ItemIds)
                {
                    ItemDefinition item = ArtResources.Load<ItemDefinition>("Items/" + id);
                    // The id is the failure message, so a broken asset is named; a null item fails
                    // here, and && short-circuits before ItemId is read.
                    Assert.True(item != null && item.ItemId == id, id);
                    // U+3400 to U+9FFF spans the CJK Unified Ideographs blocks; one such character
                    // counts as a translated name, so an English-only name like "Wood" fails.
                    Assert.True(item.DisplayName.Any(c => c >= '\u3400' && c <= '\u9FFF'), id + " shows " + item.DisplayName);
                }
                // The catalogs and the forage source hand out the one berries definition, so the inventory keeps
                // one stack of it.
                ItemDefinition berries = ArtResources.Load<ItemDefinition>("Settlement/Forage/BerriesItem");
                // Assert.Same checks reference identity, not equal contents, so two separately
                // loaded copies would fail.
                Assert.Same(berries, ForageContent.Item);
                Assert.Same(berries, ProductionCatalog.Load().FindItem("food_berries"));
                // The carrot crop's seed must be the very instance that loading Items/seed_carrot
                // returns.
                Assert.Same(CropCatalog.Load().Find("crop_carrot").SeedItem, ArtResources.Load<ItemDefinition>("Items/seed_carrot"));
            }
            finally { GameLocalization.SetLanguage(GameLanguage.English, false); }
        }

        [Fact]
        public void TheCatalogsAnswerTheLookupsTheVillageMakes()
        {
            ProductionCatalog production = ProductionCatalog.Load();
            var researchIds = SettlementResearch.Definitions.Select(d => d.ResearchId).ToHashSet();
            // Each recipe must build a batch, name either no research or a research that exists,
            // and run in the first facility that supports it.
            foreach (ProductionRecipeDefinition recipe in production.Recipes)
            {
                Assert.True(recipe.CreateBatch() != null, recipe.RecipeId);
                Assert.True(string.IsNullOrEmpty(recipe.RequiredResearchId) || researchIds.Contains(recipe.RequiredResearchId), recipe.RecipeId);
                ProductionFacilityDefinition facility = production.Facilities.First(f => f.Supports(recipe));
                // ?. yields null when the role has no mapped profession, and null != false passes,
                // so only a known profession that rejects the work type fails.
                Assert.True(FindProfession(facility.WorkerRole)?.CanPerform(recipe.WorkType) != false, recipe.RecipeId);
            }
            Assert.NotNull(production.FindRecipe("recipe_forge_sword"));
            Assert.NotNull(production.FindRecipe("recipe_smelt_iron"));
            Assert.NotNull(production.FindItem("food_wild_game"));
            Assert.NotNull(production.FindItem("equipment_iron_tools"));

            MetalworkingCatalog metal = MetalworkingCatalog.Load();
            // Assert.Equal compares the sequences element by element, so the soldier's costs must
            // be exactly these two items in this order.
            Assert.Equal(new[] { "equipment_sword_basic", "equipment_shield_iron" },
                metal.FindEquipment("ally_soldier").recruitmentCosts.Select(c => c.item.ItemId));
            Assert.NotNull(metal.FindItem("equipment_greatsword_narrow"));
            Assert.True(metal.BlacksmithDefinition.CanPerform(VillageWorkType.ForgeEquipment));

            // Counts only crops with a produce item, a seed item and at least one growth stage;
            // exactly five must qualify.
            Assert.Equal(5, CropCatalog.Load().Crops.Count(c => c.ProduceItem != null && c.SeedItem != null && c.GrowthStageCount > 0));
            Assert.True(FoodStorage.ContentReady);
            Assert.True(FoodStorage.NewExpiry(ArtResources.Load<ItemDefinition>("Items/food_milk")) > 0);
        }

        [Fact]
        public void TheResearchTreeHoldsEveryTechnologyPart004Describes()
        {
            var definitions = SettlementResearch.Definitions;
            var ids = definitions.Select(d => d.ResearchId).ToHashSet();
            Assert.Equal(28, definitions.Count);
            foreach (ResearchDefinition definition in definitions)
            {
                // Fails whenever Get hands back the key string itself.
                Assert.NotEqual("research." + definition.ResearchId, GameLocalization.Get("research." + definition.ResearchId));
                // Every prerequisite must be an id in this same tree.
                Assert.All(definition.PrerequisiteIds, id => Assert.Contains(id, ids));
                Assert.All(definition.Costs, cost => Assert.True(cost.item != null && cost.quantity > 0, definition.ResearchId));
            }
            // A level I scholar can start the first farming research with newspapers alone.
            ResearchDefinition farming = definitions.Single(d => d.ResearchId == ResearchProgression.Farming);
            Assert.Equal(1, farming.MinimumLaborLevel);
            Assert.Equal(new[] { ResearchBooks.Newspaper }, farming.Costs.Select(c => c.item.ItemId));
        }

        [Fact]
        public void ANewVillageStartsWithItsFoundingStockAndNoMissingAsset()
        {
            // The return value is asserted, so a failed start stops the test here; 120 frames then
            // run before the scene is inspected.
            Assert.True(CampaignSaveController.StartNewGame("SettlementSandbox"));
            session.Run("frames 120");
            // The founding camp lays its starting goods out as ground piles of the registered items.
            var piles = UnityEngine.Object.FindObjectsByType<GroundItemPile2D>().ToDictionary(p => p.Item.ItemId, p => p.Quantity);
            Assert.Equal(48, piles["resource_wood"]);
            Assert.Equal(24, piles["resource_stone"]);
            Assert.Equal(63, piles["ration_dried_meat"]);
            Assert.Equal(12, piles["seed_carrot"]);
            // Exceptions counts what the session caught while running frames; any count above zero
            // fails.
            Assert.Equal(0, session.Exceptions);
        }

        /// <summary>
        /// Maps a labor role to its profession definition, each loaded from its own path, with the
        /// blacksmith taken from the metalworking catalog; any other role yields null, which the
        /// recipe check lets pass.
        /// </summary>
        private static VillagerDefinition FindProfession(VillageLaborRole role) => role switch
        {
            VillageLaborRole.Hunter => ArtResources.Load<VillagerDefinition>("Characters/Professions/Hunter"),
            VillageLaborRole.Carpenter => ArtResources.Load<VillagerDefinition>("Households/Carpenter"),
            VillageLaborRole.Tailor => ArtResources.Load<VillagerDefinition>("Textiles/Tailor"),
            VillageLaborRole.Shepherd => ArtResources.Load<VillagerDefinition>("Livestock/Shepherd"),
            VillageLaborRole.Scholar => ArtResources.Load<VillagerDefinition>("Research/Scholar"),
            VillageLaborRole.Blacksmith => MetalworkingCatalog.Load().BlacksmithDefinition,
            _ => null
        };
    }
}
