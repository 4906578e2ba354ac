/*
 * Turns a ground pile of one item into haul work for the village work board. A worker first gets a
 * pickup offer from TryGetOffer or TryGetPublicOffer and claims an amount with TryReserve.
 * TryAdvanceStage then splits off anything beyond one load and switches to carrying, LateUpdate
 * keeps the pile on the carrier, and TryComplete hands the load to logistics. Release and
 * LateUpdate put an abandoned load back on the ground. TryReserveDirect and TryTakeDirect skip the
 * carry stage and remove the amount in one step. Most changes to quantity or to the claim call
 * logistics.Dispatch.Invalidate so that dispatch reconsiders the pile.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.Food;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// A dropped item pile that villagers haul to storage, either as a staged
    /// pickup and delivery or as a direct pickup. While carried, the pile follows
    /// the carrier's cargo anchor until it is delivered or released.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GroundItemPile2D : MonoBehaviour, IVillageWorkProvider, IStagedVillageWorkProvider
    {
        /// <summary>
        /// Waiting means the pile sits on the ground and can be offered, reserved or merged.
        /// Carrying means carriedQuantity is in transit with reservedBy, and offers, reservations
        /// and merges are refused.
        /// </summary>
        private enum HaulStage { Waiting, Carrying }

        /// <summary>
        /// Set by Configure, saved by CaptureState, and used to key the pickup and deposit actions.
        /// </summary>
        [SerializeField] private string pileId;
        [SerializeField] private ItemDefinition item;
        [SerializeField, Min(1)] private int quantity = 1;
        /// <summary>
        /// The base load per trip; EffectiveCarryingCapacity raises it to at least 16 for crop
        /// cargo before research applies.
        /// </summary>
        [SerializeField, Min(1)] private int carryingCapacity = 5;
        [SerializeField] private VillageLogisticsService2D logistics;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private SpriteRenderer iconRenderer;

        /// <summary>
        /// The single worker holding the claim; null means anyone may be offered the pile.
        /// </summary>
        private VillagerBrain2D reservedBy;
        private HaulStage stage;
        private bool registered;
        /// <summary>
        /// The amount in transit; set in TryAdvanceStage and reset to zero whenever the pile
        /// returns to Waiting.
        /// </summary>
        private int carriedQuantity;
        /// <summary>
        /// The amount claimed while still Waiting; ReservedQuantity reports carriedQuantity instead
        /// once carrying.
        /// </summary>
        private int reservedQuantity;
        /// <summary>
        /// The part of quantity counted as harvested food; it leaves with each take or delivery
        /// before other units, and feeds the settlement's delivered-food totals.
        /// </summary>
        private int harvestedFoodQuantity;
        private int expiresOnDay;
        private GroundPilePresentation2D presentation;
        /// <summary>
        /// The ground point at pickup. TryComplete restores the pile there when a remainder stays
        /// behind, and CollectionOrigin reports it while the transform follows the carrier.
        /// </summary>
        private Vector2 pickupOrigin;
        /// <summary>
        /// The carrier's position on the last carried frame; the drop point if the claim disappears
        /// without Release.
        /// </summary>
        private Vector2 lastCarrierRoot;
        /// <summary>
        /// -1 means no stalled pickup. Otherwise it holds the time of the first failed
        /// TryAdvanceStage, which drives PickupTimedOut and the cooldown set by Release.
        /// </summary>
        private float pickupWaitSince = -1f;
        /// <summary>
        /// Time.time before which TryGetHaulOffer refuses to make offers.
        /// </summary>
        private float unavailableUntil;
        /// <summary>
        /// Throttles TryReroute to one route search per second.
        /// </summary>
        private float nextRouteAttempt;
        /// <summary>
        /// Consecutive failed reroutes; reset by a successful reroute or a new reservation.
        /// </summary>
        private int failedRoutes;

        /// <summary>
        /// Keeps amount units here and moves the rest into a new pile at the same position. For
        /// example, quantity 12, amount 5 and food 8 create a pile of 7 that holds 3 food, leaving
        /// 5 units and 5 food here. If TryCreatePile fails, nothing changes and the call returns
        /// false.
        /// </summary>
        internal bool SplitExcess(int amount)
        {
            var excess = quantity - amount;
            if (excess <= 0) return true;
            var excessFood = Mathf.Max(0, harvestedFoodQuantity - amount);
            if (!logistics.TryCreatePile(
                item, excess, transform.position, null,
                excessFood, expiresOnDay, false, null))
                return false;
            quantity = amount;
            harvestedFoodQuantity -= excessFood;
            ApplyScale(-1);
            logistics.Dispatch.Invalidate();
            return true;
        }

        /// <summary>
        /// Moves up to amount units into target, but only while this pile can merge and target
        /// cannot overflow. Food moves first: quantity 4, food 2 and amount 10 send 4 units with 2
        /// food and empty this pile. AddQuantity runs before AddHarvestedFood because the food is
        /// clamped to the target's quantity.
        /// </summary>
        internal void TransferTo(GroundItemPile2D target, int amount)
        {
            amount = Mathf.Min(amount, quantity);
            if (!CanMerge || amount <= 0 || !target.CanAddQuantity(amount))
                return;
            var foodDelta = Mathf.Min(amount, harvestedFoodQuantity);
            quantity -= amount;
            harvestedFoodQuantity -= foodDelta;
            logistics.Dispatch.Invalidate();
            target.AddQuantity(amount);
            target.AddHarvestedFood(foodDelta);
            target.PlayMerge(transform.position);
            if (quantity <= 0)
                logistics.RemovePile(this);
            else
                ApplyScale();
        }

        /// <summary>
        /// Only TryReroute sets this status while Carrying, so this marks a carrier whose delivery
        /// route was lost.
        /// </summary>
        public bool NeedsRouteRecovery =>
            WaitingStatus == "haul.waiting_access" &&
            stage == HaulStage.Carrying;
        public bool RouteRecoveryExhausted => failedRoutes >= 6;
        /// <summary>
        /// The pile's age in whole 10-minute buckets of HaulDispatch.Minute. Created at 100 and now
        /// 125 gives floor(25 / 10) = 2, and a negative age counts as 0.
        /// </summary>
        public double DispatchWaitBucket =>
            Math.Floor(Math.Max(0d, HaulDispatch.Minute - CreatedMinute) / 10d);

        /// <summary>
        /// The full trip length: worker to pickup, then pickup to the logistics delivery point.
        /// </summary>
        public float DispatchDistance(Vector2 workerPosition, VillageWorkOffer offer)
        {
            return Vector2.Distance(workerPosition, offer.Position) +
                   Vector2.Distance(offer.Position, logistics.DeliveryPosition);
        }

        /// <summary>
        /// Only ever extends the cooldown; a shorter delay leaves the current one in place.
        /// </summary>
        public void DelayDispatch(float seconds)
        {
            unavailableUntil = Mathf.Max(unavailableUntil, Time.time + seconds);
        }

        /// <summary>
        /// A merged pile keeps the longer of the two cooldowns, so merging cannot bring a delayed
        /// pile back early.
        /// </summary>
        internal void InheritDispatchDelay(GroundItemPile2D source)
        {
            unavailableUntil = Mathf.Max(unavailableUntil, source.unavailableUntil);
        }

        /// <summary>
        /// Only the current carrier can reroute. The status is set before the throttle check, so a
        /// throttled or failed attempt still reports blocked access. On success the new offer keeps
        /// the old priority and targets the new delivery pose.
        /// </summary>
        public bool TryReroute(VillagerBrain2D worker,
            VillageWorkOffer previous,
            out VillageWorkOffer next)
        {
            next = default;
            if (!IsCarriedBy(worker)) return false;
            WaitingStatus = "haul.waiting_access";
            if (Time.time < nextRouteAttempt) return false;
            nextRouteAttempt = Time.time + 1f;
            Vector2 deliveryPosition, deliveryFacing;
            var feasible = HaulRouting.Delivery(
                logistics, workBoard,
                navigationGrid, worker, true, previous.Position,
                out deliveryPosition, out deliveryFacing) &&
                    HaulRouting.CanReach(navigationGrid,
                        worker.transform.position, deliveryPosition);
            if (!feasible) { failedRoutes++; return false; }
            failedRoutes = 0;
            WaitingStatus = null;
            next = new VillageWorkOffer(this, VillageWorkType.Haul,
                deliveryPosition, deliveryFacing,
                previous.Priority, 1f);
            return true;
        }

        /// <summary>
        /// Food per PublicHauling counts, and so does any crop's produce or seed item; the crop
        /// catalog is loaded on every read.
        /// </summary>
        private bool IsCropCargo
        {
            get
            {
                if (PublicHauling.IsFood(item)) return true;
                var crops = CropCatalog.Load();
                return crops != null && crops.Crops.Any(c =>
                    c != null && (c.ProduceItem == item ||
                                  c.SeedItem == item));
            }
        }

        /// <summary>
        /// With carryingCapacity 5, crop cargo starts at 16 and other cargo at 5, then
        /// SettlementResearch.HaulingCapacity adjusts the result.
        /// </summary>
        public int EffectiveCarryingCapacity =>
            SettlementResearch.HaulingCapacity(
                IsCropCargo ? Mathf.Max(16, carryingCapacity) : carryingCapacity);

        public bool IsCarriedBy(VillagerBrain2D worker)
        {
            return stage == HaulStage.Carrying && reservedBy == worker;
        }

        /// <summary>
        /// The worker is ignored, so every worker gets the same limit.
        /// </summary>
        public int CarryingCapacityFor(VillagerBrain2D worker)
        {
            return EffectiveCarryingCapacity;
        }

        public int ExpiresOnDay => expiresOnDay;

        public UnityEngine.Object Owner => this;
        public string PileId => pileId;
        public ItemDefinition Item => item;
        /// <summary>
        /// Reported as at least 1 even when the stored count has fallen to 0 before removal.
        /// </summary>
        public int Quantity => Mathf.Max(1, quantity);
        public bool IsReserved => reservedBy != null;
        public bool IsDropping => presentation != null && presentation.IsDropping;
        public bool CanMerge => stage == HaulStage.Waiting && !IsReserved && !IsDropping;
        public int CarriedQuantity => carriedQuantity;
        public int ReservedQuantity => IsReserved
            ? (stage == HaulStage.Carrying ? carriedQuantity : reservedQuantity)
            : 0;
        /// <summary>
        /// While carried, the transform follows the carrier, so the original ground point is
        /// returned instead.
        /// </summary>
        public Vector2 CollectionOrigin => stage == HaulStage.Carrying
            ? pickupOrigin
            : (Vector2)transform.position;
        public double CreatedMinute { get; private set; }
        /// <summary>
        /// True once a stalled pickup has waited more than 3 seconds since TryAdvanceStage first
        /// failed.
        /// </summary>
        public bool PickupTimedOut =>
            stage == HaulStage.Waiting &&
            pickupWaitSince >= 0f &&
            Time.time - pickupWaitSince > 3f;
        /// <summary>
        /// A status key that says why a haul is stalled, or null when it is not stalled.
        /// </summary>
        public string WaitingStatus { get; private set; }

        /// <summary>
        /// Rejects zero and negative amounts and any amount that would push quantity past
        /// int.MaxValue.
        /// </summary>
        public bool CanAddQuantity(int amount)
        {
            return amount > 0 && quantity <= int.MaxValue - amount;
        }
        /// <summary>
        /// Negative amounts add nothing, and the total is clamped so food never exceeds quantity;
        /// call it after AddQuantity.
        /// </summary>
        public void AddHarvestedFood(int amount)
        {
            harvestedFoodQuantity = Mathf.Clamp(
                harvestedFoodQuantity + Mathf.Max(0, amount), 0, quantity);
        }

        /// <summary>
        /// Registers only in play mode, so editing the scene does not touch the work board.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                Register();
                logistics?.Dispatch.Invalidate();
            }
        }

        /// <summary>
        /// Drops any claim while off the board, so no worker keeps a reservation on a disabled
        /// pile.
        /// </summary>
        private void OnDisable()
        {
            Unregister();
            reservedBy = null;
            reservedQuantity = 0;
            logistics?.Dispatch.Invalidate();
        }

        /// <summary>
        /// A blank stableId gets a new runtime id, and an expirationDay of 0 or less uses
        /// FoodStorage.NewExpiry. item is assigned before EnsurePresentation because the icon is
        /// resolved from it. The pile is reset to an unclaimed Waiting state.
        /// </summary>
        public void Configure(string stableId, ItemDefinition definition,
            int amount, VillageLogisticsService2D service,
            VillageWorkBoard2D board, int expirationDay = 0)
        {
            pileId = string.IsNullOrWhiteSpace(stableId)
                ? CampaignSession.AllocateRuntimeId("ground_item", true)
                : stableId;
            item = definition;
            expiresOnDay = expirationDay > 0
                ? expirationDay : FoodStorage.NewExpiry(item);
            quantity = Mathf.Max(1, amount);
            CreatedMinute = HaulDispatch.Minute;
            logistics = service;
            workBoard = board;
            navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            stage = HaulStage.Waiting;
            carriedQuantity = 0;
            reservedQuantity = 0;
            EnsurePresentation();
            Register();
        }

        /// <summary>
        /// Quietly ignores amounts that CanAddQuantity rejects.
        /// </summary>
        public void AddQuantity(int amount, bool animate = false)
        {
            if (!CanAddQuantity(amount))
                return;
            quantity += amount;
            logistics?.Dispatch.Invalidate();
            presentation?.Refresh(quantity, animate);
            ApplyScale();
        }

        public void PlayMerge(Vector2 origin) => presentation?.PlayMerge(origin);

        /// <summary>
        /// IsDropping blocks offers, reservations and merges until the drop lands and DropLanded
        /// passes the pile to MergeReleasedPile.
        /// </summary>
        internal void PlayDrop(Vector2 origin)
        {
            presentation?.PlayDrop(origin, DropLanded);
        }

        private void DropLanded()
        {
            logistics?.MergeReleasedPile(this);
        }

        internal void SetLabelLane(int lane)
        {
            presentation?.SetLabelLane(lane);
        }

        internal void SetVisualOffset(Vector2 offset)
        {
            presentation?.SetSeparation(offset);
        }

        /// <summary>
        /// The direct path skips eligibility and route checks and claims min(quantity, maximum)
        /// with no wait or reroute bookkeeping.
        /// </summary>
        public bool TryReserveDirect(VillagerBrain2D worker, int maximum)
        {
            if (worker == null || maximum <= 0 || IsReserved ||
                stage != HaulStage.Waiting || IsDropping ||
                FoodStorage.Expired(expiresOnDay)) return false;
            reservedBy = worker;
            reservedQuantity = Mathf.Min(quantity, maximum);
            logistics?.Dispatch.Invalidate();
            return true;
        }

        /// <summary>
        /// Resolves the pose relative to the worker's current position rather than a planned one.
        /// </summary>
        public bool TryDirectPickupPose(VillagerBrain2D worker,
            out Vector2 position, out Vector2 facing)
        {
            return TryResolvePickupPose(worker, worker.transform.position,
                out position, out facing);
        }

        /// <summary>
        /// Takes the claimed amount in one step. For example, quantity 9, reserved 5 and food 7
        /// yield 5 taken with 5 food, leaving 4 units and 2 food. A pile emptied this way is
        /// removed through logistics.
        /// </summary>
        public bool TryTakeDirect(VillagerBrain2D worker,
            out ItemAmount taken, out int harvested)
        {
            taken = default; harvested = 0;
            if (worker == null || reservedBy != worker ||
                stage != HaulStage.Waiting ||
                FoodStorage.Expired(expiresOnDay)) return false;
            var amount = Mathf.Min(quantity, reservedQuantity);
            if (amount <= 0) return false;
            taken = new ItemAmount(item, amount, expiresOnDay);
            harvested = Mathf.Min(harvestedFoodQuantity, amount);
            harvestedFoodQuantity -= harvested;
            quantity -= amount;
            reservedBy = null;
            reservedQuantity = 0;
            logistics?.Dispatch.Invalidate();
            if (quantity <= 0)
                logistics.RemovePile(this);
            else
            {
                ApplyScale();
                presentation?.Refresh(quantity, animate: false);
            }
            return true;
        }

        public Vector2 VisualPosition =>
            iconRenderer != null
                ? (Vector2)iconRenderer.transform.position
                : (Vector2)transform.position;

        /// <summary>
        /// villager and stockpile are not read; the call delegates to the shared haul-offer check.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker,
            VillagerDefinition villager,
            ItemInventory2D stockpile,
            Vector2 workerPosition,
            out VillageWorkOffer offer)
        {
            return TryGetHaulOffer(worker, workerPosition, false, out offer);
        }

        public bool TryGetPublicOffer(VillagerBrain2D worker,
            Vector2 workerPosition,
            out VillageWorkOffer offer)
        {
            return TryGetHaulOffer(worker, workerPosition, true, out offer);
        }

        /// <summary>
        /// The first group holds the cheap state checks, the cooldown and the dispatch gate. The
        /// second adds expiry, eligibility, storage room for at least one unit, a pickup pose and a
        /// delivery pose. The offer targets the pickup pose and reserves nothing.
        /// </summary>
        private bool TryGetHaulOffer(VillagerBrain2D worker,
            Vector2 workerPosition,
            bool publicWork,
            out VillageWorkOffer offer)
        {
            offer = default;
            if (worker == null || logistics == null || item == null ||
                stage != HaulStage.Waiting ||
                reservedBy != null || IsDropping ||
                Time.time < unavailableUntil ||
                !logistics.Dispatch.CanDispatch(this, worker))
                return false;
            if (FoodStorage.Expired(expiresOnDay) ||
                stage != HaulStage.Waiting ||
                reservedBy != null ||
                worker == null ||
                !PublicHauling.Eligible(worker) ||
                item == null ||
                logistics == null ||
                logistics.GetDeliverableQuantity(item, Quantity,
                    CarryingCapacityFor(worker), null) <= 0 ||
                !TryResolvePickupPose(worker, workerPosition,
                    out var collectionPosition, out var collectionFacing) ||
                !HaulRouting.Delivery(logistics, workBoard,
                    navigationGrid, worker, false, null,
                    out _, out _))
                return false;
            offer = new VillageWorkOffer(this, VillageWorkType.Haul,
                collectionPosition, collectionFacing,
                priority: 100, durationGameMinutes: 1f);
            return true;
        }

        /// <summary>
        /// Reachability is tested with the navigation body offset added, so paths are checked where
        /// the body stands rather than at the root. Any failed route or pose sets a 2 second
        /// cooldown, but a zero deliverable amount refuses without one. A successful claim clears
        /// the stall and reroute state.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (worker == null || !PublicHauling.Eligible(worker) ||
                reservedBy != null || stage != HaulStage.Waiting ||
                IsDropping ||
                !ReferenceEquals(offer.Provider, this))
                return false;
            var root = worker.GetComponent<VillagerNavigationAgent2D>()
                ?.NavigationBodyOffset ?? Vector2.zero;
            if (!logistics.Dispatch.CanDispatch(this, worker) ||
                !TryResolvePickupPose(worker, worker.transform.position,
                    out var collectionPosition, out _) ||
                !HaulRouting.Delivery(logistics, workBoard,
                    navigationGrid, worker, false, null,
                    out var deliveryPosition, out _) ||
                !HaulRouting.CanReach(navigationGrid,
                    (Vector2)worker.transform.position + root,
                    collectionPosition + root) ||
                !HaulRouting.CanReach(navigationGrid,
                    collectionPosition + root,
                    deliveryPosition + root))
            {
                unavailableUntil = Time.time + 2f;
                return false;
            }
            var amount = logistics.GetDeliverableQuantity(
                item, quantity, CarryingCapacityFor(worker), null);
            if (amount <= 0) return false;
            reservedBy = worker;
            reservedQuantity = amount;
            logistics.Dispatch.Invalidate();
            pickupWaitSince = -1f;
            WaitingStatus = null;
            failedRoutes = 0;
            nextRouteAttempt = 0f;
            return true;
        }

        /// <summary>
        /// stockpile is not read. The quantity tested depends on the stage: the carried load while
        /// Carrying, the pile otherwise.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker,
            VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            return worker != null &&
                worker == reservedBy &&
                ReferenceEquals(offer.Provider, this) &&
                item != null &&
                logistics != null &&
                !FoodStorage.Expired(expiresOnDay) &&
                (stage == HaulStage.Carrying ? carriedQuantity > 0 : quantity > 0);
        }

        /// <summary>
        /// The pickup step. Without a delivery pose, or without storage room, it starts the stall
        /// timer, sets a status and returns false so that it can be retried. Otherwise it fixes the
        /// load, splits off the rest, lifts the pile onto the carrier and returns the delivery
        /// offer.
        /// </summary>
        public bool TryAdvanceStage(VillagerBrain2D worker,
            VillageWorkOffer currentOffer,
            ItemInventory2D stockpile,
            out VillageWorkOffer nextOffer)
        {
            nextOffer = default;
            if (stage != HaulStage.Waiting ||
                !IsReservationValid(worker, currentOffer, stockpile))
                return false;

            if (!TryResolveDeliveryPose(worker,
                    out var deliveryPosition, out var deliveryFacing))
            {
                if (pickupWaitSince < 0f) pickupWaitSince = Time.time;
                WaitingStatus = "haul.waiting_access";
                return false;
            }

            // Asks dispatch to top this pile up to the smaller of one load and the free amount
            // FreeFor reports, before the load is measured.
            logistics.Dispatch.TopUp(this, Mathf.Min(
                CarryingCapacityFor(worker),
                logistics.Dispatch.FreeFor(item, this)));
            carriedQuantity = logistics.GetDeliverableQuantity(item, Quantity,
                CarryingCapacityFor(worker), this);
            if (carriedQuantity <= 0)
            {
                if (pickupWaitSince < 0f) pickupWaitSince = Time.time;
                WaitingStatus = "haul.waiting_storage";
                return false;
            }
            pickupWaitSince = -1f;
            // The stacked pile may exceed one carried load. Split before the visible carry
            // begins so only the carried amount leaves with the worker.
            if (!SplitExcess(carriedQuantity))
            {
                carriedQuantity = 0;
                return false;
            }
            stage = HaulStage.Carrying;
            // Recorded before the transform moves, so a remainder can return to the ground point.
            pickupOrigin = transform.position;
            // Read before the move so the flying icon starts from where the pile was drawn on the
            // ground.
            var sourceVisual = VisualPosition;
            logistics.RefreshLabelLanes(pickupOrigin);
            logistics.Dispatch.Invalidate();
            // SetParent with true keeps the world position while detaching, so no former parent
            // moves the carried pile.
            transform.SetParent(null, true);
            lastCarrierRoot = worker.transform.position;
            var workerRig = worker.GetComponent<RealtimeVillagerRig2D>();
            transform.position = workerRig?.Actor != null ? workerRig.Actor.CargoAnchor.position :
                worker.transform.position + Vector3.up * 0.85f;
            // Shows the carried load rather than the whole pile; the ground icon is hidden while
            // the transfer visual plays.
            ApplyScale(carriedQuantity);
            if (iconRenderer != null) iconRenderer.enabled = false;
            presentation?.Refresh(carriedQuantity, animate: false);
            var action = VillagerActionPresentation2D.For(worker);
            action.Play(RigActivity.PickUp, "material:" + pileId, 0.6f, hideHeld: true, blocksOrdinary: false);
            action.Track(VillageItemTransferVisual2D.Play(
                item.Icon, sourceVisual, transform.position,
                workerRig?.Actor?.CargoAnchor, seconds: 0.36f, falling: false,
                endScale: transform.localScale.x,
                delay: 0.24f, sortingOwner: worker.transform));
            nextOffer = new VillageWorkOffer(this, VillageWorkType.Haul,
                deliveryPosition, deliveryFacing, priority: 100, durationGameMinutes: 1f);
            return true;
        }

        /// <summary>
        /// Delivers at most the stockpile's free room unless it ignores limits. Carrying 5 with
        /// room for 20 and 17 stored delivers 3, keeps 2 in hand and returns false so the worker
        /// stays on the delivery step. A full delivery returns true, and any quantity beyond the
        /// load goes back to pickupOrigin as a Waiting pile.
        /// </summary>
        public bool TryComplete(VillagerBrain2D worker,
            VillageWorkOffer offer,
            ItemInventory2D stockpile)
        {
            if (stage != HaulStage.Carrying ||
                !IsReservationValid(worker, offer, stockpile))
                return false;

            var deliverable = Mathf.Min(carriedQuantity, stockpile.IgnoreStorageLimits
                ? carriedQuantity
                : Mathf.Max(0,
                    item.MaximumStoredQuantity - stockpile.GetCount(item)));
            if (deliverable <= 0 ||
                !logistics.TryDeliver(item, deliverable, expiresOnDay))
            {
                WaitingStatus = "haul.waiting_storage";
                return false;
            }
            WaitingStatus = null;

            // The partial path counts only the food inside the delivered part and leaves the claim
            // and the stage untouched.
            if (deliverable < carriedQuantity)
            {
                var mover = Mathf.Min(harvestedFoodQuantity, deliverable);
                CampaignSession.Settlement.harvestedFoodDelivered += mover;
                SettlementFoundingCamp.FoodDelivered(mover);
                harvestedFoodQuantity -= mover;
                quantity -= deliverable;
                carriedQuantity -= deliverable;
                logistics.Dispatch.Invalidate();
                ApplyScale(carriedQuantity);
                return false;
            }

            var deliveredFood = Mathf.Min(harvestedFoodQuantity, carriedQuantity);
            SettlementFoundingCamp.FoodDelivered(deliveredFood);
            var action = VillagerActionPresentation2D.For(worker);
            var workerRig = worker.GetComponent<RealtimeVillagerRig2D>();
            var source = workerRig?.Actor != null
                ? (Vector2)workerRig.Actor.CargoAnchor.position
                : (Vector2)transform.position;
            action.Play(RigActivity.PutDown, "deposit:" + pileId, 0.5f, hideHeld: true,
                blocksOrdinary: true);
            action.Track(VillageItemTransferVisual2D.Play(item.Icon, source,
                logistics.DeliveryPosition, null, seconds: 0.45f, falling: true,
                endScale: -1f, delay: 0f,
                sortingOwner: worker.transform));
            // The session total is only updated when a session exists; the founding camp is told
            // either way.
            if (CampaignSession.IsInitialized)
                CampaignSession.Settlement.harvestedFoodDelivered += deliveredFood;
            harvestedFoodQuantity -= deliveredFood;
            quantity -= carriedQuantity;
            carriedQuantity = 0;
            reservedBy = null;
            reservedQuantity = 0;
            if (quantity <= 0)
                logistics.RemovePile(this);
            else
            {
                transform.SetParent(null, true);
                transform.position = pickupOrigin;
                stage = HaulStage.Waiting;
                if (iconRenderer != null)
                {
                    iconRenderer.sortingOrder = 0;
                    iconRenderer.enabled = true;
                }
                ApplyScale();
            }
            return true;
        }

        /// <summary>
        /// Only the claiming worker can release. A carried load drops where the worker stands. If a
        /// pickup had stalled, a 3 second cooldown keeps the pile from being offered again at once.
        /// </summary>
        public void Release(VillagerBrain2D worker)
        {
            if (worker == null || reservedBy != worker)
                return;

            if (stage == HaulStage.Carrying)
            {
                transform.SetParent(null, true);
                transform.position = worker.transform.position;
                stage = HaulStage.Waiting;
                carriedQuantity = 0;
                if (iconRenderer != null)
                {
                    iconRenderer.sortingOrder = 0;
                    iconRenderer.enabled = true;
                }
                ApplyScale();
            }

            if (pickupWaitSince >= 0f)
                unavailableUntil = Time.time + 3f;
            pickupWaitSince = -1f;
            WaitingStatus = null;
            reservedBy = null;
            reservedQuantity = 0;
            logistics?.Dispatch.Invalidate();
            logistics?.MergeReleasedPile(this);
        }

        /// <summary>
        /// While carried, saves the carrier's position as the pile's location. A missing item saves
        /// an empty id, and the quantity goes through Quantity, so it is at least 1.
        /// </summary>
        public GroundItemPileState CaptureState()
        {
            var position = stage == HaulStage.Carrying && reservedBy != null
                ? (Vector2)reservedBy.transform.position
                : (Vector2)transform.position;
            return new GroundItemPileState
            {
                harvestedFoodQuantity = harvestedFoodQuantity,
                expiresOnDay = expiresOnDay,
                pileId = pileId,
                itemId = item != null ? item.ItemId : string.Empty,
                quantity = Quantity,
                x = position.x,
                y = position.y
            };
        }

        /// <summary>
        /// Finds the board on first use; the registered flag stops a second registration from
        /// OnEnable after Configure.
        /// </summary>
        private void Register()
        {
            if (workBoard == null)
                workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            if (!registered && workBoard != null)
            {
                workBoard.Register(this);
                registered = true;
            }
        }

        private void Unregister()
        {
            if (registered && workBoard != null)
                workBoard.Unregister(this);
            registered = false;
        }

        /// <summary>
        /// Creates a child icon when none is assigned and reuses any sorter or presentation
        /// component already present instead of adding duplicates.
        /// </summary>
        private void EnsurePresentation()
        {
            if (iconRenderer == null)
            {
                var iconObject = new GameObject("Pile icon");
                iconObject.transform.SetParent(transform, false);
                iconRenderer = iconObject.AddComponent<SpriteRenderer>();
            }
            iconRenderer.sprite = WorldItemPresentation.Resolve(item != null ? item.Icon : null);
            iconRenderer.enabled = true;
            iconRenderer.color = Color.white;
            var sorter = iconRenderer.GetComponent<TopDownSpriteSorter>();
            if (sorter == null)
                sorter = iconRenderer.gameObject.AddComponent<TopDownSpriteSorter>();
            sorter.Configure(iconRenderer, transform);
            presentation = GetComponent<GroundPilePresentation2D>();
            if (presentation == null)
                presentation = gameObject.AddComponent<GroundPilePresentation2D>();
            presentation.Configure(iconRenderer);
            ApplyScale();
        }

        /// <summary>
        /// The transform scale is always reset to one, and size is shown only through the
        /// presentation's count. A non-positive argument shows Quantity, while a carried load
        /// passes carriedQuantity.
        /// </summary>
        private void ApplyScale(int displayedQuantity = -1)
        {
            var count = displayedQuantity > 0 ? displayedQuantity : Quantity;
            transform.localScale = Vector3.one;
            presentation?.Refresh(count);
        }

        /// <summary>
        /// Runs after movement, so the load sits on the cargo anchor each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (stage != HaulStage.Carrying)
                return;

            // Also covers a carrier that was destroyed, because Unity's == treats a destroyed
            // object as null.
            if (reservedBy == null)
            {
                stage = HaulStage.Waiting;
                carriedQuantity = 0;
                // Drop at the carrier's last root position; a stop or route timeout
                // must never snap the visible item back to the original pickup cell.
                transform.position = lastCarrierRoot;
                if (iconRenderer != null)
                    iconRenderer.enabled = true;
                ApplyScale();
                logistics?.MergeReleasedPile(this);
                return;
            }

            // Without a rig actor the pile stays where TryAdvanceStage placed it, and only the
            // drop point is updated.
            lastCarrierRoot = reservedBy.transform.position;
            var workerRig = reservedBy.GetComponent<RealtimeVillagerRig2D>();
            if (workerRig?.Actor != null)
                transform.position = workerRig.Actor.CargoAnchor.position;
        }

        /// <summary>
        /// Snaps to the nearest walkable cell within 5 of the pile and subtracts the body offset so
        /// the body lands on that cell. It then searches within 3 for a pose that is free on the
        /// board with the body on a walkable cell. With no grid or no walkable cell, it falls back
        /// to one unit below the pile with only the board check.
        /// </summary>
        private bool TryResolvePickupPose(VillagerBrain2D worker,
            Vector2 workerPosition,
            out Vector2 pickupPosition,
            out Vector2 facingDirection)
        {
            var bodyOffset = worker.GetComponent<VillagerNavigationAgent2D>()
                ?.NavigationBodyOffset ?? Vector2.zero;
            if (navigationGrid == null)
                navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();

            if (navigationGrid != null)
            {
                var originIndex = navigationGrid.FindNearestWalkableIndex(
                    transform.position, 5);
                if (originIndex >= 0)
                    return VillageWorkPoseUtility.TryResolveOpenPoint(
                        navigationGrid.GetCellCenter(originIndex) - bodyOffset,
                        workerPosition, navigationGrid, 3,
                        out pickupPosition, out facingDirection,
                        candidate =>
                            (workBoard == null ||
                             workBoard.IsWorkPoseAvailable(worker, candidate)) &&
                            navigationGrid.TryWorldToIndex(
                                candidate + bodyOffset, out var bodyIndex) &&
                            navigationGrid.IsWalkable(bodyIndex));
            }

            return VillageWorkPoseUtility.TryResolveOpenPoint(
                transform.position + Vector3.down, workerPosition, navigationGrid, 3,
                out pickupPosition, out facingDirection,
                candidate => workBoard == null ||
                             workBoard.IsWorkPoseAvailable(worker, candidate));
        }
        /// <summary>
        /// The same delivery search as TryReroute but with no previous position, as used for a
        /// fresh pickup.
        /// </summary>
        private bool TryResolveDeliveryPose(VillagerBrain2D worker,
            out Vector2 position, out Vector2 facing)
        {
            return HaulRouting.Delivery(logistics, workBoard,
                navigationGrid, worker, true, null,
                out position, out facing);
        }
    }
}
