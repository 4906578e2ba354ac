/*
 * Represents one wild forage or seed source in the world, whose durable data lives in a
 * WildCropSourceState and whose work is offered to villagers through the village work board. An id
 * prefix of "idle_berry_" marks a public foraging patch, which any eligible villager may work in
 * season when food is short or the patch is marked. Other sources must be designated and need a
 * Gatherer. Synchronize runs every frame and before offers, details and toggles, updating water
 * cover, regrowth and visuals. Work goes offer, reserve, add labor, and on completion item piles
 * are spawned and the state is reset.
 */
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Designated persistent wild seed source belonging to the village storehouse.</summary>
    public sealed class WildCropSource2D : MonoBehaviour, IVillageWorkProvider, IContinuousVillageWorkProvider, IVillageWorkProgressSource, IResourceWorkDesignationTarget
    {
        private VillageWorkBoard2D board;
        private DynamicNavigationGrid2D navigation;
        /// <summary>
        /// The single villager currently holding this source; it is cleared on disable, submersion,
        /// undesignation, completion and Release.
        /// </summary>
        private VillagerBrain2D reserved;
        private SpriteRenderer visual;
        private BoxCollider2D footprintCollider;
        /// <summary>
        /// Water cover cached by the last Synchronize, which offers and reservations read.
        /// </summary>
        private bool submerged;

        public WildCropSourceState State { get; private set; }
        public CropDefinition Crop { get; private set; }
        /// <summary>
        /// In season when the current season's yield, without the research bonus, is above zero.
        /// </summary>
        private bool GatheringSeason => SubsistenceSettingsAsset.Rules.GatherYield(
            (int)SettlementSeasons.At(CampaignSession.Settlement, CampaignSession.Settlement.day), false) > 0;
        public UnityEngine.Object Owner => this;
        public bool IsPublicGathering { get { var n = State; return n != null && n.id?.StartsWith("idle_berry_",
            System.StringComparison.Ordinal) == true; } }
        public ItemDefinition ProduceItem => IsPublicGathering ? ForageContent.Item : Crop?.ProduceItem;

        public string WorkDesignationId => "forage:" + State.id;
        public ResourceWorkOrder CurrentWorkOrder => State.designated ? ResourceWorkOrder.Gather : ResourceWorkOrder.None;
        public ResourceWorkOrder LegacyWorkOrder => ResourceWorkOrder.Gather;
        /// <summary>
        /// Designation can change only while the source still has produce and is not under water.
        /// </summary>
        public bool CanChangeWorkDesignation => State != null && State.available && !WaterFootprint.Contains(transform.position);
        public Bounds WorkDesignationBounds => new Bounds(transform.position + Vector3.up * .4f, new Vector3(1f, 1f, 1f));
        public bool SupportsWorkOrder(ResourceWorkOrder order)
        {
            return order == ResourceWorkOrder.Gather;
        }

        public void SetWorkOrder(ResourceWorkOrder order)
        {
            // Clearing to None is always allowed; any other order needs a changeable designation
            // and a supported order.
            if (order != ResourceWorkOrder.None && (!CanChangeWorkDesignation || !SupportsWorkOrder(order)))
                return;
            bool designated = order == ResourceWorkOrder.Gather;
            // An unchanged value returns early, so no autosave is requested for it.
            if (State.designated == designated)
                return;
            State.designated = designated;
            if (!designated)
                reserved = null;
            TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(.75f);
        }

        private bool Eligible(VillagerBrain2D worker)
        {
            return PublicHauling.Eligible(worker) &&
                (IsPublicGathering || worker.IsAssignedTo(VillageLaborRole.Gatherer));
        }
        /// <summary>
        /// Public patches report progress while available and in season; other sources only while
        /// designated.
        /// </summary>
        public VillageWorkType? ProgressWorkType => IsPublicGathering ? (State.available && GatheringSeason ? VillageWorkType.CollectSeeds : (VillageWorkType?)null) : (State?.designated == true ? VillageWorkType.CollectSeeds : (VillageWorkType?)null);
        public float AccumulatedLaborMinutes => State?.labor ?? 0f;
        /// <summary>
        /// For example, GatheringLaborMinutes of 60 becomes 54 with herbal_lore researched;
        /// non-public sources always need 120 minutes.
        /// </summary>
        public float RequiredLaborMinutes => IsPublicGathering
            ? SubsistenceSettingsAsset.Rules.GatheringLaborMinutes * (SettlementResearch.Has("herbal_lore") ? .9f : 1f)
            : 120f;
        public string Title => IsPublicGathering ? GameLocalization.Format("subsistence.patch_title", ProduceItem?.DisplayName ?? "") : GameLocalization.Format("wild.title", Crop?.DisplayName ?? "");
        public string ActionLabel => GameLocalization.Get(State?.designated == true ? "wild.cancel" : "wild.designate");
        /// <summary>
        /// Public patches yield by season, with the foraging_methods bonus; flax sources give 1 and
        /// other crops give 2.
        /// </summary>
        public int ProduceQuantity => IsPublicGathering
            ? SubsistenceSettingsAsset.Rules.GatherYield((int)SettlementSeasons.At(CampaignSession.Settlement, CampaignSession.Settlement.day), SettlementResearch.Has("foraging_methods"))
            : Crop.CropId == "crop_flax" ? 1 : 2;

        /// <summary>
        /// Builds the renderer, a 0.7-unit trigger collider and a placement blocker, so buildings
        /// cannot be placed on the source. Crop may be null for public patches, which use the bush
        /// sprite instead.
        /// </summary>
        public void Configure(WildCropSourceState state, CropDefinition crop)
        {
            State = state; Crop = crop;
            transform.position = new Vector2(state.x, state.y);
            board = FindAnyObjectByType<VillageWorkBoard2D>();
            navigation = FindAnyObjectByType<DynamicNavigationGrid2D>();
            visual = gameObject.AddComponent<SpriteRenderer>();
            visual.sprite = IsPublicGathering ? ForageContent.Bush(!State.available)
                : crop.GetGrowthSprite(crop.GrowthStageCount - 1);
            gameObject.AddComponent<TopDownSpriteSorter>().Configure(visual);
            footprintCollider = gameObject.AddComponent<BoxCollider2D>();
            footprintCollider.isTrigger = true;
            footprintCollider.size = Vector2.one * 0.7f;
            gameObject.AddComponent<BuildPlacementBlocker2D>();
            board?.Register(this);
            Synchronize();
        }

        /// <summary>
        /// When the component is added, OnEnable runs with board still null, so Configure has to
        /// register with the board itself.
        /// </summary>
        private void OnEnable() { if (board != null) board.Register(this); }
        private void OnDisable() { board?.Unregister(this); reserved = null; }
        private void Update() { Synchronize(); }
        public void Synchronize()
        {
            if (State == null) return;
            // While under water the source is hidden, has no collider and loses its reservation,
            // and regrowth is not advanced.
            submerged = WaterFootprint.Contains(transform.position);
            if (visual != null)
                visual.enabled = !submerged;
            if (footprintCollider != null)
                footprintCollider.enabled = !submerged;
            if (submerged)
            {
                reserved = null;
                return;
            }
            if (IsPublicGathering)
                WildCropSources.AdvanceForage(State, CampaignSession.Settlement, CampaignSession.Settlement.day);
            // The last flag is true only when the source lies outside human settlement influence,
            // since this branch runs only for non-public sources.
            if (!IsPublicGathering)
                WildCropSources.Advance(State, CampaignSession.Settlement, CampaignSession.Settlement.day, IsPublicGathering || !HumanSettlementInfluence.Contains(transform.position));
            if (visual != null && IsPublicGathering)
                visual.sprite = ForageContent.Bush(!State.available);
            // Depleted sources show as translucent grey, designated ones gold, and others
            // untinted.
            if (visual != null)
                visual.color = !State.available ? new Color(.5f,.5f,.5f,.55f) : State.designated ? new Color(1f,.85f,.3f) : Color.white;
            if (visual != null) FlaxPlantVisual2D.Present(visual, Crop?.CropId == "crop_flax", 1f, !State.available);
        }
        public void ToggleDesignation()
        {
            Synchronize();
            if (!CanChangeWorkDesignation)
                return;
            SetWorkOrder(State.designated ? ResourceWorkOrder.None : ResourceWorkOrder.Gather);
        }
        public string Details { get { Synchronize();
            if (IsPublicGathering) return GameLocalization.Format("subsistence.foraging_details", ProduceItem.DisplayName,
                ProduceQuantity, Mathf.RoundToInt(State.labor / RequiredLaborMinutes * 100f),
                State.available ? GameLocalization.Get(State.designated ? "subsistence.marked" : "wild.ready") : GameLocalization.Get("subsistence.next_season"), Mathf.RoundToInt(RequiredLaborMinutes));
            return GameLocalization.Format("wild.details", Crop.SeedItem.DisplayName, Crop.ProduceItem.DisplayName, ProduceQuantity, Mathf.RoundToInt(State.labor / RequiredLaborMinutes * 100f)) + "\n" + GameLocalization.Get(!State.available ? "wild.empty" : (State.designated ? "wild.marked" : "wild.ready")); } }
        /// <summary>
        /// Public patches that are not marked are offered only when the stock needs food and the
        /// worker is within 24 units. Priority is 70 for marked public patches, 45 for unmarked
        /// ones and 25 for designated crop sources.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition definition, ItemInventory2D stock, Vector2 position, out VillageWorkOffer offer)
        {
            offer = default;
            Synchronize();
            if (IsPublicGathering && !State.designated && !PublicForaging.NeedsFood(stock)) return false;
            if (State == null || submerged || (IsPublicGathering && !GatheringSeason) || !State.available || (!IsPublicGathering && !State.designated) || reserved != null || !Eligible(worker) ||
                (IsPublicGathering && !State.designated && Vector2.Distance(position, transform.position) > 24f) ||
                !VillageWorkPoseUtility.TryResolvePerimeterPose(transform.position, Vector2.one * 0.25f, 0.35f, 0.5f, position, navigation, 2, out Vector2 standPoint,
                    out Vector2 facingPoint, candidate => board == null || board.IsWorkPoseAvailable(worker, candidate))) return false;
            offer = new VillageWorkOffer(this, VillageWorkType.CollectSeeds, standPoint, facingPoint, IsPublicGathering ? (State.designated ? 70 : 45) : 25, RequiredLaborMinutes);
            return true;
        }
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            // Repeats the offer's state checks, but not distance, food need or pose, and requires
            // the offer to come from this provider.
            if (State == null || submerged || (IsPublicGathering && !GatheringSeason) || !State.available || (!IsPublicGathering && !State.designated) || reserved != null || !Eligible(worker) || offer.Provider != this)
                return false;
            reserved = worker;
            return true;
        }
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock)
        {
            // Reads water cover directly instead of the cached flag; the stock argument is not
            // used.
            return State != null && !WaterFootprint.Contains(transform.position) && (!IsPublicGathering || GatheringSeason) && State.available && (IsPublicGathering || State.designated) && reserved == worker && Eligible(worker) && offer.Provider == (IContinuousVillageWorkProvider)this;
        }
        public bool TryAddLabor(VillagerBrain2D worker, VillageWorkOffer offer, float minutes,
            bool allowCompletion, out bool completed)
        {
            completed = false;
            if (!IsReservationValid(worker, offer, null) ||
                !VillageWorkEligibility.CanContribute(worker, offer.Position))
                return false;
            // Negative minutes add nothing and labor is capped at the requirement. For example,
            // 110 of 120 plus 15 gives 120.
            State.labor = Mathf.Min(RequiredLaborMinutes, State.labor + Mathf.Max(0f, minutes));
            if (allowCompletion && State.labor >= RequiredLaborMinutes)
            {
                VillageLogisticsService2D logistics = FindAnyObjectByType<VillageLogisticsService2D>();
                // Public patches, and all sources before basic_farming is unlocked, give only
                // produce; otherwise 2 seeds are added as well.
                ItemAmount[] outputs = IsPublicGathering || !ResearchProgression.Unlocked("basic_farming")
                    ? new[] { new ItemAmount(ProduceItem, ProduceQuantity) }
                    : new[] { new ItemAmount(Crop.SeedItem, 2), new ItemAmount(ProduceItem, ProduceQuantity) };
                // If no piles can be made, this returns true with completed false and full labor
                // kept, so a later call retries the drop.
                if (logistics == null ||
                    !logistics.TryCreatePiles(outputs, transform.position, true))
                    return true;
                if (IsPublicGathering)
                {
                    // Adds the yield to the campaign's gathered-food total and resets availableDay
                    // for the forage regrowth logic.
                    CampaignSession.State.subsistence.gatheredFood += ProduceQuantity;
                    State.availableDay = 0;
                }
                State.available = false;
                State.designated = false;
                State.labor = 0f;
                reserved = null;
                completed = true;
                TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(.75f);
            }
            return true;
        }
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock)
        {
            bool completed;
            // Adds no labor and forces completion; it returns true only when the output piles were
            // actually created.
            return TryAddLabor(worker, offer, 0f, true, out completed) && completed;
        }
        /// <summary>
        /// A worker can only clear its own reservation.
        /// </summary>
        public void Release(VillagerBrain2D worker) { if (reserved == worker) reserved = null; }
    }
}
