/*
 * Runs pig feeding as two-stage shepherd work on the village work board: fetch feed, then carry it
 * to the chosen pig and spend labor there. TryGetOffer and TryReserve offer and claim the pickup
 * point, TryAdvanceStage loads the feed and issues an offer at the pig, SetWorkProgress
 * accumulates labor, and TryComplete delivers once 30 minutes are reached. Target pig, cargo,
 * carried position and labor live in LivestockPenState, so a Release while feed is held leaves the
 * job for the next shepherd to resume where the cargo was last carried.
 */
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using UnityEngine;
namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Villager work on the shared work board: picks up feed and carries it
    /// to a pig in the pen, then feeds it over a fixed amount of labor.
    /// </summary>
    public sealed class PigFeedingWork2D : MonoBehaviour, IVillageWorkProvider,
                                           IStagedVillageWorkProvider,
                                           IPersistentVillageWorkProvider,
                                           IVillageWorkProgressSource,
                                           ITrackingVillageWorkProvider,
                                           IAnimalWorkPresentation
    {
        private LivestockPen2D pen;
        private VillageWorkBoard2D board;
        private VillagerBrain2D worker;
        /// <summary>
        /// Set only between a successful TryAdvanceStage and Release; the pickup stage leaves it
        /// false.
        /// </summary>
        private bool carrying;
        private Vector2 destination;
        /// <summary>
        /// Labor already banked in the pen state when this worker began feeding; later progress
        /// adds to it.
        /// </summary>
        private float laborBase;
        /// <summary>
        /// The at-pig offer, used to check that the worker is in position before progress counts.
        /// </summary>
        private VillageWorkOffer feedingOffer;
        /// <summary>
        /// Earliest Time.time for the next retarget check.
        /// </summary>
        private float trackingAt;
        /// <summary>
        /// Falls back to GetComponent so the state is reachable before Start has cached the pen.
        /// </summary>
        private LivestockPenState State => (pen != null ? pen : GetComponent<LivestockPen2D>()).State;
        public Object Owner => this;
        public string WorkTargetId => "pig_feed_" + State.buildingId;
        public string AssignedResidentId => null;
        public VillageWorkType? ProgressWorkType => VillageWorkType.TendLivestock;
        /// <summary>
        /// Board progress reports zero here; labor is kept in State.feedLabor instead, and the
        /// clear and restore hooks do nothing.
        /// </summary>
        public float AccumulatedLaborMinutes => 0f;
        public float RequiredLaborMinutes => 30f;
        public bool IsCarrying => carrying && worker != null;
        public Sprite CargoSprite => State.feedCargo.Count > 0 ? CampaignSession.FindItemDefinition(State.feedCargo[0].itemId)?.Icon : null;
        /// <summary>
        /// Fixed once reserved; until then, whichever pig PigFattening picks for today.
        /// </summary>
        public string TargetAnimalId => State.feedTargetId ?? PigFattening.Candidate(State, CampaignSession.Settlement.day)?.id;
        public string InteractionKind => carrying ? "pig_feed" : "feed_pickup";
        public Vector2? InteractionPosition => carrying && TargetAnimalId != null ? pen?.AnimalPosition(TargetAnimalId) : (Vector2?)null;
        public Vector2 WorkerPosition => worker != null ? (Vector2)worker.transform.position : destination;
        /// <summary>
        /// True only while a worker carries feed for this animal and is executing work, not on a
        /// meal break, with the pen unpaused.
        /// </summary>
        public bool Holds(string id) { return IsCarrying && worker.IsExecutingWork && !worker.IsOnMealBreak && !State.paused && TargetAnimalId == id; }
        private void Start() { pen = GetComponent<LivestockPen2D>(); board = FindAnyObjectByType<VillageWorkBoard2D>(); board?.Register(this); }
        private void OnEnable() { if (board != null) board.Register(this); }
        private void OnDisable() { if (worker != null) Release(worker); board?.Unregister(this); }
        private void Update()
        {
            if (pen == null || !pen.Ready) return;
            CapturePosition();
            // Expired feed cargo resets the whole fattening job through PigFattening.Clear.
            if (State.feedCargo.Any(l => FoodStorage.Expired(l.expiresOnDay))) PigFattening.Clear(State);
        }
        /// <summary>
        /// Records where carried feed is, so a released job's pickup point is where the last worker
        /// stood.
        /// </summary>
        public void CapturePosition() { if (IsCarrying && State.feedCargo.Count > 0) { State.feedX = worker.transform.position.x; State.feedY = worker.transform.position.y; } }
        private bool Target(out Vector2 point, Vector2? from = null, VillagerBrain2D person = null)
        {
            point = default;
            // No work while paused, with invalid pasture, or when the pen holds more animals than
            // its capacity.
            if (pen == null || !pen.Ready || State.paused || !State.pastureValid || State.sheep.Count > State.pastureCapacity) return false;
            return TargetAnimalId != null && LivestockInteractionPose.Resolve(pen, TargetAnimalId, person != null ? person : worker, from ?? WorkerPosition, board, out point, out _);
        }
        private bool Pickup(Vector2 from, out Vector2 point)
        {
            point = default;
            if (!Target(out var animal, from)) return false;
            var mover = GetComponent<LivestockTransferWork2D>();
            if (mover == null) return false;
            // Cargo already held is picked up where it was left; otherwise feed comes from the
            // storehouse delivery point, which needs a pig to feed, a non-empty feed plan from the
            // stockpile and an operational storehouse.
            if (State.feedCargo.Count > 0) point = new Vector2(State.feedX, State.feedY);
            else
            {
                if (PigFattening.Candidate(State, CampaignSession.Settlement.day) == null || PigFattening.Plan(board.Stockpile).Length == 0) return false;
                var logistics = FindAnyObjectByType<VillageLogisticsService2D>();
                if (logistics == null || !logistics.HasOperationalStorehouse) return false;
                point = logistics.DeliveryPosition;
            }
            // Both legs, worker to pickup and pickup to the pig's interaction point, must be
            // reachable.
            return mover.CanReach(from, point) && mover.CanReach(point, animal);
        }
        /// <summary>
        /// The offer faces the target pig from its point, or down when there is none, at priority
        /// 60.
        /// </summary>
        private VillageWorkOffer Offer(Vector2 point, float minutes) => new(this,
            VillageWorkType.TendLivestock, point,
            TargetAnimalId != null ? pen.AnimalPosition(TargetAnimalId) - point : Vector2.down,
            60, minutes);
        public bool TryGetOffer(VillagerBrain2D person, VillagerDefinition definition, TopDownActionRPG.Items.ItemInventory2D stock, Vector2 position, out VillageWorkOffer offer)
        {
            offer = default;
            // Only shepherds get an offer, and only while no one holds the job; the pickup stage
            // lasts 2 minutes.
            if (worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Shepherd) || !Pickup(position, out var point)) return false;
            offer = Offer(point, 2f);
            return true;
        }
        public bool TryReserve(VillagerBrain2D person, VillageWorkOffer offer)
        {
            // The offer must still lie within .1 of a freshly computed pickup point, so an
            // outdated offer cannot be claimed.
            if (worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Shepherd) || !ReferenceEquals(offer.Provider, this) ||
                !Pickup(person.transform.position, out var point) || Vector2.Distance(point, offer.Position) > 0.1f ||
                !Target(out destination, person.transform.position, person)) return false;
            // A job without cargo locks onto today's candidate; one with cargo keeps its existing
            // target.
            if (State.feedCargo.Count == 0) State.feedTargetId = PigFattening.Candidate(State, CampaignSession.Settlement.day)?.id;
            if (State.feedTargetId == null) return false;
            worker = person; carrying = false; return true;
        }
        public bool IsReservationValid(VillagerBrain2D person, VillageWorkOffer offer, TopDownActionRPG.Items.ItemInventory2D stock)
        {
            // Holds only while the target pig is still in the pen, there is cargo or fattening is
            // enabled, and its agent exists and is not frightened; a missing agent fails the
            // check.
            return worker == person && person != null && person.IsAssignedTo(VillageLaborRole.Shepherd) &&
                ReferenceEquals(offer.Provider, this) && State.feedTargetId != null && State.sheep.Any(s => s.id == State.feedTargetId) &&
                (State.feedCargo.Count > 0 || State.fatteningEnabled) && !State.paused && State.pastureValid && pen.Agent(State.feedTargetId)?.IsFrightened == false;
        }
        public bool TryAdvanceStage(VillagerBrain2D person, VillageWorkOffer offer, TopDownActionRPG.Items.ItemInventory2D stock, out VillageWorkOffer next)
        {
            next = default;
            if (carrying || !IsReservationValid(person, offer, stock)) return false;
            // Feed is loaded from the worker's stock only when no cargo carries over; a failed
            // load releases the job.
            if (State.feedCargo.Count == 0 && !PigFattening.Load(State, stock, CampaignSession.Settlement.day)) { Release(person); return false; }
            carrying = true;
            if (!Target(out destination)) { carrying = false; return false; }
            laborBase = State.feedLabor;
            CapturePosition();
            // The feeding offer asks only for the missing labor: with 12 minutes banked it lasts
            // 30 − 12 = 18, never less than .1.
            next = feedingOffer = Offer(destination, Mathf.Max(.1f, RequiredLaborMinutes - laborBase));
            return true;
        }
        public bool TryComplete(VillagerBrain2D person, VillageWorkOffer offer, TopDownActionRPG.Items.ItemInventory2D stock)
        {
            // Completion needs the worker at the pig and the full 30 minutes; a refused delivery
            // keeps the reservation.
            if (!carrying || !IsReservationValid(person, offer, stock) ||
                !LivestockInteractionPose.AtAnimal(pen, TargetAnimalId, person, offer) ||
                State.feedLabor < RequiredLaborMinutes) return false;
            if (!PigFattening.Deliver(State, CampaignSession.Settlement.day)) return false;
            Release(person);
            return true;
        }
        public void Release(VillagerBrain2D person)
        {
            if (worker != person) return;
            CapturePosition();
            // Target and labor survive a release while cargo is held so the next shepherd resumes;
            // without cargo the job resets.
            if (State.feedCargo.Count == 0) { State.feedTargetId = null; State.feedLabor = 0f; }
            worker = null; carrying = false;
        }
        public void SetWorkProgress(VillageWorkType type, float minutes)
        {
            // Progress counts only while the worker stands at the pig and not during a day-advance
            // estimate. With laborBase 12 and 10 minutes reported, feedLabor becomes 22, capped at
            // 30.
            if (carrying && !VillageDebugDayAdvance.IsEstimating &&
                LivestockInteractionPose.AtAnimal(pen, TargetAnimalId, worker, feedingOffer))
                State.feedLabor = Mathf.Min(RequiredLaborMinutes, laborBase + Mathf.Max(0f, minutes));
        }
        public bool TryRefreshWorkOffer(VillagerBrain2D person, VillageWorkOffer current, out VillageWorkOffer updated)
        {
            updated = current;
            // Checked at most every .4 seconds and only during the feeding stage.
            if (!carrying || worker != person || Time.time < trackingAt) return false;
            trackingAt = Time.time + .4f;
            // The offer stays put while the pig is within 1.45 of the worker's interaction pose;
            // otherwise it moves to the pig's new position with the same duration.
            if (Vector2.Distance(current.Position + LivestockInteractionPose.Offset(person), pen.AnimalPosition(TargetAnimalId)) <= 1.45f) return false;
            if (!Target(out destination)) return false;
            updated = feedingOffer = Offer(destination, current.DurationGameMinutes);
            return true;
        }
        public void ClearWorkProgress() { }
        public void RestoreWorkProgress(VillageWorkType type, float minutes) { }
    }
}
