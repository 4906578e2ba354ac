using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Siege;
using TopDownActionRPG.World;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // The battles and the cottage interior, played from the village: the cottage door both ways, an orc-camp
    // expedition and a bandit-camp clearing, each back in the village with its result; and the rules of a won
    // camp that the expedition's return rests on.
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

        [Fact]
        public void ASquadSentAgainstAnOrcCampWithdrawsAndComesHomeWithItsResult()
        {
            StartVillage();
            List<string> squad = RaiseCompany();
            foreach (string unitId in squad) Assert.True(CampaignSession.ToggleExpeditionSelection(unitId));
            OrcCampDefinition camp = UnityEngine.Object.FindAnyObjectByType<ExpeditionService>().GetCamp(0);
            // What the service does when the table's departure passes its checks (a new village is refused
            // for its homeless founders): the village is captured, the expedition recorded and the battle loaded.
            UnityEngine.Object.FindAnyObjectByType<SettlementStateCoordinator>().Capture();
            PendingExpeditionState pending = CampaignSession.BeginPendingExpedition(camp.CampId, "SettlementSandbox", camp.DurationDays, camp.TerrainSeed);
            ExpeditionRunContext.Begin(camp, "SettlementSandbox", pending.randomSeed);
            SceneManager.LoadScene("TeamCombatSandbox");

            Assert.Contains("Allies 4 / Enemies 6", WaitFor("Turn battle", 300));
            string result = session.Run("click Withdraw", "frames 2", "screen");
            Assert.Contains("Expedition failed", result);
            Assert.Contains("Survivors 4/4", result);

            session.Run("click Return to the village", "frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.Null(CampaignSession.State.pendingExpedition);
            Assert.Equal(1, CampaignSession.State.expeditionDefeats);
            Assert.Equal(CampProgressStatus.Available, CampaignSession.GetCampStatus(camp));
            Assert.All(squad, unitId => Assert.False(CampaignSession.State.FindUnit(unitId).inLocalCombat));
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void APartyThatEntersTheBanditCampBeatsItsGarrisonAndMarchesHome()
        {
            StartVillage();
            List<string> party = RaiseCompany();
            // The village's own pending autosave is written before the party leaves it.
            session.Run("frames 60");
            CampaignState state = CampaignSession.State;
            state.worldMap.EnsureInitialized(state.campaignId);
            BanditThreatRules.Ensure(state.worldMap, BanditThreatSettingsAsset.Rules);
            BanditCampState camp = state.worldMap.banditCamp;
            // The party has marched out against the camp and arrived, as a clearing sent from the world map or
            // the military panel leaves it; the world map's Enter button then takes it into the camp.
            PendingExpeditionState pending = CampaignSession.BeginPendingExpedition(camp.id, "SettlementSandbox", 0, camp.seed, party);
            camp.clearing = new BanditClearingState
            {
                id = pending.expeditionId, phase = BanditClearingPhase.Arrived,
                journey = BanditClearingRules.Journey(pending.expeditionId, camp, 0, false)
            };
            Assert.True(UnityEngine.Object.FindAnyObjectByType<SettlementBanditRaidController2D>().EnterCamp());

            Assert.Contains("Allies 4 / Enemies 4", WaitFor("Turn battle", 300));
            session.Run("click Auto rounds", "click Speed");
            Assert.Contains("Defenders defeated: 4", WaitFor("Camp cleared", 4000));

            session.Run("click Return to village view", "frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.True(camp.cleared);
            Assert.Equal(0, camp.garrison);
            Assert.Equal(BanditClearingPhase.Returning, camp.clearing.phase);
            Assert.True(camp.clearing.survivors > 0);
            Assert.Contains("Camp expedition returning", session.Run("frames 30", "screen"));
            Assert.Equal(0, session.Exceptions);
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
            session.Run("frames 5", "click Begin", "frames 5");
        }

        // Four recruits of the company's recruit types, each issued the kit its recruitment pays for.
        private static List<string> RaiseCompany()
        {
            IReadOnlyList<CampaignUnitArchetypeDefinition> recruits = CampaignSession.GetRecruitDefinitions();
            var company = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                Assert.True(CampaignSession.TryRecruitUnit(recruits[i % recruits.Count], out CampaignUnitState unit));
                CampaignEquipmentService.ApplyRecruitmentEquipment(unit, CampaignEquipmentService.GetRecruitmentRequirements(unit.archetypeId));
                company.Add(unit.unitId);
            }
            return company;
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
