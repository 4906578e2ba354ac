/*
 * Offers construction-supply work to villagers through the village work board in two stages: fetch
 * a load of a missing material from the storehouse stockpile or a ground pile, then carry it to a
 * free pose on the site's perimeter and deliver it. Each worker holds at most one Trip; picking up
 * turns it into a FoundingCargoState record in the shared SettlementFoundingCamp cargo list, which
 * InTransit reads and LateUpdate keeps positioned on the carrier. The board is expected to call
 * TryGetOffer, TryReserve, TryAdvanceStage and TryComplete in that order, or Release to abandon a
 * trip.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using UnityEngine;
namespace TopDownActionRPG.Settlement {
    /// <summary>
    /// One extensible staged way-of-doing-work: fetch material, then carry it to
    /// a perimeter work pose and build. A future provider can have another
    /// state machine without changing the idle scoring or movement substrate.
    /// </summary>
    public sealed class ConstructionSupplyTrip2D : MonoBehaviour, IVillageWorkProvider,
        IStagedVillageWorkProvider
    {
        /// <summary>
        /// A null pile means the load comes from the stockpile; a null cargo means nothing has been
        /// picked up yet. At pickup the pile is cleared and cargo is set.
        /// </summary>
        private sealed class Trip { public GroundItemPile2D pile; public ItemDefinition item; public int amount; public FoundingCargoState cargo; }
        /// <summary>
        /// Keyed by worker, so TryReserve refuses a second trip for a worker who already has one.
        /// </summary>
        private readonly Dictionary<VillagerBrain2D, Trip> trips = new Dictionary<VillagerBrain2D, Trip>();
        private ConstructionSite2D site;
        private VillageWorkBoard2D board;
        /// <summary>
        /// While set, Release leaves carried cargo in the shared cargo list instead of dropping it
        /// as a ground pile.
        /// </summary>
        private bool shuttingDown;
        public Object Owner { get { return this; } }
        /// <summary>
        /// The site is the sibling ConstructionSite2D; the board is the first VillageWorkBoard2D
        /// found in the scene.
        /// </summary>
        private void Awake() { site = GetComponent<ConstructionSite2D>(); board = Object.FindAnyObjectByType<VillageWorkBoard2D>(); }
        private void OnEnable() { shuttingDown = false; board?.Register(this); }
        /// <summary>
        /// Only the pile reservations are released here; the trips entries and any cargo records
        /// stay in place.
        /// </summary>
        private void OnDisable() {
            shuttingDown = true;
            board?.Unregister(this);
            foreach (KeyValuePair<VillagerBrain2D, Trip> t in trips)
                if (t.Value.pile != null) t.Value.pile.Release(t.Key);
        }
        /// <summary>
        /// True only after TryAdvanceStage has picked up the load.
        /// </summary>
        public bool IsCarrying(VillagerBrain2D worker) { return trips.TryGetValue(worker, out Trip t) && t.cargo != null; }
        public Sprite CargoSprite(VillagerBrain2D worker) { return trips.TryGetValue(worker, out Trip t) && t.cargo != null ? t.item.Icon : null; }
        private bool Qualified(VillagerBrain2D worker) {
            // The worker must be able to build and meet the site's builder tier, and the site must
            // be neither complete nor paused.
            return worker != null && worker.Definition != null && worker.Definition.CanPerform(VillageWorkType.Build) && site != null && !site.IsComplete && !site.IsWorkPaused && ProfessionCapability.Meets(worker, VillageLaborRole.Builder, site.MinimumBuilderLevel);
        }
        /// <summary>
        /// Sums every shared cargo record for this site and item, whichever worker carries it.
        /// </summary>
        public int InTransit(ItemDefinition item) {
            return SettlementFoundingCamp.State.cargo.Where(c => c.siteId == site.Building.InstanceId && c.itemId == item.ItemId).Sum(c => c.quantity);
        }
        /// <summary>
        /// Outstanding need minus loads already carried and loads reserved but not yet picked up.
        /// Example: need 12, 5 in transit, 3 reserved gives 4; the result never drops below 0.
        /// </summary>
        private int Needed(ItemDefinition item) {
            return Mathf.Max(0, SettlementFoundingCamp.MaterialNeed(site.Building, item)
                            - InTransit(item)
                            - trips.Values.Where(t => t.cargo == null && t.item == item).Sum(t => t.amount));
        }
        /// <summary>
        /// Walks the site's costs in order and stops at the first material with remaining need and
        /// a reachable source, choosing whichever of the stockpile or a ground pile has the lowest
        /// walking distance per unit.
        /// </summary>
        private bool Choose(VillagerBrain2D worker, ItemInventory2D stock, out Trip trip,
            out Vector2 position, out Vector2 facing) {
            trip = null; position = facing = default;
            if (!Qualified(worker)) return false;
            var grid = Object.FindAnyObjectByType<Combat.DynamicNavigationGrid2D>();
            var logistics = Object.FindAnyObjectByType<VillageLogisticsService2D>();
            if (logistics == null) return false;
            var workerPosition = (Vector2)worker.transform.position;
            var destination = (Vector2)site.transform.position;
            // Distance from the worker to the pickup, plus from the pickup to the site, divided by
            // the load. Example: 6 + 4 units of travel for 5 items costs 2.
            float TripCost(Vector2 pickup, int amount) {
                return (Vector2.Distance(workerPosition, pickup) + Vector2.Distance(pickup, destination)) / amount;
            }
            foreach (ItemAmount cost in site.Building.Definition.Costs) {
                int need = Needed(cost.item);
                if (need <= 0) continue;
                // A hauler's base load is 5, as a ground pile's carrying capacity.
                int amount = Mathf.Min(need, SettlementResearch.HaulingCapacity(5));
                // A null stock counts as zero on hand, which rules out the stockpile as a source.
                int take = Mathf.Min(amount, stock?.GetCount(cost.item) ?? 0);
                float bestCost = float.PositiveInfinity;
                // The stockpile is a candidate only with an operational storehouse, a resolved
                // delivery pose and a reachable path to it.
                if (take > 0 && logistics.HasOperationalStorehouse
                    && HaulRouting.Delivery(logistics, board, grid, worker, true, null,
                        out Vector2 storePosition, out Vector2 storeFacing)
                    && HaulRouting.CanReach(grid, workerPosition, storePosition)) {
                    bestCost = TripCost(storePosition, take);
                    trip = new Trip { item = cost.item, amount = take }; position = storePosition; facing = storeFacing;
                }
                // A pile must hold the same item, be mergeable, offer a direct pickup pose that is
                // free on the board, and be reachable; it replaces the current choice only when
                // strictly cheaper.
                foreach (GroundItemPile2D p in logistics.Piles) {
                    if (p == null || p.Item != cost.item || !p.CanMerge) continue;
                    if (!p.TryDirectPickupPose(worker, out Vector2 pilePosition, out Vector2 pileFacing)
                        || !board.IsWorkPoseAvailable(worker, pilePosition)) continue;
                    int pileAmount = Mathf.Min(amount, p.Quantity);
                    float pileCost = TripCost(pilePosition, pileAmount);
                    if (pileCost < bestCost && HaulRouting.CanReach(grid, workerPosition, pilePosition)) {
                        bestCost = pileCost; trip = new Trip { pile = p, item = cost.item, amount = pileAmount }; position = pilePosition; facing = pileFacing;
                    }
                }
                // Later costs are skipped as soon as any source was found for this one.
                if (trip != null) return true;
            }
            return false;
        }
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition definition,
            ItemInventory2D stock, Vector2 from, out VillageWorkOffer offer) {
            offer = default;
            // The chosen trip is discarded; only the pickup pose and facing are used for the
            // offer.
            if (!Choose(worker, stock, out _, out Vector2 pose, out Vector2 facing)) return false;
            // Construction supply is offered above the site's own work priority.
            offer = new VillageWorkOffer(this, VillageWorkType.Build, pose, facing,
                site.WorkOfferPriority + 15, 1f); return true;
        }
        /// <summary>
        /// Re-runs the choice against the board's stockpile, so the source reserved can differ from
        /// the one offered.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer) {
            if (trips.ContainsKey(worker)) return false;
            if (!Choose(worker, board.Stockpile, out Trip t,
                out _, out _)) return false;
            // When the pile refuses the reservation, nothing is recorded for the worker.
            if (t.pile != null && !t.pile.TryReserveDirect(worker, t.amount)) return false;
            trips.Add(worker, t); return true;
        }
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer,
            ItemInventory2D stock) {
            // Stays valid while the worker is qualified and is carrying, still holds the pile
            // reservation, or still finds the item in the stockpile.
            return Qualified(worker) && trips.TryGetValue(worker, out Trip t) && (t.cargo != null
                || t.pile != null && t.pile.IsReserved || t.pile == null && stock.GetCount(t.item) > 0);
        }
        public bool TryAdvanceStage(VillagerBrain2D worker, VillageWorkOffer current,
            ItemInventory2D stock, out VillageWorkOffer next) {
            next = default;
            if (!trips.TryGetValue(worker, out Trip t) || t.cargo != null) return false;
            Vector2Int footprint = site.Building.Definition.Footprint;
            // The perimeter pose is resolved before anything is taken, so a failure here leaves
            // the source untouched. The half-extent is half the footprint, e.g. a 2x3 footprint
            // gives 1 x 1.5.
            if (!VillageWorkPoseUtility.TryResolvePerimeterPose((Vector2)site.transform.position,
                (Vector2)footprint * 0.5f, 0.35f, 0.75f, (Vector2)worker.transform.position,
                Object.FindAnyObjectByType<Combat.DynamicNavigationGrid2D>(), 3,
                out Vector2 pose, out Vector2 facing, p => board.IsWorkPoseAvailable(worker, p))) return false;
            int taken = t.amount;
            if (t.pile != null) {
                // The pile decides how much is actually taken, so the carried quantity can differ
                // from the reserved amount.
                if (!t.pile.TryTakeDirect(worker, out ItemAmount stack, out _)) return false;
                taken = stack.quantity; t.pile = null;
            } else {
                // The stockpile may now hold less than reserved; any positive remainder is
                // carried.
                taken = Mathf.Min(taken, stock.GetCount(t.item));
                if (taken == 0 || !stock.TryRemove(t.item, taken)) return false;
            }
            // Once this record is in the shared list, InTransit counts it and Needed stops
            // counting the trip's reserved amount.
            t.cargo = new FoundingCargoState { residentId = worker.GetComponent<VillageResident2D>().ResidentId, siteId = site.Building.InstanceId, itemId = t.item.ItemId, quantity = taken,
                                               x = worker.transform.position.x, y = worker.transform.position.y };
            SettlementFoundingCamp.State.cargo.Add(t.cargo);
            // The delivery stage keeps the priority of the pickup stage.
            next = new VillageWorkOffer(this, VillageWorkType.Build, pose, facing, current.Priority, 1f);
            return true;
        }
        /// <summary>
        /// Delivers the carried quantity to the site, drops the cargo record and ends the trip.
        /// </summary>
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock) {
            if (!trips.TryGetValue(worker, out Trip t) || t.cargo == null) return false;
            SettlementFoundingCamp.DeliverMaterial(site.Building, t.cargo.itemId, t.cargo.quantity);
            SettlementFoundingCamp.State.cargo.Remove(t.cargo); trips.Remove(worker); return true;
        }
        public void Release(VillagerBrain2D worker) {
            if (!trips.TryGetValue(worker, out Trip t)) return;
            if (t.pile != null) t.pile.Release(worker);
            // Carried cargo is dropped as a ground pile at the worker's position only while this
            // provider and the board are active; if no pile is created, the cargo record stays in
            // the shared list.
            if (t.cargo != null && !shuttingDown && board != null && board.isActiveAndEnabled && gameObject.activeInHierarchy) {
                var logistics = Object.FindAnyObjectByType<VillageLogisticsService2D>();
                if (logistics != null && logistics.TryCreatePile(t.item, t.cargo.quantity, worker.transform.position))
                    SettlementFoundingCamp.State.cargo.Remove(t.cargo);
            }
            trips.Remove(worker);
        }
        /// <summary>
        /// The keys are copied first because Release removes entries from the dictionary.
        /// </summary>
        public void CancelTrips() { foreach (VillagerBrain2D worker in trips.Keys.ToArray()) Release(worker); }
        /// <summary>
        /// Keeps each shared cargo record's position on its carrier every frame.
        /// </summary>
        private void LateUpdate() {
            foreach (KeyValuePair<VillagerBrain2D, Trip> t in trips)
                if (t.Value.cargo != null && t.Key != null) {
                    t.Value.cargo.x = t.Key.transform.position.x; t.Value.cargo.y = t.Key.transform.position.y;
                }
        }
    }
}
