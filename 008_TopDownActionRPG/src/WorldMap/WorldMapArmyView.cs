using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.WorldMap
{
    public static class WorldCaravanTravel
    {
        public const double TravelMinutes = 1440;
        static int cachedSeed, cachedVersion;
        static WorldMapData cachedMap;
        public static WorldMapData Geography(int seed)
        {
            WorldMapState state = CampaignSession.IsInitialized
                ? CampaignSession.State.worldMap : null;
            // Uses generator version 1 unless the session's own map has this seed.
            return Geography(seed,
                state != null && state.seed == seed ? state.generatorVersion : 1);
        }
        public static WorldMapData Geography(WorldMapState map)
            => Geography(map.seed, map.generatorVersion);
        static WorldMapData Geography(int seed, int version)
        {
            // Single-entry cache: changing seed or version reloads the geography.
            if (cachedMap == null || seed != cachedSeed
                || version != cachedVersion)
            {
                cachedMap = version >= 2
                    ? RegionalCampaign.LoadAtlas(seed).Geography()
                    : WorldMapGenerator.Generate(seed);
                cachedSeed = seed;
                cachedVersion = version;
            }
            return cachedMap;
        }
        public static bool IsMoving(WorldCaravanJourney j)
            => j.phase == WorldCaravanPhase.Inbound
                || j.phase == WorldCaravanPhase.Returning;
        public static double Duration(WorldCaravanJourney j)
            => j.travelMinutes > 0 && double.IsFinite(j.travelMinutes)
                ? j.travelMinutes : TravelMinutes;
        public static double Remaining(WorldCaravanJourney j, double now)
            => Math.Max(0, (j.phase == WorldCaravanPhase.Returning
                ? j.returnMinute + Duration(j) : j.arrivalMinute) - now);
        public static string Description(WorldCaravanJourney j, double now)
            => GameLocalization.Format("caravan.journey",
                FactionRelations.Name(j.factionId),
                GameLocalization.Get(j.phase == WorldCaravanPhase.Returning
                    ? "world.returning" : "world.inbound"),
                3,
                Mathf.CeilToInt((float)Remaining(j, now) / 60),
                GameLocalization.Get("caravan.goods." + j.factionId));
        /// <summary>
        /// A null map or missing camp does not block; any unfinished caravan does.
        /// </summary>
        public static bool BlocksRegeneration(WorldMapState map)
            => !string.IsNullOrEmpty(map?.banditCamp?.raid?.id)
                || map?.banditCamp?.clearing != null
                || map?.banditCamp?.cleared == true || map?.army != null
                || (map?.caravans?.Any(j => j.phase
                    != WorldCaravanPhase.Complete) ?? false);
        public static string Id(int visit)
            => "caravan:" + visit;
        public static void Normalize(WorldMapState map)
        {
            map.caravans ??= new();
            // Drops rows whose site is outside 1..3, whose id does not match Id(visit), or whose
            // times are not finite. For duplicate ids the first row wins.
            map.caravans = map.caravans.Where(j => j != null && j.site > 0
                && j.site < 4 && j.visit >= 0
                && j.id == Id(j.visit) && double.IsFinite(j.arrivalMinute)
                && double.IsFinite(j.departureMinute)
                && double.IsFinite(j.returnMinute)
                && Enum.IsDefined(typeof(WorldCaravanPhase), j.phase))
                .GroupBy(j => j.id).Select(g => g.First()).ToList();
        }
        public static void Synchronize(WorldMapState map,
            Settlement.SettlementTradeState trade, double now)
        {
            if (map == null || trade == null || trade.firstArrivalDay <= 0)
                return;
            map.caravans ??= new();
            // Order matters: finished returns and stale visits are completed before arrival is
            // checked, so an old row is never turned Local.
            foreach (WorldCaravanJourney j in map.caravans)
            {
                if (j.phase == WorldCaravanPhase.Returning
                    && now >= j.returnMinute + Duration(j))
                    j.phase = WorldCaravanPhase.Complete;
                // Rows of earlier visits that never started home, including Lost ones, are closed
                // once trade has moved to a newer visit.
                if (j.phase != WorldCaravanPhase.Returning
                    && j.phase != WorldCaravanPhase.Complete
                    && trade.visit > j.visit)
                    j.phase = WorldCaravanPhase.Complete;
                // Arriving while trade is Locked loses the caravan instead of opening local trade.
                if (j.visit == trade.visit
                    && j.phase == WorldCaravanPhase.Inbound
                    && now >= j.arrivalMinute)
                    j.phase = trade.phase == Settlement
                        .SettlementTradePhase.Locked
                        ? WorldCaravanPhase.Lost
                        : WorldCaravanPhase.Local;
                if (j.phase == WorldCaravanPhase.Complete)
                    RegionalConsignment.Settle(map, j, (int)now);
                if (j.visit == trade.visit
                    && j.phase == WorldCaravanPhase.Local
                    && trade.phase == Settlement.SettlementTradePhase.Locked)
                    StartReturn(j, trade, now);
            }
            // Makes sure the current visit has a Local row even when its outbound window was never
            // seen, for example when state is loaded mid-visit.
            if (trade.visit >= 0 && trade.phase !=
                Settlement.SettlementTradePhase.Locked)
                Ensure(map, trade, trade.visit, now, true);
            // Index of the next visit whose arrival is still ahead, with visits 6 days apart.
            // Example: firstArrivalDay 3, now 4000 gives floor((2.78 + 1 - 3) / 6) + 1 = 1, and
            // visit 1 arrives at (2 + 6) * 1440 = 11520.
            int current = Math.Max(0, (int)Math.Floor(
                (now / TravelMinutes + 1 - trade.firstArrivalDay) / 6) + 1);
            if (now < (trade.firstArrivalDay - 1) * TravelMinutes)
                current = 0;
            Ensure(map, trade, current, now, false);
            // Completed rows of the previous visit are kept; older completed rows are dropped.
            map.caravans.RemoveAll(j => j.phase == WorldCaravanPhase.Complete
                && j.visit < trade.visit - 1);
        }
        static void Ensure(WorldMapState map, Settlement.SettlementTradeState trade,
            int visit, double now, bool local)
        {
            // At most one row per visit, whichever call creates it first.
            if (map.caravans.Any(j => j.visit == visit)) return;
            double arrival = (trade.firstArrivalDay - 1
                + visit * 6) * TravelMinutes;
            string faction = FactionRelations.ForVisit(visit);
            // Site is the 1-based position in Neighbors; an unknown faction falls back to site 3.
            int site = Array.IndexOf(FactionRelations.Neighbors, faction) + 1;
            if (site <= 0) site = 3;
            // Hostile factions send no caravan. Nothing is stored, so the check runs again on
            // every sync.
            if (FactionRelations.Find(trade, faction)?.attitude
                == FactionAttitude.Hostile) return;
            List<int> route = Geography(map).roads.homeRoutes[site];
            if (route.Count == 0) return;
            // Eight minutes per route step, held between 12 and 36 hours. Example: 100 points give
            // 99 * 8 = 792 minutes.
            double journey = Math.Clamp((route.Count - 1) * 8.0,
                12 * 60, 36 * 60);
            // Outbound rows are only created inside the travel window before arrival. Outside it
            // the call returns without adding a row, so a later sync can still create it.
            if (!local && (now < arrival - journey || now >= arrival)) return;
            Settlement.TradeCatalog cargoCatalog = Settlement.TradeCatalog.Load();
            var journeyRow = new WorldCaravanJourney
            {
                id = Id(visit), visit = visit, factionId = faction,
                outboundPacked = local || cargoCatalog != null,
                outboundManifest = local ? trade.merchantStock
                    .Select(x => new CampaignItemState(x.itemId, x.quantity))
                    .ToList() : cargoCatalog == null ? new()
                    : Settlement.SettlementTrade.PackCargo(
                        trade, cargoCatalog, visit),
                site = site, seed = map.seed, route = new(route),
                departureMinute = arrival - journey, arrivalMinute = arrival,
                travelMinutes = journey,
                phase = local ? WorldCaravanPhase.Local : WorldCaravanPhase.Inbound
            };
            if (!local) RegionalConsignment.Load(map, journeyRow, (int)now);
            map.caravans.Add(journeyRow);
        }
        public static void RecordDelivery(WorldMapState map,
            Settlement.SettlementTradeState trade,
            Settlement.TradeOrderState order)
        {
            // Only deliveries against the live trade state are recorded.
            if (trade != Settlement.SettlementTrade.State) return;
            WorldCaravanJourney journey = map?.caravans?.FirstOrDefault(j =>
                j.visit == trade.visit && j.phase == WorldCaravanPhase.Local);
            if (journey == null) return;
            journey.contractCargo ??= new();
            journey.contractCargo.Add(new(order.itemId, order.quantity));
        }
        public static void Leave(WorldMapState map,
            Settlement.SettlementTradeState trade, double now)
        {
            WorldCaravanJourney journey = map?.caravans?.FirstOrDefault(j => j.visit == trade.visit);
            if (journey != null && journey.phase == WorldCaravanPhase.Local) StartReturn(journey, trade, now);
        }
        static void StartReturn(WorldCaravanJourney journey,
            Settlement.SettlementTradeState trade, double now)
        {
            journey.phase = WorldCaravanPhase.Returning;
            journey.returnMinute = now;
            // Copies the remaining merchant stock plus delivered contract cargo, so later changes
            // to the stock do not alter the manifest.
            journey.returnManifest = trade.merchantStock
                .Concat(journey.contractCargo ?? new())
                .Select(x => new CampaignItemState(x.itemId, x.quantity)).ToList();
            journey.returnManifestRecorded = true;
        }
        public static Vector2 Position(WorldCaravanJourney journey, double now)
        {
            // Returning progress runs from 1 back to 0 over the duration starting at returnMinute.
            float progress = journey.phase == WorldCaravanPhase.Returning
                ? 1 - Mathf.Clamp01((float)((now - journey.returnMinute) / Duration(journey)))
                : Mathf.Clamp01((float)((now - journey.departureMinute) / Duration(journey)));
            List<int> route = journey.route;
            if (route == null || route.Count == 0)
                return Geography(journey.seed).roads.Position(journey.site, progress);
            // Example: 5 route points at progress 0.6 gives exact 2.4, 40% of the way from point 2
            // to point 3. The Min keeps progress 1 on the last point.
            float exact = progress * (route.Count - 1);
            int index = (int)exact;
            return Vector2.Lerp(RegionalRoadNetwork.Point(route[index]),
                RegionalRoadNetwork.Point(route[Mathf.Min(index + 1, route.Count - 1)]),
                exact - index);
        }
    }

    public sealed class WorldMapArmyView : MonoBehaviour
    {
        WorldMapView view;
        Settlement.SettlementClock2D clock;
        GameObject routeRoot;
        RectTransform army, source;
        string boundId;
        int boundSeed;
        public void Configure(WorldMapView owner)
        {
            view = owner;
            clock = FindAnyObjectByType<Settlement.SettlementClock2D>();
        }
        RectTransform Marker(string name, Vector2 position, Vector2 size, Color color)
        {
            GameObject go = new(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(routeRoot.transform, false);
            rect.anchorMin = rect.anchorMax = position; rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            go.GetComponent<Image>().color = color;
            go.GetComponent<Image>().raycastTarget = false;
            return rect;
        }
        void Update()
        {
            if (view == null || clock == null) return;
            WorldArmyJourney journey = CampaignSession.State.worldMap.army;
            if (journey == null)
            {
                if (routeRoot != null) Destroy(routeRoot);
                boundId = null;
                // Moves the army light to a point outside the map's 0..1 anchor range.
                view.Lighting.SetArmy(new(-10, -10)); return;
            }
            // The trail is rebuilt only when the army or its seed changes.
            if (boundId != journey.id || boundSeed != journey.seed)
            {
                if (routeRoot != null) Destroy(routeRoot);
                routeRoot = new("Orc approach", typeof(RectTransform));
                RectTransform root = routeRoot.GetComponent<RectTransform>();
                root.SetParent(view.MapRect, false);
                root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
                root.offsetMin = root.offsetMax = Vector2.zero;
                // One dot for every eighth route point.
                for (int i = 0; i < journey.route.Count; i += 8)
                    Marker("Approach trail", RegionalRoadNetwork.Point(journey.route[i]),
                        new(3, 3), new(0.8f, 0.35f, 0.22f, 0.65f));
                source = Marker("Orc assembly point",
                    RegionalRoadNetwork.Point(journey.route[0]), new(17, 17),
                    new(0.48f, 0.16f, 0.12f));
                TextMeshProUGUI label = new GameObject("Assembly label",
                    typeof(RectTransform), typeof(TextMeshProUGUI))
                    .GetComponent<TextMeshProUGUI>();
                label.transform.SetParent(source, false);
                label.rectTransform.sizeDelta = new(150, 22);
                label.rectTransform.anchoredPosition = new(0, -22);
                label.font = view.Info.font; label.fontSize = 12;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
                // The label shows only the text before '·' of the string that a click shows in
                // full.
                label.text = GameLocalization.Get("world.army_source").Split('·')[0].Trim();
                label.color = new(1, 0.8f, 0.6f);
                // Only the source and the army take raycasts, so their buttons work and the other
                // markers never block clicks.
                source.GetComponent<Image>().raycastTarget = true;
                source.gameObject.AddComponent<Button>().onClick.AddListener(
                    () => view.Info.text = GameLocalization.Get("world.army_source"));
                army = Marker("Orc retaliation army", Vector2.zero, new(12, 18),
                    new(1, 0.38f, 0.18f));
                foreach (int x in new[] { -5, 5 })
                {
                    RectTransform torch = new GameObject("Torch", typeof(RectTransform),
                        typeof(Image)).GetComponent<RectTransform>();
                    torch.SetParent(army, false); torch.sizeDelta = new(3, 5);
                    torch.anchoredPosition = new(x, 7);
                    torch.GetComponent<Image>().color = new(1, 0.8f, 0.3f);
                    torch.GetComponent<Image>().raycastTarget = false;
                }
                army.GetComponent<Image>().raycastTarget = true;
                army.gameObject.AddComponent<Button>().onClick.AddListener(Describe);
                boundId = journey.id; boundSeed = journey.seed;
            }
            // Campaign minutes, with day 1 at minute 0, the same basis as arrivalMinute.
            double now = (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay;
            Vector2 position = WorldArmyTravel.Position(journey, now);
            army.anchorMin = army.anchorMax = position;
            // Counter-scales the markers so they keep their size on screen when the map is zoomed.
            army.localScale = source.localScale = Vector3.one / view.MapRect.localScale.x;
            view.Lighting.SetArmy(position);
        }
        void Describe()
        {
            WorldArmyJourney journey = CampaignSession.State.worldMap.army;
            if (journey == null) return;
            double remaining = journey.arrivalMinute
                - ((clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay);
            view.Info.text = remaining <= 0
                ? GameLocalization.Get("world.army_arrived")
                : GameLocalization.Format("world.army",
                    Mathf.CeilToInt((float)remaining / 60));
        }
    }
}
