/*
 * Turns one respawning huntable animal into village work for villagers assigned as hunters.
 * SubsistenceState stores the food counters and every ground's saved state. Configure binds one
 * ground to an animal agent, a rig and an arrow flight, and it must run before Update does
 * anything. While the animal lives, a reserved hunter runs a bow draw, aim and release cycle that
 * launches arrows. Once it dies, hunters butcher the carcass, which drops meat and leather piles.
 * Settling, after a harvest or spoilage, hides the ground until readyDay, when Update starts a new
 * generation. HuntingShotPlanner finds shooting spots, and PublicForaging reports a short food
 * reserve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // One visible, individually tracked hunting instance.
    [Serializable] public sealed class HuntingGroundState
    {
        /// <summary>
        /// x and y are the spawn position, labor counts accumulated butchering minutes, and
        /// readyDay is the day the ground becomes available again.
        /// </summary>
        public string id; public float x, y, labor; public int readyDay; public bool trapPaid;
        public AnimalBehaviorState motion = new AnimalBehaviorState();
        public HuntingAnimalState quarry = new HuntingAnimalState();
    }
    [Serializable] public sealed class SubsistenceState
    {
        public int gatheredFood, huntedFood;
        public List<HuntingGroundState> grounds = new List<HuntingGroundState>();
        /// <summary>
        /// Drops null entries and entries with an empty id, and keeps only the first entry for each
        /// duplicate id. It then clamps the counters and labor to be non-negative, and creates and
        /// normalizes any missing motion or quarry state.
        /// </summary>
        public static void Normalize(SubsistenceState state)
        {
            state.grounds = (state.grounds ?? new List<HuntingGroundState>()).Where(g => g != null &&
                !string.IsNullOrEmpty(g.id)).GroupBy(g => g.id).Select(g => g.First()).ToList();
            state.gatheredFood = Math.Max(0, state.gatheredFood);
            state.huntedFood = Math.Max(0, state.huntedFood);
            foreach (var game in state.grounds)
            {
                game.labor = float.IsFinite(game.labor) ? Math.Max(0f, game.labor) : 0f;
                game.readyDay = Math.Max(0, game.readyDay);
                (game.motion ??= new AnimalBehaviorState()).Normalize();
                (game.quarry ??= new HuntingAnimalState()).Normalize();
            }
        }
    }
    [DefaultExecutionOrder(250)] public sealed class HuntingGround2D : MonoBehaviour, IVillageWorkProvider,
        IContinuousVillageWorkProvider, IVillageWorkProgressSource, ITrackingVillageWorkProvider, IAnimalWorkPresentation
    {
        public HuntingGroundState State { get; private set; }
        public AnimalRig2D Visual => visual;
        public string InteractionKind => "slaughter";
        public string TargetAnimalId => State?.id;
        /// <summary>
        /// An interaction position exists only for a carcass, at the animal's current position.
        /// </summary>
        public Vector2? InteractionPosition => State?.quarry.dead == true ? State.motion.position : null;
        public UnityEngine.Object Owner => this;
        /// <summary>
        /// The gesture key is unique per ground, so CancelBow only cancels a gesture this ground
        /// started.
        /// </summary>
        string BowKey => "hunt:" + State.id;
        VillageWorkBoard2D board;
        TopDownActionRPG.Combat.DynamicNavigationGrid2D grid;
        VillagerBrain2D reserved;
        TopDownActionRPG.Presentation.VillagerActionPresentation2D bowGesture;
        RigActivity bowPhase;
        bool launched, launchPending;
        float retryAfter;
        AnimalRig2D visual;
        readonly AnimalHabitat habitat = new AnimalHabitat();
        SettlementClock2D clock;
        AnimalSimulation2D animals;
        AnimalAgent agent;
        HuntingArrowFlight flight;
        /// <summary>
        /// trackingIn limits offer refreshes to one every 0.5 s. pursuitSeconds counts time a
        /// reserved hunter spends working or travelling; at 50 s a live hunt's reservation stops
        /// being valid.
        /// </summary>
        float trackingIn, pursuitSeconds;
        VillageWorkOffer reservedOffer;
        /// <summary>
        /// Records whether the current offer was made for a carcass. When that no longer matches
        /// the quarry, the refresh throttle is bypassed.
        /// </summary>
        bool corpseOffer;
        /// <summary>
        /// Leads the target by the flight time at 16 units/s, with the lead capped at 1.4 units.
        /// Example: a target 8 units away gives a 0.5 s delay, so a velocity of 2 adds a 1.0 unit
        /// lead.
        /// </summary>
        Vector2 PredictedAim(Vector2 origin)
        {
            var now = HuntingGeometry.AimPoint(visual.Image);
            float delay = Vector2.Distance(origin, now) / 16f;
            return now + Vector2.ClampMagnitude(agent.Velocity * delay, 1.4f);
        }
        /// <summary>
        /// The shooter must be on shift, not on a meal break, at its reserved pose, still validly
        /// reserved, and standing where ShootingPose accepts the shot.
        /// </summary>
        bool CanShoot => reserved != null && IsAlive && !reserved.IsOnMealBreak &&
            reserved.State == VillagerActivityState.Working && reserved.IsAtWorkPosition(reservedOffer.Position) &&
            IsReservationValid(reserved, reservedOffer, null) &&
            HuntingShotPlanner.ShootingPose(this, reserved.transform.position, ShooterId);
        void BeginBow(RigActivity phase, float duration)
        {
            bowPhase = phase;
            bowGesture.Play(phase, BowKey, duration);
            var shoulder = (Vector2)reserved.transform.position + Vector2.up * .5f;
            bowGesture.AimDirection = PredictedAim(shoulder) - shoulder;
        }
        /// <summary>
        /// Steps a state machine from None to DrawBow (0.6 s), AimBow (0.5 s) and ReleaseBow (0.45
        /// s). At 18% of the release, launchPending is set and LateUpdate turns it into an arrow.
        /// While an arrow flies or the cooldown runs, the cycle waits; a finished release is then
        /// cleared with a 0.6 s cooldown.
        /// </summary>
        void TickBow(float dt)
        {
            if (dt <= 0f) { return; }
            // Losing any shooting condition, such as the hunter walking off or the line of fire
            // closing, resets the bow.
            if (!CanShoot) { CancelBow(); return; }
            if (State.quarry.arrow != null || State.quarry.shotCooldown > 0f)
            {
                if (bowPhase == RigActivity.ReleaseBow && bowGesture != null && bowGesture.Phase >= 1f)
                {
                    CancelBow();
                    State.quarry.shotCooldown = .6f;
                }
                return;
            }
            bowGesture = VillagerActionPresentation2D.For(reserved);
            var shoulder = (Vector2)reserved.transform.position + Vector2.up * .5f;
            bowGesture.AimDirection = PredictedAim(shoulder) - shoulder;
            if (bowPhase == RigActivity.None) { launched = false; BeginBow(RigActivity.DrawBow, .6f); return; }
            if (bowPhase == RigActivity.DrawBow && bowGesture.Phase >= 1f) { BeginBow(RigActivity.AimBow, .5f); return; }
            if (bowPhase == RigActivity.AimBow && bowGesture.Phase >= 1f) { BeginBow(RigActivity.ReleaseBow, .45f); return; }
            if (bowPhase != RigActivity.ReleaseBow) { return; }
            if (!launched && bowGesture.Phase >= .18f) { launchPending = true; launched = true; }
            // A release that finishes without an arrow having been pending also ends the cycle
            // with the normal cooldown.
            if (bowGesture.Phase >= 1f && !launchPending) { CancelBow(); State.quarry.shotCooldown = .6f; }
        }
        /// <summary>
        /// Runs from LateUpdate to consume the flag set by TickBow. It rechecks CanShoot and
        /// requires that no arrow is already flying. The arrow starts at the rig's bow tip and
        /// points along the rig's bow direction. A wall or person on the line to the predicted aim
        /// cancels the shot with a 0.4 s cooldown.
        /// </summary>
        void LaunchPendingArrow()
        {
            if (!launchPending) { return; }
            launchPending = false;
            if (!CanShoot || State.quarry.arrow != null) { return; }
            var rig = reserved.GetComponent<RealtimeVillagerRig2D>()?.Actor;
            if (rig == null) { return; }
            var origin = rig.BowArrowTip;
            var end = origin + rig.BowWorldDirection * Vector2.Distance(origin, PredictedAim(origin));
            if (HuntingGeometry.WallContact(origin, end) <= 1f || HuntingGeometry.HumanBetween(origin, end, ShooterId, out _))
            { CancelBow(); State.quarry.shotCooldown = .4f; return; }
            var q = State.quarry;
            // The id joins the ground id, the generation and an increasing sequence number.
            // ReceiveArrow compares it with lastHit so the same shot cannot damage the animal
            // twice.
            q.arrow = new HuntingArrowState
            {
                id = State.id + ":" + q.generation + ":" + ++q.shotSequence,
                generation = q.generation,
                position = origin,
                direction = rig.BowWorldDirection,
                source = reserved.transform.position,
                shooterId = ShooterId,
                spriteScale = rig.BowArrowScale
            };
        }
        void CancelBow()
        {
            if (bowGesture != null && bowGesture.Key == BowKey) { bowGesture.Cancel(); }
            bowPhase = RigActivity.None; launchPending = false;
        }
        string ShooterId => reserved != null ? reserved.GetComponent<VillageResident2D>()?.ResidentId : null;
        /// <summary>
        /// For a carcass, finds a side pose beside the body, shifted by the worker's livestock
        /// offset, that the board allows and the worker can reach. For a live animal, it defers to
        /// the shot planner. Carcass work is offered at priority 75 and live hunting at 35.
        /// </summary>
        bool ResolveOffer(VillagerBrain2D worker, Vector2 from, out VillageWorkOffer offer)
        {
            offer = default;
            Vector2 pose, facing;
            if (State.quarry.dead)
            {
                var routeOffset = LivestockInteractionPose.Offset(worker);
                if (!VillageWorkPoseUtility.TryResolveSidePose(State.motion.position, new Vector2(.85f, .25f),
                        Vector2.zero, from + routeOffset, grid, 2, out pose, out facing,
                        p => (board == null || board.IsWorkPoseAvailable(worker, p - routeOffset)) &&
                            HaulRouting.CanReach(grid, from + routeOffset, p)))
                { return false; }
                pose -= routeOffset;
            }
            else if (!HuntingShotPlanner.TryPose(this, worker, from, grid, board, out pose, out facing)) { return false; }
            offer = new VillageWorkOffer(this, VillageWorkType.CollectSeeds, pose, facing,
                State.quarry.dead ? 75 : 35, RequiredLaborMinutes);
            return true;
        }
        public bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition definition, ItemInventory2D stock, Vector2 position, out VillageWorkOffer offer)
        {
            offer = default;
            return Available && retryAfter <= 0f && reserved == null && worker != null &&
                worker.IsAssignedTo(VillageLaborRole.Hunter) && ResolveOffer(worker, position, out offer);
        }
        /// <summary>
        /// When trapping is researched and the ground is fresh (no labor, not yet paid), this tries
        /// to exchange one wood from the stockpile. Success sets trapPaid, which feeds
        /// RequiredLaborMinutes. The reservation proceeds whether or not the exchange succeeds.
        /// </summary>
        public bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (!Available || retryAfter > 0f || reserved != null || worker == null ||
                !worker.IsAssignedTo(VillageLaborRole.Hunter) || offer.Provider != this) { return false; }
            if (!State.trapPaid && State.labor <= 0f && SettlementResearch.Has("trapping"))
            {
                var wood = ProductionCatalog.Load().FindItem("resource_wood");
                board?.Stockpile?.TryExchangeTransaction(new[] { new ItemAmount(wood, 1) }, Array.Empty<ItemAmount>(),
                    () => State.trapPaid = true);
            }
            reserved = worker;
            reservedOffer = offer;
            pursuitSeconds = 0f; trackingIn = 0f; corpseOffer = State.quarry.dead;
            return true;
        }
        /// <summary>
        /// A carcass reservation never times out. A live hunt stays valid only while pursuit is
        /// under 50 s.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock)
            => Available && reserved == worker && worker != null && worker.IsAssignedTo(VillageLaborRole.Hunter) &&
                offer.Provider == this &&
                (State.quarry.dead || pursuitSeconds < 50f) && retryAfter <= 0f;
        /// <summary>
        /// Runs at most every 0.5 s unless the quarry has died since the last offer. If the current
        /// spot is still a valid shooting pose, it only re-aims. Otherwise it re-plans from the
        /// worker's position; failure cancels the bow and blocks offers for 4 s. A move of more
        /// than 0.05 units (squared 0.0025) also cancels the bow.
        /// </summary>
        public bool TryRefreshWorkOffer(VillagerBrain2D worker, VillageWorkOffer current, out VillageWorkOffer updated)
        {
            updated = current;
            if (reserved != worker || !Available || (trackingIn > 0f && corpseOffer == State.quarry.dead)) { return false; }
            trackingIn = .5f;
            if (!State.quarry.dead && HuntingShotPlanner.ShootingPose(this, current.Position, ShooterId))
            {
                updated = current.WithPose(current.Position, HuntingGeometry.AimPoint(visual.Image) - (current.Position + Vector2.up * .5f));
                reservedOffer = updated;
                return true;
            }
            if (!ResolveOffer(worker, worker.transform.position, out updated)) { CancelBow(); retryAfter = 4f; return false; }
            if ((updated.Position - current.Position).sqrMagnitude > .0025f) { CancelBow(); }
            corpseOffer = State.quarry.dead;
            reservedOffer = updated;
            return true;
        }
        /// <summary>
        /// While the animal lives, this accepts the call without adding labor, because shooting
        /// happens in Update. For a carcass, the worker must stand within 1.45 units. Completion is
        /// attempted only when allowCompletion is set and labor has reached the requirement.
        /// </summary>
        public bool TryAddLabor(VillagerBrain2D worker, VillageWorkOffer offer, float minutes,
            bool allowCompletion, out bool completed)
        {
            completed = false;
            if (!IsReservationValid(worker, offer, null) || !VillageWorkEligibility.CanContribute(worker, offer.Position) ||
                VillageDebugDayAdvance.IsEstimating)
            { return false; }
            if (!State.quarry.dead) { return true; }
            if (Vector2.Distance(LivestockInteractionPose.Ground(worker), State.motion.position) > 1.45f)
            { return false; }
            if (!State.quarry.handlingStarted)
            {
                // On the first butchering contribution, earlier labor is clamped so at least 30
                // minutes remain. For example, with 90 required and 80 stored, labor drops to 60.
                State.labor = Mathf.Clamp(State.labor, 0f,
                    Mathf.Max(0f, RequiredLaborMinutes - 30f));
                State.quarry.handlingStarted = true;
            }
            State.labor = Mathf.Min(RequiredLaborMinutes, State.labor + Mathf.Max(0f, minutes));
            if (allowCompletion && State.labor >= RequiredLaborMinutes) { completed = Harvest(); }
            return true;
        }
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stock)
            => TryAddLabor(worker, offer, 0f, true, out bool done) && done;
        public void Release(VillagerBrain2D worker)
        {
            if (reserved != worker) { return; }
            CancelBow();
            // Giving up on a live animal after a long pursuit blocks new offers for 5 s.
            if (!State.quarry.dead && pursuitSeconds >= 50f) { retryAfter = 5f; }
            reserved = null; pursuitSeconds = 0f;
        }
        /// <summary>
        /// Zero while the game is paused or the settlement clock is not advancing. Otherwise it is
        /// the frame time multiplied by the clock's internal scale, or by 1 when there is no clock.
        /// </summary>
        float DeltaSeconds => Time.timeScale <= 0f || clock != null && (!clock.TimePasses || clock.DeltaGameMinutesThisFrame <= 0f)
            ? 0f : Time.deltaTime * (clock != null ? clock.InternalTimeScale : 1f);
        void OnEnable() { if (board != null) { board.Register(this); } }
        void OnDisable() { CancelBow(); board?.Unregister(this); reserved = null; visual?.SetVisible(false); }
        void OnDestroy() { flight?.Dispose(); visual?.Dispose(); }
        void Update()
        {
            if (State == null) { return; }
            // Respawns once the ready day arrives. A fresh quarry with the next generation
            // replaces the old one, which also discards any arrow, cooldown and hit history.
            if (State.quarry.settled && TopDownActionRPG.Campaign.CampaignSession.Settlement.day >= State.readyDay)
            {
                int generation = State.quarry.generation + 1;
                State.quarry = new HuntingAnimalState { initialized = true, generation = generation };
                State.motion.activity = AnimalActivity.Idle;
                State.motion.remaining = State.motion.Range(1f, 3f);
            }
            // A carcass left past its food expiry settles as spoiled and yields nothing.
            if (State.quarry.dead && !State.quarry.settled && FoodStorage.Expired(State.quarry.expiresOnDay))
            { Settle(true); }
            agent = animals.Bind(this, State.id, State.motion, habitat, "pig", true, 1);
            agent.Dead = State.quarry.dead; agent.Held = false;
            agent.SetActive(Available);
            if (agent.Dead) { State.motion.activity = AnimalActivity.Dead; }
            float dt = DeltaSeconds;
            // All timers use the same scaled delta, so they freeze while game time is paused.
            State.quarry.shotCooldown = Mathf.Max(0f, State.quarry.shotCooldown - dt);
            retryAfter = Mathf.Max(0f, retryAfter - dt);
            trackingIn -= dt;
            if (reserved != null && !reserved.IsOnMealBreak &&
                reserved.State is VillagerActivityState.Working or VillagerActivityState.Travelling)
            {
                pursuitSeconds += dt;
            }
            // The flight ticks before the bow, so an arrow that landed this frame is already
            // cleared when TickBow checks for one.
            flight.Tick(dt);
            TickBow(dt);
        }
        void LateUpdate()
        {
            if (visual == null) { return; }
            visual.SetVisible(Available);
            if (Available)
            {
                visual.Present(State.motion.position, State.motion.activity, DeltaSeconds, 1f, new Color(.65f, .53f, .4f), null);
            }
            // The arrow launches after the rig is presented, and the flight is drawn after the
            // launch, so a new arrow appears in the same frame.
            LaunchPendingArrow();
            flight.Present();
        }
        /// <summary>
        /// Rejects hits on an unavailable or dead animal, hits from another generation, empty or
        /// repeated shot ids, and non-finite or non-positive damage. Each accepted hit requests an
        /// autosave.
        /// </summary>
        public bool ReceiveArrow(string shotId, int generation, float damage, Vector2 source)
        {
            var q = State.quarry;
            if (!IsAlive || generation != q.generation || string.IsNullOrEmpty(shotId) || q.lastHit == shotId ||
                !float.IsFinite(damage) || damage <= 0f) { return false; }
            q.lastHit = shotId;
            q.health = Mathf.Max(0f, q.health - damage);
            if (q.health <= 0f)
            {
                // Death starts the food clock. The carcass expires according to the wild-game
                // item's expiry rule, counted from today.
                q.dead = true; q.deathDay = FoodStorage.AgeDay;
                q.expiresOnDay = FoodStorage.NewExpiry(ProductionCatalog.Load().FindItem("food_wild_game"));
                State.motion.activity = AnimalActivity.Dead;
                agent.Dead = true;
                agent.SetActive(true);
                pursuitSeconds = 0f; trackingIn = 0f;
                CancelBow();
            }
            else
            {
                agent.HitReaction(source);
            }
            CampaignSaveController.RequestAutosave(.75f);
            return true;
        }
        /// <summary>
        /// Hides the ground until the ready day given by the rules, resets labor and the trap
        /// payment, and stops any bow gesture.
        /// </summary>
        void Settle(bool spoiled)
        {
            State.quarry.settled = true; State.quarry.spoiled = spoiled;
            State.readyDay = SubsistenceSettingsAsset.Rules.HuntingReadyDay(TopDownActionRPG.Campaign.CampaignSession.Settlement.day);
            State.labor = 0f; State.trapPaid = false;
            agent?.SetActive(false);
            CancelBow();
            CampaignSaveController.RequestAutosave(.75f);
        }
        /// <summary>
        /// Creates meat and optional leather piles at the carcass, with the animal's aim point
        /// passed to the pile creation. If piles cannot be created, nothing changes and labor stays
        /// full, so the next completion attempt retries.
        /// </summary>
        bool Harvest()
        {
            if (!Available || !State.quarry.dead || State.labor < RequiredLaborMinutes ||
                FoodStorage.Expired(State.quarry.expiresOnDay)) { return false; }
            var catalog = ProductionCatalog.Load();
            var outputs = new List<ItemAmount>
            {
                new ItemAmount(catalog.FindItem("food_wild_game"), MeatYield, State.quarry.expiresOnDay)
            };
            if (LeatherYield > 0)
            {
                outputs.Add(new ItemAmount(catalog.FindItem("resource_leather"), LeatherYield));
            }
            var logistics = UnityEngine.Object.FindAnyObjectByType<VillageLogisticsService2D>();
            if (logistics == null || !logistics.TryCreatePiles(outputs, State.motion.position,
                    true, HuntingGeometry.AimPoint(visual.Image))) { return false; }
            TopDownActionRPG.Campaign.CampaignSession.State.subsistence.huntedFood += MeatYield;
            Settle(false); return true;
        }
        public int MeatYield => SubsistenceSettingsAsset.Rules.MeatYield(SettlementResearch.Has("hunting_gear"));
        public int LeatherYield => SubsistenceSettingsAsset.Rules.LeatherYield(SettlementResearch.Has("hunting_gear"));
        public string WorkLocalizationKey => State.quarry.dead ? "resident.work.butcher" : "resident.work.hunting";
        public string Title => GameLocalization.Get("subsistence.hunting_ground");
        public string Details => GameLocalization.Format("subsistence.hunting_live",
            Mathf.CeilToInt(State.quarry.health), MeatYield, LeatherYield,
            Mathf.RoundToInt(State.labor / RequiredLaborMinutes * 100f),
            Math.Max(0, State.readyDay - TopDownActionRPG.Campaign.CampaignSession.Settlement.day),
            GameLocalization.Get(!Available ? "subsistence.recovering" : State.quarry.dead ? "subsistence.carcass" : "subsistence.living"));
        public float RequiredLaborMinutes => SubsistenceSettingsAsset.Rules.HuntingHandlingMinutes(State.trapPaid);
        /// <summary>
        /// Unavailable before readyDay and after settling. A live animal standing in water is also
        /// unavailable, while a carcass in water stays available.
        /// </summary>
        public bool Available => State != null && TopDownActionRPG.Campaign.CampaignSession.Settlement.day >= State.readyDay && !State.quarry.settled &&
            (State.quarry.dead || !WaterFootprint.Contains(State.motion.position));
        public bool IsAlive => Available && !State.quarry.dead;
        public VillageWorkType? ProgressWorkType => Available ? VillageWorkType.CollectSeeds : null;
        public float AccumulatedLaborMinutes => State.labor;
        /// <summary>
        /// Sets State, repairs the quarry, places the object at the saved spawn point and finds the
        /// scene services. It then binds the animal agent and replaces any earlier rig. Update does
        /// nothing until this has run.
        /// </summary>
        public void Configure(HuntingGroundState state, Sprite sprite)
        {
            State = state; (state.quarry ??= new HuntingAnimalState()).Normalize();
            state.motion ??= new AnimalBehaviorState();
            transform.position = new Vector2(state.x, state.y);
            board = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>();
            grid = UnityEngine.Object.FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
            clock = UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>();
            animals = AnimalSimulation2D.Ensure();
            habitat.Configure(transform.position, grid, UnityEngine.Object.FindAnyObjectByType<SettlementBuildGrid2D>());
            agent = animals.Bind(this, state.id, state.motion, habitat, "pig", true, 1);
            agent.Dead = state.quarry.dead;
            agent.SetActive(Available);
            visual?.Dispose(); visual = new AnimalRig2D(agent.Body, state.id, AnimalMotionDefinition.ForSpecies("pig"), sprite);
            if (state.quarry.dead) { state.motion.activity = AnimalActivity.Dead; }
            flight = new HuntingArrowFlight(this, animals);
            board?.Register(this);
        }
    }
    internal static class HuntingShotPlanner
    {
        static TopDownActionRPG.Combat.DynamicNavigationGrid2D cachedGrid; static int version = -1;
        static ProductionAccessMap access;
        /// <summary>
        /// A spot is valid when the live animal is 3 to 9 units from the feet, and the line from
        /// the shoulder (0.5 above the feet) to the aim point crosses no wall and no other person.
        /// </summary>
        public static bool ShootingPose(HuntingGround2D game, Vector2 feet, string shooter)
        {
            float distance = Vector2.Distance(feet, game.State.motion.position);
            var shoulder = feet + Vector2.up * .5f;
            var aim = HuntingGeometry.AimPoint(game.Visual.Image);
            return game.IsAlive && distance >= 3f && distance <= 9f &&
                HuntingGeometry.WallContact(shoulder, aim) > 1f &&
                !HuntingGeometry.HumanBetween(shoulder, aim, shooter, out _);
        }
        /// <summary>
        /// Returns the current position when it already works. Otherwise it tries 32 points around
        /// the animal: the first 16 on a 7.5-unit ring and the rest on a 5.5-unit ring. Each point
        /// is snapped to a walkable cell centre, and the candidate closest to the worker that
        /// passes the board, ShootingPose and reachability checks wins.
        /// </summary>
        public static bool TryPose(HuntingGround2D game, VillagerBrain2D worker, Vector2 from,
            TopDownActionRPG.Combat.DynamicNavigationGrid2D nav, VillageWorkBoard2D board,
            out Vector2 pose, out Vector2 facing)
        {
            pose = facing = default;
            if (nav == null) { return false; }
            string shooter = worker.GetComponent<VillageResident2D>()?.ResidentId;
            if (ShootingPose(game, from, shooter)) { pose = from; facing = HuntingGeometry.AimPoint(game.Visual.Image) - from; return true; }
            // The reachability map is rebuilt only when the grid object or its navigation version
            // changes.
            if (cachedGrid != nav || version != nav.NavigationVersion || access == null)
            { cachedGrid = nav; version = nav.NavigationVersion; access = new ProductionAccessMap(nav); }
            var center = game.State.motion.position;
            var away = from - center; var outward = away.normalized;
            // A worker standing on the animal has no outward direction, so the search starts
            // facing right.
            if (outward.sqrMagnitude < .01f) { outward = Vector2.right; }
            float baseAngle = Mathf.Atan2(outward.y, outward.x), best = float.PositiveInfinity;
            for (int i = 0; i < 32; i++)
            {
                // Offsets grow by π/8 every two candidates and alternate sides. For example, i=3
                // gives (4/2)·π/8 = π/4 on the negative side.
                float angle = baseAngle + (i + 1) / 2 * Mathf.PI / 8f * (i % 2 == 0 ? 1 : -1);
                float radius = i < 16 ? 7.5f : 5.5f;
                var candidate = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                if (!nav.TryWorldToIndex(candidate, out int index) || !nav.IsWalkable(index)) { continue; }
                var world = nav.GetCellCenter(index); var distance = (world - from).sqrMagnitude;
                if (distance >= best || board != null && !board.IsWorkPoseAvailable(worker, world)) { continue; }
                if (!ShootingPose(game, world, shooter) || !access.CanReach(from, world)) { continue; }
                pose = world; best = distance;
            }
            if (best == float.PositiveInfinity) { return false; }
            facing = HuntingGeometry.AimPoint(game.Visual.Image) - (pose + Vector2.up * .5f);
            return true;
        }
    }

    public static class PublicForaging
    {
        public const int ReserveDays = 5, Priority = 45;
        static int checkedFrame = -1, checkedDay;
        static object checkedCampaign;
        static bool needsFood;
        /// <summary>
        /// The answer is cached for one frame, day and campaign state. It is true when the food
        /// forecast covers fewer than five full days of the village requirement.
        /// </summary>
        public static bool NeedsFood(ItemInventory2D stock)
        {
            if (!CampaignSession.IsInitialized) { return false; }
            int day = CampaignSession.Settlement.day;
            if (checkedFrame == Time.frameCount && checkedDay == day &&
                checkedCampaign == CampaignSession.State) { return needsFood; }
            checkedFrame = Time.frameCount; checkedDay = day;
            checkedCampaign = CampaignSession.State;
            int required = FamilyFoodBudget.VillageRequired(CampaignSession.Settlement.day);
            // With no food requirement there is never a shortage.
            if (required <= 0) { return needsFood = false; }
            var forecast = FoodStorage.Forecast(required, ReserveDays);
            return needsFood = forecast.FullDays < ReserveDays;
        }
    }
}
