/*
 * Draws the settlement HUD with Unity's immediate-mode GUI, reading live state from the placement
 * controller, inventory, stamina, clock and workforce components on every OnGUI pass. While build
 * mode is active it shows a resource panel, a building details panel and a ten-slot palette hotbar
 * with page arrows. Otherwise it shows the interaction prompt. The stamina bar and the three tool
 * buttons appear in both cases. The static layout helpers derive every rectangle from
 * Screen.safeArea, and IsPointerOverBuildHud uses the same helpers, so its hit test matches where
 * panels are drawn. Styles are built lazily on the first OnGUI and rebuilt after ConfigureFont
 * clears them. While CommanderMode is enabled, drawing and the day hotkey are skipped.
 */
using TopDownActionRPG.Characters;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Only one overlay per GameObject. The serialized references below may be left empty, because
    /// every draw path that can run with them missing falls back to placeholder values.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SettlementSandboxOverlay : MonoBehaviour
    {
        /// <summary>
        /// The hotbar width is split into this many equal slots, and the slot keys run 1 to 9 and
        /// then 0.
        /// </summary>
        private const int BuildSlotCount = 10;
        /// <summary>
        /// Also reused as the text offset in resource rows, where it clears the 34px icon, and as
        /// the width inset of the details help label.
        /// </summary>
        private const float BuildPageArrowWidth = 44f;
        private const float BuildPageArrowGap = 8f;
        /// <summary>
        /// Shared by the resource panel and the details panel, so the two stack in one right-hand
        /// column.
        /// </summary>
        private const float BuildSidePanelWidth = 290f;
        /// <summary>
        /// Three buttons plus two gaps make the toolbar 3*76 + 2*8 = 244 px wide.
        /// </summary>
        private const float BuildToolButtonSize = 76f;
        private const float BuildToolButtonGap = 8f;

        /// <summary>
        /// Loaded through ArtResources in EnsureStyles. Any of these may be missing, and each has a
        /// fallback there.
        /// </summary>
        private const string StandardHolderResource = "UI/CommandBook/Holders/HolderStandard";
        private const string EmphasisHolderResource = "UI/CommandBook/Holders/HolderEmphasis";
        private const string HeaderDividerResource = "UI/CommandBook/Holders/HeaderDivider";
        private const string BuildToolCircleResource = "UI/CommandBook/Holders/BuildToolCircle";

        /// <summary>
        /// When placement is null, build mode is never entered, so the build-mode draw methods can
        /// use placement without checking it.
        /// </summary>
        [SerializeField] private BuildingPlacementController2D placement;
        [SerializeField] private PlayerInteractor2D interactor;
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private WaterContainer2D water;
        /// <summary>
        /// Not set by Configure. OnGUI looks it up in the scene when it is still null.
        /// </summary>
        [SerializeField] private PlayerStamina2D stamina;
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private SettlementClock2D clock;
        [SerializeField] private VillageWorkforceManager2D workforce;
        [SerializeField] private ItemDefinition wood;
        [SerializeField] private ItemDefinition stone;
        [SerializeField] private ItemDefinition seeds;
        [SerializeField] private ItemDefinition produce;
        [SerializeField] private Font uiFont;
        /// <summary>
        /// darkPanelStyle doubles as the "styles built" flag: EnsureStyles rebuilds every style
        /// whenever it is null.
        /// </summary>
        private GUIStyle darkPanelStyle;
        private GUIStyle darkTitleStyle;
        private GUIStyle darkBodyStyle;
        private GUIStyle holderStyle;
        private GUIStyle selectedHolderStyle;
        private GUIStyle titleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle smallStyle;
        private GUIStyle centeredSmallStyle;
        private GUIStyle slotKeyStyle;
        private GUIStyle detailBodyStyle;
        private GUIStyle promptStyle;
        private GUIStyle buildControlsStyle;
        private GUIStyle pageArrowStyle;
        private GUIStyle toolButtonStyle;
        private GUIStyle toolKeyStyle;
        private GUIStyle toolNameStyle;
        private GUIStyle staminaBarStyle;
        /// <summary>
        /// A 1x1 texture created in EnsureStyles. It is hidden from the scene and destroyed in
        /// OnDestroy.
        /// </summary>
        private Texture2D darkPanelBackground;
        private Sprite headerDivider;

        /// <summary>
        /// Stores the references only. Styles that are already built keep their old font, so use
        /// ConfigureFont to change the font after the first OnGUI.
        /// </summary>
        public void Configure(BuildingPlacementController2D placementController, PlayerInteractor2D playerInteractor,
            ItemInventory2D playerInventory, WaterContainer2D waterContainer, FarmDayCycle2D cycle,
            SettlementClock2D settlementClock, VillageWorkforceManager2D workforceManager,
            ItemDefinition woodItem, ItemDefinition stoneItem, ItemDefinition seedItem,
            ItemDefinition produceItem, Font font = null)
        {
            placement = placementController;
            interactor = playerInteractor;
            inventory = playerInventory;
            water = waterContainer;
            dayCycle = cycle;
            clock = settlementClock;
            workforce = workforceManager;
            wood = woodItem;
            stone = stoneItem;
            seeds = seedItem;
            produce = produceItem;
            uiFont = font;
        }

        /// <summary>
        /// Clearing the styles makes the next OnGUI rebuild all of them with the new font.
        /// </summary>
        public void ConfigureFont(Font font)
        {
            uiFont = font;
            ResetStyles();
        }

        private void Update()
        {
            // Commander mode owns input, so the T hotkey is ignored there.
            if (CommanderMode.Enabled)
            {
                return;
            }

            if (Keyboard.current != null && Keyboard.current.tKey.wasPressedThisFrame)
            {
                // The day advances only when the cycle does not block it and build mode is off.
                // With no day cycle, the null-conditional call does nothing.
                if (dayCycle == null || !dayCycle.IsAdvanceBlocked)
                {
                    if (placement == null || !placement.IsBuildModeActive)
                    {
                        dayCycle?.AdvanceDay();
                    }
                }
            }
        }

        /// <summary>
        /// Unity can call this several times per frame, once per GUI event such as layout and
        /// repaint. Styles are built here because GUI.skin can only be read inside OnGUI.
        /// </summary>
        private void OnGUI()
        {
            if (CommanderMode.Enabled)
            {
                return;
            }

            if (stamina == null)
            {
                // The scene search repeats on every OnGUI call until a PlayerStamina2D exists.
                stamina = FindAnyObjectByType<PlayerStamina2D>();
            }

            EnsureStyles();
            // safeArea has its origin at the bottom-left, but GUI rects use a top-left origin. The
            // helpers convert with Screen.height minus a safe-area edge.
            Rect safe = Screen.safeArea;

            if (placement != null && placement.IsBuildModeActive)
            {
                DrawBuildModeHud(safe);
                if (!CommanderMode.Enabled)
                {
                    DrawStaminaBar(safe);
                }
                // The tool buttons are drawn in both branches so that build mode can also be
                // entered by clicking them.
                DrawBuildToolButtons(GetBuildToolBarRect(safe));
            }
            else
            {
                DrawInteractionPrompt(safe);
                DrawStaminaBar(safe);
                DrawBuildToolButtons(GetBuildToolBarRect(safe));
            }
        }

        /// <summary>
        /// Lets world input ignore pointer positions over the HUD. In commander mode it raycasts
        /// the EventSystem, and any hit whose module is a GraphicRaycaster counts as over the HUD.
        /// With no EventSystem it reports false.
        /// </summary>
        public static bool IsPointerOverBuildHud(Vector2 screenPosition)
        {
            if (CommanderMode.Enabled)
            {
                EventSystem eventSystem = EventSystem.current;
                if (eventSystem == null)
                {
                    return false;
                }

                var eventData = new PointerEventData(eventSystem) { position = screenPosition };
                var results = new System.Collections.Generic.List<RaycastResult>();
                eventSystem.RaycastAll(eventData, results);
                return results.Exists(hit => hit.module is GraphicRaycaster);
            }

            Rect safe = Screen.safeArea;
            // Input positions have y measured up from the bottom, while GUI rects measure it down
            // from the top. For example, with Screen.height 1080 and pointer y 100, the GUI y is
            // 980.
            Vector2 guiPosition = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            // Build mode is not checked here, so the hotbar, arrow and side-panel areas count even
            // while they are hidden. The prompt and the stamina bar are not tested.
            return GetBuildHotbarRect(safe).Contains(guiPosition)
                || GetPreviousPageButtonRect(safe).Contains(guiPosition)
                || GetNextPageButtonRect(safe).Contains(guiPosition)
                || GetBuildToolBarRect(safe).Contains(guiPosition)
                || GetBuildResourceRect(safe).Contains(guiPosition)
                || GetBuildDetailsRect(safe).Contains(guiPosition);
        }

        /// <summary>
        /// Screen.height minus safe.yMax is the top inset in GUI coordinates, so the 430x272 panel
        /// sits 12 px below the top-left corner of the safe area. Its rows stack through GUILayout,
        /// and FlexibleSpace pushes the controls line to the bottom.
        /// </summary>
        private void DrawSettlementSummary(Rect safe)
        {
            float footerTop = Screen.height - safe.yMax;
            float panelY = footerTop + 12f;
            var panel = new Rect(safe.xMin + 12f, panelY, 430f, 272f);
            GUI.Box(panel, GUIContent.none, darkPanelStyle);
            GUILayout.BeginArea(new Rect(panel.x + 12f, panel.y + 9f, panel.width - 24f, panel.height - 18f));
            GUILayout.Label(GameLocalization.Get("hud.title"), darkTitleStyle);
            GUILayout.Label(GameLocalization.Format("common.day_format", ResolveDay()) + "  " + ResolveTime()
                + "    " + GameLocalization.Get("hud.water") + " " + ResolveWater(), darkBodyStyle);
            GUILayout.Label(GameLocalization.Get("hud.stamina") + " " + ResolveStamina(), darkBodyStyle);
            GUILayout.Label(FormatWorkforce(), darkBodyStyle);
            GUILayout.Label(
                $"{GameLocalization.Get("build.wood")} {ResolveCount(wood)}    " +
                $"{GameLocalization.Get("build.stone")} {ResolveCount(stone)}    " +
                $"{GameLocalization.Get("hud.seed")} {ResolveCount(seeds)}    " +
                $"{GameLocalization.Get("item.carrot")} {ResolveCount(produce)}", darkBodyStyle);
            GUILayout.Label(GameLocalization.Get("hud.tools"), darkTitleStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(GameLocalization.Get("hud.controls"), darkBodyStyle);
            GUILayout.EndArea();
        }

        private void DrawBuildModeHud(Rect safe)
        {
            // Each panel gets its rectangle from the same static helpers that
            // IsPointerOverBuildHud uses.
            DrawBuildResourcePanel(GetBuildResourceRect(safe));
            DrawBuildingDetails(GetBuildDetailsRect(safe));
            DrawBuildHotbar(GetBuildHotbarRect(safe));
        }

        private void DrawBuildResourcePanel(Rect panel)
        {
            GUI.Box(panel, GUIContent.none, holderStyle);
            // Two fixed 35px rows spaced 39 px apart, one for wood and one for stone.
            DrawResourceRow(new Rect(panel.x + 16f, panel.y + 10f, panel.width - 32f, 35f), wood);
            DrawResourceRow(new Rect(panel.x + 16f, panel.y + 49f, panel.width - 32f, 35f), stone);
        }

        private void DrawResourceRow(Rect row, ItemDefinition item)
        {
            if (item != null && item.Icon != null)
            {
                DrawSprite(new Rect(row.x, row.y, 34f, 34f), item.Icon);
            }

            // A null item shows the generic resources label, and ResolveCount gives it 0.
            string label = item != null ? item.DisplayName : GameLocalization.Get("overview.resources");
            GUI.Label(new Rect(row.x + BuildPageArrowWidth, row.y + 2f, row.width - BuildPageArrowWidth, 31f),
                $"{label}：{ResolveCount(item)}", bodyStyle);
        }

        /// <summary>
        /// With nothing inspected, the panel shows only the tool title and its help text.
        /// </summary>
        private void DrawBuildingDetails(Rect panel)
        {
            GUI.Box(panel, GUIContent.none, holderStyle);
            BuildingDefinition def = placement.InspectedDefinition;
            if (def == null)
            {
                string mode = placement.ActiveTool == BuildingToolMode.Demolish
                    ? GameLocalization.Get("build.mode_demolish")
                    : placement.ActiveTool == BuildingToolMode.Move
                        ? GameLocalization.Get("build.mode_move")
                        : GameLocalization.Get("build.palette") + " " + (placement.SelectedPalettePage + 1)
                        + " / " + placement.PalettePageCount;
                string help = placement.ActiveTool == BuildingToolMode.Demolish
                    ? GameLocalization.Get("build.demolish_help")
                    : placement.ActiveTool == BuildingToolMode.Move
                        ? GameLocalization.Get("build.move_help")
                        : GameLocalization.Get("build.no_buildings");
                GUI.Label(new Rect(panel.x + 18f, panel.y + 28f, panel.width - 36f, 36f), mode, titleStyle);
                GUI.Label(new Rect(panel.x + 22f, panel.y + 82f, panel.width - BuildPageArrowWidth, 80f), help, detailBodyStyle);
                return;
            }

            // Below the divider the content flows down through a running y, so each section's
            // height shifts the ones after it.
            float x = panel.x + 18f;
            float width = panel.width - 36f;
            GUI.Label(new Rect(x, panel.y + 13f, width, 32f), def.DisplayName, titleStyle);
            DrawDivider(new Rect(x, panel.y + 47f, width, 10f));

            float previewSize = 96f;
            // A 96x82 box centred horizontally. DrawSprite keeps the sprite's aspect inside it.
            DrawSprite(new Rect(panel.center.x - previewSize * 0.5f, panel.y + 59f, previewSize, 82f), def.PreviewSprite);

            float y = panel.y + 149f;
            string costHeading = placement.ActiveTool == BuildingToolMode.Demolish
                ? GameLocalization.Get("build.demolish_refund")
                : placement.ActiveTool == BuildingToolMode.Move
                    ? GameLocalization.Get("build.move_rules")
                    : GameLocalization.Get("build.material_cost");
            GUI.Label(new Rect(x, y, width, 25f), costHeading, bodyStyle);
            y += 27f;
            // Move mode shows a note that the building is preserved instead of listing material
            // costs.
            if (placement.ActiveTool == BuildingToolMode.Move)
            {
                GUI.Label(new Rect(x, y, width, 48f), GameLocalization.Get("build.move_preserves"), detailBodyStyle);
                y += 50f;
            }
            else if (def.Costs.Count == 0)
            {
                GUI.Label(new Rect(x, y, width, 25f), GameLocalization.Get("build.no_materials"), smallStyle);
                y += 28f;
            }
            else
            {
                foreach (ItemAmount cost in def.Costs)
                {
                    // Entries with no item or a non-positive quantity are skipped. If every entry
                    // is skipped, nothing appears under the heading, because the no-materials line
                    // only shows for an empty list.
                    if (cost.item == null || cost.quantity <= 0)
                    {
                        continue;
                    }

                    DrawSprite(new Rect(x, y, 25f, 25f), cost.item.Icon);
                    RequirementChecklistGUI.Draw(new Rect(x + 32f, y, width - 32f, 25f),
                        RequirementChecklist.Items(new[] { cost }, item => inventory != null ? inventory.GetCount(item) : 0, false), smallStyle);
                    y += 28f;
                }
            }

            y += 4f;
            GUI.Label(new Rect(x, y, width, 25f), GameLocalization.Get("build.description"), bodyStyle);
            y += 25f;
            // At least 36 px. Wrapped text grows it, and the sections below move down with it.
            float descriptionHeight = Mathf.Max(36f, detailBodyStyle.CalcHeight(new GUIContent(def.Description), width));
            GUI.Label(new Rect(x, y, width, descriptionHeight), def.Description, detailBodyStyle);
            y += descriptionHeight + 5f;
            GUI.Label(new Rect(x, y, width, 25f), GameLocalization.Get("build.function"), bodyStyle);
            y += 25f;
            // A second line adds the research status for the building's required research id.
            string functionText = def.FunctionDescription + "\n" + PrototypeAccess.ResearchStatus(def.RequiredResearchId);
            float functionHeight = Mathf.Max(38f, RequirementChecklistGUI.Height(functionText, detailBodyStyle, width));
            RequirementChecklistGUI.Draw(new Rect(x, y, width, functionHeight), functionText, detailBodyStyle);

            Color previous = GUI.color;
            // Green when the placement preview is valid, red otherwise. The previous colour is
            // restored straight after so later controls are not tinted.
            GUI.color = placement.PreviewIsValid ? new Color(0.14f, 0.48f, 0.28f, 1f) : new Color(0.68f, 0.2f, 0.17f, 1f);
            // Anchored 42 px above the panel bottom rather than following y.
            GUI.Label(new Rect(x, panel.yMax - 42f, width, 28f), placement.StatusMessage, centeredSmallStyle);
            GUI.color = previous;
        }

        private void DrawBuildHotbar(Rect bar)
        {
            BuildingDefinition hoveredDefinition = null;
            // The bar width from GetBuildHotbarRect is already a multiple of the slot count, so
            // each slot is between 48 and 72 px wide.
            float slotWidth = bar.width / BuildSlotCount;
            // The arrows recompute their rects from Screen.safeArea. That gives the same positions
            // as the bar passed in, because both come from GetBuildHotbarRect.
            DrawPageButton(GetPreviousPageButtonRect(Screen.safeArea), "Q", "◀", placement.CanSelectPreviousPalettePage, placement.SelectedPalettePage - 1);
            DrawPageButton(GetNextPageButtonRect(Screen.safeArea), "E", "▶", placement.CanSelectNextPalettePage, placement.SelectedPalettePage + 1);
            for (int i = 0; i < BuildSlotCount; i++)
            {
                var rect = new Rect(bar.x + i * slotWidth, bar.y, slotWidth, bar.height);
                // A 2px inset on every side separates adjacent slot frames.
                rect = Contract(rect, 2f);
                BuildingDefinition slotDefinition = placement.GetDefinitionForPaletteSlot(i);
                // Uses the emphasis frame only for a filled slot whose definition is the selected
                // one.
                GUIStyle style = slotDefinition != null && slotDefinition == placement.SelectedDefinition
                    ? selectedHolderStyle
                    : holderStyle;
                // Clicking an empty slot still consumes the click but changes nothing.
                if (GUI.Button(rect, GUIContent.none, style))
                {
                    if (slotDefinition != null)
                    {
                        // Switches to the Build tool first, so clicking a slot while in Demolish
                        // or Move returns to building.
                        placement.SelectTool(BuildingToolMode.Build);
                        placement.SelectPaletteSlot(i);
                    }
                }

                // Hover is detected by position, independent of the button, so the tooltip works
                // even without a click.
                if (slotDefinition != null && rect.Contains(Event.current.mousePosition))
                {
                    hoveredDefinition = slotDefinition;
                }

                // Slot index 9 is labelled "0", matching the number-key row.
                string key = i == 9 ? "0" : (i + 1).ToString();
                GUI.Label(new Rect(rect.x + 6f, rect.y + 4f, 18f, 18f), key, slotKeyStyle);
                if (slotDefinition != null)
                {
                    DrawSprite(new Rect(rect.x + 6f, rect.y + 17f, rect.width - 12f, rect.height - 21f),
                        slotDefinition.PreviewSprite);
                }
            }

            if (hoveredDefinition != null)
            {
                string tooltip = hoveredDefinition.DisplayName + "\n" + PrototypeAccess.ResearchStatus(hoveredDefinition.RequiredResearchId);
                // A new style is created on each GUI event while a slot is hovered.
                var tooltipStyle = new GUIStyle(GUI.skin.box) { font = uiFont, wordWrap = true, alignment = TextAnchor.UpperLeft,
                    fontSize = 15, padding = new RectOffset(10, 10, 8, 8) };
                // Capped at 350 px, or the screen width minus 20 on narrow screens.
                float width = Mathf.Min(350, Screen.width - 20);
                float height = RequirementChecklistGUI.Height(tooltip, tooltipStyle, width - 20f) + 16f;
                Vector2 mouse = Event.current.mousePosition;
                // Keeps the tooltip 10 px inside the screen. On a 1920-wide screen with the mouse
                // at x 1900, x clamps to 1560. It sits 8 px above the bar but no higher than y 10.
                var rect = new Rect(Mathf.Clamp(mouse.x, 10f, Screen.width - width - 10f), Mathf.Max(10f, bar.y - height - 8f), width, height);
                GUI.Box(rect, "", tooltipStyle);
                // Padding is cleared because the text rect is already inset by 10 and 8 px.
                // Otherwise the text would be padded twice.
                tooltipStyle.padding = new RectOffset();
                RequirementChecklistGUI.Draw(new Rect(rect.x + 10f, rect.y + 8f, width - 20f, height - 16f), tooltip, tooltipStyle);
            }

            string controls = placement.ActiveTool == BuildingToolMode.Demolish
                ? GameLocalization.Get("build.demolish_controls")
                : placement.ActiveTool == BuildingToolMode.Move
                    ? GameLocalization.Get("build.move_controls")
                    : GameLocalization.Format("build.palette_controls", placement.SelectedPalettePage + 1, placement.PalettePageCount);
            // The control hint sits in a 22px strip just above the hotbar.
            GUI.Label(new Rect(bar.x, bar.y - 25f, bar.width, 22f), controls, buildControlsStyle);
        }

        private void DrawBuildToolButtons(Rect bar)
        {
            // Buttons are spaced 84 px apart (size 76 plus gap 8), and the labels show B, N and M.
            DrawBuildToolButton(new Rect(bar.x, bar.y, BuildToolButtonSize, BuildToolButtonSize),
                BuildingToolMode.Build, "B", GameLocalization.Get("build.build"));
            DrawBuildToolButton(new Rect(bar.x + BuildToolButtonSize + BuildToolButtonGap, bar.y,
                BuildToolButtonSize, BuildToolButtonSize), BuildingToolMode.Demolish, "N", GameLocalization.Get("build.demolish"));
            DrawBuildToolButton(new Rect(bar.x + (BuildToolButtonSize + BuildToolButtonGap) * 2,
                bar.y, BuildToolButtonSize, BuildToolButtonSize), BuildingToolMode.Move, "M", GameLocalization.Get("build.move"));
        }

        private void DrawBuildToolButton(Rect rect, BuildingToolMode tool, string key, string label)
        {
            if (placement == null)
            {
                return;
            }

            // Highlighted only while build mode is on and this tool is active. Outside build mode
            // no button looks selected.
            bool selected = placement.IsBuildModeActive && placement.ActiveTool == tool;
            Color previous = GUI.color;
            GUI.color = selected ? new Color(0.72f, 1f, 0.76f, 1f) : Color.white;
            if (GUI.Button(rect, GUIContent.none, toolButtonStyle))
            {
                // TryActivateTool decides whether the switch happens, for example when build mode
                // is off.
                placement.TryActivateTool(tool);
            }

            GUI.color = previous;
            GUI.Label(new Rect(rect.x, rect.y + 11f, rect.width, 29f), key, toolKeyStyle);
            GUI.Label(new Rect(rect.x, rect.y + 39f, rect.width, 22f), label, toolNameStyle);
        }

        private void DrawPageButton(Rect rect, string key, string arrow, bool enabled, int targetPage)
        {
            bool wasEnabled = GUI.enabled;
            Color previous = GUI.color;
            // A disabled GUI button does not fire, and the extra enabled check below guards the
            // action as well.
            GUI.enabled = enabled;
            GUI.color = enabled ? Color.white : new Color(0.48f, 0.48f, 0.48f, 0.72f);
            if (GUI.Button(rect, GUIContent.none, holderStyle) && enabled)
            {
                placement.SelectTool(BuildingToolMode.Build);
                // Like a slot click, paging forces the Build tool before changing the page.
                placement.SelectPalettePage(targetPage);
            }
            GUI.Label(new Rect(rect.x, rect.y + 2f, rect.width, 16f), key, slotKeyStyle);
            GUI.Label(new Rect(rect.x, rect.y + 13f, rect.width, rect.height - 15f), arrow, pageArrowStyle);
            // Both GUI.color and GUI.enabled are restored so later controls are not greyed or
            // disabled.
            GUI.color = previous;
            GUI.enabled = wasEnabled;
        }

        private void DrawInteractionPrompt(Rect safe)
        {
            // A null interactor, or an empty or whitespace prompt, draws nothing.
            string prompt = interactor != null ? interactor.CurrentPrompt : string.Empty;
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            var content = new GUIContent(prompt);
            Vector2 size = promptStyle.CalcSize(content);
            // Screen.height minus safe.yMin is the GUI y of the safe area's bottom edge, so the
            // prompt box starts 68 px above it.
            float y = Screen.height - safe.yMin - 68f;
            // The box is sized to the measured text plus 10 px on each side and centred on the
            // safe area.
            var rect = new Rect(safe.center.x - size.x * 0.5f - 10f, y, size.x + 20f, 34f);
            GUI.Box(rect, GUIContent.none, darkPanelStyle);
            GUI.Label(rect, prompt, promptStyle);
        }

        private void DrawStaminaBar(Rect safe)
        {
            Rect bar = GetStaminaRect(safe);
            GUI.Box(bar, GUIContent.none, darkPanelStyle);
            float normalized = stamina != null ? stamina.Normalized : 0f;
            // The fill width is (width - 6) times the clamped ratio. For the 340px bar at half
            // stamina that is 334 * 0.5 = 167 px.
            var fill = new Rect(bar.x + 3f, bar.y + 3f, (bar.width - 6f) * Mathf.Clamp01(normalized), bar.height - 6f);
            Color previous = GUI.color;
            GUI.color = new Color(0.25f, 0.78f, 0.3f, 0.95f);
            GUI.DrawTexture(fill, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(bar, GameLocalization.Get("hud.stamina") + "  " + ResolveStamina(), staminaBarStyle);
        }


        private void DrawDivider(Rect rect)
        {
            // Nothing is drawn when the divider sprite failed to load.
            if (headerDivider != null)
            {
                DrawSprite(rect, headerDivider);
            }
        }

        /// <summary>
        /// Draws only the sprite's own region of its texture, letterboxed so the aspect is kept and
        /// centred in the rect.
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            Rect source = sprite.textureRect;
            // The Max guard avoids dividing by zero for a zero-height source.
            float aspect = source.width / Mathf.Max(1f, source.height);
            Rect contained = rect;
            // If the rect is wider than the sprite, the width shrinks. Otherwise the height
            // shrinks. A 64x32 sprite (aspect 2) in a 96x82 rect becomes 96x48, centred
            // vertically.
            if (rect.width / Mathf.Max(1f, rect.height) > aspect)
            {
                contained.width = rect.height * aspect;
                contained.x = rect.center.x - contained.width * 0.5f;
            }
            else
            {
                contained.height = rect.width / Mathf.Max(0.01f, aspect);
                contained.y = rect.center.y - contained.height * 0.5f;
            }

            // Dividing the pixel rect by the texture size gives 0 to 1 UVs, so atlas-packed
            // sprites show only their own cell.
            var texCoords = new Rect(source.x / sprite.texture.width, source.y / sprite.texture.height,
                source.width / sprite.texture.width, source.height / sprite.texture.height);
            GUI.DrawTextureWithTexCoords(contained, sprite.texture, texCoords, true);
        }

        /// <summary>
        /// The 340x18 bar is centred 25 px above the safe bottom. The hotbar and the toolbar are
        /// placed relative to it.
        /// </summary>
        private static Rect GetStaminaRect(Rect safe) => new Rect(safe.center.x - 170f, Screen.height - safe.yMin - 25f, 340f, 18f);

        private static Rect GetBuildHotbarRect(Rect safe)
        {
            const float reservedSideWidth = 144f;
            // 144 px is held back for the page arrows. On a 1920-wide safe area, (1920 - 144) / 10
            // = 177.6 clamps to 72, giving a 720px bar. At 800 wide the slot width is 65.6.
            float slotWidth = Mathf.Clamp((safe.width - reservedSideWidth) / BuildSlotCount, 48f, 72f);
            float width = slotWidth * BuildSlotCount;
            Rect stamina = GetStaminaRect(safe);
            // The bar is 74 px tall, and its top sits 88 px above the stamina bar, leaving a 14px
            // gap.
            float y = stamina.y - 88f;
            return new Rect(safe.center.x - width * 0.5f, y, width, 74f);
        }

        private static Rect GetPreviousPageButtonRect(Rect safe)
        {
            Rect bar = GetBuildHotbarRect(safe);
            // Each arrow is 44 px wide, 8 px outside the bar, and inset 8 px from its top and
            // bottom.
            return new Rect(bar.x - BuildPageArrowGap - BuildPageArrowWidth, bar.y + 8f,
                BuildPageArrowWidth, bar.height - 16f);
        }

        private static Rect GetNextPageButtonRect(Rect safe)
        {
            Rect bar = GetBuildHotbarRect(safe);
            return new Rect(bar.xMax + BuildPageArrowGap, bar.y + 8f, BuildPageArrowWidth, bar.height - 16f);
        }

        private static Rect GetBuildResourceRect(Rect safe)
        {
            float footerTop = Screen.height - safe.yMax;
            float panelY = footerTop + 14f;
            // Top-right of the safe area: 14 px below its top and 16 px from its right edge.
            return new Rect(safe.xMax - BuildSidePanelWidth - 16f, panelY, BuildSidePanelWidth, 94f);
        }

        private static Rect GetBuildToolBarRect(Rect safe)
        {
            const float toolWidth = BuildToolButtonSize * 3f + BuildToolButtonGap * 2f;
            Rect stamina = GetStaminaRect(safe);
            // Right-aligned like the side panels, with its bottom 12 px above the stamina bar.
            return new Rect(safe.xMax - toolWidth - 16f, stamina.y - BuildToolButtonSize - 12f,
                toolWidth, BuildToolButtonSize);
        }

        private static Rect GetBuildDetailsRect(Rect safe)
        {
            Rect resources = GetBuildResourceRect(safe);
            float y = resources.yMax + 10f;
            // Starts 10 px below the resource panel. Its height is capped at 470, so a safe height
            // of 1080 gives min(470, 1080 - 94 - 130) = 470.
            return new Rect(safe.xMax - BuildSidePanelWidth - 16f, y, BuildSidePanelWidth,
                Mathf.Min(470f, safe.height - resources.height - 130f));
        }

        /// <summary>
        /// Shrinks the rect by the amount on every side. An amount of 2 takes 4 px off both the
        /// width and the height.
        /// </summary>
        private static Rect Contract(Rect rect, float amount)
            => new Rect(rect.x + amount, rect.y + amount, rect.width - amount * 2f, rect.height - amount * 2f);

        /// <summary>
        /// These resolvers return placeholder values (0, "0/0", "--:--") when a reference is
        /// missing, so the HUD never needs a null check.
        /// </summary>
        private int ResolveDay() => dayCycle != null ? dayCycle.CurrentDay : 0;

        private string ResolveWater()
        {
            return water != null ? $"{water.Current}/{water.Capacity}" : "0/0";
        }

        private string ResolveStamina()
        {
            return stamina != null ? $"{stamina.Current}/{stamina.Maximum}" : "0/0";
        }

        private string ResolveTime()
        {
            return clock != null ? clock.FormattedTime : "--:--";
        }

        private int ResolveCount(ItemDefinition item)
        {
            return inventory != null && item != null ? inventory.GetCount(item) : 0;
        }

        private string FormatWorkforce()
        {
            // Shows idle over total villagers, followed by the assigned counts for farmers,
            // lumberjacks and miners.
            return workforce == null
                ? GameLocalization.Get("hud.workforce_missing")
                : $"{GameLocalization.Get("overview.idle")} {workforce.IdlePopulation}/{workforce.TotalPopulation}    "
                    + $"{GameLocalization.Get("village.farmer")} {workforce.GetAssignedCount(VillageLaborRole.Farmer)}    "
                    + $"{GameLocalization.Get("village.lumberjack")} {workforce.GetAssignedCount(VillageLaborRole.Lumberjack)}    "
                    + $"{GameLocalization.Get("village.miner")} {workforce.GetAssignedCount(VillageLaborRole.Miner)}";
        }

        private void EnsureStyles()
        {
            // Runs once after each reset. The first OnGUI after ResetStyles rebuilds every style.
            if (darkPanelStyle != null)
            {
                return;
            }

            // HideAndDontSave keeps the texture out of the hierarchy and out of scene saves, so it
            // has to be destroyed explicitly.
            darkPanelBackground = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            darkPanelBackground.SetPixel(0, 0, new Color(0.025f, 0.03f, 0.04f, 0.86f));
            darkPanelBackground.Apply();

            darkPanelStyle = new GUIStyle(GUI.skin.box);
            darkPanelStyle.normal.background = darkPanelBackground;

            darkTitleStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 17,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            darkTitleStyle.normal.textColor = Color.white;

            darkBodyStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 13,
                fontStyle = FontStyle.Bold,
            };
            darkBodyStyle.normal.textColor = Color.white;

            Sprite standard = ArtResources.Load<Sprite>(StandardHolderResource);
            Sprite emphasis = ArtResources.Load<Sprite>(EmphasisHolderResource);
            Sprite toolCircle = ArtResources.Load<Sprite>(BuildToolCircleResource);
            headerDivider = ArtResources.Load<Sprite>(HeaderDividerResource);
            holderStyle = CreateHolderStyle(standard);
            // Falls back to the standard frame when the emphasis sprite is missing. Selected slots
            // then look the same as the others.
            selectedHolderStyle = CreateHolderStyle(emphasis != null ? emphasis : standard);
            toolButtonStyle = new GUIStyle(GUI.skin.button);
            // Uses the tool circle, then the standard frame texture, then no background at all.
            // The same texture is used for every button state, so clicks and hover show no state
            // change.
            Texture2D toolBackground = toolCircle != null ? toolCircle.texture : standard != null ? standard.texture : null;
            toolButtonStyle.normal.background = toolBackground;
            toolButtonStyle.hover.background = toolBackground;
            toolButtonStyle.active.background = toolBackground;
            toolButtonStyle.focused.background = toolBackground;
            // A zero border stretches the whole texture instead of nine-slicing it.
            toolButtonStyle.border = new RectOffset();

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            titleStyle.normal.textColor = new Color(0.13f, 0.19f, 0.17f, 1f);

            bodyStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 16,
                fontStyle = FontStyle.Bold,
            };
            bodyStyle.normal.textColor = new Color(0.18f, 0.25f, 0.22f, 1f);

            smallStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 14,
            };
            smallStyle.normal.textColor = new Color(0.17f, 0.22f, 0.2f, 1f);

            // Copied styles take their parent's values at creation time, so smallStyle has to be
            // complete before these derived styles are made.
            centeredSmallStyle = new GUIStyle(smallStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
            };

            slotKeyStyle = new GUIStyle(smallStyle)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip,
            };

            detailBodyStyle = new GUIStyle(smallStyle)
            {
                fontSize = 14,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
            };

            promptStyle = new GUIStyle(bodyStyle)
            {
                alignment = TextAnchor.MiddleCenter,
            };
            promptStyle.normal.textColor = new Color(0.95f, 0.82f, 0.42f, 1f);

            buildControlsStyle = new GUIStyle(bodyStyle)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow,
            };
            buildControlsStyle.normal.textColor = new Color(0.14f, 0.22f, 0.18f, 1f);

            pageArrowStyle = new GUIStyle(titleStyle)
            {
                fontSize = 22,
                alignment = TextAnchor.MiddleCenter,
            };

            toolKeyStyle = new GUIStyle(titleStyle)
            {
                fontSize = 20,
                alignment = TextAnchor.MiddleCenter,
            };

            toolNameStyle = new GUIStyle(bodyStyle)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter,
            };

            staminaBarStyle = new GUIStyle(bodyStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 12,
            };
            staminaBarStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Falls back to the skin's plain box when the sprite is missing.
        /// </summary>
        private static GUIStyle CreateHolderStyle(Sprite sprite)
        {
            var style = new GUIStyle(GUI.skin.box);
            if (sprite != null)
            {
                style.normal.background = sprite.texture;
                Vector4 border = sprite.border;
                // Sprite borders are stored as (left, bottom, right, top), while RectOffset takes
                // (left, right, top, bottom), hence the x, z, w, y order.
                style.border = new RectOffset(Mathf.RoundToInt(border.x), Mathf.RoundToInt(border.z),
                    Mathf.RoundToInt(border.w), Mathf.RoundToInt(border.y));
            }

            return style;
        }

        private void ResetStyles()
        {
            // Nulling darkPanelStyle is what triggers the rebuild in EnsureStyles. The divider is
            // cleared too so that it reloads.
            darkPanelStyle = null;
            darkTitleStyle = null;
            darkBodyStyle = null;
            holderStyle = null;
            selectedHolderStyle = null;
            titleStyle = null;
            bodyStyle = null;
            smallStyle = null;
            centeredSmallStyle = null;
            slotKeyStyle = null;
            detailBodyStyle = null;
            promptStyle = null;
            buildControlsStyle = null;
            pageArrowStyle = null;
            toolButtonStyle = null;
            toolKeyStyle = null;
            toolNameStyle = null;
            staminaBarStyle = null;
            headerDivider = null;
        }

        private void OnDestroy()
        {
            if (darkPanelBackground != null)
            {
                // Frees the most recently created panel background texture.
                Destroy(darkPanelBackground);
            }
        }
    }
}
