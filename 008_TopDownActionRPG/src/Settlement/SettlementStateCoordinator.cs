/*
 * Saves and reloads the settlement scene's live state through CampaignSession. Capture gathers
 * clock time, player position and vitals, farm plots, trees, work designations, work progress,
 * production queues and carried-over campaign values into a new SettlementState, then hands it to
 * CampaignSession.ReplaceSettlementState. Restore writes CampaignSession.Settlement back onto
 * scene objects, at most once per component. A scene-load hook adds the coordinator to the
 * ExpeditionService's GameObject when none is found, and Start runs Restore before adding any
 * missing village components. Saved records are matched to live objects by stable ids, with anchor
 * or position fallbacks for plots and trees; for work progress, designations and queues the last
 * record per id wins.
 */
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Diagnostics;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// DefaultExecutionOrder(100) makes this component's Start, and so Restore, run after
    /// components with the default order of zero in the same frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class SettlementStateCoordinator : MonoBehaviour
    {
        /// <summary>
        /// Largest world-space distance at which a saved tree with no matching id may claim a live
        /// tree. For example, a save at (3.00, 2.00) matches a live tree at (3.05, 2.00), 0.05
        /// away, but not one at (3.10, 2.00).
        /// </summary>
        const float TreeMatchDistance = .08f;

        /// <summary>
        /// May be left null in the inspector; ResolveReferences fills any missing reference from
        /// the scene before Restore and again during Capture.
        /// </summary>
        [SerializeField] SettlementClock2D clock;
        [SerializeField] Transform player;
        [SerializeField] NaturalTreeSpawner2D naturalTreeSpawner;

        /// <summary>
        /// Set as soon as Restore starts work, even when there is no initialized snapshot, so Start
        /// and any outside caller apply saved state at most once.
        /// </summary>
        public bool HasRestored{get;private set;}
        /// <summary>
        /// Time spent in Start on Restore plus adding the melee and bandit raid controllers; the
        /// components added after the stopwatch stops are not counted.
        /// </summary>
        public double RestoreMilliseconds{get;private set;}

        /// <summary>
        /// Runs once before the first scene loads. Removing the handler before adding it keeps a
        /// single subscription if this method runs again in the same domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterSceneHook()
        {
            SceneManager.sceneLoaded -= EnsureCoordinator;
            SceneManager.sceneLoaded += EnsureCoordinator;
        }

        /// <summary>
        /// On every scene load, attaches a coordinator to the ExpeditionService's GameObject, but
        /// only in scenes that have an ExpeditionService and only when no coordinator is found.
        /// </summary>
        static void EnsureCoordinator(Scene _, LoadSceneMode __)
        {
            ExpeditionService service=FindAnyObjectByType<ExpeditionService>();
            if(service==null || FindAnyObjectByType<SettlementStateCoordinator>()!=null)return;
            service.gameObject.AddComponent<SettlementStateCoordinator>();
        }
        /// <summary>
        /// Lets a builder inject references before Start; because ResolveReferences only fills null
        /// fields, these values are kept.
        /// </summary>
        public void Configure(SettlementClock2D settlementClock,Transform playerTransform,NaturalTreeSpawner2D treeSpawner)
        {
            clock=settlementClock;
            player=playerTransform;
            naturalTreeSpawner=treeSpawner;
        }
        /// <summary>
        /// Restore runs first, so saved time, player, plots, trees and queues are in place before
        /// the components below are added; AddComponent runs each one's Awake immediately. Each add
        /// is guarded so an existing component is reused rather than duplicated.
        /// </summary>
        void Start()
        {
            var restoreStopwatch=Stopwatch.StartNew();
            Restore();
            if(GetComponent<SettlementMeleeController2D>()==null)gameObject.AddComponent<SettlementMeleeController2D>();
            if(GetComponent<TopDownActionRPG.Siege.SettlementBanditRaidController2D>()==null)gameObject.AddComponent<TopDownActionRPG.Siege.SettlementBanditRaidController2D>();
            restoreStopwatch.Stop();
            RestoreMilliseconds=restoreStopwatch.Elapsed.TotalMilliseconds;
            if(GetComponent<FamilyPopulationService2D>()==null)gameObject.AddComponent<FamilyPopulationService2D>();
            if(GetComponent<HouseholdLevelMarkers2D>()==null)gameObject.AddComponent<HouseholdLevelMarkers2D>();
            if(GetComponent<SettlementWater2D>()==null)gameObject.AddComponent<SettlementWater2D>();
            if(GetComponent<VillageLifeController2D>()==null)gameObject.AddComponent<VillageLifeController2D>();
            // Footpaths live on a child object named "Village roads"; GetComponentInChildren also
            // finds one on this object itself.
            if(GetComponentInChildren<VillageFootpaths2D>()==null)
            {
                GameObject paths=new("Village roads");
                paths.transform.SetParent(transform,false);
                paths.AddComponent<VillageFootpaths2D>();
            }
            if(GetComponent<VillageLeisure2D>()==null)gameObject.AddComponent<VillageLeisure2D>();
            if(GetComponent<TopDownActionRPG.Presentation.HouseholdCookingVisuals2D>()==null)gameObject.AddComponent<TopDownActionRPG.Presentation.HouseholdCookingVisuals2D>();
            if(GetComponent<TopDownActionRPG.Presentation.HouseholdMealGround2D>()==null)gameObject.AddComponent<TopDownActionRPG.Presentation.HouseholdMealGround2D>();
        }
        /// <summary>
        /// The synchronize, flush and capture calls all run before CampaignSession.Settlement is
        /// read and the snapshot is built, so anything they write to the session is included in it.
        /// </summary>
        public void Capture()
        {
            FindAnyObjectByType<TopDownActionRPG.Farming.FarmZoneManager2D>()?.CompletePlanning();
            GetComponent<SettlementMeleeController2D>()?.Synchronize();
            var soldiers=FindAnyObjectByType<TopDownActionRPG.Settlement.VillageSoldierPresentationController2D>();
            if(soldiers!=null)foreach(var proxy in soldiers.Proxies)if(proxy!=null)proxy.CapturePosition();
            VillageMoodService2D.Active?.Synchronize();
            GetComponentInChildren<VillageFootpaths2D>()?.Synchronize();
            GetComponent<VillageLeisure2D>()?.Synchronize();
            // Villagers flush earned labor before work progress and the daily ledger are read
            // further down.
            foreach(var villager in FindObjectsByType<VillagerBrain2D>()) villager.FlushEarnedLabor();
            // Ensures the clock and player lookups below use scene objects even when this
            // component was added at runtime without Configure.
            ResolveReferences();
            foreach(var feedWork in FindObjectsByType<PigFeedingWork2D>()) feedWork.CapturePosition();
            foreach(var transferWork in FindObjectsByType<LivestockTransferWork2D>()) transferWork.CapturePosition();
            FindAnyObjectByType<SettlementTradeController2D>()?.Synchronize();
            FindAnyObjectByType<SettlementImmigrationController2D>()?.Synchronize();
            FindAnyObjectByType<VillagePopulationManager2D>()?.CaptureForSceneTransition();
            FindAnyObjectByType<SettlementBuildingSessionBinding2D>()?.CaptureNow();
            foreach(var pen in FindObjectsByType<LivestockPen2D>()) pen.Synchronize();
            // The previous campaign state supplies values this method does not gather from live
            // objects, and serves as the fallback when a live source is missing, as with the
            // commander camera, farm zones and ground item piles.
            var campaign=CampaignSession.Settlement;
            var commander=FindAnyObjectByType<CommanderController2D>();
            // Camera fields come from the commander only when it exists and reports Ready;
            // otherwise the earlier saved camera is carried forward. Without a clock the time is
            // day 1, 06:00, fraction 0, and without a player the position is (0, 0). Both vitals
            // flags are always written as true.
            var snapshot=new SettlementState{mapCoordinateVersion=5,initialized=true,villageAlert=campaign.villageAlert,
                commanderCameraInitialized=(commander!=null&&commander.Ready)||campaign.commanderCameraInitialized,
                commanderCameraX=commander!=null&&commander.Ready?commander.CameraPosition.x:campaign.commanderCameraX,
                commanderCameraY=commander!=null&&commander.Ready?commander.CameraPosition.y:campaign.commanderCameraY,
                commanderCameraZoom=commander!=null&&commander.Ready?commander.Zoom:campaign.commanderCameraZoom,
                day=clock!=null?clock.CurrentDay:1,hour=clock!=null?clock.Hour:6,minute=clock!=null?clock.Minute:0,
                minuteFraction=clock!=null?clock.MinuteFraction:0,playerX=player!=null?player.position.x:0,
                playerY=player!=null?player.position.y:0,playerVitalsInitialized=true,
                playerHealthNormalized=CapturePlayerHealth(),playerWater=CapturePlayerWater(),
                playerStaminaInitialized=true,playerStamina=CapturePlayerStamina(),
                lastUpkeepDay=campaign.lastUpkeepDay, seasonStartDay=campaign.seasonStartDay,
                seasonElapsedOffset=campaign.seasonElapsedOffset,
                // Deliberately not stored by reference: a shallow copy of the old list
                // would silently mutate the restored state during later captures.
                heating=JsonUtility.FromJson<SettlementHeatingState>(JsonUtility.ToJson(campaign.heating??new SettlementHeatingState())),
                plantedCropCount=campaign.plantedCropCount, harvestedFoodDelivered=campaign.harvestedFoodDelivered,
                foodShortageActive=campaign.foodShortageActive, lastFoodRequired=campaign.lastFoodRequired, lastFoodConsumed=campaign.lastFoodConsumed,
                farmPlots=CaptureFarmPlots(),
                footpaths=campaign.footpaths??new VillageFootpathState(),
                villageLifeDemoVersion=campaign.villageLifeDemoVersion,
                leisureVisits=campaign.leisureVisits??new List<VillageLeisureVisitState>(),
                farmZones=FindAnyObjectByType<TopDownActionRPG.Farming.FarmZoneManager2D>()?.CaptureZones()??campaign.farmZones??new List<FarmZoneState>(),
                trees=CaptureTrees(),forestPopulationInitialized=true,
                resourceWorkDesignations=CaptureResourceWorkDesignations(),
                villageWorkProgress=CaptureVillageWorkProgress(),
                groundItemPiles=FindAnyObjectByType<VillageLogisticsService2D>()?.CapturePiles() ?? campaign.groundItemPiles ?? new List<GroundItemPileState>(),
                productionQueues=CaptureProductionQueues(),preferredMiningItemId=CampaignSession.Settlement.preferredMiningItemId,
                dailyWorkLedger=CopyDailyWorkLedger(campaign.dailyWorkLedger,clock!=null?clock.CurrentDay:1)};
            CampaignSession.ReplaceSettlementState(snapshot);
        }
        /// <summary>
        /// Applies the snapshot in dependency order. Zones follow plots because RestoreZones
        /// receives the plot states, and tree work providers are rebound only after RestoreTrees
        /// has matched, spawned or destroyed trees. Work progress and queues come last.
        /// </summary>
        public void Restore()
        {
            if(HasRestored)return;
            ResolveReferences();
            var snapshot=CampaignSession.Settlement;
            // HasRestored is set before the snapshot check. A scene with no saved state therefore
            // still counts as restored, and a later call will not apply a snapshot that Capture
            // writes afterwards.
            HasRestored=true;
            if(snapshot==null||!snapshot.initialized)return;
            clock?.RestoreTime(snapshot.day,snapshot.hour,snapshot.minute,snapshot.minuteFraction);
            RestorePlayer(snapshot);
            RestoreFarmPlots(snapshot.farmPlots);
            FindAnyObjectByType<TopDownActionRPG.Farming.FarmZoneManager2D>()?.RestoreZones(snapshot.farmZones,snapshot.farmPlots);
            RestoreTrees(snapshot.trees,snapshot.forestPopulationInitialized);
            RestoreResourceWorkDesignations(snapshot.resourceWorkDesignations);
            RebindTreeWorkProviders();
            RestoreVillageWorkProgress(snapshot.villageWorkProgress);
            RestoreProductionQueues(snapshot.productionQueues);
        }
        /// <summary>
        /// Only fills null references, using the first object of each type found in the scene; the
        /// player is taken from the object carrying SettlementPlayerInput2D.
        /// </summary>
        void ResolveReferences()
        {
            if(clock==null)clock=FindAnyObjectByType<SettlementClock2D>();
            if(naturalTreeSpawner==null)naturalTreeSpawner=FindAnyObjectByType<NaturalTreeSpawner2D>();
            if(player==null){var playerInput=FindAnyObjectByType<SettlementPlayerInput2D>();player=playerInput!=null?playerInput.transform:null;}
        }
        /// <summary>
        /// Saves only plots whose parent PlacedBuilding2D is registered. Each record keeps both the
        /// building's instance id and its anchor, so RestoreFarmPlots can match by either. A plot
        /// with no zone or no crop stores an empty string.
        /// </summary>
        static List<FarmPlotState> CaptureFarmPlots(){
            var result=new List<FarmPlotState>();
            foreach(var plot in FindObjectsByType<FarmPlot2D>()){
                var building=plot.GetComponentInParent<PlacedBuilding2D>();
                if(building==null||!building.IsRegistered)continue;
                result.Add(new FarmPlotState{buildingInstanceId=building.InstanceId,
                    zoneId=plot.GetComponent<TopDownActionRPG.Farming.FarmZoneMember2D>()?.Zone?.ZoneId??string.Empty,
                    anchorX=building.Anchor.x,anchorY=building.Anchor.y,
                    cropId=plot.Crop!=null?plot.Crop.CropId:string.Empty,
                    seasonalInitialized=true,seasonal=plot.SeasonalState.Copy(),
                    growthStage=plot.GrowthStage,
                    wateredGrowthDays=plot.WateredGrowthDays,wateredToday=plot.WateredToday,withered=plot.IsWithered,
                    soilPreparationInitialized=true,soilPrepared=plot.SoilPrepared});
            }
            return result;
        }
        /// <summary>
        /// Trees without a lifecycle are skipped. The id comes from EnsureIdentity, and the world
        /// position is saved so RestoreTrees can fall back to a distance match.
        /// </summary>
        static List<TreeState> CaptureTrees()
        {
            return FindObjectsByType<TreeResource2D>().Where(tree=>tree!=null&&tree.Lifecycle!=null).Select(tree=>new TreeState{instanceId=tree.EnsureIdentity(),
                definitionId=tree.Definition!=null?tree.Definition.TreeId:string.Empty,
                x=tree.transform.position.x,y=tree.transform.position.y,stageIndex=tree.CurrentStageIndex,
                stageStartedDay=tree.StageStartedDay,standing=tree.IsStanding,felledDay=tree.FelledDay,
                playerChopActionsCompleted=tree.PlayerChopActionsCompleted}).ToList();
        }

        /// <summary>
        /// Saves only providers with a non-blank target id, a work type and more than zero
        /// accumulated labor minutes. ProductionWorkstation2D is excluded here; stations are
        /// captured through CaptureProductionQueues. savedDay is the clock's current day, or 1 when
        /// there is no clock.
        /// </summary>
        static List<VillageWorkProgressState> CaptureVillageWorkProgress(){
            int currentDay=FindAnyObjectByType<SettlementClock2D>()?.CurrentDay??1;
            return FindObjectsByType<MonoBehaviour>().OfType<IPersistentVillageWorkProvider>().Where(provider=>provider!=null&&provider is not ProductionWorkstation2D&&!string.IsNullOrWhiteSpace(provider.WorkTargetId)&&provider.ProgressWorkType.HasValue&&provider.AccumulatedLaborMinutes>0f)
                .Select(provider=>new VillageWorkProgressState{targetId=provider.WorkTargetId,workType=(int)provider.ProgressWorkType.Value,
                    assignedResidentId=provider.AssignedResidentId,
                    accumulatedLaborMinutes=provider.AccumulatedLaborMinutes,
                    requiredLaborMinutes=provider.RequiredLaborMinutes,savedDay=currentDay}).ToList();
        }
        /// <summary>
        /// Saves only targets that have an owner, a non-blank id and an order other than None, each
        /// flagged designated; targets left out are reset to None on restore.
        /// </summary>
        static List<ResourceWorkDesignationState> CaptureResourceWorkDesignations(){
            return FindObjectsByType<MonoBehaviour>()
                .OfType<IResourceWorkDesignationTarget>()
                .Where(target=>target.Owner!=null&&target.CurrentWorkOrder!=ResourceWorkOrder.None&&!string.IsNullOrWhiteSpace(target.WorkDesignationId))
                .Select(target=>new ResourceWorkDesignationState
                {
                    targetId=target.WorkDesignationId,order=(int)target.CurrentWorkOrder,designated=true
                }).ToList();
        }
        /// <summary>
        /// Starts from each live station's queue, then keeps earlier saved queues for stations
        /// absent from this scene so they survive the capture. A kept entry must still hold work:
        /// below version 2 it needs a recipe id, from version 2 at least one order. Example: a
        /// version-2 queue for an absent station with three orders is kept, while one with a null
        /// or empty order list is dropped.
        /// </summary>
        static List<ProductionQueueState> CaptureProductionQueues(){var stations=FindObjectsByType<ProductionWorkstation2D>();var result=stations.Select(station=>station?.CaptureQueueState()).Where(state=>state!=null).ToList();var liveIds=new HashSet<string>(stations.Select(x=>x.StationId));result.AddRange((CampaignSession.Settlement.productionQueues??new List<ProductionQueueState>()).Where(x=>x!=null&&!liveIds.Contains(x.stationId)&&(x.version<2?!string.IsNullOrEmpty(x.recipeId):(x.orders?.Count>0))));return result;}
        /// <summary>
        /// A null ledger, or one from another day, yields a fresh ledger for the current day (at
        /// least 1) with every count at zero but the farming, chopping, planting and mining
        /// remainders carried over; a day-4 ledger captured on day 5 becomes day 5 with its
        /// remainders. Otherwise every field is copied into a new object, so the snapshot does not
        /// share the session's ledger.
        /// </summary>
        static VillageDailyWorkLedgerState CopyDailyWorkLedger(VillageDailyWorkLedgerState source,int currentDay)
        {
            if(source==null||source.day!=currentDay)return new VillageDailyWorkLedgerState{day=Mathf.Max(1,currentDay),
                farmingRemainder=source!=null?source.farmingRemainder:0,choppingRemainder=source!=null?source.choppingRemainder:0,
                plantingTreesRemainder=source!=null?source.plantingTreesRemainder:0,miningRemainder=source!=null?source.miningRemainder:0};
            return new VillageDailyWorkLedgerState{day=source.day,
                farmPlotsPlanted=source.farmPlotsPlanted,farmPlotsTilled=source.farmPlotsTilled,farmPlotsWatered=source.farmPlotsWatered,
                farmPlotsHarvested=source.farmPlotsHarvested,treesChopped=source.treesChopped,treesPlanted=source.treesPlanted,
                stoneMiningActions=source.stoneMiningActions,smeltingActions=source.smeltingActions,forgingActions=source.forgingActions,
                farmingRemainder=source.farmingRemainder,choppingRemainder=source.choppingRemainder,sawingShiftMinutes=source.sawingShiftMinutes,
                plantingTreesRemainder=source.plantingTreesRemainder,miningRemainder=source.miningRemainder};
        }
        /// <summary>
        /// Moves the Rigidbody2D and the transform together and zeroes velocity, so physics does
        /// not carry the player away from the restored point; z is kept. Vitals are restored only
        /// when the snapshot marks them initialized, and stamina refills when its own flag is
        /// unset.
        /// </summary>
        void RestorePlayer(SettlementState snapshot)
        {
            if(player==null)return;
            var restoredPosition=new Vector2(snapshot.playerX,snapshot.playerY);
            var body=player.GetComponent<Rigidbody2D>();
            if(body!=null){body.position=restoredPosition;body.linearVelocity=Vector2.zero;}
            player.position=new Vector3(restoredPosition.x,restoredPosition.y,player.position.z);
            if(snapshot.playerVitalsInitialized)
            {
                player.GetComponent<TopDownActionRPG.Combat.Health2D>()?.RestoreNormalized(snapshot.playerHealthNormalized);
                player.GetComponent<WaterContainer2D>()?.RestoreCurrent(snapshot.playerWater);
                var stamina=player.GetComponent<PlayerStamina2D>();
                if(snapshot.playerStaminaInitialized)stamina?.RestoreCurrent(snapshot.playerStamina);
                else stamina?.Refill();
            }
        }
        /// <summary>
        /// Fallbacks when the player or the component is missing: health 1 (full, normalized),
        /// water 0, stamina 100.
        /// </summary>
        float CapturePlayerHealth()
        {
            var health=player!=null?player.GetComponent<TopDownActionRPG.Combat.Health2D>():null;
            return health!=null?health.Normalized:1f;
        }
        int CapturePlayerWater()
        {
            var inventory=player!=null?player.GetComponent<WaterContainer2D>():null;
            return inventory!=null?inventory.Current:0;
        }
        int CapturePlayerStamina()
        {
            var stamina=player!=null?player.GetComponent<PlayerStamina2D>():null;
            return stamina!=null?stamina.Current:100;
        }
        /// <summary>
        /// Each saved plot is matched first by building instance id, then by anchor cell. When
        /// several live plots share an anchor or an id, the first one found is used, and saved
        /// plots with no match are skipped. A save without the soil flag counts as prepared, and
        /// seasonal data is passed only when it was recorded.
        /// </summary>
        static void RestoreFarmPlots(IReadOnlyList<FarmPlotState> states)
        {
            if(states==null||states.Count==0)return;
            var plotBuildings=FindObjectsByType<FarmPlot2D>().Select(plot=>new{Plot=plot,Building=plot.GetComponentInParent<PlacedBuilding2D>()}).Where(pair=>pair.Building!=null).ToArray();
            var plots=plotBuildings.GroupBy(pair=>pair.Building.Anchor).Select(group=>new{Key=group.Key,Plot=group.First().Plot}).ToDictionary(x=>x.Key,x=>x.Plot);
            var identities=plotBuildings.Where(pair=>!string.IsNullOrWhiteSpace(pair.Building.InstanceId))
                .GroupBy(pair=>pair.Building.InstanceId).Select(group=>new{Key=group.Key,Plot=group.First().Plot}).ToDictionary(x=>x.Key,x=>x.Plot);
            foreach(var state in states)
            {
                var key=new Vector2Int(state.anchorX,state.anchorY);
                FarmPlot2D plot=null;
                // The anchor lookup runs only when the id is blank or unknown, because the &&
                // stops as soon as the id lookup succeeds.
                if((string.IsNullOrWhiteSpace(state.buildingInstanceId)||!identities.TryGetValue(state.buildingInstanceId,out plot))&&!plots.TryGetValue(key,out plot))continue;
                plot.RestoreState(state.cropId,state.growthStage,state.wateredGrowthDays,state.wateredToday,state.withered,
                   !state.soilPreparationInitialized || state.soilPrepared, state.seasonalInitialized?state.seasonal:null);
            }
        }
        /// <summary>
        /// A forest never initialized and with no saved trees keeps the scene's trees and marks the
        /// session's forest as initialized. Otherwise each saved tree claims a live tree by
        /// instance id, or else the nearest one within TreeMatchDistance. Claimed trees leave the
        /// candidate list so no two records share one. Unmatched records are spawned through
        /// naturalTreeSpawner, and unclaimed live trees are destroyed.
        /// </summary>
        void RestoreTrees(IReadOnlyList<TreeState> states,bool forestPopulationInitialized)
        {
            if(!forestPopulationInitialized && (states==null || states.Count==0)){CampaignSession.Settlement.forestPopulationInitialized=true;return;}
            if(states==null)return;
            var live=new List<TreeResource2D>(FindObjectsByType<TreeResource2D>());
            foreach(var state in states)
            {
                var position=new Vector2(state.x,state.y);
                var tree=live.FirstOrDefault(candidate=>!string.IsNullOrWhiteSpace(state.instanceId)&&candidate.InstanceId==state.instanceId)
                    ?? live.OrderBy(candidate=>((Vector2)candidate.transform.position-position).sqrMagnitude).FirstOrDefault(candidate=>Vector2.Distance(candidate.transform.position,position)<=TreeMatchDistance);
                if(tree!=null)
                {
                    live.Remove(tree);
                    tree.RestoreIdentity(state.instanceId);
                    var catalog=TreeSpeciesCatalog.Load();
                    var species=catalog?.Resolve(state.definitionId);
                    // A matched tree whose lifecycle differs from the saved species is
                    // reconfigured at the saved stage before RestoreState applies the stage
                    // timing.
                    if(species!=null && tree.Lifecycle!=species.lifecycle)tree.ConfigureLifecycle(species.lifecycle,state.stageIndex);
                    tree.RestoreState(state.stageIndex,state.stageStartedDay,state.standing,state.felledDay,state.playerChopActionsCompleted);
                }
                else naturalTreeSpawner?.RestoreTree(position,state.stageIndex,state.stageStartedDay,state.standing,state.felledDay,state.instanceId,state.playerChopActionsCompleted,state.definitionId);
            }
            // Destroy only completes at the end of the frame, so orphans are deactivated first to
            // keep them out of the object searches run by the restore steps that follow.
            foreach(var orphan in live)if(orphan!=null){orphan.gameObject.SetActive(false);Destroy(orphan.gameObject);}
        }
        /// <summary>
        /// Records with blank ids are dropped and the last record per target id wins. Work types
        /// that are not defined VillageWorkType values are ignored, and providers without a record
        /// keep their current progress.
        /// </summary>
        static void RestoreVillageWorkProgress(IReadOnlyList<VillageWorkProgressState> states)
        {
            if(states==null||states.Count==0) return;
            var progressByTarget=states.Where(state=>state!=null&&!string.IsNullOrWhiteSpace(state.targetId))
                .GroupBy(state=>state.targetId).Select(group=>group.Last()).ToDictionary(state=>state.targetId);
            foreach(var provider in FindObjectsByType<MonoBehaviour>().OfType<IPersistentVillageWorkProvider>())
            {
                if(provider!=null&&!string.IsNullOrWhiteSpace(provider.WorkTargetId)&&progressByTarget.TryGetValue(provider.WorkTargetId,out var state)
                    &&System.Enum.IsDefined(typeof(VillageWorkType),state.workType))
                    provider.RestoreWorkProgress((VillageWorkType)state.workType,state.accumulatedLaborMinutes);
            }
        }
        /// <summary>
        /// Every owned target is first reset to None, so targets missing from the save, or a save
        /// with no designations, end with no work order. The last record per id wins, compared
        /// ordinally.
        /// </summary>
        static void RestoreResourceWorkDesignations(IReadOnlyList<ResourceWorkDesignationState> states)
        {
            var providers=FindObjectsByType<MonoBehaviour>()
                .OfType<IResourceWorkDesignationTarget>()
                .Where(target=>target.Owner!=null)
                .ToArray();
            foreach(var provider in providers) provider.SetWorkOrder(ResourceWorkOrder.None);
            if(states==null||states.Count==0) return;

            var orderByTarget=states.Where(state=>state!=null&&!string.IsNullOrWhiteSpace(state.targetId))
                .GroupBy(state=>state.targetId,System.StringComparer.Ordinal)
                .Select(group=>group.Last())
                .ToDictionary(state=>state.targetId,System.StringComparer.Ordinal);
            foreach(var provider in providers)
            {
                if(!string.IsNullOrWhiteSpace(provider.WorkDesignationId)&&orderByTarget.TryGetValue(provider.WorkDesignationId,out var state))
                {
                    // An undefined stored value becomes None. A None order still flagged
                    // designated falls back to the provider's LegacyWorkOrder, as with a stored
                    // value outside the enum and designated true. The order is applied only if the
                    // provider supports it; otherwise the target stays at None.
                    var order=System.Enum.IsDefined(typeof(ResourceWorkOrder),state.order)
                        ?(ResourceWorkOrder)state.order:ResourceWorkOrder.None;
                    if(order==ResourceWorkOrder.None&&state.designated)order=provider.LegacyWorkOrder;
                    if(provider.SupportsWorkOrder(order))provider.SetWorkOrder(order);
                }
            }
        }
        /// <summary>
        /// Runs after RestoreTrees, so providers on the trees present after matching and spawning
        /// are configured with the scene's current work board and navigation grid.
        /// </summary>
        static void RebindTreeWorkProviders()
        {
            var board=FindAnyObjectByType<VillageWorkBoard2D>();
            var grid=FindAnyObjectByType<DynamicNavigationGrid2D>();
            foreach(var provider in FindObjectsByType<TreeWorkProvider2D>())
                if(provider!=null&&provider.Tree!=null)provider.Configure(provider.Tree,board,grid,null,60f);
        }
        /// <summary>
        /// Every station's queue is cleared first, so stations without a saved record end up empty.
        /// The last record per station id wins.
        /// </summary>
        static void RestoreProductionQueues(IReadOnlyList<ProductionQueueState> states)
        {
            foreach(var station in FindObjectsByType<ProductionWorkstation2D>()) station.ClearQueueForRestore();
            if(states==null||states.Count==0)return;
            var byStation=states.Where(state=>state!=null&&!string.IsNullOrWhiteSpace(state.stationId))
                .GroupBy(state=>state.stationId).Select(group=>group.Last()).ToDictionary(state=>state.stationId);
            foreach(var station in FindObjectsByType<ProductionWorkstation2D>())if(station!=null&&byStation.TryGetValue(station.StationId,out var state))station.RestoreQueueState(state);
        }
    }
}
