/*
 * Serializable data classes that together make up one campaign save, with CampaignState as the
 * root holding the roster, stockpile, population, buildings, settlement clock and world data,
 * siege and story progress, and the many settlement sub-states. Most types are plain public fields
 * with defaults; where constructors exist they turn null ids into empty strings and clamp numbers
 * into range, so later string compares and arithmetic need no null checks. The few methods keep
 * small invariants over shared lists: the stockpile holds no entries at or below zero that
 * SetItemCount created, id lists gain no duplicates through the Mark methods, and runtime ids come
 * from one counter that only moves forward. Every id lookup uses exact ordinal matching.
 */
using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Campaign
{
    [Serializable]
    public sealed class CampaignUnitState
    {
        /// <summary>
        /// Normalizes its inputs: null ids become empty, the level is at least 1 and experience is
        /// at least 0. The loadout id is built from the already-normalized archetype id, so "spear"
        /// gives "kit:spear" and a null type id gives "kit:".
        /// </summary>
        public CampaignUnitState(string id, string typeId, string unitCallsign,
            int startingLevel = 1, int startingExperience = 0)
        {
            unitId = id ?? string.Empty;
            archetypeId = typeId ?? string.Empty;
            callsign = unitCallsign ?? string.Empty;
            level = Math.Max(1, startingLevel);
            experience = Math.Max(0, startingExperience);
            healthNormalized = 1f;
            condition = CampaignUnitCondition.Normal;
            equipmentLoadoutId = "kit:" + archetypeId;
        }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned elsewhere.
        /// </summary>
        public string residentId;
        public string unitId;
        public string archetypeId;
        public string callsign;
        public int level = 1;
        public int experience;
        public float healthNormalized = 1f;
        public CampaignUnitCondition condition;
        public int recoveryDaysRemaining;
        public int expeditions;
        public int victories;
        public int defenses;
        public string equipmentLoadoutId;
        public CampaignUnitEquipmentState equipment;
        public TopDownActionRPG.Settlement.MilitiaDepotState depot;
        public TopDownActionRPG.Settlement.MilitiaTrainingState training;
        public string homeBuildingInstanceId;
        public bool inLocalCombat;
        public bool villagePositionValid;
        public bool returnWhenReady;
        public float villageX;
        public float villageY;

        /// <summary>
        /// A unit can deploy unless it has a severe injury, an active depot or training assignment,
        /// or is in local combat. A null depot or training record counts as inactive, because
        /// "?.Active != true" is true for null. A light injury does not block deployment here.
        /// </summary>
        public bool CanDeploy
        {
            get
            {
                return condition != CampaignUnitCondition.SevereInjury
                    && depot?.Active != true
                    && training?.active != true
                    && !inLocalCombat;
            }
        }
    }

    [Serializable]
    public sealed class CampaignItemState
    {
        /// <summary>
        /// A negative amount is stored as 0 and a null id as an empty string.
        /// </summary>
        public CampaignItemState(string id, int amount)
        {
            itemId = id ?? string.Empty;
            quantity = Math.Max(0, amount);
        }

        public string itemId;
        public int quantity;
    }

    /// <summary>
    /// Semantic identity for one authored resident. The value is stable for the lifetime of the save
    /// and is never reused, so food, labor, contribution, and needs remain with the same person.
    /// </summary>
    [Serializable]
    public sealed class VillageResidentState
    {
        public string residentId;
        public string profileId;
        public string laborRole;
        public string homeBuildingInstanceId;
        public float x;
        public float y;
        public TopDownActionRPG.Settlement.ResidentPopulationState population =
            new TopDownActionRPG.Settlement.ResidentPopulationState();
    }

    /// <summary>Authoritative starting family composition for a house instance.</summary>
    [Serializable]
    public sealed class VillageHouseholdState
    {
        public string householdId;
        public string homeBuildingInstanceId;
        public string domesticResidentId;
        /// <summary>
        /// Starts as an empty list, so new households can be filled without a null check.
        /// </summary>
        public List<string> memberIds = new List<string>();
        public TopDownActionRPG.Settlement.FamilyGrowthState growth =
            new TopDownActionRPG.Settlement.FamilyGrowthState();
        public TopDownActionRPG.Settlement.HouseholdSupplyState supplies =
            new TopDownActionRPG.Settlement.HouseholdSupplyState();
        public TopDownActionRPG.Settlement.HouseholdLivingState living =
            new TopDownActionRPG.Settlement.HouseholdLivingState();
        public int lastSupplyDay;
        public int suppliedMembers;
    }

    [Serializable]
    public sealed class VillagePopulationState
    {
        /// <summary>
        /// Schema 3 is a clean break from the old legacy-profession contract. Its authored residents
        /// retain resident-owned identities, minds, skills, and labor state across save migrations.
        /// </summary>
        public const int CurrentPersistenceVersion = 3;

        // Migration sentinel for a few early v2 saves that recognized an authored tab strip but
        // intentionally ignored its labels and skill totals. A present value hands the exact remaining
        // daily window to the v2 adapter; the default zero means genuinely old totals-only saves still
        // use their historical reconstruction.
        public int legacyProfessionUntilDay;

        // Persisted migration sentinel. Zero means this save has an authored strip but the legacy
        // manager has not applied its one-time migration yet; current schema prevents every pre-schema
        // adapter from reintroducing the old profession-led model.
        public int persistenceVersion;
        /// <summary>
        /// Neither these flags nor the day counter have initializers, so a new population state
        /// starts uninitialized at day 0.
        /// </summary>
        public bool lifecycleInitialized;
        public int lastLifecycleDay;
        public bool initialized;
        public int totalPopulation;
        public int farmers;
        public int lumberjacks;
        public int miners;
        public int haulers;
        public int blacksmiths;
        public int builders;
        public int scholars;
        public List<string> legacyProfessionResidents = new List<string>();
        public List<VillageResidentState> residents = new List<VillageResidentState>();
        public List<VillageHouseholdState> households = new List<VillageHouseholdState>();
    }

    [Serializable]
    public sealed class PlacedBuildingState
    {
        /// <summary>
        /// Delegates to the full constructor with an empty building definition id and rotation 0.
        /// </summary>
        public PlacedBuildingState(string id, int anchorX, int anchorY)
            : this(id, string.Empty, anchorX, anchorY, 0)
        {
        }

        /// <summary>
        /// Null ids become empty strings; the anchor and rotation are stored exactly as given, with
        /// no range check.
        /// </summary>
        public PlacedBuildingState(string id, string definitionId, int anchorX, int anchorY, int savedRotation)
        {
            instanceId = id ?? string.Empty;
            buildingId = definitionId ?? string.Empty;
            x = anchorX;
            y = anchorY;
            rotation = savedRotation;
        }

        public string instanceId;
        public string buildingId;
        public int x;
        public int y;
        public int rotation;
        public bool improved;
        public int improvementLevel;
        /// <summary>
        /// Neither constructor body sets these, so their initializers give every new instance full
        /// health, construction progress 1, no pause and priority 1.
        /// </summary>
        public float healthNormalized = 1f;
        public bool upgrading;
        /// <summary>
        /// Has no initializer, so it is null until assigned and readers must allow for that.
        /// </summary>
        public List<CampaignItemState> improvementPaidCosts;
        public float constructionProgress = 1f;
        public bool constructionPaused;
        public int constructionPriority = 1;
    }

    [Serializable]
    public sealed class FarmPlotState
    {
        public string buildingInstanceId;
        public string zoneId;
        public int anchorX;
        public int anchorY;
        public string cropId;
        public int growthStage;
        public int wateredGrowthDays;
        public bool wateredToday;
        public bool withered;
        public int plantedDay;
        public int lastProcessedDay;
        public bool soilPreparationInitialized;
        public bool soilPrepared;
        public bool seasonalInitialized;
        /// <summary>
        /// Has no initializer, so it stays null until assigned; the seasonalInitialized flag above
        /// is kept separately.
        /// </summary>
        public TopDownActionRPG.Farming.SeasonalCropState seasonal;
    }

    /// <summary>
    /// Persistent colony crop automation. New plots in the zone inherit cropId/priority/pause;
    /// per-plot state is registered under the automatically allocated building instance id.
    /// </summary>
    [Serializable]
    public sealed class FarmZoneState
    {
        public string zoneId;
        public string cropId;
        public bool paused;
        /// <summary>
        /// New zones start at priority 1, the same default as a placed building's construction
        /// priority.
        /// </summary>
        public int priority = 1;
        public List<string> buildingInstanceIds = new List<string>();
    }

    /// <summary>
    /// Persistent regrowth record for a felled stump. A snapshot is materialized on each stage
    /// transition and removed when adulthood occurs.
    /// </summary>
    [Serializable]
    public sealed class TreeState
    {
        public string instanceId;
        public string definitionId;
        public float x;
        public float y;
        public int stageIndex;
        public int stageStartedDay;
        public bool standing;
        public int felledDay;
        public int playerChopActionsCompleted;
        public int lastProcessedDay;
    }

    [Serializable]
    public sealed class VillageWorkProgressState
    {
        public string targetId;
        public int workType;
        public string assignedResidentId;
        public float accumulatedLaborMinutes;
        public float requiredLaborMinutes;
        public int savedDay;
    }

    [Serializable]
    public sealed class ResourceWorkDesignationState
    {
        public string targetId;
        public int order;
        public bool designated;
    }

    [Serializable]
    public sealed class GroundItemPileState
    {
        public string pileId;
        public string itemId;
        public int quantity;
        // A harvested portion of a mixed plot may be farm food while the just-mined remainder carries no
        // farm-only obligation. Zero preserves every preexisting pile's whole-pile freshness behavior.
        public int harvestedFoodQuantity;
        public int expiresOnDay;
        public float x;
        public float y;
    }

    [Serializable]
    public sealed class ProductionQueueState
    {
        public string stationId;
        public string recipeId;
        public float accumulatedLaborMinutes;
        public int version;
        public int workerLimit;
        public bool productionPaused;
        public List<TopDownActionRPG.Settlement.Production.ProductionOrder> orders =
            new List<TopDownActionRPG.Settlement.Production.ProductionOrder>();
        public List<TopDownActionRPG.Settlement.Production.ProductionMaterialReserve> materialReserves =
            new List<TopDownActionRPG.Settlement.Production.ProductionMaterialReserve>();
    }

    /// <summary>
    /// End-of-village-day accounting for the prescribed colony loop versus private player work.
    /// The day counter is the authoritative rollover marker, not the restored savedDay value.
    /// </summary>
    [Serializable]
    public sealed class VillageDailyWorkLedgerState
    {
        /// <summary>
        /// Starts at day 1, matching the settlement's own starting day.
        /// </summary>
        public int day = 1;

        // Countable automated work during the comparison day.
        public int farmPlotsPlanted;
        public int farmPlotsTilled;
        public int farmPlotsWatered;
        public int farmPlotsHarvested;
        public int treesChopped;
        public int treesPlanted;
        public int stoneMiningActions;
        public int smeltingActions;
        public int forgingActions;

        // Crop and tree cycles carry elapsed hours between settlements. This preserves the boundary
        // behavior of growing one continuous clock while cleanly rolling local daily accounting.
        public float farmingRemainder;
        public float choppingRemainder;
        public float sawingShiftMinutes;
        public float plantingTreesRemainder;
        public float miningRemainder;
    }

    [Serializable]
    public sealed class SettlementState
    {
        /// <summary>
        /// New settlement state starts with mapCoordinateVersion at 0, below this constant, until
        /// something stores the current version.
        /// </summary>
        public const int CurrentMapCoordinateVersion = 5;
        public int mapCoordinateVersion;
        public bool initialized;
        public bool villageAlert;
        public int day = 1;
        public int seasonStartDay;
        public int seasonElapsedOffset;
        public int plantedCropCount;
        public int harvestedFoodDelivered;
        public TopDownActionRPG.Settlement.SettlementHeatingState heating =
            new TopDownActionRPG.Settlement.SettlementHeatingState();
        /// <summary>
        /// A fresh settlement clock reads 08:00 on day 1, with no fractional minute.
        /// </summary>
        public int hour = 8;
        public int minute;
        public float minuteFraction;
        public float playerX;
        public float playerY;
        public bool commanderCameraInitialized;
        public float commanderCameraX;
        public float commanderCameraY;
        public float commanderCameraZoom = 1.35f;
        // Campaigns predating these explicit markers materialized vitals when loaded.
        // Keep the old compatibility for versionless saves, while every store-owned
        // write below marks the field as authoritative (including serialized zeroes).
        public bool playerVitalsInitialized;
        public float playerHealthNormalized = 1f;
        public int playerWater;
        public bool playerStaminaInitialized;
        public int playerStamina = 100;
        /// <summary>
        /// Starts at 1 to match the starting day.
        /// </summary>
        public int lastUpkeepDay = 1;
        public bool foodShortageActive;
        public int lastFoodRequired;
        public int lastFoodConsumed;
        public List<FarmPlotState> farmPlots = new List<FarmPlotState>();
        public TopDownActionRPG.Settlement.VillageFootpathState footpaths =
            new TopDownActionRPG.Settlement.VillageFootpathState();
        public List<TopDownActionRPG.Settlement.VillageLeisureVisitState> leisureVisits =
            new List<TopDownActionRPG.Settlement.VillageLeisureVisitState>();
        public List<FarmZoneState> farmZones = new List<FarmZoneState>();
        public List<TreeState> trees = new List<TreeState>();
        public List<ResourceWorkDesignationState> resourceWorkDesignations =
            new List<ResourceWorkDesignationState>();
        public List<VillageWorkProgressState> villageWorkProgress = new List<VillageWorkProgressState>();
        public List<GroundItemPileState> groundItemPiles = new List<GroundItemPileState>();
        public List<ProductionQueueState> productionQueues = new List<ProductionQueueState>();
        public int villageLifeDemoVersion;
        public bool forestPopulationInitialized;
        public string preferredMiningItemId;
        public VillageDailyWorkLedgerState dailyWorkLedger = new VillageDailyWorkLedgerState();
    }

    [Serializable]
    public sealed class PendingExpeditionState
    {
        public string expeditionId;
        public string campId;
        public string returnSceneName;
        /// <summary>
        /// Has no initializer, so a new record holds the enum's zero value.
        /// </summary>
        public PendingExpeditionStatus status;
        public int startDay;
        /// <summary>
        /// Defaults to a one-day expedition.
        /// </summary>
        public int durationDays = 1;
        public int randomSeed;
        public List<string> squadUnitIds = new List<string>();
        public bool resultCommitted;
    }

    [Serializable]
    public sealed class SiegeCampaignState
    {
        // Encounter id kept for save-schema stability.
        public string encounterId;
        // 0 means no assault is scheduled.
        public int nextSiegeDay;
        public int lastSiegeDay;
        public int victories;
        public int defeats;
        public int totalBreaches;
        public int totalVillagersLost;

        // True while an assault is actually arriving and within its response window.
        public bool inProgress;

        // Day the current approach began (scheduling / expiry).
        public int activeSiegeDay;
        public int enemyResourceLevel;

        /// <summary>
        /// Needs a positive nextSiegeDay, an unfinished demo, and either tier 1 with a deepest
        /// cleared tier of at least 1, or tier 2 with finalSiegePending set and a deepest cleared
        /// tier of at least 2. With the -1 defaults below, a fresh state reports false. For
        /// example, nextSiegeDay 12, tier 2 and deepest tier 2 still gives false until
        /// finalSiegePending is set. Any tier other than 1 or 2 never counts.
        /// </summary>
        public bool HasScheduledAttack
        {
            get
            {
                return !demoCompleted
                    && ((nextSiegeDay > 0
                        && ((pendingRetaliationTier == 1
                                && deepestClearedTier >= 1)
                            || (pendingRetaliationTier == 2
                                && finalSiegePending
                                && deepestClearedTier >= 2))));
            }
        }
        public bool finalSiegePending;
        public bool tributePaid;
        public bool demoCompleted;
        /// <summary>
        /// Defaults to -1, which matches neither tier that HasScheduledAttack accepts.
        /// </summary>
        public int pendingRetaliationTier = -1;
        public int cycleIndex = 1;
        public int cycleStartDay = 1;
        /// <summary>
        /// Kept apart from CampaignState.clearedCampIds and checked only through
        /// IsCampClearedThisCycle below.
        /// </summary>
        public List<string> currentCycleClearedCampIds = new List<string>();
        public int deepestClearedTier = -1;

        /// <summary>
        /// Returns false for a blank id or a null list; otherwise it is an exact, case-sensitive
        /// match through List.Contains.
        /// </summary>
        public bool IsCampClearedThisCycle(string campId)
        {
            return !string.IsNullOrWhiteSpace(campId)
                && currentCycleClearedCampIds != null
                && currentCycleClearedCampIds.Contains(campId);
        }
    }

    /// <summary>Per-task progress that must survive scene reloads and guide rebuilds.</summary>
    [Serializable]
    public sealed class CampaignTaskProgressState
    {
        public string taskId;
        public bool completed;
        public bool rewardsGranted;
        // Objective is done but the guide reports the report to the commander first.
        public bool readyToTurnIn;
    }

    [Serializable]
    public sealed class CampaignStoryState
    {
        public bool prologueRequested;

        /// <summary>
        /// Both id lists start empty; HasCompleted below still allows for completedEventIds being
        /// set to null.
        /// </summary>
        public List<string> pendingSequenceIds = new List<string>();
        public List<string> completedEventIds = new List<string>();
        public string activeSequenceId;
        public int activeLineIndex;

        public string brandtResidentId;
        public bool basicControlsCompleted;
        public bool commanderTutorialRequested;
        public bool commanderCameraMoved;
        public bool commanderCameraZoomed;
        public int villageTutorialStage;
        public int playerTreesFelled;
        public int playerStoneMined;
        public int playerFarmPlotsPlanted;
        public int playerFarmPlotsWatered;
        public bool commandBookOpenedForTutorial;
        public int militaryTutorialStage;
        public bool outpostSquadBriefingCompleted;
        public int outpostExpeditionsResolved;
        public bool combatCommandTutorialCompleted;

        /// <summary>
        /// Returns false for a blank id or a null list, and otherwise makes an exact,
        /// case-sensitive match.
        /// </summary>
        public bool HasCompleted(string eventId)
        {
            return !string.IsNullOrWhiteSpace(eventId) && completedEventIds != null
                && completedEventIds.Contains(eventId);
        }
    }

    [Serializable]
    public sealed class CampaignState
    {
        // Advanced each time the state is replaced or changed,
        // allowing update events to be distinguished from repeated notifications.
        public long revision;

        public bool sandboxMode;
        public string campaignId;
        /// <summary>
        /// Starts at 1; AllocateRuntimeId reads it and moves it forward on each call.
        /// </summary>
        public int nextRuntimeId = 1;
        public int lastSettledDay;
        public List<CampaignItemState> stockpile = new List<CampaignItemState>();
        public List<string> clearedCampIds = new List<string>();
        // Pickup identities that have been claimed for this campaign. WorldPickup2D instances are
        // prefab- or scene-owned and keep their serialized active state, so this separate state set is
        // required to make a collected authored item stay gone after scene reloads.
        public List<string> collectedWorldPickupIds = new List<string>();
        public bool initialRosterInitialized;
        public List<CampaignUnitState> roster = new List<CampaignUnitState>();
        public List<string> expeditionSquadUnitIds = new List<string>();
        public int equipmentPersistenceVersion;
        public TopDownActionRPG.Settlement.Governance.LordshipState lordship =
            new TopDownActionRPG.Settlement.Governance.LordshipState();
        public VillagePopulationState villagePopulation = new VillagePopulationState();
        public List<PlacedBuildingState> placedBuildings = new List<PlacedBuildingState>();
        public bool placedBuildingsInitialized;
        public SettlementState settlement = new SettlementState();
        public TopDownActionRPG.Settlement.Mood.VillageMoodState mood =
            new TopDownActionRPG.Settlement.Mood.VillageMoodState();
        public List<CampaignTaskProgressState> tasks = new List<CampaignTaskProgressState>();
        public string activeTaskId;
        public List<CampaignBattleRecord> battles = new List<CampaignBattleRecord>();
        public int expeditionVictories;
        public int expeditionDefeats;
        public TopDownActionRPG.Settlement.SettlementMeleeState settlementMelee =
            new TopDownActionRPG.Settlement.SettlementMeleeState();
        /// <summary>
        /// Has no initializer, so it stays null until an expedition record is assigned.
        /// </summary>
        public PendingExpeditionState pendingExpedition;
        public SiegeCampaignState siege = new SiegeCampaignState();
        public CampaignStoryState story = new CampaignStoryState();
        public TopDownActionRPG.Settlement.FoundingCampState foundingCamp =
            new TopDownActionRPG.Settlement.FoundingCampState();
        public TopDownActionRPG.Settlement.Guidance.VillageGuideState villageGuide =
            new TopDownActionRPG.Settlement.Guidance.VillageGuideState();
        public TopDownActionRPG.Settlement.SettlementWaterState water =
            new TopDownActionRPG.Settlement.SettlementWaterState();
        public TopDownActionRPG.Settlement.SettlementDiningState dining =
            new TopDownActionRPG.Settlement.SettlementDiningState();
        public TopDownActionRPG.Settlement.SettlementImmigrationState immigration =
            new TopDownActionRPG.Settlement.SettlementImmigrationState();
        public TopDownActionRPG.Settlement.SettlementTradeState trade =
            new TopDownActionRPG.Settlement.SettlementTradeState();
        public TopDownActionRPG.WorldMap.WorldMapState worldMap =
            new TopDownActionRPG.WorldMap.WorldMapState();
        public TopDownActionRPG.Settlement.SettlementWeatherState weather =
            new TopDownActionRPG.Settlement.SettlementWeatherState();
        public TopDownActionRPG.WorldEvents.WorldEventInboxState worldEvents =
            new TopDownActionRPG.WorldEvents.WorldEventInboxState();
        public TopDownActionRPG.Settlement.SettlementResearchState research =
            new TopDownActionRPG.Settlement.SettlementResearchState();
        public TopDownActionRPG.Settlement.CivilianToolsState civilianTools =
            new TopDownActionRPG.Settlement.CivilianToolsState();
        public TopDownActionRPG.Settlement.LivestockState livestock =
            new TopDownActionRPG.Settlement.LivestockState();
        public TopDownActionRPG.Settlement.WildCropSourcesState wildCropSources =
            new TopDownActionRPG.Settlement.WildCropSourcesState();
        public TopDownActionRPG.Settlement.SubsistenceState subsistence =
            new TopDownActionRPG.Settlement.SubsistenceState();
        public TopDownActionRPG.Food.FoodStorageState foodStorage =
            new TopDownActionRPG.Food.FoodStorageState();

        /// <summary>
        /// Trims the prefix, falls back to "instance" when it is blank, and uses the counter raised
        /// to at least 1, then stores the next value. For example, prefix " farm " with counter 7
        /// returns "farm_000007" and leaves the counter at 8. The value is zero-padded to six
        /// digits, but longer numbers print in full, as in "farm_1234567".
        /// </summary>
        public string AllocateRuntimeId(string prefix)
        {
            string cleanPrefix = string.IsNullOrWhiteSpace(prefix)
                ? "instance" : prefix.Trim();
            int value = Math.Max(1, nextRuntimeId);
            nextRuntimeId = value + 1;
            return string.Format("{0}_{1:000000}", cleanPrefix, value);
        }

        /// <summary>
        /// Returns 0 when no entry matches. FindItem reads stockpile and each entry directly, so
        /// both must be non-null.
        /// </summary>
        public int GetItemCount(string itemId)
        {
            return FindItem(itemId)?.quantity ?? 0;
        }

        /// <summary>
        /// Blank ids are ignored and negative counts clamp to 0. A count of 0 removes an existing
        /// entry and adds nothing for a missing one, so this method never leaves a zero-quantity
        /// entry. For example, setting "wood" to -5 removes the wood entry if there is one. Only
        /// the first matching entry is changed.
        /// </summary>
        public void SetItemCount(string itemId, int quantity)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return;

            CampaignItemState item = FindItem(itemId);
            int clampedQuantity = Math.Max(0, quantity);
            if (item == null)
            {
                if (clampedQuantity > 0)
                    stockpile.Add(new CampaignItemState(itemId, clampedQuantity));
                return;
            }

            if (clampedQuantity > 0)
                item.quantity = clampedQuantity;
            else
                stockpile.Remove(item);
        }

        /// <summary>
        /// Unlike the pickup check below, this assumes clearedCampIds is non-null.
        /// </summary>
        public bool IsCampCleared(string campId)
        {
            return !string.IsNullOrWhiteSpace(campId) && clearedCampIds.Contains(campId);
        }

        /// <summary>
        /// Blank ids and ids already present are skipped, so the list never gains a duplicate
        /// through this method.
        /// </summary>
        public void MarkCampCleared(string campId)
        {
            if (!string.IsNullOrWhiteSpace(campId) && !clearedCampIds.Contains(campId))
                clearedCampIds.Add(campId);
        }

        public bool IsWorldPickupCollected(string pickupId)
        {
            return !string.IsNullOrWhiteSpace(pickupId)
                && collectedWorldPickupIds != null
                && collectedWorldPickupIds.Contains(pickupId);
        }

        /// <summary>
        /// Returns true only when the id is newly added, so callers can run one-time collection
        /// effects on true. A null list is recreated first; blank ids and repeated ids return false
        /// and change nothing.
        /// </summary>
        public bool MarkWorldPickupCollected(string pickupId)
        {
            if (string.IsNullOrWhiteSpace(pickupId))
                return false;

            if (collectedWorldPickupIds == null)
                collectedWorldPickupIds = new List<string>();
            if (collectedWorldPickupIds.Contains(pickupId))
                return false;

            collectedWorldPickupIds.Add(pickupId);
            return true;
        }

        /// <summary>
        /// Returns the first unit whose id matches exactly, skipping null roster entries; a blank
        /// id or a null roster gives null.
        /// </summary>
        public CampaignUnitState FindUnit(string unitId)
        {
            if (string.IsNullOrWhiteSpace(unitId) || roster == null)
                return null;

            return roster.Find(unit =>
                unit != null && string.Equals(unit.unitId, unitId,
                    StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns the first entry with an exactly matching id, or null when there is none.
        /// </summary>
        private CampaignItemState FindItem(string itemId)
        {
            return stockpile.Find(item => string.Equals(item.itemId, itemId,
                StringComparison.Ordinal));
        }
    }
}
