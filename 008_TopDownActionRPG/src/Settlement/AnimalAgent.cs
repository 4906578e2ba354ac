/*
 * Runs one animal's frame-by-frame behaviour in a 2D settlement. Each Step takes the animal's
 * position from a kinematic Rigidbody2D, counts down the AnimalBehaviorState timers, and then
 * chooses one branch: guided following, held activity, fear (hurt, alert or run), managed grazing,
 * or a random idle or walk choice. Walking goes through Move. Move asks the world for a route and
 * follows its waypoints, adding flock steering and separation from nearby animals and people. It
 * refuses any step that leaves the habitat or pushes deeper into another body. PrepareFlock fills
 * the flock summary that FlockStep reads inside Move, so it has to run before Step for that data
 * to be current. The neighbors and people lists are shared scratch buffers that each spatial query
 * overwrites.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class AnimalAgent
    {
        /// <summary>
        /// Waypoints returned by world.Route, followed from pathIndex onward; clearing the list
        /// forces a fresh route request in the next Move.
        /// </summary>
        private readonly List<Vector2> path = new List<Vector2>();
        /// <summary>
        /// Scratch buffer filled by world.Neighbors and reused by PrepareFlock, Sense, Choose and
        /// Move, so its contents are only valid until the next query.
        /// </summary>
        private readonly List<AnimalAgent> neighbors = new List<AnimalAgent>();
        private readonly List<VillagerNavigationAgent2D> people = new List<VillagerNavigationAgent2D>();
        private readonly AnimalSimulation2D world;
        private readonly bool wild;
        private readonly string species;
        private readonly Rigidbody2D body;
        /// <summary>
        /// Half-extents of the elliptical footprint (.29 by .16 times scale), used for the
        /// collider, for every Fits check and to normalise distances between bodies.
        /// </summary>
        private Vector2 radius;
        private readonly PolygonCollider2D collider;
        private float bodyScale;
        /// <summary>
        /// When pathVersion differs from the habitat's NavigationVersion, Move discards the path so
        /// that a navigation change leads to a new route.
        /// </summary>
        private int pathIndex, pathVersion = -1;
        /// <summary>
        /// routeRetry is the cooldown in seconds before another route request; blocked counts
        /// seconds without progress, and past .5 it drops the current intent.
        /// </summary>
        private float routeRetry, blocked;
        /// <summary>
        /// Set by Sense when a person is inside sensing range; tame and wild neighbours read it to
        /// pass an alarm on.
        /// </summary>
        private bool directThreat;
        internal LivestockGrazingTrip GrazingFlock;
        private AnimalFlockSteering flockSteering;
        /// <summary>
        /// Velocity snapshot taken in PrepareFlock before Step resets Velocity to zero, so it holds
        /// the previous frame's movement.
        /// </summary>
        private Vector2 flockVelocity;
        private Vector2? flockCenter;

        /// <summary>
        /// Returns null whenever CanFlock fails, so a frightened, held or dead animal exposes no
        /// flock centre.
        /// </summary>
        public Vector2? FlockCenter => CanFlock ? flockCenter : null;
        /// <summary>
        /// Only sheep and cows on a grazing trip can flock, and only while free and calm.
        /// </summary>
        private bool CanFlock => GrazingFlock != null && Active && !Dead && !Held && !IsFrightened && (species == "sheep" || species == "cow");

        /// <summary>
        /// Resets the flock summary, then adds each same-species neighbour within 4 units on the
        /// same grazing trip whose straight line to this animal stays walkable. The line is sampled
        /// every .25 units: a neighbour 1 unit away gives 4 samples at .25, .5, .75 and 1.0 of the
        /// offset.
        /// </summary>
        internal void PrepareFlock()
        {
            flockSteering = default;
            flockCenter = null;
            flockVelocity = Velocity;
            if (!CanFlock || Habitat.Navigation == null) return;
            world.Neighbors(State.position, 4f, neighbors);
            for (int i = 0; i < neighbors.Count; i++)
            {
                var neighbor = neighbors[i];
                if (neighbor == this || !neighbor.CanFlock || neighbor.species != species || neighbor.GrazingFlock != GrazingFlock) continue;
                var offset = neighbor.State.position - State.position;
                // Max(1, ...) still checks the neighbour's own spot when the offset is zero.
                int steps = Mathf.Max(1, Mathf.CeilToInt(offset.magnitude / 0.25f));
                bool clear = true;
                for (int step = 1; step <= steps; step++)
                {
                    if (Habitat.Fits(State.position + offset * (step / (float)steps), radius, Following)) continue;
                    clear = false;
                    break;
                }
                if (clear)
                    flockSteering.Add(offset, neighbor.Velocity, species == "cow" ? 1.45f : 1.1f);
            }
            // The centre is this position plus the mean offset to the counted mates.
            if (flockSteering.Count > 0) flockCenter = State.position + flockSteering.CenterOffset;
        }

        /// <summary>
        /// Turns the plain route step into a velocity (step divided by dt), lets the flock bend it,
        /// and clamps the result to speed. If the bent point does not fit the habitat it falls back
        /// to the unbent route point, so flocking never moves an animal somewhere the route would
        /// not.
        /// </summary>
        private Vector2 FlockStep(Vector2 routeNext, float dt, float speed)
        {
            if (!CanFlock || flockSteering.Count == 0 || Activity == AnimalActivity.Run) return routeNext;
            var direction = routeNext - State.position;
            // A narrow circular footprint also checks one side gap at a time, so
            // a centroid force near a pen wall cannot trap a cluster against the rail.
            var side = new Vector2(-direction.y, direction.x).normalized * 0.45f;
            bool narrow = !Habitat.Fits(State.position + side, radius, Following) || !Habitat.Fits(State.position - side, radius, Following);
            // Passing the distance to the destination lets Steer fade the flock influence over the
            // last .8 units.
            var steering = flockSteering.Steer(direction / dt, flockVelocity, Vector2.Distance(State.position, State.destination), narrow);
            var candidate = State.position + Vector2.ClampMagnitude(steering, speed) * dt;
            return Habitat.Fits(candidate, radius, Following) ? candidate : routeNext;
        }
        public bool Active = true;
        public AnimalActivity HeldActivity = AnimalActivity.Tended;
        public Object Owner;
        public AnimalHabitat Habitat;
        public readonly AnimalBehaviorState State;
        public int BoundFrame;
        public bool Held, Following, Dead;
        public Vector2? FollowTarget, FollowWaypoint, GuideDestination, LookTarget;
        // Livestock grazing sets this target. Following, fear and held
        // activity continue to ignore it.
        public Vector2? GrazingTarget; public bool GrazingManaged;
        private float grazingStall;
        public bool GrazingBlocked { get; private set; }
        public LivestockTransferState Transfer;
        public Transform Body => body.transform;
        public Vector2 Velocity { get; private set; }
        /// <summary>
        /// The pattern binds first, so an animal counts as frightened only while hurt, running or
        /// alert and within 3 seconds of its last threat.
        /// </summary>
        public bool IsFrightened => State.activity is AnimalActivity.Hurt or AnimalActivity.Run or AnimalActivity.Alert && State.safeFor < 3f;
        public AnimalActivity Activity => State.activity;
        public Vector2 FootRadius => radius;

        internal AnimalAgent(AnimalSimulation2D world, string id, AnimalBehaviorState state,
            AnimalHabitat habitat, string species, bool wild, float scale)
        {
            this.world = world;
            State = state;
            Habitat = habitat;
            this.species = species;
            this.wild = wild;
            // Set here too because SetScale returns early when the scale approximately equals the
            // stored bodyScale, which starts at zero.
            radius = new Vector2(.29f, .16f) * scale;
            // Normalize runs before Initialize so corrupt restored values clear the initialized
            // flag and get reseeded; a valid restored state keeps its saved position.
            state.Normalize();
            state.Initialize(id, habitat.Home);
            var go = new GameObject("Animal ground " + id);
            go.transform.SetParent(world.transform, false);
            go.AddComponent<AnimalBody2D>();
            body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0;
            body.constraints = RigidbodyConstraints2D.FreezeRotation;
            collider = go.AddComponent<PolygonCollider2D>();
            SetScale(scale);
            // Runs after Initialize, so a new animal appears at the habitat home and a restored
            // one at its saved position.
            Place(state.position);
        }
        /// <summary>
        /// Rebuilds the collider as a 12-point ellipse. At scale 1, point 3 lies at angle π/2,
        /// giving (0, .16).
        /// </summary>
        public void SetScale(float scale)
        {
            if (Mathf.Approximately(bodyScale, scale)) return;
            bodyScale = scale;
            radius = new Vector2(.29f, .16f) * scale;
            var points = new Vector2[12];
            for (int i = 0; i < points.Length; i++)
            {
                float angle = i * Mathf.PI * 2 / points.Length;
                points[i] = new Vector2(Mathf.Cos(angle) * radius.x, Mathf.Sin(angle) * radius.y);
            }
            collider.points = points;
        }
        internal void Place(Vector2 point)
        {
            // Writing state, rigidbody and transform together keeps Step's drift check from seeing
            // a false external move.
            State.position = point; body.position = point; Body.position = point;
        }
        public void Step(float dt)
        {
            // Updated before the early return, so deactivating or dying turns physics off even
            // when nothing else runs.
            body.simulated = Active && !Dead;
            if (!Active || dt <= 0f || Habitat.Navigation == null) return;
            Velocity = Vector2.zero;
            if (!GrazingTarget.HasValue) { grazingStall = 0; GrazingBlocked = false; }
            var delta = body.position - State.position;
            // A rigidbody moved by something else by more than .01 units becomes the animal's
            // logical position.
            if (delta.sqrMagnitude > 0.0001f) State.position = body.position;
            bool guided = Following;
            // If the current spot does not fit, the animal is moved to a nearby fitting spot with
            // its route and timer reset; if there is none it idles and does nothing more this
            // frame.
            if (!Habitat.Fits(State.position, radius, guided))
            {
                if (Habitat.TrySpawn(State.position, radius, out var fit, guided))
                { Place(fit); path.Clear(); State.remaining = 0; }
                else { State.activity = AnimalActivity.Idle; return; }
            }
            if (Dead) { State.activity = AnimalActivity.Dead; directThreat = false; path.Clear(); return; }
            routeRetry = Mathf.Max(0, routeRetry - dt);
            // safeFor counts seconds since the last threat, capped at 30 to match the Normalize
            // range.
            State.safeFor = Mathf.Min(30, State.safeFor + dt);
            State.remaining = Mathf.Max(0, State.remaining - dt);
            State.perception = Mathf.Max(0, State.perception - dt);
            if (State.activity == AnimalActivity.Hurt)
            { if (State.remaining <= 0) Flee(); return; }
            if (guided && IsFrightened)
            {
                State.activity = AnimalActivity.Alert;
                return;
            }
            if (guided)
            {
                if (FollowTarget is Vector2 moving)
                {
                    float owner = Vector2.Distance(moving, State.position);
                    // A positive dot product means the animal already lies on the side of the herder
                    // he walks toward next (his waypoint, else the destination), so it is ahead on
                    // the way there.
                    bool takeGuide = GuideDestination is Vector2 announced &&
                        Vector2.Dot(State.position - moving, (FollowWaypoint ?? announced) - moving) > .05f;
                    // The guide destination takes over only when the herder is within 1.5 units
                    // and either the animal is already ahead or the herder is within 1.2 units of
                    // that destination.
                    bool guideDelivered = GuideDestination is Vector2 guideTarget &&
                        owner < 1.5f && (takeGuide || Vector2.Distance(moving, guideTarget) < 1.2f);
                    var goal = guideDelivered ? GuideDestination!.Value : moving;
                    // A delivered animal walks until it is within .25 units of the guide point;
                    // otherwise it follows the herder only when not ahead of him and more than .85
                    // units away.
                    if (guideDelivered ? Vector2.Distance(State.position, goal) > .25f :
                        !takeGuide && owner > .85f)
                    {
                        // Retargets only after the route cooldown and when the goal has moved more
                        // than .6 units (.36 squared), so a walking herder does not trigger a
                        // reroute every frame.
                        if (routeRetry <= 0 && (State.destination - goal).sqrMagnitude > 0.36f)
                        { State.destination = goal; path.Clear(); }
                        State.activity = AnimalActivity.Follow;
                        Move(dt, 2.8f);
                    }
                    else State.activity = AnimalActivity.Idle;
                }
                else State.activity = AnimalActivity.Idle;
                if (Transfer != null) Transfer.Position = State.position;
                return;
            }
            // A busy animal may continue knowing that someone is near, but it
            // cannot trigger or be captured by a scripted fear beat. Fleeing,
            // hurt, dead, and natural alert states still win priority.
            if (Held && !IsFrightened) { directThreat = false; State.activity = HeldActivity; path.Clear(); return; }
            if (State.perception <= 0)
            {
                // Senses every .4 to .8 seconds instead of every frame.
                State.perception = State.Range(0.4f, 0.8f);
                Sense(); world.Perceived();
            }
            if (State.activity == AnimalActivity.Alert)
            {
                if (State.remaining <= 0)
                {
                    // When the alert pause ends, a threat newer than 1.2 seconds causes flight;
                    // otherwise normal choices resume.
                    if (State.safeFor < 1.2f) Flee(); else Choose();
                }
            }
            else if (State.activity == AnimalActivity.Run)
            {
                // A wild animal keeps running while its threat is still recent
                // and close; everything else calms down to an alert pause.
                if (State.safeFor > 3f && !(wild && State.safeFor <= 6f && (State.position - State.threat).sqrMagnitude <= 36f)) { Stay(AnimalActivity.Alert, State.Range(0.6f, 1.3f)); return; }
                if (State.remaining <= 0 || Reached) Flee();
            }
            else if (GrazingTarget is Vector2 grazing)
            {
                // A small correction may change the block while preserving the
                // forward phase, but a far correction starts this purpose fresh.
                if ((State.destination - grazing).sqrMagnitude > .001f)
                {
                    State.destination = grazing; path.Clear(); grazingStall = 0; GrazingBlocked = false;
                }
                // Managed grazing walks at .6 units per second. grazingStall adds up frames of
                // near-zero velocity, and more than 5 seconds of them sets GrazingBlocked for the
                // grazing manager.
                if (!Reached) { State.activity = AnimalActivity.Walk; Move(dt, .6f); grazingStall = Velocity.sqrMagnitude < .0001f ? grazingStall + dt : 0; GrazingBlocked = grazingStall > 5f; }
                else Stay(AnimalActivity.Graze, 1f);
                return;
            }
            else if (State.remaining <= 0 || (State.activity == AnimalActivity.Walk && Reached)) Choose();
            // Runs at 2.5 units per second, chickens walk at .85 and other species at .6.
            if (State.activity is AnimalActivity.Walk or AnimalActivity.Run) Move(dt, State.activity == AnimalActivity.Run ? 2.5f : species == "chicken" ? .85f : .6f);
        }
        // Tiny numerical leftovers should finish on schedule instead of looking
        // permanently busy or being re-targeted just before becoming idle.
        private bool Reached => (State.position - State.destination).sqrMagnitude < .0144f;
        /// <summary>
        /// Finds the nearest person strictly inside sensing range: 6 units for wild animals and
        /// 1.25 for tame ones. The initial best is that range squared (36 or 1.5625).
        /// </summary>
        private void Sense()
        {
            directThreat = false;
            // Animals look along the ground body, not the head, so approach
            // distance and logical hit distance agree for crouching characters.
            VillagerSpatialIndex2D.Query(State.position, wild ? 6f : 1.25f, people);
            float best = wild ? 36f : 1.5625f;
            Vector2 source = State.threat;
            for (int i = 0; i < people.Count; i++)
            {
                var person = people[i];
                var origin = (Vector2)person.transform.position + person.NavigationBodyOffset;
                float d = (origin - State.position).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                source = origin;
                directThreat = true;
            }
            // Tame animals only copy a running wild neighbour's threat or step 1.2 units away from
            // a seen person over 4 seconds; they never start a flight themselves here.
            if (!wild)
            {
                world.Neighbors(State.position, 3f, neighbors);
                for (int i = 0; i < neighbors.Count; i++)
                    if (neighbors[i].wild && neighbors[i].directThreat && neighbors[i].State.activity == AnimalActivity.Run)
                    { Scare(neighbors[i].State.threat); return; }
                // Peaceful alarm only reacts to a threat its owner has actually seen.
                // This steps away while resting without changing its remembered direction.
                if (directThreat && State.activity is not AnimalActivity.Walk and not AnimalActivity.Run and not AnimalActivity.Alert)
                    WalkTo(State.position + (State.position - source).normalized * 1.2f, 4f);
                return;
            }
            // A human threat is always real. Wild-to-wild alarm is a separate,
            // tiny opportunity so stale false alarms cannot cascade across camp.
            world.Neighbors(State.position, 3f, neighbors);
            // Without a seen person, a wild animal takes the threat of the first running wild
            // neighbour that saw one directly.
            if (!directThreat)
            {
                for (int i = 0; i < neighbors.Count; i++)
                    if (neighbors[i] != this && neighbors[i].wild && neighbors[i].directThreat &&
                        neighbors[i].State.activity == AnimalActivity.Run)
                    { source = neighbors[i].State.threat; break; }
            }
            // No direct, witnessed human threat and no fresh sustained wild panic:
            // this animal simply does not notice it.
            bool heard = !directThreat && (source - State.threat).sqrMagnitude > .01f;
            if (!directThreat && !heard)
                return;
            State.threat = source;
            State.safeFor = 0;
            if (State.activity is not AnimalActivity.Run and not AnimalActivity.Alert)
                Stay(AnimalActivity.Alert, State.Range(.45f, .95f));
            // Only a direct witnessed threat closes to escape range. A nearby
            // panicked herd member reacts while keeping its own distance.
            if (directThreat && best < 2.25f && State.activity == AnimalActivity.Alert) Flee();
        }
        /// <summary>
        /// Every behaviour change goes through this method, so it always drops the route and the
        /// blocked timer.
        /// </summary>
        private void Stay(AnimalActivity activity, float seconds)
        {
            State.activity = activity; State.remaining = seconds; path.Clear(); blocked = 0;
        }
        /// <summary>
        /// Always records the source and resets safeFor, but leaves an existing run or alert and
        /// its timer in place.
        /// </summary>
        public void Scare(Vector2 source)
        {
            State.threat = source; State.safeFor = 0;
            if (State.activity is not AnimalActivity.Run and not AnimalActivity.Alert)
                Stay(AnimalActivity.Alert, State.Range(.45f, .95f));
        }
        public void HitReaction(Vector2 source)
        { State.threat = source; State.safeFor = 0; Stay(AnimalActivity.Hurt, .18f); }
        /// <summary>
        /// Draws an activity: rolls below .30 graze for 3 to 8 s (idle if grazing is managed), .30
        /// to .46 rest for 5 to 12 s, .46 to .58 idle for 1 to 4 s, and the remaining 42% walk. A
        /// walk target comes from the flock centre, tame neighbours or the wild pack, and up to 7
        /// sampled points around it are tried before falling back to idling for 1 to 3 s.
        /// </summary>
        private void Choose()
        {
            float roll = State.Range(0, 1);
            if (roll < .30f) { Stay(GrazingManaged ? AnimalActivity.Idle : AnimalActivity.Graze, State.Range(3, 8)); return; }
            if (roll < .46f) { Stay(AnimalActivity.Rest, State.Range(5, 12)); return; }
            if (roll < .58f) { Stay(AnimalActivity.Idle, State.Range(1, 4)); return; }
            Vector2 target = Habitat.Home;
            // Flocks and loose herds converge toward their recent centre, but a
            // readable ring/offset keeps animals from stacking on one pixel.
            if (FlockCenter is Vector2 flock) target = Vector2.Lerp(State.position, flock, .6f);
            else if (!wild)
            {
                // Without a flock, a tame animal's target starts at its own position, so it
                // wanders locally unless it drifts toward neighbours.
                target = State.position;
                world.Neighbors(State.position, 4f, neighbors);
                Vector2 others = default; int count = 0;
                for (int i = 0; i < neighbors.Count; i++)
                {
                    if (neighbors[i] == this || neighbors[i].Habitat != Habitat || neighbors[i].Following) continue;
                    others += neighbors[i].State.position; count++;
                }
                // With 45% chance the target moves 30% of the way toward the mean of the
                // non-following animals that share its habitat.
                if (count > 0 && State.Range(0, 1) < .45f) target = Vector2.Lerp(target, others / count, .3f);
            }
            if (wild)
            {
                // A wild animal moves at most 3 units toward home per choice, and inside the
                // village it heads 5 units away from it instead.
                target = Vector2.MoveTowards(State.position, target, 3);
                if (world.InVillage(State.position)) target = State.position + world.AwayFromVillage(State.position) * 5;
                world.Neighbors(State.position, 5f, neighbors);
                Vector2 packCentre = default; int pack = 0;
                for (int i = 0; i < neighbors.Count; i++)
                {
                    if (neighbors[i] == this || !neighbors[i].wild || neighbors[i].species != species ||
                        neighbors[i].State.activity == AnimalActivity.Run) continue;
                    // Only pack mates whose homes lie within 15 units (225 squared) pull the
                    // target.
                    if ((neighbors[i].Habitat.Home - Habitat.Home).sqrMagnitude >= 225f) continue;
                    packCentre += neighbors[i].State.position; pack++;
                }
                if (pack > 0) target = Vector2.Lerp(target, packCentre / pack, .3f);
            }
            for (int attempt = 0; attempt < 7; attempt++)
                if (WalkTo(Habitat.Sample(State, target, 3f), State.Range(4, 10))) return;
            Stay(AnimalActivity.Idle, State.Range(1, 3));
        }
        private bool WalkTo(Vector2 point, float seconds)
        {
            // Refuses points outside the unguided habitat and, for wild animals, points inside the
            // village; Choose retries on false.
            if (!Habitat.Fits(point, radius, false) || (wild && world.InVillage(point))) return false;
            State.destination = point; Stay(AnimalActivity.Walk, seconds); return true;
        }
        private void Flee()
        {
            // If the threat sits on the animal, the direction is zero and falls back to the right.
            var away = (State.position - State.threat).normalized;
            if (away.sqrMagnitude < .01f) away = Vector2.right;
            Vector2 best = State.position; float score = float.NegativeInfinity;
            // A house yard or another threat can block the perfectly backward
            // route. Choose the nearest clear forward opening, still calculated
            // away from the danger, and prefer open land over returning to camp.
            for (int i = 0; i < 18; i++)
            {
                // Candidates 0 to 9 fall within 85 degrees of straight away; candidates 10 to 17
                // circle at 45-degree steps with 12 degrees of jitter (candidate 12 is near 90),
                // so a blocked backward route still finds an opening.
                float angle = (i < 10 ? State.Range(-85, 85) : (i - 10) * 45 + State.Range(-12, 12)) * Mathf.Deg2Rad;
                var direction = new Vector2(away.x*Mathf.Cos(angle)-away.y*Mathf.Sin(angle),
                    away.x*Mathf.Sin(angle)+away.y*Mathf.Cos(angle));
                var point = State.position + direction * State.Range(1.2f, 6);
                if (!Habitat.Fits(point, radius, false)) continue;
                // Wild animals are penalised for fleeing into the village.
                float value = (point - State.threat).sqrMagnitude - (wild && world.InVillage(point) ? 24 : 0);
                if (value <= score) continue;
                score = value; best = point;
            }
            // With no fitting point it stays alert briefly; the alert branch then tries Flee again
            // while the threat is recent.
            if (score == float.NegativeInfinity) { Stay(AnimalActivity.Alert, State.Range(.6f, 1.2f)); return; }
            State.destination = best; Stay(AnimalActivity.Run, State.Range(3, 5));
        }
        private void Move(float dt, float speed)
        {
            // A changed navigation version makes the current waypoints stale.
            if (pathVersion != Habitat.Navigation.NavigationVersion) path.Clear();
            if (path.Count == 0)
            {
                if (routeRetry > 0) return;
                // Routing is not per-frame. A blocked owner route drops only this
                // animal's current intent, then the normal behaviour timer picks
                // something else. Nothing on the owner becomes stuck.
                routeRetry = .5f;
                // A failed route shortens the behaviour timer to at most .8 s, so Step soon picks
                // something else.
                if (!world.Route(this, State.destination, path)) { State.remaining = Mathf.Min(State.remaining, .8f); return; }
                pathIndex = 0; pathVersion = Habitat.Navigation.NavigationVersion;
            }
            // Collapse covered and extremely short corners so a waypoint cannot
            // be selected twice and create a zero-distance wobble at the wall.
            while (pathIndex < path.Count && (path[pathIndex] - State.position).sqrMagnitude < .0064f) pathIndex++;
            // Once the waypoints run out, clearing the path makes the next call request a new
            // route after the cooldown.
            if (pathIndex == path.Count) { path.Clear(); return; }
            // The route step is at most speed times dt before flock and separation adjustments.
            var next = Vector2.MoveTowards(State.position, path[pathIndex], speed * dt);
            next = FlockStep(next, dt, speed);
            // Keep dense-camp crossings readable but deterministic: tiny footprint
            // overlap is resolved gently rather than by spatial hash scheduling.
            world.Neighbors(State.position, 1.6f, neighbors);
            Vector2 separation = default;
            for (int i = 0; i < neighbors.Count; i++)
            {
                if (neighbors[i] == this) continue;
                var delta = State.position - neighbors[i].State.position;
                // Accept the authored body/nose footprint where the two touch.
                // This snouts through a feeding cluster instead of trapping its
                // newly assigned member forever against two neighboring radii.
                var sum = radius + neighbors[i].radius;
                // Distances are divided by the summed radii, so 1 means the ellipses touch. For
                // two scale-1 animals side by side, sum.x is .58; at .58 apart the span is 1,
                // giving a push of .25.
                var sizedDelta = new Vector2(delta.x / sum.x, delta.y / sum.y);
                float span = sizedDelta.magnitude;
                if (span >= 1.25f || delta.sqrMagnitude <= .00001f) continue;
                separation += delta.normalized * (1.25f - span);
            }
            VillagerSpatialIndex2D.Query(State.position, 1.4f, people);
            for (int i = 0; i < people.Count; i++)
            {
                var delta = State.position -
                    ((Vector2)people[i].transform.position + people[i].NavigationBodyOffset);
                // People closer than about 1.18 units (1.4 squared) push the animal away by 1.2
                // minus the distance.
                if (delta.sqrMagnitude >= 1.4f || delta.sqrMagnitude <= .00001f) continue;
                separation += delta.normalized * (1.2f - delta.magnitude);
            }
            // Separation can add at most .8 units per second.
            next += Vector2.ClampMagnitude(separation, .8f) * dt;
            if (GrazingFlock != null)
                next = State.position + Vector2.ClampMagnitude(next - State.position, speed * dt);
            bool clear = Habitat.Fits(next, radius, Following) && !Habitat.BlockedByGate(next, radius);
            for (int i = 0; clear && i < neighbors.Count; i++)
            {
                if (neighbors[i] == this) continue;
                // Measure clearance against both overlapping bodies so this
                // minimal hard stop can resolve any first-frame overlap.
                var sum = radius + neighbors[i].radius;
                var current = State.position - neighbors[i].State.position;
                var candidate = next - neighbors[i].State.position;
                var currentSized = new Vector2(current.x / sum.x, current.y / sum.y);
                var candidateSized = new Vector2(candidate.x / sum.x, candidate.y / sum.y);
                float currentD = currentSized.sqrMagnitude;
                float candidateD = candidateSized.sqrMagnitude;
                // A step is refused only if it ends inside .95 of touching and closer than before;
                // moves that separate overlapping bodies stay allowed.
                if (candidateD < .95f && candidateD < currentD) clear = false;
            }
            // People are treated as ellipses of .23 by .17 added to the animal's own radius.
            var ownerRadius = radius + new Vector2(.23f, .17f);
            for (int i = 0; clear && i < people.Count; i++)
            {
                var personOrigin = (Vector2)people[i].transform.position +
                    people[i].NavigationBodyOffset;
                var current = State.position - personOrigin;
                var candidate = next - personOrigin;
                float candidateD = new Vector2(candidate.x / ownerRadius.x, candidate.y / ownerRadius.y).sqrMagnitude;
                if (candidateD < .95f && candidateD <
                    new Vector2(current.x / ownerRadius.x, current.y / ownerRadius.y).sqrMagnitude)
                    clear = false;
            }
            if (!clear) blocked += dt;
            else { Velocity = (next - State.position) / dt; blocked = (next - State.position).sqrMagnitude < .000001f ? blocked + dt : 0; Place(next); }
            // After half a second blocked, the route and timer are dropped so Step picks a new
            // intent or reroutes.
            if (blocked > .5f) { path.Clear(); State.remaining = 0; blocked = 0; }
        }
        internal void SetActive(bool value)
        { Active = value; body.simulated = value && !Dead; }
        internal void Dispose()
        { if (body != null) Object.Destroy(body.gameObject); }
    }
}
