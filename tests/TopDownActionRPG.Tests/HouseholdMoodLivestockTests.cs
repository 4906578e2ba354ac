using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Mood;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // Jobs 5 to 7 of the village's work panels, played from the commander's HUD in the SettlementSandbox village:
    // a home's household panel, a villager's mood panel, and the livestock pens' panels.
    public class HouseholdMoodLivestockTests
    {

        // A click where the player sees a label that starts with the text: the transfer panel draws each button's label
        // over it, not inside it.
        private static string PressLabel(string text)
        {
            var rect = UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>().First(t => t.isActiveAndEnabled && t.text.StartsWith(text, StringComparison.Ordinal)).rectTransform;
            Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
            return $"mouseclick {point.x:0} {point.y:0}";
        }

        // Pans the commander's view with the movement keys until the point is near its centre.
        private static void PanTo(GameSession session, Vector2 point)
        {
            var commander = Find<CommanderController2D>();
            for (int step = 0; step < 60; step++)
            {
                Vector2 away = point - commander.CameraPosition;
                if (Mathf.Abs(away.x) < 4f && Mathf.Abs(away.y) < 3f) break;
                string[] keys = new[] { away.x > 2f ? "D" : away.x < -2f ? "A" : null, away.y > 1.5f ? "W" : away.y < -1.5f ? "S" : null }.Where(k => k != null).ToArray();
                session.Run(keys.Select(k => "hold " + k).Append("frames 4").Concat(keys.Select(k => "release " + k)).ToArray());
            }
            session.Run("frames 1");
        }

        // Selects what stands at the world point and opens it with the selection card's action.
        private static string[] Open(Vector3 world) => new[] { ClickAt(world), "frames 2", "click " + T("commander.interact"), "frames 2" };

        private static VillagerBrain2D Worker(string residentId)
            => SettlementSceneIndex.FindResident(residentId).GetComponent<VillagerBrain2D>();

        [Fact]
        public void TheHouseholdPanelShowsSuppliesLevelAndRolesAndItsChangesHold()
        {
            using (GameSession session = Village())
            {
                PlacedBuilding2D home = SettlementSceneIndex.FindBuilding("founder_home_01");
                VillageHouseholdState household = VillageHouseholds.All.Single(h => h.homeBuildingInstanceId == home.InstanceId);
                var workforce = Find<VillageWorkforceManager2D>();
                string[] screen = Lines(session.Run(Open(home.transform.position).Append("screen").ToArray()));
                Assert.True(HouseholdPanel2D.IsOpen);
                Assert.Contains(T("living.title"), screen);
                Assert.Contains(PopulationText.Family(household, home.HousingCapacity).Split('\n')[0], screen);
                Assert.Contains(HouseholdLiving.Summary(household).Split('\n')[0], screen);
                Assert.Contains(T("manual.prepare_off"), screen);
                Assert.DoesNotContain(screen, line => line.Contains("research.close"));

                // The jobs tab lists the members; the first working member not keeping house is picked and made a
                // lumberjack. On the supplies tab, upgrade supplies are prepared.
                string member = household.memberIds.First(id => id != household.domesticResidentId && VillagePopulation.CanWork(Worker(id)));
                session.Run("click " + T("living.jobs_tab"), "frames 2");
                session.Run(Press("Household Member " + member), "frames 2");
                screen = Lines(session.Run(Press("Household Role Lumberjack"), "frames 2", "screen"));
                Assert.True(workforce.TryGetAssignedRole(Worker(member), out VillageLaborRole role) && role == VillageLaborRole.Lumberjack);
                Assert.Contains(PopulationText.ResidentName(member) + " · " + T("village.lumberjack"), screen);
                session.Run("click " + T("living.supply_tab"), "frames 2");
                session.Run(Press("Household Prepare Upgrade"), "frames 2");
                Assert.True(household.living.prepareUpgrade);

                // Closed, a day on and opened again, the panel shows both as they were left.
                session.Run("click " + T("research.close"), "frames 2");
                Assert.False(HouseholdPanel2D.IsOpen);
                session.Run("key T", "frames 2");
                screen = Lines(session.Run(Open(home.transform.position).Append("screen").ToArray()));
                Assert.Contains(T("manual.prepare_on"), screen);
                Assert.True(household.living.prepareUpgrade);
                screen = Lines(session.Run("click " + T("living.jobs_tab"), "frames 2", "screen"));
                Assert.Contains(PopulationText.ResidentName(member) + " · " + T("village.lumberjack"), screen);
                Assert.Equal("Lumberjack", CampaignSession.State.villagePopulation.residents.Single(r => r.residentId == member).laborRole);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheMoodPanelShowsAVillagersMoodAndCausesAsTheyChange()
        {
            using (GameSession session = Village())
            {
                VillageResident2D villager = SettlementSceneIndex.Residents.First(r => !VillagePopulation.IsChild(r.GetComponent<VillagerBrain2D>()));
                string[] MoodPanel()
                {
                    PanTo(session, villager.transform.position);
                    string[] lines = Lines(session.Run(ClickAt(villager.transform.position + Vector3.up * 0.5f), "frames 2", "click " + T("mood.title"), "frames 2", "screen"));
                    Assert.True(MoodPanel2D.IsOpen);
                    session.Run("click " + T("research.close"), "frames 2");
                    return lines;
                }

                string[] screen = MoodPanel();
                Assert.Contains(MoodText.Summary(villager.ResidentId), screen);
                Assert.Contains(T("mood.conditions_good"), screen);
                Assert.Contains(GameLocalization.Format("mood.work_streak", 0d), screen);
                Assert.Contains(T("mood.no_events"), screen);

                // At four times the speed the morning's work and the households' lunches follow; the panel of the first
                // grown villager to finish lunch shows it.
                session.Run("key Digit3", "frames 1");
                VillageResident2D Fed() => SettlementSceneIndex.Residents.FirstOrDefault(r => !VillagePopulation.IsChild(r.GetComponent<VillagerBrain2D>())
                    && VillageMood.Get(r.ResidentId).events.Any(e => e.kind == MoodEventKind.Meal));
                for (int i = 0; i < 60 && Fed() == null; i++) session.Run("frames 50");
                session.Run("key Space", "frames 2");
                villager = Fed();
                ResidentMoodState mood = VillageMood.Get(villager.ResidentId);
                PlacedBuilding2D home = SettlementSceneIndex.FindBuilding(VillageHouseholds.FindMember(villager.ResidentId).homeBuildingInstanceId);
                MoodEventRecord meal = mood.events.First(e => e.kind == MoodEventKind.Meal);
                screen = MoodPanel();
                Assert.Contains(MoodText.EventRow(meal, true).Split('\n')[0], screen);
                Assert.Contains(GameLocalization.Format("mood.expectation", meal.level), screen);
                Assert.True(mood.continuousWorkMinutes > 0);
                Assert.Contains(GameLocalization.Format("mood.work_streak", mood.continuousWorkMinutes / 60d), screen);
                Assert.Contains(MoodText.Summary(villager.ResidentId), screen);

                // The player demolishes the family's home; with no empty home left they are homeless, and as the
                // village works on the villager's mood falls below where it stood.
                double before = VillageMood.Value(villager.ResidentId);
                PanTo(session, home.transform.position);
                // Space also rolls the lord, and he takes up no tool until the roll ends.
                session.Run("key Space", "frames 40", "key N", "frames 1", "mouse " + ClickAt(home.transform.position).Substring("mouseclick ".Length), "frames 1",
                    ClickAt(home.transform.position), "frames 1", ClickAt(home.transform.position), "frames 3", "key Escape", "frames 2");
                Assert.True(home == null);
                session.Run("frames 300", "key Space", "frames 2");
                screen = MoodPanel();
                Assert.True(mood.conditions.HasFlag(MoodCondition.Homeless));
                Assert.Contains(screen, line => line.Split(" · ").Contains(T("mood.condition.Homeless")));
                Assert.True(VillageMood.Value(villager.ResidentId) < before);
                Assert.Contains(MoodText.Summary(villager.ResidentId), screen);
                Assert.Equal(0, session.Exceptions);
            }
        }

        // Two coop enclosures as a village that built them holds them: fences, a gate in the north side of each and a
        // coop inside. The second stands east of the first, so a shepherd leads a hen out through one gate and in at
        // the other.
        private static LivestockPen2D[] Pastures()
        {
            var placement = Find<BuildingPlacementController2D>();
            void Put(string id, int x, int y) => Assert.True(placement.PlacementService.TryRestore(placement.FindDefinition(id), new Vector2Int(x, y), out _, out _));
            void Pen(int west, int east, int south, int north, int gate)
            {
                for (int x = west; x <= east; x++) { Put("building_wooden_fence", x, south); Put(x == gate ? "building_pasture_gate" : "building_wooden_fence", x, north); }
                for (int y = south + 1; y < north; y++) { Put("building_wooden_fence", west, y); Put("building_wooden_fence", east, y); }
            }
            Pen(32, 40, 34, 40, 36);
            Put("building_chicken_coop", 33, 35);
            Pen(47, 55, 32, 38, 51);
            Put("building_chicken_coop", 48, 34);
            return UnityEngine.Object.FindObjectsByType<LivestockPen2D>().OrderBy(pen => pen.transform.position.x).ToArray();
        }

        [RetryFact]
        public void ThePenPanelClaimsTheStarterPairAndSendsAnimalsToAnotherPen()
        {
            using (GameSession session = Village())
            {
                // Animal Husbandry is known (researched before, not part of this job).
                SettlementResearch.State.completed.Add("animal_husbandry");
                LivestockPen2D[] pens = Pastures();
                string[] screen = Lines(session.Run(Open(pens[0].transform.position + Vector3.up * 0.5f).Append("screen").ToArray()));
                Assert.True(LivestockPenPanel2D.IsOpen);
                Assert.Contains(T("chicken.title"), screen);
                Assert.Contains(T("pasture.valid"), screen);
                screen = Lines(session.Run("click " + T("chicken.claim"), "frames 2", "screen"));
                Assert.Equal(new[] { (true, true), (false, true) }, pens[0].State.sheep.Select(a => (a.female, a.Adult)));
                Assert.Contains(pens[0].Details.Split('\n')[0], screen);
                Assert.Contains(T("livestock.market_title"), screen);

                // The starter pair is given once a campaign: the second coop's panel offers the market instead.
                session.Run("click " + T("research.close"), "frames 2");
                screen = Lines(session.Run(Open(pens[1].transform.position + Vector3.up * 0.5f).Append("screen").ToArray()));
                Assert.Contains(T("livestock.market_title"), screen);
                Assert.DoesNotContain(T("chicken.claim"), screen);
                session.Run("click " + T("research.close"), "frames 2");

                // The hen is sent to the second coop, which keeps her place; a shepherd hired from the panel leads her there.
                session.Run(Open(pens[0].transform.position + Vector3.up * 0.5f));
                session.Run("click " + T("transfer.title"), "frames 2");
                Assert.True(LivestockTransferPanel2D.IsOpen);
                session.Run(PressLabel("[ ]"), "frames 2");
                screen = Lines(session.Run(PressLabel(T("transfer.confirm")), "frames 2", "screen"));
                LivestockTransferState task = Assert.Single(LivestockHusbandry.State.transfers);
                Assert.Equal((pens[0].State.sheep[0].id, pens[0].State.buildingId, pens[1].State.buildingId), (task.sheepId, task.sourceId, task.targetId));
                Assert.Contains(T("transfer.queued"), screen);
                Assert.Contains(screen, line => line.EndsWith(" · " + T("transfer.waiting"), StringComparison.Ordinal));
                Assert.Equal(pens[1].State.pastureCapacity - 1, LivestockTransfers.Free(pens[1].State));
                session.Run(PressLabel(T("research.close")), "frames 2");
                session.Run(Open(pens[0].transform.position + Vector3.up * 0.5f));
                var hire = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>().Where(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == "+")
                    .OrderBy(b => b.transform.position.y).First();
                GameSession.Click(session, hire);
                Assert.Equal(1, Find<VillageWorkforceManager2D>().GetAssignedCount(VillageLaborRole.Shepherd));
                Assert.Contains(GameLocalization.Format("sheep.staff", 1), Lines(session.Run("screen")));
                // She grazes by the east fence, so the shepherd comes up west of her and she walks ahead of him into
                // the gate, where he comes up behind her.
                pens[0].Agent(task.sheepId).Place(new Vector2(39f, 37f));
                session.Run("click " + T("research.close"), "frames 2", "key Digit3", "frames 1");
                var transfer = pens[0].GetComponent<LivestockTransferWork2D>();
                bool Taken() => UnityEngine.Object.FindObjectsByType<VillagerBrain2D>().Any(v => v.IsAssignedTo(VillageLaborRole.Shepherd) && v.CurrentWorkProvider == (IVillageWorkProvider)transfer);
                for (int i = 0; i < 10 && !Taken(); i++) session.Run("frames 30");
                Assert.True(Taken());
                for (int i = 0; i < 80 && LivestockHusbandry.State.transfers.Count > 0; i++) session.Run("frames 30");
                Assert.Empty(LivestockHusbandry.State.transfers);
                Assert.Equal(task.sheepId, Assert.Single(pens[1].State.sheep).id);
                Assert.DoesNotContain(pens[0].State.sheep, animal => animal.id == task.sheepId);

                // Sent back from the second coop's panel, she is led home.
                PanTo(session, pens[1].transform.position);
                session.Run(Open(pens[1].transform.position + Vector3.up * 0.5f).Append("click " + T("transfer.title")).Append("frames 2").ToArray());
                session.Run(PressLabel("[ ]"), "frames 2");
                session.Run(PressLabel(T("transfer.confirm")), "frames 2");
                session.Run(PressLabel(T("research.close")), "frames 2");
                Assert.Equal(pens[1].State.buildingId, Assert.Single(LivestockHusbandry.State.transfers).sourceId);
                for (int i = 0; i < 80 && LivestockHusbandry.State.transfers.Count > 0; i++) session.Run("frames 30");
                Assert.Empty(LivestockHusbandry.State.transfers);
                Assert.Contains(pens[0].State.sheep, animal => animal.id == task.sheepId);
                Assert.Empty(pens[1].State.sheep);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void ThePenPanelOpensTheMarketWhereTheVisitingCaravanSellsAPairIntoThePen()
        {
            using (GameSession session = Village())
            {
                SettlementResearch.State.completed.Add("animal_husbandry");
                LivestockPen2D pen = Pastures()[0];
                // The village took up its starter hens long ago, so the pen's button opens the market.
                LivestockHusbandry.State.chickenStarterClaimed = true;
                // Day 3: the first caravan reaches the village and opens its stall.
                var trade = Find<SettlementTradeController2D>();
                session.Run("key T", "frames 2", "key T", "frames 2", "key Digit3", "frames 1");
                for (int i = 0; i < 90 && !trade.CanTrade; i++) session.Run("frames 30");
                Assert.True(trade.CanTrade);
                session.Run("key Space", "frames 2");

                string[] screen = Lines(session.Run(Open(pen.transform.position + Vector3.up * 0.5f)
                    .Concat(new[] { "click " + T("livestock.market_title"), "frames 2", "screen" }).ToArray()));
                Assert.True(LivestockMarketPanel2D.IsOpen);
                Assert.Equal(pen, Find<LivestockMarketPanel2D>().Target);
                int coins = SettlementTrade.State.coins;
                LivestockTradeStock stock = LivestockTrade.Stock(SettlementTrade.State, LivestockSpecies.Chicken);
                (int females, int males) offered = (stock.females, stock.males);
                Assert.Contains(GameLocalization.Format("livestock.market_stock", stock.females, stock.males), screen);
                int cost = LivestockTrade.Cost(LivestockSpecies.Chicken, 1, 1);
                screen = Lines(session.Run("click " + GameLocalization.Format("livestock.market_pair", cost), "frames 2", "screen"));
                Assert.Equal(new[] { true, false }, pen.State.sheep.Select(a => a.female));
                Assert.Equal(coins - cost, SettlementTrade.State.coins);
                Assert.Equal((offered.females - 1, offered.males - 1), (stock.females, stock.males));
                Assert.Contains(T("livestock.market_delivered"), screen);
                Assert.Contains(GameLocalization.Format("trade.wallet", coins - cost), string.Join("\n", screen));
                Assert.Equal(0, session.Exceptions);
            }
        }
    }

    // The rules the livestock panels rest on, on an empty campaign: the starter pair the pen panel claims, and what
    // a purchase at the livestock market asks of the caravan, the pen and the wallet.
    public class LivestockRuleTests
    {
        // A fresh campaign, begun as the village begins it.
        private static void Campaign()
        {
            CampaignSession.Reset();
            CampaignSession.EnsureInitialized(Array.Empty<InitialItemStack>());
        }

        private static LivestockPenState Pen(string speciesId, int capacity = 4)
        {
            var pen = LivestockHusbandry.Pen("pen_" + LivestockHusbandry.State.pens.Count, speciesId);
            pen.pastureValid = true;
            pen.pastureCapacity = capacity;
            return pen;
        }

        [Fact]
        public void TheStarterPairNeedsHusbandryAndARoomyEmptySoundPenAndComesOncePerSpecies()
        {
            Campaign();
            LivestockPenState sheep = Pen("sheep");
            Assert.False(LivestockHusbandry.Claim(sheep));
            SettlementResearch.State.completed.Add("animal_husbandry");
            Assert.False(LivestockHusbandry.Claim(Pen("sheep", 1)));
            LivestockPenState open = Pen("sheep");
            open.pastureValid = false;
            Assert.False(LivestockHusbandry.Claim(open));

            Assert.True(LivestockHusbandry.Claim(sheep));
            Assert.Equal(2, sheep.sheep.Count(a => a.Adult));
            Assert.False(LivestockHusbandry.Claim(sheep));
            Assert.False(LivestockHusbandry.Claim(Pen("sheep")));
            // Each species has its own pair.
            LivestockPenState pigs = Pen("pig", 12);
            Assert.True(LivestockHusbandry.Claim(pigs));
            Assert.Equal(new[] { true, false }, pigs.sheep.Select(a => a.female));
        }

        [Fact]
        public void AMarketPurchaseNeedsATradingCaravanStockRoomAndCoins()
        {
            Campaign();
            SettlementResearch.State.completed.Add("animal_husbandry");
            var trade = new SettlementTradeState { phase = CaravanPhase.Trading, coins = 10 };
            LivestockTrade.Restock(trade);
            LivestockPenState chickens = Pen("chicken", 3);
            Assert.Equal("livestock.market_pen", LivestockTrade.BlockReason(trade, new LivestockPenState { speciesId = "chicken" }, 1, 0));
            trade.phase = CaravanPhase.Leaving;
            Assert.Equal("livestock.market_absent", LivestockTrade.BlockReason(trade, chickens, 1, 1));
            trade.phase = CaravanPhase.Trading;

            Assert.True(LivestockTrade.Purchase(trade, chickens, 1, 1));
            Assert.Equal((3, 3, 3), (trade.coins, LivestockTrade.Stock(trade, LivestockSpecies.Chicken).females, LivestockTrade.Stock(trade, LivestockSpecies.Chicken).males));
            Assert.Equal(new[] { true, false }, chickens.sheep.Select(a => a.female));
            Assert.Equal("livestock.market_space", LivestockTrade.BlockReason(trade, chickens, 1, 1));
            Assert.Equal("livestock.market_funds", LivestockTrade.BlockReason(trade, chickens, 1, 0));
            Assert.True(LivestockTrade.Purchase(trade, chickens, 0, 1));
            Assert.Equal(0, trade.coins);
            Assert.False(LivestockTrade.Purchase(trade, chickens, 0, 1));
            Assert.Equal(3, chickens.sheep.Count);
        }
    }
}
