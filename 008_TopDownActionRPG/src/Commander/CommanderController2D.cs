/*
 * Runs the settlement's commander view. Start links up the camera, farm-zone, HUD, world-map and
 * overlay components, waits for the saved settlement to restore, and only then sets Ready. After
 * that, Update turns mouse and keyboard input into camera pan and zoom, selection,
 * simulation-speed changes and drag-box designations. LateUpdate draws the selection outline and
 * the designation box from the state Update left behind. A single ResourceDesignationMode, set by
 * the Begin* methods and reset by CancelResourceDesignationMode, decides whether a left-drag lays
 * roads, plans or resizes farm fields, or applies resource work orders. The Selected object feeds
 * the HUD's name, portrait and details text and is the target of OpenSelected and the
 * selected-work commands, most of which do nothing unless CanSelect holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Siege;
using TopDownActionRPG.Story;
using TopDownActionRPG.UI;
using TopDownActionRPG.WorldMap;
using UnityEngine;

namespace TopDownActionRPG.Commander
{
    /// <summary>
    /// An execution order of 50 makes this component's Update and LateUpdate run after scripts left
    /// at the default order of 0 in the same frame.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class CommanderController2D : MonoBehaviour
    {
        private Camera worldCamera;
        /// <summary>
        /// Read only in Update, together with the story's tutorial-request flag, to decide whether
        /// the tutorial hint is hidden on the first frame a modal panel or tactical mode takes
        /// over.
        /// </summary>
        private bool showingFirstContactHint;
        private TopDownCameraFollow follow;
        private PixelPerfectPresentationCamera presentation;
        private SettlementBuildGrid2D grid;
        private BuildingPlacementController2D placement;
        private SettlementCommandBookUI book;
        private SettlementCommandTableUI table;
        private StoryDialogueController2D dialogue;
        private SettlementSiegeController2D siege;
        private SettlementClock2D clock;
        private SettlementSimulationSpeed2D simulationSpeed;
        private CommanderHud2D hud;
        private WorldMapController2D worldMap;
        private WarehousePanel2D warehouse;
        private FarmZoneManager2D farmZones;
        private LineRenderer outline;
        private LineRenderer designationBox;
        private Material outlineMaterial;
        /// <summary>
        /// Screen-space cursor position from the previous frame of a middle-button drag. It is
        /// converted to world space each frame so the pan follows the cursor at any zoom.
        /// </summary>
        private Vector2 previousDrag;
        /// <summary>
        /// freePosition and freeZoom store the camera state at the end of each unblocked Update and
        /// after every SetCamera call. The first frame after a modal closes restores the camera
        /// from them.
        /// </summary>
        private Vector2 freePosition;
        /// <summary>
        /// World-space corners of the box being dragged for a designation. The start is set on
        /// press, and the end follows the cursor while the left button is held.
        /// </summary>
        private Vector2 designationStart;
        private Vector2 designationEnd;
        private bool ready;
        private bool dragging;
        /// <summary>
        /// True while a modal panel or tactical mode blocked Update on the previous frame. The
        /// false-to-true edge hides the tutorial hint, and the true-to-false edge restores speed
        /// and camera.
        /// </summary>
        private bool wasModal;
        /// <summary>
        /// Set when a left press lands on a world point while a designation mode is active. It is
        /// cleared on release, on cancel, or when the button is released over UI.
        /// </summary>
        private bool draggingDesignation;
        /// <summary>
        /// The field being expanded or shrunk. BeginFarmResize sets it after its
        /// CancelResourceDesignationMode call, because that call resets it to null.
        /// </summary>
        private FarmZone2D editingField;
        /// <summary>
        /// Unscaled-time deadline for ShowFarmPlacementFeedback. It is set five seconds ahead
        /// whenever a farm plan finishes, so the message stays visible while the game is paused.
        /// </summary>
        private float farmFeedbackUntil;
        private float freeZoom = 1f;
        /// <summary>
        /// Reused raycast buffer. IsPointerOverInterface fills it each frame and ScrollCardRow
        /// reads it later in the same Update, so ScrollCardRow depends on that call coming first.
        /// </summary>
        private readonly List<UnityEngine.EventSystems.RaycastResult> pointerHits = new List<UnityEngine.EventSystems.RaycastResult>();
        /// <summary>
        /// Runtime dialogue sequences that OpenSelected builds, keyed by sequence id so each is
        /// made and registered only once. OnDestroy destroys them.
        /// </summary>
        private readonly Dictionary<string, DialogueSequenceDefinition> briefings = new Dictionary<string, DialogueSequenceDefinition>();

        /// <summary>
        /// RoadPlanningFeedback holds the message from the last road drag and FarmEditFeedback the
        /// message from the last farm edit. CancelResourceDesignationMode and Select reset them to
        /// empty.
        /// </summary>
        public string RoadPlanningFeedback { get; private set; } = string.Empty;
        public string FarmEditFeedback { get; private set; } = string.Empty;

        /// <summary>
        /// Handles the mouse while a designation mode is active. A press records a world-space
        /// start, each held frame moves the end, and the release acts on the box for the current
        /// mode. If the press falls outside the world, ScreenToWorld fails, no drag starts, and
        /// nothing happens on release.
        /// </summary>
        private void ProcessResourceDesignationInput(UnityEngine.InputSystem.Mouse mouse, UnityEngine.Vector2 cursor)
        {
            // Start and end both begin at the press point, so a click without movement gives a
            // zero-size box that ApplyResourceWorkOrder treats as a point pick.
            if (mouse.leftButton.wasPressedThisFrame && ScreenToWorld(cursor, out var start)) { designationStart = designationEnd = start; draggingDesignation = true; }
            if (!draggingDesignation) return;
            if (ScreenToWorld(cursor, out var end)) designationEnd = end;
            // The early return keeps the box open across frames. Nothing is applied until the
            // frame in which the left button is released.
            if (!mouse.leftButton.wasReleasedThisFrame) return;
            if (ResourceDesignationMode == CommanderResourceDesignationMode.PlanRoad)
            {
                // Lay returns the number of changed cells. With no active footpath system the
                // null-conditional yields 0, so the "no change" message is shown instead.
                int changed = VillageFootpaths2D.Active?.Lay(designationStart, designationEnd, PlanningRoad) ?? 0;
                RoadPlanningFeedback = changed > 0 ? Localization.GameLocalization.Format("cards.road_laid", changed) : Localization.GameLocalization.Get("cards.road_no_change");
                // The autosave is requested only when at least one cell changed, with a 0.75
                // second delay.
                if (changed > 0) TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
            }
            else if (ResourceDesignationMode is CommanderResourceDesignationMode.PlanField or CommanderResourceDesignationMode.ExpandField or CommanderResourceDesignationMode.ShrinkField)
            {
                // All three field modes go through QueueFarmArea. Shrinking is applied there at
                // once, while planning and expanding are queued with the farm-zone manager.
                QueueFarmArea(designationStart, designationEnd);
            }
            else
            {
                // In Cancel mode, ModeWorkOrder returns ResourceWorkOrder.None, so the drag clears
                // existing orders from every target it touches.
                ApplyResourceWorkOrder(designationStart, designationEnd, ModeWorkOrder(ResourceDesignationMode));
                // Holding either Shift key keeps the mode active so several boxes can be drawn in
                // a row. Without a keyboard device, the mode ends after one box.
                if (UnityEngine.InputSystem.Keyboard.current == null || (!UnityEngine.InputSystem.Keyboard.current.leftShiftKey.isPressed
                    && !UnityEngine.InputSystem.Keyboard.current.rightShiftKey.isPressed)) CancelResourceDesignationMode();
            }
            // Reached on release in every branch. It ends the drag even when the mode stays
            // active, so the next press starts a fresh box.
            draggingDesignation = false;
        }

        /// <summary>
        /// Toggles the crop chooser. It is ignored while the farm-zone manager is still processing
        /// a queued plan or while CanSelect is false. When the "basic_farming" research is locked,
        /// it only sets the locked-farming feedback.
        /// </summary>
        public void BeginFarmFieldPlanning()
        {
            if (farmZones != null && farmZones.IsPlanning) return;
            if (!CanSelect) return;
            if (!ResearchProgression.Unlocked("basic_farming"))
            {
                FarmEditFeedback = Localization.GameLocalization.Get("progression.farming_locked");
                return;
            }
            // The open state is read before CancelResourceDesignationMode, which resets
            // ChoosingFarmCrop. A second call therefore closes the chooser instead of reopening
            // it.
            bool open = ChoosingFarmCrop;
            CancelResourceDesignationMode();
            Selected = null;
            ChoosingFarmCrop = !open;
        }

        /// <summary>
        /// While ChoosingFarmCrop is true, Update only listens for right-click or Escape to close
        /// the chooser, and all other world input waits.
        /// </summary>
        public bool ChoosingFarmCrop { get; private set; }
        public CropDefinition PlanningCrop { get; private set; }
        public VillageRoadSurface PlanningRoad { get; private set; }

        /// <summary>
        /// Enters road mode for a surface the footpath system accepts. Any other designation is
        /// cleared and the selection is dropped first, so the drag box cannot act on a previously
        /// selected object.
        /// </summary>
        public void BeginRoadPlanning(VillageRoadSurface surface)
        {
            if (!CanSelect || VillageFootpaths2D.Active == null || !VillageFootpaths2D.IsSurface(surface)) return;
            CancelResourceDesignationMode();
            Selected = null;
            PlanningRoad = surface;
            ResourceDesignationMode = CommanderResourceDesignationMode.PlanRoad;
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so a crop choice only starts planning while the chooser
        /// is open. Otherwise it returns false and changes nothing.
        /// </summary>
        public bool ChooseFarmCrop(CropDefinition crop) => ChoosingFarmCrop && BeginFarmFieldPlanning(crop);

        /// <summary>
        /// Starts field planning for a crop only if the crop can be grown and at least one of its
        /// seeds is in stock. A failed check returns false and leaves the current mode and
        /// selection as they were.
        /// </summary>
        public bool BeginFarmFieldPlanning(CropDefinition crop)
        {
            if (!CanSelect || farmZones == null || farmZones.IsPlanning || crop == null
                || !ResearchProgression.CanGrow(crop) || FarmSeedCount(crop) <= 0) return false;
            // This cancel also sets ChoosingFarmCrop to false, which closes the chooser on
            // success.
            CancelResourceDesignationMode();
            Selected = null;
            PlanningCrop = crop;
            ResourceDesignationMode = CommanderResourceDesignationMode.PlanField;
            return true;
        }

        /// <summary>
        /// Enters expand or shrink mode for the selected field. Unlike the other Begin methods, it
        /// keeps the selection, so the field stays highlighted while its area is edited.
        /// </summary>
        public void BeginFarmResize(bool shrink)
        {
            if (farmZones != null && farmZones.IsPlanning) return;
            if (!CanSelect || SelectedFarmZone == null) return;
            var field = SelectedFarmZone;
            CancelResourceDesignationMode();
            editingField = field;
            // PlanningCrop is taken from the field so the mode's state matches the crop the field
            // already grows.
            PlanningCrop = field.PlannedCrop;
            ResourceDesignationMode = shrink ? CommanderResourceDesignationMode.ShrinkField : CommanderResourceDesignationMode.ExpandField;
        }

        /// <summary>
        /// Applies a field box straight away instead of queuing it. In shrink mode it trims
        /// editingField, in expand mode it grows editingField, and in plan mode it creates a field
        /// only if seeds are still in stock. In any other state, or when planning without seeds, it
        /// cancels the mode and returns null. On success it ends the mode, selects the field when
        /// it has cells, and shows the feedback for five seconds.
        /// </summary>
        public FarmZone2D ApplyFarmArea(Vector2 start, Vector2 end)
        {
            if (!CanSelect || farmZones == null) return null;
            FarmZone2D zone;
            if (ResourceDesignationMode == CommanderResourceDesignationMode.ShrinkField)
            {
                zone = editingField;
                // A positive out count from ShrinkField selects the "protected" message with that
                // count. A zero count leaves no message.
                farmZones.ShrinkField(zone, start, end, out int blocked);
                FarmEditFeedback = blocked > 0 ? Localization.GameLocalization.Format("farm.plan.protected", blocked) : string.Empty;
            }
            else if (ResourceDesignationMode == CommanderResourceDesignationMode.ExpandField && editingField != null)
            {
                // For expanding and for new fields, a positive out count from PlanField leaves the
                // feedback empty, and a count of zero shows the obstacle message.
                zone = farmZones.PlanField(start, end, editingField.PlannedCrop, editingField, out int blocked);
                FarmEditFeedback = blocked > 0 ? string.Empty : Localization.GameLocalization.Get("build.status.obstacle");
            }
            else if (ResourceDesignationMode == CommanderResourceDesignationMode.PlanField && FarmSeedCount(PlanningCrop) > 0)
            {
                zone = farmZones.PlanField(start, end, PlanningCrop, null, out int blocked);
                FarmEditFeedback = blocked > 0 ? string.Empty : Localization.GameLocalization.Get("build.status.obstacle");
            }
            else
            {
                CancelResourceDesignationMode();
                return null;
            }
            // The feedback is saved before CancelResourceDesignationMode, which empties
            // FarmEditFeedback, and restored right after. This lets the result message outlive the
            // mode.
            string feedback = FarmEditFeedback;
            CancelResourceDesignationMode();
            FarmEditFeedback = feedback;
            // A field with no cells is not selected, so an all-blocked plan leaves nothing
            // selected and ShowFarmPlacementFeedback can show the message.
            Selected = zone != null && zone.CellCount > 0 ? zone.gameObject : null;
            farmFeedbackUntil = Time.unscaledTime + 5.0f;
            return zone;
        }

        /// <summary>
        /// Turns a released field box into work. Shrinking is forwarded to ApplyFarmArea at once,
        /// while new and expanded fields are handed to the farm-zone manager's queue along with a
        /// completion callback. Expanding reuses the edited field's crop and skips the seed check,
        /// while a new field needs at least one seed. If QueueField returns false, the mode stays
        /// active so another box can be tried.
        /// </summary>
        private void QueueFarmArea(Vector2 start, Vector2 end)
        {
            if (ResourceDesignationMode == CommanderResourceDesignationMode.ShrinkField) { ApplyFarmArea(start, end); return; }
            if (!CanSelect || farmZones == null || farmZones.IsPlanning) return;
            bool resizing = ResourceDesignationMode == CommanderResourceDesignationMode.ExpandField;
            FarmZone2D resizeZone = resizing ? editingField : null;
            CropDefinition crop = resizing ? resizeZone?.PlannedCrop : PlanningCrop;
            if (crop == null || (!resizing && FarmSeedCount(crop) <= 0)) return;
            var previousSelection = Selected;
            if (!farmZones.QueueField(start, end, crop, resizeZone, (field, created) =>
            {
                // The callback can run after this component is gone, and Unity's overloaded ==
                // reports a destroyed object as null. It also gives up if the selection changed
                // while the plan was queued, so it never overrides a later choice.
                if (this == null || Selected != previousSelection) return;
                Selected = field != null && field.CellCount > 0 ? field.gameObject : null;
                FarmEditFeedback = created > 0 ? string.Empty : Localization.GameLocalization.Get("build.status.obstacle");
                farmFeedbackUntil = Time.unscaledTime + 5.0f;
            })) return;
            // The mode ends only after the manager accepts the request. From here, the callback
            // alone sets the selection and feedback.
            CancelResourceDesignationMode();
        }

        public CommanderResourceDesignationMode ResourceDesignationMode { get; private set; }

        /// <summary>
        /// Maps a work order to its drag mode and acts as a toggle: asking for the mode that is
        /// already active turns it off. Orders without their own mode map to Cancel, whose drags
        /// clear orders.
        /// </summary>
        public void BeginResourceDesignation(ResourceWorkOrder order)
        {
            if (!CanSelect) return;
            var mode = order switch
            {
                ResourceWorkOrder.Fell => CommanderResourceDesignationMode.Fell,
                ResourceWorkOrder.ClearVegetation => CommanderResourceDesignationMode.ClearVegetation,
                ResourceWorkOrder.Mine => CommanderResourceDesignationMode.Mine,
                ResourceWorkOrder.Gather => CommanderResourceDesignationMode.Gather,
                _ => CommanderResourceDesignationMode.Cancel
            };
            if (ResourceDesignationMode == mode) { CancelResourceDesignationMode(); return; }
            CancelResourceDesignationMode();
            // Entering a resource mode also closes the crop chooser and clears the selection, so
            // the HUD switches from object details to the drag tool.
            ResourceDesignationMode = mode; draggingDesignation = false; ChoosingFarmCrop = false; Selected = null;
        }

        /// <summary>
        /// Resets every piece of designation state together: crop, edited field, road surface, both
        /// feedback strings, the mode, the drag flag and the crop chooser. The selection is left
        /// alone, so callers that want it cleared do that themselves.
        /// </summary>
        public void CancelResourceDesignationMode()
        {
            PlanningCrop = null;
            editingField = null;
            FarmEditFeedback = string.Empty;
            PlanningRoad = VillageRoadSurface.None;
            RoadPlanningFeedback = string.Empty;
            ResourceDesignationMode = CommanderResourceDesignationMode.None;
            draggingDesignation = false; ChoosingFarmCrop = false;
        }

        /// <summary>
        /// Sets an order on every designation target in the scene that the box touches and returns
        /// how many actually changed. Targets with no owner, locked targets, targets that do not
        /// support the order, and targets already carrying it are skipped, so the count only
        /// includes real changes. ResourceWorkOrder.None skips the support check and works as a
        /// clear. Each call scans every MonoBehaviour in the scene.
        /// </summary>
        public int ApplyResourceWorkOrder(Vector2 start, Vector2 end, ResourceWorkOrder order)
        {
            // Normalizing the corners lets a box be dragged in any direction. For example, from
            // (3,5) to (1,2) gives x 1..3 and y 2..5.
            float minX = Mathf.Min(start.x, end.x), maxX = Mathf.Max(start.x, end.x);
            float minY = Mathf.Min(start.y, end.y), maxY = Mathf.Max(start.y, end.y);
            // A drag shorter than 0.2 world units counts as a click at the start point. For
            // example, start (1,1) and end (1.1,1.1) give a squared length of 0.02, which is below
            // 0.04, so only targets whose bounds contain (1,1) are hit.
            bool point = (end - start).sqrMagnitude < 0.04f; int changed = 0;
            foreach (var target in FindObjectsByType<MonoBehaviour>().OfType<IResourceWorkDesignationTarget>())
            {
                if (target.Owner == null || !target.CanChangeWorkDesignation
                    || (order != ResourceWorkOrder.None && !target.SupportsWorkOrder(order))
                    || target.CurrentWorkOrder == order) continue;
                var bounds = target.WorkDesignationBounds;
                // The rectangle test includes edges and ignores z, so a box that only touches a
                // target's bounds still counts.
                bool overlaps = point ? Contains2D(bounds, start)
                    : bounds.max.x >= minX && bounds.min.x <= maxX && bounds.max.y >= minY && bounds.min.y <= maxY;
                if (!overlaps) continue;
                target.SetWorkOrder(order);
                changed++;
            }
            // The guide only hears about designations that changed at least one target.
            if (changed > 0) TopDownActionRPG.Settlement.Guidance.VillageGuideController2D.RecordDesignation(order);
            return changed;
        }

        /// <summary>
        /// Only the four resource modes have matching orders. Road, field, cancel and none modes
        /// all return ResourceWorkOrder.None.
        /// </summary>
        private static ResourceWorkOrder ModeWorkOrder(CommanderResourceDesignationMode mode) => mode switch
        {
            CommanderResourceDesignationMode.Fell => ResourceWorkOrder.Fell,
            CommanderResourceDesignationMode.ClearVegetation => ResourceWorkOrder.ClearVegetation,
            CommanderResourceDesignationMode.Mine => ResourceWorkOrder.Mine,
            CommanderResourceDesignationMode.Gather => ResourceWorkOrder.Gather,
            _ => ResourceWorkOrder.None
        };

        /// <summary>
        /// Writes the four corners of an axis-aligned rectangle into a four-point, looping
        /// LineRenderer, going counter-clockwise from bottom-left. The loop flag draws the closing
        /// edge, and z is left at 0.
        /// </summary>
        private static void SetRectangle(LineRenderer line, Vector2 start, Vector2 end)
        {
            float minX = Mathf.Min(start.x, end.x), maxX = Mathf.Max(start.x, end.x);
            float minY = Mathf.Min(start.y, end.y), maxY = Mathf.Max(start.y, end.y);
            line.SetPosition(0, new Vector3(minX, minY));
            line.SetPosition(1, new Vector3(maxX, minY));
            line.SetPosition(2, new Vector3(maxX, maxY));
            line.SetPosition(3, new Vector3(minX, maxY));
        }

        /// <summary>
        /// Picks the object under a world point. Holding V asks the occlusion component for a rear
        /// object first. Otherwise the method scans visible sprite and line renderers whose bounds
        /// contain the point and resolves each one to a selectable root. The highest score wins,
        /// where score is sorting order plus 100000 for people or 50000 for pen animals. For
        /// example, a resident sprite at order 10 scores 100010 and beats a roof at order 500. If
        /// nothing is hit, the smallest farm field with a member under the point is chosen.
        /// </summary>
        public bool SelectAt(Vector2 point)
        {
            if (!CanSelect) return false;
            if (UnityEngine.InputSystem.Keyboard.current?.vKey.isPressed == true)
            {
                var rear = GetComponent<TopDownActionRPG.Presentation.VillageOcclusion2D>()?.PickRear(point);
                if (rear != null) { Select(rear.gameObject); return true; }
            }
            GameObject best = null;
            float bestOrder = float.NegativeInfinity;
            foreach (var renderer in FindObjectsByType<Renderer>())
            {
                // Skips disabled or force-hidden renderers, sprite renderers with no sprite, and
                // every renderer that is neither a sprite nor a line renderer.
                if (!renderer.enabled || renderer.forceRenderingOff
                    || renderer is SpriteRenderer sprite && sprite.sprite == null
                    || renderer is not SpriteRenderer and not LineRenderer) continue;
                var bounds = renderer.bounds;
                if (point.x < bounds.min.x || point.x > bounds.max.x || point.y < bounds.min.y || point.y > bounds.max.y) continue;
                var selectable = ResolveSelectable(renderer);
                if (selectable == null) continue;
                bool person = selectable.GetComponent<VillageResident2D>() != null
                    || selectable.GetComponent<TopDownActionRPG.Settlement.VillageSoldierProxy2D>() != null;
                // People must also pass the padded person box, so the empty corners of a tall
                // sprite do not select them.
                if (person && !Contains2D(PersonSelectionBounds(selectable), point)) continue;
                var animal = selectable.GetComponent<AnimalBody2D>();
                var pen = animal?.Owner as LivestockPen2D;
                // Pen animals are checked against the pen's own box for that animal instead of the
                // renderer's bounds.
                if (pen != null && !Contains2D(pen.AnimalBounds(animal.AnimalId), point)) continue;
                // The sorting order of an enclosing SortingGroup is used when there is one. Only a
                // strictly higher score replaces the current best, so on ties the renderer found
                // first wins.
                float order = (person ? 100000 : pen != null ? 50000 : 0)
                    + (renderer.GetComponentInParent<UnityEngine.Rendering.SortingGroup>()?.sortingOrder
                        ?? renderer.sortingOrder);
                if (order > bestOrder) { best = selectable; bestOrder = order; }
            }
            if (best == null)
            {
                // Ordering by squared bounds size prefers the smallest field, so clicking where
                // fields overlap picks the inner one.
                best = FindObjectsByType<FarmZone2D>().Where(field => field != null && field.Members.Any(member => member != null && Contains2D(member.WorldBounds, point)))
                    .OrderBy(field => field.WorldBounds.size.sqrMagnitude).Select(field => field.gameObject).FirstOrDefault();
            }
            // Select is called even with null, so clicking empty ground clears the selection.
            Select(best);
            return best != null;
        }

        /// <summary>
        /// Ignored while CanSelect is false. Every accepted selection change also clears the farm
        /// feedback message.
        /// </summary>
        public void Select(GameObject target)
        {
            if (!CanSelect) return;
            Selected = target;
            FarmEditFeedback = string.Empty;
        }

        /// <summary>
        /// Walks up from a hit component to the object that should be selected, trying candidate
        /// types in a fixed order where the first match wins. Because residents and soldier proxies
        /// are tried before buildings, a person standing inside a building's hierarchy is selected
        /// instead of the building. Returns null when nothing matches.
        /// </summary>
        private static GameObject ResolveSelectable(Component source)
        {
            Component selected = source.GetComponentInParent<VillageResident2D>();
            selected ??= source.GetComponentInParent<TopDownActionRPG.Settlement.VillageSoldierProxy2D>();
            selected ??= source.GetComponentInParent<TreeResource2D>();
            selected ??= source.GetComponentInParent<TopDownActionRPG.Settlement.WildCropSource2D>();
            selected ??= source.GetComponentInParent<HuntingGround2D>();
            var animalForSelection = source.GetComponentInParent<AnimalBody2D>();
            // An animal kept in a livestock pen selects itself. Any other animal selects its owner
            // when the owner is a Component, and otherwise leaves the lookup to the later types.
            selected ??= animalForSelection?.Owner is LivestockPen2D ? animalForSelection : animalForSelection?.Owner as Component;
            selected ??= source.GetComponentInParent<VillageGatheringPoint2D>();
            selected ??= source.GetComponentInParent<MiningDeposit2D>();
            selected ??= source.GetComponentInParent<GroundItemPile2D>();
            var fieldItem = source.GetComponentInParent<FarmZoneMember2D>();
            // A field member selects its whole zone. The zone is checked before trade,
            // immigration, storehouse and building types.
            if (selected == null && fieldItem?.Zone != null) selected = fieldItem.Zone;
            selected ??= source.GetComponentInParent<TradePoint2D>();
            selected ??= source.GetComponentInParent<ImmigrationPoint2D>();
            selected ??= source.GetComponentInParent<TopDownActionRPG.Settlement.VillageStorehouse2D>();
            selected ??= source.GetComponentInParent<ExpeditionCommandTable2D>();
            selected ??= source.GetComponentInParent<PlacedBuilding2D>();
            return selected != null ? selected.gameObject : null;
        }

        /// <summary>
        /// Gives the world box that the selection outline traces. Fields use their world bounds,
        /// people use the padded person box, and pen animals use the pen's box for them. Hunting
        /// grounds use their visible image grown by 0.12. Anything else uses all visible child
        /// renderers merged and grown by 0.12.
        /// </summary>
        private static Bounds SelectionBounds(GameObject target)
        {
            var field = target.GetComponent<FarmZone2D>();
            if (field != null) return field.WorldBounds;
            if (target.GetComponent<VillageResident2D>() != null
                || target.GetComponent<TopDownActionRPG.Settlement.VillageSoldierProxy2D>() != null)
                return PersonSelectionBounds(target);
            if (target.TryGetComponent(out HuntingGround2D hunting)
                && hunting.Visual?.Image is { enabled: true } image)
            {
                var huntingBounds = image.bounds;
                huntingBounds.Expand(0.12f);
                return huntingBounds;
            }
            var animal = target.GetComponent<AnimalBody2D>();
            if (animal?.Owner is LivestockPen2D pen) return pen.AnimalBounds(animal.AnimalId);
            var renderers = target.GetComponentsInChildren<Renderer>()
                .Where(r => r.enabled && !r.forceRenderingOff && (r is LineRenderer || r is SpriteRenderer s && s.sprite != null))
                .ToArray();
            // The union starts from the first renderer's bounds so the origin is never included by
            // accident. With no visible renderer, a 1-unit box at the object's position is used.
            var bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds(target.transform.position, Vector3.one);
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            bounds.Expand(0.12f);
            return bounds;
        }

        /// <summary>
        /// Inclusive on all four edges, and z is ignored, so 3D bounds can be tested against a 2D
        /// point.
        /// </summary>
        private static bool Contains2D(Bounds bounds, Vector2 point) =>
            point.x >= bounds.min.x && point.x <= bounds.max.x && point.y >= bounds.min.y && point.y <= bounds.max.y;

        /// <summary>
        /// Builds a click box for people from their first enabled, non-trigger collider. It adds
        /// 0.10 to each side, 0.65 above and 0.05 below. For example, a collider from (-0.15,-0.1)
        /// to (0.15,0.1) becomes (-0.25,-0.15) to (0.25,0.75). Without such a collider, the box is
        /// 0.8 by 1.2 and runs from the object's position up to 1.2 above it.
        /// </summary>
        private static Bounds PersonSelectionBounds(GameObject target)
        {
            foreach (var collider in target.GetComponents<Collider2D>())
                if (collider.enabled && !collider.isTrigger)
                {
                    var bounds = collider.bounds;
                    // Generous clickable body + finger-friendly halo, not the tiny movement collider.
                    bounds.Encapsulate(bounds.max + new Vector3(0.10f, 0.65f));
                    // bounds.min is read after the first Encapsulate, which only moves the
                    // maximum, so the downward padding starts from the collider's original bottom.
                    bounds.Encapsulate(bounds.min - new Vector3(0.10f, 0.05f));
                    return bounds;
                }
            return new Bounds(target.transform.position + Vector3.up * 0.6f, new Vector3(0.8f, 1.2f));
        }

        /// <summary>
        /// Title for the HUD. The checks run in order and the first match wins, falling back to the
        /// GameObject's name. With nothing selected it shows the commander title.
        /// </summary>
        public string SelectionName
        {
            get
            {
                if (Selected == null) return Localization.GameLocalization.Get("commander.title");
                if (Selected.GetComponent<HuntingGround2D>() is { } hunting) return hunting.Title;
                if (Selected.GetComponent<AnimalBody2D>() is { Owner: LivestockPen2D pen })
                    return Localization.GameLocalization.Get(LivestockSpecies.For(pen.State).TitleKey);
                if (Selected.GetComponent<WildCropSource2D>() is { } wild) return wild.Title;
                if (Selected.GetComponent<VillageGatheringPoint2D>() is { } point) return point.Title;
                if (Selected.GetComponent<ImmigrationPoint2D>() != null) return Localization.GameLocalization.Get("immigration.title");
                if (Selected.GetComponent<TradePoint2D>() != null) return Localization.GameLocalization.Get("trade.title");
                if (Selected.GetComponent<FarmZone2D>() != null) return Localization.GameLocalization.Get("farm.zone.title");
                if (Selected.transform == StorySpeakerRegistry.Resolve("brandt")) return Localization.GameLocalization.Get("story.speaker.brandt");
                // A soldier proxy shows its campaign unit's callsign through the translator, or
                // "Militia" when the unit is not found.
                if (Selected.GetComponent<TopDownActionRPG.Settlement.VillageSoldierProxy2D>() is { } proxy)
                    return Localization.GameLocalization.TranslateCallsign(CampaignSession.State.FindUnit(proxy.UnitId)?.callsign ?? "Militia");
                if (Selected.GetComponent<TopDownActionRPG.Settlement.VillageStorehouse2D>() != null) return Localization.GameLocalization.Get("logistics.storehouse");
                if (Selected.GetComponent<GroundItemPile2D>() is { } pile)
                    return pile.Item != null ? pile.Item.DisplayName : Localization.GameLocalization.Get("logistics.ground_supplies");
                return Selected.GetComponent<PlacedBuilding2D>()?.DisplayName
                    ?? Selected.GetComponent<VillagerBrain2D>()?.Definition?.DisplayName
                    ?? Selected.GetComponent<TreeResource2D>()?.Definition?.DisplayName
                    ?? Selected.GetComponent<MiningDeposit2D>()?.Definition?.DisplayName
                    ?? Selected.name;
            }
        }

        /// <summary>
        /// Portrait for the HUD. Soldier rigs, villager animators, hunting grounds and pen animals
        /// supply their own image. A hunting ground that is not available gives null. Anything else
        /// uses its first child SpriteRenderer if that renderer is visible.
        /// </summary>
        public Sprite SelectionPortrait
        {
            get
            {
                if (Selected == null) return null;
                if (Selected.TryGetComponent(out RealtimeSoldierRig2D rig)) return rig.Portrait;
                if (Selected.TryGetComponent(out VillagerSpriteAnimator2D animator))
                    return animator.PortraitSprite;
                if (Selected.TryGetComponent(out HuntingGround2D hunting))
                    return hunting.Available ? hunting.Visual?.Image.sprite : null;
                if (Selected.GetComponent<AnimalBody2D>() is { Owner: LivestockPen2D pen })
                    return pen.AnimalSprite(Selected.GetComponent<AnimalBody2D>().AnimalId);
                var renderer = Selected.GetComponentInChildren<SpriteRenderer>();
                return renderer != null && renderer.enabled && !renderer.forceRenderingOff ? renderer.sprite : null;
            }
        }

        /// <summary>
        /// Multi-line HUD text for the selection. Type checks run in a fixed order and the first
        /// match returns. Fields show work and yield forecasts, unfinished buildings show
        /// construction progress and material rows, houses show the household, and residents show
        /// role, status, profession, childhood and mood. Anything that matches nothing gets the
        /// generic selection help.
        /// </summary>
        public string SelectionDetails
        {
            get
            {
                if (Selected == null) return string.Empty;
                if (Selected.GetComponent<HuntingGround2D>() is { } hunting) return hunting.Details;
                if (Selected.GetComponent<AnimalBody2D>() is { Owner: LivestockPen2D pen })
                    return pen.AnimalDetails(Selected.GetComponent<AnimalBody2D>().AnimalId);
                if (Selected.GetComponent<WildCropSource2D>() is { } wild) return wild.Details;
                if (Selected.GetComponent<VillageGatheringPoint2D>() is { } point) return point.Details;
                if (Selected.GetComponent<ProductionWorkstation2D>() is { IsRetired: true })
                    return Localization.GameLocalization.Get("wild.retired");
                if (Selected.GetComponent<LivestockPen2D>() is { } livestockPen) return livestockPen.Details;
                if (Selected.GetComponent<ImmigrationPoint2D>() != null) return FindAnyObjectByType<SettlementImmigrationController2D>()?.StatusText ?? "";
                if (Selected.GetComponent<TradePoint2D>() != null) return FindAnyObjectByType<SettlementTradeController2D>()?.StatusText ?? "";
                if (Selected.GetComponent<FarmZone2D>() is { } field)
                {
                    // The status word is paused if field work is paused, otherwise preparing while
                    // fewer cells are prepared than the field holds, otherwise working.
                    string details = Localization.GameLocalization.Format(
                        "farm.zone.details", field.PlannedCrop?.DisplayName ?? "-", field.PreparedCellCount,
                        field.CellCount, field.PlantedCellCount,
                        Localization.GameLocalization.Get(field.IsWorkPaused ? "construction.paused"
                            : field.PreparedCellCount < field.CellCount ? "farm.zone.preparing" : "farm.zone.working"),
                        Localization.GameLocalization.Get(PriorityLocalizationKey(field.WorkPriority)),
                        field.ActiveFarmerCount)
                        + "\n" + Localization.GameLocalization.Format("village.field_workers", field.WorkingFarmerCount);
                    // The forecast is added only when a crop is planned. It falls back to the
                    // crop's own name when the crop has no produce item.
                    if (field.PlannedCrop != null)
                        return details + "\n\n" + Localization.GameLocalization.Format("farm.zone.forecast",
                            field.EstimatedSeasonYield.ToString("0"), field.PlannedCrop.ProduceItem?.DisplayName
                                ?? field.PlannedCrop.DisplayName, field.EstimatedGrowthDays,
                            field.RecommendedFarmerCount)
                            + "\n" + field.SeasonalReport;
                    return details + "\n\n" + Localization.GameLocalization.Get("farm.zone.forecast_unavailable");
                }
                var brain = Selected.GetComponent<VillagerBrain2D>();
                var person = Selected.GetComponent<VillageResident2D>();
                // The pattern only matches buildings whose construction site is not complete.
                // Because it comes before the household check, an unfinished house shows
                // construction details instead.
                if (Selected.GetComponent<PlacedBuilding2D>() is { ConstructionSite:
                    { IsComplete: false } opening })
                {
                    // Material rows are built only when the building carries a supply-trip
                    // component. Without it, the rows list stays empty and no shortage or transit
                    // state is reported.
                    var worker = Selected.GetComponent<ConstructionSupplyTrip2D>();
                    var service = worker != null ? FindAnyObjectByType<VillageLogisticsService2D>() : null;
                    var stock = worker != null ? FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile : null;
                    var rows = new List<string>();
                    bool shortage = false, transit = false;
                    if (worker != null)
                    {
                        foreach (var cost in Selected.GetComponent<PlacedBuilding2D>().Definition.Costs)
                        {
                            int need = SettlementFoundingCamp.MaterialNeed(Selected.GetComponent<PlacedBuilding2D>(), cost.item);
                            int hauled = worker.InTransit(cost.item);
                            // Stocked counts the work board stockpile plus every ground pile of
                            // the same item known to the logistics service.
                            int stocked = (stock?.GetCount(cost.item) ?? 0) + (service != null ? service.Piles
                                .Where(p => p != null && p.Item == cost.item).Sum(p => p.Quantity) : 0);
                            // Remaining is the need not covered by goods in transit or in stock,
                            // clamped at zero. For example, need 10, hauled 3 and stocked 4 give
                            // remaining 3, which sets the shortage flag.
                            int remaining = Mathf.Max(0, need - hauled - stocked);
                            shortage |= remaining > 0;
                            transit |= hauled > 0;
                            // The first two numbers in each row are the cost quantity minus the
                            // current need, and the full cost quantity.
                            rows.Add(Localization.GameLocalization.Format("opening.material_progress",
                                cost.item.DisplayName, cost.quantity - need, cost.quantity, hauled, remaining));
                        }
                    }
                    // The phase is chosen in order: paused, then materials ready (active), then
                    // shortage, then in transit, then waiting for materials.
                    string phaseKey = opening.IsWorkPaused ? "construction.paused"
                        : SettlementFoundingCamp.MaterialsReady(
                            Selected.GetComponent<PlacedBuilding2D>()) ? "construction.active"
                        : shortage ? "opening.materials_short"
                        : transit ? "opening.materials_in_transit" : "opening.waiting_materials";
                    return Localization.GameLocalization.Format("construction.site_details",
                        Mathf.RoundToInt(opening.Progress * 100f),
                        Localization.GameLocalization.Get(phaseKey),
                        Localization.GameLocalization.Get(PriorityLocalizationKey(opening.WorkPriority)),
                        opening.ActiveBuilderCount)
                        + "\n" + Localization.GameLocalization.Format("graded.work_requirement",
                            opening.MinimumBuilderLevel)
                        + (opening.LaborMultiplier > 1 ? "\n" + Localization.GameLocalization.Format(
                            "opening.construction_speed", opening.LaborMultiplier) : "")
                        + (rows.Count > 0 ? "\n" + string.Join("\n", rows) : "");
                }
                var storehouse = Selected.GetComponent<TopDownActionRPG.Settlement.VillageStorehouse2D>();
                var home = Selected.GetComponent<PlacedBuilding2D>();
                // A building with housing capacity shows the household view. Its improvement
                // details are appended inside HouseholdDetails, so the improvement check below
                // only covers buildings without housing.
                if (home != null && home.HousingCapacity > 0) return HouseholdDetails(home);
                if (home?.Improvement?.Definition != null) return home.Improvement.Details;
                if (storehouse != null)
                {
                    var logistics = FindAnyObjectByType<TopDownActionRPG.Settlement.VillageLogisticsService2D>();
                    return Localization.GameLocalization.Format("logistics.storehouse_details",
                        logistics?.StoredQuantity ?? 0, 9999,
                        logistics?.Piles.Count ?? 0);
                }
                if (Selected.GetComponent<TopDownActionRPG.Settlement.GroundItemPile2D>() is { } pile)
                    return Localization.GameLocalization.Format("logistics.pile_details", pile.Quantity);
                // Resource targets such as trees and deposits show their current work order.
                if (GetResourceDesignationTarget(Selected) is { } selectedResource)
                {
                    string currentOrder = Localization.GameLocalization.Get(
                        WorkOrderLocalizationKey(selectedResource.CurrentWorkOrder));
                    return Localization.GameLocalization.Format("commander.resource.details", currentOrder);
                }
                if (Selected.GetComponent<TopDownActionRPG.Settlement.VillageSoldierProxy2D>() != null)
                    return Localization.GameLocalization.Get("soldier.quarters");
                // Both a brain and a resident component are needed for the resident view. Anything
                // else that got this far shows the generic help text.
                if (brain == null || person == null) return Localization.GameLocalization.Get("commander.selection_help");
                string role = Localization.GameLocalization.Get(RoleLocalizationKey(brain));
                string status = Localization.GameLocalization.Get(brain.StatusLocalizationKey);
                if (!string.IsNullOrEmpty(brain.CurrentWorkDisplayName))
                    status = Localization.GameLocalization.Format("resident.status.with_work",
                        status, brain.CurrentWorkDisplayName);
                string homeText = string.IsNullOrWhiteSpace(person.HomeBuildingInstanceId)
                    ? Localization.GameLocalization.Get("resident.home.none")
                    : Localization.GameLocalization.Get("resident.home.assigned");
                // The profession line appears only when the workforce reports an assigned role.
                // The two child lines appear only for children, with days to adulthood clamped at
                // zero so an overdue child shows 0.
                return Localization.GameLocalization.Format("resident.details", role, status, homeText)
                    + (brain.Workforce != null && brain.Workforce.TryGetAssignedRole(
                        brain, out var selectedRole)
                        ? "\n" + ProfessionCapability.Title(
                            selectedRole, ProfessionCapability.Level(brain, selectedRole)) : "")
                    + (VillagePopulation.IsChild(brain)
                        ? "\n" + Localization.GameLocalization.Get("population.child_help")
                          + "\n" + Localization.GameLocalization.Format("population.matures",
                              PopulationText.ResidentName(person.ResidentId),
                              System.Math.Max(0,
                                  VillagePopulation.Traits(brain).adultOnDay - CampaignSession.Settlement.day))
                        : "")
                    + "\n\n" + MoodText.Compact(person.ResidentId);
            }
        }

        /// <summary>
        /// Lists the household living in a building. Residents are found by home id, including
        /// inactive ones, and sorted by id with ordinal comparison so the numbering stays the same
        /// from frame to frame. The text then adds the household's stores, delivery status and
        /// carried goods when a household record exists, followed by numbered members, roster
        /// soldiers lodged there, and the improvement details.
        /// </summary>
        private static string HouseholdDetails(PlacedBuilding2D home)
        {
            var members = UnityEngine.Object.FindObjectsByType<VillageResident2D>(
                    UnityEngine.FindObjectsInactive.Include).Where(person => person.HomeBuildingInstanceId == home.InstanceId)
                .OrderBy(person => person.ResidentId, System.StringComparer.Ordinal).ToArray();
            var lines = new List<string>
            {
                Localization.GameLocalization.Format("household.members", members.Length, home.HousingCapacity)
            };
            // Capacity is still shown for an empty home, followed by the empty-household line.
            if (members.Length == 0) lines.Add(Localization.GameLocalization.Get("household.empty"));
            var householdState = VillageHouseholds.All?.FirstOrDefault(household => household.homeBuildingInstanceId == home.InstanceId);
            if (householdState != null)
            {
                var supplies = householdState.supplies;
                lines.Add(HouseholdClothing.Details(householdState, CampaignSession.Settlement.day));
                lines.Add(Localization.GameLocalization.Format("household.stores",
                    HouseholdSupplies.FoodCount(supplies.food), supplies.water, supplies.wood));
                // A null delivery status falls back to the idle delivery key.
                lines.Add(Localization.GameLocalization.Get(supplies.status ?? "household.delivery.idle"));
                lines.Add(Localization.GameLocalization.Format("household.cargo",
                    HouseholdSupplies.FoodCount(supplies.carriedFood), supplies.carriedWater, supplies.carriedWood));
            }
            for (int index = 0; index < members.Length; index++)
            {
                var person = members[index];
                var brain = person.GetComponent<VillagerBrain2D>();
                // This one resident id takes its name from the story speaker key instead of its
                // villager definition. Other residents fall back from idle definition, to brain
                // definition, to "-".
                string name = person.ResidentId == "founder_brandt"
                    ? Localization.GameLocalization.Get("story.speaker.brandt")
                    : person.IdleDefinition?.DisplayName ?? brain?.Definition?.DisplayName ?? "-";
                lines.Add(Localization.GameLocalization.Format("household.member", index + 1, name,
                    Localization.GameLocalization.Get(RoleLocalizationKey(brain))));
            }
            // Military lodgers come from the campaign roster, not from scene objects, so soldiers
            // away from the settlement still count.
            int military = CampaignSession.Roster.Count(member => member != null
                && member.homeBuildingInstanceId == home.InstanceId);
            if (military > 0) lines.Add(Localization.GameLocalization.Format("household.military_lodging", military));
            if (home.Improvement?.Definition != null) lines.Add(home.Improvement.Details);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Picks a role text key in order: child, then domestic, then assigned role, then idle. An
        /// assigned role becomes "village." plus its lowercased name, so a role named Farmer would
        /// give "village.farmer".
        /// </summary>
        private static string RoleLocalizationKey(VillagerBrain2D brain)
        {
            if (VillagePopulation.IsChild(brain)) return "population.child";
            if (brain?.Workforce != null && brain.Workforce.IsDomestic(brain))
                return "household.domestic";
            if (brain?.Workforce != null && brain.Workforce.TryGetAssignedRole(brain, out var role))
                return "village." + role.ToString().ToLowerInvariant();
            return "resident.role.idle";
        }

        /// <summary>
        /// The floating farm message shows only with nothing selected, a non-empty message, and
        /// less than five unscaled seconds since the plan finished.
        /// </summary>
        public bool ShowFarmPlacementFeedback => Selected == null && FarmEditFeedback.Length > 0
            && Time.unscaledTime < farmFeedbackUntil;

        /// <summary>
        /// Seed stock for a crop in the work board stockpile. It returns 0 when the crop or its
        /// seed item is null, or when there is no work board or stockpile.
        /// </summary>
        public int FarmSeedCount(CropDefinition crop) => crop?.SeedItem == null ? 0
            : FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile?.GetCount(crop.SeedItem) ?? 0;

        /// <summary>
        /// The setter does nothing when the value is unchanged. Otherwise it turns off the boundary
        /// highlight of the old field and turns it on for the new one. SelectedFarmZone reads the
        /// backing field, so the call before the assignment reaches the old object and the call
        /// after reaches the new one.
        /// </summary>
        public GameObject Selected
        {
            get { return selected; }
            private set
            {
                if (selected == value) return;
                SelectedFarmZone?.SetBoundarySelected(false);
                selected = value;
                SelectedFarmZone?.SetBoundarySelected(true);
            }
        }
        private GameObject selected;
        public bool Ready => ready;
        /// <summary>
        /// While the world map is open, the camera position comes from the map's local camera
        /// instead of the settlement camera.
        /// </summary>
        public Vector2 CameraPosition => WorldMapController2D.IsOpen && worldMap != null ? worldMap.LocalCameraPosition
            : follow != null ? follow.ContinuousPosition : Vector2.zero;
        /// <summary>
        /// Pan speed in world units per second is 0.65 of the view height, which is twice the
        /// orthographic size. For example, a size of 5 gives 6.5 units per second, and Shift
        /// doubles that to 13. The value is 8 before the camera is found.
        /// </summary>
        public float KeyboardPanSpeed => worldCamera != null ? worldCamera.orthographicSize * 2f * 0.65f : 8f;
        public float Zoom => presentation != null ? presentation.WorldZoom : 1f;
        public SettlementClock2D Clock => clock;
        public float SimulationSpeed => simulationSpeed != null ? simulationSpeed.DesiredSpeed : 1f;
        /// <summary>
        /// True while any blocking panel, book transition, command table, warehouse, modal dialogue
        /// or siege decision is open. Update stops world input and cancels designations while this
        /// holds.
        /// </summary>
        public bool IsModalOpen => CampaignPauseMenu.IsOpen || LordshipPanel2D.IsOpen
            || TopDownActionRPG.Settlement.Guidance.VillageGuideController2D.IsHandbookOpen
            || CampaignSaveLibraryPanel.IsOpen || MilitaryPopulationPanel2D.IsOpen
            || MoodPanel2D.IsOpen || TopDownActionRPG.WorldEvents.WorldEventInbox2D.IsOpen
            || WorldMapController2D.IsOpen || WorkforcePanel2D.IsOpen || HouseholdPanel2D.IsOpen
            || LivestockPenPanel2D.IsOpen || LivestockMarketPanel2D.IsOpen || LivestockTransferPanel2D.IsOpen
            || (book != null && (book.IsOpen || book.IsTransitioning)) || (table != null && table.IsOpen)
            || ProductionPanel2D.IsOpen || ResearchPanel2D.IsOpen || TradePanel2D.IsOpen
            || ImmigrationPanel2D.IsOpen || (warehouse != null && warehouse.IsOpen)
            || (dialogue != null && dialogue.IsModalActive) || SettlementSiegeController2D.IsBlockingDecision;
        public bool IsTactical => siege != null && siege.IsActive;
        /// <summary>
        /// The common gate for selection and commands. It requires the finished Start, no modal
        /// panel, no siege, no active water tool and no build mode.
        /// </summary>
        public bool CanSelect => !SettlementWater2D.ToolActive && ready && !IsModalOpen && !IsTactical && (placement == null || !placement.IsBuildModeActive);

        /// <summary>
        /// A coroutine, so setup can wait for save restoration. It first finds the camera and scene
        /// services and adds the farm-zone manager. It then hides the farm plot, seed nursery and
        /// sheep pen from the build palette. After restoration it binds old plots, adds the
        /// gameplay and presentation services, places the camera, and creates the HUD, warehouse,
        /// outline, designation box, world map, event inbox and guide. Setting ready last keeps
        /// Update idle until all of these exist.
        /// </summary>
        private IEnumerator Start()
        {
            worldCamera = Camera.main;
            follow = worldCamera.GetComponent<TopDownCameraFollow>();
            presentation = worldCamera.GetComponent<PixelPerfectPresentationCamera>();
            grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            placement = FindAnyObjectByType<BuildingPlacementController2D>();
            var farmPlotDefinition = placement?.FindDefinition("building_farm_plot");
            farmZones = gameObject.AddComponent<FarmZoneManager2D>();
            farmZones.Configure(grid, placement?.PlacementService, farmPlotDefinition);
            placement?.HideDefinitionFromPalette("building_farm_plot");
            placement?.HideDefinitionFromPalette("building_seed_nursery");
            placement?.HideDefinitionFromPalette("building_sheep_pen");
            book = FindAnyObjectByType<SettlementCommandBookUI>();
            table = FindAnyObjectByType<SettlementCommandTableUI>();
            clock = FindAnyObjectByType<SettlementClock2D>();
            var settlementState = FindAnyObjectByType<SettlementStateCoordinator>();
            while (settlementState != null && !settlementState.HasRestored) yield return null;
            farmZones.EnsureLegacyPlotsBound();
            VillageGatheringPoint2D.Create(transform);
            gameObject.AddComponent<WildCropSourceService2D>().Initialize();
            gameObject.AddComponent<SubsistenceService2D>().Initialize();
            dialogue = FindAnyObjectByType<StoryDialogueController2D>();
            siege = FindAnyObjectByType<SettlementSiegeController2D>();
            simulationSpeed = gameObject.AddComponent<SettlementSimulationSpeed2D>();
            gameObject.AddComponent<SettlementDayNightLighting2D>().Configure(clock);
            gameObject.AddComponent<SettlementAtmosphere2D>().Configure(clock);
            gameObject.AddComponent<SettlementResidentPresentation2D>();
            follow.Target = null;
            follow.BeginManualControl(grid.WorldBounds);
            var settlement = CampaignSession.Settlement;
            // The camera uses the saved position and zoom if any were stored. Otherwise it goes to
            // the founding camp when active, then to the first resident found, then to the grid
            // centre, at zoom 1.35.
            SetCamera(settlement.commanderCameraInitialized
                ? new Vector2(settlement.commanderCameraX, settlement.commanderCameraY)
                : SettlementFoundingCamp.Active ? SettlementFoundingCamp.Position
                    : (Vector2)(FindAnyObjectByType<VillageResident2D>()?.transform.position ?? (Vector3)grid.WorldBounds.center),
                settlement.commanderCameraInitialized ? settlement.commanderCameraZoom : 1.35f);
            hud = gameObject.AddComponent<CommanderHud2D>();
            hud.Configure(this);
            warehouse = gameObject.AddComponent<WarehousePanel2D>();
            warehouse.Configure(FindAnyObjectByType<TopDownActionRPG.Items.ItemInventory2D>());
            var outlineObject = new GameObject("Commander Selection Outline");
            outlineObject.transform.SetParent(transform, false);
            outline = outlineObject.AddComponent<LineRenderer>();
            // One material is shared by the outline and the designation box. It is created here
            // and destroyed in OnDestroy.
            outlineMaterial = new Material(Shader.Find("Sprites/Default"));
            outline.sharedMaterial = outlineMaterial; outline.useWorldSpace = true; outline.loop = true;
            outline.positionCount = 4; outline.startWidth = outline.endWidth = 0.045f;
            outline.startColor = outline.endColor = new Color(1.0f, 0.8f, 0.2f);
            // Sorting orders 32000 and 31999 draw both overlays above the world sprites, with the
            // outline on top of the box. Both start hidden until LateUpdate enables them.
            outline.sortingOrder = 32000; outline.enabled = false;
            var designationObject = new GameObject("Commander Resource Designation Box");
            designationObject.transform.SetParent(transform, false);
            designationBox = designationObject.AddComponent<LineRenderer>();
            designationBox.sharedMaterial = outlineMaterial; designationBox.useWorldSpace = true; designationBox.loop = true;
            designationBox.positionCount = 4; designationBox.startWidth = designationBox.endWidth = 0.055f;
            designationBox.sortingOrder = 31999; designationBox.enabled = false;
            worldMap = gameObject.AddComponent<WorldMapController2D>();
            worldMap.Configure(this);
            gameObject.AddComponent<TopDownActionRPG.WorldEvents.WorldEventInbox2D>().Configure(this, worldMap);
            gameObject.AddComponent<TopDownActionRPG.Settlement.Guidance.VillageGuideController2D>().Configure(this);
            ready = true;
        }

        private void Update()
        {
            if (CampaignPauseMenu.BlocksInput) return;
            if (!ready) return;
            UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard?.mKey.wasPressedThisFrame == true) { worldMap.Toggle(); return; }
            if (keyboard?.iKey.wasPressedThisFrame == true) { ToggleWarehouse(); return; }
            if (IsModalOpen || IsTactical)
            {
                // The hint is hidden only on the first blocked frame, when wasModal is still
                // false.
                if (!wasModal && (showingFirstContactHint || CampaignSession.Story.commanderTutorialRequested))
                    dialogue?.HideTutorialHint();
                // Each blocked frame stops any camera drag and cancels any designation, so no
                // half-drawn box survives a panel opening.
                wasModal = true; dragging = false; CancelResourceDesignationMode(); return;
            }
            // Saved before wasModal is cleared, so the Escape handling below can tell this is the
            // first frame after a modal closed.
            bool resumedFromModal = wasModal;
            if (wasModal)
            {
                simulationSpeed?.ApplyDesiredSpeed();
                // Restores the camera as it was before the modal, undoing any move a panel or the
                // world map made.
                SetCamera(freePosition, freeZoom);
                wasModal = false;
            }
            // Re-enters manual camera control each frame if something else took it, and keeps the
            // follow target cleared.
            if (!follow.IsManualControlActive) follow.BeginManualControl(grid.WorldBounds);
            follow.Target = null;
            UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            UnityEngine.InputSystem.Keyboard key = UnityEngine.InputSystem.Keyboard.current;
            bool overInterface = IsPointerOverInterface(mouse);
            if (ChoosingFarmCrop)
            {
                if (mouse?.rightButton.wasPressedThisFrame == true || key?.escapeKey.wasPressedThisFrame == true)
                    CancelResourceDesignationMode();
                // While choosing a crop, only right-click or Escape are handled. Panning, zooming
                // and selection wait until the chooser closes.
                return;
            }
            if (CanSelect && ResourceDesignationMode != CommanderResourceDesignationMode.None)
            {
                if ((mouse != null && mouse.rightButton.wasPressedThisFrame)
                    || (key != null && key.escapeKey.wasPressedThisFrame))
                {
                    CancelResourceDesignationMode();
                    return;
                }
            }
            // Coalesce simultaneous cardinal chords before advancing the grid. Opposing
            // axes cancel on each axis, so Left+Right cannot pick an arbitrary winner.
            Vector2 keyboardPan = key != null ? new Vector2(
                    (key.dKey.isPressed || key.rightArrowKey.isPressed ? 1f : 0f)
                    - (key.aKey.isPressed || key.leftArrowKey.isPressed ? 1f : 0f),
                    (key.wKey.isPressed || key.upArrowKey.isPressed ? 1f : 0f)
                    - (key.sKey.isPressed || key.downArrowKey.isPressed ? 1f : 0f))
                : Vector2.zero;
            // The direction is normalized so diagonals are not faster. The frame time is capped at
            // 0.1 s so a hitch does not jump the camera. For example, at 6.5 units per second and
            // a 0.5 s stall, the move is 0.65 units instead of 3.25.
            if (keyboardPan.sqrMagnitude > 0.01f)
            {
                CampaignSession.RecordCommanderCameraMoved();
                Pan(keyboardPan.normalized * (KeyboardPanSpeed
                    * (key != null && (key.leftShiftKey.isPressed || key.rightShiftKey.isPressed) ? 2f : 1f)
                    * Mathf.Min(Time.unscaledDeltaTime, 0.1f)));
            }
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // The wheel goes first to the production inspector, then to a card row under the
                // cursor, then to the world map's local scroll, and only then zooms. Each wheel
                // step multiplies the zoom by 0.9 when scrolling up and by 1.1 when scrolling
                // down.
                if (wheel != 0.0f && !ProductionInspector2D.IsPointerOverInspector && !ScrollCardRow(wheel))
                {
                    if (worldMap.HandleLocalScroll(wheel)) return;
                    CampaignSession.RecordCommanderCameraZoomed();
                    SetCamera(CameraPosition, Zoom * (wheel > 0.0f ? 0.9f : 1.1f));
                }
            }
            // While the melee HUD captures the world, selection, hotkeys and the end-of-frame
            // camera store are all skipped.
            if (SettlementMeleeHud2D.CapturesWorld) return;
            if (!overInterface && mouse != null)
            {
                var point = mouse.position.ReadValue();
                // The first middle-button frame only records the cursor. Later frames pan by the
                // world distance between the previous and current cursor, keeping the grabbed
                // point under the cursor.
                if (mouse.middleButton.isPressed)
                {
                    if (dragging) CampaignSession.RecordCommanderCameraMoved();
                    if (dragging && ScreenToWorld(previousDrag, out var from)
                        && ScreenToWorld(point, out var to)) Pan(from - to);
                    previousDrag = point;
                    dragging = true;
                }
                else { dragging = false; }
                // In a designation mode, the left button drives the drag box and never selects.
                if (CanSelect && ResourceDesignationMode != CommanderResourceDesignationMode.None)
                    ProcessResourceDesignationInput(mouse, point);
                else if (CanSelect && mouse.leftButton.wasPressedThisFrame && ScreenToWorld(point, out var world))
                {
                    SelectAt(world);
                    // Clicking a command table opens it right away instead of waiting for the
                    // interact action.
                    if (Selected != null && Selected.GetComponentInChildren<ExpeditionCommandTable2D>() != null) OpenSelected();
                }
                if (CanSelect && mouse.rightButton.wasPressedThisFrame)
                {
                    if (ResourceDesignationMode != CommanderResourceDesignationMode.None) CancelResourceDesignationMode();
                    else Select(null);
                }
            }
            else if (overInterface) { dragging = false; if (mouse != null && mouse.leftButton.wasReleasedThisFrame) draggingDesignation = false; }
            if (CanSelect && key != null && key.escapeKey.wasPressedThisFrame)
            {
                // Escape first lets the HUD close a card. This is skipped on the first frame after
                // a modal closes, so the Escape that closed the panel does not also close a card.
                if (!resumedFromModal && (FindAnyObjectByType<CommanderHud2D>()?.TryHandleCardEscape() ?? false))
                    return;
                if (ResourceDesignationMode != CommanderResourceDesignationMode.None)
                    CancelResourceDesignationMode();
                else
                    Select(null);
            }
            if (CanSelect && key != null && key.spaceKey.wasPressedThisFrame) ToggleSimulationPause();
            // Keys 1 to 4 set the simulation speed to 1x, 2x, 4x and 8x.
            if (CanSelect && key != null && key.digit1Key.wasPressedThisFrame) SetSimulationSpeed(1f);
            if (CanSelect && key != null && key.digit2Key.wasPressedThisFrame) SetSimulationSpeed(2f);
            if (CanSelect && key != null && key.digit3Key.wasPressedThisFrame) SetSimulationSpeed(4f);
            if (CanSelect && key != null && key.digit4Key.wasPressedThisFrame) SetSimulationSpeed(8f);
            if (CanSelect && key != null && key.tKey.wasPressedThisFrame) NextDay();
            // Stored each frame so the next return from a modal restores this camera.
            freePosition = CameraPosition; freeZoom = Zoom;
        }

        /// <summary>
        /// Raycasts the UI at the cursor and counts only GraphicRaycaster hits. Physics raycasters
        /// hitting world objects therefore do not block world input. Without a mouse or an event
        /// system it returns false and leaves pointerHits unchanged.
        /// </summary>
        private bool IsPointerOverInterface(UnityEngine.InputSystem.Mouse mouse)
        {
            if (mouse == null || UnityEngine.EventSystems.EventSystem.current == null) return false;
            pointerHits.Clear();
            var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                position = mouse.position.ReadValue(),
            };
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(data, pointerHits);
            return pointerHits.Any(hit => hit.module is UnityEngine.UI.GraphicRaycaster);
        }

        /// <summary>
        /// Uses the hits stored earlier in this frame. With no UI hit, the default result has no
        /// GameObject and the method returns false.
        /// </summary>
        private bool ScrollCardRow(float wheel)
        {
            var hit = pointerHits.FirstOrDefault(result => result.module is UnityEngine.UI.GraphicRaycaster);
            var pointer = hit.gameObject?.GetComponentInParent<TopDownActionRPG.UI.CardMenuPointer>();
            return pointer?.Scroll(wheel) == true;
        }

        /// <summary>
        /// Runs after Update, so the overlays show this frame's drag and selection. The designation
        /// box appears only during a drag in an active mode with no modal or siege. Road boxes snap
        /// to the planned cell rectangle and hide when it is empty. The box colour depends on the
        /// mode, with red for cancel and field resizing.
        /// </summary>
        private void LateUpdate()
        {
            if (outline == null) return;
            if (designationBox != null)
            {
                designationBox.enabled = draggingDesignation && ResourceDesignationMode != CommanderResourceDesignationMode.None
                    && !IsModalOpen && !IsTactical;
                if (designationBox.enabled) {
                    if (ResourceDesignationMode == CommanderResourceDesignationMode.PlanRoad
                        && VillageFootpaths2D.Active is { } roads) {
                        var plan = roads.PlanArea(designationStart, designationEnd);
                        designationBox.enabled = plan.width > 0 && plan.height > 0;
                        // PlanArea returns cell coordinates, which are turned into world space
                        // using the grid origin and cell size. For example, cells (2,3) to (5,4)
                        // with 0.5-unit cells start 1.0 and 1.5 units from the origin.
                        SetRectangle(designationBox, grid.WorldOrigin + (Vector2)plan.min * grid.CellSize,
                            grid.WorldOrigin + (Vector2)plan.max * grid.CellSize);
                    } else SetRectangle(designationBox, designationStart, designationEnd);
                    var color = ResourceDesignationMode switch
                    {
                        CommanderResourceDesignationMode.Fell => new Color(1.0f, 0.55f, 0.16f),
                        CommanderResourceDesignationMode.ClearVegetation => new Color(1.0f, 0.82f, 0.2f),
                        CommanderResourceDesignationMode.Mine => new Color(0.2f, 0.85f, 1.0f),
                        CommanderResourceDesignationMode.Gather => new Color(0.5f, 1.0f, 0.4f),
                        CommanderResourceDesignationMode.PlanField => new Color(0.95f, 0.72f, 0.18f),
                        CommanderResourceDesignationMode.PlanRoad => new Color(0.95f, 0.82f, 0.52f),
                        _ => new Color(1.0f, 0.3f, 0.24f)
                    };
                    designationBox.startColor = designationBox.endColor = color;
                }
            }
            // Fields are left out because their own boundary highlight marks them. Selections that
            // are inactive in the hierarchy are not outlined.
            outline.enabled = Selected != null && SelectedFarmZone == null && Selected.activeInHierarchy && !IsModalOpen && !IsTactical;
            if (!outline.enabled) return;
            var bounds = SelectionBounds(Selected);
            outline.SetPosition(0, new Vector3(bounds.min.x, bounds.min.y));
            outline.SetPosition(1, new Vector3(bounds.max.x, bounds.min.y));
            outline.SetPosition(2, new Vector3(bounds.max.x, bounds.max.y));
            outline.SetPosition(3, new Vector3(bounds.min.x, bounds.max.y));
        }

        /// <summary>
        /// Cleans up what Start and OpenSelected created at runtime. The briefing assets are hidden
        /// and not saved, so they are destroyed here by hand.
        /// </summary>
        private void OnDestroy()
        {
            if (outlineMaterial != null) Destroy(outlineMaterial);
            foreach (var briefing in briefings.Values) if (briefing != null) Destroy(briefing);
        }

        /// <summary>
        /// Applies the zoom first, then takes manual control and pans by the difference from the
        /// current continuous position. It finishes by recording the result as the free camera
        /// state that is restored after a modal closes.
        /// </summary>
        public void SetCamera(Vector2 position, float zoom)
        {
            presentation.SetWorldZoom(zoom);
            follow.Target = null; follow.BeginManualControl(grid.WorldBounds);
            follow.PanManual(position - follow.ContinuousPosition);
            freePosition = CameraPosition; freeZoom = Zoom;
        }

        public void Pan(Vector2 delta) => follow.PanManual(delta);
        /// <summary>
        /// Returns false when the screen point does not map into the world, and callers then skip
        /// the action.
        /// </summary>
        public bool ScreenToWorld(Vector2 point, out Vector2 world) => presentation.TryScreenToWorldPoint(point, out world);

        /// <summary>
        /// Centres on a story speaker at the current zoom, ends any designation and selects the
        /// speaker. It does nothing if selection is blocked or the speaker id does not resolve.
        /// </summary>
        public void FocusStorySpeaker(string speakerId)
        {
            if (!CanSelect) return;
            var speaker = StorySpeakerRegistry.Resolve(speakerId);
            if (speaker == null) return;
            CancelResourceDesignationMode();
            SetCamera(speaker.position, Zoom);
            Select(speaker.gameObject);
        }

        /// <summary>
        /// True when the selection has an interaction OpenSelected can perform. Unfinished
        /// construction sites and non-operational buildings never qualify. Objects without a
        /// building count as operational, so only the type list decides for them.
        /// </summary>
        public bool HasPrimaryAction => Selected != null && SelectedConstructionSite == null
            && (Selected.GetComponent<PlacedBuilding2D>()?.IsOperational ?? true)
            && (Selected.GetComponent<PlacedBuilding2D>()?.HousingCapacity > 0
                || Selected.GetComponent<LivestockPen2D>() != null
                || Selected.GetComponent<AnimalBody2D>()?.Owner is LivestockPen2D
                || Selected.GetComponent<WildCropSource2D>() is { CanChangeWorkDesignation: true }
                || Selected.GetComponent<TradePoint2D>() != null || Selected.GetComponent<ImmigrationPoint2D>() != null
                || Selected.GetComponentInChildren<ProductionWorkstation2D>() != null
                || Selected.GetComponentInChildren<ResearchWorkstation2D>() != null
                || Selected.GetComponentInChildren<ExpeditionCommandTable2D>() != null
                || Selected.GetComponent<TopDownActionRPG.Settlement.VillageStorehouse2D>() != null
                || Selected.transform == StorySpeakerRegistry.Resolve("brandt")
                || Selected.transform == StorySpeakerRegistry.Resolve("founder_militia"));
        /// <summary>
        /// Wild crop sources use their own action label, and every other selection uses the generic
        /// interact text.
        /// </summary>
        public string PrimaryActionLabel => Selected != null && Selected.GetComponent<Settlement.WildCropSource2D>() is { } wild
            ? wild.ActionLabel
            : Localization.GameLocalization.Get("commander.interact");

        /// <summary>
        /// Opens whatever interaction fits the selection, trying targets in a fixed order and
        /// stopping at the first match: household panel, wild-crop designation toggle, pen panel,
        /// immigration and trade panels, production station, command table, warehouse. Only the two
        /// story speakers reach the briefing. Any other selection does nothing.
        /// </summary>
        public void OpenSelected()
        {
            if (!CanSelect || Selected == null) return;
            var building = Selected.GetComponent<PlacedBuilding2D>();
            if (building != null && building.HousingCapacity > 0) { HouseholdPanel2D.Open(building); return; }
            if (Selected.GetComponent<Settlement.WildCropSource2D>() is { } wild) { wild.ToggleDesignation(); return; }
            if (Selected.GetComponent<LivestockPen2D>() is { } pen) { LivestockPenPanel2D.Open(pen); return; }
            if (Selected.GetComponent<AnimalBody2D>()?.Owner is LivestockPen2D animalPen) { LivestockPenPanel2D.Open(animalPen); return; }
            if (Selected.GetComponent<ImmigrationPoint2D>() != null) { ImmigrationPanel2D.Open(); return; }
            if (Selected.GetComponent<TradePoint2D>() != null) { TradePanel2D.Open(); return; }
            var station = Selected.GetComponentInChildren<ProductionWorkstation2D>();
            var commandTable = Selected.GetComponentInChildren<ExpeditionCommandTable2D>();
            if (station != null) { ProductionPanel2D.Open(station); return; }
            if (commandTable != null) { table.Open(commandTable); return; }
            if (Selected.GetComponent<TopDownActionRPG.Settlement.VillageStorehouse2D>() != null) { warehouse?.Open(); return; }
            string role = Selected.transform == StorySpeakerRegistry.Resolve("brandt") ? "brandt"
                : Selected.transform == StorySpeakerRegistry.Resolve("founder_militia") ? "founder_militia" : null;
            if (role == null || dialogue == null) return;
            string id = "commander.briefing." + role;
            // Each briefing is built once and registered with the dialogue controller. Later calls
            // reuse the cached sequence.
            if (!briefings.TryGetValue(id, out var briefing))
            {
                briefing = ScriptableObject.CreateInstance<DialogueSequenceDefinition>();
                // HideAndDontSave keeps the asset out of the hierarchy and the save, and Unity
                // does not unload such objects itself, which is why OnDestroy destroys them.
                briefing.hideFlags = HideFlags.HideAndDontSave;
                briefing.Configure(id, new[] { new DialogueLineDefinition(role, "commander.talk." + role) });
                briefings.Add(id, briefing);
                dialogue.RegisterRuntimeSequence(briefing);
            }
            // The sequence is queued as repeatable before it plays, so the same briefing can be
            // heard again.
            CampaignSession.QueueRepeatableStorySequence(id);
            dialogue.Play(id);
        }

        /// <summary>
        /// Checks only components on the object itself, not its children, and returns the first one
        /// that is a designation target.
        /// </summary>
        private static TopDownActionRPG.Settlement.IResourceWorkDesignationTarget GetResourceDesignationTarget(GameObject target)
            => target == null ? null : target.GetComponents<MonoBehaviour>().OfType<TopDownActionRPG.Settlement.IResourceWorkDesignationTarget>().FirstOrDefault();

        public bool HasSelectedResource => GetResourceDesignationTarget(Selected) != null;
        /// <summary>
        /// Lets the HUD enable an order button only when the selected target can change orders and
        /// supports that order.
        /// </summary>
        public bool CanSelectedResourceUse(ResourceWorkOrder order)
        {
            var target = GetResourceDesignationTarget(Selected);
            return target != null && target.CanChangeWorkDesignation && target.SupportsWorkOrder(order);
        }

        /// <summary>
        /// Sets an order on the selected target alone. None is always accepted as a clear. Unlike
        /// ApplyResourceWorkOrder, the guide is told even when the target already had that order.
        /// </summary>
        public void ApplySelectedResourceOrder(ResourceWorkOrder order)
        {
            if (!CanSelect) return;
            var target = GetResourceDesignationTarget(Selected);
            if (target == null || !target.CanChangeWorkDesignation) return;
            if (order == ResourceWorkOrder.None || target.SupportsWorkOrder(order))
            {
                target.SetWorkOrder(order);
                TopDownActionRPG.Settlement.Guidance.VillageGuideController2D.RecordDesignation(order);
            }
        }
        
        /// <summary>
        /// The selected building's construction site, or null once the site is complete or the
        /// selection is not a building.
        /// </summary>
        public ConstructionSite2D SelectedConstructionSite
        {
            get
            {
                var building = Selected != null ? Selected.GetComponent<PlacedBuilding2D>() : null;
                return building != null && building.ConstructionSite != null && !building.ConstructionSite.IsComplete
                    ? building.ConstructionSite : null;
            }
        }

        public FarmZone2D SelectedFarmZone => Selected != null ? Selected.GetComponent<FarmZone2D>() : null;
        public BuildingImprovement2D SelectedImprovement => Selected != null ? Selected.GetComponent<BuildingImprovement2D>() : null;
        public void ImproveSelected()
        {
            // Starts the selected improvement using the work board stockpile, and does nothing
            // when there is no improvement.
            if (CanSelect) SelectedImprovement?.TryStart(FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile);
        }

        /// <summary>
        /// Sets the selected field's crop by its index in the field's list of available crops.
        /// Indices outside the list are ignored.
        /// </summary>
        public void SetSelectedFarmCropAt(int index)
        {
            var field = SelectedFarmZone;
            if (!CanSelect || field == null || index < 0 || index >= field.AvailableCrops.Count) return;
            field.SetPlannedCrop(field.AvailableCrops[index]);
        }

        /// <summary>
        /// A selected field takes precedence. Otherwise the unfinished construction site of the
        /// selected building is paused or resumed.
        /// </summary>
        public void ToggleSelectedConstructionPause()
        {
            if (!CanSelect) return;
            if (SelectedFarmZone != null) SelectedFarmZone.SetWorkPaused(!SelectedFarmZone.IsWorkPaused);
            else if (SelectedConstructionSite != null) SelectedConstructionSite.SetWorkPaused(!SelectedConstructionSite.IsWorkPaused);
        }

        /// <summary>
        /// Fields again take precedence over construction sites. With neither selected, nothing
        /// happens.
        /// </summary>
        public void SetSelectedConstructionPriority(ConstructionWorkPriority priority)
        {
            if (!CanSelect) return;
            if (SelectedFarmZone != null) SelectedFarmZone.SetWorkPriority(priority);
            else if (SelectedConstructionSite != null) SelectedConstructionSite.SetWorkPriority(priority);
        }

        /// <summary>
        /// Cancels the selected work. A field is removed through the farm-zone manager and
        /// deselected only if the removal succeeded. For an unfinished building, an upgrade in
        /// progress is cancelled back to the stockpile. Otherwise the building is removed through
        /// the placement service, which deselects it and requests an autosave.
        /// </summary>
        public void CancelSelectedManagedWork()
        {
            if (!CanSelect) return;
            var field = SelectedFarmZone;
            if (field != null)
            {
                if (farmZones != null && farmZones.RemoveZone(field))
                    Selected = null;
                return;
            }
            var building = SelectedConstructionSite?.Building;
            if (building?.Improvement?.IsUpgrading == true)
                building.Improvement.TryCancel(FindAnyObjectByType<TopDownActionRPG.Settlement.VillageWorkBoard2D>()?.Stockpile);
            else if (building != null && placement?.PlacementService != null
                && placement.PlacementService.TryRemove(building, out _))
            {
                Selected = null;
                TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
            }
        }

        /// <summary>
        /// Text keys for the current order shown in resource details. None and any order not listed
        /// use the "none" key.
        /// </summary>
        private static string WorkOrderLocalizationKey(ResourceWorkOrder order) => order switch
        {
            ResourceWorkOrder.Fell => "commander.order.fell",
            ResourceWorkOrder.ClearVegetation => "commander.order.clear_vegetation",
            ResourceWorkOrder.Mine => "commander.order.mine",
            ResourceWorkOrder.Gather => "commander.order.gather",
            _ => "commander.order.none"
        };

        /// <summary>
        /// Normal and any unlisted priority map to the normal key.
        /// </summary>
        private static string PriorityLocalizationKey(ConstructionWorkPriority priority) => priority switch
        {
            ConstructionWorkPriority.Low => "construction.priority.low",
            ConstructionWorkPriority.High => "construction.priority.high",
            ConstructionWorkPriority.Urgent => "construction.priority.urgent",
            _ => "construction.priority.normal"
        };

        /// <summary>
        /// Opens the guide's handbook with no page argument, and only when selection is allowed.
        /// </summary>
        public void OpenBook()
        {
            if (CanSelect)
                GetComponent<TopDownActionRPG.Settlement.Guidance.VillageGuideController2D>()
                    ?.OpenHandbook(null);
        }

        /// <summary>
        /// Closing is always allowed. Opening is blocked by modals, siege and build mode. Before
        /// Start has added the warehouse panel, both branches do nothing.
        /// </summary>
        public void ToggleWarehouse()
        {
            if (warehouse != null && warehouse.IsOpen) { warehouse.Close(); return; }
            if (IsModalOpen || IsTactical || (placement != null && placement.IsBuildModeActive)) return;
            warehouse?.Open();
        }

        /// <summary>
        /// Ends any designation and drops the selection before entering build mode. Build mode then
        /// makes CanSelect false until it ends.
        /// </summary>
        public void Build()
        {
            if (!CanSelect) return;
            CancelResourceDesignationMode();
            Selected = null; placement.TryEnterBuildMode();
        }
        public void NextDay()
        {
            // Advances the farm day cycle by one day when selection is allowed and such a cycle
            // exists.
            if (CanSelect) UnityEngine.Object.FindAnyObjectByType<FarmDayCycle2D>()?.AdvanceDay();
        }
        public void SetSimulationSpeed(float speed)
        {
            // Speed changes only need the absence of modals and siege. Unlike most commands here,
            // they work during build mode or a water tool.
            if (!IsModalOpen && !IsTactical) simulationSpeed?.SetSpeed(speed);
        }
        public void ToggleSimulationPause()
        {
            // Uses the same gate as SetSimulationSpeed, and the space bar reaches it through
            // Update.
            if (!IsModalOpen && !IsTactical) simulationSpeed?.TogglePause();
        }
    }
}
