using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Siege;
using TopDownActionRPG.WorldEvents;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // Jobs 4, 5 and 8 in the village as the player plays them: the lord's edicts and court, the world events
    // inbox, and the village's defence against a scheduled siege and a bandit raid.
    public class LordshipEventsDefenceTests
    {

        // No line on the screen is a text key of the given kind shown raw.
        private static void NoRawKeys(string[] screen, params string[] prefixes)
            => Assert.DoesNotContain(screen, line => prefixes.Any(prefix => line.StartsWith(prefix, StringComparison.Ordinal)));

        // The village started on its own with the guide's opening card answered, and, for a battle, once its
        // battle controller has readied its fighters.
        private static GameSession Village(bool battle = false)
        {
            var session = new GameSession("SettlementSandbox");
            session.Run("frames 3", "click " + T("guide.start"), "frames 2", "click " + T("guide.dismiss"), "frames 2");
            for (int i = 0; i < 60 && battle && SettlementMeleeController2D.Active?.IsReady != true; i++) session.Run("frames 5");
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
        public void ACourtCaseArisesAndIsJudgedAndAnEdictIsEnactedForTheNextDay()
        {
            using (GameSession session = Village())
            {
                // A campaign whose seed brings the village's first dispute to court on the second day.
                int day = CampaignSession.Settlement.day;
                CampaignSession.State.campaignId = Enumerable.Range(0, 400).Select(n => "court-" + n)
                    .First(id => LordshipRules.Hash(id + ":court:" + (day + 1)) / 4294967296.0 < LordshipRules.CaseChance(LordshipService.State));
                var work = Find<VillageWorkEfficiencyService2D>();
                int workdayEnd = work.WorkdayEndHour;

                session.Run("key T", "frames 45");
                CourtCaseState dispute = LordshipService.State.Pending;
                Assert.NotNull(dispute);
                string[] screen = Lines(session.Run("click " + T("lordship.new_case"), "frames 3", "screen"));
                Assert.True(LordshipPanel2D.IsOpen);
                Assert.Contains(T(dispute.titleKey), screen);
                Assert.Contains(screen, line => line.Contains(dispute.partyAName));
                NoRawKeys(screen, "lordship.");

                // Asking both households to compromise costs no food: both grumble, the two families draw closer.
                CaseChoiceDefinition mediate = dispute.choices.First(c => c.id == "mediate");
                screen = Lines(session.Run("click " + T(mediate.nameKey), "frames 2", "screen"));
                Assert.Contains(T("lordship.resolved"), screen);
                Assert.False(dispute.Pending);
                Assert.Equal("mediate", dispute.choiceId);
                Assert.Equal(mediate.relation, LordshipService.Relationship(dispute.partyA, dispute.partyB));
                Assert.Contains(VillageMood.Get(dispute.partyA).events, e => e.kind == TopDownActionRPG.Settlement.Mood.MoodEventKind.Judgment);

                // Overtime, enacted today, keeps the village at work two hours longer from tomorrow.
                session.Run("click " + T("lordship.laws"), "frames 2");
                screen = Lines(session.Run(Press("Enact work_overtime"), "frames 2", "screen"));
                Assert.Contains(T("lordship.queued"), screen);
                Assert.Contains(screen, line => line.Contains(GameLocalization.Format("lordship.pending", day + 2)));
                NoRawKeys(screen, "lordship.");
                Assert.Equal(workdayEnd, work.WorkdayEndHour);
                session.Run("click " + T("research.close"), "frames 2", "key T", "frames 5");
                Assert.Equal("work_overtime", LordshipService.Law("work").id);
                Assert.Equal(workdayEnd + 2, work.WorkdayEndHour);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [RetryFact]
        public void TheEventsInboxReceivesRequestsAsDaysPassAndAnsweringThemTakesEffect()
        {
            using (GameSession session = Village())
            {
                // Days pass until a neighbour's caravan sets out with an order for the village.
                WorldEventInboxState inbox = CampaignSession.State.worldEvents;
                for (int day = 0; day < 12 && inbox.events.Count == 0; day++) session.Run("key T", "frames 20");
                WorldEventState order = Assert.Single(inbox.events);
                Assert.Equal(WorldEventKind.TradeRequest, order.kind);
                Assert.Equal(WorldEventStatus.Offered, order.status);

                // The caravan reaches the village and opens its stall, and its settlement's council sends a
                // request with it.
                session.Run("key Digit3", "frames 1");
                for (int i = 0; i < 100 && inbox.events.Count < 2; i++) session.Run("frames 20");
                WorldEventState request = inbox.events.Single(e => e.diplomacy != null);
                Assert.Equal(WorldEventStatus.Offered, request.status);
                int coins = CampaignSession.State.trade.coins;

                // The lord reads each in the inbox from the village affairs cards and takes it on.
                session.Run("key Digit1", "click " + T("cards.manage"), "frames 12", "click " + T("cards.admin"), "frames 12");
                for (int row = 0; row < 2; row++)
                {
                    session.Run("click " + T("dock.events"), "frames 3");
                    Assert.True(WorldEventInbox2D.IsOpen);
                    string[] card = Lines(session.Run(Press("World Event Row " + row), "frames 3", "screen"));
                    WorldEventState entry = WorldEventInbox.Find(inbox, WorldEventInbox2D.Active.SelectedId);
                    Assert.Contains(WorldEventInbox2D.Source(entry), card);
                    NoRawKeys(card, "events.", "diplomacy.", "trade.");
                    session.Run(Press("World Event Primary"), "frames 3");
                    Assert.Equal(WorldEventStatus.Accepted, entry.status);
                    session.Run(Press("Close World Events"), "frames 3");
                }
                Assert.Equal(order.id, CampaignSession.State.trade.activeOrder.receiptId);
                Assert.Equal(coins - request.diplomacy.deposit, CampaignSession.State.trade.coins);
                Assert.Equal(request.diplomacy.deposit > 0, request.diplomacy.depositHeld);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheSiegeIsBoughtOffOrFoughtByTheGarrisonAndABanditRaidIsFoughtTheSameWay()
        {
            using (GameSession session = Village(battle: true))
            {
                var siege = Find<SettlementSiegeController2D>();
                var melee = SettlementMeleeController2D.Active;
                ItemInventory2D stock = Find<VillageWorkBoard2D>().Stockpile;
                Garrison(3);
                stock.TryAdd(Item("ration_dried_meat"), 14);

                // The lord may hand over the food or defend.
                string[] screen = SiegeArrives(session);
                Assert.Equal(SettlementSiegeControllerPhase.Preparation, siege.Phase);
                Assert.Contains(GameLocalization.Format("siege.preparation_title", CampaignSession.Settlement.day), screen);
                int food = TopDownActionRPG.Food.FoodInventoryService.GetTotalFood(stock);
                Assert.Contains(GameLocalization.Format("siege.tribute_explanation", food, 10), screen);
                NoRawKeys(screen, "siege.");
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
                Assert.True(melee.State.fromSiege && melee.State.preparing);
                Assert.Equal(3, melee.Count(0));
                Fight(session, melee);
                screen = Lines(session.Run("click " + T("melee.retreat"), "frames 2", "screen"));
                Assert.Equal(SettlementSiegeControllerPhase.Result, siege.Phase);
                Assert.Contains(T("siege.result_defeat"), screen);
                NoRawKeys(screen, "siege.", "melee.", "turn.");
                Assert.Equal(1, CampaignSession.State.siege.defeats);
                Assert.False(CampaignSession.State.siege.inProgress);
                session.Run("click " + T("siege.return_village"), "frames 2");
                Assert.Equal(SettlementSiegeControllerPhase.Idle, siege.Phase);
                Assert.All(CampaignSession.Roster, unit => Assert.False(unit.inLocalCombat));

                // The garrison is mustered from the military page: each man fetches his gear at the storehouse
                // and joins, a right-click sends them where the lord points, and they are stood down there.
                session.Run("key Digit3", "frames 1", "click " + T("cards.manage"), "frames 12", "click " + T("dock.military"), "frames 5",
                    "click " + T("troop.muster"), "frames 5");
                Assert.True(melee.State.active && melee.State.commandOnly);
                for (int i = 0; i < 80 && melee.State.mobilizingUnitIds.Count > 0; i++) session.Run("frames 10");
                Assert.Equal(3, melee.Count(0));
                Vector2 post = melee.State.rallyPoint + Vector2.left * 2f;
                Vector3 screenPoint = Camera.main.WorldToScreenPoint(post);
                session.Run($"mouse {screenPoint.x:0} {screenPoint.y:0}", "hold rightButton", "frames 1", "release rightButton", "frames 2");
                Assert.All(melee.Director.Agents.Where(a => a.State.team == 0), a => Assert.True(
                    a.State.order == SettlementMeleeOrder.Move && Vector2.Distance(a.State.destination, post) < 2.5f));
                session.Run("frames 30", "click " + T("troop.disband"), "frames 2");
                Assert.False(melee.State.active);
                Assert.All(CampaignSession.Roster, unit => Assert.False(unit.inLocalCombat));

                // With the village quiet again the forest bandits make ready, march a day and fall on the
                // village; the mustered garrison meets them the same way.
                BanditCampState camp = null;
                for (int day = 0; day < 4 && melee.State.raiding != true; day++)
                {
                    session.Run("frames 40", "key T", "frames 40");
                    camp = CampaignSession.State.worldMap.banditCamp;
                    }
                Assert.Equal(BanditRaidPhase.Fighting, camp.raid.phase);
                Assert.True(melee.State.raiding && melee.State.preparing);
                Assert.Equal(camp.raid.members, melee.Count(1));
                Fight(session, melee);
                screen = Lines(session.Run("click " + T("melee.retreat"), "frames 15", "screen"));
                Assert.False(melee.IsRunning);
                Assert.Equal(BanditRaidPhase.Resolved, camp.raid.phase);
                Assert.False(camp.raid.victory);
                Assert.Contains(GameLocalization.Format("bandit.result", camp.raid.casualties, camp.raid.goodsLost), screen);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheDaysRationsAreCookedAsTheHomeRecipeTheyMake()
        {
            string Dish(params (string item, int amount)[] paid)
                => LordshipRules.Recognize(LordshipContent.Catalog, paid.Select(p => new CookingIngredient(p.item, p.amount)))?.id;
            Assert.Equal("meat", Dish(("food_mutton", 1), ("ration_dried_meat", 2), ("produce_carrot", 1)));
            Assert.Equal("milk", Dish(("food_milk", 1), ("produce_pumpkin", 2), ("food_berries", 1)));
            Assert.Equal("garden", Dish(("produce_carrot", 2), ("produce_cabbage", 2)));
            Assert.Equal("root", Dish(("produce_pumpkin", 2), ("ration_dried_vegetables", 2)));
            Assert.Null(Dish(("ration_dried_vegetables", 3), ("food_cheese", 1)));
            Assert.Equal(3, HouseholdCooking.Recipe("meat").quality);
        }

        [Fact]
        public void AnEdictHoldsForItsMinimumTermAndACaseMustKeepAChoiceThatCostsNothing()
        {
            LordshipCatalog catalog = LordshipContent.Catalog;
            var lordship = new LordshipState();
            LordshipRules.Normalize(lordship, catalog, 1);
            Assert.True(LordshipRules.Queue(lordship, catalog, "work_overtime", 1));
            LordshipRules.AdvancePolicies(lordship, catalog, 2);
            Assert.Equal("work_overtime", LordshipRules.Active(lordship, catalog, "work").id);
            Assert.Equal("lordship.locked", LordshipRules.CanQueue(lordship, catalog, "work_standard", 4));
            Assert.Null(LordshipRules.CanQueue(lordship, catalog, "work_standard", 5));

            LordshipCatalog edited = JsonUtility.FromJson<LordshipCatalog>(Resources.Load<TextAsset>("Settlement/LordshipCatalog").text);
            CaseDefinition dispute = edited.cases.First(c => c.id == "food");
            dispute.choices = dispute.choices.Where(c => c.foodA + c.foodB > 0).ToArray();
            Assert.Throws<ArgumentException>(() => LordshipRules.Validate(edited));
        }

        [Fact]
        public void TheWarlordsFinalAssaultTakesNoTribute()
        {
            CampaignSession.Reset();
            Assert.False(CampaignSession.CanPaySiegeTribute);
            SiegeCampaignState siege = CampaignSession.State.siege;
            siege.pendingRetaliationTier = 2;
            siege.deepestClearedTier = 2;
            siege.finalSiegePending = true;
            siege.nextSiegeDay = 1;
            Assert.True(CampaignSession.BeginSiege(1));
            Assert.False(CampaignSession.CanPaySiegeTribute);
            Assert.False(CampaignSession.CommitSiegeTribute());
            siege.finalSiegePending = false;
            Assert.True(CampaignSession.CanPaySiegeTribute);
        }

        // Skips the forming up and fights the first turns of the battle.
        private static void Fight(GameSession session, SettlementMeleeController2D melee)
        {
            session.Run("click " + T("turn.begin_now"), "frames 2");
            Assert.True(melee.IsTurnBased);
            session.Run("click " + T("turn.next"), "frames 2");
            for (int i = 0; i < 20 && melee.Turns.ActionsExecuted < 2; i++) session.Run("frames 10");
            Assert.True(melee.Turns.ActionsExecuted >= 2);
        }
    }
}
