using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using TopDownActionRPG.World;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The battles and the cottage interior, played from the village: the cottage door both ways; an orc-camp
    // expedition sent from an expedition table the player builds, with soldiers enlisted and picked in the command
    // book; a bandit-camp clearing mustered in the military panel and sent from the world map; each back in the
    // village with its result; and the rules of a won camp that the expedition's return rests on.
    public class BattleTests : IDisposable
    {
        private GameSession session;

        public void Dispose()
        {
            session?.Dispose();
            ExpeditionRunContext.Clear();
        }

        [Fact]
        public void TheCottageDoorTakesThePlayerInsideAndBackOutToTheDoor()
        {
            StartVillage();
            Transform door = UnityEngine.Object.FindAnyObjectByType<SceneDoorInteraction2D>().transform;
            Walk(door.position);
            Assert.Contains("[E] Enter", session.Run("frames 2", "screen"));
            float minute = UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>().MinuteOfDay;

            session.Run("key E", "frames 3");
            Assert.Equal("SettlementCottageInterior", SceneManager.GetActiveScene().name);
            Assert.Equal((Vector2)GameObject.Find("InteriorEntrySpawn").transform.position, (Vector2)Player().position);
            Walk(UnityEngine.Object.FindAnyObjectByType<SceneDoorInteraction2D>().transform.position);
            Assert.Contains("[E] Leave", session.Run("frames 2", "screen"));

            session.Run("key E", "frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.True(Vector2.Distance(Player().position, door.position) < 1f, "the player is not back at the cottage door");
            // The village was kept as it was left: its clock goes on from the minute the player went in.
            Assert.True(UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>().MinuteOfDay >= minute);
            Assert.Equal(0, session.Exceptions);
        }

        [RetryFact]
        public void ASquadSentFromTheExpeditionTableClearsTheOrcCampAndBringsItsLootHome()
        {
            StartVillage();
            PlacedBuilding2D table = BuildExpeditionTable();
            // With no one fit to march the table's chart refuses to send anyone and says why.
            session.Run("key Digit1", "frames 1", ClickAt(table.transform.position), "frames 3");
            string refused = session.Run(Press("Depart Button"), "frames 2", "screen");
            Assert.Contains("Cannot depart", refused);
            Assert.Contains("No squad member is fit to deploy.", refused);
            Assert.Null(CampaignSession.State.pendingExpedition);
            session.Run("key Escape", "frames 2");
            StockKits();
            // On the Troops page of the command book (Manage, Domain, Journal) three soldiers are enlisted; they
            // fetch their kits at the storehouse, then the book, opened again, takes them into the expedition squad.
            session.Run("click Manage", "frames 12", "click Domain", "frames 12", "click Journal", "frames 40");
            session.Run(Press("Tab Click Area 2 - 部队"), "frames 60");
            for (int i = 0; i < 3; i++) session.Run(Press("Enlist Soldier"), "frames 2");
            session.Run("key Escape", "frames 30");
            GameSession.Click(session, GameObject.Find("Simulation Speed4").GetComponent<UnityEngine.UI.Button>());
            for (int frames = 0; frames < 1200 && !CampaignSession.Roster.All(unit => unit.CanDeploy); frames += 20) session.Run("frames 20");
            List<string> squad = CampaignSession.Roster.Select(unit => unit.unitId).ToList();
            Assert.Equal(3, squad.Count);
            Assert.All(squad, unitId => Assert.True(CampaignSession.State.FindUnit(unitId).CanDeploy, "a recruit is still fetching his kit"));
            session.Run("click Journal", "frames 40");
            for (int i = 0; i < 3; i++) session.Run(Drag("Reserve Member Row 1", "Expedition Squad Drop Area"));
            session.Run("key Escape", "frames 30");
            Assert.All(squad, unitId => Assert.True(CampaignSession.IsInExpeditionSquad(unitId)));
            ItemInventory2D store = GameObject.Find("Player").GetComponent<ItemInventory2D>();
            int wood = store.GetCount(Resources.Load<ItemDefinition>("Items/resource_wood"));

            // A click on the table opens its camp chart; the first camp is chosen on the map and the squad departs.
            session.Run("key Digit1", "frames 1", ClickAt(table.transform.position), "frames 3");
            string chart = session.Run(Press("Camp Marker 1"), "frames 2", "screen");
            Assert.Contains("Expedition squad 3/4", chart);
            Assert.Contains($"1 day(s) away, back on day {CampaignSession.Settlement.day + 1}.", chart);
            // The squad gathers at the table's rally point, then marches off to the camp's battle.
            session.Run(Press("Depart Button"), "frames 2");
            Assert.True(UnityEngine.Object.FindAnyObjectByType<VillageExpeditionDepartureSequence2D>().IsDepartureInProgress);
            OrcCampDefinition camp = UnityEngine.Object.FindAnyObjectByType<ExpeditionService>().GetCamp(0);
            Assert.Contains("Allies 3 / Enemies 6", WaitFor("Turn battle", 600));
            Assert.Equal(camp.CampId, CampaignSession.State.pendingExpedition.campId);
            session.Run("click Auto rounds", "click Speed");
            string result = WaitFor("Return to the village", 6000);
            Assert.Contains("Camp cleared", result);

            session.Run("click Return to the village", "frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.Null(CampaignSession.State.pendingExpedition);
            Assert.Equal(1, CampaignSession.State.expeditionVictories);
            Assert.Equal(CampProgressStatus.Cleared, CampaignSession.GetCampStatus(camp));
            store = GameObject.Find("Player").GetComponent<ItemInventory2D>();
            Assert.True(store.GetCount(Resources.Load<ItemDefinition>("Items/resource_wood")) > wood, "the camp's wood did not reach the store");
            // The fallen are gone from the roster; the survivors are home.
            int survivors = squad.Count(unitId => CampaignSession.State.FindUnit(unitId) != null);
            Assert.Contains($"Survivors {survivors}/3", result);
            Assert.All(squad.Where(unitId => CampaignSession.State.FindUnit(unitId) != null),
                unitId => Assert.False(CampaignSession.State.FindUnit(unitId).inLocalCombat));
            Assert.Equal(0, session.Exceptions);
        }

        [RetryFact]
        public void APartyMusteredAndSentFromTheWorldMapClearsTheBanditCampAndMarchesHome()
        {
            StartVillage();
            StockKits();
            // Three residents registered as reserves in the military panel (Manage, Combat) and mustered.
            session.Run("click Manage", "frames 15", "click Combat", "frames 15");
            for (int i = 0; i < 3; i++) session.Run("click Add reserve", "frames 2");
            session.Run("click Muster troops", "frames 2");
            GameSession.Click(session, GameObject.Find("Simulation Speed4").GetComponent<UnityEngine.UI.Button>());

            // On the world map the player picks the bandit camp; while the troops still fetch their kits it refuses
            // the clearing and says why, and once all are ready it sends the mustered party against the camp.
            session.Run("key M", "frames 40");
            string refused = session.Run(Press("Bandit camp"), "frames 2", "screen");
            Assert.Contains("Muster troops in Combat and wait for equipment collection.", refused);
            Assert.False(GameObject.Find("Clear bandit camp").GetComponent<UnityEngine.UI.Button>().interactable);
            WaitFor("3 ready · 0 collecting", 1200);
            session.Run("click March to clear camp", "frames 2");
            BanditCampState camp = CampaignSession.State.worldMap.banditCamp;
            Assert.Equal(BanditClearingPhase.Departing, camp.clearing.phase);
            WaitFor("Camp expedition marching", 1800);
            // A day's march: the next-day key twice brings the party to the camp; its notice opens the map there.
            session.Run("key T", "frames 30", "key T", "frames 30");
            WaitFor("Troops at camp", 300);
            session.Run("click Troops at camp", "frames 40", "click Enter camp battle", "frames 3");

            Assert.Contains("Allies 3 / Enemies 4", WaitFor("Turn battle", 300));
            session.Run("click Auto rounds", "click Speed");
            Assert.Contains("Defenders defeated: 4", WaitFor("Camp cleared", 4000));
            session.Run("click Return to village view", "frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            camp = CampaignSession.State.worldMap.banditCamp;
            Assert.True(camp.cleared);
            Assert.Equal(0, camp.garrison);
            Assert.Equal(BanditClearingPhase.Returning, camp.clearing.phase);
            int survivors = camp.clearing.survivors;
            Assert.InRange(survivors, 1, 3);
            Assert.Contains("Camp expedition returning", session.Run("frames 30", "screen"));

            // The march home takes another day; then the party is back and the expedition over.
            session.Run("key T", "frames 30", "key T", "frames 30");
            for (int frames = 0; frames < 300 && camp.clearing.phase != BanditClearingPhase.Completed; frames += 20) session.Run("frames 20");
            Assert.Equal(BanditClearingPhase.Completed, camp.clearing.phase);
            Assert.Null(CampaignSession.State.pendingExpedition);
            Assert.Equal(survivors, CampaignSession.Roster.Count);
            Assert.All(CampaignSession.Roster, unit => Assert.False(unit.inLocalCombat));
            Assert.Equal(0, session.Exceptions);
        }

        [RetryFact]
        public void APartyLostToTheLastManAtTheBanditCampLeavesTheVillageFreeToMarchAgain()
        {
            StartVillage();
            StockKits("equipment_spear_basic");
            MarchOneSpearman();
            WaitFor("Camp expedition marching", 1200);
            session.Run("key T", "frames 30", "key T", "frames 30");
            WaitFor("Troops at camp", 300);
            session.Run("click Troops at camp", "frames 40", "click Enter camp battle", "frames 3");
            WaitFor("Turn battle", 300);
            // Entering the camp battle autosaves once the camp's scene has loaded.
            session.Run("frames 60");
            Assert.Equal("BanditCamp", CampaignSaveController.InspectSlot(CampaignSaveRepository.AutosaveSlot).Metadata.sceneName);
            session.Run("click Auto rounds", "click Speed");
            WaitFor("No troops survived", 4000);
            session.Run("click Return to village view", "frames 30");

            // The lost expedition is over: a new spearman mustered in the military panel marches on the camp again.
            Assert.Null(CampaignSession.State.pendingExpedition);
            MarchOneSpearman();
            Assert.Equal(BanditClearingPhase.Departing, CampaignSession.State.worldMap.banditCamp.clearing.phase);
            Assert.Equal(0, session.Exceptions);
        }

        // A soldier whose feet end a step just inside a tree's blocked cell (the walkability sample 0.06 above them
        // in it, nothing touching him) walks on to the border, and the party departs.
        [Fact]
        public void ASoldierWhoseStepEndsOnTheEdgeOfATreesBlockedCellWalksOnToTheBorder()
        {
            StartVillage();
            StockKits("equipment_spear_basic");
            MarchOneSpearman();
            var grid = Find<DynamicNavigationGrid2D>();
            Vector2 feet = new Vector2(55.01f, 22.93f);
            Assert.True(grid.TryWorldToIndex(feet + Vector2.up * 0.06f, out int cell) && !grid.IsWalkable(cell));
            Transform soldier = Find<SettlementMeleeController2D>().Director.Agents.Single(a => a.State.team == SettlementMeleeTeam.Garrison).Fighter.transform;
            soldier.GetComponent<Rigidbody2D>().position = feet;
            soldier.position = feet;
            WaitFor("Camp expedition marching", 1200);
            Assert.Equal(BanditClearingPhase.Outbound, CampaignSession.State.worldMap.banditCamp.clearing.phase);
        }

        // One resident registered as a spearman in the military panel (Manage, Combat) and mustered, then, at the
        // fastest speed, sent from the bandit camp on the world map.
        private void MarchOneSpearman()
        {
            session.Run("click Manage", "frames 15", "click Combat", "frames 15", "click Sword/shield (switch)", "frames 2", "click Add reserve", "frames 2", "click Muster troops", "frames 2");
            GameSession.Click(session, GameObject.Find("Simulation Speed4").GetComponent<UnityEngine.UI.Button>());
            session.Run("key M", "frames 40");
            session.Run(Press("Bandit camp"), "frames 2");
            WaitFor("1 ready · 0 collecting", 1200);
            session.Run("click March to clear camp", "frames 2");
        }

        [Fact]
        public void AWonCampCountsOnceBringsItsVictoryLootHomeAndOpensTheNextCamp()
        {
            CampaignSession.Reset();
            CampaignSession.ConfigureUnitCatalog(Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"));
            CampaignSession.EnsureInitialized(Array.Empty<InitialItemStack>());
            OrcCampDefinition outpost = Resources.Load<OrcCampDefinition>("Expedition/Camps/RiverOutpost");
            OrcCampDefinition ashen = Resources.Load<OrcCampDefinition>("Expedition/Camps/AshenCamp");
            Assert.Equal(CampProgressStatus.Locked, CampaignSession.GetCampStatus(ashen));

            PendingExpeditionState pending = CampaignSession.BeginPendingExpedition(outpost.CampId, "SettlementSandbox", outpost.DurationDays, 7);
            Assert.Null(CampaignSession.BeginPendingExpedition(ashen.CampId, "SettlementSandbox", ashen.DurationDays, 7));
            ExpeditionRunContext.Begin(outpost, "SettlementSandbox", pending.randomSeed);
            List<ExpeditionUnitReport> reports = pending.squadUnitIds.Select(id => new ExpeditionUnitReport(id, true, 1f)).ToList();
            ExpeditionResult result = ExpeditionRunContext.CompleteBattle(TeamBattleOutcome.AlliesWon, reports.Count, reports.Count, 60f, reports);

            Assert.True(ExpeditionRunContext.CommitResult());
            Assert.False(CampaignSession.CommitExpedition(result));
            Assert.InRange(CampaignSession.State.GetItemCount("resource_wood"), 8, 12);
            Assert.Equal(CampProgressStatus.Cleared, CampaignSession.GetCampStatus(outpost));
            Assert.Equal(CampProgressStatus.Available, CampaignSession.GetCampStatus(ashen));
            Assert.Equal(1, CampaignSession.State.expeditionVictories);
        }

        private void StartVillage()
        {
            session = new GameSession("SettlementSandbox");
            session.Run("frames 5", "click Begin", "frames 2", "click End guide", "frames 60");
        }

        // Three builders from the work cards, then the expedition table chosen from the build palette (B, E turns
        // its page, a digit picks the slot) and set down beside the storehouse; the next-day key (T) sees it built.
        private PlacedBuilding2D BuildExpeditionTable()
        {
            session.Run("click Manage", "frames 15", "click Work", "frames 15");
            GameSession.Click(session, UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>().FindCard("role_Builder"));
            session.Run("frames 15", "click +", "frames 2", "click +", "frames 2", "click +", "frames 2", "click Close cards", "frames 15");
            var placement = UnityEngine.Object.FindAnyObjectByType<BuildingPlacementController2D>();
            int slot = placement.Definitions.ToList().FindIndex(definition => definition.BuildingId == "building_expedition_table");
            var keys = new List<string> { "key B", "frames 1" };
            for (int page = 0; page < slot / BuildingPlacementController2D.DefinitionsPerPalettePage; page++) keys.AddRange(new[] { "key E", "frames 1" });
            keys.AddRange(new[] { "key Digit" + (slot % BuildingPlacementController2D.DefinitionsPerPalettePage + 1) % 10, "frames 1" });
            session.Run(keys.ToArray());
            session.Run("mouse " + GameSession.Screen(new Vector2(45f, 30f)), "frames 2", ClickAt(new Vector2(45f, 30f)), "frames 2", "key Escape", "frames 2", "key T", "frames 3");
            PlacedBuilding2D table = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>()
                .Single(building => building.Definition.BuildingId == "building_expedition_table");
            for (int frames = 0; frames < 1200 && !table.IsOperational; frames += 20) session.Run("frames 20");
            Assert.True(table.IsOperational, "the builders did not raise the expedition table");
            return table;
        }

        // A click where the player sees the named UI rectangle.
        private static string Press(string name)
        {
            Vector2 point = ScreenPoint(name);
            return FormattableString.Invariant($"mouseclick {point.x} {point.y}");
        }

        // The left button held down on one named UI rectangle and let go over another.
        private static string[] Drag(string from, string to)
        {
            Vector2 a = ScreenPoint(from), b = ScreenPoint(to);
            return new[] { FormattableString.Invariant($"mouse {a.x} {a.y}"), "hold leftButton", "frames 1",
                FormattableString.Invariant($"mouse {b.x} {b.y}"), "frames 1", "release leftButton", "frames 2" };
        }

        private static Vector2 ScreenPoint(string name)
        {
            var rect = UnityEngine.Object.FindObjectsByType<RectTransform>().First(candidate => candidate.name == name);
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
        }

        // The recruits' kits would come from a smithy, which takes research and days, so the store is given them.
        private void StockKits(params string[] kits)
        {
            ItemInventory2D store = GameObject.Find("Player").GetComponent<ItemInventory2D>();
            foreach (string kit in kits.Length > 0 ? kits : new[] { "equipment_sword_basic", "equipment_shield_iron" })
                Assert.True(store.TryAdd(Resources.Load<ItemDefinition>("Items/" + kit), 3));
        }

        private string WaitFor(string text, int frames)
        {
            string screen = "";
            for (int waited = 0; waited < frames && !screen.Contains(text); waited += 20) screen = session.Run("frames 20", "screen");
            Assert.Contains(text, screen);
            return screen;
        }

        private static Transform Player() => GameObject.FindGameObjectWithTag("Player").transform;

        // Holds the arrow keys toward a point, one axis at a time, until the player stands on it.
        private void Walk(Vector2 target)
        {
            foreach ((string more, string less, Func<Vector2, float> axis) in new (string, string, Func<Vector2, float>)[]
                { ("D", "A", p => p.x), ("W", "S", p => p.y) })
            {
                float gap = axis(target) - axis(Player().position);
                if (Mathf.Abs(gap) < 0.15f) continue;
                string key = gap > 0f ? more : less;
                session.Run("hold " + key);
                for (int frame = 0; frame < 300 && Mathf.Abs(axis(target) - axis(Player().position)) > 0.15f
                    && Math.Sign(axis(target) - axis(Player().position)) == Math.Sign(gap); frame++) session.Run("frames 1");
                session.Run("release " + key, "frames 10");
            }
        }
    }
}
