/*
 * Repairs a deserialized campaign state in place and migrates older saves to the current layout.
 * It fills in null sub-states, clamps counters and coordinates, and trims and deduplicates IDs.
 * CloneAndNormalize copies the source through a JsonUtility round trip and hands the copy to
 * NormalizeInPlace, so the caller's object is left untouched. NormalizeInPlace first runs the
 * subsystem normalizers, then a fixed chain of private passes over the same CampaignState. The
 * order of that chain matters: stock refunded by the coordinate and retired-content passes is
 * merged later by NormalizeStockpile, and the mood clock reads the settlement time only after
 * NormalizeSettlement has clamped it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Production;
using UnityEngine;

namespace TopDownActionRPG.GameSave
{
    /// <summary>
    /// Normalizes loaded campaign state so malformed saves cannot break the game, migrates legacy
    /// settlement layouts and turns queued work at retired buildings back into physical stock.
    /// </summary>
    public static class CampaignSaveValidator
    {
        /// <summary>
        /// Version stamped on settlement.mapCoordinateVersion once migration finishes. Saves
        /// already at or above it skip every geometric step in MigrateSettlementCoordinates.
        /// </summary>
        private const int CurrentSettlementCoordinateVersion = 5;

        /// <summary>
        /// Runs after MigrateSettlementCoordinates and relies on NormalizeInPlace having already
        /// created stockpile, research, foodStorage, villagePopulation and groundItemPiles. Refunds
        /// are appended as raw entries, and NormalizeStockpile later merges them by item ID.
        /// </summary>
        private static void RemoveRetiredSettlementContent(CampaignState state)
        {
            // The retired buildings are captured before they are removed so their paid upgrade
            // costs and queue station IDs are still available. A null entry has a null buildingId,
            // so the pattern does not match it.
            var retired=state.placedBuildings.Where(building=>building?.buildingId is "building_dining_hall" or "building_compost_yard").ToArray();
            // Entries with a blank instanceId are left out, so their production queues cannot be
            // matched and are kept.
            var retiredIds=retired.Where(building=>!string.IsNullOrEmpty(building.instanceId)).Select(building=>building.instanceId).ToHashSet(StringComparer.Ordinal);
            // Only a building that is mid-upgrade returns its paid improvement costs; finished
            // upgrades refund nothing.
            foreach(var building in retired)
                if(building.upgrading&&building.improvementPaidCosts!=null)
                    state.stockpile.AddRange(building.improvementPaidCosts);

            state.placedBuildings.RemoveAll(building=>building?.buildingId is "building_dining_hall" or "building_compost_yard");
            // The predicate has a side effect: before returning true for a retired station's
            // queue, it converts that queue's batches back into stock.
            state.settlement.productionQueues?.RemoveAll(queue=>
            {
                string id=queue?.stationId;
                if(string.IsNullOrEmpty(id))return false;
                // The station ID is compared up to its last colon, so "building_12:1" matches
                // instance "building_12". An ID with no colon is compared whole.
                int separator=id.LastIndexOf(':');
                if(!retiredIds.Contains(separator<0?id:id.Substring(0,separator)))return false;
                foreach(ProductionOrder order in queue.orders??new List<ProductionOrder>())
                {
                    ProductionBatch batch=order?.batch;
                    // Orders still flagged with an unresolved legacy payment contribute no stock.
                    if(batch==null||order.unresolvedLegacyPayment)continue;
                    // A finished batch returns its outputs, and an unfinished one returns its
                    // inputs. For example, progress 30 of 60 minutes gives back the inputs.
                    List<ProductionAmount> physicalAmounts=batch.progressMinutes>=batch.requiredMinutes?batch.outputs:batch.inputs;
                    foreach(ProductionAmount amount in physicalAmounts??new List<ProductionAmount>())
                    {
                        if(amount==null||string.IsNullOrWhiteSpace(amount.itemId)||amount.quantity<=0)continue;
                        // An amount without lots is added as a plain quantity with no expiry
                        // tracking.
                        if(amount.lots==null||amount.lots.Count<=0)state.stockpile.Add(new CampaignItemState(amount.itemId,amount.quantity));
                        else foreach(ProductionLot lot in amount.lots)
                        {
                            if(lot==null||lot.quantity<=0)continue;
                            // An expiry of zero or less marks a non-perishable lot. A perishable
                            // lot is kept only if it expires after today's ageDay: with ageDay 12,
                            // a lot expiring on day 12 is dropped and one expiring on day 13 is
                            // kept.
                            if(lot.expiresOnDay<=0||lot.expiresOnDay>state.foodStorage.ageDay)
                            {
                                state.stockpile.Add(new CampaignItemState(amount.itemId,lot.quantity));
                                // A perishable lot is also recorded in food storage, so its expiry
                                // keeps being tracked next to the stock it adds.
                                if(lot.expiresOnDay>0)state.foodStorage.lots.Add(new FoodLot{itemId=amount.itemId,quantity=lot.quantity,expiresOnDay=lot.expiresOnDay});
                            }
                        }
                    }
                }
                // Returning true removes the queue once its contents have been converted.
                return true;
            });
            // Active research on one of these three retired projects gives back its paid inputs
            // and clears the active slot.
            ResearchProjectState activeResearch=state.research.active;
            if(activeResearch!=null&&(activeResearch.researchId=="village_hospitality"||
                activeResearch.researchId=="smoke_preservation"||activeResearch.researchId=="dairy_processing"))
            {
                state.stockpile.AddRange(activeResearch.paidInputs);
                state.research.active=null;
            }
            // Organic fertilizer is removed both from stock and from piles lying on the ground.
            state.stockpile.RemoveAll(item=>item?.itemId=="organic_fertilizer");
            state.settlement.groundItemPiles.RemoveAll(pile=>pile?.itemId=="organic_fertilizer");
            // A missing residents list is treated as empty. Residents holding the Cook role or the
            // Cook return profession are cleared, and the profession reservation is released.
            foreach(VillageResidentState resident in state.villagePopulation.residents??new List<VillageResidentState>())
            {
                if(resident?.laborRole=="Cook")resident.laborRole="";
                if(resident?.population?.returnProfession=="Cook")
                {
                    resident.population.returnProfession="";
                    resident.population.returnProfessionReserved=false;
                }
            }
        }

        /// <summary>
        /// Applies each stage whose version is above the stored one, in ascending order. Only stage
        /// 1 stamps an intermediate version; stages 3 to 5 all compare against the version as it
        /// stood after stage 1, and the final stamp comes at the end.
        /// </summary>
        private static void MigrateSettlementCoordinates(CampaignState state)
        {
            SettlementState settlement = state.settlement;
            // A save that already uses the compact founder layout skips every geometric step and
            // the forest reset. It only gets the seed guarantee and the current version.
            if(settlement.mapCoordinateVersion<CurrentSettlementCoordinateVersion&&HasCompactFounderLayout(state))
            {
                EnsureMigratedStartingSeeds(state);
                settlement.mapCoordinateVersion=CurrentSettlementCoordinateVersion;
                return;
            }
            // Captured before any stage raises the version, because the reset at the end depends
            // on the version the save was loaded with.
            bool resetLegacyForestPopulation=settlement.mapCoordinateVersion<3;
            // Current saves return here without the seed top-up.
            if(settlement.mapCoordinateVersion>=CurrentSettlementCoordinateVersion)return;
            EnsureMigratedStartingSeeds(state);

            // Version 0 stored raw coordinates; shift the player, residents,
            // buildings and field anchors into the version 1 layout.
            if(settlement.mapCoordinateVersion<1)
            {
                // The player position is shifted only for an initialized settlement, so an
                // uninitialized one keeps its default spawn.
                if(settlement.initialized)
                {
                    settlement.playerX+=10f;
                    settlement.playerY+=17f;
                }
                VillagePopulationState population=state.villagePopulation;
                // The list is created on the same population object that the loop below reads
                // through state.villagePopulation.
                population.residents??=new List<VillageResidentState>();
                foreach(VillageResidentState resident in state.villagePopulation.residents)
                {
                    if(resident==null)continue;
                    resident.x+=10f;resident.y+=17f;
                }
                foreach(PlacedBuildingState building in state.placedBuildings)
                {
                    if(building==null)continue;
                    bool farmPlot=string.Equals(building.buildingId,"building_farm_plot",StringComparison.Ordinal);
                    // Farm plots and other buildings use different offsets and ranges. A cottage
                    // at (20,10) becomes (25,45), from 23 clamped up to 25 and 45. A farm plot at
                    // (40,5) becomes (53,21), from 53 and 21.
                    building.x=farmPlot?Mathf.Clamp(building.x+13,25,74):Mathf.Clamp(building.x+3,25,67);
                    building.y=farmPlot?Mathf.Clamp(building.y+16,20,31):Mathf.Clamp(building.y+35,35,67);
                }
                settlement.farmPlots??=new List<FarmPlotState>();
                foreach(FarmPlotState plot in settlement.farmPlots)
                {
                    if(plot==null)continue;
                    // A plot whose building is found copies that building's already-shifted
                    // position. Otherwise it is shifted on its own with the farm-plot offsets.
                    PlacedBuildingState anchored=state.placedBuildings.FirstOrDefault(value=>value!=null&&
                        string.Equals(value.instanceId,plot.buildingInstanceId,StringComparison.Ordinal));
                    plot.anchorX=anchored!=null?anchored.x:Mathf.Clamp(plot.anchorX+13,25,74);
                    plot.anchorY=anchored!=null?anchored.y:Mathf.Clamp(plot.anchorY+16,20,31);
                }
                // After this stamp the checks below still see a version under 3, 4 and 5, so a
                // version-0 save continues through every later stage.
                settlement.mapCoordinateVersion=1;
            }

            // Version 3 lowers the southern clamp.
            if(settlement.mapCoordinateVersion<3)
            {
                foreach(PlacedBuildingState building in state.placedBuildings)
                {
                    // Any building, farm plots included, whose y is above 62 is pulled back to 62.
                    // Plot anchors are not changed here.
                    if(building!=null&&building.y>62) building.y=62;
                }
            }

            // Version 4 repairs the fixed founder buildings and resident positions.
            // Version 5 rescales the whole village layout.
            if(settlement.mapCoordinateVersion<4)RepairSettlementLayoutV4(state,settlement);
            // V4 places buildings at pre-scale grid positions, so it must run before the V5
            // rescale.
            if(settlement.mapCoordinateVersion<5)ScaleSettlementLayoutV5(state,settlement);
            // The tree and work-progress lists are replaced after V5 has scaled them, so those
            // scaled positions are discarded.
            if(resetLegacyForestPopulation)
            {
                // Trees from before version 3 are regenerated rather than migrated.
                settlement.trees=new List<TreeState>();
                settlement.villageWorkProgress=new List<VillageWorkProgressState>();
                settlement.forestPopulationInitialized=false;
            }
            // Stamped last so that a save interrupted part way through would repeat every stage
            // whose guard still holds.
            settlement.mapCoordinateVersion=CurrentSettlementCoordinateVersion;
        }

        // Saves that already use the compact founder layout need no coordinate migration.
        private static bool HasCompactFounderLayout(CampaignState state)
        {
            // Returns false when the building list was never initialized.
            if(!state.placedBuildingsInitialized||state.placedBuildings==null)return false;
            int matches=0;
            foreach(PlacedBuildingState building in state.placedBuildings)
            {
                if(building==null)continue;
                // These positions are the V4 founder coordinates after ScaleGridCoordinate. For
                // example, (32,36) becomes (25.6,28.8), which rounds to (26,29), and (46,26)
                // becomes (37,21).
                if((building.instanceId=="founder_home_01"&&building.x==26&&building.y==29)||
                    (building.instanceId=="founder_home_02"&&building.x==38&&building.y==29)||
                    (building.instanceId=="founder_farm_plot_01"&&building.x==37&&building.y==21))matches++;
            }
            // At least two of the three founder buildings must match, so one building that happens
            // to sit on one of these cells does not count as the compact layout.
            return matches>=2;
        }

        // Restores the founder homes, field and authored landmarks, and moves
        // Brandt and any out-of-bounds resident to a safe spawn.
        private static void RepairSettlementLayoutV4(CampaignState state,SettlementState settlement)
        {
            // Building repairs run only once the building list has been initialized; an
            // uninitialized settlement keeps its empty list.
            if(state.placedBuildingsInitialized)
            {
                state.placedBuildings??=new List<PlacedBuildingState>();
                // Stray founder homes are removed by ID only, so a player house
                // is never deleted because of a coincidental coordinate.
                state.placedBuildings.RemoveAll(building=>building!=null&&building.instanceId!=null&&
                    building.instanceId.StartsWith("founder_home_",StringComparison.Ordinal)&&
                    building.instanceId!="founder_home_01"&&building.instanceId!="founder_home_02");
                // These coordinates are in the pre-V5 grid; ScaleSettlementLayoutV5 runs next and
                // scales them.
                EnsureFounderBuilding(state.placedBuildings,"founder_home_01","building_wooden_cottage",32,36);
                EnsureFounderBuilding(state.placedBuildings,"founder_home_02","building_wooden_cottage",47,36);
                EnsureFounderBuilding(state.placedBuildings,"founder_farm_plot_01","building_farm_plot",46,26);
                // Authored landmarks are only moved, never created, so a save that lacks them
                // stays without them.
                MoveAuthoredBuilding(state.placedBuildings,"authored_well_","building_well",39,25);
                MoveAuthoredBuilding(state.placedBuildings,"authored_expedition_table_","building_expedition_table",49,46);
            }

            VillagePopulationState population=state.villagePopulation;
            if(population!=null&&population.initialized)
            {
                population.residents??=new List<VillageResidentState>();
                // The population is set to at least six and at least the length of the resident
                // list. Null entries count toward that length.
                population.totalPopulation=Math.Max(6,Math.Max(population.totalPopulation,population.residents.Count));
                // With no Brandt ID recorded, the first resident becomes Brandt. A null first
                // entry leaves the ID empty.
                if(string.IsNullOrWhiteSpace(state.story.brandtResidentId)&&population.residents.Count>0)
                    state.story.brandtResidentId=population.residents[0]?.residentId??string.Empty;
                Vector2[] safeSpawns=new[]
                {
                    new Vector2(44f,41f),new Vector2(56f,42f),new Vector2(57f,37f),
                    new Vector2(47f,45f),new Vector2(52f,40.5f),new Vector2(43f,38.5f)
                };
                for(int i=0;i<population.residents.Count;i++)
                {
                    VillageResidentState resident=population.residents[i];
                    if(resident==null)continue;
                    // Brandt is always moved to a spawn, even when already inside the bounds.
                    bool brandt=string.Equals(resident.residentId,state.story.brandtResidentId,StringComparison.Ordinal);
                    // Residents outside the village bounds are moved to a safe spawn.
                    bool impossibleLocation=resident.x<25f||resident.x>75f||resident.y<35f||resident.y>65f;
                    if(brandt||impossibleLocation)
                    {
                        // The spawn is picked by list index and capped at the last entry.
                        // Residents at index 5 or higher all share (43,38.5); index 7, for
                        // example, uses entry 5.
                        Vector2 spawn=safeSpawns[Math.Min(i,safeSpawns.Length-1)];
                        resident.x=spawn.x;resident.y=spawn.y;
                    }
                }
            }
            settlement.trees??=new List<TreeState>();
            // An initialized forest with no trees is marked uninitialized so that it is populated
            // again.
            if(settlement.forestPopulationInitialized&&settlement.trees.Count==0)
                settlement.forestPopulationInitialized=false;
        }

        /// <summary>
        /// Shrinks the village by 0.8. Float world positions round to one decimal, and integer grid
        /// cells round to whole cells. Each kind has its own clamp range.
        /// </summary>
        private static void ScaleSettlementLayoutV5(CampaignState state, SettlementState settlement)
        {
            if(settlement.initialized)
            {
                // Example: a player x of 50.3 becomes 40.2 (50.3×8 = 402.4, rounded to 402, times
                // 0.1), within the 0.5..78.5 range.
                settlement.playerX=ScaleWorldCoordinate(settlement.playerX,0.5f,78.5f);
                settlement.playerY=ScaleWorldCoordinate(settlement.playerY,0.5f,78.5f);
            }
            if(state.villagePopulation?.residents!=null)
                foreach(VillageResidentState resident in state.villagePopulation.residents)
                {
                    if(resident==null)continue;
                    resident.x=ScaleWorldCoordinate(resident.x,0.5f,78.5f);
                    resident.y=ScaleWorldCoordinate(resident.y,0.5f,78.5f);
                }
            // Building cells are scaled before the plot loop so that an anchored plot copies the
            // already-scaled cell.
            state.placedBuildings??=new List<PlacedBuildingState>();
            foreach(PlacedBuildingState building in state.placedBuildings)
            {
                if(building==null)continue;
                building.x=ScaleGridCoordinate(building.x);
                building.y=ScaleGridCoordinate(building.y);
            }
            settlement.farmPlots??=new List<FarmPlotState>();
            settlement.farmZones??=new List<FarmZoneState>();
            foreach(FarmPlotState plot in settlement.farmPlots)
            {
                if(plot==null)continue;
                PlacedBuildingState authored=state.placedBuildings.FirstOrDefault(value=>value!=null&&
                    string.Equals(value.instanceId,plot.buildingInstanceId,StringComparison.Ordinal));
                // A plot without a matching building scales its own anchor, which gives the same
                // result as scaling the building would.
                plot.anchorX=authored!=null?authored.x:ScaleGridCoordinate(plot.anchorX);
                plot.anchorY=authored!=null?authored.y:ScaleGridCoordinate(plot.anchorY);
            }
            settlement.trees??=new List<TreeState>();
            foreach(TreeState tree in settlement.trees)
            {
                if(tree==null)continue;
                // Trees use their own range. Scaled y is forced to at least 56, so every migrated
                // tree ends in the strip from 56 to 78.
                tree.x=ScaleWorldCoordinate(tree.x,1f,78f);
                tree.y=ScaleWorldCoordinate(tree.y,56f,78f);
            }
        }

        /// <summary>
        /// Example: 47 becomes 37.6 and rounds to 38. A cell of 100 becomes 80 and is clamped to
        /// 79.
        /// </summary>
        private static int ScaleGridCoordinate(int coordinate)
            { return Mathf.Clamp(Mathf.RoundToInt(coordinate*0.8f),0,79); }

        /// <summary>
        /// Multiplying by 8 and then by 0.1 scales by 0.8 and keeps one decimal. For example, 12.34
        /// becomes 98.72, which rounds to 99 and gives 9.9.
        /// </summary>
        private static float ScaleWorldCoordinate(float coordinate,float minimum,float maximum)
            { return Mathf.Clamp(Mathf.Round(coordinate*8f)*0.1f,minimum,maximum); }

        /// <summary>
        /// Looks up the building by exact ordinal instance ID. If it is missing, a new one is
        /// added. Either way the building type, position and rotation are overwritten, and health
        /// and construction are set to complete.
        /// </summary>
        private static void EnsureFounderBuilding(List<PlacedBuildingState> buildings,string instanceId,string buildingId,int x,int y)
        {
            PlacedBuildingState existing=buildings.FirstOrDefault(value=>value!=null&&
                string.Equals(value.instanceId,instanceId,StringComparison.Ordinal));
            if(existing==null)
            {
                existing=new PlacedBuildingState(instanceId,buildingId,x,y,0);
                buildings.Add(existing);
            }
            existing.buildingId=buildingId;
            existing.x=x;existing.y=y;existing.rotation=0;
            existing.healthNormalized=1f;existing.constructionProgress=1f;
        }

        /// <summary>
        /// A prefix match on the instance ID is preferred. Failing that, the first building of the
        /// given type is moved. If neither exists, nothing happens.
        /// </summary>
        private static void MoveAuthoredBuilding(List<PlacedBuildingState> buildings,string instancePrefix,string buildingId,int x,int y)
        {
            PlacedBuildingState building=buildings.FirstOrDefault(value=>value!=null&&
                !string.IsNullOrWhiteSpace(value.instanceId)&&value.instanceId.StartsWith(instancePrefix,StringComparison.Ordinal))
                ?? buildings.FirstOrDefault(value=>value!=null&&string.Equals(value.buildingId,buildingId,StringComparison.Ordinal));
            if(building==null)return;
            building.x=x;building.y=y;building.rotation=0;
        }

        /// <summary>
        /// Called before NormalizeStockpile. Only the first carrot-seed entry is raised, and any
        /// duplicate entries are summed into it later.
        /// </summary>
        private static void EnsureMigratedStartingSeeds(CampaignState state)
        {
            // Migrated saves keep at least ten carrot seeds.
            CampaignItemState seed = state.stockpile.FirstOrDefault(delegate(CampaignItemState item) { return item != null && string.Equals(item.itemId, "seed_carrot", StringComparison.Ordinal); });
            if (seed == null) state.stockpile.Add(new CampaignItemState("seed_carrot", 10));
            else seed.quantity = Math.Max(10, seed.quantity);
        }

        /// <summary>
        /// A null source yields a fresh normalized state. Otherwise only the data JsonUtility
        /// serializes is carried into the copy.
        /// </summary>
        public static CampaignState CloneAndNormalize(CampaignState source)
        {
            CampaignState clone = source == null ? new CampaignState() : UnityEngine.JsonUtility.FromJson<CampaignState>(UnityEngine.JsonUtility.ToJson(source));
            NormalizeInPlace(clone);
            return clone;
        }

        public static void NormalizeInPlace(CampaignState state)
        {
            // Everything below assumes a non-null state, so null is rejected up front.
            if (state == null) throw new ArgumentNullException("state");
            // A missing campaign ID gets a fresh one; existing IDs are trimmed.
            state.campaignId = string.IsNullOrWhiteSpace(state.campaignId) ? Guid.NewGuid().ToString("N") : state.campaignId.Trim();
            // nextRuntimeId is kept at 1 or above before the later passes call AllocateRuntimeId.
            state.revision = Math.Max(0L, state.revision);
            state.nextRuntimeId = Math.Max(1, state.nextRuntimeId);
            state.stockpile ??= new List<CampaignItemState>(); if (state.lordship == null) state.lordship = new Settlement.Governance.LordshipState();
            // The settlement may still be null at this point, so the day falls back to 1. A stored
            // day of 0 is also raised to 1.
            Settlement.Governance.LordshipRules.Normalize(state.lordship,Settlement.Governance.LordshipContent.Catalog,Math.Max(1,state.settlement?.day??1));
            if(state.villageGuide==null)state.villageGuide=new Settlement.Guidance.VillageGuideState();
            Settlement.Guidance.VillageGuideRules.Normalize(state.villageGuide);
            state.clearedCampIds ??= new List<string>();
            state.collectedWorldPickupIds ??= new List<string>();
            state.roster ??= new List<CampaignUnitState>(); state.expeditionSquadUnitIds ??= new List<string>(); state.villagePopulation ??= new VillagePopulationState();
            // Each sub-state is created before its normalizer runs, so the normalizers receive
            // non-null objects.
            state.placedBuildings ??= new List<PlacedBuildingState>(); state.settlement ??= new SettlementState();
            state.settlement.groundItemPiles ??= new List<GroundItemPileState>();
            state.settlement.resourceWorkDesignations ??= new();
            state.tasks ??= new List<CampaignTaskProgressState>(); state.siege ??= new SiegeCampaignState(); state.story ??= new CampaignStoryState();
            state.trade ??= new Settlement.SettlementTradeState();
            state.worldEvents ??= new WorldEvents.WorldEventInboxState();
            WorldEvents.WorldEventInbox.Normalize(state.worldEvents);
            state.worldMap ??= new WorldMap.WorldMapState();
            // Needs the campaign ID fixed above. A blank ID would already have been replaced with
            // a new GUID.
            state.worldMap.EnsureInitialized(state.campaignId);
            state.weather ??= new SettlementWeatherState();
            state.weather.Normalize(state.campaignId);
            WorldMap.WorldCaravanTravel.Normalize(state.worldMap);
            // Army travel also reads the siege state, which was created a few lines earlier.
            WorldMap.WorldArmyTravel.Normalize(state.worldMap,state.siege);
            WorldMap.BanditThreatRules.Normalize(state.worldMap);
            WorldMap.BanditClearingRules.Normalize(state);
            state.dining ??= new Settlement.SettlementDiningState();
            SettlementDining.Normalize(state.dining);
            state.immigration ??= new Settlement.SettlementImmigrationState();
            SettlementImmigration.Normalize(state.immigration);
            SettlementTrade.Normalize(state.trade);
            state.research ??= new Settlement.SettlementResearchState();
            Settlement.SettlementResearch.Normalize(state.research);
            state.civilianTools ??= new Settlement.CivilianToolsState();
            state.livestock ??= new LivestockState();
            LivestockHusbandry.Normalize(state.livestock);
            state.wildCropSources ??= new WildCropSourcesState();
            WildCropSources.Normalize(state.wildCropSources);
            state.subsistence ??= new SubsistenceState();
            SubsistenceState.Normalize(state.subsistence);
            state.foodStorage ??= new FoodStorageState();
            FoodStorage.Normalize(state.foodStorage);
            // Only roles the tool distributor supports stay enabled.
            state.civilianTools.enabledRoles=NormalizeDistinctIds(state.civilianTools.enabledRoles)
                .Where(id=>Enum.TryParse(id,out Settlement.VillageLaborRole role)&&
                    Settlement.CivilianToolDistributor2D.Supports(role)).ToList();
            // Equipped resident IDs are trimmed and deduplicated but not checked against the
            // residents list.
            state.civilianTools.equippedResidents=NormalizeDistinctIds(state.civilianTools.equippedResidents);

                // Order matters. Migration and retired-content refunds feed raw stock into
                // NormalizeStockpile. The roster is cleaned before equipment migration and
                // population counting. NormalizeBuildings must assign instance IDs before the
                // farm-anchor repair. NormalizeSettlement clamps the clock the mood step reads.
                // NormalizeSiege and NormalizeStory both edit the story's pending sequences.
                MigrateSettlementCoordinates(state); RemoveRetiredSettlementContent(state); NormalizeStockpile(state); NormalizeProgressIds(state); NormalizeRoster(state); CampaignEquipmentService.MigrateLegacyCampaign(state, false); NormalizePopulation(state); VillageHouseholds.Normalize(state.villagePopulation); NormalizeBuildings(state); NormalizeSettlement(state); NormalizeTasks(state); NormalizePendingExpedition(state); NormalizeSiege(state); Settlement.SettlementMeleeState.Normalize(state); BattleLedgerSaveMigration.Apply(state); NormalizeStory(state); RetiredQuestMigration.Apply(state);
            state.mood??=new Settlement.Mood.VillageMoodState();
            // Absolute minutes since day 1. For day 3, 06:30 and a fraction of 0.5, the result is
            // 2×1440 + 360 + 30.5 = 3270.5.
            double moodNowMinute=(Math.Max(1,state.settlement.day)-1)*1440d+state.settlement.hour*60d+
                state.settlement.minute+state.settlement.minuteFraction;
            Settlement.Mood.MoodRules.Normalize(state.mood,moodNowMinute,Settlement.VillageMood.Settings);
        }

        // Clamps story counters and drops the opening sequences unless the
        // prologue was requested or both have already completed.
        private static void NormalizeStory(CampaignState state)
        {
            // Trims the sequence IDs and clamps every counter to zero or above before the
            // opening-sequence check.
            CampaignStoryState story=state.story??=new CampaignStoryState();
            story.activeSequenceId=story.activeSequenceId?.Trim()??string.Empty;
            story.activeLineIndex=Math.Max(0,story.activeLineIndex);
            story.brandtResidentId=story.brandtResidentId?.Trim()??string.Empty;
            story.villageTutorialStage=Math.Max(0,story.villageTutorialStage);
            story.militaryTutorialStage=Math.Max(0,story.militaryTutorialStage);
            story.outpostExpeditionsResolved=Math.Max(0,story.outpostExpeditionsResolved);
            story.playerTreesFelled=Math.Max(0,story.playerTreesFelled);story.playerStoneMined=Math.Max(0,story.playerStoneMined);
            story.playerFarmPlotsPlanted=Math.Max(0,story.playerFarmPlotsPlanted);story.playerFarmPlotsWatered=Math.Max(0,story.playerFarmPlotsWatered);
            story.pendingSequenceIds=NormalizeDistinctIds(story.pendingSequenceIds);
            story.completedEventIds=NormalizeDistinctIds(story.completedEventIds);

            // With no prologue requested and either opening sequence not yet completed, both
            // openings are removed from the pending list, and an active opening is cleared.
            if(!story.prologueRequested&&(!story.HasCompleted("opening_orc_tribute")||!story.HasCompleted("opening_village_response")))
            {
                story.pendingSequenceIds.Remove("opening_orc_tribute");
                story.pendingSequenceIds.Remove("opening_village_response");
                if(IsOpeningSequence(story.activeSequenceId)){story.activeSequenceId=string.Empty;story.activeLineIndex=0;}
            }
            if(string.IsNullOrEmpty(story.activeSequenceId))story.activeLineIndex=0;
        }

        private static bool IsOpeningSequence(string sequenceId)
            { return string.Equals(sequenceId,"opening_orc_tribute",StringComparison.Ordinal)||string.Equals(sequenceId,"opening_village_response",StringComparison.Ordinal); }

        /// <summary>
        /// Accepts null. Keeps the first trimmed occurrence in its original order, so ["
        /// a","b","a"] becomes ["a","b"]. Unlike NormalizeIds, it does not sort.
        /// </summary>
        private static List<string> NormalizeDistinctIds(List<string> ids)
            { return (ids??new List<string>()).Where(id=>!string.IsNullOrWhiteSpace(id)).Select(id=>id.Trim()).Distinct(StringComparer.Ordinal).ToList(); }

        private static void NormalizeStockpile(CampaignState state)
        {
            // Drops null, blank and non-positive entries, then merges by trimmed ID and sorts
            // ordinally. For example, ("wood",3) and (" wood",2) become one ("wood",5).
            state.stockpile=state.stockpile.Where(item=>item!=null&&!string.IsNullOrWhiteSpace(item.itemId)&&item.quantity>0)
                .GroupBy(item=>item.itemId.Trim(),StringComparer.Ordinal)
                .Select(group=>new CampaignItemState(group.Key,group.Sum(item=>Math.Max(0,item.quantity))))
                .OrderBy(item=>item.itemId,StringComparer.Ordinal).ToList();
        }

        private static void NormalizeProgressIds(CampaignState state)
        {
            state.clearedCampIds=NormalizeIds(state.clearedCampIds);
            state.collectedWorldPickupIds=NormalizeIds(state.collectedWorldPickupIds);
        }

        /// <summary>
        /// Needs a non-null sequence, which NormalizeInPlace guarantees for both ID lists. The
        /// result is trimmed, deduplicated and sorted.
        /// </summary>
        private static List<string> NormalizeIds(IEnumerable<string> ids)
        {
            return ids.Where(id=>!string.IsNullOrWhiteSpace(id)).Select(id=>id.Trim()).Distinct(StringComparer.Ordinal)
                .OrderBy(id=>id,StringComparer.Ordinal).ToList();
        }

        private static void NormalizeRoster(CampaignState state)
        {
            HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            // seen.Add runs in list order, so the first unit with a given ID is kept and later
            // duplicates are dropped.
            state.roster=state.roster.Where(unit=>unit!=null&&!string.IsNullOrWhiteSpace(unit.unitId)&&seen.Add(unit.unitId)).ToList();
            foreach(CampaignUnitState unit in state.roster)
            {
                // Legacy archetypes are renamed before the loadout fallback, so a former swordsman
                // with no loadout gets "kit:ally_soldier".
                if (unit.archetypeId == "ally_swordsman") unit.archetypeId = "ally_soldier";
                else if(unit.archetypeId=="ally_knight_templar")unit.archetypeId="ally_knight";
                unit.level=Math.Max(1,unit.level);
                // An empty loadout falls back to the archetype's own kit.
                if(string.IsNullOrWhiteSpace(unit.equipmentLoadoutId))
                    unit.equipmentLoadoutId="kit:"+unit.archetypeId;
                unit.experience=Math.Max(0,unit.experience);unit.healthNormalized=Mathf.Clamp01(unit.healthNormalized);
                unit.recoveryDaysRemaining=Math.Max(0,unit.recoveryDaysRemaining);unit.expeditions=Math.Max(0,unit.expeditions);
                unit.victories=Math.Max(0,unit.victories);unit.defenses=Math.Max(0,unit.defenses);
            }
            // Deployability is read after the clamps above have been applied to each unit.
            HashSet<string> deployable=state.roster.Where(unit=>unit.CanDeploy).Select(unit=>unit.unitId).ToHashSet(StringComparer.Ordinal);
            // The squad keeps only deployable roster IDs, each once, in stored order, up to the
            // maximum squad size.
            state.expeditionSquadUnitIds=state.expeditionSquadUnitIds.Where(deployable.Contains).Distinct(StringComparer.Ordinal).Take(CampaignSession.MaximumExpeditionSquadSize).ToList();
        }

        private static void NormalizePopulation(CampaignState state)
        {
            // The external population migration runs first; the rest works on whatever it leaves.
            PopulationSaveMigration.Normalize(state);
            VillagePopulationState p = state.villagePopulation;
            p.residents ??= new List<VillageResidentState>();
            // Saves older than population version 3 go through the offer migration below, and the
            // version is then stamped as 3.
            bool migrateOffers=p.persistenceVersion<3;
            int existingResidents=state.roster?.Count(unit=>unit!=null)??0;
            // Legacy saves that completed the recruit task with at most one
            // roster unit resume with seven villagers.
            bool coupledFailedSecondOffer=migrateOffers&&p.initialized&&p.totalPopulation<7&&
                existingResidents<=1&&state.tasks.Any(delegate(CampaignTaskProgressState task){return task!=null&&task.taskId=="recruit_villager"&&task.completed;});
            // With no migration case and no residents, the stored total is kept. Examples: a
            // version-2 save with 5 people, one roster unit and the recruit task done becomes 7.
            // An initialized version-2 save with 4 people and no roster becomes 6. A current save
            // with residents counts the living ones, where a resident with no population data
            // counts as alive.
            int activeResidentCount=p.totalPopulation;
            if(coupledFailedSecondOffer)activeResidentCount=7;
            else if(migrateOffers&&existingResidents<=1)activeResidentCount=Math.Max(p.totalPopulation,p.initialized?6:0);
            else if(p.residents.Count>0)activeResidentCount=p.residents.Count(r=>r!=null&&(r.population?.IsAlive??true));

            // That compatibility case also grants three carrots.
            if(coupledFailedSecondOffer)
                state.SetItemCount("produce_carrot",state.GetItemCount("produce_carrot")+3);
            // A legacy save with no job counts at all rebuilds lumberjack and miner counts from
            // completed tasks.
            if(migrateOffers&&p.farmers==0&&p.lumberjacks==0&&p.miners==0)
            {
                if(HasCompletedTask(state,"assign_lumberjack"))p.lumberjacks=1;
                if(HasCompletedTask(state,"assign_miner"))p.miners=1;
            }
            p.persistenceVersion=3;
            // An uninitialized population counts only living residents. For example, with no
            // residents the total is 0.
            p.totalPopulation=Math.Max(p.initialized?activeResidentCount:0,p.residents.Count(r=>r!=null&&(r.population?.IsAlive??true)));

            // Jobs are capped in a fixed priority order against the remaining headcount, so their
            // sum never exceeds the total. With a total of 6 and counts of 4, 3 and 2 for farmers,
            // lumberjacks and miners, the result is 4, 2 and 0.
            int remaining=p.totalPopulation; p.farmers=Mathf.Clamp(p.farmers,0,remaining); remaining-=p.farmers;
            p.lumberjacks=Mathf.Clamp(p.lumberjacks,0,remaining); remaining-=p.lumberjacks;
            p.miners=Mathf.Clamp(p.miners,0,remaining); remaining-=p.miners; p.haulers=Mathf.Clamp(p.haulers,0,remaining); remaining-=p.haulers;
            p.blacksmiths=Mathf.Clamp(p.blacksmiths,0,remaining); remaining-=p.blacksmiths; p.builders=Mathf.Clamp(p.builders,0,remaining); remaining-=p.builders;
            // `scholars` is the stored assigned-Researcher count.
            p.scholars=Mathf.Clamp(p.scholars,0,remaining);remaining-=p.scholars;
            for(int i=0;i<p.residents.Count;i++)
            {
                VillageResidentState r=p.residents[i];
                // Null residents are replaced only after the totals above, so they did not count
                // toward the population.
                if(r==null){r=new VillageResidentState();p.residents[i]=r;}
                // A blank ID gets a one-based positional ID, so index 2 becomes "resident_0003".
                r.residentId=string.IsNullOrWhiteSpace(r.residentId)?("resident_"+(i+1).ToString("0000")):r.residentId.Trim();
            }
        }
        /// <summary>
        /// Called before NormalizeTasks, so it compares task IDs exactly as stored.
        /// </summary>
        private static bool HasCompletedTask(CampaignState state,string taskId)
            { return state.tasks.Any(task=>task!=null&&task.taskId==taskId&&task.completed); }

        private static void NormalizeBuildings(CampaignState state)
        {
            // Buildings with no type are dropped before instance IDs are checked.
            state.placedBuildings=state.placedBuildings.Where(building=>building!=null&&!string.IsNullOrWhiteSpace(building.buildingId)).ToList();
            HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal);
            foreach(PlacedBuildingState building in state.placedBuildings)
            {
                building.buildingId=building.buildingId.Trim();
                // The first building keeps a given instance ID. A blank or repeated ID receives a
                // newly allocated one, which is then reserved.
                if(string.IsNullOrWhiteSpace(building.instanceId)||!ids.Add(building.instanceId))
                    { building.instanceId=state.AllocateRuntimeId("building"); ids.Add(building.instanceId); }
                // Wraps rotation into 0..359, so -90 becomes 270 and 450 becomes 90.
                building.rotation=((building.rotation%360)+360)%360;
                building.healthNormalized=Mathf.Clamp01(building.healthNormalized);
                building.constructionProgress=Mathf.Clamp01(building.constructionProgress);
                // A building flagged as improved has an improvement level of at least 1.
                building.improvementLevel=Math.Max(building.improvementLevel, building.improved?1:0);
                building.improvementPaidCosts?.RemoveAll(x=>x==null||x.quantity<=0);
                if(!Enum.IsDefined(typeof(ConstructionWorkPriority),building.constructionPriority))
                    building.constructionPriority=(int)ConstructionWorkPriority.Normal;
            }
            // Runs after every building has a non-null instance ID, which the collapsed-housing
            // check relies on.
            RepairOverlappingFarmAnchors(state);
        }

        private static void RepairOverlappingFarmAnchors(CampaignState state)
        {
            // Only exact anchor cells are compared, not building footprints.
            HashSet<Vector2Int> occupied=new HashSet<Vector2Int>();
            bool repairedTutorialLayout=false;
            SettlementState settlement=state.settlement??=new SettlementState();settlement.farmPlots??=new List<FarmPlotState>();
            // Non-farm buildings claim their cells first, so a farm plot never displaces them.
            foreach(PlacedBuildingState building in state.placedBuildings)
                if(building!=null&&!string.Equals(building.buildingId,"building_farm_plot",StringComparison.Ordinal))
                    occupied.Add(new Vector2Int(building.x,building.y));

            // Non-farm structures are fixed landmarks; only an overlapping
            // field anchor is moved outward.
            foreach(PlacedBuildingState building in state.placedBuildings)
            {
                if(building==null||!string.Equals(building.buildingId,"building_farm_plot",StringComparison.Ordinal))
                    continue;

                Vector2Int anchor=new Vector2Int(building.x,building.y);
                // The first farm plot at a cell keeps it, in list order. Later plots on the same
                // cell are moved.
                if(occupied.Add(anchor))continue;

                Vector2Int repaired=FindNearestFreeFarmAnchor(anchor,occupied);
                repairedTutorialLayout=true;
                building.x=repaired.x;building.y=repaired.y;
                // The new cell is reserved so that the next overlapping plot searches around it.
                occupied.Add(repaired);
                // The matching plot record's anchor follows its moved building.
                FarmPlotState plot=settlement.farmPlots.FirstOrDefault(value=>value!=null&&
                    string.Equals(value.buildingInstanceId,building.instanceId,StringComparison.Ordinal));
                if(plot!=null)
                {
                    plot.anchorX=repaired.x;plot.anchorY=repaired.y;
                }
            }
            // An overlapping field suggests the tutorial housing collapsed
            // during the early coordinate migrations.
            if(repairedTutorialLayout)RepairCollapsedTutorialHousing(state.placedBuildings);
        }

        /// <summary>
        /// Moves the first non-founder cottage found at y 50 to (32,29); other cottages are left
        /// alone.
        /// </summary>
        private static void RepairCollapsedTutorialHousing(IReadOnlyList<PlacedBuildingState> buildings)
        {
            PlacedBuildingState overlappedHouse=buildings.FirstOrDefault(building=>building!=null&&
                building.buildingId=="building_wooden_cottage"&&!building.instanceId.StartsWith("founder_home_",StringComparison.Ordinal)&&
                building.y==50);
            // No cottage matches, so no repair is needed.
            if(overlappedHouse==null)return;
            overlappedHouse.x=32;overlappedHouse.y=29;
        }

        /// <summary>
        /// Searches rings of growing Manhattan distance, up to 40, for a free cell in the field
        /// area x 20..60, y 16..26. From (30,20) the first ring is tried in the order (30,19),
        /// (29,20), (31,20), (30,21).
        /// </summary>
        private static Vector2Int FindNearestFreeFarmAnchor(Vector2Int origin,HashSet<Vector2Int> occupied)
        {
            for(int distance=1;distance<=40;distance++)
                for(int dy=-distance;dy<=distance;dy++)
                    foreach(int dx in (distance-Mathf.Abs(dy))==0?new[]{0}:new[]{-(distance-Mathf.Abs(dy)),distance-Mathf.Abs(dy)})
                    {
                        Vector2Int candidate=new Vector2Int(origin.x+dx,origin.y+dy);
                        if(candidate.x>=20&&candidate.x<=60&&candidate.y>=16&&candidate.y<=26&&!occupied.Contains(candidate))return candidate;
                    }
            // When no free cell exists, the clamped origin is returned even if it is occupied.
            return new Vector2Int(Mathf.Clamp(origin.x,20,60),Mathf.Clamp(origin.y,16,26));
        }

        private static void NormalizeSettlement(CampaignState state)
        {
            SettlementState v=state.settlement; v.day=Math.Max(1,v.day);
            // A non-finite camera position is reset to the origin and marked uninitialized so it
            // is placed again.
            if(!float.IsFinite(v.commanderCameraX)||!float.IsFinite(v.commanderCameraY))
            {
                v.commanderCameraInitialized=false;
                v.commanderCameraX=v.commanderCameraY=0f;
            }
            // A non-finite zoom falls back to 1.35. Any other zoom is clamped to 0.65..2.5.
            v.commanderCameraZoom=float.IsFinite(v.commanderCameraZoom)
                ? Mathf.Clamp(v.commanderCameraZoom,0.65f,2.5f) : 1.35f;
            // The season start is clamped to the current day, and the day is already at least 1.
            v.hour=Mathf.Clamp(v.hour,0,23);v.seasonStartDay=Mathf.Clamp(v.seasonStartDay,0,v.day);
            SettlementHeating.Normalize(v);
            v.plantedCropCount=Math.Max(0,v.plantedCropCount);v.harvestedFoodDelivered=Math.Max(0,v.harvestedFoodDelivered);
            v.minute=Mathf.Clamp(v.minute,0,59);
            v.minuteFraction=float.IsNaN(v.minuteFraction)||float.IsInfinity(v.minuteFraction)?0f:Mathf.Clamp(v.minuteFraction,0f,0.99999f);
            v.playerHealthNormalized=Mathf.Clamp01(v.playerHealthNormalized);
            v.playerWater=Math.Max(0,v.playerWater);
            v.playerStamina=Mathf.Clamp(v.playerStamina,0,100);
            v.lastUpkeepDay=Mathf.Clamp(v.lastUpkeepDay,0,v.day);
            v.lastFoodRequired=Math.Max(0,v.lastFoodRequired);
            // lastFoodRequired is clamped first because it is the upper bound here.
            v.lastFoodConsumed=Mathf.Clamp(v.lastFoodConsumed,0,v.lastFoodRequired);
            v.farmPlots??=new List<FarmPlotState>();
            v.farmZones??=new List<FarmZoneState>();
            v.trees??=new List<TreeState>();
            // One designation per target; blank or inactive entries never survive.
            v.resourceWorkDesignations??=new List<ResourceWorkDesignationState>();
            // Grouped by trimmed target, and the last entry wins. For example, entries for
            // "tree_5" marked designated and then order 2 end as order 2, designated. An undefined
            // order becomes 0 but still counts as designated.
            v.resourceWorkDesignations=v.resourceWorkDesignations.Where(designation=>designation!=null&&(designation.designated||designation.order!=0)&&
                !string.IsNullOrWhiteSpace(designation.targetId)).GroupBy(designation=>designation.targetId.Trim(),StringComparer.Ordinal)
                .Select(group=>new ResourceWorkDesignationState{targetId=group.Key,order=Enum.IsDefined(typeof(ResourceWorkOrder),group.Last().order)?group.Last().order:0,designated=group.Last().designated||group.Last().order!=0}).ToList();
            v.villageWorkProgress??=new List<VillageWorkProgressState>();
            v.groundItemPiles??=new List<GroundItemPileState>();
            HashSet<string> pileIds=new HashSet<string>(StringComparer.Ordinal);
            // Piles with no item or no quantity are dropped before IDs are checked.
            v.groundItemPiles=v.groundItemPiles.Where(pile=>pile!=null&&pile.quantity>0&&!string.IsNullOrWhiteSpace(pile.itemId)).ToList();
            foreach(GroundItemPileState pile in v.groundItemPiles)
            {
                pile.itemId=pile.itemId.Trim();pile.quantity=Math.Max(1,pile.quantity);
                pile.harvestedFoodQuantity=Mathf.Clamp(pile.harvestedFoodQuantity,0,pile.quantity);
                // The first pile keeps a given ID. Blank or repeated IDs get newly allocated ones.
                if(string.IsNullOrWhiteSpace(pile.pileId)||!pileIds.Add(pile.pileId))
                {
                    pile.pileId=state.AllocateRuntimeId("ground_item");
                    pileIds.Add(pile.pileId);
                }
                // A pile with a non-finite position is moved to (40,32).
                if(!float.IsFinite(pile.x)||!float.IsFinite(pile.y)){pile.x=40f;pile.y=32f;}
            }
            v.productionQueues??=new List<ProductionQueueState>();
            v.dailyWorkLedger??=new VillageDailyWorkLedgerState();
            VillageDailyWorkLedgerState ledger=v.dailyWorkLedger;
            // The ledger day is kept between 1 and the current day.
            ledger.day=Mathf.Clamp(ledger.day,1,v.day);
            ledger.farmPlotsPlanted=Math.Max(0,ledger.farmPlotsPlanted);
            ledger.farmPlotsTilled=Math.Max(0,ledger.farmPlotsTilled);
            ledger.farmPlotsWatered=Math.Max(0,ledger.farmPlotsWatered);
            ledger.farmPlotsHarvested=Math.Max(0,ledger.farmPlotsHarvested);
            ledger.treesChopped=Math.Max(0,ledger.treesChopped);
            ledger.treesPlanted=Math.Max(0,ledger.treesPlanted);
            ledger.stoneMiningActions=Math.Max(0,ledger.stoneMiningActions);
            ledger.smeltingActions=Math.Max(0,ledger.smeltingActions);
            ledger.forgingActions=Math.Max(0,ledger.forgingActions);
            ledger.farmingRemainder=DailyWorkBudget.NormalizeRemainder(ledger.farmingRemainder);
            ledger.choppingRemainder=DailyWorkBudget.NormalizeRemainder(ledger.choppingRemainder);
            ledger.sawingShiftMinutes=float.IsNaN(ledger.sawingShiftMinutes)||
                float.IsInfinity(ledger.sawingShiftMinutes)?0f:Mathf.Max(0f,ledger.sawingShiftMinutes);
            ledger.plantingTreesRemainder=DailyWorkBudget.NormalizeRemainder(ledger.plantingTreesRemainder);
            ledger.miningRemainder=DailyWorkBudget.NormalizeRemainder(ledger.miningRemainder);
            // The last settled day may be 0 but never later than the current day.
            state.lastSettledDay=Mathf.Clamp(state.lastSettledDay,0,v.day);
            foreach(FarmPlotState plot in v.farmPlots)
            {
                // Seasonal crop data is normalized by its own rules before the plot counters are
                // clamped.
                if(plot?.seasonal!=null)Farming.SeasonalCropRules.Normalize(plot.seasonal);
                if(plot!=null)
                {
                    plot.growthStage=Math.Max(0,plot.growthStage);
                    plot.wateredGrowthDays=Math.Max(0,plot.wateredGrowthDays);
                    plot.plantedDay=Math.Max(0,plot.plantedDay);
                    plot.lastProcessedDay=Mathf.Clamp(plot.lastProcessedDay,0,v.day);
                }
            }
            HashSet<string> treeIds=new HashSet<string>(StringComparer.Ordinal);
            foreach(TreeState tree in v.trees)
            {
                if(tree==null)continue;
                // Unlike work progress, duplicate trees are kept and given new IDs rather than
                // removed.
                if(string.IsNullOrWhiteSpace(tree.instanceId)||!treeIds.Add(tree.instanceId))
                {
                    tree.instanceId=state.AllocateRuntimeId("tree");
                    treeIds.Add(tree.instanceId);
                }
                tree.stageIndex=Math.Max(0,tree.stageIndex);
                tree.stageStartedDay=Math.Max(0,tree.stageStartedDay);
                tree.felledDay=Math.Max(0,tree.felledDay);
                tree.playerChopActionsCompleted=Math.Max(0,tree.playerChopActionsCompleted);
                tree.lastProcessedDay=Mathf.Clamp(tree.lastProcessedDay,0,v.day);
            }
            HashSet<string> targetIds=new HashSet<string>(StringComparer.Ordinal);
            // Iterating backwards lets RemoveAt run safely and means the last entry for each
            // target is the one kept.
            for(int i=v.villageWorkProgress.Count-1;i>=0;i--)
            {
                VillageWorkProgressState p=v.villageWorkProgress[i];
                // The duplicate check uses the raw ID, so IDs that differ only by whitespace both
                // survive the check and are then trimmed.
                if(p==null||string.IsNullOrWhiteSpace(p.targetId)||!targetIds.Add(p.targetId))
                { v.villageWorkProgress.RemoveAt(i); continue; }
                p.targetId=p.targetId.Trim();
                p.assignedResidentId=p.assignedResidentId?.Trim()??string.Empty;
                p.accumulatedLaborMinutes=Mathf.Max(0f,p.accumulatedLaborMinutes);
                p.requiredLaborMinutes=Mathf.Max(0f,p.requiredLaborMinutes);
                p.savedDay=Mathf.Clamp(p.savedDay,0,v.day);
            }
            HashSet<string> fieldIds=new HashSet<string>(StringComparer.Ordinal);
            // The first zone for each trimmed ID is kept.
            v.farmZones=v.farmZones.Where(field=>field!=null&&!string.IsNullOrWhiteSpace(field.zoneId)&&
                fieldIds.Add(field.zoneId.Trim())).ToList();
            // Farm zones keep distinct, trimmed IDs and building references.
            foreach(FarmZoneState field in v.farmZones)
            {
                field.zoneId=field.zoneId.Trim();field.cropId=field.cropId?.Trim()??string.Empty;
                // An undefined priority becomes Normal.
                field.priority=Enum.IsDefined(typeof(ConstructionWorkPriority),field.priority)?field.priority:(int)ConstructionWorkPriority.Normal;
                field.buildingInstanceIds??=new List<string>();
                field.buildingInstanceIds=field.buildingInstanceIds.Where(id=>!string.IsNullOrWhiteSpace(id)).Select(id=>id.Trim())
                    .Distinct(StringComparer.Ordinal).ToList();
            }
            // Orders whose batch has an unknown process kind are kept but paused.
            HashSet<string> stationIds=new HashSet<string>(StringComparer.Ordinal);
            // Iterating backwards means the last queue for a given trimmed station ID is kept.
            // Queues with version 2 or higher may have no recipe.
            for(int i=v.productionQueues.Count-1;i>=0;i--)
            {
                ProductionQueueState q=v.productionQueues[i];
                if(q==null||string.IsNullOrWhiteSpace(q.stationId)||(q.version<2&&string.IsNullOrWhiteSpace(q.recipeId))||
                    !stationIds.Add(q.stationId.Trim()))
                {
                    // Queues without a station, legacy queues without a recipe and
                    // duplicate stations are dropped.
                    v.productionQueues.RemoveAt(i);continue;
                }
                q.stationId=q.stationId.Trim();q.recipeId=q.recipeId?.Trim()??string.Empty;
                q.orders??=new List<ProductionOrder>();
                foreach(ProductionOrder o in q.orders)if(o!=null)
                {
                    // Every order keeps at least one remaining run. An undefined mode becomes
                    // Repeat.
                    o.remaining=Math.Max(1,o.remaining);
                    if(!Enum.IsDefined(typeof(ProductionOrderMode),o.mode))o.mode=ProductionOrderMode.Repeat;
                    // A target stock applies only to MaintainStock orders and is limited to 1..9999.
                    // Other modes store 0.
                    o.targetStock=o.mode==ProductionOrderMode.MaintainStock?Math.Max(1,Math.Min(9999,o.targetStock)):0;
                    ProductionBatch b=o.batch;
                    if(b!=null)
                    {
                        b.inputs??=new List<ProductionAmount>();b.outputs??=new List<ProductionAmount>();
                        // Non-finite durations become 1 minute and non-finite progress becomes 0.
                        // Progress is then clamped to 0..required, so a batch is never more than
                        // complete.
                        if(double.IsNaN(b.requiredMinutes)||double.IsInfinity(b.requiredMinutes))b.requiredMinutes=1d;
                        b.requiredMinutes=Math.Max(1d,b.requiredMinutes);
                        if(double.IsNaN(b.progressMinutes)||double.IsInfinity(b.progressMinutes))b.progressMinutes=0d;
                        b.progressMinutes=Math.Max(0d,Math.Min(b.requiredMinutes,b.progressMinutes));
                        if(!Enum.IsDefined(typeof(ProductionProcessKind),b.processKind))o.paused=true;
                    }
                }
                q.materialReserves??=new List<ProductionMaterialReserve>();
                // Reserves are grouped by trimmed item ID. The last entry's quantity wins and is
                // capped at 9999.
                q.materialReserves=q.materialReserves.Where(reserve=>reserve!=null&&!string.IsNullOrWhiteSpace(reserve.itemId)&&reserve.quantity>0)
                    .GroupBy(reserve=>reserve.itemId.Trim(),StringComparer.Ordinal)
                    .Select(group=>new ProductionMaterialReserve(group.Key,Math.Min(9999,group.Last().quantity))).ToList();
                // A worker limit of 0 is allowed.
                q.workerLimit=Math.Max(0,q.workerLimit);q.accumulatedLaborMinutes=Mathf.Max(0f,q.accumulatedLaborMinutes);
            }
        }

        private static void NormalizeTasks(CampaignState state)
        {
            // Entries are grouped by trimmed ID and the last one for each is kept. The kept
            // entry's own taskId is not rewritten.
            state.tasks=state.tasks.Where(task=>task!=null&&!string.IsNullOrWhiteSpace(task.taskId)).GroupBy(task=>task.taskId.Trim(),StringComparer.Ordinal)
                .Select(group=>group.Last()).ToList();
        }

        private static void NormalizePendingExpedition(CampaignState state)
        {
            PendingExpeditionState pending=state.pendingExpedition;
            // A pending expedition without an expedition ID or camp ID is discarded entirely.
            if(pending==null||string.IsNullOrWhiteSpace(pending.expeditionId)||string.IsNullOrWhiteSpace(pending.campId)){state.pendingExpedition=null;return;}
            // A committed result always puts the expedition in the result-ready state.
            if(pending.resultCommitted)pending.status=PendingExpeditionStatus.ResultReady;
            pending.startDay=Math.Max(1,pending.startDay);pending.durationDays=Math.Max(0,pending.durationDays);
            pending.squadUnitIds??=new List<string>();
            // NormalizeRoster has already removed null units, so every unit has an ID here. The
            // squad keeps only IDs still on the roster.
            HashSet<string> squad=state.roster.Select(unit=>unit.unitId).ToHashSet(StringComparer.Ordinal);
            pending.squadUnitIds=pending.squadUnitIds.Where(squad.Contains).Distinct(StringComparer.Ordinal).ToList();
        }

        private static void NormalizeSiege(CampaignState state)
        {
            SiegeCampaignState s=state.siege;
            // A pending final siege becomes a scheduled tier-2 attack; an unscheduled
            // one waits until a committed expedition has returned.
            if(!s.demoCompleted&&s.finalSiegePending)
            {
                // Counts as scheduled only if tier 2 was already pending with a real day.
                // Scheduled on day 10 for day 8, it moves to day 10. Unscheduled on day 10, with a
                // committed three-day expedition and no siege running, it lands on day 13.
                bool scheduled=s.pendingRetaliationTier==2 && s.nextSiegeDay>0;
                s.pendingRetaliationTier=2;s.deepestClearedTier=Math.Max(2,s.deepestClearedTier);
                s.nextSiegeDay=scheduled?Math.Max(Math.Max(1,state.settlement.day),s.nextSiegeDay)
                    :Math.Max(1,state.settlement.day);
                if(!scheduled&&!s.inProgress&&state.pendingExpedition!=null&&state.pendingExpedition.resultCommitted)
                    s.nextSiegeDay+=Math.Max(0,state.pendingExpedition.durationDays);
            }
            // With no scheduled attack, every scheduling and progress field returns to its idle
            // value, including the tier of -1.
            if(!s.HasScheduledAttack){s.nextSiegeDay=0;s.pendingRetaliationTier=-1;s.finalSiegePending=false;s.inProgress=false;s.activeSiegeDay=0;s.tributePaid=false;}
            // The siege demand dialogue is never resumed from a save.
            state.story.pendingSequenceIds?.RemoveAll(id=>id=="siege_demand");
            if(state.story.activeSequenceId=="siege_demand")
            { state.story.activeSequenceId=string.Empty;state.story.activeLineIndex=0; }
            s.lastSiegeDay=Math.Max(0,s.lastSiegeDay);s.victories=Math.Max(0,s.victories);s.defeats=Math.Max(0,s.defeats);
            s.totalBreaches=Math.Max(0,s.totalBreaches);s.totalVillagersLost=Math.Max(0,s.totalVillagersLost);s.activeSiegeDay=Math.Max(0,s.activeSiegeDay);
            // Cycle index and cycle start day are at least 1; the enemy resource level stays
            // within 0..3.
            s.cycleIndex=Math.Max(1,s.cycleIndex);s.cycleStartDay=Math.Max(1,s.cycleStartDay);
            s.enemyResourceLevel=Mathf.Clamp(s.enemyResourceLevel,0,3);
            s.currentCycleClearedCampIds??=new List<string>();
            // Cleared camp IDs are deduplicated but, unlike the other ID lists, not trimmed.
            s.currentCycleClearedCampIds=s.currentCycleClearedCampIds.Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            // Only tiers up to 2 exist; legacy higher tiers are clamped.
            s.deepestClearedTier=Mathf.Clamp(s.deepestClearedTier,-1,2);
            // The active siege day is meaningful only while a siege is in progress.
            if(!s.inProgress)s.activeSiegeDay=0;
        }
    }
}
