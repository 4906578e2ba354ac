/*
 * Runs the world map's regional model end to end. The first tests call RegionalCampaign,
 * RegionalScript and RegionalConsignment directly on a WorldMapState built from a fixed seed. The
 * later ones drive the game through session commands (keys, clicks, frames, screen dumps) and read
 * the map panel's text. The region's clock moves on a worker, so each check first sets the target
 * minute, then polls Capture until regionalMinute reaches it, through CatchUp or CaughtUp. Market
 * and wagon state comes back as JSON from Query and is parsed into the small serializable classes
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The world map's regional model (Resources/WorldMap/RegionalModel) as the game runs it: RegionalScript over
    // the Chakra stand-in, RegionalCampaign's worker, RegionalAtlas and RegionalConsignment.
    public class RegionalModelTests : IDisposable
    {
        /// <summary>
        /// A fixed seed makes atlas and market results repeat across runs; the atlas test shows
        /// this seed gives identical JSON every time, while Seed + 1 differs.
        /// </summary>
        private const int Seed = 424242;
        /// <summary>
        /// Each test gets its own session, and Dispose ends it.
        /// </summary>
        private readonly GameSession session = new GameSession();

        public void Dispose() => session.Dispose();

        [Fact]
        public void TheAtlasJoinsEveryGatewayHomeByRoadAndNamesItsPlaces()
        {
            RegionalAtlas atlas = RegionalCampaign.LoadAtlas(Seed);
            WorldMapData map = atlas.Geography();

            // Sites 1 to 3 are looked up in homeRoutes, and each must have a non-empty road home.
            Assert.All(new[] { 1, 2, 3 }, site => Assert.NotEmpty(map.roads.homeRoutes[site]));
            Assert.NotEmpty(map.roads.bridges);
            // cells is a flat array with one entry per column and row.
            Assert.Equal(atlas.cols * atlas.rows, atlas.cells.Length);
            // Assert.Equal compares sequences element by element, so the seats must come out in
            // exactly this order.
            Assert.Equal(new[] { "harbor", "castle", "northcastle", "steppe-market", "sand-market" }, atlas.places.Where(p => p.seat).Select(p => p.id));
            // Each place id must resolve to localized text other than its own key.
            Assert.All(atlas.places, p => Assert.NotEqual("regional.place." + p.id, GameLocalization.Get("regional.place." + p.id)));
            Assert.Equal(JsonUtility.ToJson(atlas), JsonUtility.ToJson(RegionalCampaign.LoadAtlas(Seed)));
            Assert.NotEqual(JsonUtility.ToJson(atlas), JsonUtility.ToJson(RegionalCampaign.LoadAtlas(Seed + 1)));
        }

        [Fact]
        public void ThePaintedMapHasFortyEightPixelsATileAndWinterWhitensIt()
        {
            RegionalAtlas atlas = RegionalCampaign.LoadAtlas(Seed);
            // The summer paint starts first and is awaited last, so both paints can run at once.
            var summerPaint = RegionalCampaign.PaintAsync(Seed, 0);
            byte[] winter = RegionalCampaign.PaintAsync(Seed, 3).Result, summer = summerPaint.Result;

            // Four bytes per pixel and 48 by 48 pixels per tile; a 10 by 8 atlas, for example,
            // would give 480 × 384 × 4 = 737,280 bytes.
            Assert.Equal(atlas.cols * 48 * atlas.rows * 48 * 4, summer.Length);
            // The bytes are summed as long so large arrays can't overflow an int. Winter must be
            // over 10% brighter in total.
            Assert.True(winter.Sum(b => (long)b) > summer.Sum(b => (long)b) * 1.1);
        }

        [Fact]
        public void MarketsChangeAsDaysPassAndWagonsTravelTheRoads()
        {
            WorldMapState map = NewMap();
            // A day is 1440 minutes, so 1440 + 480 is 08:00 on the second day, and the market
            // reports day 2; 3 × 1440 + 480 reports day 4.
            CatchUp(map, 1440 + 480);
            Market first = MarketOf(map, "harbor");
            string wagons = RegionalCampaign.Query(map, "RegionHost.travelers()");

            CatchUp(map, 3 * 1440 + 480);
            Market later = MarketOf(map, "harbor");

            Assert.Equal(2, first.day);
            Assert.Equal(4, later.day);
            // At least one good's stock must change between day 2 and day 4.
            Assert.Contains(first.goods, g => later.goods.First(h => h.id == g.id).stock != g.stock);
            Assert.NotEmpty(JsonUtility.FromJson<Fleet>(wagons).parties);
            // The wagons' JSON must change as time passes. "bridge" has no market, and querying it
            // returns an empty string.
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

            // Round-trips the state through JSON as a save would. Advancing to the loaded minute
            // must rebuild the model, so that the market and wagons match what was read before
            // saving.
            WorldMapState loaded = JsonUtility.FromJson<WorldMapState>(JsonUtility.ToJson(map));
            RegionalCampaign.Advance(loaded, loaded.regionalMinute);

            Assert.Equal(480 + 1440 + 300, loaded.regionalMinute);
            Assert.Equal(market, RegionalCampaign.Query(loaded, "RegionHost.market(regionalArgument)", "castle"));
            Assert.Equal(wagons, RegionalCampaign.Query(loaded, "RegionHost.travelers()"));
        }

        [Fact]
        public void ACaravansConsignmentComesFromItsHouseAndTheProceedsGoBackThere()
        {
            // This test needs a live campaign. It starts the sandbox scene, lets two frames run,
            // then uses the campaign's world map, creating it if it is absent.
            Assert.True(CampaignSaveController.StartNewGame("SettlementSandbox"));
            session.Run("frames 2");
            WorldMapState map = CampaignSession.State.worldMap ??= new WorldMapState();
            map.EnsureInitialized(CampaignSession.State.campaignId);
            CatchUp(map, 600);
            Market before = MarketOf(map, "harbor");
            string spear = before.weapons.First(w => w.stock > 0).id;
            // The manifest asks for 40 of a weapon the harbor has in stock.
            var trip = new WorldCaravanJourney { site = 1, outboundManifest = new List<CampaignItemState> { new CampaignItemState(spear, 40), new CampaignItemState("resource_wood", 5) } };

            RegionalConsignment.Load(map, trip, 600);
            RegionalConsignment.Lot lot = trip.consignment.lots.First(l => l.itemId == spear);
            Assert.Equal("harbor", trip.consignment.origin);
            // The lot equals the harbor's stock before loading, and the manifest entry is
            // rewritten to the lot size; the harbor's stock then drops to zero.
            Assert.Equal(before.weapons.First(w => w.id == spear).stock, lot.quantity);
            Assert.Equal(lot.quantity, trip.outboundManifest.First(e => e.itemId == spear).quantity);
            Assert.Equal(0, MarketOf(map, "harbor").weapons.First(w => w.id == spear).stock);

            trip.consignment.proceeds = 250;
            // Settling adds the proceeds to the origin market's cash, allowing for float rounding,
            // and the market's stock of the weapon reads the lot size again.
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
            // Script errors surface as InvalidOperationException with a "Regional simulation: "
            // prefix followed by the script's error name and message; syntax errors thrown from
            // the constructor look the same.
            var thrown = Assert.Throws<InvalidOperationException>(() => new RegionalScript("throw new Error('the model broke');", 1));
            Assert.Equal("Regional simulation: Error: the model broke", thrown.Message);
            thrown = Assert.Throws<InvalidOperationException>(() => new RegionalScript("var = ;", 1));
            Assert.StartsWith("Regional simulation: SyntaxError", thrown.Message);

            // This script defines only regionalPixels. Calling RegionHost raises a ReferenceError,
            // and Pixels fails with a numbered JSRT error rather than a script message. The script
            // still evaluates expressions afterwards.
            using var js = new RegionalScript("function regionalPixels(season) { return 'no pixels'; }", 1);
            Assert.StartsWith("Regional simulation: ReferenceError", Assert.Throws<InvalidOperationException>(() => js.Run("RegionHost.save()", true)).Message);
            Assert.Equal("Regional simulation JSRT error 10001", Assert.Throws<InvalidOperationException>(() => js.Pixels(0)).Message);
            Assert.Equal("2", js.Run("1 + 1", true));
        }

        [Fact]
        public void ATickThatThrowsOnceLeavesTheModelRunning()
        {
            // The tick throws only on its first call. The second Tick succeeds and ticks reads 2,
            // so one failure does not stop later ticks.
            using var js = new RegionalScript("var ticks = 0; var RegionHost = { tick: function (minutes) { if (ticks++ == 0) throw new Error('a bad day'); } };", 1);
            Assert.Equal("Regional simulation: Error: a bad day", Assert.Throws<InvalidOperationException>(() => js.Tick(60)).Message);
            js.Tick(60);
            Assert.Equal("2", js.Run("ticks", true));
        }

        [Fact]
        public void MOpensTheWorldMapOnTheRegionalAtlasWithItsSeatsAndGateways()
        {
            StartVillage();
            // M opens the map, and 40 frames let it build before the screen is read.
            string[] screen = Lines(session.Run("key m", "frames 40", "screen"));

            Assert.True(WorldMapController2D.IsOpen);
            Assert.NotNull(Map.Data.atlas);
            foreach (string seat in new[] { "harbor", "castle", "northcastle", "steppe-market", "sand-market" })
                Assert.Contains(T("regional.district." + seat), screen);
            foreach (string gateway in RegionalAtlas.Gateways)
                Assert.Contains(screen, line => line.EndsWith(T("regional.place." + gateway)));
            Assert.Contains(T("regional.legend"), screen);
            // The painted art arrives asynchronously, so the test waits for it before counting
            // exceptions.
            Wait(() => Map.RegionalArtReady);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void ASeatsMarketAndTheWagonsMoveOnAsTheDaysPass()
        {
            StartVillage();
            // Clicking the harbor district opens its market panel; a new village's region starts
            // on day 1.
            string[] first = Lines(session.Run("key m", "frames 40", "click " + T("regional.district.harbor"), "frames 2", "screen"));
            Assert.Contains(T("regional.place.harbor"), first);
            Assert.Equal(1, RegionDay(first));

            SetClock(3, 12);
            // The map is closed and reopened after the clock moves, so it sees the new time;
            // CaughtUp then waits for the worker.
            session.Run("key m", "frames 40", "key m", "frames 40", "click " + T("regional.district.harbor"));
            string[] later = Lines(CaughtUp());
            // Wagon positions are read at day 3, 12:00 and compared after moving to 16:00 and
            // catching up again.
            Vector2[] wagons = Wagons();
            SetClock(3, 16);
            session.Run("key m", "frames 40", "key m", "frames 40");
            CaughtUp();

            Assert.Equal(3, RegionDay(later));
            Assert.NotEqual(GoodsRows(first), GoodsRows(later));
            Assert.NotEmpty(wagons);
            Assert.NotEqual(wagons, Wagons());
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void AGatewayOrAFactionFocusedOnTheMapShowsItsHouse()
        {
            StartVillage();
            // Clicking a gateway's "● " line shows it marked with "◆ ".
            string[] screen = Lines(session.Run("key m", "frames 40", "click ● " + T("regional.place.northcastle"), "frames 2", "screen"));
            Assert.Contains("◆ " + T("regional.place.northcastle"), screen);
            Assert.Equal(1, RegionDay(screen));

            session.Run("key m", "frames 40");
            // Focusing the town puts the faction name first in the info text and the land route
            // label last.
            Assert.True(Map.FocusFaction(FactionRelations.Town));
            session.Run("frames 40");
            Assert.StartsWith(FactionRelations.Name(FactionRelations.Town), Map.View.Info.text);
            Assert.EndsWith(T("world.land_route"), Map.View.Info.text);
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void TheRandomMapButtonRollsANewRegion()
        {
            StartVillage();
            session.Run("key m", "frames 40");
            WorldMapState map = CampaignSession.State.worldMap;
            int seed = map.seed;
            string atlas = JsonUtility.ToJson(Map.Data.atlas);

            // The random button changes the seed, shows it through world.seed and builds a new
            // atlas whose region restarts at day 1.
            string[] screen = Lines(session.Run("click " + T("world.random"), "frames 2", "click " + T("regional.district.castle"), "frames 2", "screen"));

            Assert.NotEqual(seed, map.seed);
            Assert.Contains(GameLocalization.Format("world.seed", map.seed), screen);
            Assert.NotEqual(atlas, JsonUtility.ToJson(Map.Data.atlas));
            Assert.Equal(1, RegionDay(screen));
            Assert.Equal(0, session.Exceptions);
        }

        [Fact]
        public void ASavedGameKeepsTheRegionAsItWas()
        {
            StartVillage();
            SetClock(4, 9);
            session.Run("key m", "frames 40", "click " + T("regional.district.steppe-market"));
            string[] saved = Lines(CaughtUp());
            Assert.True(CampaignSaveController.SaveManualSlot(1, "test", true), CampaignSaveController.LastLoadMessage);

            // Loads slot 1 back, waits 30 frames, reopens the map and compares the steppe market's
            // account and goods with those read before saving.
            Assert.True(CampaignSaveController.TryLoadSlot(1, out string error), error);
            string[] loaded = Lines(session.Run("frames 30", "key m", "frames 40", "click " + T("regional.district.steppe-market"), "frames 2", "screen"));

            Assert.Equal(4, RegionDay(saved));
            Assert.Equal(Account(saved), Account(loaded));
            Assert.Equal(GoodsRows(saved), GoodsRows(loaded));
            Assert.Equal(0, session.Exceptions);
        }

        private void StartVillage() => session.Run("frames 2", "click " + T("save.new_game"), "frames 30");

        private static WorldMapController2D Map => UnityEngine.Object.FindAnyObjectByType<WorldMapController2D>();

        // Waits until the region's worker has ticked up to the village clock and the open map has asked it
        // again, and returns the screen.
        private string CaughtUp()
        {
            SettlementClock2D clock = UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>();
            // Converts the village clock to region minutes, with day 1 starting at 0; day 3 at
            // 12:00 gives 2 × 1440 + 720 = 3600.
            int now = (clock.CurrentDay - 1) * 1440 + (int)clock.MinuteOfDay;
            WorldMapState map = CampaignSession.State.worldMap;
            // Capture runs on every poll so regionalMinute can reach the clock. The extra 50
            // frames let the open map query the model again before the screen is read.
            Wait(() => { RegionalCampaign.Capture(map); return map.regionalMinute == now; });
            return session.Run("frames 50", "screen");
        }

        private static void SetClock(int day, int hour) => UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>().RestoreTime(day, hour, 0);

        // The market panel's account as the screen shows it, and its region day.
        private static string Account(string[] screen)
        {
            // The account format spans several lines. Its first line, with each placeholder turned
            // into .+, finds where the panel starts, and the panel spans as many screen lines as
            // the template.
            string[] template = T("regional.account").Split('\n');
            // Regex.Escape turns "{0}" into "\{0}", which \\\{\d[^}]*} matches, and format specs
            // such as "{1:0}" match too.
            var first = new Regex("^" + Regex.Replace(Regex.Escape(template[0]), @"\\\{\d[^}]*}", ".+") + "$");
            int at = Array.FindIndex(screen, line => first.IsMatch(line));
            Assert.True(at >= 0, "No market account on the screen");
            return string.Join("\n", screen, at, template.Length);
        }

        private static int RegionDay(string[] screen)
        {
            string[] template = T("regional.account").Split('\n');
            string last = Account(screen).Split('\n')[^1];
            // Placeholder {5} on the last template line is the region day and is captured as
            // digits; the other placeholders match anything.
            var day = new Regex("^" + Regex.Replace(Regex.Replace(Regex.Escape(template[^1]), @"\\\{5}", "(?<day>\\d+)"), @"\\\{\d[^}]*}", ".+") + "$");
            return int.Parse(day.Match(last).Groups["day"].Value);
        }

        // The market panel's rows of goods: from the column header to the end of the panel.
        private static string GoodsRows(string[] screen)
        {
            // The header's <pos=...> tags show as spaces in the screen dump, so each is swapped
            // for a space before the line is looked up.
            string header = Regex.Replace(T("regional.goods"), "<pos=[^>]+>", " ");
            int at = Array.IndexOf(screen, header);
            Assert.True(at >= 0, "No market header on the screen");
            // Rows run until the first empty line.
            return string.Join("\n", screen.Skip(at + 1).TakeWhile(line => line.Length > 0));
        }

        // Where the map's wagon pins stand.
        private static Vector2[] Wagons() => UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
            .Where(r => r.name == "Regional wagon" && r.gameObject.activeInHierarchy).Select(r => r.anchorMin).OrderBy(p => p.x).ThenBy(p => p.y).ToArray();

        private void Wait(Func<bool> done)
        {
            // Runs one frame per poll, with a 5 ms pause, for up to 10 seconds; the final assert
            // fails the test if the condition never held.
            for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000; Thread.Sleep(5)) session.Run("frames 1");
            Assert.True(done());
        }

        private static WorldMapState NewMap() => new WorldMapState { initialized = true, seed = Seed, generatorVersion = 2 };

        // Moves the region's clock to the minute and waits until the worker has ticked up to it.
        private static void CatchUp(WorldMapState map, int minute)
        {
            // Unlike CaughtUp, this runs no frames. It polls Capture every 5 ms for up to 20
            // seconds and throws TimeoutException rather than asserting.
            RegionalCampaign.Advance(map, minute);
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 20000; Thread.Sleep(5))
            {
                RegionalCampaign.Capture(map);
                if (map.regionalMinute == minute) return;
            }
            throw new TimeoutException("The region did not reach minute " + minute);
        }

        /// <summary>
        /// Query hands the id to the script as regionalArgument.
        /// </summary>
        private static Market MarketOf(WorldMapState map, string id) => JsonUtility.FromJson<Market>(RegionalCampaign.Query(map, "RegionHost.market(regionalArgument)", id));

        /// <summary>
        /// Field names mirror the JSON keys the model returns; JsonUtility fills only the public
        /// fields of [Serializable] classes.
        /// </summary>
        [Serializable] private class Goods { public string id; public int stock; }
        [Serializable] private class Market { public float cash; public int day; public Goods[] goods, weapons; }
        [Serializable] private class Party { public string id, role; public float u, v; }
        [Serializable] private class Fleet { public Party[] parties; }
    }
}
