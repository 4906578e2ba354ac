using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace TopDownActionRPG.Tests
{
    // The village on the day the first caravan comes, as the player gets there: the guide's card answered, T
    // pressed to day 2, the clock at a faster speed until the independent traders set out from their frontier house
    // with the goods it consigns (a day skipped past their setting out would bring them without), T again to day 3,
    // when they reach the village edge and a household applies to settle, then the clock until the traders have
    // walked in and opened their stall.
    public sealed class CaravanDay : IDisposable
    {
        public GameSession Session { get; } = new GameSession("SettlementSandbox");

        public CaravanDay()
        {
            Session.Run("frames 3", "click " + GameLocalization.Get("guide.start"), "frames 2", "click " + GameLocalization.Get("guide.dismiss"),
                "frames 2", "key T", "frames 2", "key Digit3", "frames 1");
            for (int i = 0; i < 300 && CampaignSession.State.worldMap.caravans.Count == 0; i++) Session.Run("frames 30");
            Session.Run("key T", "frames 2");
            for (int i = 0; i < 90 && SettlementTrade.State.localVisit?.stage != CaravanVisitStage.Open; i++) Session.Run("frames 30");
        }

        public void Dispose() => Session.Dispose();
    }

    // Runs a class's tests in the order they are written, for tests that carry one village through its days.
    public sealed class WrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(test => test.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }

    // Trade with the visiting caravan and immigration in the SettlementSandbox village as the player plays them:
    // the caravan's stall opens the trade panel, where goods are bought, sold and an order filled; a household
    // applying at the immigration point waits for an empty home and is admitted; and the goods the caravan
    // brought on consignment from its frontier house are settled with that house once the caravan has gone.
    [TestCaseOrderer("TopDownActionRPG.Tests.WrittenOrder", "TopDownActionRPG.Tests")]
    public class TradeAndImmigrationTests : IClassFixture<CaravanDay>
    {
        private readonly GameSession session;

        public TradeAndImmigrationTests(CaravanDay village) => session = village.Session;

        private static ItemInventory2D Stock => UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>().Stockpile;

        private static WorldCaravanJourney Journey => CampaignSession.State.worldMap.caravans.First(j => j.visit == 0);

        // Clicks the trader's stall in the village and opens it from the selection card.
        private void OpenTrade()
        {
            Transform stall = GameObject.Find("Caravan Trading Stall").transform;
            session.Run(ClickAt(stall.position + Vector3.up), "frames 2");
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<CommanderController2D>().Selected.GetComponent<TradePoint2D>());
            session.Run(Press("Selection Primary Action Button"), "frames 2");
            Assert.True(TradePanel2D.IsOpen);
        }

        // Turns the trade panel's pages until the good's row shows, and picks it.
        private void Pick(string itemId)
        {
            string row = Item(itemId).DisplayName + " ·";
            for (int page = 0; page < 5 && !session.Run("screen").Split('\n').Any(line => line.StartsWith(row)); page++) session.Run("click >", "frames 2");
            session.Run("click " + row, "frames 2");
        }

        [Fact]
        public void TradeIsRefusedThatWouldDipIntoTheReserveOverspendOutrunTheTradersStockOrFallOutOfHours()
        {
            TradeCatalog catalog = TradeCatalog.Load();
            Assert.All(catalog.Goods, good => Assert.True(good.item != null && good.sellPrice < good.buyPrice, good.item?.ItemId));
            TradeGood stone = catalog.Find("resource_stone");
            var trade = new SettlementTradeState { initialized = true, phase = CaravanPhase.Trading };
            trade.merchantStock.Add(new CampaignItemState("resource_stone", 2));
            trade.coins = (int)SettlementTrade.Quote(trade, stone, Stock, 1, true);
            int spare = Stock.GetCount(stone.item) - stone.defaultReserve;

            Assert.True(SettlementTrade.CanExchange(trade, stone, Stock, spare, false));
            Assert.False(SettlementTrade.CanExchange(trade, stone, Stock, spare + 1, false));
            Assert.True(SettlementTrade.CanExchange(trade, stone, Stock, 1, true));
            trade.coins--;
            Assert.False(SettlementTrade.CanExchange(trade, stone, Stock, 1, true));
            trade.coins = 1000;
            Assert.False(SettlementTrade.CanExchange(trade, stone, Stock, 3, true));
            trade.phase = CaravanPhase.Arriving;
            Assert.False(SettlementTrade.CanExchange(trade, stone, Stock, 1, true));
            Assert.False(SettlementTrade.TryExchange(trade, stone, Stock, 1, false));
            Assert.Equal(1000, trade.coins);
        }

        [Fact]
        public void AtTheCaravansStallTheVillageBuysSellsAndFillsTheTradersOrder()
        {
            var trade = SettlementTrade.State;
            TradeGood wood = TradeCatalog.Load().Find("resource_wood");
            Assert.Equal(CaravanVisitStage.Open, trade.localVisit.stage);
            OpenTrade();
            string[] screen = session.Run("screen").Split('\n', StringSplitOptions.TrimEntries);
            Assert.Contains(GameLocalization.Format("trade.wallet", 30), screen);
            Assert.Contains(screen, line => line.Contains(T("caravan.stage.Open")));

            Pick("resource_wood");
            int coins = trade.coins, stored = Stock.GetCount(wood.item), carried = SettlementTrade.Stock(trade, wood);
            long price = SettlementTrade.Quote(trade, wood, Stock, 1, true);
            session.Run("click " + GameLocalization.Format("trade.buy", price), "frames 2");
            Assert.Equal((coins - price, stored + 1, carried - 1), (trade.coins, Stock.GetCount(wood.item), SettlementTrade.Stock(trade, wood)));

            long earned = SettlementTrade.Quote(trade, wood, Stock, 1, false);
            Assert.True(earned < price);
            session.Run("click " + GameLocalization.Format("trade.sell", earned), "frames 2");
            Assert.Equal((coins - price + earned, stored, carried), (trade.coins, Stock.GetCount(wood.item), SettlementTrade.Stock(trade, wood)));

            // The traders' order: ten wood for coins and radish seeds, accepted and then delivered.
            TradeOrderState order = trade.offeredOrder;
            Assert.Equal(("resource_wood", 10), (order.itemId, order.quantity));
            coins = trade.coins;
            session.Run("click " + T("trade.accept"), "frames 2");
            Assert.Same(order, trade.activeOrder);
            string delivered = session.Run("click " + T("trade.deliver"), "frames 2", "screen");
            Assert.Contains(T("trade.order_ok"), delivered);
            Assert.Equal((coins + order.coins, stored - 10, 3, 1), (trade.coins, Stock.GetCount(wood.item), Stock.GetCount(Item("seed_radish")), trade.completedOrders));
            session.Run("key Escape", "frames 2");
            Assert.False(TradePanel2D.IsOpen);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void ApplicantsAtTheImmigrationPointWaitWhileNoHomeStandsEmpty()
        {
            ImmigrantGroupState group = SettlementImmigration.State.pending;
            Assert.Equal(3, group.arrivalDay);
            Transform point = UnityEngine.Object.FindAnyObjectByType<ImmigrationPoint2D>().transform;
            session.Run(ClickAt(point.position + Vector3.up * 0.7f), "frames 2");
            session.Run(Press("Selection Primary Action Button"), "frames 2");
            Assert.True(ImmigrationPanel2D.IsOpen);
            string[] screen = session.Run("screen").Split('\n', StringSplitOptions.TrimEntries);
            Assert.Contains(T("immigration.kind." + group.kind.ToString().ToLowerInvariant()), screen);
            Assert.Contains(T("household.need_empty_home"), screen);
            Assert.False(UnityEngine.Object.FindAnyObjectByType<ImmigrationPanel2D>().accept.interactable);
            session.Run("key Escape", "frames 2");
            Assert.Same(group, SettlementImmigration.State.pending);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void GoodsTheCaravanBroughtOnConsignmentAreSettledWithItsHouseAfterItHasGone()
        {
            // The cheapest good the frontier house handed the caravan is bought; the house is owed its price.
            var trade = SettlementTrade.State;
            TradeCatalog catalog = TradeCatalog.Load();
            RegionalConsignment.Lot lot = Journey.consignment.lots.Where(l => l.quantity > 0).OrderBy(l => catalog.Find(l.itemId).buyPrice).First();
            long owed = Journey.consignment.proceeds, price = SettlementTrade.Quote(trade, catalog.Find(lot.itemId), Stock, 1, true);
            int left = lot.quantity;
            OpenTrade();
            Pick(lot.itemId);
            session.Run("click " + GameLocalization.Format("trade.buy", price), "frames 2", "key Escape", "frames 2");
            Assert.Equal((left - 1, owed + price), (lot.quantity, Journey.consignment.proceeds));

            // The caravan packs up on day 5 and the next one comes on day 9; by then the first is home and its
            // consignment paid into its house.
            Assert.False(Journey.consignment.settled);
            while (CampaignSession.Settlement.day < 9) session.Run("key T", "frames 2");
            Assert.Equal(WorldCaravanPhase.Complete, Journey.phase);
            Assert.True(Journey.consignment.settled);
            Assert.Equal(owed + price, Journey.consignment.proceeds);
            Assert.Equal(0, session.Exceptions);
        }
    }

    // A household admitted in the village: the lord sets three builders to raise a cottage on day 1, skips to
    // day 3, when a household applies, and admits it at the immigration point, confirming the strain the panel
    // warns of (the village has no food in store).
    public class ImmigrationTests : IDisposable
    {
        private readonly GameSession session = new GameSession("SettlementSandbox");

        public void Dispose() => session.Dispose();

        [Fact]
        public void AHouseholdAdmittedAtTheImmigrationPointAfterAWarningJoinsTheVillageInTheNewHome()
        {
            session.Run("frames 3", "click " + T("guide.start"), "frames 2", "click " + T("guide.dismiss"), "frames 2",
                "click " + T("cards.manage"), "frames 15", "click " + T("dock.work"), "frames 15");
            GameSession.Click(session, UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>().FindCard("role_Builder"));
            PlacedBuilding2D[] founded = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>();
            session.Run("frames 15", "click +", "frames 2", "click +", "frames 2", "click +", "frames 2", "key Escape", "frames 2", "key Escape", "frames 2",
                "key B", "frames 2", "key Digit1", "frames 1", "mouse " + GameSession.Screen(new Vector2(52f, 33f)), "frames 2",
                "mouseclick " + GameSession.Screen(new Vector2(52f, 33f)), "frames 2", "key Escape", "frames 2", "key T", "frames 2", "key T", "frames 2");
            PlacedBuilding2D home = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>().Except(founded).Single();
            Assert.True(home.IsOperational);
            ImmigrantGroupState group = SettlementImmigration.State.pending;
            int residents = VillagePopulation.Total;

            Transform point = UnityEngine.Object.FindAnyObjectByType<ImmigrationPoint2D>().transform;
            session.Run(GameSession.ClickAt(point.position + Vector3.up * 0.7f), "frames 2");
            session.Run(GameSession.Press("Selection Primary Action Button"), "frames 2");
            Assert.True(ImmigrationPanel2D.IsOpen);
            Assert.Contains(T("immigration.confirm_risk"), session.Run("click " + T("immigration.accept"), "frames 2", "screen"));
            Assert.Same(group, SettlementImmigration.State.pending);
            Assert.Contains(T("immigration.accepted"), session.Run("click " + T("immigration.accept_risk"), "frames 2", "screen"));

            Assert.Null(SettlementImmigration.State.pending);
            Assert.Equal(group.count, SettlementImmigration.State.acceptedResidents);
            Assert.Equal(residents + group.count, VillagePopulation.Total);
            Assert.Equal(group.count, VillageHouseholds.All.Single(h => h.homeBuildingInstanceId == home.InstanceId).memberIds.Count);
            Assert.Equal(0, session.Exceptions);
        }
    }

    // The immigration rules the panel and the village's controller rest on.
    public class ImmigrationRulesTests
    {
        [Fact]
        public void ApplicantsComeOnTheirDayLeaveWhenLeftWaitingAndAreRiskyWhenBedsFoodOrFuelFallShort()
        {
            var immigration = new SettlementImmigrationState();
            SettlementImmigration.Advance(immigration, 1, false, true, false);
            Assert.Equal((null, 3), (immigration.pending, immigration.nextArrivalDay));
            SettlementImmigration.Advance(immigration, 3, false, true, false);
            ImmigrantGroupState first = immigration.pending;
            Assert.Equal((3, 5), (first.arrivalDay, first.lastWaitingDay));
            // Left unanswered past its last day the group goes, and the next comes ten days on (six to a
            // comfortable village); one turned away is answered, and the next comes as soon.
            SettlementImmigration.Advance(immigration, 6, false, true, false);
            Assert.Equal((null, 1, 16), (immigration.pending, immigration.departedGroups, immigration.nextArrivalDay));
            Assert.False(SettlementImmigration.Resolve(immigration, first.id, 6, true, false));
            SettlementImmigration.Advance(immigration, 16, false, true, true);
            Assert.True(SettlementImmigration.Resolve(immigration, immigration.pending.id, 16, false, true));
            Assert.Equal((1, 22, 0), (immigration.rejectedGroups, immigration.nextArrivalDay, immigration.acceptedResidents));

            // Two adults eat four a day: ten people with 16 beds, 21 a day and 90 in store take them comfortably.
            var pair = new ImmigrantGroupState { id = "pair", count = 2 };
            Assert.False(new SettlementLivingConditions(10, 16, 90, 21, false).Risky(pair));
            Assert.True(new SettlementLivingConditions(10, 11, 90, 21, false).Risky(pair));
            Assert.True(new SettlementLivingConditions(10, 16, 70, 21, false).Risky(pair));
            Assert.True(new SettlementLivingConditions(10, 16, 90, 21, true).Risky(pair));
        }
    }
}
