/*
 * Turns mouse and keyboard input into selection and move orders for the player's team (team 0) in
 * a running, real-time settlement melee. It also draws selection rings, destination markers, a
 * drag rectangle and a formation facing arrow with LineRenderers. Bind must supply the controller
 * first; until then, and whenever the fight is not running or is turn-based, Update hides the
 * drawn lines and returns. Otherwise each frame either advances a two-click formation placement
 * (center, then facing) or handles drag, click and right-click moves. It then refreshes markers
 * for living team-0 agents and drops ids that are no longer alive from the selection.
 */
namespace TopDownActionRPG.Settlement
{
    using System.Collections.Generic;
    using System.Linq;
    using TopDownActionRPG.Combat;
    using TopDownActionRPG.Commander;
    using TopDownActionRPG.GameSave;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;

    // Drag-select and move selected men, with a click-placed formation and facing.
    [DefaultExecutionOrder(170)]
    public sealed class TroopCommandInput2D : MonoBehaviour
    {
        readonly HashSet<string> selected = new HashSet<string>();
        /// <summary>
        /// Scratch set rebuilt every Update with the ids of living team-0 agents, used to hide
        /// stale markers and prune the selection.
        /// </summary>
        readonly HashSet<string> live = new HashSet<string>();
        /// <summary>
        /// Markers are created lazily per agent id and never removed; ids that are no longer live
        /// just have their lines disabled.
        /// </summary>
        readonly Dictionary<string, LineRenderer> rings = new Dictionary<string, LineRenderer>();
        readonly Dictionary<string, LineRenderer> destinations = new Dictionary<string, LineRenderer>();
        SettlementMeleeController2D controller;
        CommanderController2D commander;
        LineRenderer box;
        LineRenderer arrow;
        bool dragging;
        bool additive;
        /// <summary>
        /// While set, the selection is rebuilt to every living team-0 agent each frame, and move
        /// orders also queue a muster destination.
        /// </summary>
        bool selectAll = true;
        Vector2 down;
        Vector2 anchor;
        /// <summary>
        /// 0 means idle, 1 waits for the center click, 2 waits for the facing click.
        /// </summary>
        int formationStep;
        public string MessageKey => formationStep == 1 ? "troop.pick_center" : formationStep == 2 ? "troop.pick_facing" : "";
        public IReadOnlyCollection<string> Selection { get { return selected; } }
        /// <summary>
        /// Returns a copy, so callers can change it without touching the live selection.
        /// </summary>
        public HashSet<string> SelectedIds() { return new HashSet<string>(selected); }
        public void Bind(SettlementMeleeController2D owner)
        {
            controller = owner;
            commander = FindAnyObjectByType<CommanderController2D>();
            formationStep = 0;
            dragging = false;
            SelectAll();
        }
        public void SelectAll()
        {
            selectAll = true;
            selected.Clear();
            // With no director yet the selection simply stays empty.
            if (controller?.Director != null)
                foreach (MeleeAgent agent in controller.Director.Agents)
                    if (agent.State.team == 0 && controller.Director.Alive(agent)) selected.Add(agent.State.id);
        }
        public void BeginFormation() { formationStep = 1; dragging = false; }
        bool ScreenPoint(Vector2 screen, out Vector2 point)
        {
            // Without a commander, points outside the main camera's pixel rect are rejected. The
            // depth equal to minus the camera's z places the point on the z = 0 plane.
            if (commander != null) return commander.ScreenToWorld(screen, out point);
            point = default;
            Camera camera = Camera.main;
            if (camera == null || !camera.pixelRect.Contains(screen)) return false;
            point = camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, -camera.transform.position.z));
            return true;
        }
        public void Move(Vector2 center)
        {
            // Both orders pass a zero facing and false flags, unlike the formation path in Update.
            if (selectAll) controller.QueueMusterDestination(center, Vector2.zero, false);
            if (selected.Count > 0) controller.MoveTroops(center, Vector2.zero, selected, false, false);
        }
        public void SelectBox(Vector2 first, Vector2 last, bool add)
        {
            selectAll = false;
            if (!add) selected.Clear();
            // Both corners are screen positions and may come in any order. Each agent's feet are
            // projected to the screen before testing against the rectangle.
            Rect rect = Rect.MinMaxRect(Mathf.Min(first.x, last.x), Mathf.Min(first.y, last.y), Mathf.Max(first.x, last.x), Mathf.Max(first.y, last.y));
            foreach (MeleeAgent agent in controller.Director.Agents)
                if (agent.State.team == 0 && controller.Director.Alive(agent) && rect.Contains(Camera.main.WorldToScreenPoint((Vector3)agent.Fighter.Feet))) selected.Add(agent.State.id);
        }
        void SelectPoint(Vector2 world, bool add)
        {
            selectAll = false;
            if (!add) selected.Clear();
            // Only the single nearest agent within 0.85 units is taken, measured to a point 0.3
            // above its feet. A miss without add leaves the selection empty.
            MeleeAgent best = null; float bestDistance = 0.85f;
            foreach (MeleeAgent agent in controller.Director.Agents)
                if (agent.State.team == 0 && controller.Director.Alive(agent))
                {
                    float d = Vector2.Distance(world, agent.Fighter.Feet + Vector2.up * 0.3f);
                    if (d < bestDistance) { bestDistance = d; best = agent; }
                }
            if (best != null) selected.Add(best.State.id);
        }
        LineRenderer Line(string name, Color color, int count)
        {
            var line = CombatDebugDraw2D.CreateLine(transform, name, color, 0.025f);
            line.sortingLayerName = "Default"; line.sortingOrder = 2000;
            line.positionCount = count;
            return line;
        }
        static void Ellipse(LineRenderer line, Vector2 point)
        {
            // Fills the 24 positions each marker line is created with, lifted 0.06 above the given
            // point.
            for (int index = 0; index < 24; index++) line.SetPosition(index, point + Vector2.up * 0.06f + RigidMeleeFootprint.Vertex(index));
        }
        void Update()
        {
            // While paused, markers are left as they were rather than hidden.
            if (CampaignPauseMenu.BlocksInput) return;
            if (controller?.IsRunning != true)
            {
                foreach (LineRenderer ring in rings.Values) ring.enabled = false;
                foreach (LineRenderer destination in destinations.Values) destination.enabled = false;
                if (box != null) box.enabled = false;
                if (arrow != null) arrow.enabled = false;
                return;
            }
            if (controller.IsTurnBased)
            {
                // Turn-based play cancels any pending formation placement and drag.
                formationStep = 0;
                dragging = false;
                foreach (LineRenderer ring in rings.Values) ring.enabled = false;
                foreach (LineRenderer destination in destinations.Values) destination.enabled = false;
                if (box != null) box.enabled = false;
                if (arrow != null) arrow.enabled = false;
                return;
            }
            if (selectAll) SelectAll();
            Mouse mouse = Mouse.current; Keyboard keyboard = Keyboard.current;
            if (mouse == null) return;
            if (keyboard?.fKey.wasPressedThisFrame == true) BeginFormation();
            // Clicks that land on UI elements are ignored for selection and orders.
            bool over = EventSystem.current?.IsPointerOverGameObject() ?? false;
            Vector2 screen = mouse.position.ReadValue();
            bool inView = ScreenPoint(screen, out Vector2 world);
            if (formationStep > 0)
            {
                // Escape or right click cancels placement; the right click then does not also
                // issue a move, because the else branch is skipped.
                if (keyboard?.escapeKey.wasPressedThisFrame == true || mouse.rightButton.wasPressedThisFrame) formationStep = 0;
                else if (!over && inView && mouse.leftButton.wasPressedThisFrame)
                {
                    if (formationStep == 1) { anchor = world; formationStep = 2; }
                    else if ((world - anchor).sqrMagnitude > 0.16f)
                    {
                        if (selectAll) controller.QueueMusterDestination(anchor, world - anchor, true);
                        controller.MoveTroops(anchor, world - anchor, selected, true, false);
                        formationStep = 0;
                    }
                }
            }
            else
            {
                // Shift is read at press time, so releasing it before the mouse still adds to the
                // selection.
                if (!over && inView && mouse.leftButton.wasPressedThisFrame) { down = screen; dragging = true; additive = keyboard?.leftShiftKey.isPressed == true || keyboard?.rightShiftKey.isPressed == true; }
                if (dragging && mouse.leftButton.wasReleasedThisFrame)
                {
                    dragging = false;
                    Vector2 delta = screen - down;
                    // 36 is 6 pixels squared. A release 4 pixels right and 3 up gives 25, so it
                    // counts as a click and picks the nearest agent.
                    if (delta.sqrMagnitude > 36f) SelectBox(down, screen, additive);
                    else if (inView) SelectPoint(world, additive);
                }
                if (!over && inView && mouse.rightButton.wasPressedThisFrame) Move(world);
            }
            if (box == null) box = Line("Troop selection rectangle", new Color(0.4f, 0.9f, 1f), 4);
            // The rectangle only shows once the drag passes the same 6-pixel threshold used for
            // box selection.
            box.enabled = dragging && (screen - down).sqrMagnitude > 36f;
            if (box.enabled && ScreenPoint(down, out Vector2 first) && inView)
            {
                box.SetPosition(0, first); box.SetPosition(1, new Vector2(world.x, first.y)); box.SetPosition(2, world); box.SetPosition(3, new Vector2(first.x, world.y));
            }
            if (arrow == null) { arrow = Line("Formation facing", new Color(1f, 0.85f, 0.35f), 5); arrow.loop = false; }
            arrow.enabled = formationStep == 2 && inView;
            if (arrow.enabled)
            {
                // The shaft runs 1.5 units from the anchor toward the cursor. Two head strokes go
                // back 0.3 and out 0.2 on either side of the tip.
                Vector2 direction = (world - anchor).normalized, tip = anchor + direction * 1.5f, side = new Vector2(-direction.y, direction.x);
                arrow.SetPositions(new Vector3[] { anchor, tip, tip - direction * 0.3f + side * 0.2f, tip, tip - direction * 0.3f - side * 0.2f });
            }
            live.Clear();
            foreach (MeleeAgent agent in controller.Director.Agents)
            {
                if (agent.State.team != 0 || !controller.Director.Alive(agent)) continue;
                string id = agent.State.id; live.Add(id);
                if (!rings.TryGetValue(id, out LineRenderer ring)) rings[id] = ring = Line("Selected " + id, new Color(0.35f, 0.85f, 1f), 24);
                if (!destinations.TryGetValue(id, out LineRenderer destination)) destinations[id] = destination = Line("Destination " + id, new Color(1f, 0.8f, 0.3f, 0.85f), 24);
                ring.enabled = selected.Contains(id);
                if (ring.enabled) Ellipse(ring, agent.Fighter.Feet);
                // Destination markers appear only for selected agents whose order is Move or
                // Formation.
                destination.enabled = selected.Contains(id) && (agent.State.order == SettlementMeleeOrder.Move || agent.State.order == SettlementMeleeOrder.Formation);
                if (destination.enabled) Ellipse(destination, agent.State.destination);
            }
            // Markers of agents that died or left stay allocated but hidden.
            foreach (var ring in rings) if (!live.Contains(ring.Key)) ring.Value.enabled = false;
            foreach (var destination in destinations) if (!live.Contains(destination.Key)) destination.Value.enabled = false;
            selected.RemoveWhere(id => !live.Contains(id));
        }
    }
}
