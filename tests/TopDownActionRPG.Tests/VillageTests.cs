/*
 * Plays the SettlementSandbox scene through GameSession scripts of key, hold, click, drag, scroll
 * and frame commands, then reads component state and the lines of the "screen" dump. Each test
 * opens its own session through GameSession's static Village, finds components by type, and most
 * end by asserting the session caught no exceptions. Button labels come from T and
 * GameLocalization.Format, so clicks match the language shown. WalkTo steers the lord with held
 * keys, and TreeOnScreen picks a fellable tree inside a screen box so a drag can reach it. After a
 * scene change, references to the lord, inventories and services are looked up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The SettlementSandbox village as the player plays it: the commander's view and clock, work orders and
    // roads, the lord walking and working, village life over days, and saving. Labels are read in the
    // language the game shows.
    public class VillageTests
    {


        // Walks the lord with the movement keys until he stands within reach of the goal.
        private static void WalkTo(GameSession session, Transform lord, Vector2 goal, float within)
        {
            // At most 150 steps, so an unreachable goal ends the loop instead of spinning; later
            // asserts catch a lord who never arrived.
            for (int step = 0; step < 150; step++)
            {
                Vector2 away = goal - (Vector2)lord.position;
                if (away.magnitude <= within) break;
                var keys = new List<string>();
                // 0.2 is a dead zone on each axis: inside it no key is held on that axis. For
                // example, away (1.0, 0.1) holds only D, while (1.0, 0.5) holds D and W.
                if (away.x > 0.2f) keys.Add("D"); else if (away.x < -0.2f) keys.Add("A");
                if (away.y > 0.2f) keys.Add("W"); else if (away.y < -0.2f) keys.Add("S");
                // Holds the chosen keys for three frames, then releases them, so the distance is
                // checked again after every short burst.
                session.Run(keys.Select(k => "hold " + k).Append("frames 3").Concat(keys.Select(k => "release " + k)).ToArray());
            }
            // Eight more frames run before the caller acts.
            session.Run("frames 8");
        }

        // The tree nearest the point that shows on screen and can be felled.
        private static TreeResource2D TreeOnScreen(Vector2 near)
            => UnityEngine.Object.FindObjectsByType<TreeResource2D>().Where(tree => tree.CanAutomatedWorkerHarvest)
                .OrderBy(tree => Vector2.Distance(tree.transform.position, near))
                .First(tree =>
                {
                    Vector3 screen = Camera.main.WorldToScreenPoint(tree.transform.position);
                    // Only trees whose screen point falls between 150 and 1770 across and 200 and
                    // 880 up qualify; First throws if no tree does.
                    return screen.x > 150 && screen.x < 1770 && screen.y > 200 && screen.y < 880;
                });

        [Fact]
        public void TheCommanderPansZoomsAndShowsWhatHeClicks()
        {
            using (GameSession session = Village())
            {
                var commander = Find<CommanderController2D>();
                Vector2 start = commander.CameraPosition;
                session.Run("hold D", "hold W", "frames 20", "release D", "release W", "frames 1");
                // More than one unit of pan on both axes shows that D and W move the camera right
                // and up.
                Assert.True(commander.CameraPosition.x > start.x + 1f && commander.CameraPosition.y > start.y + 1f);
                float zoom = commander.Zoom;
                session.Run("scroll -1", "frames 2");
                // A negative scroll step must raise Zoom.
                Assert.True(commander.Zoom > zoom);

                // The first resident that is not a child.
                VillageResident2D villager = SettlementSceneIndex.Residents.First(r => !VillagePopulation.IsChild(r.GetComponent<VillagerBrain2D>()));
                // Clicks half a unit above the villager's feet, runs two frames and splits the
                // screen dump into lines to read the details card.
                string[] card = Lines(session.Run(ClickAt(villager.transform.position + Vector3.up * 0.5f), "frames 2", "screen"));
                Assert.Equal(villager.gameObject, commander.Selected);
                Assert.Contains(commander.SelectionName, card);
                // Only the template text before its first '{' is compared, since the placeholders
                // are filled with values at run time.
                Assert.Contains(card, line => line.StartsWith(T("resident.details").Split('{')[0], StringComparison.Ordinal));

                PlacedBuilding2D home = SettlementSceneIndex.Buildings.First(b => b.HousingCapacity > 0);
                card = Lines(session.Run(ClickAt(home.transform.position), "frames 2", "screen"));
                Assert.Equal(home.gameObject, commander.Selected);
                Assert.Contains(home.DisplayName, card);
                Assert.Contains(card, line => line.StartsWith(T("household.members").Split('{')[0], StringComparison.Ordinal));
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void SpacePausesTheDigitsSetTheSpeedAndTAdvancesTheDay()
        {
            using (GameSession session = Village())
            {
                var clock = Find<SettlementClock2D>();
                // Builds the clock text from the current day and time in the same format the check
                // below looks for on screen.
                string Clock() => GameLocalization.Format("commander.clock", clock.CurrentDay, clock.FormattedTime);
                session.Run("key Space", "frames 2");
                string paused = Clock();
                // The HUD clock is unchanged after thirty frames while paused.
                Assert.Contains(paused, Lines(session.Run("frames 30", "screen")));
                Assert.Equal(paused, Clock());

                // Space again resumes the clock, and Digit3 selects the speed measured below.
                session.Run("key Space", "frames 1", "key Digit3", "frames 1");
                float minute = clock.MinuteOfDay;
                session.Run("frames 30");
                // Half a second at four times the speed, half a second a game minute.
                Assert.InRange(clock.MinuteOfDay - minute, 3.8f, 4.2f);
                session.Run("key Digit1", "frames 1");
                minute = clock.MinuteOfDay;
                session.Run("frames 30");
                // Digit1 returns to normal speed, where the same 30 frames add one game minute,
                // give or take 0.1.
                Assert.InRange(clock.MinuteOfDay - minute, 0.9f, 1.1f);

                int day = clock.CurrentDay;
                // T skips to the next day: the clock and the campaign's settlement record must
                // both advance by exactly one, and the screen shows the new clock.
                string[] screen = Lines(session.Run("key T", "frames 2", "screen"));
                Assert.Equal(day + 1, clock.CurrentDay);
                Assert.Equal(day + 1, CampaignSession.Settlement.day);
                Assert.Contains(Clock(), screen);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void MarkedTreesAndStoneAreWorkedByTheirTradesAndTheGoodsReachTheStore()
        {
            using (GameSession session = Village())
            {
                var commander = Find<CommanderController2D>();
                var workforce = Find<VillageWorkforceManager2D>();
                var stock = Find<VillageWorkBoard2D>().Stockpile;
                // Three scroll steps change the camera before a tree is picked, since TreeOnScreen
                // tests the camera's view.
                session.Run("scroll -1", "frames 1", "scroll -1", "frames 1", "scroll -1", "frames 2");
                TreeResource2D tree = TreeOnScreen(Find<VillageStorehouse2D>().transform.position);
                // Opens the management cards, then the orders dock, then arms the fell tool, with
                // 12 frames between clicks.
                session.Run("click " + T("cards.manage"), "frames 12", "click " + T("dock.orders"), "frames 12",
                    "click " + T("commander.order.fell"), "frames 2");
                Assert.Equal(CommanderResourceDesignationMode.Fell, commander.ResourceDesignationMode);
                // Drags a box from below-left to above-right of the tree so the tree falls inside
                // it.
                session.Run(Drag(tree.transform.position + new Vector3(-0.8f, -0.6f), tree.transform.position + new Vector3(0.8f, 1.2f)));
                Assert.Equal(ResourceWorkOrder.Fell, tree.CurrentWorkOrder);
                MiningDeposit2D stone = UnityEngine.Object.FindObjectsByType<MiningDeposit2D>()
                    .OrderBy(d => Vector2.Distance(d.transform.position, Find<VillageStorehouse2D>().transform.position)).First();
                session.Run("click " + T("commander.order.mine"), "frames 2");
                session.Run(Drag(stone.transform.position + new Vector3(-0.8f, -0.5f), stone.transform.position + new Vector3(0.8f, 1f)));
                Assert.Equal(ResourceWorkOrder.Mine, stone.CurrentWorkOrder);

                // The lumberjack and miner trades are each opened on the work dock and raised with
                // +, giving one worker apiece.
                session.Run("click " + T("dock.work"), "frames 12", "click " + T("village.lumberjack"), "frames 12", "click +", "frames 2",
                    "click " + T("village.lumberjack"), "frames 12", "click " + T("village.miner"), "frames 12", "click +", "frames 2");
                Assert.Equal(1, workforce.GetAssignedCount(VillageLaborRole.Lumberjack));
                Assert.Equal(1, workforce.GetAssignedCount(VillageLaborRole.Miner));

                // The day's end settles the day's shifts: the tree falls, the stone is broken, and the
                // wood and stone wait on the ground.
                int wood = stock.GetCount(Item("resource_wood"));
                session.Run("key T", "frames 2");
                // Unity's overloaded == makes a destroyed object compare equal to null, so a
                // felled tree that was removed also passes.
                Assert.False(tree != null && tree.IsStanding);
                var logistics = Find<VillageLogisticsService2D>();
                Assert.Contains(logistics.Piles, pile => pile.Item == Item("resource_wood"));
                Assert.Contains(logistics.Piles, pile => pile.Item == Item("resource_stone"));
                session.Run("key Digit3", "frames 1");
                // Polls in 100-frame chunks, up to 12 times, until hauling raises the store's wood
                // count.
                for (int i = 0; i < 12 && stock.GetCount(Item("resource_wood")) == wood; i++) session.Run("frames 100");
                Assert.True(stock.GetCount(Item("resource_wood")) > wood);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void ARoadDraggedAcrossOpenGroundIsLaid()
        {
            using (GameSession session = Village())
            {
                var commander = Find<CommanderController2D>();
                session.Run("click " + T("cards.manage"), "frames 12", "click " + T("dock.build"), "frames 12",
                    "click " + T("cards.build_roads"), "frames 12", "click " + T("cards.road_dirt"), "frames 2");
                Assert.Equal(CommanderResourceDesignationMode.PlanRoad, commander.ResourceDesignationMode);
                // The road starts three units left of and four below the camera centre and runs
                // five units right; its midpoint at +2.5 is checked below.
                Vector2 from = commander.CameraPosition + new Vector2(-3f, -4f);
                session.Run(Drag(from, from + new Vector2(5f, 0f)));
                // Compares the feedback only up to the first placeholder in the localized
                // template.
                Assert.StartsWith(T("cards.road_laid").Split('{')[0], commander.RoadPlanningFeedback);
                Assert.True(VillageFootpaths2D.Active.HasRoad(from + new Vector2(2.5f, 0f)));
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheLordWalksRollsUsesTheDoorPicksUpMinesAndChops()
        {
            using (GameSession session = Village())
            {
                Transform lord = Find<SettlementPlayerInput2D>().transform;
                var inventory = lord.GetComponent<ItemInventory2D>();
                var interactor = lord.GetComponent<PlayerInteractor2D>();
                var logistics = Find<VillageLogisticsService2D>();

                // Space rolls the lord (and pauses the village); the roll goes on once time runs again.
                Vector2 start = lord.position;
                session.Run("hold A", "frames 6", "key Space", "frames 2");
                Assert.True(lord.GetComponent<PlayerRollController2D>().IsRolling);
                session.Run("release A", "key Space", "frames 30");
                // From the starting point, the walk and the roll together carry the lord between
                // 2.6 and 3.2 units left.
                Assert.InRange(start.x - lord.position.x, 2.6f, 3.2f);

                Vector2 door = Find<TopDownActionRPG.World.SceneDoorInteraction2D>().transform.position;
                WalkTo(session, lord, door, 0.2f);
                // E at the door must load the cottage interior.
                session.Run("key E", "frames 5");
                Assert.Equal("SettlementCottageInterior", SceneManager.GetActiveScene().name);
                // Inside, S walks toward the exit and E leaves; the lord must come back within one
                // unit of the door.
                session.Run("hold S", "frames 30", "release S", "frames 3", "key E", "frames 10");
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                // The scene reload replaces the lord and the village services, so each reference
                // is found again.
                lord = Find<SettlementPlayerInput2D>().transform;
                Assert.True(Vector2.Distance(lord.position, door) < 1f);
                inventory = lord.GetComponent<ItemInventory2D>();
                interactor = lord.GetComponent<PlayerInteractor2D>();
                logistics = Find<VillageLogisticsService2D>();

                var pickup = UnityEngine.Object.FindObjectsByType<TopDownActionRPG.Loot.WorldPickup2D>()
                    .OrderBy(p => Vector2.Distance(p.transform.position, lord.position)).First();
                // The count before pickup, so the assert after E sees a rise rather than an
                // absolute number.
                int seeds = inventory.GetCount(pickup.Item);
                WalkTo(session, lord, pickup.transform.position, 0.5f);
                session.Run("key E", "frames 20");
                Assert.True(inventory.GetCount(pickup.Item) > seeds);

                // Stone and wood worked by hand wait on the ground for the haulers, as the villagers' do.
                int Ground(string itemId) => logistics.Piles.Where(p => p.Item == Item(itemId)).Sum(p => p.Quantity);
                MiningDeposit2D stone = UnityEngine.Object.FindObjectsByType<MiningDeposit2D>()
                    .OrderBy(d => Vector2.Distance(d.transform.position, lord.position)).First();
                WalkTo(session, lord, (Vector2)stone.transform.position + Vector2.down * 0.6f, 0.25f);
                // Standing 0.6 below the deposit must put it within the interactor's reach before
                // E is pressed.
                Assert.True(interactor.CanInteract);
                // E starts the work, and 90 frames run before the ground piles are read.
                session.Run("key E", "frames 90");
                Assert.True(Ground("resource_stone") > 0);

                TreeResource2D tree = UnityEngine.Object.FindObjectsByType<TreeResource2D>().Where(t => t.CanAutomatedWorkerHarvest)
                    .OrderBy(t => Vector2.Distance(t.transform.position, lord.position)).First();
                WalkTo(session, lord, (Vector2)tree.transform.position + Vector2.down * 0.8f, 0.25f);
                session.Run("key E", "frames 90");
                // The tree must be gone or no longer standing.
                Assert.False(tree != null && tree.IsStanding);
                Assert.True(Ground("resource_wood") > 0);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheFoundersCampFeedsItselfAndTheDaysRollOn()
        {
            // newGame: true starts a fresh campaign, so the founding camp is active instead of a
            // saved village.
            using (GameSession session = Village(newGame: true))
            {
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                Assert.True(SettlementFoundingCamp.Active);
                Assert.Equal(12, SettlementSceneIndex.Residents.Count);
                Assert.Equal(3, VillageHouseholds.All.Count);
                var logistics = Find<VillageLogisticsService2D>();
                int rations = logistics.Piles.Where(p => p.Item == Item("ration_dried_meat")).Sum(p => p.Quantity);
                Assert.True(rations > 0);

                // A morning at four times the speed: the carers fetch water and rations, people forage and eat.
                session.Run("key Digit3", "frames 360");
                // The ration piles must have shrunk, the day's food counter must be above zero and
                // at least one household must hold water.
                Assert.True(logistics.Piles.Where(p => p.Item == Item("ration_dried_meat")).Sum(p => p.Quantity) < rations);
                Assert.True(CampaignSession.Settlement.lastFoodConsumed > 0);
                Assert.Contains(VillageHouseholds.All, h => h.supplies.water > 0);

                int day = CampaignSession.Settlement.day;
                string season = SettlementSeasons.Label(CampaignSession.Settlement, day);
                // Two T presses advance two days, and upkeep must have run through the second.
                session.Run("key T", "frames 2", "key T", "frames 2");
                Assert.Equal(day + 2, CampaignSession.Settlement.day);
                Assert.Equal(day + 2, CampaignSession.Settlement.lastUpkeepDay);
                // The season label computed for the new day must differ from the one for the
                // starting day.
                Assert.NotEqual(season, SettlementSeasons.Label(CampaignSession.Settlement, CampaignSession.Settlement.day));
                // All twelve founders are still living after two days.
                Assert.Equal(12, CampaignSession.State.villagePopulation.residents.Count(VillagePopulation.IsLiving));
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void AVillageSavedToASlotLoadsBackTheSame()
        {
            using (GameSession session = Village())
            {
                var stock = Find<ItemInventory2D>();
                // This local Village shadows the session helper and builds a snapshot of the day,
                // each building's id and anchor, the resident ids and three stock counts; the
                // lists are sorted so scene order doesn't change the string.
                string Village() => string.Join(" | ", Find<SettlementClock2D>().CurrentDay,
                    string.Join(",", SettlementSceneIndex.Buildings.Select(b => b.InstanceId + "@" + b.Anchor).OrderBy(x => x)),
                    string.Join(",", SettlementSceneIndex.Residents.Select(r => r.ResidentId).OrderBy(x => x)),
                    string.Join(",", new[] { "resource_wood", "resource_stone", "seed_carrot" }.Select(i => stock.GetCount(Item(i)))));
                session.Run("key T", "frames 2");
                string saved = Village();
                string[] screen = Lines(session.Run("key Escape", "frames 2", "click " + T("save.current_game"), "frames 2",
                    "click " + GameLocalization.Format("library.save_target", 1), "frames 2", "screen"));
                // The screen must confirm the save to slot 1.
                Assert.Contains(GameLocalization.Format("save.saved", 1), screen);

                // Closes the library, resumes, skips a day and adds five wood so the live village
                // no longer matches the snapshot.
                session.Run("click " + T("library.close"), "frames 2", "click " + T("menu.continue"), "frames 2", "key T", "frames 2");
                Find<ItemInventory2D>().TryAdd(Item("resource_wood"), 5);
                Assert.NotEqual(saved, Village());
                session.Run("key Escape", "frames 2", "click " + T("start_menu.load_game"), "frames 2",
                    "click " + GameLocalization.Format("save.manual_slot", 1), "frames 1");
                session.Run(Press("Load Library Save"), "frames 2");
                session.Run(Press("Load Library Save"), "frames 5");
                // The load replaced the scene, so the store inventory is found again before the
                // snapshot is compared.
                stock = Find<ItemInventory2D>();
                Assert.Equal(saved, Village());
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void LeavingForTheTitleOrQuittingAutosavesAndContinueResumesTheVillage()
        {
            using (GameSession session = Village())
            {
                session.Run("key T", "frames 2");
                int day = CampaignSession.Settlement.day;
                // Leaving for the title must end on the StartMenu scene with a valid slot 0, which
                // Continue below reads.
                session.Run("key Escape", "frames 2", "click " + T("menu.home"), "frames 2", "click " + T("menu.home"), "frames 3");
                Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
                Assert.True(CampaignSaveController.InspectSlot(0).IsValid);
                session.Run("click " + T("menu.continue"), "frames 5");
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                // Continue must resume on the same day that was left.
                Assert.Equal(day, Find<SettlementClock2D>().CurrentDay);

                // Quitting from the pause menu saves the village once more and ends the game.
                session.Run("key T", "frames 2", "key Escape", "frames 2",
                    "click " + T("start_menu.quit"), "frames 2", "click " + T("start_menu.quit"), "frames 1");
                Assert.True(PlayerLoopHost.QuitRequested);
                // One more T before quitting, so slot 0 holds the next day, proving the quit wrote
                // a fresh save.
                Assert.Equal(day + 1, CampaignSaveController.InspectSlot(0).Metadata.currentDay);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void ThePauseMenuWaitsWhileAWorkOrderToolIsArmed()
        {
            using (GameSession session = Village())
            {
                session.Run("click " + T("cards.manage"), "frames 12", "click " + T("dock.orders"), "frames 12",
                    "click " + T("commander.order.mine"), "frames 2");
                var commander = Find<CommanderController2D>();
                Assert.Equal(CommanderResourceDesignationMode.Mine, commander.ResourceDesignationMode);
                // With a tool armed, Escape only clears the tool and leaves the pause menu closed.
                session.Run("key Escape", "frames 2");
                Assert.False(CampaignPauseMenu.IsOpen);
                Assert.Equal(CommanderResourceDesignationMode.None, commander.ResourceDesignationMode);
                // The next presses close the card menu, then open the pause menu.
                for (int press = 0; press < 3 && !CampaignPauseMenu.IsOpen; press++) session.Run("key Escape", "frames 2");
                // At most three further presses must reach the pause menu.
                Assert.True(CampaignPauseMenu.IsOpen);
            }
        }
    }
}
