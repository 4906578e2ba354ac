using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Siege;
using UnityEngine;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // Jobs 4, 5 and 8 in the village as the player plays them: the lord's edicts and court, the world events
    // inbox, and the village's defence against a scheduled siege and a bandit raid.
    public class LordshipEventsDefenceTests
    {
        private static string T(string key) => GameLocalization.Get(key);

        private static string[] Lines(string screen) => screen.Split('\n', StringSplitOptions.TrimEntries);

        private static TObject Find<TObject>() where TObject : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<TObject>();

        private static ItemDefinition Item(string itemId) => Resources.Load<ItemDefinition>("Items/" + itemId);

        // The village started on its own with the guide's opening card answered, once its battle controller
        // has readied its fighters.
        private static GameSession Village()
        {
            var session = new GameSession("SettlementSandbox");
            session.Run("frames 3", "click " + T("guide.start"), "frames 2", "click " + T("guide.dismiss"), "frames 2");
            for (int i = 0; i < 60 && SettlementMeleeController2D.Active?.IsReady != true; i++) session.Run("frames 5");
            return session;
        }

        // A garrison of sword-armed regulars drawn from the village's eligible residents, as the draft makes them.
        private static void Garrison(int soldiers)
        {
            var definition = CampaignSession.GetUnitDefinition("ally_soldier");
            for (int i = 0; i < soldiers; i++)
            {
                VillageResidentState person = VillagePopulation.Living.First(r => VillageMilitaryService.Eligible(r));
                Assert.True(VillageMilitaryService.TryCreateUnit(person, definition, true, out CampaignUnitState unit));
                CampaignEquipmentService.ApplyRecruitmentEquipment(unit, new[] { new ItemAmount(Item("equipment_sword_basic"), 1) });
            }
        }

        // The orcs' answer to a cleared camp: an assault on the village the next day. The day comes, and the
        // orcs' envoy speaks his demand; what shows once he is heard is returned.
        private static string[] SiegeArrives(GameSession session)
        {
            SiegeCampaignState siege = CampaignSession.State.siege;
            siege.pendingRetaliationTier = 1;
            siege.deepestClearedTier = 1;
            siege.nextSiegeDay = CampaignSession.Settlement.day + 1;
            string[] screen = Lines(session.Run("key T", "frames 5", "screen"));
            for (int line = 0; line < 6 && screen.Contains(T("story.continue")); line++)
                screen = Lines(session.Run("click " + T("story.continue"), "frames 5", "screen"));
            return screen;
        }

        [Fact]
        public void TheSiegeComesOnItsDayAndIsBoughtOffWithTheFoodOrFoughtByTheGarrison()
        {
            using (GameSession session = Village())
            {
                var siege = Find<SettlementSiegeController2D>();
                ItemInventory2D stock = Find<VillageWorkBoard2D>().Stockpile;
                Garrison(3);
                stock.TryAdd(Item("ration_dried_meat"), 14);

                // The lord may hand over the food or defend.
                string[] screen = SiegeArrives(session);
                Assert.Equal(SettlementSiegeControllerPhase.Preparation, siege.Phase);
                Assert.Contains(GameLocalization.Format("siege.preparation_title", CampaignSession.Settlement.day), screen);
                int food = TopDownActionRPG.Food.FoodInventoryService.GetTotalFood(stock);
                Assert.Contains(GameLocalization.Format("siege.tribute_explanation", food, 10), screen);
                screen = Lines(session.Run("click " + T("siege.pay_all_food"), "frames 2", "screen"));
                Assert.Contains(GameLocalization.Format("siege.tribute_result", food), screen);
                Assert.Equal(0, TopDownActionRPG.Food.FoodInventoryService.GetTotalFood(stock));
                Assert.True(CampaignSession.State.siege.tributePaid);
                session.Run("click " + T("siege.return_village"), "frames 2");
                Assert.Equal(SettlementSiegeControllerPhase.Idle, siege.Phase);

                // The next assault is met by the garrison: it forms up, fights in turns, and its withdrawal
                // is recorded as the siege's defeat.
                SiegeArrives(session);
                session.Run("click " + T("siege.begin_defense"), "frames 5");
                Assert.Equal(SettlementSiegeControllerPhase.Battle, siege.Phase);
                var melee = SettlementMeleeController2D.Active;
                Assert.True(melee.State.fromSiege && melee.State.preparing);
                Assert.Equal(3, melee.Count(0));
                session.Run("click " + T("turn.begin_now"), "frames 2");
                Assert.True(melee.IsTurnBased);
                session.Run("click " + T("turn.next"), "frames 2");
                for (int i = 0; i < 20 && melee.Turns.ActionsExecuted < 2; i++) session.Run("frames 10");
                Assert.True(melee.Turns.ActionsExecuted >= 2);
                screen = Lines(session.Run("click " + T("melee.retreat"), "frames 2", "screen"));
                Assert.Equal(SettlementSiegeControllerPhase.Result, siege.Phase);
                Assert.Contains(T("siege.result_defeat"), screen);
                Assert.Equal(1, CampaignSession.State.siege.defeats);
                Assert.False(CampaignSession.State.siege.inProgress);
                session.Run("click " + T("siege.return_village"), "frames 2");
                Assert.Equal(SettlementSiegeControllerPhase.Idle, siege.Phase);
                Assert.All(CampaignSession.Roster, unit => Assert.False(unit.inLocalCombat));
                Assert.Equal(0, session.Exceptions);
            }
        }
    }
}
