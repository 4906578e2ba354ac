/*
 * Drives the village scene through GameSession's scripted commands (frames, keys, mouse moves and
 * clicks), then checks the building job through the screen text it returns and the objects and
 * campaign state it leaves. BuildingTests plays one long round per test in a fresh village: place
 * a fence, wait for builders to raise it, move it, demolish it, then upgrade a cottage.
 * NewVillageBuildingTests starts from the main menu and checks that a founding camp's builders
 * haul a blueprint's wood before building. BuildingRuleTests shares one scene across all its tests
 * and calls the placement service directly, so each test puts back whatever it changes.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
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
    // Job 3, building, in the village scene as the player plays it: choose a building from the build cards,
    // place it, let builders raise it, then move and demolish it; and upgrade a cottage.
    public class BuildingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own scene, and
        /// Dispose closes it.
        /// </summary>
        private readonly GameSession session;

        public BuildingTests()
        {
            session = new GameSession("SettlementSandbox");
        }

        public void Dispose()
        {
            session.Dispose();
        }

        [Fact]
        public void ABuildingFromTheBuildCardsIsRefusedOnTakenGroundPlacedRaisedMovedAndDemolishedAndACottageUpgraded()
        {
            session.Run("frames 5", "click Begin", "click Manage", "frames 15", "click Work", "frames 15");
            var cards = UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>();
            Click(cards.FindCard("role_Builder"));
            // Three "+" clicks on the open builder card put three villagers to building; fewer
            // would raise the fence more slowly than the waits below allow.
            session.Run("frames 15", "click +", "frames 2", "click +", "frames 2", "click +", "frames 2");
            // The fastest simulation speed keeps the later frame-count waits short.
            Click(GameObject.Find("Simulation Speed4").GetComponent<Button>());
            var inventory = GameObject.Find("Player").GetComponent<ItemInventory2D>();
            ItemDefinition wood = Resources.Load<ItemDefinition>("Items/resource_wood");
            // This baseline is used three times: the fence costs 2 wood, demolishing returns those
            // 2, and the cottage upgrade costs 8.
            int woodBefore = inventory.GetCount(wood);

            // B opens the build cards on their first page; E turns to the second, where the wooden fence is the
            // fourth card. Over a founder's cottage the game names why it refuses the ground.
            session.Run("key B", "frames 1", "key E", "frames 1", "key Digit4", "frames 1");
            // Point only moves the mouse, so the placement preview shows its verdict without
            // placing anything.
            Point(new Vector2(40f, 30f));
            string refused = session.Run("frames 2", "screen");
            Assert.Contains("Wooden Fence", refused);
            Assert.Contains("Another building is in the way", refused);
            Point(new Vector2(33f, 34f));
            Assert.Contains("Left-click to place the blueprint", session.Run("frames 2", "screen"));
            // The click places the blueprint, and Escape leaves placement mode so later clicks
            // don't place another fence.
            session.Run("mouseclick " + Screen(new Vector2(33f, 34f)), "frames 2", "key Escape", "frames 2");

            // Single also asserts that exactly one active fence exists, so a second placed fence
            // would fail here.
            PlacedBuilding2D fence = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude)
                .Single(building => building.Definition.BuildingId == "building_wooden_fence");
            Assert.Equal(new Vector2Int(33, 34), fence.Anchor);
            Assert.Equal(woodBefore - 2, inventory.GetCount(wood));
            Assert.False(fence.IsOperational);
            // Polls in 20-frame steps for at most 600 frames, stopping as soon as the fence is
            // operational; the assertion below then gives a readable failure.
            for (int frames = 0; frames < 600 && !fence.IsOperational; frames += 20) session.Run("frames 20");
            Assert.True(fence.IsOperational, "the builders did not raise the fence");

            // The Move card picks the fence up and a click on free ground sets it down; N marks it and a second
            // click demolishes it, giving its wood back.
            // A standing fence can't be set down where a villager walks, so the player picks a free cell near by.
            session.Run("click Orders", "frames 15", "click Move building", "frames 2");
            Point(new Vector2(33f, 34f));
            session.Run("mouseclick " + Screen(new Vector2(33f, 34f)), "frames 2");
            var service = UnityEngine.Object.FindAnyObjectByType<BuildingPlacementService2D>();
            // The candidate cells are tried in order and the first one the service accepts is
            // used; if none is accepted, First throws and the test fails before any click.
            Vector2Int target = new[] { new Vector2Int(31, 35), new Vector2Int(30, 37), new Vector2Int(35, 37), new Vector2Int(29, 33) }
                .First(cell => service.CanRelocate(fence, cell, out _));
            Point(target);
            session.Run("mouseclick " + Screen(target), "frames 2");
            Assert.Equal(target, fence.Anchor);
            session.Run("key N", "frames 1");
            Point(target);
            session.Run("mouseclick " + Screen(target), "frames 1", "mouseclick " + Screen(target), "frames 2");
            // Unity's overloaded == makes a destroyed object compare equal to null, so this
            // confirms the second click demolished the fence.
            Assert.True(fence == null);
            // Back at the baseline means the demolition returned both pieces of wood the blueprint
            // took.
            Assert.Equal(woodBefore, inventory.GetCount(wood));

            // With Home Insulation known and the stone it asks for in store, a founder's cottage selected with a
            // click offers its improvement, and the button starts it: its cost is paid and builders are called.
            session.Run("key Escape", "frames 2");
            // Marks the research as done directly in the shared research state; nothing in this
            // test undoes it.
            SettlementResearch.State.completed.Add("warm_homes");
            ItemDefinition stone = Resources.Load<ItemDefinition>("Items/resource_stone");
            // The upgrade below takes exactly 16 stone, so stoneBefore - 16 can't go negative even
            // if the store held none.
            inventory.TryAdd(stone, 16);
            int stoneBefore = inventory.GetCount(stone);
            session.Run("click Close cards", "frames 15", "mouseclick " + Screen(new Vector2(40f, 30.5f)), "frames 3",
                "click Improve: Insulated Cottage", "frames 2");
            // The cottage clicked at (40, 30.5) is found by its anchor cell (38, 29).
            PlacedBuilding2D cottage = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude)
                .Single(building => building.Anchor == new Vector2Int(38, 29));
            Assert.True(cottage.Improvement.IsUpgrading);
            Assert.True(cottage.IsOperational);
            // The fence's wood was already returned, so woodBefore - 8 is the upgrade's own wood
            // cost, paid when it starts.
            Assert.Equal((woodBefore - 8, stoneBefore - 16), (inventory.GetCount(wood), inventory.GetCount(stone)));
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void TheCarpenterWorkshopIsUnderTheProductionCardsAndThePensUnderFarming()
        {
            session.Run("frames 5", "click Begin", "click Manage", "frames 15", "click Build", "frames 15");
            // Lines splits the screen text into lines, and Assert.Contains on an array matches
            // whole elements, so each name must be a full line on its own.
            string[] production = Lines(session.Run("click Production", "frames 15", "screen"));
            Assert.Contains("Carpenter Workshop", production);
            Assert.DoesNotContain("Chicken Coop", production);
            string[] farming = Lines(session.Run("click Farming", "frames 15", "screen"));
            Assert.Contains("Chicken Coop", farming);
            Assert.Contains("Livestock Barn", farming);
            Assert.DoesNotContain("Carpenter Workshop", farming);
        }

        /// <summary>
        /// Screen gives the screen coordinates of the world point, in the form the mouse command
        /// expects.
        /// </summary>
        private void Point(Vector2 world) => session.Run("mouse " + Screen(world));

        private void Click(Selectable control) => GameSession.Click(session, control);
    }

    // A new game founds its village in a camp: building materials lie on the ground and nothing is paid when a
    // blueprint is placed; builders fetch what it needs, then build.
    public class NewVillageBuildingTests : IDisposable
    {
        private readonly GameSession newGame;

        public NewVillageBuildingTests()
        {
            // No scene is given here, so the test reaches the village through the menu's New Game
            // button.
            newGame = new GameSession();
        }

        public void Dispose()
        {
            newGame.Dispose();
        }

        [Fact]
        public void InANewVillageBuildersHaulABlueprintsWoodFromTheGroundBeforeRaisingIt()
        {
            newGame.Run("frames 3", "click New Game", "frames 20", "click Begin", "click Manage", "frames 15", "click Work", "frames 15");
            // The founding camp must be active, or placing a blueprint would charge the store
            // instead of leaving needs for the builders to fetch.
            Assert.True(SettlementFoundingCamp.Active);
            GameSession.Click(newGame, UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>().FindCard("role_Builder"));
            newGame.Run("frames 15", "click +", "frames 2", "click +", "frames 2", "click +", "frames 2");
            GameSession.Click(newGame, GameObject.Find("Simulation Speed4").GetComponent<Button>());
            // The site is 2 units above the camera's centre, so it is sure to be on screen.
            Vector2 site = (Vector2)Camera.main.transform.position + new Vector2(0f, 2f);
            newGame.Run("key B", "frames 1", "key E", "frames 1", "key Digit4", "frames 1", "mouse " + GameSession.Screen(site), "frames 1",
                "mouseclick " + GameSession.Screen(site), "frames 2", "key Escape", "frames 2");

            PlacedBuilding2D fence = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude)
                .Single(building => building.Definition.BuildingId == "building_wooden_fence");
            ItemDefinition wood = Resources.Load<ItemDefinition>("Items/resource_wood");
            // A need of 2 wood right after placing shows that nothing was taken from the store.
            Assert.Equal(2, SettlementFoundingCamp.MaterialNeed(fence, wood));
            // Waits at most 400 frames for building to start; a need of 0 afterwards shows all the
            // wood was hauled before any labour counted.
            for (int frames = 0; frames < 400 && fence.ConstructionSite.Progress == 0f; frames += 20) newGame.Run("frames 20");
            Assert.Equal(0, SettlementFoundingCamp.MaterialNeed(fence, wood));
            Assert.True(fence.ConstructionSite.Progress > 0f, "the builders did not start on the fence");
            Assert.Equal(0, newGame.Exceptions);
        }
    }

    // The rules the building job rests on, checked through the placement service and the buildings of one
    // village scene: why ground is refused, what a placed building leaves in the save, and the cottage's upgrades.
    public class BuildingRuleTests : IClassFixture<BuildingRuleTests.Village>
    {
        /// <summary>
        /// The fixture is created once for the class, so all four tests share this scene and its
        /// campaign state.
        /// </summary>
        public sealed class Village : IDisposable
        {
            public readonly GameSession Session;

            public Village()
            {
                Session = new GameSession("SettlementSandbox");
                // Three frames let the scene's objects start before any test looks them up.
                Session.Run("frames 3");
            }

            public void Dispose()
            {
                Session.Dispose();
            }
        }

        private readonly Village village;
        /// <summary>
        /// Field initializers run for each test instance after xUnit has built the fixture, so
        /// these lookups find the fixture scene's objects.
        /// </summary>
        private readonly BuildingPlacementController2D placement = UnityEngine.Object.FindAnyObjectByType<BuildingPlacementController2D>();
        private readonly ItemInventory2D inventory = GameObject.Find("Player").GetComponent<ItemInventory2D>();
        private readonly ItemDefinition wood = Resources.Load<ItemDefinition>("Items/resource_wood");
        private readonly ItemDefinition stone = Resources.Load<ItemDefinition>("Items/resource_stone");

        public BuildingRuleTests(Village village) => this.village = village;

        /// <summary>
        /// Asserts that placement is refused and returns the reason; the test fails here if the
        /// building is allowed.
        /// </summary>
        private string Refusal(string buildingId, int x, int y)
        {
            Assert.False(placement.PlacementService.CanPlace(placement.FindDefinition(buildingId), new Vector2Int(x, y), out string reason));
            return reason;
        }

        [Fact]
        public void RefusedGroundAndBuildingsNameTheirRule()
        {
            // Cell (20, 16) is free ground, as the storehouse check below shows, so the refusals
            // there come from each building's own rule, not from the ground.
            Assert.Equal("Requires research: Wood Processing", Refusal("building_sawmill", 20, 16));
            Assert.Equal(GameLocalization.Get("wild.retired"), Refusal("building_seed_nursery", 20, 16));
            Assert.Equal(GameLocalization.Get("pasture.legacy"), Refusal("building_sheep_pen", 20, 16));
            Assert.Equal("This building can't be built new.", Refusal("building_dining_hall", 20, 16));
            // Row 60 lies outside the village area.
            Assert.Equal("Build inside the village area", Refusal("building_wooden_cottage", 30, 60));
            Assert.Equal("Another building is in the way", Refusal("building_wooden_cottage", 40, 30));
            // A house may not touch the founder's cottage above it; a fence may stand right beside it.
            Assert.Equal("Leave one cell free between buildings", Refusal("building_wooden_cottage", 38, 32));
            // Cell (37, 30) is right next to the cottage anchored at (38, 29), yet a fence is
            // allowed there.
            Assert.True(placement.PlacementService.CanPlace(placement.FindDefinition("building_wooden_fence"), new Vector2Int(37, 30), out _));

            Assert.True(placement.PlacementService.CanPlace(placement.FindDefinition("building_storehouse"), new Vector2Int(20, 16), out _));
            // All the wood is taken out to force the material refusal, then put back so the other
            // tests sharing this scene see the same store.
            int woodCount = inventory.GetCount(wood);
            Assert.True(inventory.TryRemove(wood, woodCount));
            Assert.Equal("Not enough materials", Refusal("building_storehouse", 20, 16));
            Assert.True(inventory.TryAdd(wood, woodCount));
        }

        [Fact]
        public void APlacedBlueprintIsKeptInTheSaveUntilItIsDemolished()
        {
            Assert.True(placement.PlacementService.TryPlace(placement.FindDefinition("building_storehouse"), new Vector2Int(20, 16),
                out PlacedBuilding2D storehouse, out string placed));
            Assert.Equal("Blueprint placed: Warehouse", placed);
            PlacedBuildingState saved = CampaignSession.PlacedBuildings.Single(state => state.instanceId == storehouse.InstanceId);
            Assert.Equal(("building_storehouse", 20, 16, 0f), (saved.buildingId, saved.x, saved.y, saved.constructionProgress));
            // 240 labour minutes are what the next test restores to finish the building in one
            // step.
            Assert.Equal(240f, storehouse.ConstructionSite.RequiredLaborMinutes);

            // Removing the storehouse keeps (20, 16) free for the other tests in the shared scene,
            // and the saved entry must go with it.
            Assert.True(placement.PlacementService.TryRemove(storehouse, out string removed));
            Assert.Equal("Demolished: Warehouse; materials returned", removed);
            Assert.DoesNotContain(CampaignSession.PlacedBuildings, state => state.instanceId == storehouse.InstanceId);
        }

        [Fact]
        public void ABlueprintWhoseRestoredLaborIsAllDoneIsRaisedAndSavedAsBuilt()
        {
            Assert.True(placement.PlacementService.TryPlace(placement.FindDefinition("building_storehouse"), new Vector2Int(20, 16),
                out PlacedBuilding2D storehouse, out _));
            // Restoring the full 240 required minutes brings the saved progress to exactly 1.
            storehouse.ConstructionSite.RestoreWorkProgress(VillageWorkType.Build, 240f);
            Assert.Equal(1f, CampaignSession.PlacedBuildings.Single(state => state.instanceId == storehouse.InstanceId).constructionProgress);
            Assert.True(placement.PlacementService.TryRemove(storehouse, out _));
        }

        [Fact]
        public void ACottageUpgradeAddsABedAndHalvesItsHeatingAndACancelledOneIsRefunded()
        {
            PlacedBuilding2D cottage = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude)
                .Single(building => building.Anchor == new Vector2Int(26, 29));
            BuildingImprovement2D improvement = cottage.Improvement;
            // At this point the research and stock added below are still missing, and the start is
            // refused.
            Assert.False(improvement.TryStart(inventory));
            // Started from the scene itself, the campaign knows no items until the settler's stock binds to it;
            // the refund of a cancelled upgrade looks its goods up there.
            CampaignSession.RegisterItems(new[] { wood, stone });
            SettlementResearch.State.completed.Add("warm_homes");
            inventory.TryAdd(wood, 40);
            inventory.TryAdd(stone, 40);
            int woodCount = inventory.GetCount(wood), stoneCount = inventory.GetCount(stone);

            Assert.True(improvement.TryStart(inventory));
            Assert.Equal((woodCount - 8, stoneCount - 16), (inventory.GetCount(wood), inventory.GetCount(stone)));
            Assert.Equal(360f, cottage.ConstructionSite.RequiredLaborMinutes);
            // Adding exactly the 360 required minutes completes the upgrade at once, so its
            // effects can be read on the next line.
            cottage.ConstructionSite.AddLaborMinutes(360f);
            Assert.Equal((5, 0.5f, "Insulated Cottage"), (cottage.HousingCapacity, cottage.HeatingMultiplier, cottage.DisplayName));
            Assert.Equal(1, CampaignSession.PlacedBuildings.Single(state => state.instanceId == cottage.InstanceId).improvementLevel);

            // A second upgrade starts from level 1; cancelling it refunds its whole cost, so the
            // counts return to those left after the first upgrade.
            Assert.True(improvement.TryStart(inventory));
            Assert.True(improvement.TryCancel(inventory));
            Assert.Equal((woodCount - 8, stoneCount - 16), (inventory.GetCount(wood), inventory.GetCount(stone)));
            // The cancel leaves level 1 and its capacity of 5 as they were.
            Assert.Equal((1, false, 5), (improvement.CompletedLevel, improvement.IsUpgrading, cottage.HousingCapacity));
            Assert.Equal(0, village.Session.Exceptions);
        }
    }
}
