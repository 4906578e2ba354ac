/*
 * Models one clickable 2D farm plot that a player tills, sows, waters and harvests. The plot holds
 * at most one crop and a SeasonalCropState whose progress and wet-day credit drive most other
 * decisions. GetInteraction builds the prompt, and TryInteract routes to planting, harvesting or
 * watering in that order of precedence; player actions run inside a work-action or tool-animation
 * callback that rechecks state before committing. A subscribed day cycle calls HandleDayAdvanced
 * to settle the day that just ended and clear the daily watering flag. Each state change ends in
 * RefreshVisuals, which rederives growthStage from progress and picks the sprites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    /// <summary>
    /// Unity adds a Collider2D if one is missing and rejects a second FarmPlot2D on the same
    /// GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class FarmPlot2D : MonoBehaviour, Interaction.IInteractable2D,
        Interaction.IInteractionHighlight2D,
        Interaction.IInteractionPointerTarget2D
    {
        [Header("Visuals")]
        [SerializeField] private SpriteRenderer soilRenderer;
        [SerializeField] private SpriteRenderer cropRenderer;
        /// <summary>
        /// The two soil sprites are used only when no settlement terrain art was found in Awake.
        /// </summary>
        [SerializeField] private Sprite drySoilSprite;
        [SerializeField] private Sprite wateredSoilSprite;
        /// <summary>
        /// Used only for interactors that have a ToolActionPresenter2D but no
        /// PlayerWorkActionController2D.
        /// </summary>
        [SerializeField] private ToolActionDefinition wateringAction;

        [Header("Runtime Binding")]
        [SerializeField] private FarmDayCycle2D dayCycle;
        [Header("Content")]
        [SerializeField] private CropDefinition[] availableCrops = Array.Empty<CropDefinition>();
        [SerializeField] private int interactionPriority = 10;

        private CropDefinition crop;
        /// <summary>
        /// Derived from seasonal.progress on every RefreshVisuals, so writes elsewhere are
        /// overwritten on the next refresh.
        /// </summary>
        private int growthStage;
        /// <summary>
        /// Cleared on planting and harvest and clamped on restore; it feeds the legacy progress
        /// estimate in RestoreState.
        /// </summary>
        private int wateredGrowthDays;
        /// <summary>
        /// Blocks a second watering on the same day and is cleared by HandleDayAdvanced.
        /// </summary>
        private bool wateredToday;
        /// <summary>
        /// Mirrors seasonal.residue after a restore or day settlement and selects the withered crop
        /// sprite.
        /// </summary>
        private bool withered;
        /// <summary>
        /// Set only for the duration of TryHarvestInto so that CanHarvestInto refuses a nested
        /// harvest.
        /// </summary>
        private bool harvestInProgress;
        private SeasonalCropState seasonal = new SeasonalCropState();
        /// <summary>
        /// Starts tilled; SetSoilPrepared and RestoreState keep it true whenever a crop is present.
        /// </summary>
        private bool soilPrepared = true;
        private bool interactionHighlighted;
        /// <summary>
        /// Keeps the untinted renderer colors from being re-read after highlight tinting has
        /// changed them.
        /// </summary>
        private bool baseColorsCaptured;
        private Color soilBaseColor = Color.white;
        private Color cropBaseColor = Color.white;
        private TopDownSpriteSorter cropSorter;
        private SettlementTerrainArt soilArt;

        /// <summary>Canonical full seasonal state for autonomous simulation and save migration.</summary>
        public SeasonalCropState SeasonalState => seasonal;

        /// <summary>Monotonic local growth progress in seasons, retained through autumn.</summary>
        public float GrowthProgress => seasonal.progress;

        /// <summary>Bounded local moisture credit. A fresh cultivated plot starts at zero.</summary>
        public int WetDays => seasonal.wetDays;

        /// <summary>
        /// True only when the wet credit is exhausted and watering is currently allowed.
        /// </summary>
        public bool NeedsWater => seasonal.wetDays == 0 && CanWater();

        public bool HasResidue => seasonal.residue;

        /// <summary>
        /// Both branches return an absolute day index that the SettlementSeasons helpers turn into
        /// a season and year.
        /// </summary>
        private int CurrentDay => dayCycle != null ? dayCycle.CurrentDay : CampaignSession.Settlement.day;

        /// <summary>
        /// The harvest season comes from the crop, and the current day from CurrentDay.
        /// </summary>
        public bool IsHarvestReady => crop != null
                                   && SeasonalCropRules.CanHarvest(seasonal, CampaignSession.Settlement, CurrentDay, crop.HarvestSeason);
        /// <summary>
        /// Shared by every plot and incremented when a plot is enabled or disabled or its tilled
        /// flag actually flips.
        /// </summary>
        internal static int SoilRevision { get; private set; }

        public Transform InteractionTransform => transform;
        public int InteractionPriority => interactionPriority;
        public CropDefinition Crop => crop;
        public SpriteRenderer WindRenderer => cropRenderer;

        /// <summary>The first valid species, used when old callers do not choose one explicitly.</summary>
        public CropDefinition DefaultCrop => FirstValidCrop();

        /// <summary>Catalog species assigned when the farm was generated.</summary>
        public IReadOnlyList<CropDefinition> AvailableCrops => availableCrops ?? Array.Empty<CropDefinition>();

        public int GrowthStage => growthStage;
        public bool WateredToday => wateredToday;
        public bool IsWithered => withered;
        public bool SoilPrepared => soilPrepared;
        public int WateredGrowthDays => wateredGrowthDays;
        /// <summary>
        /// Progress is measured in seasons, so a value of 1 or more counts as fully grown.
        /// </summary>
        public bool IsMature => crop != null && seasonal.progress >= 1f;

        /// <summary>
        /// The crop list is fixed first, then renderers are found and their base colors stored
        /// before RefreshVisuals tints or swaps anything.
        /// </summary>
        private void Awake()
        {
            CropCatalog catalog = CropCatalog.Load();
            if (catalog != null && catalog.Crops.Count > 0)
                availableCrops = catalog.Crops.Where(candidate => candidate != null).ToArray();

            ResolveReferences();
            soilArt = FindAnyObjectByType<ProceduralTerrainRenderer>()?.SettlementArt;
            CaptureBaseColors();
            RefreshVisuals();
        }

        private void OnEnable()
        {
            // Enabling a plot counts as a soil change for anything watching SoilRevision.
            SoilRevision++;
            if (dayCycle == null)
                dayCycle = FarmSceneServices.DayCycle(this);
            SubscribeToDayCycle();
        }

        private void OnDisable()
        {
            SoilRevision++;
            UnsubscribeFromDayCycle();
        }

        /// <summary>
        /// Checks run from the most blocking condition down: untilled soil, residue or waiting,
        /// off-season sowing, planting, harvesting, then watering. A disabled option still carries
        /// a localized reason to show the player.
        /// </summary>
        public Interaction.InteractionOption GetInteraction(Interaction.PlayerInteractor2D interactor)
        {
            if (!soilPrepared)
                return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.untilled"), false);

            ItemInventory2D inventory = interactor.GetCapability<ItemInventory2D>();
            // A crop that is neither harvest-ready nor waterable (already watered today, full wet
            // credit, winter or mature) only gets a wait message.
            if (HasResidue || (crop != null && !IsHarvestReady && !CanWater()))
                return new Interaction.InteractionOption(GameLocalization.Get(HasResidue ? "farm.season.residue" : "farm.season.wait"), false);
            // An empty plot can only be sown in spring.
            if (crop == null && SettlementSeasons.At(CampaignSession.Settlement, CurrentDay) != SettlementSeason.Spring)
                return new Interaction.InteractionOption(GameLocalization.Get("farm.season.no_sow"), false);
            if (crop == null)
            {
                CropDefinition plantable = FindPlantableCrop(inventory);
                PlayerWorkActionController2D work = interactor.GetCapability<PlayerWorkActionController2D>();
                // While the worker is busy the default option is returned, so no prompt is offered
                // mid-action.
                if (plantable != null && work != null && work.IsBusy)
                    return default;
                if (plantable != null && work != null && !work.HasEnoughStamina(PlayerAnimationAction.Hoe))
                    return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.no_stamina_hoe"), false);
                if (plantable != null && work != null && !work.CanPerform(PlayerAnimationAction.Hoe))
                    return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.cannot_hoe"), false);
                // Without usable seeds the prompt names the first valid crop's seed, or the
                // generic seed label when that is missing.
                return plantable != null
                    ? new Interaction.InteractionOption(
                        GameLocalization.Format("interaction.farm.plant", plantable.DisplayName), true)
                    : new Interaction.InteractionOption(GameLocalization.Format("interaction.farm.need_seed", FirstValidCrop()?.SeedItem?.DisplayName ?? GameLocalization.Get("hud.seed")), false);
            }

            if (IsHarvestReady)
            {
                // When the inventory cannot take the harvest, the option is disabled with the
                // inventory-full message.
                bool canHarvest = CanHarvestInto(inventory);
                return new Interaction.InteractionOption(
                    canHarvest
                        ? GameLocalization.Format("interaction.farm.harvest", crop.DisplayName)
                        : GameLocalization.Get("interaction.inventory_full"),
                    canHarvest);
            }

            if (wateredToday)
            {
                return new Interaction.InteractionOption(
                    GameLocalization.Format("interaction.farm.watered_today", crop.DisplayName), false);
            }

            WaterContainer2D water = interactor.GetCapability<WaterContainer2D>();
            ToolActionPresenter2D toolAction = interactor.GetCapability<ToolActionPresenter2D>();
            PlayerWorkActionController2D workController = interactor.GetCapability<PlayerWorkActionController2D>();
            // Watering needs at least one unit in the interactor's water container.
            if (water == null || water.Current <= 0)
                return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.water_empty"), false);
            if (workController != null && workController.IsBusy)
                return default;
            if (workController != null && !workController.HasEnoughStamina(PlayerAnimationAction.Water))
                return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.no_stamina_water"), false);
            if (workController != null && !workController.CanPerform(PlayerAnimationAction.Water))
                return new Interaction.InteractionOption(GameLocalization.Get("interaction.farm.cannot_water"), false);

            // With a work controller this repeats the CanPerform check just passed; without one,
            // watering needs both a configured watering action and an idle tool presenter.
            bool canWater = workController != null ? workController.CanPerform(PlayerAnimationAction.Water)
                                                   : wateringAction != null && toolAction != null && !toolAction.IsPlaying;
            return new Interaction.InteractionOption(
                canWater
                    ? GameLocalization.Format("interaction.farm.water", crop.DisplayName)
                    : GameLocalization.Get("interaction.farm.cannot_water"),
                canWater);
        }

        /// <summary>
        /// Soil and season checks are not repeated here; each Try path re-runs its own Can check
        /// before changing anything.
        /// </summary>
        public bool TryInteract(Interaction.PlayerInteractor2D interactor)
        {
            if (crop == null)
                return TryPlant(interactor);

            if (IsHarvestReady)
                return TryHarvest(interactor);

            if (wateredToday)
                return false;

            return TryBeginWatering(interactor);
        }

        /// <summary>
        /// Unsubscribing before the swap keeps the handler from remaining attached to the previous
        /// cycle.
        /// </summary>
        public void BindDayCycle(FarmDayCycle2D cycle)
        {
            if (dayCycle == cycle)
                return;

            UnsubscribeFromDayCycle();
            dayCycle = cycle;
            SubscribeToDayCycle();
        }

        /// <summary>
        /// Used when plots are built in code. Clearing baseColorsCaptured makes the new renderers'
        /// current colors the untinted baseline.
        /// </summary>
        public void Configure(SpriteRenderer targetSoilRenderer, SpriteRenderer targetCropRenderer,
                              Sprite drySoil, Sprite wetSoil, CropDefinition[] crops,
                              ToolActionDefinition waterAction, int priority)
        {
            soilRenderer = targetSoilRenderer;
            cropRenderer = targetCropRenderer;
            drySoilSprite = drySoil;
            wateredSoilSprite = wetSoil;
            availableCrops = crops ?? Array.Empty<CropDefinition>();
            wateringAction = waterAction;
            interactionPriority = priority;
            baseColorsCaptured = false;
            CaptureBaseColors();
            RefreshVisuals();
        }

        public void SetInteractionHighlighted(bool highlighted)
        {
            interactionHighlighted = highlighted;
            ApplyHighlightColors();
        }

        /// <summary>
        /// Only an enabled renderer with a sprite can be hit, so an untilled, empty plot is hit by
        /// neither.
        /// </summary>
        public bool ContainsInteractionPoint(Vector2 worldPosition) =>
            RendererContainsPoint(soilRenderer, worldPosition) ||
            RendererContainsPoint(cropRenderer, worldPosition);

        /// <summary>
        /// The sowing season falls back to spring for a null crop, but a null crop still fails on
        /// its missing seed item.
        /// </summary>
        public bool CanPlant(CropDefinition selected, ItemInventory2D sourceInventory) =>
            ResearchProgression.CanGrow(selected) &&
            soilPrepared &&
            SeasonalCropRules.CanSow(seasonal, CampaignSession.Settlement, CurrentDay,
                                    selected != null ? selected.SowingSeason : SettlementSeason.Spring) &&
               crop == null &&
               selected?.SeedItem != null && sourceInventory != null &&
               sourceInventory.GetCount(selected.SeedItem) > 0;

        /// <summary>
        /// One seed is removed before the crop is assigned.
        /// </summary>
        public bool TryPlantFrom(CropDefinition selected, ItemInventory2D sourceInventory)
        {
            if (!CanPlant(selected, sourceInventory) || !sourceInventory.TryRemove(selected.SeedItem, 1))
                return false;

            // If a crop appeared between the check and the removal, the seed goes back and
            // planting fails.
            if (crop != null)
            {
                sourceInventory.TryAdd(selected.SeedItem, 1);
                return false;
            }
            crop = selected;
            seasonal.progress = 0f;
            seasonal.plantedYear = SettlementSeasons.Year(CampaignSession.Settlement, CurrentDay);
            // Marking yesterday as settled means the first day processed by SettleDay is the
            // planting day itself.
            seasonal.lastSettledDay = CurrentDay - 1;
            // -1 clears any autumn protection carried over from a previous crop on this plot.
            seasonal.protectedUntilAutumnYear = -1;
            // The settlement counter is only touched when a campaign session exists.
            if (CampaignSession.IsInitialized) CampaignSession.Settlement.plantedCropCount++;
            growthStage = 0;
            wateredGrowthDays = 0;
            wateredToday = false;
            withered = false;
            RefreshVisuals();
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// Watering is refused in winter, on untilled or residue plots, for mature crops, once
        /// today's watering is done, and while the wet credit is already at its cap of 2.
        /// </summary>
        public bool CanWater() => !SettlementSeasons.IsWinter(dayCycle != null ? dayCycle.CurrentDay : CampaignSession.Settlement.day) &&
                                  soilPrepared &&
                                  crop != null && !HasResidue && !IsMature && seasonal.wetDays < 2 && !wateredToday;

        /// <summary>
        /// True for a plot holding residue, or for an untilled plot with no crop.
        /// </summary>
        public bool CanPrepareSoil() => HasResidue || (!soilPrepared && crop == null);

        public bool TryPrepareSoil()
        {
            if (!CanPrepareSoil()) return false;
            // Clearing residue also drops the dead crop so the plot returns to an empty state.
            if (HasResidue)
            {
                crop = null;
                seasonal.residue = false;
                seasonal.progress = 0f;
                growthStage = 0;
                withered = false;
            }
            SetSoilPrepared(true);
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// A plot holding a crop cannot be untilled: SetSoilPrepared(false) with a crop leaves it
        /// prepared, and SoilRevision only moves on an actual change.
        /// </summary>
        public void SetSoilPrepared(bool prepared)
        {
            bool effective = prepared || crop != null;
            if (soilPrepared != effective) SoilRevision++;
            soilPrepared = effective;
            RefreshVisuals();
        }

        public bool TryWater()
        {
            if (!CanWater())
                return false;

            // Watering resets the credit to the full 2 rather than adding to it, so a plot at 1
            // becomes 2, not 3.
            seasonal.wetDays = 2;
            wateredToday = true;
            withered = false;
            RefreshVisuals();
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// When a village logistics service exists the harvest goes to ground piles, so inventory
        /// space is not checked.
        /// </summary>
        public bool CanHarvestInto(ItemInventory2D targetInventory)
        {
            bool logistics = FindAnyObjectByType<VillageLogisticsService2D>() != null;
            if (harvestInProgress || targetInventory == null || crop == null || !IsHarvestReady || crop.ProduceItem == null)
                return false;

            // Space is checked against the maximum yield plus the research bonus, because the
            // actual yield is rolled only at commit time.
            if (!logistics && !targetInventory.CanAdd(crop.ProduceItem, SeasonalCropRules.Yield(
                    crop.MaximumYield + SettlementResearch.HarvestBonus(crop.CropId), seasonal.progress)))
                return false;

            // A mature crop returns 2 seeds and an immature one 1, matching CommitHarvestInto.
            return logistics || crop.SeedItem == null || targetInventory.CanAdd(crop.SeedItem, IsMature ? 2 : 1);
        }

        /// <summary>
        /// The try/finally clears the guard even if the commit throws, so a failed harvest cannot
        /// lock the plot.
        /// </summary>
        public bool TryHarvestInto(ItemInventory2D targetInventory)
        {
            if (!CanHarvestInto(targetInventory))
                return false;

            harvestInProgress = true;
            try
            {
                return CommitHarvestInto(targetInventory);
            }
            finally
            {
                harvestInProgress = false;
            }
        }

        private bool CommitHarvestInto(ItemInventory2D targetInventory)
        {

            ItemDefinition cropItem = crop.ProduceItem;
            ItemDefinition seedItem = crop.SeedItem;
            int seedYield = IsMature ? 2 : 1;
            // The rolled yield plus the research bonus is passed with the current progress to
            // SeasonalCropRules.Yield.
            int cropYield = SeasonalCropRules.Yield(crop.RollYield() + SettlementResearch.HarvestBonus(crop.CropId), seasonal.progress);
            ItemAmount[] harvest = seedItem != null
                ? new[] { new ItemAmount(cropItem, cropYield), new ItemAmount(seedItem, seedYield) }
                : new[] { new ItemAmount(cropItem, cropYield) };

            VillageLogisticsService2D logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            if (logistics != null)
            {
                // If the piles cannot be created the plot is left untouched and the harvest fails.
                if (!logistics.TryCreatePiles(harvest, transform.position, harvestedFood: true))
                    return false;
                crop = null;
                seasonal.progress = 0f;
                seasonal.wetDays = 0;
                growthStage = 0;
                wateredGrowthDays = 0;
                wateredToday = false;
                withered = false;
                RefreshVisuals();
                CampaignSaveController.RequestAutosave();
                return true;
            }

            // The reset is handed to TryExchange as its callback with no items taken, and the
            // refresh and autosave run only after the exchange returns true.
            if (!targetInventory.TryExchange(null, harvest, () =>
                {
                    crop = null;
                    seasonal.progress = 0f;
                    seasonal.wetDays = 0;
                    growthStage = 0;
                    wateredGrowthDays = 0;
                    wateredToday = false;
                    withered = false;
                }))
                return false;

            RefreshVisuals();
            CampaignSaveController.RequestAutosave();
            return true;
        }

        /// <summary>
        /// Restores a plot from saved fields. An empty or whitespace id means an empty plot, while
        /// an unknown id returns false before any field is changed.
        /// </summary>
        public bool RestoreState(string cropId, int savedGrowthStage, int savedWateredGrowthDays,
                                 bool savedWateredToday, bool savedWithered, bool savedSoilPrepared = true,
                                 SeasonalCropState savedSeasonal = null)
        {
            CropDefinition recognizedCrop = null;
            if (!string.IsNullOrWhiteSpace(cropId))
            {
                foreach (CropDefinition candidate in availableCrops)
                {
                    if (candidate == null || candidate.CropId != cropId)
                        continue;

                    recognizedCrop = candidate;
                    break;
                }

                // Unknown ids are rejected during migration.
                if (recognizedCrop == null)
                    return false;
            }

            // A restored crop forces the soil to count as prepared.
            crop = recognizedCrop;
            // Cultivation is the minimum persisted truth of an existing crop.
            // Older untilled farms without a crop retain their soilless appearance.
            bool effectivePrepared = savedSoilPrepared || recognizedCrop != null;
            if (soilPrepared != effectivePrepared) SoilRevision++;
            soilPrepared = effectivePrepared;
            // Clamps legacy values to the crop's ranges; with 5 growth stages a saved stage of 9
            // becomes 4.
            growthStage = recognizedCrop != null
                ? Mathf.Clamp(savedGrowthStage, 0, Mathf.Max(0, recognizedCrop.GrowthStageCount - 1))
                : 0;
            wateredGrowthDays = recognizedCrop != null
                ? Mathf.Clamp(savedWateredGrowthDays, 0, recognizedCrop.WateredDaysPerStage - 1)
                : 0;
            // Without a saved seasonal state the estimate below uses (stage + wateredGrowthDays /
            // WateredDaysPerStage) / (stages - 1); stage 2, one watered day of 2 and 5 stages
            // gives 2.5 / 4 = 0.625. A crop restored in winter, or after the first day of autumn,
            // is protected until next year's autumn, otherwise until this year's.
            wateredToday = recognizedCrop != null && savedWateredToday;
            // Legacy-stage data cannot recover elapsed days or moisture; start
            // conservatively from that approximate progress rather than claiming retention.
            seasonal = savedSeasonal?.Copy() ?? new SeasonalCropState
            {
                progress = recognizedCrop == null
                    ? 0f
                    : Mathf.Clamp01((growthStage + wateredGrowthDays / (float)recognizedCrop.WateredDaysPerStage) /
                                    Mathf.Max(1, recognizedCrop.GrowthStageCount - 1)),
                wetDays = savedWateredToday ? 1 : 0,
                plantedYear = recognizedCrop == null ? -1 : SettlementSeasons.Year(CampaignSession.Settlement, CurrentDay),
                lastSettledDay = CurrentDay - 1,
                protectedUntilAutumnYear = recognizedCrop == null ? -1 :
                    (SettlementSeasons.At(CampaignSession.Settlement, CurrentDay) == SettlementSeason.Winter ||
                      (SettlementSeasons.At(CampaignSession.Settlement, CurrentDay) == SettlementSeason.Autumn &&
                       SettlementSeasons.DayInSeason(CampaignSession.Settlement, CurrentDay) > 1))
                        ? SettlementSeasons.Year(CampaignSession.Settlement, CurrentDay) + 1
                        : SettlementSeasons.Year(CampaignSession.Settlement, CurrentDay)
            };
            // The state is normalized before withered is mirrored from its residue flag.
            SeasonalCropRules.Normalize(seasonal);
            withered = seasonal.residue;
            RefreshVisuals();
            return true;
        }

        /// <summary>
        /// The day parameter is the new day, so the day that just ended (day - 1) is settled.
        /// </summary>
        private void HandleDayAdvanced(int day)
        {
            if (crop != null)
                SeasonalCropRules.SettleDay(seasonal, CampaignSession.Settlement, day - 1,
                    crop.FullWetDays, crop.SurvivesWinter);
            else
            {
                // An empty plot only loses one wet day per day, floored at 0, so a credit of 2
                // reaches 0 after two days.
                seasonal.lastSettledDay = day - 1;
                seasonal.wetDays = Mathf.Max(0, seasonal.wetDays - 1);
            }
            wateredToday = false;
            withered = seasonal.residue;
            RefreshVisuals();
            // Autosaves with no delay so each day transition is persisted.
            CampaignSaveController.RequestAutosave(delay: 0f);
        }

        /// <summary>
        /// With a work controller and a valid crop, planting runs when the hoe action reaches its
        /// callback; otherwise a direct attempt is made, which fails again in CanPlant when
        /// planting is not allowed.
        /// </summary>
        private bool TryPlant(Interaction.PlayerInteractor2D interactor)
        {
            ItemInventory2D inventory = interactor.GetCapability<ItemInventory2D>();
            CropDefinition selected = FindPlantableCrop(inventory);
            PlayerWorkActionController2D work = interactor.GetCapability<PlayerWorkActionController2D>();
            if (work != null && CanPlant(selected, inventory))
            {
                CropDefinition expected = selected;
                return work.TryPerform(PlayerAnimationAction.Hoe, transform.position,
                    () => TryPlantAsPlayer(expected, inventory));
            }
            return TryPlantAsPlayer(selected, inventory);
        }

        /// <summary>
        /// The player statistic is recorded only when a seed was actually planted.
        /// </summary>
        private bool TryPlantAsPlayer(CropDefinition selected, ItemInventory2D inventory)
        {
            bool planted = TryPlantFrom(selected, inventory);
            if (planted) CampaignSession.RecordPlayerFarmPlotPlanted();
            return planted;
        }

        /// <summary>
        /// Watering goes through the work controller when present, otherwise through the tool
        /// presenter and the configured watering action.
        /// </summary>
        private bool TryBeginWatering(Interaction.PlayerInteractor2D interactor)
        {
            if (!CanWater())
                return false;

            WaterContainer2D water = interactor.GetCapability<WaterContainer2D>();
            ToolActionPresenter2D toolAction = interactor.GetCapability<ToolActionPresenter2D>();
            PlayerWorkActionController2D workController = interactor.GetCapability<PlayerWorkActionController2D>();
            if (water == null || water.Current <= 0 ||
                (workController == null && (toolAction == null || wateringAction == null)))
            {
                return false;
            }

            // The crop and stage are captured so the deferred callback can refuse to water a plot
            // that changed while the animation played.
            CropDefinition expectedCrop = crop;
            int expectedStage = growthStage;
            if (workController != null)
            {
                return workController.TryPerform(PlayerAnimationAction.Water, transform.position, () =>
                {
                    if (crop != expectedCrop || growthStage != expectedStage || !CanWater()) return false;
                    // One unit is consumed before watering; if TryWater then fails, the unit is
                    // restored by raising Current by one.
                    if (!water.TryConsume(1)) return false;
                    if (TryWater())
                    {
                        CampaignSession.RecordPlayerFarmPlotWatered();
                        return true;
                    }
                    water.RestoreCurrent(water.Current + 1);
                    return false;
                });
            }
            // In the tool-presenter route the return value of TryPlay decides success, and the
            // callback's own result is discarded.
            return toolAction.TryPlay(wateringAction, transform.position, () =>
            {
                if (crop != expectedCrop || growthStage != expectedStage || !CanWater()) return;
                if (water.TryConsume(1) && TryWater()) CampaignSession.RecordPlayerFarmPlotWatered();
            });
        }

        private bool TryHarvest(Interaction.PlayerInteractor2D interactor)
        {
            ItemInventory2D inventory = interactor.GetCapability<ItemInventory2D>();
            return TryHarvestInto(inventory);
        }

        /// <summary>
        /// Returns the first crop with seeds in the inventory that passes CanPlant; otherwise the
        /// first crop with seeds, so the prompt can still name it; otherwise null.
        /// </summary>
        private CropDefinition FindPlantableCrop(ItemInventory2D inventory)
        {
            if (inventory == null || availableCrops == null)
                return null;

            CropDefinition fallback = null;
            foreach (CropDefinition candidate in availableCrops)
            {
                if (candidate != null && candidate.SeedItem != null && inventory.GetCount(candidate.SeedItem) > 0)
                {
                    if (CanPlant(candidate, inventory))
                        return candidate;
                    if (fallback == null)
                        fallback = candidate;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Skips null entries and returns null for an empty or missing list.
        /// </summary>
        private CropDefinition FirstValidCrop()
        {
            if (availableCrops == null) return null;
            foreach (CropDefinition candidate in availableCrops)
                if (candidate != null) return candidate;
            return null;
        }

        /// <summary>Resolves durable content identity. Null means no authored crop matches.</summary>
        public CropDefinition ResolveCrop(string cropId) =>
            availableCrops?.FirstOrDefault(candidate => candidate != null && candidate.CropId == cropId);

        /// <summary>
        /// Each call re-resolves renderers, rederives growthStage, and picks soil and crop sprites
        /// before reapplying highlight tint.
        /// </summary>
        private void RefreshVisuals()
        {
            ResolveReferences();
            CaptureBaseColors();
            // Progress maps to a stage by floor(progress * (stages - 1)), capped at the last
            // stage; with 5 stages, 0.5 gives 2 and 1.0 gives 4. The tiny epsilon keeps a product
            // like 2.9999999 from dropping a stage.
            growthStage = crop == null
                ? 0
                : Mathf.Min(crop.GrowthStageCount - 1,
                    Mathf.FloorToInt(seasonal.progress * Mathf.Max(1, crop.GrowthStageCount - 1) + 0.00001f));

            if (soilRenderer != null)
            {
                // Terrain art from a ProceduralTerrainRenderer, when one was found in Awake, takes
                // precedence over the configured sprites.
                Sprite dry = soilArt != null ? soilArt.DryPlot : drySoilSprite;
                Sprite wet = soilArt != null ? soilArt.WetPlot : wateredSoilSprite;
                // Any remaining wet credit shows wet soil, if a wet sprite exists.
                soilRenderer.sprite = seasonal.wetDays > 0 && wet != null ? wet : dry;
                soilRenderer.enabled = soilPrepared && soilRenderer.sprite != null;
            }

            if (cropRenderer != null)
            {
                // A withered crop uses its withered sprite for the stage and falls back to the
                // normal growth sprite when none is returned.
                cropRenderer.sprite = crop != null
                    ? (!withered
                        ? crop.GetGrowthSprite(growthStage)
                        : crop.GetWitheredSprite(growthStage) ?? crop.GetGrowthSprite(growthStage))
                    : null;
                // Both renderers stay hidden on untilled soil.
                cropRenderer.enabled = soilPrepared && cropRenderer.sprite != null;
            }

            ApplyHighlightColors();

            if (cropRenderer != null)
            {
                // The flax visual is enabled only on tilled soil, past stage 0, for the crop id
                // compared here.
                FlaxPlantVisual2D.Present(cropRenderer, soilPrepared && growthStage > 0 &&
                    crop?.CropId == "crop_flax", seasonal.progress, withered);
            }
        }

        /// <summary>
        /// Runs on every refresh, so the sorting setup and sorter binding are reapplied each time.
        /// </summary>
        private void ResolveReferences()
        {
            if (soilRenderer == null) soilRenderer = transform.Find("Soil")?.GetComponent<SpriteRenderer>();
            if (cropRenderer == null) cropRenderer = transform.Find("Crop")?.GetComponent<SpriteRenderer>();

            if (soilRenderer != null)
            {
                soilRenderer.sortingLayerName = "Ground";
                soilRenderer.sortingOrder = -9960;
            }

            if (cropRenderer != null)
            {
                cropRenderer.sortingLayerName = "Default";
                // The sorter is reused if present and added once otherwise.
                if (cropSorter == null)
                    cropSorter = cropRenderer.GetComponent<TopDownSpriteSorter>();
                if (cropSorter == null)
                    cropSorter = cropRenderer.gameObject.AddComponent<TopDownSpriteSorter>();
                cropSorter.Configure(cropRenderer, transform);
            }
        }

        /// <summary>
        /// Records the renderer colors only once. The flag stays false while neither renderer
        /// exists, so a later call can still capture them.
        /// </summary>
        private void CaptureBaseColors()
        {
            if (baseColorsCaptured)
                return;

            if (soilRenderer != null)
                soilBaseColor = soilRenderer.color;

            if (cropRenderer != null)
                cropBaseColor = cropRenderer.color;

            baseColorsCaptured = soilRenderer != null || cropRenderer != null;
        }

        /// <summary>
        /// Tint is always computed from the stored base colors, so turning the highlight off
        /// restores the original color exactly.
        /// </summary>
        private void ApplyHighlightColors()
        {
            CaptureBaseColors();

            if (soilRenderer != null)
                soilRenderer.color = ResolveHighlightColor(soilBaseColor, interactionHighlighted);

            if (cropRenderer != null)
                cropRenderer.color = ResolveHighlightColor(cropBaseColor, interactionHighlighted);
        }

        /// <summary>
        /// Blends 48% toward a warm yellow while keeping alpha; opaque white becomes about (1,
        /// 0.92, 0.62).
        /// </summary>
        private static Color ResolveHighlightColor(Color baseColor, bool highlighted)
        {
            if (!highlighted)
                return baseColor;

            var marker = new Color(1f, 0.84f, 0.2f, baseColor.a);
            Color blended = Color.Lerp(baseColor, marker, 0.48f);
            blended.a = baseColor.a;
            return blended;
        }

        /// <summary>
        /// The test point's z is set to the bounds center, so only x and y decide the hit.
        /// </summary>
        private static bool RendererContainsPoint(SpriteRenderer renderer, Vector2 worldPosition)
        {
            if (renderer == null || !renderer.enabled || renderer.sprite == null)
                return false;

            Bounds bounds = renderer.bounds;
            return bounds.Contains(new Vector3(worldPosition.x, worldPosition.y, bounds.center.z));
        }

        private void SubscribeToDayCycle()
        {
            // Removing before adding keeps repeated calls from attaching the handler twice;
            // nothing is subscribed while the plot is inactive.
            if (isActiveAndEnabled && dayCycle != null)
            {
                dayCycle.DayAdvanced -= HandleDayAdvanced;
                dayCycle.DayAdvanced += HandleDayAdvanced;
            }
        }

        /// <summary>
        /// Detaches even while inactive, since the handler may have been attached earlier.
        /// </summary>
        private void UnsubscribeFromDayCycle()
        {
            if (dayCycle != null)
                dayCycle.DayAdvanced -= HandleDayAdvanced;
        }
    }
}
