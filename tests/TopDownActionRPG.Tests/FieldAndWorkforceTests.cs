using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Farming;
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
    // The village's work panels as the player uses them from the commander's view: fields planned from the
    // build cards and worked by the farmers through a season, and the workforce panel with its civilian tools.
    public class FieldAndWorkforceTests
    {

        private static void Card(GameSession session, string id)
        {
            Button card = Find<SettlementCardMenu2D>().FindCard(id);
            Assert.True(card != null, "no card " + id);
            GameSession.Click(session, card);
            session.Run("frames 12");
        }

        private static Button Named(string name) => GameObject.Find(name).GetComponent<Button>();

        // A new game's founders know Basic Farming and bring carrot seeds. Once a storehouse stands the seeds are
        // stored; a field planned from the cards is tilled, sown with the chosen crop and watered by the farmers,
        // grows through spring and summer, and in autumn its carrots and new seeds are hauled to the store (the
        // seed nursery is retired: the game's seeds come from the harvest).
        [Fact]
        public void AFieldPlannedFromTheCardsIsSownWateredAndHarvestedIntoTheStore()
        {
            using (var session = new GameSession())
            {
                session.Run("frames 3", "click " + GameLocalization.Get("save.new_game"), "frames 20", "click Begin",
                    "click Manage", "frames 15", "click Work", "frames 15");
                var workforce = Find<VillageWorkforceManager2D>();
                Card(session, "role_Builder");
                session.Run("click +", "frames 2", "click +", "frames 2", "click +", "frames 2");
                Card(session, "role_Farmer");
                session.Run("click +", "frames 2", "click +", "frames 2");
                Assert.Equal(2, workforce.GetAssignedCount(VillageLaborRole.Farmer));

                // The storehouse beside the camp: builders fetch its wood and stone, raise it, and the seeds are stored.
                Vector2 site = SettlementFoundingCamp.Position + new Vector2(-2.5f, 0.5f);
                session.Run("key B", "frames 1", "key Digit2", "frames 1", "mouse " + GameSession.Screen(site), "frames 1",
                    "mouseclick " + GameSession.Screen(site), "frames 2", "key Escape", "frames 2", "key Escape", "frames 2", "key Digit3");
                ItemInventory2D store = Find<VillageWorkBoard2D>().Stockpile;
                ItemDefinition seed = Item("seed_carrot");
                for (int i = 0; i < 60 && store.GetCount(seed) == 0; i++) session.Run("frames 20");
                Assert.Equal(12, store.GetCount(seed));

                // Build, Field, Carrot, then a drag over four cells beside the storehouse.
                var commander = Find<CommanderController2D>();
                session.Run("click Close cards", "frames 12", "click Manage", "frames 12", "click " + GameLocalization.Get("dock.build"), "frames 12",
                    "click " + GameLocalization.Get("farm.zone.title"), "frames 12", "click Carrot", "frames 2");
                Assert.Equal(CommanderResourceDesignationMode.PlanField, commander.ResourceDesignationMode);
                Vector2 corner = (Vector2)Find<VillageStorehouse2D>().transform.position + new Vector2(4f, -3f);
                string[] card = session.Run("mouse " + GameSession.Screen(corner), "hold leftButton", "frames 1",
                    "mouse " + GameSession.Screen(corner + Vector2.one), "frames 1", "release leftButton", "frames 5", "screen").Split('\n');
                FarmZone2D field = Find<FarmZone2D>();
                Assert.Equal(4, field.CellCount);
                Assert.Equal("crop_carrot", field.PlannedCrop.CropId);
                Assert.Equal(field.gameObject, commander.Selected);
                Assert.Contains("Crop: Carrot", card);

                // The day's work: the farmers till, sow carrots from the store and water them.
                session.Run("key T", "frames 2");
                FarmPlot2D[] plots = field.Members.Select(member => member.Plot).ToArray();
                Assert.All(plots, plot => Assert.True(plot.SoilPrepared && plot.Crop == field.PlannedCrop && plot.WetDays > 0));
                Assert.Equal(8, store.GetCount(seed));

                // Spring and summer pass; on the first day of autumn the farmers bring the harvest in.
                for (int day = 0; day < 14; day++) session.Run("key T", "frames 2");
                Assert.All(plots, plot => Assert.Null(plot.Crop));
                for (int i = 0; i < 60 && (CampaignSession.Settlement.harvestedFoodDelivered == 0 || store.GetCount(seed) <= 8); i++)
                    session.Run("frames 20");
                Assert.True(CampaignSession.Settlement.harvestedFoodDelivered > 0, "no carrots reached the store");
                Assert.True(store.GetCount(seed) > 8, "the harvest's seeds did not reach the store");
                Assert.Equal(0, session.Exceptions);
            }
        }

        // The workforce panel from the Work cards: a villager made a lumberjack and back, and with Iron Tools known
        // and tools in store, switching tools on for lumberjacks hands him one; when he leaves the trade it returns.
        [Fact]
        public void TheWorkforcePanelAssignsATradeAndHandsItsToolsOutAndBack()
        {
            using (var session = new GameSession("SettlementSandbox"))
            {
                session.Run("frames 3", "click Begin", "click Manage", "frames 15", "click Work", "frames 15");
                Card(session, "work_overview");
                Assert.True(WorkforcePanel2D.IsOpen);
                var workforce = Find<VillageWorkforceManager2D>();
                GameSession.Click(session, Named("Workforce Lumberjack Grade 1 Plus"));
                Assert.Equal(1, workforce.GetAssignedCount(VillageLaborRole.Lumberjack));

                SettlementResearch.State.completed.Add(CivilianToolDistributor2D.ResearchId);
                ItemInventory2D store = Find<VillageWorkBoard2D>().Stockpile;
                ItemDefinition tools = Item(CivilianToolDistributor2D.ItemId);
                Assert.True(store.TryAdd(tools, 2));
                string[] screen = session.Run("frames 15", "screen").Split('\n', StringSplitOptions.TrimEntries);
                Assert.Contains("Tools", screen);
                GameSession.Click(session, ToolToggle("Lumberjack"));
                Assert.True(CivilianToolDistributor2D.Enabled(VillageLaborRole.Lumberjack));
                Assert.Equal(1, store.GetCount(tools));
                Assert.Single(CivilianToolDistributor2D.State.equippedResidents);

                GameSession.Click(session, Named("Workforce Lumberjack Grade 1 Minus"));
                Assert.Equal(0, workforce.GetAssignedCount(VillageLaborRole.Lumberjack));
                Assert.Equal(2, store.GetCount(tools));
                Assert.Empty(CivilianToolDistributor2D.State.equippedResidents);
                GameSession.Click(session, Named("Close Workforce Matrix"));
                Assert.False(WorkforcePanel2D.IsOpen);
                Assert.Equal(0, session.Exceptions);
            }
        }

        // Seeds still lying at the founders' camp are not in store: the carrot card offers no field until they are.
        [Fact]
        public void ACropWithNoSeedInStoreCannotBePlanned()
        {
            using (var session = new GameSession())
            {
                session.Run("frames 3", "click " + GameLocalization.Get("save.new_game"), "frames 20", "click Begin",
                    "click Manage", "frames 15", "click " + GameLocalization.Get("dock.build"), "frames 12",
                    "click " + GameLocalization.Get("farm.zone.title"), "frames 12");
                Button carrot = Find<SettlementCardMenu2D>().FindCard("field_crop_carrot");
                Assert.False(carrot.interactable);
                GameSession.Click(session, carrot);
                Assert.Equal(CommanderResourceDesignationMode.None, Find<CommanderController2D>().ResourceDesignationMode);
                Assert.Empty(UnityEngine.Object.FindObjectsByType<FarmZone2D>());
                Assert.Equal(0, session.Exceptions);
            }
        }

        // The tool switch in a trade's row of the open workforce panel.
        internal static Button ToolToggle(string role)
        {
            float row = GameObject.Find("Workforce " + role + " Grade 1 Plus").transform.position.y;
            string[] labels = { "workforce.tools_on", "workforce.tools_off", "workforce.tools_locked" };
            return UnityEngine.Object.FindObjectsByType<Button>()
                .Where(button => labels.Select(GameLocalization.Get).Contains(button.GetComponentInChildren<TMPro.TMP_Text>()?.text))
                .OrderBy(button => Mathf.Abs(button.transform.position.y - row)).First();
        }
    }

    // The gates the two panels rest on, in the village started on its own: it holds carrot seeds but knows neither
    // Basic Farming nor Iron Tools.
    public class FieldAndWorkforceRuleTests : IClassFixture<FieldAndWorkforceRuleTests.Village>
    {
        public sealed class Village : IDisposable
        {
            public readonly GameSession Session = new GameSession("SettlementSandbox");

            public Village() => Session.Run("frames 3", "click Begin", "frames 2");

            public void Dispose() => Session.Dispose();
        }

        private readonly GameSession session;

        public FieldAndWorkforceRuleTests(Village village) => session = village.Session;

        [Fact]
        public void WithoutBasicFarmingNoFieldIsPlannedAndNoFarmerAssigned()
        {
            session.Run("click Manage", "frames 15", "click " + GameLocalization.Get("dock.build"), "frames 12");
            Button field = Find<SettlementCardMenu2D>().FindCard("build_field");
            Assert.False(field.interactable);
            GameSession.Click(session, field);
            Assert.Null(Find<SettlementCardMenu2D>().FindCard("field_crop_carrot"));
            Assert.Equal(CommanderResourceDesignationMode.None, Find<CommanderController2D>().ResourceDesignationMode);

            session.Run("click Close cards", "frames 12", "click Manage", "frames 12", "click Work", "frames 12");
            GameSession.Click(session, Find<SettlementCardMenu2D>().FindCard("work_overview"));
            Button farmer = GameObject.Find("Workforce Farmer Grade 1 Plus").GetComponent<Button>();
            session.Run("frames 12");
            Assert.False(farmer.interactable);
            GameSession.Click(session, farmer);
            Assert.Equal(0, Find<VillageWorkforceManager2D>().GetAssignedCount(VillageLaborRole.Farmer));
            session.Run("key Escape", "frames 2", "click Close cards", "frames 12");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void WithoutIronToolsTheToolsStayLockedAndInStore()
        {
            ItemInventory2D store = Find<VillageWorkBoard2D>().Stockpile;
            ItemDefinition tools = Resources.Load<ItemDefinition>("Items/" + CivilianToolDistributor2D.ItemId);
            Assert.True(store.TryAdd(tools, 1));
            session.Run("click Manage", "frames 12", "click Work", "frames 12");
            GameSession.Click(session, Find<SettlementCardMenu2D>().FindCard("work_overview"));
            GameSession.Click(session, GameObject.Find("Workforce Lumberjack Grade 1 Plus").GetComponent<Button>());
            session.Run("frames 12");
            Button toggle = FieldAndWorkforceTests.ToolToggle("Lumberjack");
            Assert.Equal(GameLocalization.Get("workforce.tools_locked"), toggle.GetComponentInChildren<TMPro.TMP_Text>().text);
            Assert.False(toggle.interactable);
            GameSession.Click(session, toggle);
            Assert.False(CivilianToolDistributor2D.Enabled(VillageLaborRole.Lumberjack));
            Assert.Equal(1, store.GetCount(tools));
            GameSession.Click(session, GameObject.Find("Workforce Lumberjack Grade 1 Minus").GetComponent<Button>());
            session.Run("key Escape", "frames 2", "click Close cards", "frames 12");
            Assert.True(store.TryRemove(tools, 1));
            Assert.Equal(0, session.Exceptions);
        }
    }
}
