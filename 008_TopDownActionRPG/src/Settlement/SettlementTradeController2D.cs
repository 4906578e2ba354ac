/*
 * Runs a merchant caravan's visit inside the settlement and keeps the campaign's trade state in
 * step with the world map and world events. Start waits until saved state is restored, then caches
 * scene services and subscribes to the clock. Update resyncs every half second of unscaled time,
 * then drives a stage machine: waiting for a site, entering, unloading, open or resting, packing
 * and exiting. Stage, site, entrance and member positions persist in
 * SettlementTrade.State.localVisit, while the spawned party is rebuilt whenever visuals are
 * cleared. Site and entrance planning reruns at most every five seconds, and only when the grid,
 * the building occupancy or the village centre changed.
 */
using System.Collections;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Items;
using TopDownActionRPG.WorldMap;
using TopDownActionRPG.WorldEvents;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>場内にのみ存在する隊商を、グリッド移動・商談で駆動し、交易状態を一元管理する。</summary>
    public sealed class SettlementTradeController2D : MonoBehaviour
    {
        [SerializeField] private GameObject merchantPrefab, stallPrefab;
        private SettlementClock2D clock;
        private DynamicNavigationGrid2D grid;
        private readonly CaravanSitePlanner planner = new CaravanSitePlanner();
        /// <summary>
        /// -1 means no plan has been made yet; Update resets both values whenever the bound state
        /// or visit changes.
        /// </summary>
        private int plannedNavigation = -1,plannedOccupancy=-1;
        private SettlementBuildGrid2D buildGrid;
        private SettlementTradeState bound;
        private CaravanParty2D party;
        private float nextSync, nextPlan;
        private bool ready, warehouseAvailable;
        private Vector2 plannedCenter;
        public Items.ItemInventory2D Inventory { get; private set; }
        public TradeCatalog Catalog { get; private set; }
        public int PartyCount { get { return party?.Count ?? 0; } }
        /// <summary>
        /// Counts minutes from the start of day 1: day 3 at minute 120 gives 2*1440+120 = 3000.
        /// Without a clock, the minute of day is taken as 0.
        /// </summary>
        public double AbsoluteMinute { get { return (Day - 1) * 1440d + (clock != null ? clock.MinuteOfDay : 0f); } }
        public int Day { get { return clock != null ? clock.CurrentDay : CampaignSession.Settlement.day; } }
        public bool HasWarehouse { get { return warehouseAvailable; } }
        public bool CanTrade
        {
            get
            {
                SettlementTradeState s = SettlementTrade.State;
                // Trading needs a working storehouse, business hours (skipped when there is no
                // clock), a commander not in tactical mode, the Trading phase and faction
                // relations that allow trade. A null state fails the phase check.
                return HasWarehouse && (clock == null || CaravanVisitRules.BusinessHours(clock.MinuteOfDay)) &&
                       FindAnyObjectByType<CommanderController2D>()?.IsTactical != true &&
                       s?.phase == CaravanPhase.Trading && FactionRelations.CanTrade(s);
            }
        }

        public WorldCaravanJourney Incoming
        {
            get
            {
                WorldMapState map = CampaignSession.State.worldMap;
                // Picks the inbound journey that arrives soonest after the current minute. It is
                // null when the world map or its caravan list is missing.
                return map?.caravans?.Where(j => j.phase == WorldCaravanPhase.Inbound && j.arrivalMinute > AbsoluteMinute).OrderBy(j => j.arrivalMinute).FirstOrDefault();
            }
        }
        public bool HasNotice
        {
            get
            {
                SettlementTradeState s=SettlementTrade.State;
                // A notice shows when the next caravan arrives within 600 minutes, or while a
                // visit is in the Arriving, Trading or Leaving phase.
                return (Incoming!=null&&Incoming.arrivalMinute-AbsoluteMinute<=600d)||s?.phase is CaravanPhase.Arriving or CaravanPhase.Trading or CaravanPhase.Leaving;
            }
        }
        public void Configure(GameObject traveler, GameObject tradingStall) { merchantPrefab = traveler; stallPrefab = tradingStall; }

        private IEnumerator Start()
        {
            // Lookups and the first Synchronize must see restored save data, so this waits while a
            // coordinator exists and has not restored; with no coordinator it proceeds at once.
            SettlementStateCoordinator coordinator = FindAnyObjectByType<SettlementStateCoordinator>();
            while (coordinator != null && !coordinator.HasRestored) yield return null;
            clock = FindAnyObjectByType<SettlementClock2D>(); grid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            buildGrid = FindAnyObjectByType<SettlementBuildGrid2D>();
            Inventory = FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            Catalog = TradeCatalog.Load(); ready = true;
            // Clock changes trigger a resync between the periodic calls made by Update.
            if (clock != null) clock.TimeChanged += OnClockChanged;
            Synchronize();
        }
        private void OnClockChanged(SettlementClock2D _) { Synchronize(); }

        /// <summary>商人の訪問段階と、交易できる日の担保を、一つの状態へ反映する。</summary>
        public void Synchronize()
        {
            // Does nothing before Start finishes, before the campaign is initialized or when the
            // catalog failed to load; otherwise it creates the trade state on first use.
            if (!ready || !CampaignSession.IsInitialized || Catalog == null) return; if (CampaignSession.State.trade == null) CampaignSession.State.trade = new SettlementTradeState();
            SettlementTradeState s = SettlementTrade.State;
            // A storehouse counts when its parent building is operational, or when it has no
            // PlacedBuilding2D parent at all.
            warehouseAvailable = Object.FindObjectsByType<VillageStorehouse2D>().Any(x => x.GetComponentInParent<PlacedBuilding2D>()?.IsOperational ?? true);
            // The forge flag is set when any constructed active station has a recipe that outputs
            // equipment_sword_basic.
            bool forge = ProductionWorkstation2D.ActiveStations.Any(x => x.IsConstructionReady && x.Recipes.Any(r => r.Outputs.Any(o => o.item != null && o.item.ItemId == "equipment_sword_basic")));
            // Order matters: the map is initialized and upgraded, the regional campaign advances
            // to the current minute (truncated to int), then trade advances. Caravan travel, world
            // events and diplomatic requests then read the updated trade state.
            WorldMapState map=(CampaignSession.State.worldMap??=new WorldMapState()); map.EnsureInitialized(CampaignSession.State.campaignId);map.UpgradeRegion();RegionalCampaign.Advance(map,(int)AbsoluteMinute);SettlementTrade.Advance(s, Catalog, Day, PrototypeAccess.CanUse(CampaignSession.Settlement.seasonStartDay > 0), forge,map);WorldCaravanTravel.Synchronize(map,s,AbsoluteMinute);CampaignSession.State.worldEvents??=new WorldEventInboxState();WorldEventInbox.Synchronize(CampaignSession.State.worldEvents,s,Day);DiplomaticRequests.Offer(CampaignSession.State.worldEvents,s,Catalog,Day);
        }

        private Vector2 VillageCenter
        {
            get
            {
                if (VillageGatheringPoint2D.Active != null) return VillageGatheringPoint2D.Active.transform.position;
                // Falls back from the gathering point to the storehouse delivery position, then to
                // the centre of the grid bounds.
                return FindAnyObjectByType<VillageStorehouse2D>()?.DeliveryPosition ?? grid.WorldBounds.center;
            }
        }
        private Vector2 EntryDirection
        {
            get
            {
                var journey=CampaignSession.State.worldMap.caravans.FirstOrDefault(j=>j.visit==SettlementTrade.State.visit);
                // Points from the last route node back towards the previous one, so the entrance
                // faces the road the caravan came in on. It defaults to left when there is no
                // matching journey or the route has fewer than two points.
                return journey?.route?.Count>1?RegionalRoadNetwork.Point(journey.route[^2])-RegionalRoadNetwork.Point(journey.route[^1]):Vector2.left;
            }
        }
        private void Update()
        {
            if (!ready||grid==null) return;
            // Uses unscaled time, so syncing continues while the game's time scale is zero.
            if (Time.unscaledTime>=nextSync) { nextSync=Time.unscaledTime+0.5f;Synchronize(); }
            SettlementTradeState state=SettlementTrade.State;if(state==null) return;
            // A different state object or a new visit id drops the old party and forces a replan
            // on the next planning check.
            if(!ReferenceEquals(bound,state)||state.localVisit?.visit!=state.visit) { ClearVisuals();bound=state;nextPlan=0;plannedOccupancy=plannedNavigation=-1;}
            if(state.phase==CaravanPhase.Absent) { ClearVisuals();return;}
            // The stage start time is set to now, so minimum stage durations count from creation.
            state.localVisit??=new CaravanVisitState(){visit=state.visit,stageStarted=AbsoluteMinute};var local=state.localVisit;
            if(local.stage==CaravanVisitStage.Complete){state.phase=CaravanPhase.Absent;ClearVisuals();return;}
            // With no local-phase journey for this visit, a leaving caravan completes and becomes
            // Absent; any other caravan waits for its route.
            if(!CampaignSession.State.worldMap.caravans.Any(j=>j.visit==state.visit&&j.phase==WorldCaravanPhase.Local)) { local.stage=state.phase==CaravanPhase.Leaving?CaravanVisitStage.Complete:CaravanVisitStage.WaitingForRoute;if(state.phase==CaravanPhase.Leaving)state.phase=CaravanPhase.Absent;ClearVisuals();return;}
            // Once the journey is local, the visit moves on to look for a site.
            if(local.stage==CaravanVisitStage.WaitingForRoute) Stage(CaravanVisitStage.WaitingForSite);
            if(Time.unscaledTime>=nextPlan)
            {
                nextPlan=Time.unscaledTime+5;Vector2 center=VillageCenter;
                // The replan is skipped when the navigation version, occupied cell count and
                // centre all match the last plan.
                if(grid.NavigationVersion!=plannedNavigation||(buildGrid?.OccupiedCellCount??0)!=plannedOccupancy||center!=plannedCenter)
                {
                    plannedNavigation=grid.NavigationVersion;plannedOccupancy=buildGrid?.OccupiedCellCount??0;plannedCenter=center;planner.Prepare(grid,center);
                    // Keeps the current entrance unless it was never chosen, is off the grid or is
                    // no longer walkable.
                    if(!local.entranceChosen||!grid.TryWorldToIndex(local.entrance,out int index)||!grid.IsWalkable(index))
                        if(planner.TryEntrance(EntryDirection,out var entrance)) { local.entrance=entrance;local.entranceChosen=true;}
                    // The site is never re-chosen while Packing or Exiting. A new site resets each
                    // member's delivery and decision state, then the visit goes to Entering, or to
                    // WaitingForSite if no site was found.
                    if(local.stage!=CaravanVisitStage.Packing&&local.stage!=CaravanVisitStage.Exiting&&(!local.siteChosen||!planner.Valid(local.site))) { local.siteChosen=planner.TrySite(out local.site);foreach(var member in local.members){member.delivered=false;member.nextDecision=0;} Stage(local.siteChosen?CaravanVisitStage.Entering:CaravanVisitStage.WaitingForSite);}
                }
            }
            // Nothing spawns until an entrance exists and both prefabs are assigned.
            if(!local.entranceChosen||merchantPrefab==null||stallPrefab==null) return;
            party??=new CaravanParty2D(transform,merchantPrefab,stallPrefab,grid,state,Catalog);
            switch(local.stage)
            {
                case CaravanVisitStage.Open:case CaravanVisitStage.Resting:
                    // Open and resting are set before the pause check, so phase and stage reflect
                    // the hours even while time is stopped. Without a clock, minute 480 is used.
                    if(state.phase!=CaravanPhase.Leaving) { bool open=HasWarehouse&&CaravanVisitRules.BusinessHours(clock!=null?clock.MinuteOfDay:480);state.phase=open?CaravanPhase.Trading:CaravanPhase.Arriving;local.stage=open?CaravanVisitStage.Open:CaravanVisitStage.Resting;}break;
            }
            // While time is stopped the party halts and positions are captured, but stages do not
            // advance.
            if(Time.deltaTime<=0 || (clock!=null&&(!clock.TimePasses||clock.InternalTimeScale<=0)))
            {party.Stop();party.Capture();return;}
            // Broken relations force departure.
            if(!FactionRelations.CanTrade(state))state.phase=CaravanPhase.Leaving;
            // A caravan with a stall packs it first; one with no site goes straight to Exiting.
            if(state.phase==CaravanPhase.Leaving&&local.stage is not CaravanVisitStage.Packing and not CaravanVisitStage.Exiting) Stage(local.siteChosen?CaravanVisitStage.Packing:CaravanVisitStage.Exiting);
            switch(local.stage)
            {
                case CaravanVisitStage.WaitingForSite:party.Stop();state.phase=CaravanPhase.Arriving;break;
                // The party walks to the cell just below the chosen site.
                case CaravanVisitStage.Entering: state.phase=CaravanPhase.Arriving;if(party.TickTravel(local.site+Vector2.down))Stage(CaravanVisitStage.Unloading);break;
                case CaravanVisitStage.Unloading:
                    // Opening needs the unload to finish and at least 30 game minutes in this
                    // stage; the faction contact is recorded at that point.
                    state.phase=CaravanPhase.Arriving;if(party.TickUnload(AbsoluteMinute)&&AbsoluteMinute-local.stageStarted>=30){Stage(CaravanVisitStage.Open);FactionRelations.Contact(state);}break;
                case CaravanVisitStage.Open:case CaravanVisitStage.Resting:
                {
                    bool open=HasWarehouse&&CaravanVisitRules.BusinessHours(clock!=null?clock.MinuteOfDay:480);
                    state.phase=open?CaravanPhase.Trading:CaravanPhase.Arriving;local.stage=open?CaravanVisitStage.Open:CaravanVisitStage.Resting;
                    // The resting flag passed to the party is true outside business hours or
                    // without a warehouse.
                    party.TickStay(AbsoluteMinute,!open);break;
                }
                // Packing lasts at least 25 game minutes.
                case CaravanVisitStage.Packing: if(party.TickPacking()&&AbsoluteMinute-local.stageStarted>=25)Stage(CaravanVisitStage.Exiting);break;
                case CaravanVisitStage.Exiting:
                    // Returns before the position capture below, because the party has just been
                    // disposed and the saved position cleared.
                    if(party.TickTravel(local.entrance)) {Stage(CaravanVisitStage.Complete);WorldCaravanTravel.Leave(CampaignSession.State.worldMap,state,AbsoluteMinute);state.phase=CaravanPhase.Absent;state.positionSaved=false;ClearVisuals();return;}
                    break;
            }
            // The first member's position is saved as the caravan's location.
            party.RefreshStall(state, Catalog);party.Capture();state.x=local.members[0].position.x;state.y=local.members[0].position.y;state.positionSaved=true;
        }
        /// <summary>
        /// Resets the stage start time and every member's decision timer, so minimum durations and
        /// choices restart from the change.
        /// </summary>
        private void Stage(CaravanVisitStage stage){var l=SettlementTrade.State.localVisit;l.stage=stage;l.stageStarted=AbsoluteMinute;foreach(var m in l.members)m.nextDecision=0;}
        private void ClearVisuals() { party?.Dispose();party=null; }
        private void OnDestroy() { ClearVisuals();if(clock!=null)clock.TimeChanged-=OnClockChanged; }
        public void Locate()
        {
            // Centres the camera on the lead merchant when a party exists; otherwise focuses the
            // world map on the incoming caravan.
            if(party!=null&&SettlementTrade.State.localVisit.members.Count>0)FindAnyObjectByType<CommanderController2D>()?.SetCamera(SettlementTrade.State.localVisit.members[0].position,1f);
            else if(Incoming!=null)FindAnyObjectByType<WorldMapController2D>()?.FocusCaravan(Incoming.id);
        }
        public string StatusText
        {
            get
            {
                SettlementTradeState s = SettlementTrade.State;
                // Shows the locked text until a first arrival day has been set.
                if (s == null || s.firstArrivalDay == 0) return GameLocalization.Get("trade.locked");
                // The stage defaults to Entering when no local visit exists. Hours until departure
                // round up and never go below zero: 90 minutes left shows 2.
                if(s.phase!=CaravanPhase.Absent)return GameLocalization.Format("caravan.local_status",FactionRelations.Name(s.factionId),GameLocalization.Get("caravan.stage."+(s.localVisit?.stage??CaravanVisitStage.Entering)),3,Mathf.Max(0,Mathf.CeilToInt((float)(CaravanVisitRules.Departure(s)-AbsoluteMinute)/60f)));
                WorldCaravanJourney incoming=Incoming;
                // With no caravan inbound, shows the next expected arrival day.
                if(incoming==null)return GameLocalization.Format("trade.expected",SettlementTrade.NextArrival(s,Day));
                // Multi-line travel descriptions are joined onto one line with " · ".
                return WorldCaravanTravel.Description(incoming,AbsoluteMinute).Replace("\n"," · ");
            }
        }
    }
}
