using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // The world map's regional model (Resources/WorldMap/RegionalModel) as the game runs it: RegionalScript over
    // the Chakra stand-in, RegionalCampaign's worker, RegionalAtlas and RegionalConsignment.
    public class RegionalModelTests : IDisposable
    {
        private const int Seed = 424242;
        private readonly GameSession session = new GameSession();

        public void Dispose() => session.Dispose();

        [Fact]
        public void TheAtlasJoinsEveryGatewayHomeByRoadAndNamesItsPlaces()
        {
            RegionalAtlas atlas = RegionalCampaign.LoadAtlas(Seed);
            WorldMapData map = atlas.Geography();

            Assert.All(new[] { 1, 2, 3 }, site => Assert.NotEmpty(map.roads.homeRoutes[site]));
            Assert.NotEmpty(map.roads.bridges);
            Assert.Equal(atlas.cols * atlas.rows, atlas.cells.Length);
            Assert.Equal(new[] { "harbor", "castle", "northcastle", "steppe-market", "sand-market" }, atlas.places.Where(p => p.seat).Select(p => p.id));
            Assert.All(atlas.places, p => Assert.NotEqual("regional.place." + p.id, GameLocalization.Get("regional.place." + p.id)));
            Assert.Equal(JsonUtility.ToJson(atlas), JsonUtility.ToJson(RegionalCampaign.LoadAtlas(Seed)));
            Assert.NotEqual(JsonUtility.ToJson(atlas), JsonUtility.ToJson(RegionalCampaign.LoadAtlas(Seed + 1)));
        }

        [Fact]
        public void ThePaintedMapHasFortyEightPixelsATileAndWinterWhitensIt()
        {
            RegionalAtlas atlas = RegionalCampaign.LoadAtlas(Seed);
            var summerPaint = RegionalCampaign.PaintAsync(Seed, 0);
            byte[] winter = RegionalCampaign.PaintAsync(Seed, 3).Result, summer = summerPaint.Result;

            Assert.Equal(atlas.cols * 48 * atlas.rows * 48 * 4, summer.Length);
            Assert.True(winter.Sum(b => (long)b) > summer.Sum(b => (long)b) * 1.1);
        }

        [Fact]
        public void MarketsChangeAsDaysPassAndWagonsTravelTheRoads()
        {
            WorldMapState map = NewMap();
            CatchUp(map, 1440 + 480);
            Market first = MarketOf(map, "harbor");
            string wagons = RegionalCampaign.Query(map, "RegionHost.travelers()");

            CatchUp(map, 3 * 1440 + 480);
            Market later = MarketOf(map, "harbor");

            Assert.Equal(2, first.day);
            Assert.Equal(4, later.day);
            Assert.Contains(first.goods, g => later.goods.First(h => h.id == g.id).stock != g.stock);
            Assert.NotEmpty(JsonUtility.FromJson<Fleet>(wagons).parties);
            Assert.NotEqual(wagons, RegionalCampaign.Query(map, "RegionHost.travelers()"));
            Assert.Equal("", RegionalCampaign.Query(map, "RegionHost.market(regionalArgument)", "bridge"));
        }

        [Fact]
        public void ASavedRegionOpensAgainAsItWasSaved()
        {
            WorldMapState map = NewMap();
            CatchUp(map, 480 + 1440 + 300);
            string market = RegionalCampaign.Query(map, "RegionHost.market(regionalArgument)", "castle");
            string wagons = RegionalCampaign.Query(map, "RegionHost.travelers()");

            WorldMapState loaded = JsonUtility.FromJson<WorldMapState>(JsonUtility.ToJson(map));
            RegionalCampaign.Advance(loaded, loaded.regionalMinute);

            Assert.Equal(480 + 1440 + 300, loaded.regionalMinute);
            Assert.Equal(market, RegionalCampaign.Query(loaded, "RegionHost.market(regionalArgument)", "castle"));
            Assert.Equal(wagons, RegionalCampaign.Query(loaded, "RegionHost.travelers()"));
        }

        [Fact]
        public void ACaravansConsignmentComesFromItsHouseAndTheProceedsGoBackThere()
        {
            Assert.True(CampaignSaveController.StartNewGame("SettlementSandbox"));
            session.Run("frames 2");
            WorldMapState map = CampaignSession.State.worldMap ??= new WorldMapState();
            map.EnsureInitialized(CampaignSession.State.campaignId);
            CatchUp(map, 600);
            Market before = MarketOf(map, "harbor");
            string spear = before.weapons.First(w => w.stock > 0).id;
            var trip = new WorldCaravanJourney { site = 1, outboundManifest = new List<CampaignItemState> { new CampaignItemState(spear, 40), new CampaignItemState("resource_wood", 5) } };

            RegionalConsignment.Load(map, trip, 600);
            RegionalConsignment.Lot lot = trip.consignment.lots.First(l => l.itemId == spear);
            Assert.Equal("harbor", trip.consignment.origin);
            Assert.Equal(before.weapons.First(w => w.id == spear).stock, lot.quantity);
            Assert.Equal(lot.quantity, trip.outboundManifest.First(e => e.itemId == spear).quantity);
            Assert.Equal(0, MarketOf(map, "harbor").weapons.First(w => w.id == spear).stock);

            trip.consignment.proceeds = 250;
            RegionalConsignment.Settle(map, trip, 600);
            Market after = MarketOf(map, "harbor");
            Assert.True(trip.consignment.settled);
            Assert.InRange(after.cash - before.cash, 249.9f, 250.1f);
            Assert.Equal(lot.quantity, after.weapons.First(w => w.id == spear).stock);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void AScriptErrorReachesRegionalScriptAsItsMessage()
        {
            var thrown = Assert.Throws<InvalidOperationException>(() => new RegionalScript("throw new Error('the model broke');", 1));
            Assert.Equal("Regional simulation: Error: the model broke", thrown.Message);
            thrown = Assert.Throws<InvalidOperationException>(() => new RegionalScript("var = ;", 1));
            Assert.StartsWith("Regional simulation: SyntaxError", thrown.Message);

            using var js = new RegionalScript("function regionalPixels(season) { return 'no pixels'; }", 1);
            Assert.StartsWith("Regional simulation: ReferenceError", Assert.Throws<InvalidOperationException>(() => js.Run("RegionHost.save()", true)).Message);
            Assert.Equal("Regional simulation JSRT error 10001", Assert.Throws<InvalidOperationException>(() => js.Pixels(0)).Message);
            Assert.Equal("2", js.Run("1 + 1", true));
        }

        private static WorldMapState NewMap() => new WorldMapState { initialized = true, seed = Seed, generatorVersion = 2 };

        // Moves the region's clock to the minute and waits until the worker has ticked up to it.
        private static void CatchUp(WorldMapState map, int minute)
        {
            RegionalCampaign.Advance(map, minute);
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 20000; Thread.Sleep(5))
            {
                RegionalCampaign.Capture(map);
                if (map.regionalMinute == minute) return;
            }
            throw new TimeoutException("The region did not reach minute " + minute);
        }

        private static Market MarketOf(WorldMapState map, string id) => JsonUtility.FromJson<Market>(RegionalCampaign.Query(map, "RegionHost.market(regionalArgument)", id));

        [Serializable] private class Goods { public string id; public int stock; }
        [Serializable] private class Market { public float cash; public int day; public Goods[] goods, weapons; }
        [Serializable] private class Party { public string id, role; public float u, v; }
        [Serializable] private class Fleet { public Party[] parties; }
    }
}
