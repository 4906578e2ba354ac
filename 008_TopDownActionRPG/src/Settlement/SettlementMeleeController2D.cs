/*
 * Runs a local melee battle inside the settlement and covers five cases: mustering militia
 * (command-only), home defence and raids, away battles, diagnostic sandboxes, and scripted scene
 * encounters. All battle data lives in CampaignSession.State.settlementMelee. Each Begin method
 * fills that state with participants, and then BuildActors turns them into RigidMeleeUnit2D
 * fighters run by a SettlementMeleeDirector. Update then either ticks the director in real time,
 * runs a preparation phase, or hands control to a SettlementTurnBattle. Synchronize copies the
 * fighters' live state back into the participant snapshots, so it must run before anything reads
 * them; Finish or Disband then commits results and tears the actors down through ClearActors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.UI;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Only one controller may sit on an object. The execution order of 160 places its Update after
    /// components with a lower order.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(160)]
    public sealed class SettlementMeleeController2D : MonoBehaviour
    {
        /// <summary>
        /// Maps participant id to fighter, using ordinal string comparison. BuildActors fills it
        /// and ClearActors empties it, so it only holds entries while actors exist.
        /// </summary>
        readonly Dictionary<string, RigidMeleeUnit2D> units = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse of units. Capture passes fighter references through it so the snapshot stores
        /// participant ids instead of objects.
        /// </summary>
        readonly Dictionary<RigidMeleeUnit2D, string> identities = [];
        /// <summary>
        /// Spots already claimed during the current placement batch. TryPosition checks spacing
        /// against every entry and appends each point it accepts, so callers clear or seed this
        /// list before placing a group.
        /// </summary>
        readonly List<Vector2> placements = [];
        /// <summary>
        /// Work queue for the flood fill in TryPosition. It is reused between calls so a new queue
        /// is not allocated each time.
        /// </summary>
        readonly Queue<int> flood = new();
        /// <summary>
        /// Navigation version that connectedCells was built for. The starting value of -1 marks
        /// that no flood fill has run yet.
        /// </summary>
        int connectedVersion = -1;
        /// <summary>
        /// Time.time before which UpdateMuster does nothing; it is pushed 0.2 s ahead on each pass.
        /// </summary>
        float nextMusterCheck;
        DynamicNavigationGrid2D grid;
        RealtimeRigVisuals visuals;
        /// <summary>
        /// Walkable cells reachable through four-way steps from the last flood origin, indexed by
        /// grid cell.
        /// </summary>
        bool[] connectedCells;
        GameObject actorRoot;
        /// <summary>
        /// Set once Start has found the grid and the rig visuals and finished PrepareRanges. Until
        /// then every Begin method refuses to start.
        /// </summary>
        bool ready;
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points at this instance, so a newer
        /// controller is left in place.
        /// </summary>
        public static SettlementMeleeController2D Active { get; private set; }
        public event Action<bool> Resolved;
        public event Action<float> BattleTicked;
        public string Status { get; private set; } = "";
        /// <summary>
        /// Read from the session on every access. Begin methods replace the whole object, so a
        /// reference cached elsewhere can go stale.
        /// </summary>
        public SettlementMeleeState State => CampaignSession.State.settlementMelee;
        public SettlementMeleeDirector Director { get; private set; }

        /// <summary>
        /// Counts living defenders holding a Formation order whose feet are within 0.2 units of
        /// their slot, since the squared limit is 0.04. For example, a defender 0.15 away gives
        /// 0.0225 and counts; one 0.25 away gives 0.0625 and does not.
        /// </summary>
        public int FormedTroops => Director?.Agents.Count(a => a.State.team == 0 && Director.Alive(a) && a.State.order == SettlementMeleeOrder.Formation && (a.State.destination - a.Fighter.Feet).sqrMagnitude <= .04f) ?? 0;
        /// <summary>
        /// Sets up the pre-battle stance: every agent stops where it stands, and defenders then
        /// march into formation ahead of the rally point, facing the enemy.
        /// </summary>
        void PlanPreparation()
        {
            // The enemy centre is the average foot position of living team-1 agents. With no
            // enemies it falls back to one unit left of the rally point, which makes the facing
            // point left.
            var allies = Director.Agents.Where(a => a.State.team == 1 && Director.Alive(a)).ToArray();
            var enemyCenter = (allies.Length > 0
                ? allies.Aggregate(Vector2.zero, (p, a) => p + a.Fighter.Feet) / allies.Length
                : State.rallyPoint + Vector2.left);
            var facing = (enemyCenter - State.rallyPoint).normalized;
            // If the enemy centre sits almost on the rally point, the direction is too short to
            // trust, so the facing falls back to left.
            if (facing.sqrMagnitude < .01f) facing = Vector2.left;
            foreach (var deployed in Director.Agents)
            {
                // The director is told before the order fields are overwritten. Every order change
                // in this controller follows the same sequence.
                Director.OrderChanged(deployed);
                deployed.State.order = SettlementMeleeOrder.Hold;
                deployed.State.destination = deployed.Fighter.Feet;
                // Enemies face the opposite way to defenders so the two sides look at each other.
                deployed.State.orderFacing = deployed.State.team == 0 ? facing : -facing;
            }
            // Sends all defenders to a formation 4 units in front of the rally point. fitTerrain
            // lets slots snap to nearby ground instead of failing the whole order.
            MoveTroops(State.rallyPoint + facing * 4, facing, null, true, true);
        }
        void TickPreparation()
        {
            // A paused clock gives a zero delta, so preparation time only counts while the game
            // runs.
            if (Time.deltaTime <= 0) return;
            State.preparationSeconds += Time.deltaTime;
            Director.Tick(Time.deltaTime, true);
            UpdateMuster();
            var housing = VillageHousingLifecycle2D.Active;
            bool villageArmed = housing == null || housing.ShelteredPopulation == housing.AlertPopulation;
            // Preparation ends on its own only when all four conditions hold: at least 2 seconds
            // have passed, at least one defender is alive, every living defender is formed, and
            // every alerted villager has reached shelter. The shelter check passes when no housing
            // lifecycle exists.
            if (State.preparationSeconds >= 2 && Count(0) > 0 && FormedTroops == Count(0) && villageArmed) CompletePreparation(false);
        }
        /// <summary>
        /// Lets the player skip preparation. Passing true starts turns at once instead of waiting
        /// for the raid proximity check.
        /// </summary>
        public void BeginPreparedBattle() { if (IsRunning && State.preparing && Count(0) > 0) CompletePreparation(true); }
        void CompletePreparation(bool immediate)
        {
            State.preparing = false;
            // Enemies held during preparation are released to engage.
            foreach (var enemy in Director.Agents.Where(a => a.State.team == 1))
            {
                Director.OrderChanged(enemy);
                enemy.State.order = SettlementMeleeOrder.Engage;
            }
            // Without immediate, turns start only if ReadyForTurns agrees. Otherwise Update keeps
            // checking each frame until it does.
            if (immediate || ReadyForTurns()) StartTurns();
        }
        /// <summary>
        /// A unit flagged to return home can never join. Otherwise it joins if it can deploy, or if
        /// it already belongs to an active command-only muster, which lets mustered troops be
        /// carried into a battle.
        /// </summary>
        public static bool CanJoinDefense(CampaignUnitState unit)
        {
            if (unit == null || unit.returnWhenReady) return false;
            return unit.CanDeploy
                || (CampaignSession.State.settlementMelee is { active: true, commandOnly: true } active && active.Owns(unit.unitId));
        }

        /// <summary>
        /// Counts only living agents of the team, and gives 0 while no director exists.
        /// </summary>
        public int Count(int team) { int n = 0; if (Director != null) foreach (var a in Director.Agents) if (a.State.team == team && Director.Alive(a)) n++; return n; }
        /// <summary>
        /// A muster never runs turn-based, even if a turn battle object exists.
        /// </summary>
        public bool IsTurnBased => IsRunning && !State.commandOnly && Turns != null;
        public SettlementTurnBattle Turns { get; private set; }
        public bool IsReady => ready;
        /// <summary>
        /// Total and longest single-slice time, in milliseconds, that PrepareRanges spent across
        /// its frame slices.
        /// </summary>
        public double RangePreparationWorkMilliseconds { get; private set; }
        public double RangePreparationPeakSliceMilliseconds { get; private set; }
        public bool IsRunning => ready && State.active;
        public static bool Owns(string id) => CampaignSession.State.settlementMelee?.Owns(id) ?? false;

        /// <summary>
        /// Only affects command-only musters. It stores where units that are still being equipped
        /// will be sent once UpdateMuster deploys them. A near-zero facing keeps the facing already
        /// stored.
        /// </summary>
        public void QueueMusterDestination(Vector2 center, Vector2 facing, bool formation)
        {
            if (!IsRunning || !State.commandOnly) return;
            State.rallyPoint = center;
            State.rallyFormation = formation;
            if (facing.sqrMagnitude > .01f) State.rallyFacing = facing.normalized;
        }
        public bool BeginMuster(out string reason)
        {
            // reason starts as busy so the early failure returns carry it without setting it
            // again.
            reason = "melee.busy";
            if (!ready) return false;
            // During a running battle that is not a raid, this only reopens the HUD.
            if (IsRunning && !State.raiding) { SettlementMeleeHud2D.Open(this); return true; }
            var companies = FindAnyObjectByType<VillageCompanyManager2D>();
            // Tries to mobilize each militia archetype up to 128 times and stops an archetype at
            // its first failure.
            foreach (var archetype in companies.RecruitDefinitions.Where(VillageMilitaryService.IsMilitiaArchetype))
                for (int i = 0; i < 128; i++)
                    if (!companies.TryMobilize(archetype, out _, out _, true)) break;
            // Eligible militia are units that are not tied to a pending expedition, not returning
            // home, not severely injured, and armed with a supported weapon. A unit already in an
            // active depot qualifies only while its depot step is before Ready.
            var militia = CampaignSession.Roster
                .Where(u => !InPendingExpedition(u) && !u.returnWhenReady && u.condition != CampaignUnitCondition.SevereInjury && SupportedWeapon(u) && (u.depot?.Active != true || u.depot.step < MilitiaDepotStep.Ready))
                .ToArray();
            if (militia.Length == 0) { reason = "troop.no_troops"; return false; }
            // During a raid, new militia are queued to join the running battle instead of starting
            // a muster.
            if (IsRunning && State.raiding)
            {
                foreach (var joining in militia.Where(u => !State.Owns(u.unitId) && !State.mobilizingUnitIds.Contains(u.unitId)))
                {
                    if (joining.training?.active == true) joining.training = null;
                    // Units not already in an active depot start a refit. UpdateMuster picks them
                    // up once they can deploy.
                    if (joining.depot?.Active != true) MilitiaDepotService.BeginRefit(joining);
                    State.mobilizingUnitIds.Add(joining.unitId);
                }
                UpdateMuster();
                SettlementMeleeHud2D.Open(this);
                CampaignSession.RecordPopulationChanged();
                reason = "";
                return true;
            }
            var logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            // Mustered troops gather 3 units below the logistics delivery point.
            var rallyPoint = logistics.DeliveryPosition + Vector2.down * 3;
            // The old state is marked inactive before being replaced by a new command-only muster
            // state.
            State.active = false;
            CampaignSession.State.settlementMelee = new SettlementMeleeState
            {
                active = true,
                commandOnly = true,
                encounterId = CampaignSession.State.AllocateRuntimeId("muster"),
                rallyPoint = rallyPoint,
                retreatPoint = rallyPoint,
                mobilizingUnitIds = militia.Select(u => u.unitId).ToList()
            };
            foreach (var joining in militia)
            {
                if (joining.training?.active == true) joining.training = null;
                if (joining.depot?.Active != true) MilitiaDepotService.BeginRefit(joining);
            }
            BuildActors();
            UpdateMuster();
            SettlementMeleeHud2D.Open(this);
            CampaignSession.RecordPopulationChanged();
            reason = ""; return true;
        }
        /// <summary>
        /// Moves mustering units into the battle once they can deploy, checking at most every 0.2
        /// seconds.
        /// </summary>
        void UpdateMuster()
        {
            // Only musters and raids take in late joiners.
            if ((!State.commandOnly && !State.raiding) || Time.time < nextMusterCheck) return;
            nextMusterCheck = Time.time + .2f;
            // Drops ids whose unit no longer exists, so the list can never hold an unresolvable
            // unit.
            State.mobilizingUnitIds.RemoveAll(id => CampaignSession.State.FindUnit(id) == null);
            var ready = State.mobilizingUnitIds.Select(CampaignSession.State.FindUnit).Where(u => u?.CanDeploy == true).ToArray();
            if (ready.Length == 0) return;
            // Synchronize runs first so existing participants' positions are current before they
            // seed the placement list.
            Synchronize();
            var housing = FindAnyObjectByType<VillageSoldierPresentationController2D>();
            placements.Clear();
            foreach (var participant in State.participants) placements.Add(participant.combat.position);
            foreach (var militia in ready)
            {
                // Each raid joiner must be registered in the battle ledger. A failure throws
                // instead of letting a unit fight off the record.
                if (State.raiding && !CampaignBattleLedger.JoinActiveRaid(CampaignSession.State, State.encounterId, militia.unitId))
                    throw new InvalidOperationException("Cannot join raid with an inconsistent resident identity.");
                // Joiners start where their village soldier proxy stands, or at the rally point
                // when there is no proxy.
                var origin = housing.TryGetProxy(militia.unitId, out var proxy) ? (Vector2)proxy.transform.position : State.rallyPoint;
                var participant = Participant(militia, 0, origin, false);
                participant.order = SettlementMeleeOrder.Hold;
                State.participants.Add(participant);
                State.mobilizingUnitIds.Remove(militia.unitId);
                militia.inLocalCombat = true;
            }
            // Count(0) still reads the old director here, so this tests whether the raid had no
            // living defenders before these joiners arrived. In that case the raid enters
            // preparation with its timer reset.
            if (State.raiding && !State.turnBased && !State.preparing && Count(0) == 0)
            {
                State.preparing = true;
                State.preparationSeconds = 0;
            }
            BuildActors();
            var musteringIds = ready.Select(u => u.unitId).ToHashSet(StringComparer.Ordinal);
            // In formation mode the whole army re-forms around the rally point. Otherwise only the
            // newly mustered units are sent there.
            MoveTroops(State.rallyPoint, State.rallyFacing, State.rallyFormation ? null : musteringIds, State.rallyFormation, false);
            if (State.preparing) PlanPreparation();
        }

        /// <summary>
        /// Validates every slot first and only then issues orders. Any slot without usable ground
        /// aborts the whole move with status melee.no_ground and leaves existing orders unchanged.
        /// </summary>
        public void MoveTroops(Vector2 center, Vector2 facing, ISet<string> selected, bool formation, bool fitTerrain = false)
        {
            if (!IsRunning || IsTurnBased) return;
            var agents = Director.Agents.Where(a => a.State.team == 0 && Director.Alive(a) && (selected == null || selected.Contains(a.State.id))).ToArray();
            if (agents.Length == 0) return;
            // A zero facing is derived from the selected troops' centroid toward the target. If
            // the target sits on the centroid, the facing falls back to right.
            if (facing.sqrMagnitude < .01f) facing = center - agents.Aggregate(Vector2.zero, (sum, a) => sum + a.Fighter.Feet) / agents.Length;
            if (facing.sqrMagnitude < .01f) facing = Vector2.right;
            facing.Normalize();
            var plan = TroopFormationPlanner.Plan(agents, center, facing, formation);
            placements.Clear();
            // Defenders outside the selection reserve their move destination if they are already
            // walking, or their feet otherwise, so new slots keep spacing from where they will end
            // up.
            foreach (var other in Director.Agents.Where(a => a.State.team == 0 && !agents.Contains(a) && Director.Alive(a)))
                placements.Add(other.State.order is SettlementMeleeOrder.Move or SettlementMeleeOrder.Formation ? other.State.destination : other.Fighter.Feet);
            var validated = new Dictionary<MeleeAgent, Vector2>();
            foreach (var pair in plan)
            {
                // preferExact keeps the planned point when it is usable. Formation slots may pack
                // closer, at 1.12 units, than loose moves, at 1.4. Accepted slots join placements,
                // so slots are also spaced from one another.
                if (!TryPosition(pair.Value, pair.Key.Fighter.Feet, out var actual, true, formation ? 1.12f : 1.4f))
                {
                    Status = "melee.no_ground"; return;
                }
                // A strict formation rejects any slot that had to move more than 0.4 units from
                // its planned point. With fitTerrain the snapped point is accepted.
                if (formation && !fitTerrain && Vector2.Distance(pair.Value, actual) > .4f) { Status = "melee.no_ground"; return; }
                validated[pair.Key] = actual;
            }
            foreach (var pair in validated)
            {
                var agent = pair.Key;
                Director.OrderChanged(agent);
                agent.State.order = formation ? SettlementMeleeOrder.Formation : SettlementMeleeOrder.Move;
                agent.State.destination = pair.Value;
                agent.State.orderFacing = facing;
            }
            Status = "";
        }
        /// <summary>
        /// A diagnostic is simply reset. A real battle is not ended at once but turned into a
        /// retreat, and Finish later returns the troops home because disbandRequested is set.
        /// </summary>
        public void Disband()
        {
            if (!IsRunning) return;
            if (State.diagnostic) { ResetDiagnostic(); return; }
            if (!State.commandOnly)
            {
                State.disbandRequested = true;
                // Units still being equipped have not joined yet, so they are sent home now.
                ReturnMilitia(State.mobilizingUnitIds);
                State.mobilizingUnitIds.Clear();
                Command(SettlementMeleeOrder.Retreat, State.retreatPoint);
                Status = "troop.disband_retreat";
                return;
            }
            Synchronize();
            // Ids are collected before the state is closed so that both participants and queued
            // units can be returned.
            var removed = State.participants.Select(p => p.unitId).Concat(State.mobilizingUnitIds).ToArray();
            foreach (var participant in State.participants)
            {
                var unit = CampaignSession.State.FindUnit(participant.unitId);
                if (unit == null) continue;
                unit.inLocalCombat = false;
                unit.villagePositionValid = true;
                // Each unit keeps the spot where it stood in the muster as its village position.
                unit.villageX = participant.combat.position.x; unit.villageY = participant.combat.position.y;
            }
            State.active = false; State.resolved = true;
            ClearActors();
            FindAnyObjectByType<VillageSoldierPresentationController2D>()?.SynchronizeNow();
            ReturnMilitia(removed);
            CampaignSession.RecordPopulationChanged();
            Status = "troop.disbanded";
        }

        /// <summary>
        /// Closes a muster like Disband does, but does not mark it resolved and does not send
        /// militia home, so the units stay in service for the expedition.
        /// </summary>
        internal void DepartExpedition()
        {
            Synchronize();
            foreach (var participant in State.participants)
            {
                var unit = CampaignSession.State.FindUnit(participant.unitId);
                if (unit == null) continue;
                unit.inLocalCombat = false;
                unit.villagePositionValid = true;
                unit.villageX = participant.combat.position.x;
                unit.villageY = participant.combat.position.y;
            }
            State.active = false;
            ClearActors();
            FindAnyObjectByType<VillageSoldierPresentationController2D>()?.SynchronizeNow();
        }

        void ReturnMilitia(IEnumerable<string> ids)
        {
            // Duplicate ids are processed once. Ids of missing units and of residents not in
            // militia service are skipped.
            foreach (var id in ids.Distinct())
            {
                var militia = CampaignSession.State.FindUnit(id);
                if (militia == null) continue;
                var resident = VillagePopulation.Find(militia.residentId);
                if (resident == null || resident.population.service != ResidentServiceState.Militia) continue;
                militia.returnWhenReady = true;
                MilitiaDepotService.TryPendingReturn(militia);
            }
        }

        void Awake() => Active = this;
        IEnumerator Start()
        {
            // Waits until the saved settlement state has been restored. A missing coordinator
            // skips the wait.
            var coordinator = GetComponent<SettlementStateCoordinator>();
            while (coordinator != null && !coordinator.HasRestored) yield return null;
            // One extra frame passes before scene objects are looked up.
            yield return null;
            grid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            visuals = ArtResources.Load<RealtimeRigVisuals>("Characters/RealtimeRigVisuals");
            if (grid != null && visuals != null) yield return PrepareRanges();
            // The controller becomes ready only with both the grid and the visuals present. A
            // saved battle that was still active is then rebuilt, and a diagnostic one freezes the
            // settlement clock again.
            ready = grid != null && visuals != null;
            if (ready && State.active)
            {
                if (State.diagnostic) FindAnyObjectByType<SettlementClock2D>()?.SetTimeScale(0);
                BuildActors();
                SettlementMeleeHud2D.Open(this);
            }
        }
        /// <summary>
        /// Calls DirectionalDistanceBand for 3 weapon styles, 2 facings and 16 directions in steps
        /// of 22.5 degrees, which is 96 calls in all, and discards each result. Once a slice runs
        /// past 2 ms it yields a frame. For example, a slice that reaches 2.3 ms adds 2.3 to the
        /// total, raises the peak to 2.3, and the work resumes next frame.
        /// </summary>
        IEnumerator PrepareRanges()
        {
            var slice = Stopwatch.StartNew();
            for (int style = 0; style < 3; style++)
                for (int facing = -1; facing <= 1; facing += 2)
                    for (int angle = 0; angle < 16; angle++)
                    {
                        RigidMeleeEnvelope.DirectionalDistanceBand((RigidWeaponStyle)style, RigidMeleeMotion.Rotate(Vector2.right, angle * 22.5f), facing);
                        if (slice.Elapsed.TotalMilliseconds >= 2)
                        {
                            slice.Stop(); RangePreparationWorkMilliseconds += slice.Elapsed.TotalMilliseconds;
                            RangePreparationPeakSliceMilliseconds = Math.Max(RangePreparationPeakSliceMilliseconds, slice.Elapsed.TotalMilliseconds);
                            yield return null; slice.Restart();
                        }
                    }
            // The final partial slice is counted as well.
            slice.Stop();
            RangePreparationWorkMilliseconds += slice.Elapsed.TotalMilliseconds;
            RangePreparationPeakSliceMilliseconds = Math.Max(RangePreparationPeakSliceMilliseconds, slice.Elapsed.TotalMilliseconds);
        }
        /// <summary>
        /// Disposes the turn battle so it does not outlive the controller.
        /// </summary>
        void OnDestroy() { Turns?.Dispose(); Turns = null; if (Active == this) Active = null; }
        void Update()
        {
            if (!IsRunning || Director == null) return;
            // Preparation replaces normal ticking entirely.
            if (State.preparing) { TickPreparation(); return; }
            if (Turns == null && ReadyForTurns()) StartTurns();
            if (Turns != null)
            {
                // A turn battle left over after the state became command-only is discarded along
                // with its saved turn data.
                if (State.commandOnly)
                {
                    Turns.Dispose(); Turns = null; State.turnBased = false; State.turns = null;
                }
                else { Turns.Tick(Time.unscaledDeltaTime); return; }
            }
            if (Time.deltaTime <= 0) return;
            Director.Tick(Time.deltaTime);
            BattleTicked?.Invoke(Time.deltaTime);
            UpdateMuster();
            // A muster never resolves by itself.
            if (State.commandOnly) return;
            if (Count(1) == 0)
            {
                // Once the current wave is dead, a later queued wave is advanced to before victory
                // is considered.
                if (State.participants.Any(p => p.team == 1 && p.wave > State.wave)) { State.wave++; return; }
                // Clearing all enemies counts as a victory, unless this is a raid in which goods
                // were lost.
                Finish(!State.raiding || State.raidGoodsLost == 0);
            }
            else
            {
                // A home battle is lost when no defenders remain. A raid keeps running without
                // defenders, since militia may still muster into it.
                if (!State.raiding && Count(0) == 0) Finish(false);
            }
        }
        void StartTurns()
        {
            // After creating the turn battle, frames the camera on the bounding box of all living
            // agents, padded by 3 units.
            Turns = new SettlementTurnBattle(this, grid);
            var commander = FindAnyObjectByType<CommanderController2D>();
            var camera = Camera.main;
            if (commander != null && camera != null)
            {
                var living = Director.Agents.Where(Director.Alive).ToArray();
                if (living.Length > 0)
                {
                    var min = living[0].Fighter.Feet; var max = min;
                    foreach (var agent in living) { min = Vector2.Min(min, agent.Fighter.Feet); max = Vector2.Max(max, agent.Fighter.Feet); }
                    var width = max.x - min.x + 3; var height = max.y - min.y + 3;
                    // Example: agents spanning 10 by 4 on a 16:9 screen give a width of 13 and a
                    // height of 7. That yields 7/1.15 ≈ 6.09 against 13/(1.78·1.6) ≈ 4.57, so zoom
                    // is ≈ 6.09 and the view centre drops by 0.15·zoom ≈ 0.91.
                    var zoom = Mathf.Max(4, height / 1.15f, width / (camera.aspect * 1.6f));
                    commander.SetCamera((min + max) * .5f - Vector2.up * zoom * .15f, commander.Zoom * zoom / camera.orthographicSize);
                }
            }
        }
        bool ReadyForTurns()
        {
            // Musters and preparation phases never use turns.
            if (State.commandOnly || State.preparing) return false;
            // A raid with no saved turn state goes turn-based only once some living defender is
            // within 3.5 build cells of a living enemy. With the fallback cell size of 1, that
            // range is 3.5 units, compared as 12.25 squared.
            if (State.raiding && (!State.turnBased || State.turns == null))
            {
                float cell = FindAnyObjectByType<SettlementBuildGrid2D>()?.CellSize ?? 1;
                float readyRange = 3.5f * cell;
                foreach (var attacker in Director.Agents)
                { if (attacker.State.team != 0 || !Director.Alive(attacker)) continue; foreach (var defender in Director.Agents) if (defender.State.team == 1 && Director.Alive(defender) && (attacker.Fighter.Feet - defender.Fighter.Feet).sqrMagnitude <= readyRange * readyRange) return true; }
                return false;
            }
            // Every other case, including a raid restored with turn data, may start turns at once.
            return true;
        }
        public void NextTurnRound() => Turns?.NextRound();
        public void ToggleTurnAutomatic() => Turns?.ToggleAutomatic();
        public void ToggleTurnPause() => Turns?.TogglePause();
        internal void AdvanceTurnRaid()
        {
            // Each call passes 4 seconds to BattleTicked listeners, but only during a raid.
            if (State.raiding) BattleTicked?.Invoke(4);
        }

        internal void TurnRoundEnded(int winner, bool continuous = false, float speed = 1)
        {
            // If enemies win a raid with no defenders left, the raid drops back to real time
            // instead of ending, and listeners get a zero tick. Any other enemy win ends the
            // battle as a loss.
            if (winner == 1) { if (State.raiding && Count(0) == 0) { Synchronize(); Turns.Dispose(); Turns = null; State.turns = null; State.turnBased = false; BattleTicked?.Invoke(0); } else Finish(false); return; }
            // When a later wave is queued, the turn battle is rebuilt for it. Newly deployed
            // actors are shown, and the previous speed and automatic mode are restored.
            if (State.participants.Any(p => p.team == 1 && p.wave > State.wave))
            {
                Synchronize(); Turns.Dispose(); Turns = null; State.turns = null; State.wave++;
                foreach (var agent in Director.Agents) agent.Fighter.gameObject.SetActive(Director.Deployed(agent));
                StartTurns(); Turns.Speed = speed; if (continuous) Turns.ToggleAutomatic();
            }
            else Finish(winner == 0 && (!State.raiding || State.raidGoodsLost == 0));
        }
        public bool BeginDiagnostic(Vector2 center, Vector2 direction, out string reason, int perTeam = 10)
        {
            reason = "";
            // Runs only when idle, and only in automated test sessions or the visual sandbox.
            if (!ready || State.active) { reason = "melee.busy"; return false; }
            if (!CampaignSaveController.IsAutomatedTestSession && !VisualSandbox2D.Enabled) { reason = "melee.diagnostic_only"; return false; }
            direction = direction.sqrMagnitude > .1f ? direction.normalized : Vector2.right;
            // The nearest walkable cell within 24 of the centre is required. Its centre, stored in
            // facing, is the connectivity anchor that every TryPosition call below uses.
            int origin = grid.FindNearestWalkableIndex(center, 24); if (origin < 0) { reason = "melee.no_ground"; return false; }
            var facing = grid.GetCellCenter(origin);
            var diagnostic = new SettlementMeleeState { active = true, diagnostic = true, encounterId = "diagnostic", rallyPoint = center, retreatPoint = center - direction * 8, previousClockScale = FindAnyObjectByType<SettlementClock2D>()?.InternalTimeScale ?? 1 };
            placements.Clear(); perTeam = Mathf.Clamp(perTeam, 1, 20);
            // Each team has a front line of perLine = ceil(perTeam/2) units and a back line of
            // spears. For example, perTeam 10 gives 5 per line, with lateral offsets from -2.2 to
            // 2.2 in steps of 1.1.
            int perLine = Mathf.Max(1, (perTeam + 1) / 2);
            for (int facingSide = 0; facingSide < 2; facingSide++) for (int i = 0; i < perTeam; i++)
            {
                // Front-line units alternate between sword-and-shield on even indices and
                // two-handed swords on odd ones. Indices from perLine upward carry spears.
                var style = i >= perLine ? RigidWeaponStyle.Spear : (i & 1) == 0 ? RigidWeaponStyle.SwordShield : RigidWeaponStyle.TwoHandSword;
                var forward = facingSide == 0 ? direction : -direction; var lateral = new Vector2(-forward.y, forward.x);
                if (!TryPosition(center - forward * (i >= perLine ? 5 : 4) + lateral * ((i % perLine - (perLine - 1) * 0.5f) * 1.1f), facing, out var point))
                { reason = "melee.no_ground"; return false; }
                var visual = DiagnosticVisual("diagnostic_" + facingSide + "_" + i, style);
                diagnostic.participants.Add(Participant(visual, facingSide, point, true));
            }
            // The new state becomes live only after every unit was placed. The clock is then
            // frozen, and its previous scale was saved above.
            Status = ""; CampaignSession.State.settlementMelee = diagnostic;
            FindAnyObjectByType<SettlementClock2D>()?.SetTimeScale(0);
            BuildActors(); SettlementMeleeHud2D.Open(this); return true;
        }
        public bool BeginDefense(IEnumerable<string> unitIds, int enemies, Vector2 enemyOrigin, out string reason, bool fromSiege = false, IReadOnlyList<SettlementEnemyDeployment> deployment = null, bool raiding = false, string encounterId = null, Vector2? stagingPoint = null)
        {
            reason = "";
            // A defence can start when idle or by taking over a command-only muster, but not while
            // another battle runs.
            if (!ready || (State.active && !State.commandOnly)) { reason = "melee.busy"; return false; }
            // A battle with an encounter id is an away battle. That id must match the pending
            // expedition.
            if (encounterId != null
                && CampaignSession.State.pendingExpedition?.expeditionId != encounterId)
            { reason = "melee.busy"; return false; }
            // A home defence waits while units from the muster are still being equipped.
            if (!raiding && State.active && State.commandOnly && State.mobilizingUnitIds.Count > 0)
            { reason = "troop.equipping"; return false; }
            // Duplicate ids are dropped. Units in a pending expedition are excluded unless this is
            // that expedition's away battle.
            var requested = unitIds.Distinct(StringComparer.Ordinal).Select(id => CampaignSession.State.FindUnit(id))
                .Where(u => u != null && CanJoinDefense(u)
                    && (encounterId != null || !InPendingExpedition(u)))
                .ToArray();
            var units = requested.Where(SupportedWeapon).ToArray();
            // A non-raid battle with no usable defenders fails. The reason is an unsupported
            // weapon if any requested unit holds a main-hand item, and no defenders otherwise. A
            // raid proceeds even with zero defenders.
            if (units.Length == 0 && !raiding) { reason = requested.Any(u => !string.IsNullOrEmpty(u.equipment?.GetItemId(CampaignEquipmentSlot.MainHand))) ? "melee.unsupported_weapon" : "melee.no_defenders"; return false; }
            Status = requested.Length > units.Length ? "melee.unsupported_weapon" : "";
            var logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            var rallyPoint = logistics != null ? logistics.DeliveryPosition : (Vector2)transform.position;
            if (stagingPoint != null) rallyPoint = stagingPoint.Value;
            // Home battles with at least one defender start in preparation. The encounter id is
            // the expedition's id, the siege's id, or a freshly allocated one.
            var pending = new SettlementMeleeState { active = true, raiding = raiding, fromSiege = fromSiege, rallyPoint = rallyPoint, retreatPoint = rallyPoint, preparing = encounterId == null && units.Length != 0, awayBattle = encounterId != null, encounterId = encounterId ?? (fromSiege ? CampaignSession.State.siege.encounterId : CampaignSession.State.AllocateRuntimeId("local_battle")) };
            if (State.active && State.commandOnly)
            {
                Synchronize();
                // Units still being equipped in the muster are carried over so they can join
                // later.
                pending.mobilizingUnitIds = State.mobilizingUnitIds.ToList();
            }
            placements.Clear();
            var housing = FindAnyObjectByType<VillageSoldierPresentationController2D>();
            foreach (var unit in units)
            {
                // In a home battle, a defender already in the muster keeps its existing
                // participant, snapshot included, instead of being placed again.
                var existing = !pending.awayBattle && State.active && State.commandOnly ? State.participants.FirstOrDefault(p => p.unitId == unit.unitId) : null;
                if (existing != null) { pending.participants.Add(existing); continue; }
                var origin = housing != null && housing.TryGetProxy(unit.unitId, out var proxy) ? (Vector2)proxy.transform.position : rallyPoint;
                if (!TryPosition(origin, rallyPoint, out var point)) { reason = "melee.no_ground"; return false; }
                pending.participants.Add(Participant(unit, 0, point, false));
            }
            // The enemy count is the deployment size or the enemies argument, clamped to between 1
            // and 64.
            for (int i = 0; i < Mathf.Clamp(deployment?.Count ?? enemies, 1, 64); i++)
            {
                var wave = deployment != null ? deployment[i] : null;
                // Wave-1 enemies, and odd-indexed enemies of later waves, enter from the grid's
                // right edge at the origin's height. All others start at enemyOrigin.
                var facingOrigin = wave != null && (wave.Wave == 1 || (wave.Wave >= 2 && i % 2 == 1)) ? new Vector2(grid.WorldBounds.xMax - 1, enemyOrigin.y) : enemyOrigin;
                // Enemies fill columns of 5 rows spaced 1.1 apart, each new column 0.8 further
                // right. For example, index 7 lands in row 0 of column 1, which is 0.8 right of
                // the origin.
                var enemyPoint = facingOrigin + Vector2.up * ((i % 5) - 2) * 1.1f + Vector2.right * (i / 5) * .8f;
                if (!TryPosition(enemyPoint, rallyPoint, out var point)) { reason = "melee.no_ground"; return false; }
                var visual = DiagnosticVisual(pending.encounterId + "_enemy_" + i, wave?.Style ?? (i % 3 == 2 ? RigidWeaponStyle.Spear : RigidWeaponStyle.SwordShield));
                var participant = Participant(visual, 1, point, true);
                participant.wave = wave?.Wave ?? 0;
                participant.experienceReward = wave?.Experience ?? 5;
                // Stats are copied first from the source prefab's components and then overridden
                // by any positive values set on the wave itself.
                if (wave?.Source != null)
                {
                    participant.maximumHealth = wave.Source.GetComponent<Health2D>()?.Maximum ?? participant.maximumHealth;
                    participant.speed = wave.Source.GetComponent<UnitMotor2D>()?.MaximumSpeed ?? participant.speed;
                    float sourceDamage = wave.Source.GetComponent<AttackRunner2D>()?.BaseDamage(0) ?? 0;
                    if (sourceDamage > 0) participant.damage = sourceDamage;
                }
                if (wave != null)
                {
                    if (wave.MaximumHealth > 0) participant.maximumHealth = wave.MaximumHealth;
                    if (wave.Speed > 0) participant.speed = wave.Speed;
                    if (wave.Damage > 0) participant.damage = wave.Damage;
                }
                pending.participants.Add(participant);
            }
            // All session changes are grouped in one change batch. Every failure path returns
            // before this point, so a refused battle leaves the session untouched.
            CampaignSession.BeginChangeBatch();
            try
            {
                // Muster participants not chosen for the battle leave combat and keep their muster
                // position as their village spot.
                if (State.active && State.commandOnly)
                    foreach (var dropped in State.participants.Where(p => !units.Any(u => u.unitId == p.unitId)))
                    {
                        var released = CampaignSession.State.FindUnit(dropped.unitId);
                        if (released == null) continue;
                        released.inLocalCombat = false;
                        released.villagePositionValid = true;
                        released.villageX = dropped.combat.position.x; released.villageY = dropped.combat.position.y;
                    }
                CampaignSession.State.settlementMelee = pending;
                foreach (var dispatched in units) dispatched.inLocalCombat = true;
                CampaignBattleLedger.Begin(CampaignSession.State, pending.encounterId, units.Select(u => u.unitId), null, pending.awayBattle ? "expedition:" + CampaignSession.State.pendingExpedition.campId : "settlement");
                // The fighting roster is sealed in the ledger right after the battle begins.
                CampaignBattleLedger.SealParticipants(CampaignSession.State, pending.encounterId, units.Select(u => u.unitId));
                BuildActors();
                if (pending.preparing) PlanPreparation();
                VillageHousingLifecycle2D.Active?.RefreshCombatShelter();
                CampaignSession.RecordPopulationChanged();
            }
            finally { CampaignSession.EndChangeBatch(); }
            SettlementMeleeHud2D.Open(this); return true;
        }
        /// <summary>
        /// Builds a participant from a campaign unit. Local participants are generated units: they
        /// carry an empty unitId and keep the unit object as their visual identity.
        /// </summary>
        SettlementMeleeParticipant Participant(CampaignUnitState unit, int team, Vector2 point, bool local)
        {
            var definition = CampaignSession.GetUnitDefinition(unit.archetypeId);
            var prefab = definition?.CombatPrefab;
            // The weapon style comes from equipment: a basic spear gives Spear, otherwise a shield
            // gives SwordShield, otherwise TwoHandSword.
            var style = CampaignEquipmentService.HasRequiredEquipment(unit, "equipment_spear_basic") ? RigidWeaponStyle.Spear
                : CampaignEquipmentService.HasShield(unit) ? RigidWeaponStyle.SwordShield : RigidWeaponStyle.TwoHandSword;
            var attacks = prefab != null ? prefab.GetComponent<AttackRunner2D>() : null;
            // Damage comes from the first unlocked attack when the combat prefab gives it a
            // positive value, and from the style's default damage otherwise.
            int attackIndex = definition?.GetUnlockedAttackIndices(unit.level).FirstOrDefault() ?? 0;
            return new SettlementMeleeParticipant
            {
                id = unit.unitId, unitId = local ? "" : unit.unitId, visual = local ? unit : null,
                team = team, style = style, order = SettlementMeleeOrder.Engage,
                maximumHealth = prefab != null ? prefab.GetComponent<Health2D>()?.Maximum ?? 100 : 100,
                speed = prefab != null ? prefab.GetComponent<UnitMotor2D>()?.MaximumSpeed ?? 2.35f : 2.35f,
                damage = attacks != null && attacks.BaseDamage(attackIndex) > 0 ? attacks.BaseDamage(attackIndex) : RigidMeleeMotion.Damage(style),
                armorMultiplier = CampaignEquipmentService.ResolveDamageTakenMultiplier(unit),
                combat = new RigidMeleeSnapshot { position = point, health = local ? 1 : CampaignSession.GetDeploymentHealth(unit), facing = team == 0 ? 1 : -1, aim = team == 0 ? Vector2.right : Vector2.left, committedAim = team == 0 ? Vector2.right : Vector2.left, shieldEquipped = CampaignEquipmentService.HasShield(unit), deathAge = -1, attackWait = .25f }
            };
        }
        /// <summary>
        /// Builds a throwaway unit whose equipment makes Participant pick the requested style
        /// again: the spear item gives Spear, sword plus shield gives SwordShield, and sword alone
        /// gives TwoHandSword.
        /// </summary>
        public static CampaignUnitState DiagnosticVisual(string id, RigidWeaponStyle style)
        {
            var visual = new CampaignUnitState(id, style == RigidWeaponStyle.Spear ? "ally_spear_militia" : "ally_soldier", id, 1, 0) { equipment = new CampaignUnitEquipmentState() };
            visual.equipment.slots.Add(new CampaignEquipmentSlotState { slot = CampaignEquipmentSlot.MainHand, itemId = style == RigidWeaponStyle.Spear ? "equipment_spear_basic" : "equipment_sword_basic" });
            if (style == RigidWeaponStyle.SwordShield)
                visual.equipment.slots.Add(new CampaignEquipmentSlotState { slot = CampaignEquipmentSlot.OffHand, itemId = "equipment_shield_iron" });
            return visual;
        }
        public static bool SupportedWeapon(CampaignUnitState unit) => CampaignEquipmentService.WeaponArtKey(unit?.equipment?.GetItemId(CampaignEquipmentSlot.MainHand)) != null;
        /// <summary>
        /// Finds a walkable spot near desired that connects to connectedTo and keeps minimumSpacing
        /// from every entry in placements. The chosen spot is recorded in placements. On failure it
        /// returns false and leaves result as desired.
        /// </summary>
        public bool TryPosition(Vector2 desired, Vector2 connectedTo, out Vector2 result, bool preferExact = false, float minimumSpacing = 1.6f)
        {
            result = desired; if (grid == null) return false;
            int connectedOrigin = grid.FindNearestWalkableIndex(connectedTo, 12); if (connectedOrigin < 0) return false;
            // The flood fill is rebuilt when the grid size or navigation version changes, or when
            // the anchor lies outside the cached region. An anchor in a separate walkable pocket
            // therefore forces a new fill.
            if (connectedCells == null || connectedCells.Length != grid.CellCount || connectedVersion != grid.NavigationVersion || !connectedCells[connectedOrigin])
            {
                connectedCells = new bool[grid.CellCount]; connectedVersion = grid.NavigationVersion; flood.Clear(); flood.Enqueue(connectedOrigin); connectedCells[connectedOrigin] = true;
                while (flood.Count > 0)
                {
                    int cell = flood.Dequeue(); grid.GetCoordinates(cell, out int cx, out int cy);
                    void addAt(int x, int y) { if (grid.TryCoordinatesToIndex(x, y, out int n) && !connectedCells[n] && grid.IsWalkable(n)) { connectedCells[n] = true; flood.Enqueue(n); } }
                    addAt(cx - 1, cy); addAt(cx + 1, cy); addAt(cx, cy - 1); addAt(cx, cy + 1);
                }
            }
            // Positions are feet, so cell and route checks look 0.06 units higher, the same offset
            // the navigation agents are configured with.
            bool acceptable(Vector2 point) => placements.All(other => RigidMeleeFootprint.Spacing(point - other) >= minimumSpacing) && HaulRouting.CanReach(grid, connectedTo, point + Vector2.up * .06f);
            // With preferExact, desired is kept unchanged if its cell is connected and the point
            // passes the spacing and route checks.
            if (preferExact && grid.TryWorldToIndex(desired + Vector2.up * .06f, out int exactCell) && connectedCells[exactCell] && acceptable(desired)) { result = desired; placements.Add(result); return true; }
            int origin = grid.FindNearestWalkableIndex(desired + Vector2.up * .06f, 12); if (origin < 0) return false; grid.GetCoordinates(origin, out int x0, out int y0);
            // Otherwise it searches square rings of radius 0 to 15 cells around the walkable cell
            // nearest desired, only checking cells on each ring's edge. The first acceptable cell
            // wins, scanning rows upward.
            for (int radius = 0; radius < 16; radius++)
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != radius || !grid.TryCoordinatesToIndex(x0 + dx, y0 + dy, out int index) || !connectedCells[index]) continue;
                        // The 0.06 subtraction puts the feet on the spot whose lookup point is the
                        // cell centre.
                        var point = grid.GetCellCenter(index) - Vector2.up * .06f; if (!acceptable(point)) continue;
                        result = point; placements.Add(point); return true;
                    }
            return false;
        }
        void BuildActors()
        {
            // Always rebuilds from scratch, so calling it again discards any live fighters. Their
            // state should be synchronized into the snapshots first.
            ClearActors(); actorRoot = new GameObject("Settlement melee participants"); actorRoot.transform.SetParent(transform, false);
            Director = new SettlementMeleeDirector(grid, State);
            foreach (var participant in State.participants)
            {
                var campaign = string.IsNullOrEmpty(participant.unitId) ? participant.visual : CampaignSession.State.FindUnit(participant.unitId);
                // Resident participants resolve through the session, and generated ones use their
                // visual. Each participant must resolve to some unit.
                if (campaign == null) throw new InvalidOperationException("Missing combat participant identity.");
                var go = new GameObject("Combat " + participant.id); go.transform.SetParent(actorRoot.transform, false); go.transform.position = participant.combat.position;
                // Only sword-and-shield fighters get a shield collision shape.
                var fighter = go.AddComponent<RigidMeleeUnit2D>(); fighter.Initialize(participant.style, participant.team, participant.style == RigidWeaponStyle.SwordShield ? new RigidShieldShape(visuals.issuedShield) : null, true);
                fighter.ConfigureStats(participant.maximumHealth, participant.speed, participant.damage, participant.armorMultiplier);
                var navigation = go.AddComponent<VillagerNavigationAgent2D>(); navigation.SolidPeers = true; navigation.Configure(fighter.Motor, grid, .06f);
                var sprite = go.AddComponent<SpriteRenderer>(); sprite.sortingLayerName = "Default"; sprite.color = participant.team == 0 ? Color.white : new Color(1, .72f, .68f); go.AddComponent<UnitFacing2D>();
                go.AddComponent<TopDownSpriteSorter>().Configure(sprite); go.AddComponent<RealtimeSoldierRig2D>().Configure(campaign);
                // A world health bar is added only when the unit archetype's combat prefab defines
                // one with a style.
                var defaultHealthBar = CampaignSession.GetUnitDefinition(campaign.archetypeId)?.CombatPrefab?.GetComponent<WorldUnitHealthBar2D>();
                if (defaultHealthBar != null && defaultHealthBar.Style != null)
                {
                    var healthBar = go.AddComponent<WorldUnitHealthBar2D>();
                    healthBar.Configure(defaultHealthBar.Style);
                }
                units.Add(participant.id, fighter); identities.Add(fighter, participant.id); Director.Add(participant, fighter, navigation);
            }
            // Snapshots are restored only after every fighter exists, because Restore resolves id
            // references through FindUnit.
            foreach (var participant in State.participants) units[participant.id].Restore(participant.combat, FindUnit);
            // Agents the director does not count as deployed, such as later waves, stay inactive
            // until their wave comes.
            foreach (var deployed in Director.Agents) deployed.Fighter.gameObject.SetActive(Director.Deployed(deployed));
            FindAnyObjectByType<VillageSoldierPresentationController2D>()?.SynchronizeNow();
            // Physics transforms are synced at once so the new colliders match their positions
            // within this frame.
            Physics2D.SyncTransforms();
            if (ReadyForTurns()) StartTurns();
        }
        public RigidMeleeUnit2D FindUnit(string id) => !string.IsNullOrEmpty(id) && units.TryGetValue(id, out var fighter) ? fighter : null;
        /// <summary>
        /// Writes each fighter's live state into its participant snapshot, with fighter references
        /// stored as participant ids. The turn battle synchronizes first, and its canonical data is
        /// then captured per participant.
        /// </summary>
        public void Synchronize()
        {
            if (!IsRunning || Director == null) return;
            Turns?.Synchronize();
            foreach (var participant in State.participants)
            {
                participant.combat = units[participant.id].Capture(f => f != null && identities.TryGetValue(f, out string participantId) ? participantId : null);
                Turns?.CaptureCanonical(participant);
            }
        }
        public void Command(SettlementMeleeOrder order, Vector2 destination, ISet<string> selected = null)
        {
            if (!IsRunning) return;
            // During turns or preparation, the only order accepted is retreat or withdraw, and it
            // ends the battle as a loss. All other orders are ignored.
            if (IsTurnBased || State.preparing) { if (order is SettlementMeleeOrder.Retreat or SettlementMeleeOrder.Withdraw) Finish(false); return; }
            if (order is SettlementMeleeOrder.Move or SettlementMeleeOrder.Formation)
            { MoveTroops(destination, Vector2.zero, selected, order == SettlementMeleeOrder.Formation); return; }
            foreach (var agent in Director.Agents.Where(a => a.State.team == 0 && Director.Alive(a) && (selected == null || selected.Contains(a.State.id))))
            {
                Director.OrderChanged(agent);
                agent.State.order = order; agent.State.orderFacing = agent.Fighter.AttackDirection;
                if (order is SettlementMeleeOrder.Retreat or SettlementMeleeOrder.Withdraw)
                {
                    // Retreating agents spread 0.8 units to the right per ordinal from the retreat
                    // point, so ordinal 3 targets 2.4 right, snapped to a walkable cell within 8.
                    // With no such cell they stay where they are.
                    int cell = grid.FindNearestWalkableIndex(State.retreatPoint + Vector2.right * agent.Ordinal * .8f, 8);
                    agent.State.destination = cell >= 0 ? grid.GetCellCenter(cell) - Vector2.up * .06f : agent.Fighter.Feet;
                }
            }
        }
        public void ResetDiagnostic()
        {
            if (!State.diagnostic) return;
            State.active = false; State.resolved = true;
            // Restores the clock scale saved when the diagnostic began.
            FindAnyObjectByType<SettlementClock2D>()?.SetTimeScale(State.previousClockScale);
            ClearActors(); Status = "melee.diagnostic_finished";
        }
        /// <summary>
        /// Commits and tears down a battle. If the campaign rejects the result, it returns early
        /// with the battle still active and status set to melee.result_rejected.
        /// </summary>
        void Finish(bool victory)
        {
            // Raids send listeners a final zero tick.
            if (State.raiding) BattleTicked?.Invoke(0);
            Synchronize(); var state = State;
            // Diagnostics and encounters whose result belongs to someone else skip the campaign
            // commit.
            if (!state.diagnostic && !state.externalResultOwner)
            {
                // Persist the battlefield result for the defending side.
                var reports = state.participants.Where(p => p.team == 0).Select(p => new ExpeditionUnitReport(p.unitId, p.combat.health > 0, p.combat.health)).ToArray();
                // Only home battles write positions back. Away battles leave village positions
                // unchanged.
                foreach (var participant in state.participants.Where(p => p.team == 0 && !state.awayBattle))
                {
                    var unit = CampaignSession.State.FindUnit(participant.unitId);
                    unit.villagePositionValid = true;
                    unit.villageX = participant.combat.position.x;
                    unit.villageY = participant.combat.position.y;
                }
                // Experience is the sum of the rewards of dead enemies. For example, three dead
                // enemies at the default reward of 5 give 15.
                int experience = state.participants.Where(p => p.team == 1 && p.combat.health <= 0).Sum(p => p.experienceReward);
                if (!(state.fromSiege ? CampaignSession.CommitSiegeResult(victory, 0, 0, reports, experience, state.encounterId)
                    : CampaignSession.CommitLocalMeleeResult(state.encounterId, reports, victory, experience)))
                { Status = "melee.result_rejected"; return; }
            }
            state.active = false; state.resolved = true; state.victory = victory; state.preparing = false;
            if (state.diagnostic) FindAnyObjectByType<SettlementClock2D>()?.SetTimeScale(state.previousClockScale);
            foreach (var unit in CampaignSession.Roster)
                if (state.participants.Any(p => p.unitId == unit.unitId)) unit.inLocalCombat = false;
            ClearActors(); FindAnyObjectByType<VillageSoldierPresentationController2D>()?.SynchronizeNow();
            VillageHousingLifecycle2D.Active?.RefreshCombatShelter();
            CampaignSession.RecordPopulationChanged();
            Status = victory ? "melee.victory" : "melee.withdrawn"; Resolved?.Invoke(victory);
            // Raids and disbanded battles send every participant and every queued unit home
            // afterwards.
            if (state.raiding || state.disbandRequested)
                ReturnMilitia(state.participants.Select(p => p.unitId).Concat(state.mobilizingUnitIds));
        }
        void ClearActors()
        {
            Turns?.Dispose(); Turns = null;
            // Destroy takes effect at the end of the frame, so the root is deactivated first to
            // take the fighters out of play at once.
            if (actorRoot != null) { actorRoot.SetActive(false); Destroy(actorRoot); } units.Clear(); identities.Clear(); Director = null;
        }

        /// <summary>
        /// Starts a battle from ready-made participants. It throws when not ready or when a battle
        /// is already active. The list must not be empty, because the first participant's position
        /// becomes both rally and retreat point.
        /// </summary>
        public void BeginSceneEncounter(IReadOnlyList<SettlementMeleeParticipant> participants, string encounter)
        {
            if (!ready || State.active) throw new InvalidOperationException("Scene encounter is not ready");
            // With no resident units involved, the encounter is flagged as a diagnostic.
            // externalResultOwner keeps Finish from committing a result either way.
            bool resident = participants.Any(p => !string.IsNullOrEmpty(p.unitId));
            var pending = new SettlementMeleeState { active = true, awayBattle = true, externalResultOwner = true, diagnostic = !resident,
                encounterId = encounter, rallyPoint = participants[0].combat.position, retreatPoint = participants[0].combat.position, participants = participants.ToList() };
            CampaignSession.State.settlementMelee = pending;
            if (resident)
            {
                // All team-0 unit ids are registered and sealed in the ledger and marked as in
                // combat.
                var living = participants.Where(p => p.team == 0).Select(p => p.unitId).ToArray();
                CampaignBattleLedger.Begin(CampaignSession.State, encounter, living, null,
                    "expedition:" + CampaignSession.State.pendingExpedition.campId);
                CampaignBattleLedger.SealParticipants(CampaignSession.State, encounter, living);
                foreach (var unitId in living)
                    CampaignSession.State.FindUnit(unitId).inLocalCombat = true;
            }
            BuildActors(); SettlementMeleeHud2D.Open(this);
        }

        internal static bool InPendingExpedition(CampaignUnitState unit)
        {
            var expedition = CampaignSession.State.pendingExpedition;
            // A unit counts only while its expedition's result is still uncommitted.
            return expedition != null && !expedition.resultCommitted && expedition.squadUnitIds.Contains(unit.unitId);
        }
    }
}
