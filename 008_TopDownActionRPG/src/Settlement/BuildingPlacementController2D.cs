/*
 * Runs the player's build, demolish and move tools on top of a placement service, a build grid and
 * a preview renderer. Each frame Update reads the keyboard and mouse: B, N or M enter build mode
 * with a tool, the pointer is snapped to a grid anchor or resolved to a placed building, and a
 * left click commits through the service. The preview step writes previewAnchor, previewValid,
 * previewReason and hoveredToolBuilding, and the click handlers read them, so the preview must run
 * before the click in the same frame. Demolition needs two clicks on the same building. A moved
 * building stays suspended until it is relocated or the move is cancelled, which restores it to
 * its recorded anchor and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Owns the player-facing build, demolish and move tool flow: pick a definition, move an
    /// integer grid highlight, and confirm the action. Actual construction, removal and relocation
    /// are left to BuildingPlacementService2D.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildingPlacementController2D : MonoBehaviour
    {
        [SerializeField] private Camera worldCamera;
        [SerializeField] private PixelPerfectPresentationCamera pixelPresentation;
        [SerializeField] private TopDownCameraFollow cameraFollow;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        [SerializeField] private SettlementPlayerInput2D playerInput;
        [SerializeField] private SettlementBuildGrid2D buildGrid;
        [SerializeField] private BuildingPlacementService2D placementService;
        [SerializeField] private BuildingPlacementPreview2D placementPreview;
        /// <summary>
        /// Palette order matters: a definition's palette slot is its index modulo
        /// DefinitionsPerPalettePage and its page is the index divided by it.
        /// </summary>
        [SerializeField] private BuildingDefinition[] definitions = Array.Empty<BuildingDefinition>();
        /// <summary>
        /// One page holds ten slots, matching the number keys 1 to 9 and 0 read by
        /// WasBuildSlotPressed.
        /// </summary>
        public const int DefinitionsPerPalettePage = 10;
        /// <summary>
        /// Pages below this count are padded with empty slots; Configure raises it to at least 2
        /// again, because the Min attribute only constrains the inspector.
        /// </summary>
        [SerializeField, Min(2)] private int minimumPalettePages = 2;
        [SerializeField, Min(1f)] private float buildCameraPanSpeed = 12f;
        private CommanderController2D commander;
        /// <summary>
        /// The commander is looked up lazily and cached; while none exists in the scene, every
        /// access repeats the scene search.
        /// </summary>
        private bool IsCommanderModal
        {
            get
            {
                if (commander == null)
                {
                    commander = FindAnyObjectByType<CommanderController2D>();
                }

                return commander != null && commander.IsModalOpen;
            }
        }
        public bool IsBuildModeActive { get; private set; }
        public BuildingToolMode ActiveTool { get; private set; }
        /// <summary>
        /// Null when selectedIndex is -1, which happens when the palette is empty or an empty
        /// padded page is selected.
        /// </summary>
        public BuildingDefinition SelectedDefinition =>
            definitions != null && selectedIndex >= 0 && selectedIndex < definitions.Length ? definitions[selectedIndex] : null;
        public IReadOnlyList<BuildingDefinition> Definitions => definitions ?? Array.Empty<BuildingDefinition>();
        public int SelectedPalettePage => selectedPalettePage;
        /// <summary>
        /// Takes the larger of the page floor and the pages needed: 23 definitions need ceil(2.3) =
        /// 3 pages, while 5 definitions need 1 but are padded to 2.
        /// </summary>
        public int PalettePageCount => Mathf.Max(Mathf.Max(2, minimumPalettePages), Mathf.CeilToInt(DefinitionCount / (float)DefinitionsPerPalettePage));
        public bool CanSelectPreviousPalettePage => selectedPalettePage > 0;
        public bool CanSelectNextPalettePage => selectedPalettePage < PalettePageCount - 1;
        public bool PreviewIsValid => previewValid;
        public string StatusMessage => previewReason;
        /// <summary>
        /// Priority is the building being moved, then the one awaiting demolition confirmation,
        /// then the one under the pointer.
        /// </summary>
        public PlacedBuilding2D ToolTarget => movingBuilding != null ? movingBuilding : pendingDemolition != null ? pendingDemolition : hoveredToolBuilding;
        /// <summary>
        /// In Build mode this is the palette selection; in the other tools it is the definition of
        /// the current tool target.
        /// </summary>
        public BuildingDefinition InspectedDefinition => ActiveTool == BuildingToolMode.Build ? SelectedDefinition : ToolTarget != null ? ToolTarget.Definition : null;
        public int PlacedBuildingCount => placementService != null ? placementService.PlacedBuildingCount : 0;
        public BuildingPlacementService2D PlacementService => placementService;
        public int DefinitionCount => definitions?.Length ?? 0;
        /// <summary>
        /// Doubles as the status text and as the out parameter that service calls write their
        /// failure or success reason into.
        /// </summary>
        private string previewReason = string.Empty;
        /// <summary>
        /// Last anchor snapped by a preview update; Build clicks and Move drops act on this cell,
        /// not on a fresh pointer read.
        /// </summary>
        private Vector2Int previewAnchor;
        private int selectedIndex;
        private int selectedPalettePage;
        private bool previewValid;
        /// <summary>
        /// Null means the gate orientation is inferred from the grid at the anchor; true or false
        /// pins it vertical or horizontal.
        /// </summary>
        private bool? gateOrientation;
        /// <summary>
        /// Flipping adds 180 degrees to the gate rotation in TryPlace.
        /// </summary>
        private bool gateFlipped;
        private bool previewGateVertical;
        /// <summary>
        /// Recomputed on every demolish or move preview, so it only reflects the pointer as of the
        /// last UpdatePreview.
        /// </summary>
        private PlacedBuilding2D hoveredToolBuilding;
        /// <summary>
        /// Set by the first demolition click; a second click on the same building confirms removal.
        /// </summary>
        private PlacedBuilding2D pendingDemolition;
        private PlacedBuilding2D movingBuilding;
        /// <summary>
        /// Recorded before the building is suspended so CancelPendingToolAction can put it back
        /// exactly where it was.
        /// </summary>
        private Vector2Int movingOriginalAnchor;
        private Vector3 movingOriginalPosition;

        /// <summary>
        /// Falls back to every loaded BuildingDefinition asset when the palette has no match, so
        /// definitions hidden from the palette can still be found by id.
        /// </summary>
        public BuildingDefinition FindDefinition(string buildingId)
        {
            return definitions?.FirstOrDefault(definition => definition != null && definition.BuildingId == buildingId)
                ?? Resources.FindObjectsOfTypeAll<BuildingDefinition>().FirstOrDefault(definition => definition.BuildingId == buildingId);
        }

        /// <summary>
        /// Removes every entry with this id but keeps null entries; later definitions shift down,
        /// so the clamped selection may now point at a different definition. With 12 definitions
        /// and index 11 selected, removing one leaves 11 entries and the index is clamped to 10.
        /// </summary>
        public void HideDefinitionFromPalette(string buildingId)
        {
            if (definitions == null || string.IsNullOrWhiteSpace(buildingId))
            {
                return;
            }

            definitions = definitions.Where(definition => definition == null || definition.BuildingId != buildingId).ToArray();
            selectedIndex = definitions.Length == 0 ? -1 : Mathf.Clamp(selectedIndex, 0, definitions.Length - 1);
            selectedPalettePage = Mathf.Clamp(selectedPalettePage, 0, PalettePageCount - 1);
        }

        /// <summary>
        /// These three ids are never offered in the palette built from the inspector list.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            HideDefinitionFromPalette("building_small_stone_fence");
            HideDefinitionFromPalette("building_large_stone_fence");
            HideDefinitionFromPalette("building_pasture_sign");
        }

        private void Update()
        {
            // While the commander's modal is open, no build input is read, including the tool
            // hotkeys and Escape.
            if (IsCommanderModal)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            // The chain of else-ifs lets at most one tool hotkey act per frame, with B winning
            // over N and M.
            if (keyboard != null && keyboard.bKey.wasPressedThisFrame)
            {
                TryActivateTool(BuildingToolMode.Build);
            }
            else if (keyboard != null && keyboard.nKey.wasPressedThisFrame)
            {
                TryActivateTool(BuildingToolMode.Demolish);
            }
            else if (keyboard != null && keyboard.mKey.wasPressedThisFrame && !CommanderMode.Enabled)
            {
                TryActivateTool(BuildingToolMode.Move);
            }

            if (!IsBuildModeActive)
            {
                return;
            }

            // Palette, page and gate keys only apply to the Build tool.
            if (ActiveTool == BuildingToolMode.Build)
            {
                ProcessSelectionInput(keyboard);
            }

            UpdateBuildCamera(keyboard);

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                ExitBuildMode();
                return;
            }

            // Right click first backs out of a held move or pending demolition; only when nothing
            // was pending does it leave build mode.
            if (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame)
            {
                if (CancelPendingToolAction())
                {
                    UpdatePreview();
                }
                else
                {
                    ExitBuildMode();
                }

                return;
            }

            // Refreshed before the click is handled so previewAnchor, previewValid and
            // hoveredToolBuilding describe the pointer this frame.
            UpdatePreview();

            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                // Clicks on the build HUD belong to the HUD and must not also place or demolish in
                // the world.
                if (SettlementSandboxOverlay.IsPointerOverBuildHud(Mouse.current.position.ReadValue()))
                {
                    return;
                }

                HandlePrimaryToolAction();
                // Redrawn after the action so the preview matches the state it left, such as a
                // removed or relocated building.
                UpdatePreview();
            }
        }

        /// <summary>
        /// Leaving build mode here restores any suspended building and releases the movement block,
        /// camera control and interaction claim.
        /// </summary>
        private void OnDisable()
        {
            ExitBuildMode();
        }

        /// <summary>
        /// Wires the controller from code instead of the inspector; the pixel-perfect and follow
        /// components are taken from the camera and the input component from the coordinator's
        /// object.
        /// </summary>
        public void Configure(
            Camera camera,
            PlayerActionCoordinator2D coordinator,
            SettlementBuildGrid2D grid,
            BuildingPlacementService2D service,
            BuildingPlacementPreview2D preview,
            BuildingDefinition[] buildDefinitions)
        {
            worldCamera = camera;
            pixelPresentation = worldCamera != null ? worldCamera.GetComponent<PixelPerfectPresentationCamera>() : null;
            cameraFollow = worldCamera != null ? worldCamera.GetComponent<TopDownCameraFollow>() : null;
            actionCoordinator = coordinator;
            playerInput = actionCoordinator != null ? actionCoordinator.GetComponent<SettlementPlayerInput2D>() : null;
            buildGrid = grid;
            placementService = service;
            placementPreview = preview;
            placementPreview?.Configure(buildGrid);
            definitions = buildDefinitions ?? Array.Empty<BuildingDefinition>();

            // Only the two fence ids are hidden here, then page and selection are clamped to the
            // new list length.
            HideDefinitionFromPalette("building_small_stone_fence");
            HideDefinitionFromPalette("building_large_stone_fence");
            minimumPalettePages = Mathf.Max(2, minimumPalettePages);
            selectedPalettePage = Mathf.Clamp(selectedPalettePage, 0, PalettePageCount - 1);
            selectedIndex = definitions.Length == 0 ? -1 : Mathf.Clamp(selectedIndex, 0, definitions.Length - 1);
        }

        /// <summary>
        /// Returns false without changing state when a modal is open, build mode is already on, the
        /// palette is empty or a required component is missing.
        /// </summary>
        public bool TryEnterBuildMode()
        {
            if (IsCommanderModal)
            {
                return false;
            }

            if (IsBuildModeActive || definitions == null || definitions.Length == 0 || buildGrid == null || placementService == null || placementPreview == null)
            {
                return false;
            }

            // The coordinator can refuse if another interaction holds the player; the check comes
            // before any state changes, so a refusal leaves nothing to undo.
            if (actionCoordinator != null && !actionCoordinator.TryBeginInteraction(this))
            {
                return false;
            }

            IsBuildModeActive = true;
            ActiveTool = BuildingToolMode.Build;
            // Page 0 also selects the first definition, so every entry into build mode starts from
            // the first palette entry.
            SelectPalettePage(0);

            // The cursor may be far from the settler during construction. Keep reachability arrows and
            // construction restrictions, but do not reject otherwise-valid cells merely for distance.
            placementService.SetPlayerDistanceRestriction(false);
            playerInput?.SetMovementBlocked(this, true);
            // Camera panning is confined to the grid's world bounds while the tool is open.
            cameraFollow?.BeginManualControl(buildGrid.WorldBounds);
            RefreshBuildAreaOutline();
            UpdatePreview();
            return true;
        }

        /// <summary>
        /// Does nothing when build mode is off, so it can be called from OnDisable and Escape
        /// without double release.
        /// </summary>
        public void ExitBuildMode()
        {
            if (!IsBuildModeActive)
            {
                return;
            }

            // Runs first so a building held by the Move tool is reactivated at its original spot
            // before the tool state is cleared.
            CancelPendingToolAction();
            IsBuildModeActive = false;
            if (playerInput != null)
            {
                playerInput.SetMovementBlocked(this, false);
            }

            if (cameraFollow != null)
            {
                cameraFollow.EndManualControl(returnToTarget: true);
            }

            if (actionCoordinator != null)
            {
                actionCoordinator.EndInteraction(this);
            }

            if (placementPreview != null)
            {
                placementPreview.HideAll();
            }

            previewValid = false;
            previewReason = string.Empty;
            hoveredToolBuilding = null;
            pendingDemolition = null;
        }

        /// <summary>
        /// Enters build mode if needed, so a hotkey can both open the tools and choose one.
        /// </summary>
        public bool TryActivateTool(BuildingToolMode tool)
        {
            if (!IsBuildModeActive && !TryEnterBuildMode())
            {
                return false;
            }

            return SelectTool(tool);
        }

        public bool SelectTool(BuildingToolMode tool)
        {
            if (!IsBuildModeActive)
            {
                return false;
            }

            // Switching to a different tool drops a held move or pending demolition; reselecting
            // the current tool keeps them.
            if (ActiveTool != tool)
            {
                CancelPendingToolAction();
            }

            ActiveTool = tool;
            hoveredToolBuilding = null;
            previewValid = false;
            // Demolish and Move start with an instruction; Build starts blank until UpdatePreview
            // fills in the status.
            previewReason = tool == BuildingToolMode.Demolish ? GameLocalization.Get("build.status.select_demolish") : tool == BuildingToolMode.Move ? GameLocalization.Get("build.status.select_move") : string.Empty;
            RefreshBuildAreaOutline();
            UpdatePreview();
            return true;
        }

        /// <summary>
        /// Rejects indices outside the palette without changing the selection.
        /// </summary>
        public bool SelectDefinition(int index)
        {
            if (definitions == null || index < 0 || index >= definitions.Length)
            {
                return false;
            }

            // Choosing a different definition resets the gate to an inferred orientation and
            // unflipped hinge; reselecting the same one keeps them.
            if (selectedIndex != index)
            {
                gateOrientation = null;
                gateFlipped = false;
            }

            selectedIndex = index;
            // The page follows the selection: index 13 puts the palette on page 1.
            selectedPalettePage = index / DefinitionsPerPalettePage;
            if (IsBuildModeActive)
            {
                RefreshBuildAreaOutline();
                UpdatePreview();
            }

            return true;
        }

        /// <summary>
        /// Returns null for slots past the end of the list, which is what the padded pages show.
        /// </summary>
        public BuildingDefinition GetDefinitionForPaletteSlot(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= DefinitionsPerPalettePage)
            {
                return null;
            }

            int definitionIndex = selectedPalettePage * DefinitionsPerPalettePage + slotIndex;
            return definitions != null && definitionIndex >= 0 && definitionIndex < definitions.Length
                ? definitions[definitionIndex]
                : null;
        }

        /// <summary>
        /// Page 1 slot 4 maps to index 14; an index past the list makes SelectDefinition return
        /// false and leaves the selection unchanged.
        /// </summary>
        public bool SelectPaletteSlot(int slotIndex)
        {
            int definitionIndex = selectedPalettePage * DefinitionsPerPalettePage + slotIndex;
            return SelectDefinition(definitionIndex);
        }

        /// <summary>
        /// Selecting a page always selects its first slot; on a padded page beyond the list, such
        /// as page 1 with 5 definitions, the first index is 10 and the selection becomes -1.
        /// </summary>
        public bool SelectPalettePage(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= PalettePageCount)
            {
                return false;
            }

            selectedPalettePage = pageIndex;
            int firstDefinition = selectedPalettePage * DefinitionsPerPalettePage;
            selectedIndex = definitions != null && firstDefinition < definitions.Length ? firstDefinition : -1;
            if (IsBuildModeActive)
            {
                RefreshBuildAreaOutline();
                UpdatePreview();
            }

            return true;
        }

        public bool TryPlaceSelected(Vector2Int anchor, out PlacedBuilding2D placedBuilding)
        {
            return TryPlace(SelectedDefinition, anchor, out placedBuilding);
        }

        /// <summary>
        /// Reports a missing service through previewReason and otherwise leaves validation and the
        /// failure text to the service.
        /// </summary>
        public bool TryPlace(BuildingDefinition definition, Vector2Int anchor, out PlacedBuilding2D placedBuilding)
        {
            if (placementService == null)
            {
                placedBuilding = null;
                previewReason = GameLocalization.Get("build.status.service_missing");
                return false;
            }

            // Only the pasture gate gets a rotation: 90 for vertical plus 180 when flipped, so a
            // vertical flipped gate is placed at 270 and a horizontal unflipped one at 0.
            int rotation = definition != null && definition.BuildingId == "building_pasture_gate"
                ? ((gateOrientation ?? LivestockGate2D.InferVertical(buildGrid, anchor)) ? 90 : 0) + (gateFlipped ? 180 : 0)
                : 0;
            return placementService.TryPlace(definition, anchor, out placedBuilding, out previewReason, rotation);
        }

        /// <summary>
        /// Lists cost entries as name and quantity separated by two spaces, skipping entries with
        /// no item or a non-positive quantity; if nothing remains it returns "Free".
        /// </summary>
        public string FormatSelectedCost()
        {
            BuildingDefinition definition = SelectedDefinition;
            if (definition == null || definition.Costs.Count == 0)
            {
                return "Free";
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < definition.Costs.Count; i++)
            {
                ItemAmount cost = definition.Costs[i];
                if (cost.item == null || cost.quantity <= 0)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append("  ");
                }

                builder.Append(cost.item.DisplayName);
                builder.Append(' ');
                builder.Append(cost.quantity);
            }

            return builder.Length > 0 ? builder.ToString() : "Free";
        }

        private void ProcessSelectionInput(Keyboard keyboard)
        {
            if (keyboard == null || definitions == null)
            {
                return;
            }

            // The first R press inverts the inferred orientation at the current preview anchor and
            // pins it; later presses toggle the pinned value.
            if (keyboard.rKey.wasPressedThisFrame)
            {
                if (SelectedDefinition?.BuildingId == "building_pasture_gate")
                    gateOrientation = !(gateOrientation ?? LivestockGate2D.InferVertical(buildGrid, previewAnchor));
            }

            if (keyboard.fKey.wasPressedThisFrame)
            {
                if (SelectedDefinition?.BuildingId == "building_pasture_gate")
                    gateFlipped = !gateFlipped;
            }

            // A page key only ends processing when the page actually changed; at the first or last
            // page the number keys are still read this frame.
            if (keyboard.qKey.wasPressedThisFrame && SelectPalettePage(selectedPalettePage - 1))
            {
                return;
            }

            if (keyboard.eKey.wasPressedThisFrame && SelectPalettePage(selectedPalettePage + 1))
            {
                return;
            }

            // The first pressed slot key in order wins and selects a slot on the current page.
            for (int i = 0; i < DefinitionsPerPalettePage; i++)
            {
                if (WasBuildSlotPressed(keyboard, i))
                {
                    SelectPaletteSlot(i);
                    return;
                }
            }
        }

        private void UpdateBuildCamera(Keyboard keyboard)
        {
            // Manual panning is skipped entirely whenever any CommanderController2D exists in the
            // scene.
            if (GetComponent<CommanderController2D>() != null || FindAnyObjectByType<CommanderController2D>() != null)
            {
                return;
            }

            if (cameraFollow == null)
            {
                return;
            }

            Vector2 direction = Vector2.zero;
            if (keyboard != null)
            {
                // Opposing keys cancel out, so each axis is -1, 0 or 1 before the gamepad is
                // considered.
                direction.x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f)
                    - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                direction.y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f)
                    - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                Vector2 stick = gamepad.leftStick.ReadValue();
                // The stick replaces the keys only when it is pushed further, so a light stick
                // touch does not override a held key.
                if (stick.sqrMagnitude > direction.sqrMagnitude)
                {
                    direction = stick;
                }
            }

            // Diagonal keys give (1, 1) with length about 1.41; normalizing keeps diagonal panning
            // at the same speed as straight panning.
            if (direction.sqrMagnitude > 1f)
            {
                direction.Normalize();
            }

            // Unscaled time keeps panning working when the game's time scale is zero; at 12 units
            // per second and 60 frames per second each frame moves 0.2 units.
            cameraFollow.PanManual(direction * (buildCameraPanSpeed * Time.unscaledDeltaTime));
        }

        private void RefreshBuildAreaOutline()
        {
            if (placementPreview == null || buildGrid == null)
            {
                return;
            }

            // Only Build with a selection, or Move while a building is held, has a definition
            // whose allowed area is outlined; the other states hide the preview.
            BuildingDefinition representativeDefinition = ActiveTool == BuildingToolMode.Build
                ? SelectedDefinition
                : ActiveTool == BuildingToolMode.Move && movingBuilding != null
                    ? movingBuilding.Definition
                    : null;

            if (representativeDefinition == null)
            {
                placementPreview.HideAll();
                return;
            }

            // Definitions without a restricted area are outlined over the whole grid.
            if (!buildGrid.TryGetAllowedArea(representativeDefinition, out Rect allowedArea))
            {
                allowedArea = buildGrid.WorldBounds;
            }

            placementPreview.ShowBuildArea(allowedArea);
        }

        private void UpdatePreview()
        {
            // Demolish and Move have their own preview logic; everything below is the Build path.
            switch (ActiveTool)
            {
                case BuildingToolMode.Demolish:
                    UpdateDemolitionPreview();
                    return;
                case BuildingToolMode.Move:
                    UpdateMovePreview();
                    return;
            }

            BuildingDefinition definition = SelectedDefinition;
            if (definition == null || buildGrid == null || placementService == null || placementPreview == null)
            {
                previewValid = false;
                previewReason = GameLocalization.Get("build.status.not_selected");
                placementPreview?.Hide();
                return;
            }

            if (!TryResolvePointerWorld(out Vector2 pointerWorld))
            {
                previewValid = false;
                previewReason = GameLocalization.Get("build.status.pointer_outside");
                placementPreview.Hide();
                return;
            }

            // The anchor is snapped for the footprint, and the center derived from it positions
            // the ghost so it lines up with the cells it would occupy.
            previewAnchor = buildGrid.SnapAnchor(pointerWorld, definition.Footprint);
            Vector2 previewCenter = buildGrid.GetPlacementCenter(previewAnchor, definition.Footprint);
            // CanPlace writes its failure reason into the status; only a success is replaced with
            // the generic can-build text.
            previewValid = placementService.CanPlace(definition, previewAnchor, out previewReason);
            if (previewValid)
            {
                previewReason = GameLocalization.Get("build.status.can_build");
            }

            // The gate preview uses the same pinned or inferred orientation that TryPlace will use
            // for the same anchor.
            previewGateVertical = definition.BuildingId == "building_pasture_gate"
                ? gateOrientation ?? LivestockGate2D.InferVertical(buildGrid, previewAnchor)
                : false;
            if (definition.BuildingId == "building_pasture_gate")
            {
                previewReason += "\n" + GameLocalization.Get(previewGateVertical ? "pasture.gate_vertical" : "pasture.gate_horizontal")
                    + "\n" + GameLocalization.Get(gateFlipped ? "pasture.gate_hinge_flipped" : "pasture.gate_hinge");
            }
            placementPreview.Show(definition, previewCenter, previewValid, previewGateVertical, gateFlipped, null);
        }

        /// <summary>
        /// With no building under the pointer, the status still shows a pending confirmation so the
        /// player can return to that building.
        /// </summary>
        private void UpdateDemolitionPreview()
        {
            hoveredToolBuilding = null;
            if (placementPreview == null || !TryResolvePointerWorld(out Vector2 pointerWorld) || !TryResolvePlacedBuilding(pointerWorld, out hoveredToolBuilding))
            {
                previewValid = false;
                previewReason = pendingDemolition != null ? GameLocalization.Format("build.status.confirm_demolish", pendingDemolition.Definition.DisplayName) : GameLocalization.Get("build.status.select_demolish");
                placementPreview?.Hide();
                return;
            }

            // Hovering the pending building means the next click removes it; previewValid is then
            // false, and the highlight itself is always drawn as invalid.
            bool confirming = hoveredToolBuilding == pendingDemolition;
            previewValid = !confirming;
            previewReason = confirming
                ? GameLocalization.Format("build.status.confirm_demolish", hoveredToolBuilding.Definition.DisplayName)
                : GameLocalization.Format("build.status.choose_demolish", hoveredToolBuilding.Definition.DisplayName);
            ShowBuildingPreview(hoveredToolBuilding, valid: false);
        }

        /// <summary>
        /// Works in two phases: with nothing held it picks a building under the pointer, and once a
        /// building is held it previews its destination.
        /// </summary>
        private void UpdateMovePreview()
        {
            hoveredToolBuilding = null;
            if (movingBuilding == null)
            {
                if (placementPreview == null || !TryResolvePointerWorld(out Vector2 pointerWorld) || !TryResolvePlacedBuilding(pointerWorld, out hoveredToolBuilding))
                {
                    previewValid = false;
                    previewReason = GameLocalization.Get("build.status.select_move");
                    placementPreview?.Hide();
                    return;
                }

                previewValid = true;
                previewReason = GameLocalization.Format("build.status.choose_move", hoveredToolBuilding.Definition.DisplayName);
                ShowBuildingPreview(hoveredToolBuilding, valid: true);
                return;
            }

            BuildingDefinition definition = movingBuilding.Definition;
            if (definition == null || buildGrid == null || placementService == null || placementPreview == null
                || !TryResolvePointerWorld(out Vector2 destinationWorld))
            {
                previewValid = false;
                previewReason = GameLocalization.Get("build.status.invalid_move");
                placementPreview?.Hide();
                return;
            }

            // The destination is snapped and checked the same way as a new placement, but through
            // CanRelocate so the held building's own cells do not block it.
            previewAnchor = buildGrid.SnapAnchor(destinationWorld, definition.Footprint);
            Vector2 previewCenter = buildGrid.GetPlacementCenter(previewAnchor, definition.Footprint);
            previewValid = placementService.CanRelocate(movingBuilding, previewAnchor, out previewReason);
            if (previewValid)
            {
                previewReason = GameLocalization.Get("build.status.confirm_move");
            }

            // The ghost copies the held building's gate orientation and housing exterior so it
            // looks like the building being moved.
            var gate = movingBuilding.GetComponent<LivestockGate2D>();
            placementPreview.Show(definition, previewCenter, previewValid,
                gate != null && gate.Vertical, gate != null && gate.Flipped,
                movingBuilding.GetComponent<HousingAppearance2D>()?.CurrentExterior);
        }

        private void HandlePrimaryToolAction()
        {
            switch (ActiveTool)
            {
                case BuildingToolMode.Build:
                    TryPlaceSelected(previewAnchor, out _);
                    break;
                case BuildingToolMode.Demolish:
                    HandleDemolitionClick();
                    break;
                case BuildingToolMode.Move:
                    HandleMoveClick();
                    break;
            }
        }

        private void HandleDemolitionClick()
        {
            // Clicking empty ground drops any pending demolition instead of keeping it armed.
            if (hoveredToolBuilding == null)
            {
                pendingDemolition = null;
                previewReason = GameLocalization.Get("build.status.no_demolish");
                return;
            }

            // A first click, or a click on a different building, only arms demolition; removal
            // needs a second click on the same building.
            if (pendingDemolition != hoveredToolBuilding)
            {
                pendingDemolition = hoveredToolBuilding;
                previewReason = GameLocalization.Format("build.status.confirm_demolish", pendingDemolition.Definition.DisplayName);
                return;
            }

            // The pending field is cleared before removal so a failed TryRemove does not leave the
            // building armed.
            PlacedBuilding2D confirmed = pendingDemolition;
            pendingDemolition = null;
            placementService.TryRemove(confirmed, out previewReason);
        }

        private void HandleMoveClick()
        {
            if (movingBuilding == null)
            {
                if (hoveredToolBuilding == null)
                {
                    previewReason = GameLocalization.Get("build.status.no_move");
                    return;
                }

                // The service may refuse to pick a building up; its reason becomes the status and
                // nothing is suspended.
                if (!placementService.CanBeginRelocation(hoveredToolBuilding, out previewReason))
                {
                    return;
                }

                movingBuilding = hoveredToolBuilding;
                // Anchor and position are stored before suspension so a later cancel can
                // reactivate the building where it was.
                movingOriginalAnchor = movingBuilding.Anchor;
                movingOriginalPosition = movingBuilding.transform.position;
                movingBuilding.SuspendForRelocation();
                hoveredToolBuilding = null;
                RefreshBuildAreaOutline();
                previewReason = GameLocalization.Get("build.status.choose_destination");
                return;
            }

            // Drops only go through when this frame's preview found the destination valid;
            // otherwise the building stays held.
            if (!previewValid)
            {
                return;
            }

            // On failure the building stays held and the service's reason is shown, so the player
            // can try another cell.
            if (placementService.TryRelocate(movingBuilding, previewAnchor, out previewReason))
            {
                movingBuilding = null;
                RefreshBuildAreaOutline();
            }
        }

        /// <summary>
        /// Returns whether a move or demolition was actually pending; Update uses this to choose
        /// between backing out and leaving build mode.
        /// </summary>
        private bool CancelPendingToolAction()
        {
            bool cancelled = false;
            if (movingBuilding != null)
            {
                movingBuilding.ReactivateAt(movingOriginalAnchor, movingOriginalPosition);
                movingBuilding = null;
                cancelled = true;
            }

            if (pendingDemolition != null)
            {
                pendingDemolition = null;
                cancelled = true;
            }

            hoveredToolBuilding = null;
            return cancelled;
        }

        private void ShowBuildingPreview(PlacedBuilding2D building, bool valid)
        {
            if (building == null || building.Definition == null || placementPreview == null || buildGrid == null)
            {
                placementPreview?.Hide();
                return;
            }

            Vector2 center = buildGrid.GetPlacementCenter(building.Anchor, building.Definition.Footprint);
            var gate = building.GetComponent<LivestockGate2D>();
            placementPreview.Show(building.Definition, center, valid, gate != null && gate.Vertical, gate != null && gate.Flipped, building.GetComponent<HousingAppearance2D>()?.CurrentExterior);
        }

        private bool TryResolvePlacedBuilding(Vector2 pointerWorld, out PlacedBuilding2D building)
        {
            // Grid occupancy is tried first; the sprite scan below catches clicks on parts of a
            // building drawn outside its occupied cells.
            if (buildGrid != null && buildGrid.TryGetOccupantAtWorld(pointerWorld, out building))
            {
                return true;
            }

            building = null;
            float closestDistance = float.PositiveInfinity;
            // Only active, registered buildings count, and every one in the scene is scanned on
            // each call.
            var buildings = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude);
            for (int i = 0; i < buildings.Length; ++i)
            {
                PlacedBuilding2D candidate = buildings[i];
                if (candidate == null || !candidate.IsRegistered)
                {
                    continue;
                }

                bool inside = false;
                var renderers = candidate.GetComponentsInChildren<SpriteRenderer>();
                for (int j = 0; j < renderers.Length; ++j)
                {
                    SpriteRenderer renderer = renderers[j];
                    if (renderer != null && renderer.enabled && renderer.sprite != null)
                    {
                        Bounds b = renderer.bounds;
                        // The test point takes the renderer's own depth so the bounds check is
                        // effectively two-dimensional.
                        if (b.Contains(new Vector3(pointerWorld.x, pointerWorld.y, renderer.bounds.center.z)))
                        {
                            inside = true;
                            break;
                        }
                    }
                }

                if (!inside)
                {
                    continue;
                }

                // When several sprites overlap the pointer, the building whose transform is
                // nearest wins, by squared distance.
                float distance = ((Vector2)candidate.transform.position - pointerWorld).sqrMagnitude;
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    building = candidate;
                }
            }

            return building != null;
        }

        private bool TryResolvePointerWorld(out Vector2 world)
        {
            world = default;
            if (Mouse.current == null || worldCamera == null)
            {
                return false;
            }

            Vector2 screenPoint = Mouse.current.position.ReadValue();
            // A pointer over the build HUD counts as outside the world, so the ghost hides while
            // the player uses the HUD.
            if (SettlementSandboxOverlay.IsPointerOverBuildHud(screenPoint))
            {
                return false;
            }

            // The pixel-perfect camera's own conversion is tried first; the plain camera
            // projection is the fallback.
            if (pixelPresentation != null && pixelPresentation.TryScreenToWorldPoint(screenPoint, out world))
            {
                return true;
            }

            // The depth is the camera's distance to the z = 0 plane: a camera at z = -10 projects
            // at depth 10, landing the point at z = 0.
            Vector3 projected = worldCamera.ScreenToWorldPoint(new Vector3(
                screenPoint.x,
                screenPoint.y,
                -worldCamera.transform.position.z));
            world = projected;
            return true;
        }

        /// <summary>
        /// Fills only references left unset, so inspector or Configure values take precedence.
        /// </summary>
        private void ResolveReferences()
        {
            if (worldCamera == null) worldCamera = Camera.main;

            if (pixelPresentation == null) pixelPresentation = worldCamera != null ? worldCamera.GetComponent<PixelPerfectPresentationCamera>() : null;

            if (cameraFollow == null) cameraFollow = worldCamera != null ? worldCamera.GetComponent<TopDownCameraFollow>() : null;

            // The input component is only found when the coordinator was already assigned, since
            // the coordinator is not looked up here.
            if (playerInput == null) playerInput = actionCoordinator != null ? actionCoordinator.GetComponent<SettlementPlayerInput2D>() : null;

            if (placementService == null) placementService = GetComponent<BuildingPlacementService2D>();

            // Without a service on this object, one is created with a placement distance of 7 and
            // placed buildings parented under a sibling named "Placed Buildings" if present.
            if (placementService == null)
            {
                var settler = actionCoordinator != null ? actionCoordinator.transform : null;
                var inventory = settler != null ? settler.GetComponent<ItemInventory2D>() : null;
                var navigation = GetComponent<DynamicNavigationGrid2D>();
                var parent = transform.parent != null ? transform.parent.Find("Placed Buildings") : null;

                placementService = gameObject.AddComponent<BuildingPlacementService2D>();
                placementService.Configure(settler, inventory, buildGrid, navigation, parent, placementDistance: 7f);
            }

            if (placementPreview == null) placementPreview = GetComponent<BuildingPlacementPreview2D>();

            if (placementPreview == null)
            {
                placementPreview = gameObject.AddComponent<BuildingPlacementPreview2D>();
            }

            // Always reconfigured so the preview uses the grid resolved above, whether or not the
            // preview already existed.
            placementPreview.Configure(buildGrid);
        }

        /// <summary>
        /// The top-row digit and the numpad digit count the same; numbers outside 1 to 9 never
        /// match.
        /// </summary>
        private static bool WasNumberPressed(Keyboard keyboard, int number)
        {
            switch (number)
            {
                case 1: return keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame;
                case 2: return keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame;
                case 3: return keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame;
                case 4: return keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame;
                case 5: return keyboard.digit5Key.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame;
                case 6: return keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame;
                case 7: return keyboard.digit7Key.wasPressedThisFrame || keyboard.numpad7Key.wasPressedThisFrame;
                case 8: return keyboard.digit8Key.wasPressedThisFrame || keyboard.numpad8Key.wasPressedThisFrame;
                case 9: return keyboard.digit9Key.wasPressedThisFrame || keyboard.numpad9Key.wasPressedThisFrame;
                default: return false;
            }
        }

        /// <summary>
        /// Slots 0 to 8 map to keys 1 to 9 and slot 9 maps to 0, following keyboard layout rather
        /// than digit value.
        /// </summary>
        private static bool WasBuildSlotPressed(Keyboard keyboard, int index)
        {
            if (index < 9)
            {
                return WasNumberPressed(keyboard, index + 1);
            }

            switch (index)
            {
                case 9: return keyboard.digit0Key.wasPressedThisFrame || keyboard.numpad0Key.wasPressedThisFrame;
                case 10: return keyboard.minusKey.wasPressedThisFrame;
                default: return false;
            }
        }
    }
}
