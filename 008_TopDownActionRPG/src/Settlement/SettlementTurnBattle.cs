/*
 * Converts a live settlement melee into a grid-based turn battle and plays it back on the existing
 * fighters. The constructor stops each agent's navigation, motor and rigidbody interpolation, then
 * builds or restores a TurnBattle model, snaps fighters onto its cells, pauses game time and
 * saves. NextRound and ToggleAutomatic start rounds, and Tick animates one TurnEvent at a time
 * over a timed phase. At impact and at completion it pushes the model's health and cells onto the
 * fighters, while Present poses each rig from the current action. The model is the authority, and
 * it is captured into owner.State.turns after every action and round; Dispose undoes what the
 * constructor disabled.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Turns;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.World.Simulation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Owns overlay GameObjects and marker lines, and holds a GameTime pause, so it must be
    /// disposed to hand the agents back to real-time control.
    /// </summary>
    public sealed class SettlementTurnBattle : System.IDisposable
    {
        private readonly SettlementMeleeController2D owner;
        private readonly DynamicNavigationGrid2D navigation;
        private readonly TurnEquipmentVisuals art;
        /// <summary>
        /// Keys are each agent's index in owner.State.participants; CreateModel uses the same index
        /// as the TurnUnit id, so model.Find and this dictionary share ids.
        /// </summary>
        private readonly Dictionary<int, MeleeAgent> actors = new Dictionary<int, MeleeAgent>();
        /// <summary>
        /// Original interpolation modes, kept so Dispose can put each body back as it was.
        /// </summary>
        private readonly Dictionary<Rigidbody2D, RigidbodyInterpolation2D> interpolation = new Dictionary<Rigidbody2D, RigidbodyInterpolation2D>();
        /// <summary>
        /// Per-unit death fade from 0 to 1, advanced in Present while the unit is dead; at 1 the
        /// rig root is hidden.
        /// </summary>
        private readonly Dictionary<int, float> deaths = new Dictionary<int, float>();
        private readonly Dictionary<int, LineRenderer> teamMarkers = new Dictionary<int, LineRenderer>();
        private readonly Dictionary<int, LineRenderer> sweepMarkers = new Dictionary<int, LineRenderer>();
        private readonly List<LineRenderer> sweepCells = new List<LineRenderer>();
        private TurnBattle model;
        /// <summary>
        /// Event being animated; null between actions, which is what Animating reports.
        /// </summary>
        private TurnEvent action;
        /// <summary>
        /// Normalized progress of the action (0 to 1), derived from elapsed divided by Duration.
        /// </summary>
        private float phase;
        private float elapsed;
        /// <summary>
        /// Set once damage for the current action has been pushed to the fighters, so the
        /// mid-animation impact fires only once.
        /// </summary>
        private bool impact;
        private GameObject overlay;
        private LineRenderer activeCell;
        private LineRenderer targetCell;
        public bool Automatic { get; private set; }
        public bool Paused { get; private set; }
        public bool Animating { get { return action != null; } }
        public int Round { get { return model.Round; } }
        /// <summary>
        /// Also true while the last action of a round is still animating, even after the model has
        /// closed the round.
        /// </summary>
        public bool RoundActive { get { return model.RoundActive || Animating; } }
        public int ActionsExecuted { get; private set; }
        public string LastAction { get; private set; } = "";
        public Vector2 Origin { get { return owner.State.turnOrigin; } }
        public float CellSize { get { return owner.State.turnCellSize; } }
        public TurnBattle Model { get { return model; } }
        public TurnEvent CurrentAction { get { return action; } }
        public float ActionPhase { get { return phase; } }
        /// <summary>
        /// Time multiplier for action animation; it is also forwarded to the owner when the battle
        /// ends.
        /// </summary>
        public float Speed = 1f;

        /// <summary>
        /// Actors must be filled before the model is created or restored, because CreateModel,
        /// ApplyCanonical and BuildOverlay all look fighters up by unit id.
        /// </summary>
        public SettlementTurnBattle(SettlementMeleeController2D controller, DynamicNavigationGrid2D grid)
        {
            owner = controller;
            navigation = grid;
            art = ArtResources.Load<TurnEquipmentVisuals>("Characters/TurnEquipmentVisuals");
            foreach (MeleeAgent agent in owner.Director.Agents)
            {
                int index = owner.State.participants.IndexOf(agent.State);
                actors[index] = agent;
                deaths[index] = 0f;
                // The nav agent and motor are switched off and any running action cancelled, so
                // that only this class moves the fighters during turn mode.
                agent.Navigation.enabled = false;
                agent.Fighter.CancelAction();
                agent.Fighter.Motor.enabled = false;
                var body = agent.Fighter.GetComponent<Rigidbody2D>();
                // Interpolation is turned off so a fighter teleported by SetPosition renders at
                // the new cell at once instead of being smoothed from its old spot.
                interpolation[body] = body.interpolation;
                body.interpolation = RigidbodyInterpolation2D.None;
            }
            // A saved turn battle exists, so it is resumed rather than rebuilt from the scene.
            if (owner.State.turns != null)
            {
                foreach (TurnUnitSave save in owner.State.turns.units)
                {
                    var weapon = save.weapon;
                    // A saved narrow or broad sword on a shieldless two-hand-sword participant is
                    // rewritten to the great_broad preset, unless the issued main hand is
                    // equipment_sword_broad; only kind, id, name and speed change, and the saved
                    // damage is kept.
                    if (weapon != null && weapon.kind == GearKind.Sword &&
                        (weapon.id == "sword_narrow" || weapon.id == "sword_broad") &&
                        !save.hasShield && owner.State.participants[save.id].style == RigidWeaponStyle.TwoHandSword &&
                        IssuedMainHand(owner.State.participants[save.id]) != "equipment_sword_broad")
                    {
                        TurnGear great = TurnArmory.Get("great_broad");
                        save.weapon.kind = great.Kind; save.weapon.id = great.Id;
                        save.weapon.name = great.Name; save.weapon.speed = great.Speed;
                    }
                }
                // Restore runs after the rewrite above so the restored units carry the corrected
                // gear.
                model = TurnBattle.Restore(owner.State.turns);
            }
            else
                CreateModel();
            // Snaps each fighter to its unit's cell, health ratio and facing; escaped units are
            // deactivated here.
            foreach (TurnUnit unit in model.Units)
                ApplyCanonical(unit);
            // Paired with GameTime.Release in Dispose; Tick and Present treat a pause count above
            // one as a second, outside pause.
            GameTime.Pause(owner);
            owner.State.turnBased = true;
            // Saving straight away ensures owner.State.turns is filled even for a freshly built
            // model.
            SaveState();
            BuildOverlay();
        }

        /// <summary>
        /// Grid lines sit on cell edges. Cell centers lie at Origin plus x,y times CellSize, so
        /// edges are offset by half a cell; a width of 3 gives column lines at -.5, .5, 1.5 and 2.5
        /// cells.
        /// </summary>
        private void BuildOverlay() {
            // Parents each line to overlay, so it is only called after overlay is created below.
            LineRenderer Line(string name, Color color, float width) {
                LineRenderer line = CombatDebugDraw2D.CreateLine(overlay.transform, name, color, width);
                line.sortingLayerName = "Ground"; line.sortingOrder = 1000; line.loop = false; line.enabled = true;
                return line;
            }
            overlay = new GameObject("Formal combat logical grid");
            overlay.transform.SetParent(owner.transform, false);
            for (int x = 0; x <= model.Width; x++) {
                LineRenderer line = Line("Grid column", new Color(1f, .94f, .72f, .13f), .015f);
                line.positionCount = 2;
                line.SetPosition(0, Origin + new Vector2(x - .5f, -.5f) * CellSize);
                line.SetPosition(1, Origin + new Vector2(x - .5f, model.Height - .5f) * CellSize);
            }
            for (int y = 0; y <= model.Height; y++) {
                LineRenderer line = Line("Grid row", new Color(1f, .94f, .72f, .13f), .015f);
                line.positionCount = 2;
                line.SetPosition(0, Origin + new Vector2(-.5f, y - .5f) * CellSize);
                line.SetPosition(1, Origin + new Vector2(model.Width - .5f, y - .5f) * CellSize);
            }
            // Four-corner looped outlines for the acting cell and the attacked cell, hidden until
            // an action runs.
            activeCell = Line("Acting cell", new Color(1f, .78f, .25f, .9f), .045f);
            targetCell = Line("Target cell", new Color(1f, .30f, .25f, .9f), .045f);
            activeCell.loop = targetCell.loop = true; activeCell.positionCount = targetCell.positionCount = 4;
            activeCell.enabled = targetCell.enabled = false;
            // Three outlines for sweep cells; UpdateOverlay indexes the SweepCells result by these
            // three slots.
            for (int i = 0; i < 3; i++) {
                LineRenderer cell = Line("Sweep cell", new Color(1f, .58f, .16f, .9f), .045f);
                cell.loop = true; cell.positionCount = 4; cell.enabled = false; sweepCells.Add(cell);
            }
            // Team ellipse in fighter-local space, so it follows the fighter: 12 points at 30°
            // steps with radius .2 wide and .09 tall; team 0 is blue and any other team red.
            foreach (TurnUnit unit in model.Units) {
                LineRenderer marker = CombatDebugDraw2D.CreateLine(actors[unit.Id].Fighter.transform, "Combat team", unit.Team == 0 ? new Color(.35f,.75f,1f) : new Color(1f,.35f,.3f), .04f);
                marker.sortingLayerName = "Ground"; marker.sortingOrder = 2000; marker.positionCount = 12; marker.useWorldSpace = false; marker.enabled = true;
                for (int i = 0; i < 12; i++) {
                    float angle = i * Mathf.PI / 6f;
                    marker.SetPosition(i, new Vector3(Mathf.Cos(angle) * .2f, Mathf.Sin(angle) * .09f));
                }
                teamMarkers[unit.Id] = marker;
                // A small diamond above the head, at local y 1.24 ± .06, only for sweep-capable
                // weapons; UpdateOverlay recolors it every frame.
                if (unit.Weapon.CanSweep) {
                    LineRenderer mark = CombatDebugDraw2D.CreateLine(actors[unit.Id].Fighter.transform, "Sweep readiness", Color.yellow, .025f);
                    mark.useWorldSpace = false; mark.loop = true; mark.positionCount = 4;
                    mark.sortingLayerName = "Default"; mark.sortingOrder = 3000;
                    mark.SetPositions(new Vector3[] { new Vector3(0,1.3f), new Vector3(.055f,1.24f), new Vector3(0,1.18f), new Vector3(-.055f,1.24f) });
                    sweepMarkers[unit.Id] = mark;
                }
            }
        }

        /// <summary>
        /// Runs on every Tick before the pause check, so the outlines stay in step with the action
        /// even while paused.
        /// </summary>
        private void UpdateOverlay() {
            // A half-size of .47 cell leaves a small gap between each outline and the grid lines.
            void CellOutline(LineRenderer line, Cell cell) { Vector2 p = World(cell); float h = CellSize * .47f; line.SetPositions(new Vector3[] { p + new Vector2(-h,-h), p + new Vector2(-h,h), p + new Vector2(h,h), p + new Vector2(h,-h) }); }
            activeCell.enabled = action != null;
            // Single-target attacks outline the target cell; sweeps outline their cells instead.
            targetCell.enabled = action?.Kind == TurnAction.Attack && !action.Sweeping;
            if (action != null) CellOutline(activeCell, model.Find(action.Actor).Position);
            if (targetCell.enabled) CellOutline(targetCell, action.To);
            // Sweep cells come from the action's start cell and facing; cells out of bounds or on
            // walls stay hidden.
            Cell[] sweep = action?.Sweeping == true ? TurnBattle.SweepCells(action.From, action.Facing) : null;
            for (int i = 0; i < sweepCells.Count; i++) {
                sweepCells[i].enabled = sweep != null && model.InBounds(sweep[i]) && !model.Walls.Contains(sweep[i]);
                if (sweepCells[i].enabled) CellOutline(sweepCells[i], sweep[i]);
            }
            foreach (var marker in teamMarkers)
                marker.Value.enabled = !actors[marker.Key].Fighter.Health.IsDead;
            foreach (var mark in sweepMarkers) {
                TurnUnit u = model.Find(mark.Key); mark.Value.enabled = u.Alive;
                // Orange while this unit is the one sweeping, gold when SweepReady holds for the
                // current round, gray otherwise.
                mark.Value.startColor = mark.Value.endColor = action?.Actor == u.Id && action.Sweeping ? new Color(1f,.45f,.1f) : u.SweepReady(model.Round) ? new Color(1f,.84f,.25f) : new Color(.4f,.43f,.45f);
            }
        }

        /// <summary>
        /// Sizes the grid so cell centers line up with the build grid. The center is the build-grid
        /// origin plus half a cell, shifted down by whole cells to sit at or below the nav bounds.
        /// With cell 1, build origin (0,0) and bounds min (-3.2,-2): center (.5,.5), floor(-3.7) =
        /// -4 and floor(-2.5) = -3, so the origin is (-3.5,-2.5).
        /// </summary>
        private void CreateModel() {
            Rect bounds = navigation.WorldBounds;
            float cell = FindGridSize();
            // The Origin and CellSize properties read owner.State, so these must be stored before
            // the width and height below are computed.
            owner.State.turnCellSize = cell;
            Vector2 min = bounds.min, max = bounds.max;
            Vector2 center = (Object.FindAnyObjectByType<SettlementBuildGrid2D>()?.WorldOrigin ?? bounds.min) + Vector2.one * (cell * .5f);
            owner.State.turnOrigin = center + new Vector2(Mathf.Floor((min.x - center.x) / cell) * cell,
                                                          Mathf.Floor((min.y - center.y) / cell) * cell);
            // Columns reach past bounds.max with at least 3 per axis; with max.x 4 and origin x
            // -3.5, ceil(7.5) + 1 gives a width of 9.
            model = new TurnBattle(Mathf.Max(3, Mathf.CeilToInt((max.x - Origin.x) / cell) + 1),
                                   Mathf.Max(3, Mathf.CeilToInt((max.y - Origin.y) / cell) + 1));
            for (int y = 0; y < model.Height; y++)
                for (int x = 0; x < model.Width; x++)
                {
                    Cell point = new Cell(x, y);
                    // A cell becomes a wall when its center is not walkable on the navigation
                    // grid.
                    if (!Walkable(World(point)))
                        model.Walls.Add(point);
                }
            // Only deployed agents get a TurnUnit; other actors stay in the dictionary, and
            // Present returns false for them.
            foreach (var pair in actors.Where(p => owner.Director.Deployed(p.Value)))
            {
                MeleeAgent agent = pair.Value;
                SettlementMeleeParticipant participant = agent.State;
                // Equipment comes from the visual unit when there is no unitId, and from the
                // campaign unit otherwise.
                CampaignUnitState unit = string.IsNullOrEmpty(participant.unitId) ? participant.visual :
                    CampaignSession.State.FindUnit(participant.unitId);
                string mainHand = unit?.equipment?.GetItemId(CampaignEquipmentSlot.MainHand);
                string armed = CampaignEquipmentService.WeaponArtKey(mainHand);
                // && binds tighter than ||, so the fallback applies when a two-hand fighter holds
                // equipment_sword_basic, or when no art key exists; the fallback is great_broad
                // for two-hand style and sword_narrow otherwise.
                if (participant.style == RigidWeaponStyle.TwoHandSword && mainHand == "equipment_sword_basic" || armed == null)
                    armed = participant.style == RigidWeaponStyle.TwoHandSword ? "great_broad" : "sword_narrow";
                TurnGear preset = TurnArmory.Get(armed);
                // Damage starts from the participant's value; variant weapons add their preset's
                // lead over the reference preset, so if sword_broad were 2 above sword_narrow, a
                // participant damage of 10 becomes 12.
                int damage = Mathf.RoundToInt(participant.damage);
                if (armed == "sword_broad") damage += preset.Damage - TurnArmory.Get("sword_narrow").Damage;
                if (armed == "great_narrow") damage += preset.Damage - TurnArmory.Get("great_broad").Damage;
                if (armed == "axe_hook") damage += preset.Damage - TurnArmory.Get("axe_broad").Damage;
                // Damage is kept at least 1, and the remaining stat slots are zeroed.
                TurnGear weapon = new TurnGear(armed, preset.Name, preset.Kind, Mathf.Max(1, damage), preset.Speed, 0, 0, 0, 0);
                // Shields go only on one-handed weapons; round or square is picked by the parity
                // of the participant id's hash, so a given participant always gets the same shape.
                TurnGear shield = CampaignEquipmentService.HasShield(unit) && !weapon.TwoHanded ?
                    TurnArmory.Get(RealtimeRigVisuals.IdentityHash(participant.id) % 2 == 0 ? "shield_round" : "shield_square") : null;
                Cell start = NearestFree(agent.Fighter.Feet);
                int maximumHealth = Mathf.Max(1, Mathf.CeilToInt(participant.maximumHealth));
                TurnUnit unitToAdd = new TurnUnit(pair.Key, participant.team, start, weapon, shield, maximumHealth)
                {
                    Health = agent.Fighter.Health.IsDead ? 0 : Mathf.Max(1, Mathf.RoundToInt(maximumHealth * agent.Fighter.Health.Normalized)),
                    ArmorMultiplier = Mathf.Clamp(participant.armorMultiplier, .05f, 2f),
                    Facing = new Cell(participant.combat.aim.x >= 0f ? 1 : -1, 0),
                    NextSweepRound = participant.sweepRecoveryRounds
                };
                model.Add(unitToAdd);
            }
        }

        /// <summary>
        /// Uses the same unit lookup as CreateModel; returns null when neither a campaign unit nor
        /// a visual is found.
        /// </summary>
        private static string IssuedMainHand(SettlementMeleeParticipant participant) {
            var unit = string.IsNullOrEmpty(participant.unitId) ? participant.visual :
                TopDownActionRPG.Campaign.CampaignSession.State.FindUnit(participant.unitId);
            return unit == null ? null : unit.equipment?.GetItemId(TopDownActionRPG.Campaign.CampaignEquipmentSlot.MainHand);
        }

        /// <summary>
        /// Cell size of the scene's build grid, or 1 world unit when none exists.
        /// </summary>
        private float FindGridSize()
        {
            SettlementBuildGrid2D grid = Object.FindAnyObjectByType<SettlementBuildGrid2D>();
            return grid == null ? 1f : grid.CellSize;
        }

        private bool Walkable(Vector2 point)
        {
            // The point is nudged up by .06 before lookup; points outside the nav grid count as
            // not walkable.
            return navigation.TryWorldToIndex(point + Vector2.up * .06f, out int index) && navigation.IsWalkable(index);
        }

        /// <summary>
        /// Brute-force scan of every cell for the open one closest to the point by squared
        /// distance. The strict &lt; keeps the first found on ties, scanning rows from low y, and
        /// it throws when no cell is open.
        /// </summary>
        private Cell NearestFree(Vector2 point)
        {
            Cell best = default(Cell);
            float distance = float.PositiveInfinity;
            for (int y = 0; y < model.Height; y++)
                for (int x = 0; x < model.Width; x++)
                {
                    Cell cell = new Cell(x, y);
                    float d = (World(cell) - point).sqrMagnitude;
                    if (d < distance && model.Open(cell))
                    {
                        best = cell;
                        distance = d;
                    }
                }
            if (float.IsPositiveInfinity(distance))
                throw new System.InvalidOperationException("No free combat cell");
            return best;
        }

        /// <summary>
        /// Center of a cell in world space; cell (0,0) sits exactly on Origin.
        /// </summary>
        private Vector2 World(Cell c)
        {
            return Origin + new Vector2(c.X, c.Y) * CellSize;
        }

        /// <summary>
        /// Does nothing while an action animates or after the battle is decided. Between rounds it
        /// first advances the raid, assigns withdrawal exits and opens a new round; mid-round it
        /// just resumes with the next action.
        /// </summary>
        public void NextRound()
        {
            if (Animating || model.Finished)
                return;
            if (owner.State.externalResultOwner && ExpeditionRunContext.ActiveCamp != null &&
                !CampaignSession.Story.combatCommandTutorialCompleted)
                CampaignSession.CompleteCombatCommandTutorial();
            Paused = false;
            if (!model.RoundActive)
            {
                owner.AdvanceTurnRaid();
                UpdateWithdrawals();
                model.BeginRound();
            }
            BeginAction();
        }

        public void ToggleAutomatic()
        {
            Automatic = !Automatic;
            // Turning automatic on unpauses and starts a round if none is running.
            if (Automatic) { Paused = false; if (!RoundActive) NextRound(); }
        }

        public void TogglePause() { Paused = !Paused; }

        private void BeginAction()
        {
            // Display name: the translated callsign for campaign units, otherwise a 1-based ally
            // or enemy label by team.
            System.Func<int, string> Name = id => {
                SettlementMeleeParticipant participant = actors[id].State;
                CampaignUnitState unit = CampaignSession.State.FindUnit(participant.unitId);
                return unit == null ? GameLocalization.Format(participant.team == 0 ? "turn.ally" : "turn.enemy", id + 1) :
                    GameLocalization.TranslateCallsign(unit.callsign);
            };
            // Step yields the next event of the round, or null when the round has no more actions,
            // which ends the round.
            action = model.Step();
            phase = elapsed = 0f;
            impact = false;
            if (action == null)
            {
                EndRound();
                return;
            }
            ActionsExecuted++;
            // Sweeps report hit count and summed damage and absorption, attacks report target,
            // damage and absorption, and other kinds report only the actor.
            LastAction = action.Sweeping ? GameLocalization.Format("turn.sweep", Name(action.Actor), action.Hits.Count, action.Hits.Sum(h => h.Damage), action.Hits.Sum(h => h.Absorbed)) :
                          action.Kind == TurnAction.Attack ? GameLocalization.Format("turn.attack", Name(action.Actor), Name(action.Target), action.Damage, action.Absorbed) :
                          GameLocalization.Format(action.Kind == TurnAction.Move ? "turn.move" : action.Kind == TurnAction.Escape ? "turn.escape" : "turn.guard", Name(action.Actor));
        }

        /// <summary>
        /// Seconds per action at Speed 1: sweep 1.25, move .4, attack .95, other .42; at Speed 2 an
        /// attack lasts about .48 s.
        /// </summary>
        private float Duration { get { return action?.Sweeping == true ? 1.25f : action?.Kind == TurnAction.Move ? .4f : action?.Kind == TurnAction.Attack ? .95f : .42f; } }

        public void Tick(float dt)
        {
            UpdateOverlay();
            if (Paused || GameTime.PauseCount > 1)
                return;
            // Model health may only drop to match the fighter: with max 20 and the fighter at half
            // health it becomes at most 10, so outside healing never raises it.
            foreach (TurnUnit unit in model.Units)
                unit.Health = Mathf.Min(unit.Health, Mathf.RoundToInt(actors[unit.Id].Fighter.Health.Normalized * unit.MaximumHealth));
            if (action == null && model.Finished)
            {
                EndRound();
                return;
            }
            if (action == null)
            {
                if (Automatic && !model.Finished)
                    NextRound();
                return;
            }
            // Frame time is capped at .08 s so a long frame cannot skip the impact point.
            elapsed += Mathf.Min(dt, .08f) * Speed;
            phase = Mathf.Clamp01(elapsed / Duration);
            TurnUnit actor = model.Find(action.Actor);
            if (action.Kind == TurnAction.Move)
                SetPosition(actors[actor.Id].Fighter, Vector2.Lerp(World(action.From), World(action.To), Mathf.SmoothStep(0f, 1f, phase)));
            // Damage lands at phase .48, the same point where Present starts the hurt flash and
            // death fade for victims.
            if (!impact && phase >= .48f)
                ApplyImpact();
            if (phase < 1f)
                return;
            // Actions chain within a round without waiting for input; once the round closes,
            // EndRound decides between stopping and automatic continuation.
            CompleteAction();
            if (model.RoundActive)
                BeginAction();
            else
                EndRound();
        }

        /// <summary>
        /// Only lowers fighter health to the unit's ratio and never heals. A unit at 6/20 on a
        /// fighter with 100 max and 50 current targets 30, so 20 damage is applied; a second call
        /// applies nothing more.
        /// </summary>
        private void ApplyImpact()
        {
            impact = true;
            if (action?.Kind != TurnAction.Attack)
                return;
            foreach (TurnHit hit in action.Hits)
            {
                TurnUnit unit = model.Find(hit.Target);
                RigidMeleeUnit2D fighter = actors[unit.Id].Fighter;
                float health = (float)unit.Health / unit.MaximumHealth * fighter.Health.Maximum;
                if (fighter.Health.Current > health)
                    fighter.Health.ApplyDamage(fighter.Health.Current - health);
            }
        }

        /// <summary>
        /// ApplyImpact runs again in case the impact point was never reached, then the actor is
        /// snapped to its final cell and facing and the model is saved.
        /// </summary>
        private void CompleteAction()
        {
            if (action == null)
                return;
            ApplyImpact();
            ApplyCanonical(model.Find(action.Actor));
            action = null;
            phase = 0f;
            SaveState();
        }

        /// <summary>
        /// Saves first. A finished battle switches off automatic play and reports the winner with
        /// the earlier automatic flag and speed; otherwise automatic play opens the next round.
        /// </summary>
        private void EndRound()
        {
            SaveState();
            if (model.Finished)
            {
                bool wasAutomatic = Automatic;
                Automatic = false;
                owner.TurnRoundEnded(model.Winner, wasAutomatic, Speed);
            }
            else if (Automatic)
                NextRound();
        }

        /// <summary>
        /// Pushes the model's cell, health ratio and facing onto the fighter. Unlike ApplyImpact
        /// this can raise health, and escaped units get flagged on their participant and
        /// deactivated.
        /// </summary>
        private void ApplyCanonical(TurnUnit u)
        {
            RigidMeleeUnit2D fighter = actors[u.Id].Fighter;
            SetPosition(fighter, World(u.Position));
            if (u.Escaped)
            {
                actors[u.Id].State.escaped = true;
                fighter.gameObject.SetActive(false);
            }
            fighter.Health.RestoreNormalized((float)u.Health / u.MaximumHealth);
            fighter.Face(new Vector2(u.Facing.X, u.Facing.Y));
        }

        /// <summary>
        /// Transform and rigidbody are both set so rendering and physics agree on the new cell in
        /// the same frame.
        /// </summary>
        private static void SetPosition(RigidMeleeUnit2D fighter, Vector2 point)
        {
            fighter.transform.position = point;
            fighter.GetComponent<Rigidbody2D>().position = point;
        }

        private void SaveState()
        {
            owner.State.turns = model.Capture();
        }

        /// <summary>
        /// For each living unit ordered to withdraw, a breadth-first search through non-wall cells
        /// finds every reachable cell. The exit is the one within two cells of any edge that lies
        /// closest to the unit's destination; on a width of 10 the edge band is x 0, 1, 8 and 9.
        /// Units with no reachable edge cell are left unchanged.
        /// </summary>
        private void UpdateWithdrawals()
        {
            foreach (TurnUnit unit in model.Units)
            {
                if (!unit.Alive || actors[unit.Id].State.order != SettlementMeleeOrder.Withdraw)
                    continue;
                HashSet<Cell> visited = new HashSet<Cell> { unit.Position };
                Queue<Cell> queue = new Queue<Cell>();
                queue.Enqueue(unit.Position);
                Cell? exit = null;
                float best = float.PositiveInfinity;
                Vector2 destination = actors[unit.Id].State.destination;
                while (queue.Count > 0) {
                    Cell current = queue.Dequeue();
                    float distance = (World(current) - destination).sqrMagnitude;
                    if ((current.X <= 1 || current.Y <= 1 || current.X >= model.Width - 2 || current.Y >= model.Height - 2) && distance < best) {
                        exit = current;
                        best = distance;
                    }
                    foreach (Cell step in new Cell[] { new Cell(1,0), new Cell(-1,0), new Cell(0,1), new Cell(0,-1) }) {
                        Cell next = current + step;
                        if (model.InBounds(next) && !model.Walls.Contains(next) && visited.Add(next))
                            queue.Enqueue(next);
                    }
                }
                if (exit.HasValue) {
                    unit.Withdrawing = true;
                    unit.Exit = exit.Value;
                }
            }
        }

        /// <summary>
        /// Lets the owner force the model into owner.State.turns outside the normal save points.
        /// </summary>
        public void Synchronize()
        {
            SaveState();
        }

        /// <summary>
        /// Writes a unit's model state back into its participant for real-time play. Sweep recovery
        /// becomes rounds remaining (NextSweepRound 7 in round 5 gives 2), a zero X facing keeps
        /// the previous side, and transient attack and block timers are cleared.
        /// </summary>
        public void CaptureCanonical(SettlementMeleeParticipant participant)
        {
            TurnUnit unit = model.Find(owner.State.participants.IndexOf(participant));
            if (unit == null)
                return;
            participant.sweepRecoveryRounds = Mathf.Max(0, unit.NextSweepRound - model.Round);
            participant.combat.position = World(unit.Position);
            participant.combat.health = (float)unit.Health / unit.MaximumHealth;
            participant.combat.aim = participant.combat.committedAim = new Vector2(unit.Facing.X, unit.Facing.Y);
            participant.combat.facing = unit.Facing.X == 0 ? participant.combat.facing : unit.Facing.X;
            participant.combat.attacking = participant.combat.blocking = false;
            participant.combat.elapsed = participant.combat.hurtRemaining = participant.combat.attackWait = participant.combat.blockWait = 0f;
        }

        /// <summary>
        /// Poses one rig for this frame from the current action; returns false when the fighter has
        /// no turn unit.
        /// </summary>
        public bool Present(RigidMeleeUnit2D fighter, RigLabActor actor, RealtimeRigVisuals config, int sorting, string layer)
        {
            var pair = actors.FirstOrDefault(p => p.Value.Fighter == fighter);
            TurnUnit unit = model.Find(pair.Key);
            if (unit == null || pair.Value == null)
                return false;
            // Animation time stops while paused, is capped at .08 s per frame and is scaled by
            // Speed.
            float delta = Paused || GameTime.PauseCount > 1 ? 0f : Mathf.Min(Time.unscaledDeltaTime, .08f) * Speed;
            TurnHit hit = action?.Hit(unit.Id);
            bool moving = action?.Actor == unit.Id && action.Kind == TurnAction.Move;
            bool attacking = action?.Actor == unit.Id && action.Kind == TurnAction.Attack;
            bool victim = hit != null;
            Vector2 aim = new Vector2(unit.Facing.X, unit.Facing.Y);
            actor.Root.localPosition = Vector3.zero;
            if (attacking)
            {
                aim = action.Sweeping ? new Vector2(action.Facing.X, action.Facing.Y) : World(action.To) - World(action.From);
                // Attack lunge along the aim, peaking at .14 when phase reaches .475 and back to
                // zero outside .2 to .75.
                actor.Root.localPosition = aim.normalized * Mathf.Sin(Mathf.InverseLerp(.2f, .75f, phase) * Mathf.PI) * .14f;
            }
            RigidWeaponStyle style = unit.Weapon.Kind == GearKind.Spear ? RigidWeaponStyle.Spear : unit.Weapon.Kind == GearKind.GreatSword ? RigidWeaponStyle.TwoHandSword : RigidWeaponStyle.SwordShield;
            // A hit victim raises its guard only for absorbed hits, and only between phase .23 and
            // .76.
            bool guarding = victim && hit.Absorbed > 0 && phase > .23f && phase < .76f;
            var pose = attacking && action.Sweeping ? RigidMeleeMotion.SampleSweep(phase) : RigidMeleeMotion.Sample(style, phase, attacking, guarding || unit.Guarding);
            // Hurt strength jumps to 1 at the impact phase .48 and decays to 0 by about .81.
            float hurt = victim && phase >= .48f ? Mathf.Max(0f, 1f - (phase - .48f) * 3f) : 0f;
            if (!unit.Alive)
            {
                // A dead victim waits for the impact before fading, which takes about a third of a
                // second of animation time.
                if (!victim || phase >= .48f)
                    deaths[unit.Id] = Mathf.Min(1f, deaths[unit.Id] + delta * 3f);
            }
            // A shield is drawn in front of the body, raised .42 and pushed .28 along the facing,
            // only while guarding.
            Vector2? cover = unit.Shield == null || (!guarding && !unit.Guarding) ? (Vector2?)null :
                (Vector2)actor.Root.position + Vector2.up * .42f + new Vector2(unit.Facing.X, unit.Facing.Y).normalized * .28f;
            actor.Root.gameObject.SetActive(deaths[unit.Id] < 1f);
            // Movement speed is one cell per .4 s, matching the move Duration at Speed 1; a zero X
            // facing falls back to right for team 0 and left for others.
            actor.PresentCombat(delta, moving ? new Vector2(unit.LastStep?.X ?? 0, unit.LastStep?.Y ?? 0) * delta * CellSize / .4f : Vector2.zero,
                                CellSize / .4f, unit.Facing.X == 0 ? (unit.Team == 0 ? 1 : -1) : unit.Facing.X, sorting,
                                pose, art?.Get(unit.Weapon.Id) ?? config.Weapon(style == RigidWeaponStyle.Spear ? 1 : 0),
                                unit.Shield == null ? null : config.issuedShield, attacking, hurt, deaths[unit.Id],
                                -1f, aim, style, cover, layer, true, moving ? phase : (float?)null);
            // Enemies get a warm tint, and both teams shift toward red as hurt rises.
            actor.SetAppearanceTint(Color.Lerp(unit.Team == 0 ? Color.white : new Color(1f, .78f, .74f), new Color(1f, .5f, .4f), hurt));
            return true;
        }

        /// <summary>
        /// Undoes the constructor: releases the game-time pause, destroys the overlay and markers,
        /// restores interpolation, and re-enables navigation and motors on fighters that still
        /// exist.
        /// </summary>
        public void Dispose()
        {
            Automatic = false;
            GameTime.Release(owner);
            if (overlay != null) { overlay.SetActive(false); Object.Destroy(overlay); }
            foreach (LineRenderer marker in teamMarkers.Values)
                if (marker != null) Object.Destroy(marker.gameObject);
            foreach (LineRenderer mark in sweepMarkers.Values)
                if (mark != null) Object.Destroy(mark.gameObject);
            foreach (KeyValuePair<Rigidbody2D, RigidbodyInterpolation2D> pair in interpolation)
                if (pair.Key != null)
                    pair.Key.interpolation = pair.Value;
            foreach (MeleeAgent agent in actors.Values)
                if (agent.Fighter != null)
                {
                    agent.Navigation.enabled = true;
                    agent.Fighter.Motor.enabled = true;
                }
        }
    }
}
