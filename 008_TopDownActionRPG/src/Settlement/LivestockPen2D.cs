/*
 * Binds a building's saved livestock records to live animal agents every frame, moves them to
 * grass cells on the terrain, draws the flock, and offers livestock-tending work to shepherd
 * villagers. The pen state is looked up by building instance id on every access rather than
 * cached. A worker goes through TryGetOffer, TryReserve, then repeated TryRefreshWorkOffer and
 * TryAddLabor calls until completion commits the care job and releases the reservation.
 * LivestockSlaughterPolicy picks automatic slaughter targets while keeping a minimum herd and at
 * least one other adult of each sex.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Settlement
{
    public sealed class LivestockPen2D : MonoBehaviour, IVillageWorkProvider, IContinuousVillageWorkProvider, IVillageWorkProgressSource, ITrackingVillageWorkProvider, IAnimalWorkPresentation
    {
        /// <summary>
        /// Fetched with GetComponent on every access, not cached.
        /// </summary>
        private PlacedBuilding2D Building => GetComponent<PlacedBuilding2D>();
        /// <summary>
        /// Most members, including State, dereference Building without a null check, so they depend
        /// on Ready being true first.
        /// </summary>
        public bool Ready => TopDownActionRPG.Campaign.CampaignSession.IsInitialized && Building != null && Building.IsRegistered && Building.IsOperational;
        /// <summary>
        /// Passes "chicken" as the second argument for the chicken coop and "sheep" for every other
        /// building id.
        /// </summary>
        public LivestockPenState State { get { var b = Building; return LivestockHusbandry.Pen(b.InstanceId, b.Definition.BuildingId == "building_chicken_coop" ? "chicken" : "sheep"); } }
        public Object Owner => this;
        /// <summary>
        /// Null while there is neither a care batch nor a job; otherwise the pen reports livestock
        /// tending.
        /// </summary>
        public VillageWorkType? ProgressWorkType => State.care == null && string.IsNullOrEmpty(State.job) ? null : VillageWorkType.TendLivestock;
        public float AccumulatedLaborMinutes => State.labor;
        /// <summary>
        /// With a care batch, the labor is the batch's per-animal minutes; otherwise it comes from
        /// LivestockHusbandry.Minutes for the current job.
        /// </summary>
        public float RequiredLaborMinutes => State.care != null ? State.care.minutesPerAnimal : LivestockHusbandry.Minutes(State.job, State);
        public string InteractionKind => State.care?.job ?? "animal_greet";
        public string TargetAnimalId => State.care?.Target;
        /// <summary>
        /// Null when there is no care target, so no interaction position is reported.
        /// </summary>
        public Vector2? InteractionPosition => TargetAnimalId == null ? null : (Vector2?)AnimalPosition(TargetAnimalId);
        /// <summary>
        /// Maps grass cells to an unscaled time until which FindGrass skips them; an entry is
        /// written for 20 seconds when an agent reports its grass target blocked.
        /// </summary>
        private readonly Dictionary<Vector2Int, float> blockedGrass = new();
        private TopDownActionRPG.World.ProceduralTerrainRenderer grazingTerrain;
        /// <summary>
        /// Throttles grass searches and the legacy grass count to once every half second of
        /// unscaled time.
        /// </summary>
        private float nextGrassSearch;
        /// <summary>
        /// Game minutes an animal must graze in place at one cell before that cell is consumed.
        /// </summary>
        private const float GrazingMinutesPerCell = 45f;

        /// <summary>
        /// Returns null before Update has set animals, or when no saved animal has this id.
        /// </summary>
        public AnimalAgent Agent(string id) => animals?.Find(State.sheep.FirstOrDefault(a => a.id == id)?.motion);
        public Sprite AnimalSprite(string id) => flock.Sprite(id);
        public Bounds AnimalBounds(string id) => flock.Bounds(id, transform.position);
        /// <summary>
        /// Tests the point against the habitat using a fixed .43 by .24 footprint.
        /// </summary>
        public bool ContainsAnimal(Vector2 p) => habitat.Fits(p, new Vector2(.43f, .24f), false);

        public Sprite sheepSprite;
        public Sprite chickenSprite;
        public Sprite cowSprite;
        public Sprite pigSprite;
        private readonly LivestockPastureSimulation simulation = new();
        private readonly LivestockFlockView flock = new();
        private readonly AnimalHabitat habitat = new();
        private VillageWorkBoard2D board;
        /// <summary>
        /// Only one worker can hold a reservation at a time; reservedAnimal is the care target
        /// captured when it was made.
        /// </summary>
        private VillagerBrain2D reserved;
        private string reservedAnimal;
        /// <summary>
        /// Time.time before which TryRefreshWorkOffer skips re-checking the animal's position.
        /// </summary>
        private float trackingIn;
        private SettlementClock2D animationClock;
        private AnimalSimulation2D animals;
        private TopDownActionRPG.Combat.DynamicNavigationGrid2D navigation;
        private SettlementBuildGrid2D buildGrid;

        /// <summary>
        /// Returns an empty string for unknown ids. The shown activity is chosen in priority order:
        /// being led by a transfer, being the pig feeding target, being the care target, then idle.
        /// The intake line is added only for species that eat grass, and grass eaten reads 0 when
        /// the record's grazing day is not the current settlement day.
        /// </summary>
        public string AnimalDetails(string id)
        {
            var animal = State.sheep.FirstOrDefault(a => a.id == id);
            if (animal == null) return "";
            var activity = LivestockTransfers.Reserved(id) ? "lead"
                : State.feedTargetId == id ? "pig_feed"
                : State.care?.Target == id ? State.care.job : "animal_idle";
            return GameLocalization.Format(
                "livestock.individual",
                animal.age,
                animal.maturityDays,
                GameLocalization.Get(animal.female ? "livestock.female" : "livestock.male"),
                GameLocalization.Get("resident.work." + activity),
                GameLocalization.Get(LivestockSpecies.For(State).Ready(animal) ? "livestock.product_ready" : "livestock.product_wait"),
                GameLocalization.Get("livestock.activity." + (Agent(id)?.Activity ?? AnimalActivity.Idle)))
                + (LivestockSpecies.For(State).DailyGrass > 0 ? "\n" + GameLocalization.Format(
                    "livestock.intake",
                    animal.grazingDay == TopDownActionRPG.Campaign.CampaignSession.Settlement.day ? animal.grassEaten : 0,
                    LivestockSpecies.For(State).DailyGrass,
                    animal.hungryDays) : "");
        }

        /// <summary>
        /// Adds the feeding, transfer and grazing work components when missing, then registers with
        /// the work board.
        /// </summary>
        private void Start()
        {
            if (GetComponent<PigFeedingWork2D>() == null) gameObject.AddComponent<PigFeedingWork2D>();
            if (GetComponent<LivestockTransferWork2D>() == null) gameObject.AddComponent<LivestockTransferWork2D>();
            if (GetComponent<LivestockGrazingWork2D>() == null) gameObject.AddComponent<LivestockGrazingWork2D>();
            board = FindAnyObjectByType<VillageWorkBoard2D>();
            board?.Register(this);
        }
        /// <summary>
        /// On the first activation OnEnable runs before Start, so board is still null here and
        /// registration happens in Start; later re-enables register here.
        /// </summary>
        private void OnEnable() { if (board != null) board.Register(this); }
        /// <summary>
        /// Frees grass reservations, leaves the board, drops any worker reservation and hides the
        /// flock.
        /// </summary>
        private void OnDisable() { ReleaseGrazing(); board?.Unregister(this); Release(reserved); flock.SetVisible(false); }
        private void OnDestroy() => flock.Dispose();
        public bool IsLegacy => Building.Definition.BuildingId == "building_sheep_pen";
        /// <summary>
        /// The coop takes only chickens and the pasture barn sheep, cows or pigs; any other
        /// building accepts every species unless it is the legacy sheep pen.
        /// </summary>
        public bool SupportsSpecies(string speciesId) => Building.Definition.BuildingId switch
        {
            "building_chicken_coop" => speciesId == "chicken",
            "building_pasture_barn" => speciesId is "sheep" or "cow" or "pig",
            _ => !IsLegacy,
        };
        public void Synchronize() { if (Ready) simulation.Synchronize(State, IsLegacy, GetComponent<PastureEnclosure2D>(), board?.Stockpile); }

        /// <summary>
        /// Hides the flock while not Ready; otherwise it syncs state, finds shared services once,
        /// configures the habitat and rebinds every saved animal before grazing runs.
        /// </summary>
        private void Update()
        {
            if (!Ready) { flock.SetVisible(false); return; }
            Synchronize();
            animals ??= AnimalSimulation2D.Ensure();
            navigation ??= FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
            buildGrid ??= FindAnyObjectByType<SettlementBuildGrid2D>();
            var enclosure = GetComponent<PastureEnclosure2D>();
            // The enclosure revision is passed so the habitat can notice changes to the fence;
            // without an enclosure it is 0.
            habitat.Configure(transform.position, navigation, buildGrid, State.pastureCells, enclosure != null ? enclosure.Revision : 0, IsLegacy);
            var legacyTransfer = GetComponent<LivestockTransferWork2D>();
            var legacyFeeding = GetComponent<PigFeedingWork2D>();
            foreach (var saved in State.sheep)
            {
                // An animal that arrives through a transfer with uninitialized motion starts at
                // the transfer's position.
                saved.motion ??= new AnimalBehaviorState();
                var transfer = LivestockTransfers.Find(saved.id);
                if (transfer != null && !saved.motion.initialized)
                    saved.motion.Initialize(saved.id, transfer.Position);
                // Adults are bound with scale 1.5 and young animals with .9.
                var agent = animals.Bind(this, saved.id, saved.motion, habitat, LivestockSpecies.For(State).Id, false, saved.Adult ? 1.5f : .9f);
                // Writes the agent's position back so the transfer follows the animal.
                if (transfer != null) transfer.Position = agent.State.position;
                agent.SetActive(true);
                // These flags are reset every frame and set again below, so a hold or follow that
                // no longer applies is cleared on the next Update.
                agent.LookTarget = null;
                agent.HeldActivity = AnimalActivity.Tended;
                agent.GrazingFlock = null;
                agent.Following = transfer?.started == true;
                agent.Transfer = transfer;
                // FollowTarget is set only while the transfer component is leading this exact
                // transfer; the guide destination and waypoint depend on it.
                agent.FollowTarget = transfer == null || legacyTransfer == null || !legacyTransfer.IsLeading || legacyTransfer.Active != transfer
                    ? null : legacyTransfer.LeaderPosition;
                agent.GuideDestination = agent.FollowTarget == null ? null : legacyTransfer.GuideDestination;
                agent.FollowWaypoint = agent.FollowTarget == null ? null : legacyTransfer.LeaderWaypoint;
                // The reserved worker holds its target animal only while the pen is unpaused, the
                // worker is executing work and is not on a meal break.
                agent.Held = !State.paused && reserved != null && reserved.IsExecutingWork && reservedAnimal == saved.id && !reserved.IsOnMealBreak;
                if (agent.Held) agent.LookTarget = reserved.transform.position;
                // Feeding and transfer holds override the worker hold; since the transfer check
                // runs last, its LookTarget wins when both apply.
                if (legacyFeeding != null && legacyFeeding.Holds(saved.id))
                {
                    agent.Held = true;
                    agent.HeldActivity = AnimalActivity.Graze;
                    agent.LookTarget = legacyFeeding.WorkerPosition;
                }
                if (legacyTransfer != null && legacyTransfer.Holds(saved.id))
                {
                    agent.Held = true;
                    agent.LookTarget = legacyTransfer.LeaderPosition;
                }
            }
            // Grazing work bindings are applied after all agents are bound for this frame, then
            // per-animal grazing runs.
            GetComponent<LivestockGrazingWork2D>()?.ApplyBindings();
            UpdateGrazing();
        }

        private void LateUpdate()
        {
            if (!Ready) return;
            // Any species id other than pig, cow or chicken uses the sheep sprite.
            var sprite = LivestockSpecies.For(State).Id switch
            {
                "pig" => pigSprite,
                "cow" => cowSprite,
                "chicken" => chickenSprite,
                _ => sheepSprite,
            };
            animationClock ??= FindAnyObjectByType<SettlementClock2D>();
            // Animation stops when Time.timeScale is 0 or the clock does not pass time; otherwise
            // it is scaled by the clock, e.g. deltaTime .02 at clock scale 3 gives .06.
            float delta = Time.timeScale > 0f && (animationClock == null || animationClock.TimePasses && animationClock.InternalTimeScale > 0f)
                ? Time.deltaTime * (animationClock != null ? animationClock.InternalTimeScale : 1f) : 0f;
            flock.Refresh(transform, sprite, State, IsLegacy, delta);
        }

        /// <summary>
        /// Frees each animal's grass reservation and clears its agent target; skipped when no
        /// terrain was ever found or the session or building is gone.
        /// </summary>
        private void ReleaseGrazing()
        {
            if (grazingTerrain == null || !TopDownActionRPG.Campaign.CampaignSession.IsInitialized || Building == null) return;
            foreach (var animal in State.sheep)
            {
                grazingTerrain.ReleaseGrass(animal.grazingCell, animal.id);
                var agent = Agent(animal.id);
                if (agent != null) agent.GrazingTarget = null;
            }
        }
        /// <summary>
        /// Does nothing for species with no daily grass need. The grass search runs only on refresh
        /// ticks, but grazing progress advances every frame with game minutes.
        /// </summary>
        private void UpdateGrazing()
        {
            int daily = LivestockSpecies.For(State).DailyGrass;
            if (daily == 0) return;
            grazingTerrain ??= FindAnyObjectByType<TopDownActionRPG.World.ProceduralTerrainRenderer>();
            animationClock ??= FindAnyObjectByType<SettlementClock2D>();
            if (grazingTerrain == null || animationClock == null) return;
            float delta = animationClock.DeltaGameMinutesThisFrame;
            int day = animationClock.CurrentDay;
            bool refresh = Time.unscaledTime >= nextGrassSearch;
            if (refresh) nextGrassSearch = Time.unscaledTime + .5f;
            // The legacy pen recounts grazeable cells in the 13 by 13 square around its own cell
            // on each refresh tick.
            if (refresh && IsLegacy)
            {
                grazingTerrain.TryLogicalCell(transform.position, out var origin);
                State.grassCells = 0;
                for (int y = -6; y <= 6; y++) for (int x = -6; x <= 6; x++)
                {
                    var c = origin + new Vector2Int(x, y);
                    if (grazingTerrain.CanGraze(c) && habitat.Fits(grazingTerrain.GetLogicalCellCenter(c), new Vector2(.43f, .24f), false)) State.grassCells++;
                }
            }
            foreach (var animal in State.sheep)
            {
                var agent = Agent(animal.id);
                if (agent == null) continue;
                agent.GrazingManaged = true;
                agent.GrazingTarget = null;
                // On a new day the previous reservation is freed and the daily intake and grazing
                // progress are reset.
                if (animal.grazingDay != day)
                {
                    grazingTerrain.ReleaseGrass(animal.grazingCell, animal.id);
                    animal.grazingDay = day;
                    animal.grassEaten = 0;
                    animal.grazingTarget = false;
                    animal.grazingMinutes = 0;
                }
                // An animal seeks grass only while under its daily amount and not held, following
                // or frightened.
                bool hungry = animal.grassEaten < daily && !agent.Held && !agent.Following && !agent.IsFrightened;
                // A blocked target is dropped and its cell is skipped by searches for 20 seconds.
                if (animal.grazingTarget && agent.GrazingBlocked)
                {
                    blockedGrass[animal.grazingCell] = Time.unscaledTime + 20;
                    grazingTerrain.ReleaseGrass(animal.grazingCell, animal.id);
                    animal.grazingTarget = false;
                    animal.grazingMinutes = 0;
                }
                // ReserveGrass is called again every frame for the held cell; the target is
                // dropped when the animal stops being hungry, the cell leaves the habitat or the
                // reservation fails.
                if (!hungry || (animal.grazingTarget && (!agent.Habitat.Contains(grazingTerrain.GetLogicalCellCenter(animal.grazingCell)) || !grazingTerrain.ReserveGrass(animal.grazingCell, animal.id))))
                {
                    grazingTerrain.ReleaseGrass(animal.grazingCell, animal.id);
                    animal.grazingTarget = false;
                    animal.grazingMinutes = 0;
                }
                // A zero game-minute delta, as when the clock is stopped, freezes grazing.
                if (!hungry || delta <= 0) continue;
                if (!animal.grazingTarget && refresh && FindGrass(animal, agent, out var cell))
                {
                    animal.grazingCell = cell;
                    animal.grazingTarget = true;
                }
                if (!animal.grazingTarget) continue;
                var target = grazingTerrain.GetLogicalCellCenter(animal.grazingCell);
                agent.GrazingTarget = target;
                // Progress counts only while the agent is grazing within .15 units of the cell
                // center (.0225 squared); otherwise it restarts. At 45 minutes per cell, a daily
                // need of 3 takes three cells and 135 grazing minutes.
                if (agent.Activity != AnimalActivity.Graze || (animal.motion.position - target).sqrMagnitude > .0225f) { animal.grazingMinutes = 0; continue; }
                animal.grazingMinutes += delta;
                if (animal.grazingMinutes < GrazingMinutesPerCell) continue;
                // The target is cleared even if consumption fails; only a successful consume
                // counts toward the daily intake.
                if (grazingTerrain.ConsumeGrass(animal.grazingCell, animal.id)) animal.grassEaten++;
                animal.grazingTarget = false;
                animal.grazingMinutes = 0;
                agent.GrazingTarget = null;
            }
        }

        /// <summary>
        /// Scores each cell as the squared distance to the animal plus .4 times the squared
        /// distance to the flock center, e.g. 1 unit from the animal and 2 from the center scores 1
        /// + .4 × 4 = 2.6. Every new best cell is reserved and the previous best released, so at
        /// most one cell stays reserved when it returns.
        /// </summary>
        private bool FindGrass(LivestockAnimalState animal, AnimalAgent agent, out Vector2Int result)
        {
            Vector2Int best = default; float score = float.PositiveInfinity;
            void Candidate(Vector2Int cell)
            {
                if (blockedGrass.TryGetValue(cell, out var until) && until > Time.unscaledTime) return;
                var p = grazingTerrain.GetLogicalCellCenter(cell);
                float d = (p - animal.motion.position).sqrMagnitude; if (agent.FlockCenter is Vector2 c) d += .4f * (p - c).sqrMagnitude;
                // The cheap score comparison runs first, so the terrain, habitat and reservation
                // checks run only for cells that would improve on the current best.
                if (d >= score || !grazingTerrain.CanGraze(cell) || !agent.Habitat.Fits(p, agent.FootRadius, false) || !grazingTerrain.ReserveGrass(cell, animal.id)) return;
                if (score < float.PositiveInfinity) grazingTerrain.ReleaseGrass(best, animal.id);
                best = cell; score = d;
            }
            // The legacy pen scans the fixed square around its own cell; other pens scan the cells
            // under their habitat centers.
            if (IsLegacy)
            {
                grazingTerrain.TryLogicalCell(transform.position, out var origin);
                for (int y=-6;y<=6;y++) for(int x=-6;x<=6;x++) Candidate(origin+new Vector2Int(x,y));
            }
            else foreach (var p in agent.Habitat.Centers) if (grazingTerrain.TryLogicalCell(p, out var c)) Candidate(c);
            result = best;
            return score < float.PositiveInfinity;
        }

        /// <summary>
        /// Falls back to the flock view's position until the animal's motion state is initialized.
        /// </summary>
        public Vector2 AnimalPosition(string id)
        {
            var motion = State.sheep.FirstOrDefault(a => a.id == id)?.motion;
            return motion is null || !motion.initialized
                ? flock.Position(id, transform.position) : motion.position;
        }

        /// <summary>
        /// Also needs LivestockCare.Ensure to succeed for the current settlement day.
        /// </summary>
        private bool Prepare(ItemInventory2D stock) => Ready && LivestockCare.Ensure(State, stock, TopDownActionRPG.Campaign.CampaignSession.Settlement.day);
        /// <summary>
        /// Offers tending at priority 70 with the current required labor.
        /// </summary>
        private VillageWorkOffer Offer(Vector2 p, Vector2 facing) => new(this, VillageWorkType.TendLivestock, p, facing, 70, RequiredLaborMinutes);

        /// <summary>
        /// Needs a shepherd, no existing reservation and a prepared care batch. If no pose can be
        /// found for the current target, it tries up to the next four targets in the batch and
        /// swaps the first one that works into the current slot; with index 2 it tries 3 through 6.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition definition, ItemInventory2D stock, Vector2 position, out VillageWorkOffer offer)
        {
            offer = default; Synchronize();
            if (worker == null || !worker.IsAssignedTo(VillageLaborRole.Shepherd) || reserved != null || !Prepare(stock)) return false;
            if (!LivestockInteractionPose.Resolve(this, TargetAnimalId, worker, position, board, out var surface, out var facing))
            {
                // Another animal of the group may be taken only while no labor has been put into the current one.
                if (State.labor > 0f) return false;
                bool advanced = false;
                var batch = State.care;
                for (int i = batch.index + 1; i < batch.targets.Count && i <= batch.index + 4; i++)
                {
                    if (!LivestockInteractionPose.Resolve(this, batch.targets[i], worker, position, board, out surface, out facing)) continue;
                    (batch.targets[batch.index], batch.targets[i]) = (batch.targets[i], batch.targets[batch.index]);
                    advanced = true;
                    break;
                }
                if (!advanced) return false;
            }
            offer = Offer(surface, facing); return true;
        }

        /// <summary>
        /// Captures the current target animal; IsReservationValid fails as soon as the target
        /// changes.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (reserved != null || worker == null || !worker.IsAssignedTo(VillageLaborRole.Shepherd) || offer.Provider != this || !Prepare(board?.Stockpile)) return false;
            reserved = worker; reservedAnimal = TargetAnimalId; trackingIn = 0; return true;
        }
        /// <summary>
        /// A missing agent makes the final comparison false, so the reservation is invalid when the
        /// reserved animal has no agent.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock)
            => Ready && !State.paused && reserved == worker && worker != null && worker.IsAssignedTo(VillageLaborRole.Shepherd) && offer.Provider == this && TargetAnimalId == reservedAnimal
               && LivestockCare.Eligible(State, LivestockCare.Target(State), State.care?.job) && Agent(reservedAnimal)?.IsFrightened == false;
        /// <summary>
        /// Runs at most every .4 seconds and looks for a new pose only when the animal is more than
        /// 1.45 units from the offered spot; if no pose is found the worker is released.
        /// </summary>
        public bool TryRefreshWorkOffer(VillagerBrain2D worker, VillageWorkOffer current, out VillageWorkOffer updated)
        {
            updated = current;
            if (reserved != worker || Time.time < trackingIn) return false;
            trackingIn = Time.time + .4f;
            if (Vector2.Distance(current.Position + LivestockInteractionPose.Offset(worker), AnimalPosition(reservedAnimal)) <= 1.45f) return false;
            if (!LivestockInteractionPose.Resolve(this, reservedAnimal, worker, worker.transform.position, board, out var surface, out var facing)) { Release(worker); return false; }
            updated = Offer(surface, facing); return true;
        }
        /// <summary>
        /// Stored legacyCredit is used first, but only up to the labor still missing. E.g. required
        /// 30, labor 10, credit 25: 20 is converted, 5 credit remains and labor is capped at 30.
        /// Completion needs output piles to be created; when output is empty, logistics is missing
        /// or the piles fail, it returns true without completing and labor stays at the
        /// requirement.
        /// </summary>
        public bool TryAddLabor(VillagerBrain2D worker, VillageWorkOffer offer, float minutes, bool allowCompletion, out bool completed)
        {
            completed = false;
            if (VillageDebugDayAdvance.IsEstimating || !IsReservationValid(worker, offer, null) || !VillageWorkEligibility.CanContribute(worker, offer.Position)
                || !LivestockInteractionPose.AtAnimal(this, reservedAnimal, worker, offer)) return false;
            float converted = Mathf.Min(Mathf.Max(0f, RequiredLaborMinutes - State.labor), State.care.legacyCredit);
            State.care.legacyCredit -= converted;
            State.labor = Mathf.Min(RequiredLaborMinutes, State.labor + converted + Mathf.Max(0, minutes));
            if (!allowCompletion || State.labor < RequiredLaborMinutes) return true;
            var output = LivestockCare.Output(State);
            var logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            if (output.Length == 0 || logistics == null || !logistics.TryCreatePiles(output, worker.transform.position, true, AnimalPosition(reservedAnimal) + .3f * Vector2.up)) return true;
            // The death animation starts before Commit changes the pen state.
            if (State.care.job == "slaughter") flock.ShowDeath(reservedAnimal);
            LivestockCare.Commit(State); completed = true; Release(worker);
            TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
            return true;
        }
        /// <summary>
        /// Adds no minutes but allows completion, so it succeeds only once labor is already full
        /// and the output can be placed.
        /// </summary>
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock) => TryAddLabor(worker, offer, 0, true, out bool completed) && completed;
        /// <summary>
        /// Ignores calls from any worker other than the reserving one; releases the held animal's
        /// hold and gaze.
        /// </summary>
        public void Release(VillagerBrain2D worker)
        {
            if (reserved != worker) return;
            var agent = Agent(reservedAnimal);
            if (agent != null) { agent.Held = false; agent.LookTarget = null; }
            reserved = null; reservedAnimal = null;
        }

        public bool ClaimStarter()
        {
            Synchronize();
            return Ready && LivestockHusbandry.Claim(State);
        }

        /// <summary>
        /// Syncs before the change and again after it so the simulation picks up the new species
        /// before the autosave.
        /// </summary>
        public bool ChangeSpecies(string speciesId)
        {
            Synchronize();
            if (!Ready || !SupportsSpecies(speciesId) || !LivestockHusbandry.SetSpecies(State, speciesId)) return false;
            Synchronize();
            TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
            return true;
        }

        /// <summary>
        /// Toggles the slaughter target. Cancelling an automatically chosen target also turns
        /// automatic slaughter off. Otherwise it picks the oldest animal not reserved by a
        /// transfer, fattening or care, which may leave the target null, and marks it as a manual
        /// choice.
        /// </summary>
        public void ToggleSlaughter()
        {
            if (!Ready) return;
            if (!string.IsNullOrEmpty(State.slaughterId))
            {
                if (State.automaticSlaughterTarget) State.automaticSlaughter = false;
                LivestockSlaughterPolicy.Cancel(State);
            }
            else
            {
                State.slaughterId = State.sheep.Where(s => !LivestockTransfers.Reserved(s.id) && !PigFattening.Reserved(State, s.id) && !LivestockCare.Reserved(State, s.id))
                    .OrderByDescending(s => s.age).FirstOrDefault()?.id;
                State.automaticSlaughterTarget = false;
            }
            TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
        }

        public string Details => Ready ? LivestockPenDetails.Format(State, IsLegacy, GetComponent<PastureEnclosure2D>()?.Status) : GameLocalization.Get("sheep.building");
    }

    public static class LivestockSlaughterPolicy
    {
        /// <summary>
        /// The retained herd size is always kept between 2 and 999.
        /// </summary>
        public static int Retained(LivestockPenState p) => System.Math.Clamp(p.retainedAnimals, 2, 999);
        /// <summary>
        /// An automatic target is cancelled right away if automation is turned off or the target
        /// stops qualifying under the new retained count.
        /// </summary>
        public static void Configure(LivestockPenState p, bool enabled, int retained)
        {
            p.automaticSlaughter = enabled;
            p.retainedAnimals = System.Math.Clamp(retained, 2, 999);
            if (p.automaticSlaughterTarget && (!enabled || !Eligible(p, p.slaughterId))) Cancel(p);
        }
        /// <summary>
        /// Clears the selection and, if slaughter was already the current job, drops that care job
        /// and its labor.
        /// </summary>
        public static void Cancel(LivestockPenState p)
        {
            p.slaughterId = null; p.automaticSlaughterTarget = false;
            if (p.job == "slaughter") { p.care = null; p.job = null; p.labor = 0; }
        }
        /// <summary>
        /// The target must be an unreserved adult in a valid pasture with no transfer involving
        /// this building, the herd must exceed the retained count, and one other adult female and
        /// one other adult male must remain. With retained 2, a herd of 3 can qualify but a herd of
        /// 2 cannot.
        /// </summary>
        private static bool Eligible(LivestockPenState p, string id)
            => p.pastureValid && !LivestockTransfers.Involved(p.buildingId) && p.sheep.Count > Retained(p)
               && p.sheep.FirstOrDefault(s => s.id == id) is { } target && target.Adult
               && !PigFattening.Reserved(p, id) && !LivestockTransfers.Reserved(id)
               && p.sheep.Any(s => s.id != id && s.Adult && s.female) && p.sheep.Any(s => s.id != id && s.Adult && !s.female);
        /// <summary>
        /// Does nothing while paused. An invalid automatic target is dropped first; a new one is
        /// picked only when automation is on, no target is set and no care batch is running,
        /// choosing the oldest with ties broken by ordinal id, and resetting job and labor.
        /// </summary>
        public static void Refresh(LivestockPenState p)
        {
            if (p.paused) return;
            if (p.automaticSlaughterTarget && (!p.automaticSlaughter || !Eligible(p, p.slaughterId))) Cancel(p);
            if (!p.automaticSlaughter || !string.IsNullOrEmpty(p.slaughterId) || p.care != null) return;
            var target = p.sheep.Where(s => Eligible(p, s.id)).OrderByDescending(s => s.age).ThenBy(s => s.id, System.StringComparer.Ordinal).FirstOrDefault();
            if (target == null) return;
            p.slaughterId = target.id; p.automaticSlaughterTarget = true; p.job = null; p.labor = 0;
        }
    }
}
