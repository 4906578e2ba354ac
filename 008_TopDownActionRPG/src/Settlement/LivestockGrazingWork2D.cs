/*
 * Runs a staged farm job that takes a few animals from a pen out to a reachable grassy patch, lets
 * them graze, and leads them home. PreparePlan builds a candidate trip in plan, and that trip is
 * written into the pen's persisted state only when a farmer reserves it. The work board then
 * drives TryGetOffer, TryReserve, repeated TryAdvanceStage and finally TryComplete, while
 * ApplyBindings pushes the trip's stage onto each animal agent. Stage 0 is reserved but not
 * started, 1 is leading out, 2 is grazing and 3 is returning. Release and OnDisable free the
 * farmer without necessarily ending the trip.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // A pasture owns this work. A farmer leads a small group of its animals
    // out to a grassy field, lets them graze, and brings them back.
    public sealed class LivestockGrazingWork2D : MonoBehaviour, IVillageWorkProvider, IStagedVillageWorkProvider,
        ITrackingVillageWorkProvider, ICompanionVillageWorkProvider, IAnimalWorkPresentation
    {
        /// <summary>
        /// Four-neighbour steps for the flood fill in ChooseField.
        /// </summary>
        private static readonly Vector2Int[] directions =
            { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
        private LivestockPen2D pen;
        private VillageWorkBoard2D board;
        private SettlementClock2D clock;
        private SettlementBuildGrid2D grid;
        private ProceduralTerrainRenderer terrain;
        private LivestockTransferWork2D routes;
        private VillagerBrain2D worker;
        /// <summary>
        /// A trip that has been planned but not yet committed to the pen; it is kept for a few
        /// seconds so that repeated offers reuse it.
        /// </summary>
        private LivestockGrazingTrip plan;
        /// <summary>
        /// field is the habitat of the committed grazing patch, and candidateField is scratch space
        /// reused to score each patch ChooseField tries. The revision numbers are bumped whenever
        /// the cells behind them change.
        /// </summary>
        private readonly AnimalHabitat field = new();
        private readonly AnimalHabitat candidateField = new();
        private int fieldRevision, candidateRevision;
        private float nextPlan;
        /// <summary>
        /// Set once the farmer has reached the animals and started leading them.
        /// </summary>
        private bool escorting;
        /// <summary>
        /// The trip lives in pen state, so it outlasts this component's worker and escort fields.
        /// </summary>
        private LivestockGrazingTrip Trip => pen.State.grazingTrip;
        public Object Owner => this;
        public string InteractionKind => Trip?.stage == 2 ? "animal_greet" : "lead";
        public string TargetAnimalId => Trip?.animals.FirstOrDefault();
        public Vector2? InteractionPosition => TargetAnimalId == null ? null : pen.AnimalPosition(TargetAnimalId);
        /// <summary>
        /// Unity runs OnEnable before Start on the first enable, while board is still null, so the
        /// first registration happens here.
        /// </summary>
        private void Start()
        {
            pen = GetComponent<LivestockPen2D>();
            routes = GetComponent<LivestockTransferWork2D>();
            board = FindAnyObjectByType<VillageWorkBoard2D>();
            clock = FindAnyObjectByType<SettlementClock2D>();
            grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            terrain = FindAnyObjectByType<ProceduralTerrainRenderer>();
            board?.Register(this);
        }
        private void OnEnable()
        {
            if (board != null) board.Register(this);
        }

        /// <summary>
        /// The trip itself is kept; only the farmer binding is dropped.
        /// </summary>
        private void OnDisable()
        {
            board?.Unregister(this);
            worker = null;
            escorting = false;
        }

        /// <summary>
        /// Stages 0 to 2 head for the trip's field target. Stage 3 asks the transfer routes for the
        /// way back into this pen and returns false if none is found.
        /// </summary>
        private bool Goal(out Vector2 point)
        {
            point = Trip?.target ?? Vector2.zero;
            return Trip != null &&
                   (Trip.stage != 3 || LivestockTransferWork2D.Destination(
                       new LivestockTransferState { sourceId = pen.State.buildingId, returning = true },
                       out point));
        }

        // Rebinds each trip animal's habitat, follow target and goal.
        public void ApplyBindings()
        {
            if (pen == null || !pen.Ready || Trip == null) return;
            // Animals that have left the pen also leave the trip, and a trip left empty is
            // dropped.
            Trip.animals.RemoveAll(id => !pen.State.sheep.Any(a => a.id == id));
            if (Trip.animals.Count == 0)
            {
                pen.State.grazingTrip = null;
                return;
            }
            // An unstarted trip is cancelled once grazing is paused or disabled, once it is 17:00
            // or later, or once the planned day has passed.
            if (Trip.stage == 0 && (pen.State.paused || !pen.State.outdoorGrazing ||
                                    (clock != null && (clock.Hour >= 17 || clock.CurrentDay > Trip.day))))
            {
                pen.State.grazingTrip = null;
                return;
            }
            if (clock != null)
                Trip.UpdateReturn(clock.CurrentDay, clock.Hour, pen.State.outdoorGrazing, pen.State.paused);
            // Animals follow only while moving, in stages 1 and 3.
            var active = Trip.stage is 1 or 3;
            // The farmer guides the animals only while actually executing this job, off a meal
            // break, with a resolvable goal; otherwise the followers get no follow target.
            var hasConductor = worker != null && escorting && worker.IsExecutingWork &&
                               worker.CurrentWorkProvider == (IVillageWorkProvider)this && !worker.IsOnMealBreak &&
                               Goal(out _);
            // The field habitat is rebuilt from the trip's cells once the trip has started, but
            // animals are confined to it only while grazing in stage 2.
            if (Trip.stage > 0)
                field.Configure(Trip.target, pen.Agent(Trip.animals[0])?.Habitat.Navigation,
                    grid, Trip.cells, fieldRevision);
            foreach (var id in Trip.animals)
            {
                var agent = pen.Agent(id);
                if (agent == null) continue;
                if (Trip.stage > 0) agent.GrazingFlock = Trip;
                if (Trip.stage == 2) agent.Habitat = field;
                agent.Following = active;
                if (!active) continue;
                agent.Held = false;
                agent.FollowTarget = hasConductor ? LivestockInteractionPose.Ground(worker) : null;
                agent.GuideDestination = Goal(out var goal) ? goal : null;
            }
        }

        /// <summary>
        /// Searches a 7 by 7 lattice of anchors spaced 4 cells apart around origin (offsets -12 to
        /// 12) for the best patch. Cells used by any ready pen's pasture or trip are excluded,
        /// which includes the current trip's field when a new patch is chosen during grazing.
        /// </summary>
        private bool ChooseField(LivestockGrazingTrip trip, Vector2 origin)
        {
            if (terrain == null || grid == null || routes == null) return false;
            var owned = new HashSet<Vector2Int>();
            foreach (var pen in FindObjectsByType<LivestockPen2D>())
            {
                if (!pen.Ready) continue;
                owned.UnionWith(pen.State.pastureCells);
                if (pen.State.grazingTrip != null) owned.UnionWith(pen.State.grazingTrip.cells);
            }
            var center = grid.SnapAnchor(origin, Vector2Int.one);
            float bestScore = float.NegativeInfinity;
            List<Vector2Int> bestCells = null;
            Vector2 bestGoal = default;
            var bestGrass = 0;
            var nav = pen.Agent(trip.animals[0])?.Habitat.Navigation;
            if (nav == null) return false;
            for (var dy = -12; dy <= 12; dy += 4)
            for (var dx = -12; dx <= 12; dx += 4)
            {
                var anchor = center + new Vector2Int(dx, dy);
                var goal = grid.GetPlacementCenter(anchor, Vector2Int.one);
                // An anchor must itself be unowned, unoccupied, dry and reachable from origin.
                if (owned.Contains(anchor) || grid.TryGetOccupant(anchor, out _) ||
                    !routes.CanReach(origin, goal) || WaterFootprint.Contains(goal)) continue;
                // Gathers the cells within 3 of the anchor that are in bounds, free, walkable, dry
                // and reachable from the anchor.
                var raw = new List<Vector2Int>();
                for (var patchY = -3; patchY <= 3; patchY++)
                for (var patchX = -3; patchX <= 3; patchX++)
                {
                    var cell = center + new Vector2Int(dx + patchX, dy + patchY);
                    var cellGoal = grid.GetPlacementCenter(cell, Vector2Int.one);
                    if (grid.WorldBounds.Contains(cellGoal) && !owned.Contains(cell) &&
                        !grid.TryGetOccupant(cell, out _) && nav.TryWorldToIndex(cellGoal, out var index) &&
                        nav.IsWalkable(index) && !WaterFootprint.Contains(cellGoal) &&
                        routes.CanReach(goal, cellGoal))
                        raw.Add(cell);
                }
                // A flood fill from the anchor keeps only the cells connected to it; if the anchor
                // cell did not qualify, nothing is kept.
                var cells = new HashSet<Vector2Int>(raw);
                var connected = new HashSet<Vector2Int>();
                var queue = new Queue<Vector2Int>();
                if (cells.Contains(anchor))
                {
                    connected.Add(anchor);
                    queue.Enqueue(anchor);
                }
                while (queue.Count > 0)
                {
                    var cell = queue.Dequeue();
                    foreach (var delta in directions)
                        if (cells.Contains(cell + delta) && connected.Add(cell + delta)) queue.Enqueue(cell + delta);
                }
                raw.RemoveAll(cell => !connected.Contains(cell));
                candidateField.Configure(goal, nav, grid, raw, ++candidateRevision);
                var grass = terrain.CountGrass(candidateField, new Vector2(0.435f, 0.24f));
                // Grass minus half the walking distance: 40 grass at distance 10 scores 35, the
                // same as 36 grass at distance 2, and on a tie the anchor scanned earlier is kept.
                var score = grass - Vector2.Distance(origin, goal) * 0.5f;
                // A patch needs at least twice the group's daily grass; for example, 2 animals
                // eating 3 each need 12.
                if (grass < trip.animals.Count * LivestockSpecies.For(pen.State).DailyGrass * 2 || score <= bestScore) continue;
                bestScore = score;
                bestCells = raw;
                bestGoal = goal;
                bestGrass = grass;
            }
            if (bestCells == null) return false;
            trip.cells = bestCells;
            trip.target = bestGoal;
            trip.initialGrass = bestGrass;
            // Bumped so that field picks up the new cells the next time ApplyBindings configures
            // it.
            fieldRevision++;
            return true;
        }

        /// <summary>
        /// Returns true when a committed trip or a valid plan exists. A cached plan survives the
        /// 3-second cooldown only on the same day, before 16:00, with outdoor grazing on and the
        /// pen not paused.
        /// </summary>
        private bool PreparePlan()
        {
            if (Trip != null) return true;
            if (plan != null && Time.unscaledTime < nextPlan && clock != null && plan.day == clock.CurrentDay &&
                clock.Hour < 16 && pen.State.outdoorGrazing && !pen.State.paused) return true;
            plan = null;
            if (Time.unscaledTime < nextPlan || pen.IsLegacy || !pen.State.outdoorGrazing ||
                pen.State.paused || !pen.State.pastureValid || clock == null ||
                clock.Hour < 8 || clock.Hour >= 16) return false;
            // Set before the remaining checks, so failed attempts are also limited to one every 3
            // seconds.
            nextPlan = Time.unscaledTime + 3f;
            var daily = LivestockSpecies.For(pen.State).DailyGrass;
            // Skips the trip while the pasture still has enough grass: with 3 sheep eating 2 each
            // and 20 usable cells the limit is max(6, 6) = 6, so 7 grass cells means no trip.
            if (daily == 0 || pen.State.grassCells > Mathf.Max(pen.State.sheep.Count * daily, pen.State.usableCells * 0.3f)) return false;
            var trip = new LivestockGrazingTrip { day = clock.CurrentDay };
            foreach (var sheep in pen.State.sheep)
                if (trip.animals.Count < 4 / daily && !LivestockTransfers.Reserved(sheep.id) &&
                    !LivestockCare.Reserved(pen.State, sheep.id) && pen.State.slaughterId != sheep.id &&
                    (sheep.grazingDay != clock.CurrentDay || sheep.grassEaten < daily)) trip.animals.Add(sheep.id);
            if (trip.animals.Count == 0 || !ChooseField(trip, pen.AnimalPosition(trip.animals[0]))) return false;
            plan = trip;
            return true;
        }

        /// <summary>
        /// Returning uses priority 98 and every other stage uses 85.
        /// </summary>
        private VillageWorkOffer Offer(Vector2 point) =>
            new(this, VillageWorkType.TendLivestock, point, Vector2.down, Trip?.stage == 3 ? 98 : 85, 2f);

        public bool TryGetOffer(VillagerBrain2D person, VillagerDefinition definition, ItemInventory2D stock,
            Vector2 position, out VillageWorkOffer offer)
        {
            offer = default;
            // Only a farmer can take the job, and only while no other worker holds it.
            if (pen == null || !pen.Ready || worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Farmer) || !PreparePlan()) return false;
            var id = (Trip ?? plan).animals.FirstOrDefault();
            // The offered position is a pose next to the first animal of the trip or plan.
            if (id == null || !LivestockInteractionPose.Resolve(pen, id, person, position, board, out var pose, out _)) return false;
            offer = Offer(pose);
            return true;
        }

        public bool TryReserve(VillagerBrain2D person, VillageWorkOffer offer)
        {
            if (worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Farmer) || offer.Provider != (IVillageWorkProvider)this || !PreparePlan()) return false;
            // The plan is re-checked because its animals may have been reserved or removed since
            // it was offered; a stale plan is discarded.
            if (Trip == null)
            {
                if (plan.animals.Any(id => LivestockTransfers.Reserved(id) ||
                                           LivestockCare.Reserved(pen.State, id) ||
                                           !pen.State.sheep.Any(a => a.id == id)))
                {
                    plan = null;
                    return false;
                }
                pen.State.grazingTrip = plan;
                plan = null;
            }
            worker = person;
            escorting = false;
            return true;
        }

        public bool IsReservationValid(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock) =>
            pen != null && pen.Ready && Trip != null && Trip.animals.Count > 0 && worker == person && person != null &&
            person.IsAssignedTo(VillageLaborRole.Farmer) && offer.Provider == (IVillageWorkProvider)this;

        /// <summary>
        /// Finds a stand point on the perimeter around the goal that the farmer can reach and that
        /// the board reports free, then converts that ground pose back to the villager's body
        /// position.
        /// </summary>
        private bool StandAtGoal(out Vector2 point)
        {
            point = default;
            if (!Goal(out var goal) || worker == null) return false;
            var nav = pen.Agent(Trip.animals[0])?.Habitat.Navigation;
            if (!VillageWorkPoseUtility.TryResolvePerimeterPose(goal, new Vector2(0.4f, 0.3f), 0.65f, 0.5f,
                    LivestockInteractionPose.Ground(worker), nav, 2, out var stand, out _,
                    pose => routes.CanReach(LivestockInteractionPose.Ground(worker), pose) &&
                            (board == null || board.IsWorkPoseAvailable(worker, pose - LivestockInteractionPose.Offset(worker))), null))
                return false;
            point = stand - LivestockInteractionPose.Offset(worker);
            return true;
        }

        public bool TryAdvanceStage(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock,
            out VillageWorkOffer next)
        {
            next = default;
            if (!IsReservationValid(person, offer, stock)) return false;
            // First advance, reached once the farmer is at the animals. The trip moves to stage 1
            // before the pose check, so a call that finds no pose leaves the trip started and a
            // later call retries.
            if (!escorting)
            {
                if (Trip.stage == 0) Trip.stage = 1;
                if (!StandAtGoal(out var leadPose)) return false;
                escorting = true;
                next = Offer(leadPose);
                return true;
            }
            // Grazing starts when every animal is within 2 units of the target and its feet fit
            // inside the field.
            if (Trip.stage == 1 && Trip.animals.All(id => Vector2.Distance(pen.AnimalPosition(id), Trip.target) < 2f &&
                                                         pen.Agent(id) is { } a && field.Fits(a.State.position, a.FootRadius)))
            {
                Trip.stage = 2;
                next = Offer(offer.Position);
                return true;
            }
            if (Trip.stage == 2)
            {
                // An animal counts as satisfied once it has eaten its daily grass today.
                var satisfied = Trip.animals.All(id => pen.State.sheep.Any(a => a.id == id &&
                    a.grazingDay == clock.CurrentDay && a.grassEaten >= LivestockSpecies.For(pen.State).DailyGrass));
                var current = terrain.CountGrass(field, new Vector2(0.435f, 0.24f));
                // The animals go home when fed, at 17:00 or later, or when grazing is paused or
                // disabled. Otherwise they keep grazing until the patch falls to a quarter of its
                // starting grass; for example, 40 initial grass waits until 10 or less remain.
                // They then move to a fresh patch, or go home if none is found.
                if (satisfied || clock.Hour >= 17 || pen.State.paused || !pen.State.outdoorGrazing)
                    Trip.stage = 3;
                else if (current > Mathf.Max(1, Trip.initialGrass) * 0.25f) return false;
                else if (ChooseField(Trip, Trip.target)) Trip.stage = 1;
                else Trip.stage = 3;
                // The stage has already changed even if no stand pose is found here.
                if (StandAtGoal(out var point))
                {
                    next = Offer(point);
                    return true;
                }
            }
            return false;
        }

        public bool TryComplete(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock)
        {
            // Completes only in stage 3, once every animal stands inside the pen; a 3-second
            // cooldown then delays the next plan.
            if (!IsReservationValid(person, offer, stock) || Trip.stage != 3 || !escorting || !Trip.animals.All(id => pen.ContainsAnimal(pen.AnimalPosition(id)))) return false;
            pen.State.grazingTrip = null;
            worker = null;
            escorting = false;
            nextPlan = Time.unscaledTime + 3f;
            return true;
        }

        public bool TryRefreshWorkOffer(VillagerBrain2D person, VillageWorkOffer current, out VillageWorkOffer updated)
        {
            updated = current;
            if (worker != person || Trip == null) return false;
            // Before escorting starts, the lead pose follows the first animal when it has moved
            // more than 1 unit from the offered spot.
            if (!escorting && LivestockInteractionPose.Resolve(pen, Trip.animals[0], person, person.transform.position, board, out var lead, out _) &&
                Vector2.Distance(lead, current.Position) > 1f)
            {
                updated = Offer(lead);
                return true;
            }
            // While returning, the stand point is recomputed if the goal lies more than 2 units
            // from the offered ground point.
            if (escorting && Trip.stage == 3 && Goal(out var goal) &&
                Vector2.Distance(current.Position + LivestockInteractionPose.Offset(person), goal) > 2f && StandAtGoal(out var point))
            {
                updated = Offer(point);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The farmer waits when any animal is more than 2.5 units away and not ahead along the
        /// goal direction. With the farmer at (0,0), the goal at (10,0) and an animal at (-3,0),
        /// the distance is 3 and the dot product is -30, so the farmer waits.
        /// </summary>
        public bool WaitForCompanion(VillagerBrain2D person) => worker == person && escorting && Trip?.stage is 1 or 3 && Goal(out var goal) && Trip.animals.Any(id =>
            Vector2.Distance(pen.AnimalPosition(id), LivestockInteractionPose.Ground(person)) > 2.5f &&
            Vector2.Dot(pen.AnimalPosition(id) - LivestockInteractionPose.Ground(person), goal - LivestockInteractionPose.Ground(person)) <= 0f);

        public void Release(VillagerBrain2D person)
        {
            if (worker != person) return;
            worker = null;
            escorting = false;
            // An unstarted trip is dropped so that its animals are free again; a started trip
            // stays in pen state.
            if (Trip?.stage == 0) pen.State.grazingTrip = null;
        }
    }
}
