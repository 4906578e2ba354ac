using System;
using System.Linq;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // Jobs 3 and 4 of the village's work panels, played in one village: production at the workstations through
    // the commander's selection and its production inspector, and research through the research tree, paid
    // with the books the study's scholars write. The workshops stand as a saved village brings them back (the
    // builders raising a building is the building tests' part), and the player does the rest with clicks and
    // keys; T ends the day, and the workshops work through its rest.
    public class ProductionAndResearchTests : IClassFixture<ProductionAndResearchTests.Village>
    {
        public sealed class Village : IDisposable
        {
            public readonly GameSession Session;

            public Village()
            {
                Session = new GameSession("SettlementSandbox");
                Session.Run("frames 3", "click Begin", "frames 2", "click End guide", "frames 2", "click Manage", "frames 15",
                    "click Close cards", "frames 15");
            }

            public void Dispose()
            {
                Session.Dispose();
            }
        }

        private readonly GameSession session;
        private readonly ItemInventory2D store = GameObject.Find("Player").GetComponent<ItemInventory2D>();
        private readonly BuildingPlacementController2D placement = UnityEngine.Object.FindAnyObjectByType<BuildingPlacementController2D>();

        public ProductionAndResearchTests(Village village) => session = village.Session;

        private static void Click(GameSession game, string buttonName)
            => GameSession.Click(game, UnityEngine.Object.FindObjectsByType<Button>().First(button => button.name == buttonName));

        private PlacedBuilding2D Workshop(string buildingId, int x, int y)
        {
            PlacedBuilding2D building = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>()
                .FirstOrDefault(b => b.Definition.BuildingId == buildingId);
            if (building == null)
                Assert.True(placement.PlacementService.TryRestore(placement.FindDefinition(buildingId), new Vector2Int(x, y), out building, out string reason), reason);
            session.Run("frames 2");
            return building;
        }

        // A click on the building where it shows: the commander selects it and his HUD shows its inspector.
        private string Select(PlacedBuilding2D building)
        {
            string screen = session.Run("mouseclick " + GameSession.Screen((Vector2)building.transform.position + new Vector2(0f, 0.5f)), "frames 3", "screen");
            Assert.Equal(building.gameObject, UnityEngine.Object.FindAnyObjectByType<CommanderController2D>().Selected);
            Assert.DoesNotContain("production.", screen);
            return screen;
        }

        [Fact]
        public void ScholarsWriteNewspapersAtTheStudyAndTheResearchTreeSpendsThemOnBasicFarming()
        {
            PlacedBuilding2D study = Workshop("building_study", 44, 34);
            ItemDefinition newspaper = Item("knowledge_newspaper");
            store.TryRemove(newspaper, store.GetCount(newspaper));

            // A founder's cottage, its household's jobs: the idle adult becomes a scholar.
            session.Run("mouseclick " + GameSession.Screen(new Vector2(40f, 30.5f)), "frames 3");
            Click(session, "Selection Primary Action Button");
            session.Run("click " + GameLocalization.Get("living.jobs_tab"), "frames 3");
            Click(session, "Household Role Scholar");
            session.Run("key Escape", "frames 3");
            Assert.Equal(1, UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>().GetAssignedCount(VillageLaborRole.Scholar));

            // The study's inspector orders three newspapers; the scholar writes them as the day runs out.
            Assert.Contains("Scholar: 1 assigned", Select(study));
            for (int order = 0; order < 3; order++) Click(session, "Increase Product recipe_write_newspaper");
            Assert.Contains("To make 3", session.Run("frames 2", "screen"));
            session.Run("key T", "frames 5");
            Assert.Equal(3, store.GetCount(newspaper));

            // The research tree lists the research the game holds; Basic Farming takes the three newspapers, and
            // the farm plot is unlocked.
            session.Run("click ×", "frames 2", "click Manage", "frames 15", "click Research", "frames 15");
            GameSession.Click(session, UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>().FindCard("research_overview"));
            Assert.True(ResearchPanel2D.IsOpen);
            Click(session, "Research Category Food");
            GameSession.Click(session, GameObject.Find("Technology basic_farming").GetComponentInChildren<Button>());
            Click(session, "Start selected research");
            string tree = session.Run("frames 3", "screen");
            Assert.True(SettlementResearch.Has("basic_farming"));
            Assert.Equal(0, store.GetCount(newspaper));
            Assert.Contains("Scholars 1", tree);
            Assert.Contains("Completed", tree);
            Assert.DoesNotContain("research.", tree);
            Assert.True(placement.FindDefinition("building_farm_plot").IsResearchUnlocked);
            session.Run("key Escape", "frames 2", "click Close cards", "frames 15");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void TheFurnaceSmeltsOnItsOwnTimerTheSmithForgesTheIngotAndTheSawmillSawsPlanks()
        {
            // Ironworking, weapon making and wood processing are known, and ore and charcoal are in store.
            SettlementResearch.State.completed.AddRange(new[] { "basic_ironworking", "weapon_making", "wood_processing" });
            ItemDefinition ore = Item("resource_iron_ore"), charcoal = Item("material_charcoal"), ingot = Item("material_iron_ingot");
            ItemDefinition sword = Item("equipment_sword_basic"), plank = Item("resource_wood_plank");
            Assert.True(store.TryAdd(ore, 2) && store.TryAdd(charcoal, 1));
            int swords = store.GetCount(sword), planks = store.GetCount(plank);
            PlacedBuilding2D furnace = Workshop("building_furnace", 36, 36), smithy = Workshop("building_blacksmith", 30, 36);
            PlacedBuilding2D sawmill = Workshop("building_sawmill", 24, 36);

            // The Work cards make a level I resident the smith the metalworking catalog describes, and another a
            // lumberjack.
            var cards = UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>();
            session.Run("click Manage", "frames 15", "click Work", "frames 15");
            GameSession.Click(session, cards.FindCard("role_Blacksmith"));
            session.Run("frames 15", "click +", "frames 2");
            GameSession.Click(session, cards.FindCard("role_Lumberjack"));
            session.Run("frames 15", "click +", "frames 2", "click Close cards", "frames 15");
            var workforce = UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>();
            Assert.Equal((1, 1), (workforce.GetAssignedCount(VillageLaborRole.Blacksmith), workforce.GetAssignedCount(VillageLaborRole.Lumberjack)));

            Assert.Contains("Runs on its own timer; no workers needed", Select(furnace));
            Click(session, "Increase Product recipe_smelt_iron");
            Assert.Contains("Blacksmith: 1 assigned", Select(smithy));
            Click(session, "Increase Product recipe_forge_sword");
            Assert.Contains("Lumberjack: 1 assigned", Select(sawmill));
            Click(session, "Increase Product recipe_saw_planks");
            session.Run("key T", "frames 5");
            Assert.Equal((0, 0, 0, swords + 1), (store.GetCount(ore), store.GetCount(charcoal), store.GetCount(ingot), store.GetCount(sword)));
            Assert.Equal(planks + 1, store.GetCount(plank));
            session.Run("click ×", "frames 2");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void ResearchWithoutAllItsBooksCannotStartAndCostsNothing()
        {
            ItemDefinition newspaper = Item("knowledge_newspaper");
            store.TryRemove(newspaper, store.GetCount(newspaper));
            store.TryAdd(newspaper, 2);
            session.Run("click Manage", "frames 15", "click Research", "frames 15");
            GameSession.Click(session, UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>().FindCard("research_overview"));
            Click(session, "Research Category Society");
            GameSession.Click(session, GameObject.Find("Technology publishing").GetComponentInChildren<Button>());

            // Publishing asks for three newspapers: its button names what is missing, and neither it nor a direct
            // start takes the two in store.
            Button start = GameObject.Find("Start selected research").GetComponent<Button>();
            Assert.False(start.interactable);
            Assert.Equal(GameLocalization.Get("research.missing_materials"), start.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
            GameSession.Click(session, start);
            ResearchDefinition publishing = SettlementResearch.Definitions.Single(d => d.ResearchId == "publishing");
            Assert.False(SettlementResearch.TryStart(publishing, store));
            Assert.False(SettlementResearch.Has("publishing"));
            Assert.Equal(2, store.GetCount(newspaper));
            session.Run("key Escape", "frames 2", "click Close cards", "frames 15");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void ARecipeIsNotOrderedBeforeItsResearch()
        {
            // The study's magazines wait for Publishing: their + is off, and the station refuses the order.
            PlacedBuilding2D study = Workshop("building_study", 44, 34);
            Select(study);
            Button more = UnityEngine.Object.FindObjectsByType<Button>().First(button => button.name == "Increase Product recipe_write_magazine");
            Assert.False(more.interactable);
            GameSession.Click(session, more);
            ProductionWorkstation2D station = study.GetComponent<ProductionWorkstation2D>();
            Assert.False(station.AdjustProductionQuantity(station.FindRecipe("recipe_write_magazine"), 1));
            Assert.Equal(0, station.Queue.PendingQuantity("recipe_write_magazine"));
            session.Run("click ×", "frames 2");
            Assert.Equal(0, session.Exceptions);
        }
    }
}
