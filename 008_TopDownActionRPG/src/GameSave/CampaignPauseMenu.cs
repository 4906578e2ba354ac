/*
 * Shows an in-game pause overlay when Escape is pressed outside the start menu and no other tool
 * or modal is using input, and holds game time paused while the menu object stays enabled.
 * HandleEscape is the entry point: it closes the menu, backs out of the leave confirmation, or
 * builds a new menu into the single static active slot. Build creates a screen-space canvas with
 * an action list and a confirmation panel, and only one of the two shows at a time. Leaving first
 * tries an autosave when the current scene allows saving, then loads the start menu or quits.
 */
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Siege;
using TopDownActionRPG.Story;
using TopDownActionRPG.UI;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDownActionRPG.GameSave
{
    /// <summary>Small runtime pause view over the campaign save foundation.</summary>
    public sealed class CampaignPauseMenu : MonoBehaviour
    {
        private static CampaignPauseMenu active;
        /// <summary>
        /// Frame on which the menu last closed, or -1 before any close. BlocksInput stays true for
        /// the rest of that frame, so other handlers reading the same press do not also react to
        /// it.
        /// </summary>
        private static int dismissedFrame = -1;
        private TMP_FontAsset font;
        private RectTransform frame;
        private GameObject actions;
        private GameObject confirmation;
        private GameObject previousFocus;
        private Button resume;
        private Button back;
        private Button leave;
        private TextMeshProUGUI heading;
        private TextMeshProUGUI message;
        /// <summary>
        /// Set by ConfirmLeave and read by Leave. saveBeforeLeaving is cleared after a failed save,
        /// so the next confirm press exits without saving again.
        /// </summary>
        private bool returnToTitle;
        private bool saveBeforeLeaving;

        internal static void ConsumeDismissal() => dismissedFrame = Time.frameCount;
        public static bool IsOpen => active != null;
        public static bool BlocksInput =>
            IsOpen || CampaignSaveLibraryPanel.IsOpen || dismissedFrame == Time.frameCount;

        /// <summary>
        /// Saving is allowed only in three named scenes, each after its own readiness check passes.
        /// Every other scene, including the start menu, gives false.
        /// </summary>
        public static bool CanSaveHere
        {
            get
            {
                return SceneManager.GetActiveScene().name switch
                {
                    "SettlementSandbox" =>
                        FindAnyObjectByType<SettlementStateCoordinator>()?.HasRestored == true,
                    "BanditCamp" =>
                        SettlementMeleeController2D.Active?.IsReady == true,
                    "SettlementCottageInterior" =>
                        CampaignSession.IsInitialized,
                    _ => false
                };
            }
        }

        internal static void HandleEscape()
        {
            // Escape is ignored while the save library panel is open, so that panel handles the
            // press instead.
            if (Keyboard.current?.escapeKey.wasPressedThisFrame != true ||
                CampaignSaveLibraryPanel.IsOpen)
                return;
            if (IsOpen)
            {
                // A second Escape first steps back from the confirmation to the action list. It
                // closes the menu only when the action list is already showing.
                if (active.confirmation.activeSelf) active.ShowActions();
                else active.Close();
                return;
            }
            if (SceneManager.GetActiveScene().name == "StartMenu") return;
            var commander = FindAnyObjectByType<CommanderController2D>();
            bool storyModal = FindAnyObjectByType<StoryDialogueController2D>()?.IsModalActive == true;
            bool siegeDecision = SettlementSiegeController2D.IsBlockingDecision;
            // Escape is left to the commander while one of its modals is open, unless that modal
            // is a story dialogue or a siege decision. It is also left alone during crop choice,
            // resource designation, build mode, the card menu or the water tool.
            if (commander != null && (
                    (commander.IsModalOpen && !storyModal && !siegeDecision) ||
                    commander.ChoosingFarmCrop ||
                    commander.ResourceDesignationMode !=
                        CommanderResourceDesignationMode.None ||
                    FindAnyObjectByType<BuildingPlacementController2D>()?.IsBuildModeActive == true ||
                    FindAnyObjectByType<SettlementCardMenu2D>()?.IsOpen == true ||
                    SettlementWater2D.ToolActive)) return;
            active = new GameObject("Campaign Pause Menu", typeof(RectTransform))
                .AddComponent<CampaignPauseMenu>();
            active.Build();
            // The menu instance is the pause key, and OnDisable releases it with the same
            // instance.
            GameTime.Pause(active);
        }

        private void Build()
        {
            // If no event system exists, one is created with an Input System UI module so keyboard
            // and gamepad can move focus across the buttons.
            if (EventSystem.current == null)
                new GameObject("Pause Event System", typeof(EventSystem), typeof(InputSystemUIInputModule));
            // Stores the selection from before the menu took focus, so Close can restore it.
            previousFocus = EventSystem.current?.currentSelectedGameObject;
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This is just under Unity's highest canvas sorting order, so the overlay draws above
            // other overlay canvases.
            canvas.sortingOrder = 32764;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(960, 540);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            gameObject.AddComponent<GraphicRaycaster>();
            var shade = SettlementPanelWidgets.Box(transform, Vector2.zero, Vector2.zero,
                new Color(.025f, .045f, .04f, .72f), "Panel");
            shade.anchorMin = Vector2.zero; shade.anchorMax = Vector2.one;
            frame = SettlementPanelWidgets.Box(transform, new Vector2(380, 354), Vector2.zero,
                SettlementBottomPanelLayout.Background, "Panel");
            SettlementPanelWidgets.Box(frame, new Vector2(380, 3), new Vector2(0, 176),
                new Color(.74f, .59f, .33f), "Panel");
            font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            heading = SettlementPanelWidgets.Label(frame, font, new Vector2(332, 50), new Vector2(0, 131),
                "", 26, TextAlignmentOptions.Center, "Text");
            heading.color = new Color(.98f, .86f, .63f);
            actions = new GameObject("Pause Actions", typeof(RectTransform));
            actions.transform.SetParent(frame, false);
            resume = Action(actions.transform, "menu.continue", 72, Close);
            var save = Action(actions.transform, "save.current_game", 27,
                () => CampaignSaveLibraryPanel.Open(CampaignSaveLibraryPanel.Purpose.Save));
            // Save availability is checked once, when the menu is built. A disabled save button
            // swaps its label for the unavailable text.
            save.interactable = CanSaveHere;
            if (!save.interactable)
                save.GetComponentInChildren<TMP_Text>().text =
                    GameLocalization.Get("menu.save_unavailable");
            Action(actions.transform, "start_menu.load_game", -16,
                () => CampaignSaveLibraryPanel.Open(CampaignSaveLibraryPanel.Purpose.Load));
            Action(actions.transform, "menu.home", -77,
                () => ConfirmLeave(true));
            Action(actions.transform, "start_menu.quit", -120,
                () => ConfirmLeave(false));
            confirmation = new GameObject("Leave Confirmation", typeof(RectTransform));
            confirmation.transform.SetParent(frame, false);
            message = SettlementPanelWidgets.Label(confirmation.transform, font, new Vector2(310, 104),
                new Vector2(0, 34), "", 17, TextAlignmentOptions.Center, "Text");
            message.color = SettlementBottomPanelLayout.Text;
            leave = Action(confirmation.transform, "menu.home", -63, Leave);
            back = Action(confirmation.transform, "start_menu.back", -116, ShowActions);
            ShowActions();
        }

        /// <summary>
        /// Builds a 292 by 37 button centred at vertical offset y, with text looked up from key. It
        /// gives every menu button the same label colour, a fixed 18pt font, and one tint shared by
        /// the highlighted and selected states, so keyboard focus looks the same as mouse hover.
        /// </summary>
        private Button Action(Transform parent, string key, float y, UnityEngine.Events.UnityAction action)
        {
            var button = SettlementPanelWidgets.Button(parent, font, new Vector2(292, 37),
                new Vector2(0, y), GameLocalization.Get(key), action,
                new Vector2(12, 4), SettlementBottomPanelLayout.Surface,
                key, "Text");
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.color = SettlementBottomPanelLayout.Text;
            label.fontSizeMax = label.fontSize = 18f;
            var colors = button.colors;
            colors.highlightedColor = colors.selectedColor = new Color(.9f, .78f, .53f);
            button.colors = colors;
            return button;
        }

        private void ShowActions()
        {
            heading.text = GameLocalization.Get("menu.paused");
            confirmation.SetActive(false);
            actions.SetActive(true);
            resume.Select();
        }

        private void ConfirmLeave(bool toTitle)
        {
            returnToTitle = toTitle;
            // Save availability is captured when the confirmation opens, and Leave acts on this
            // value rather than checking again.
            saveBeforeLeaving = CanSaveHere;
            heading.text = GameLocalization.Get(toTitle ? "menu.home" : "start_menu.quit");
            message.text = GameLocalization.Get(saveBeforeLeaving
                ? "menu.leave_save"
                : "menu.leave_unsaved");
            // The confirm button reuses the heading text, so it reads as home or quit to match the
            // choice.
            leave.GetComponentInChildren<TMP_Text>().text = heading.text;
            actions.SetActive(false);
            confirmation.SetActive(true);
            // Focus starts on Back, so a confirm press that lands by accident does not leave the
            // game.
            back.Select();
        }

        private void Leave()
        {
            // If the autosave fails, the menu stays open, shows the failure, relabels the confirm
            // button as leave anyway, and clears saveBeforeLeaving so the next press leaves
            // without another save.
            if (saveBeforeLeaving && !CampaignSaveController.SaveAutosaveNow("pause_exit", true))
            {
                message.text = GameLocalization.Get("menu.save_failed");
                leave.GetComponentInChildren<TMP_Text>().text =
                    GameLocalization.Get("menu.leave_anyway");
                saveBeforeLeaving = false;
                back.Select();
                return;
            }
            if (returnToTitle)
            {
                // Closing first releases the time pause through OnDisable. Game speed is then set
                // to 1 before the start menu scene loads.
                Close();
                GameTime.SetSpeed(1);
                SceneManager.LoadScene("StartMenu");
            }
            else Application.Quit();
        }

        private void LateUpdate()
        {
            // While the save library is open it owns focus, so the menu does not take the
            // selection back.
            if (CampaignSaveLibraryPanel.IsOpen) return;
            var selected = EventSystem.current?.currentSelectedGameObject;
            // When the selection is empty or outside this menu, focus goes back to Back or Resume,
            // depending on which panel is showing.
            if (selected == null || !selected.transform.IsChildOf(transform))
                (confirmation.activeSelf ? back : resume).Select();
        }

        private void Close()
        {
            // Marks the current frame as a dismissal, so BlocksInput still swallows the Escape
            // press that closed the menu.
            ConsumeDismissal();
            // Deactivating runs OnDisable at once, which releases the pause and clears active.
            // Destroy does not remove the object until the end of the frame.
            gameObject.SetActive(false);
            if (previousFocus != null && previousFocus.activeInHierarchy)
                EventSystem.current?.SetSelectedGameObject(previousFocus);
            Destroy(gameObject);
        }

        private void OnDisable()
        {
            GameTime.Release(this);
            // The static slot is cleared only if it still points at this menu.
            if (active == this) active = null;
        }
    }
}
