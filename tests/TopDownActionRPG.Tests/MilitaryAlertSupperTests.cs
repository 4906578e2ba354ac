/*
 * Drives a live game session with scripted clicks, keys, mouse moves and frame advances, then
 * checks the militia, village alert, water tool and supper against both game state and screen
 * text. The first class shares a single sandbox session through its Village fixture, so stock,
 * roster, housing and water carry over from one test to the next. The tests that draft a man,
 * raise the alert or dig water undo it before they finish. The supper test builds its own session
 * from New Game. Each test ends by requiring that the session recorded no exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The village's militia, alert and water tool as the player works them from the commander's HUD, in one
    // village with its founders' cottages: the military panel drafts and releases a militiaman who fetches and
    // hands back his gear at the storehouse, the warehouse (I) lists the armoury, the alert sends the
    // villagers home and out again, the water tool digs and fills a cell.
    public class MilitaryAlertSupperTests : IClassFixture<MilitaryAlertSupperTests.Village>
    {
        /// <summary>
        /// Built once by xUnit for the whole class and disposed after its last test; its
        /// constructor clicks through the guide and opens the card dock.
        /// </summary>
        public sealed class Village : IDisposable
        {
            public readonly GameSession Session = new GameSession("SettlementSandbox");

            // The guide's opening card answered and the dock's cards laid out.
            public Village() => Session.Run("frames 3", "click " + T("guide.start"), "frames 2", "click " + T("guide.dismiss"), "frames 2",
                "click " + T("cards.manage"), "frames 12");

            /// <summary>
            /// Ends the shared session only after every test in the class has run.
            /// </summary>
            public void Dispose() => Session.Dispose();
        }

        private readonly GameSession session;

        /// <summary>
        /// Every test instance receives the same fixture session, so state left by one test is seen
        /// by the next.
        /// </summary>
        public MilitaryAlertSupperTests(Village village) => session = village.Session;

        // Opens the military panel from the dock, runs the given clicks on it, prints it and closes it.
        private string[] Military(params string[] clicks)
        {
            session.Run("click " + T("dock.military"), "frames 12");
            Assert.True(MilitaryPopulationPanel2D.IsOpen);
            // Each click is followed by two frames before the next one, and the screen is printed
            // last; for clicks A and B the run is "click A", "frames 2", "click B", "frames 2",
            // "screen".
            string[] screen = Lines(session.Run(clicks.SelectMany(c => new[] { "click " + c, "frames 2" }).Append("screen").ToArray()));
            // The panel is asserted closed so that the next call opens it fresh.
            session.Run("click " + T("research.close"), "frames 2");
            Assert.False(MilitaryPopulationPanel2D.IsOpen);
            return screen;
        }

        [Fact]
        public void AMilitiamanDraftedFromThePanelFetchesHisGearAndHandsItBackWhenReleased()
        {
            // The gear is laid into this stockpile and counted back from it when he is released.
            ItemInventory2D stock = Find<VillageWorkBoard2D>().Stockpile;
            ItemDefinition sword = Item("equipment_sword_basic"), shield = Item("equipment_shield_iron");
            stock.TryAdd(sword, 1);
            stock.TryAdd(shield, 1);
            // With the sword and shield in store the equipment row reads (1, 0); once he has
            // fetched them it reads (0, 1).
            Assert.Contains(GameLocalization.Format("warehouse.row_equipment", 1, 0), Lines(session.Run("key I", "frames 2", "screen")));
            session.Run("key I", "frames 2");

            string[] panel = Military(T("population.reserve_add"), T("population.mobilize"));
            Assert.Contains(T("depot.to_issue"), panel);
            // Assert.Single needs an empty roster before the draft, so this relies on no earlier
            // test leaving a militiaman behind.
            CampaignUnitState unit = Assert.Single(CampaignSession.Roster);
            Assert.Equal(ResidentServiceState.Militia, VillagePopulation.Find(unit.residentId).population.service);
            // The sword leaves the stockpile as soon as he is drafted, before he reaches the
            // storehouse.
            Assert.Equal(0, stock.GetCount(sword));

            // He walks to the storehouse, takes up his weapons there and goes on patrol; released, he
            // hands back all his gear there.
            Vector2 depot = Find<VillageLogisticsService2D>().DeliveryPosition;
            // Steps from both errands collect in this one list, which is why Armor can be found in
            // it after the second errand.
            var steps = new List<MilitiaDepotStep>();
            void Errand()
            {
                // Polls for at most 60 × 10 = 600 frames while the errand runs; during the Weapons
                // and Armor steps the soldier must stand within 2 units of the delivery point.
                for (int i = 0; i < 60 && unit.depot.Active; i++)
                {
                    session.Run("frames 10");
                    steps.Add(unit.depot.step);
                    if (unit.depot.step is MilitiaDepotStep.Weapons or MilitiaDepotStep.Armor)
                        Assert.True(Vector2.Distance(Find<VillageSoldierProxy2D>().transform.position, depot) < 2f);
                }
                // If the errand is still running after 600 frames it fails here, because it has
                // not reached Ready.
                Assert.Equal(MilitiaDepotStep.Ready, unit.depot.step);
            }
            session.Run("key Digit3", "frames 1");
            Errand();
            Assert.Contains(MilitiaDepotStep.Weapons, steps);
            Assert.True(MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.MainHand));
            Assert.Contains(GameLocalization.Format("warehouse.row_equipment", 0, 1), Lines(session.Run("key I", "frames 2", "screen")));

            // Armour laid in the store is issued from the warehouse, and he goes back to put it on.
            ItemDefinition armour = Item("equipment_armor_leather");
            // Armour added after the draft is issued by the warehouse's auto-issue (count 1) and
            // goes straight into his armour slot before he wears it; the second errand walks him
            // back to put it on.
            stock.TryAdd(armour, 1);
            Assert.Contains(GameLocalization.Format("warehouse.issued", 1), Lines(session.Run("click " + T("warehouse.auto_issue"), "frames 2", "screen")));
            session.Run("key I", "frames 2");
            Assert.Equal(armour.ItemId, unit.equipment.GetItemId(CampaignEquipmentSlot.Armor));
            Errand();
            Assert.Contains(MilitiaDepotStep.Armor, steps);
            Assert.True(MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.Armor));

            Assert.Contains(T("depot.returning"), Military(T("population.demobilize")));
            // Waits up to 600 frames for him to hand everything back and leave the roster.
            for (int i = 0; i < 60 && CampaignSession.Roster.Count > 0; i++) session.Run("frames 10");
            Assert.Empty(CampaignSession.Roster);
            Assert.Equal(ResidentServiceState.Civilian, VillagePopulation.Find(unit.residentId).population.service);
            // All three items, the armour included, come back to the stockpile at one each.
            Assert.Equal(1, stock.GetCount(sword));
            Assert.Equal(1, stock.GetCount(shield));
            Assert.Equal(1, stock.GetCount(armour));
            session.Run("key Digit1", "frames 1");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void MusteringASpearmanWithNoSpearInStoreDraftsNoOne()
        {
            string[] panel = Military(T("training.sword"), T("population.mobilize"));
            // need_cost is a format string; only the text before its first placeholder is
            // compared, so the line matches whatever numbers fill it.
            Assert.Contains(panel, line => line.StartsWith(T("company.need_cost").Split('{')[0], StringComparison.Ordinal));
            Assert.DoesNotContain(CampaignSession.Roster, unit => unit.archetypeId == "ally_spear_militia");
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void TheVillageAlertSendsTheVillagersHomeAndLetsThemOutAgain()
        {
            VillageHousingLifecycle2D housing = VillageHousingLifecycle2D.Active;
            string[] panel = Military(T("alert.begin"));
            Assert.Contains(T("alert.release"), panel);
            Assert.True(housing.AlertActive);
            session.Run("key Digit3", "frames 1");
            // Waits up to 300 frames for at least three villagers to be sheltered.
            for (int i = 0; i < 30 && housing.ShelteredPopulation < 3; i++) session.Run("frames 10");
            Assert.True(housing.ShelteredPopulation >= 3);
            // No villager may be left outside when the alert is up.
            Assert.Equal(0, housing.StrandedPopulation);

            // Once released, the panel offers to begin the alert again.
            Assert.Contains(T("alert.begin"), Military(T("alert.release")));
            Assert.False(housing.AlertActive);
            for (int i = 0; i < 30 && housing.ShelteredPopulation > 0; i++) session.Run("frames 10");
            Assert.Equal(0, housing.ShelteredPopulation);
            // Every living resident's shelter id is cleared after release.
            Assert.All(VillagePopulation.Living, person => Assert.True(string.IsNullOrEmpty(person.population.alertShelterId)));
            session.Run("key Digit1", "frames 1");
            Assert.Equal(0, session.Exceptions);
        }

        // The cell nearest the point that the water tool may dig, and the screen point where it shows.
        private static Vector2Int DiggableCell(SettlementWater2D water, Vector2 near, out string at)
        {
            var grid = Find<SettlementBuildGrid2D>();
            Vector2Int centre = grid.SnapAnchor(near, Vector2Int.one);
            // Tries the 9 × 9 block of offsets −4 to +4 around the snapped centre, keeps the
            // diggable cells and takes the nearest by squared distance. With centre (10, 10), cell
            // (12, 9) scores 4 + 1 = 5. First throws if no cell in the block can be dug.
            Vector2Int cell = Enumerable.Range(-4, 9).SelectMany(x => Enumerable.Range(-4, 9).Select(y => centre + new Vector2Int(x, y)))
                .Where(water.CanDig).OrderBy(c => (c.x - centre.x) * (c.x - centre.x) + (c.y - centre.y) * (c.y - centre.y)).First();
            Vector3 screen = Camera.main.WorldToScreenPoint(water.Center(cell));
            // The cell's centre in screen pixels, rounded to whole numbers, as a mouse command.
            at = $"mouse {screen.x:0} {screen.y:0}";
            return cell;
        }

        private static bool Walkable(Vector2 point)
        {
            var navigation = Find<DynamicNavigationGrid2D>();
            // A point outside the navigation grid counts as not walkable.
            return navigation.TryWorldToIndex(point, out int index) && navigation.IsWalkable(index);
        }

        [Fact]
        public void TheWaterToolDigsACellOfWaterAndFillsItBack()
        {
            var water = Find<SettlementWater2D>();
            Vector2Int cell = DiggableCell(water, Find<TopDownActionRPG.Commander.CommanderController2D>().CameraPosition + Vector2.one, out string at);
            Assert.True(Walkable(water.Center(cell)));
            // A press and release over the cell with the tool open lays water there, which records
            // the cell in the saved state and blocks it for navigation.
            session.Run("click " + T("water.open"), "frames 2", at, "frames 1", "hold leftButton", "frames 2", "release leftButton", "frames 2");
            Assert.True(water.Contains(cell));
            Assert.Contains(cell, CampaignSession.State.water.cells);
            Assert.False(Walkable(water.Center(cell)));

            // A second stroke after clicking water.dig removes that same cell and makes it
            // walkable again.
            string[] screen = Lines(session.Run("click " + T("water.dig"), "frames 2", at, "frames 1", "hold leftButton", "frames 2",
                "release leftButton", "frames 2", "screen"));
            Assert.Contains(T("water.changed"), screen);
            Assert.False(water.Contains(cell));
            Assert.DoesNotContain(cell, CampaignSession.State.water.cells);
            Assert.True(Walkable(water.Center(cell)));
            session.Run("click " + T("water.close"), "frames 2");
            Assert.False(SettlementWater2D.ToolActive);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void TheWaterToolWillNotDigUnderACottage()
        {
            var water = Find<SettlementWater2D>();
            // The first building with housing capacity is taken as the cottage, and its snapped
            // position gives the cell under it.
            PlacedBuilding2D cottage = SettlementSceneIndex.Buildings.First(b => b.HousingCapacity > 0);
            Vector2Int cell = Find<SettlementBuildGrid2D>().SnapAnchor(cottage.transform.position, Vector2Int.one);
            Assert.False(water.CanDig(cell));
            // Both the check and the attempt refuse, and nothing is added.
            Assert.False(water.TryDig(cell));
            Assert.False(water.Contains(cell));
            Assert.Equal(0, session.Exceptions);
        }
    }

    // Supper through the founders' first day from the title's New Game: the carers fetch rations and water in
    // the morning, and when the player ends the day each household sits down to supper at home.
    public class SupperTests
    {
        [Fact]
        public void TheFoundersSitDownToSupperWhenTheDayEnds()
        {
            // Runs in its own session rather than the shared sandbox village.
            using (var session = new GameSession())
            {
                session.Run("frames 1", "click " + GameLocalization.Get("save.new_game"));
                session.Run("frames 3", "click " + GameLocalization.Get("guide.start"), "frames 2", "click " + GameLocalization.Get("guide.dismiss"), "frames 2");
                SettlementDiningState dining = CampaignSession.State.dining;
                // A household's pantry is the sum of its food lots' quantities.
                int Pantry(VillageHouseholdState h) => h.supplies.food.Sum(lot => lot.quantity);
                session.Run("key Digit3", "frames 1");
                // Waits up to 40 × 20 = 800 frames for some household to hold both food and water.
                for (int i = 0; i < 40 && !VillageHouseholds.All.Any(h => Pantry(h) > 0 && h.supplies.water > 0); i++) session.Run("frames 20");
                // No supper is served in the morning.
                Assert.Equal(0, dining.supperDay);
                Assert.Contains(VillageHouseholds.All, h => Pantry(h) > 0);

                int day = CampaignSession.Settlement.day;
                session.Run("key T", "frames 2");
                // Ending the day with T serves supper and records the day that was running.
                Assert.Equal(day, dining.supperDay);
                Assert.True(dining.mealsServed > 0);
                // Meals served must equal the supplied members summed over every household.
                Assert.Equal(dining.mealsServed, VillageHouseholds.All.Sum(h => h.suppliedMembers));
                VillageHouseholdState fed = VillageHouseholds.All.First(h => h.suppliedMembers > 0);
                // A fed household's prepaid ration is dated for the next day.
                Assert.Equal(day + 1, fed.supplies.prepaidRationDay);
                Assert.True(fed.supplies.prepaidFoodPaid > 0);
                Assert.Equal(0, session.Exceptions);
            }
        }
    }
}
