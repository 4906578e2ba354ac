/*
 * Drives the title screen. Awake resolves the fonts, sets an integer canvas scale, grows the
 * save-slot list to four entries, rebuilds the home layout (a left menu rail, a top-right language
 * dropdown and a bottom-right controls hint), sets up wrapping keyboard navigation and binds the
 * button actions, in that order, because later steps use objects the earlier ones create. Panels
 * are switched only through SetPanelVisibility, and RefreshLocalization rewrites fonts and text
 * whenever the language changes. Starting and loading a campaign go to CampaignSaveController and
 * CampaignSaveLibraryPanel, and while that library panel is open, Update and OnCancel stand aside.
 * Each frame the EventSystem selection is shown as a ">" cursor and a label tint.
 */
using System;
using TMPro;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// Receives cancel events through ICancelHandler, and OnCancel backs out of whichever submenu
    /// is open.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StartMenuController : MonoBehaviour, ICancelHandler
    {
        /// <summary>
        /// The autosave entry plus three manual slots. BindListeners wires nothing unless both slot
        /// arrays have exactly this length.
        /// </summary>
        private const int SlotCount = 4;
        /// <summary>
        /// The only slot count that EnsureSaveSlotEntries expands, by cloning an autosave entry in
        /// front of the existing three.
        /// </summary>
        private const int LegacyManualSlotCount = 3;
        /// <summary>
        /// Reference resolution for RefreshCanvasScale. Screens at least this size get the largest
        /// whole-number multiple that fits both axes.
        /// </summary>
        private const int LogicalWidth = 960;
        private const int LogicalHeight = 540;

        /// <summary>
        /// English text uses the Latin font and every other language uses the CJK font. Both are
        /// passed through RuntimeFontService in Awake and again in ApplyFont.
        /// </summary>
        [Header("Fonts")]
        [SerializeField] private TMP_FontAsset cjkPixelFont;
        [SerializeField] private TMP_FontAsset latinPixelFont;

        [Header("Main Menu")]
        [SerializeField] private GameObject mainPanel;
        /// <summary>
        /// Indexed by role, not by position on screen: 0 new game, 1 load, 2 language, 3 credits, 4
        /// quit, as bound in BindListeners and labelled in RefreshLocalization. LayoutHome moves
        /// index 2 out of the panel into the top-right corner.
        /// </summary>
        [SerializeField] private Button[] mainButtons = Array.Empty<Button>();
        [SerializeField] private TMP_Text[] mainButtonLabels = Array.Empty<TMP_Text>();

        [Header("Save Slots")]
        [SerializeField] private GameObject slotPanel;
        [SerializeField] private TMP_Text slotHeaderLabel;
        /// <summary>
        /// After EnsureSaveSlotEntries, index 0 is the cloned autosave entry and 1 to 3 are the
        /// original manual slots. LayoutHome hides every entry but index 0.
        /// </summary>
        [SerializeField] private Button[] slotButtons = Array.Empty<Button>();
        [SerializeField] private TMP_Text[] slotLabels = Array.Empty<TMP_Text>();
        [SerializeField] private TMP_Text slotStatusLabel;
        [SerializeField] private Button slotBackButton;
        [SerializeField] private TMP_Text slotBackLabel;

        [Header("Credits")]
        [SerializeField] private GameObject creditsPanel;
        [SerializeField] private TMP_Text creditsHeaderLabel;
        [SerializeField] private TMP_Text creditsBodyLabel;
        [SerializeField] private Button creditsBackButton;
        [SerializeField] private TMP_Text creditsBackLabel;

        [Header("Settings")]
        [SerializeField] private GameObject settingsPanel;
        [SerializeField] private TMP_Text settingsHeaderLabel;
        [SerializeField] private TMP_Text settingsLanguageLabel;
        /// <summary>
        /// One texture holding three flags side by side, sliced by FlagRegion in the order
        /// Simplified Chinese, English, Korean.
        /// </summary>
        [SerializeField] private Texture2D languageFlags;
        /// <summary>
        /// Fixed order: Simplified Chinese, English, Korean. BindListeners, ShowSettings and
        /// RefreshLanguageButtons all map languages to these indices.
        /// </summary>
        [SerializeField] private Button[] languageButtons = Array.Empty<Button>();
        [SerializeField] private Button settingsBackButton;
        [SerializeField] private TMP_Text settingsBackLabel;

        [Header("Controls Hint")]
        [SerializeField] private TMP_Text controlsHintLabel;

        /// <summary>
        /// Clone of the new-game button, created by LayoutHome. It stays inactive when no valid
        /// save exists, and it must exist before BindListeners and RefreshLocalization touch it.
        /// </summary>
        private Button continueButton;
        /// <summary>
        /// Slot (0 to 3) of the most recently updated valid save, or -1 when there is none. Set by
        /// LayoutHome, it decides whether Continue is shown, selected first and included in the
        /// home navigation loop.
        /// </summary>
        private int recentSlot = -1;
        /// <summary>
        /// Flag image on the corner language button. RefreshLanguageButtons points its UV region at
        /// the current language.
        /// </summary>
        private RawImage currentLanguageFlag;
        private RectTransform menuRail;
        /// <summary>
        /// Full-screen transparent button behind the language dropdown. It is shown only while
        /// settings are open, so a click anywhere else closes the picker.
        /// </summary>
        private RectTransform languageDismiss;
        /// <summary>
        /// Stops BindListeners from adding a second set of click handlers.
        /// </summary>
        private bool listenersBound;
        /// <summary>
        /// When false, RefreshButtonVisual shows no cursor and no highlighted label on any button.
        /// </summary>
        private bool keyboardSelectionVisible = true;
        private CanvasScaler menuCanvasScaler;
        /// <summary>
        /// Last scale factor written to the CanvasScaler. It starts at 0, so the first
        /// RefreshCanvasScale call always applies a value.
        /// </summary>
        private float appliedCanvasScale;

        /// <summary>
        /// True if any of the three submenu panels is active. The home panel does not count, so
        /// OnCancel does nothing on the home screen.
        /// </summary>
        public bool IsSubmenuOpen => (slotPanel != null && slotPanel.activeSelf)
                                  || (creditsPanel != null && creditsPanel.activeSelf)
                                  || (settingsPanel != null && settingsPanel.activeSelf);

        /// <summary>
        /// The main buttons (5) and language buttons (3) need exact counts, but the slot arrays
        /// need only at least 3. This lets the three-slot setup pass here before
        /// EnsureSaveSlotEntries grows it to four.
        /// </summary>
        public bool IsConfigured => cjkPixelFont != null
                                 && latinPixelFont != null
                                 && mainButtons?.Length == 5
                                 && mainButtonLabels?.Length == 5
                                 && slotButtons?.Length >= 3
                                 && slotLabels?.Length >= 3
                                 && languageFlags != null
                                 && languageButtons?.Length == 3
                                 && controlsHintLabel != null;

        /// <summary>
        /// Only stores the references passed in, turning null arrays into empty ones. It lays out,
        /// binds and refreshes nothing, so its effect shows only when Awake and RefreshLocalization
        /// later read these fields.
        /// </summary>
        public void Configure(
            TMP_FontAsset cjkFont,
            TMP_FontAsset latinFont,
            GameObject configuredMainPanel,
            Button[] configuredMainButtons,
            TMP_Text[] configuredMainButtonLabels,
            GameObject configuredSlotPanel,
            TMP_Text configuredSlotHeader,
            Button[] configuredSlotButtons,
            TMP_Text[] configuredSlotLabels,
            TMP_Text configuredSlotStatus,
            Button configuredSlotBackButton,
            TMP_Text configuredSlotBackLabel,
            GameObject configuredCreditsPanel,
            TMP_Text configuredCreditsHeader,
            TMP_Text configuredCreditsBody,
            Button configuredCreditsBackButton,
            TMP_Text configuredCreditsBackLabel,
            GameObject configuredSettingsPanel,
            TMP_Text configuredSettingsHeader,
            TMP_Text configuredSettingsLanguageLabel,
            Button[] configuredLanguageButtons,
            Button configuredSettingsBackButton,
            TMP_Text configuredSettingsBackLabel,
            TMP_Text configuredControlsHintLabel,
            Texture2D configuredLanguageFlags)
        {
            cjkPixelFont = cjkFont;
            latinPixelFont = latinFont;
            mainPanel = configuredMainPanel;
            mainButtons = configuredMainButtons ?? Array.Empty<Button>();
            mainButtonLabels = configuredMainButtonLabels ?? Array.Empty<TMP_Text>();
            slotPanel = configuredSlotPanel;
            slotHeaderLabel = configuredSlotHeader;
            slotButtons = configuredSlotButtons ?? Array.Empty<Button>();
            slotLabels = configuredSlotLabels ?? Array.Empty<TMP_Text>();
            slotStatusLabel = configuredSlotStatus;
            slotBackButton = configuredSlotBackButton;
            slotBackLabel = configuredSlotBackLabel;
            creditsPanel = configuredCreditsPanel;
            creditsHeaderLabel = configuredCreditsHeader;
            creditsBodyLabel = configuredCreditsBody;
            creditsBackButton = configuredCreditsBackButton;
            creditsBackLabel = configuredCreditsBackLabel;
            settingsPanel = configuredSettingsPanel;
            settingsHeaderLabel = configuredSettingsHeader;
            settingsLanguageLabel = configuredSettingsLanguageLabel;
            languageFlags = configuredLanguageFlags;
            languageButtons = configuredLanguageButtons ?? Array.Empty<Button>();
            settingsBackButton = configuredSettingsBackButton;
            settingsBackLabel = configuredSettingsBackLabel;
            controlsHintLabel = configuredControlsHintLabel;
        }

        /// <summary>
        /// The order matters. The slot arrays must reach four entries before layout and binding.
        /// EnsureRuntimeMenuPresentation creates continueButton, the menu rail, the dismiss layer
        /// and the CanvasGroup, which BindListeners and ShowMainPanel then use.
        /// </summary>
        private void Awake()
        {
            cjkPixelFont = Presentation.RuntimeFontService.Resolve(cjkPixelFont);
            latinPixelFont = Presentation.RuntimeFontService.Resolve(latinPixelFont);
            // Without a CanvasScaler on this object, RefreshCanvasScale does nothing.
            menuCanvasScaler = GetComponent<CanvasScaler>();
            RefreshCanvasScale();
            EnsureSaveSlotEntries();
            EnsureRuntimeMenuPresentation();
            BindListeners();
            ShowMainPanel();
        }

        private void OnEnable()
        {
            // Removing the handler first keeps a single subscription even if OnEnable runs twice
            // without OnDisable in between.
            GameLocalization.LanguageChanged -= RefreshLocalization;
            GameLocalization.LanguageChanged += RefreshLocalization;
        }

        private void Start()
        {
            // Navigation events must be on for arrow keys and gamepad input to follow the explicit
            // up/down links set in ConfigureRuntimeButtonGroup.
            if (EventSystem.current != null)
            {
                EventSystem.current.sendNavigationEvents = true;
            }
            // First localization pass. It relies on the labels and buttons that Awake created or
            // moved.
            RefreshLocalization();
            SelectHome();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= RefreshLocalization;
        }

        private void Update()
        {
            // While the save library panel is open, the title menu stops rescaling the canvas and
            // stops redrawing selection cursors.
            if (CampaignSaveLibraryPanel.IsOpen)
            {
                return;
            }
            RefreshCanvasScale();
            RefreshSelectionVisuals();
        }

        public void OnCancel(BaseEventData eventData)
        {
            // The cancel is consumed so nothing else on the title menu reacts to it while the
            // library panel is open.
            if (CampaignSaveLibraryPanel.IsOpen)
            {
                eventData?.Use();
                return;
            }
            if (!IsSubmenuOpen)
            {
                return;
            }

            eventData?.Use();
            // Cancel in the settings dropdown returns focus to the language corner button. Cancel
            // in the slot or credits panel returns to the home selection.
            if (settingsPanel.activeSelf)
            {
                CloseLanguagePicker();
            }
            else
            {
                ShowMainPanel();
            }
        }

        /// <summary>
        /// The guard needs the full four-entry slot arrays, so if EnsureSaveSlotEntries could not
        /// build the autosave entry, no button gets a handler. Only slotButtons[0] is bound,
        /// because LayoutHome hides the other slot entries.
        /// </summary>
        private void BindListeners()
        {
            if (listenersBound
                || !IsConfigured
                || slotButtons.Length != SlotCount
                || slotLabels.Length != SlotCount)
            {
                return;
            }

            listenersBound = true;
            // continueButton exists only after LayoutHome, so this method has to run after
            // EnsureRuntimeMenuPresentation.
            continueButton.onClick.AddListener(ContinueCampaign);
            mainButtons[0].onClick.AddListener(ShowNewGameSlots);
            mainButtons[1].onClick.AddListener(ShowLoadGameSlots);
            mainButtons[2].onClick.AddListener(ShowSettings);
            mainButtons[3].onClick.AddListener(ShowCredits);
            mainButtons[4].onClick.AddListener(QuitGame);
            slotButtons[0].onClick.AddListener(BeginNewGame);
            slotBackButton.onClick.AddListener(ShowMainPanel);
            creditsBackButton.onClick.AddListener(ShowMainPanel);
            settingsBackButton.onClick.AddListener(CloseLanguagePicker);
            // Each picker index is bound to its language, matching the fixed order of
            // languageButtons.
            languageButtons[0].onClick.AddListener(() => SelectLanguage(GameLanguage.SimplifiedChinese));
            languageButtons[1].onClick.AddListener(() => SelectLanguage(GameLanguage.English));
            languageButtons[2].onClick.AddListener(() => SelectLanguage(GameLanguage.Korean));
        }

        /// <summary>
        /// Focuses Continue when a recent save was found, otherwise New Game.
        /// </summary>
        private void SelectHome()
        {
            (recentSlot >= 0 ? continueButton : mainButtons[0]).Select();
        }

        /// <summary>
        /// Loads the most recent slot. If there is none, or TryLoadSlot reports failure, it falls
        /// back to the load library so the player can pick another save.
        /// </summary>
        private void ContinueCampaign()
        {
            if (recentSlot >= 0 && CampaignSaveController.TryLoadSlot(recentSlot, out _))
            {
                return;
            }
            ShowLoadGameSlots();
        }

        /// <summary>
        /// Only slot 0 is checked. If it holds no save, a new game starts at once. Otherwise the
        /// slot panel opens with the replace warning from RefreshSlotPanel and focus on Back, so
        /// confirming again goes back instead of overwriting.
        /// </summary>
        private void ShowNewGameSlots()
        {
            if (!CampaignSaveController.InspectSlot(0).Exists)
            {
                BeginNewGame();
                return;
            }
            SetPanelVisibility(showMain: false, showSlots: true, showCredits: false, showSettings: false);
            // Must come after the panel is activated, because RefreshLocalization calls
            // RefreshSlotPanel only while slotPanel is active.
            RefreshLocalization();
            slotBackButton.Select();
        }

        /// <summary>
        /// Nothing more happens here on success. On failure, the slot panel is shown and its status
        /// text is replaced with the failure message.
        /// </summary>
        private void BeginNewGame()
        {
            if (CampaignSaveController.StartNewGame("SettlementSandbox"))
            {
                return;
            }
            SetPanelVisibility(showMain: false, showSlots: true, showCredits: false, showSettings: false);
            RefreshLocalization();
            // Must follow RefreshLocalization, which writes the replace warning into this same
            // label.
            slotStatusLabel.text = GameLocalization.Get("save.new_failed");
            slotBackButton.Select();
        }

        /// <summary>
        /// Loading uses the separate library panel rather than slotPanel.
        /// </summary>
        private void ShowLoadGameSlots()
        {
            CampaignSaveLibraryPanel.Open(CampaignSaveLibraryPanel.Purpose.Load);
        }

        private void ShowCredits()
        {
            SetPanelVisibility(showMain: false, showSlots: false, showCredits: true, showSettings: false);
            RefreshLocalization();
            // The credits panel has a single navigable button, its Back button.
            SelectButton(new Button[] { creditsBackButton });
        }

        /// <summary>
        /// Acts as a toggle: pressing the language button while the dropdown is open closes it.
        /// </summary>
        private void ShowSettings()
        {
            if (settingsPanel.activeSelf)
            {
                CloseLanguagePicker();
                return;
            }
            SetPanelVisibility(showMain: false, showSlots: false, showCredits: false, showSettings: true);
            RefreshLocalization();
            // Uses the same index mapping as languageButtons. Any language other than English or
            // Korean focuses index 0, Simplified Chinese.
            int index = GameLocalization.CurrentLanguage == GameLanguage.English ? 1
                       : GameLocalization.CurrentLanguage == GameLanguage.Korean ? 2 : 0;
            SelectButton(languageButtons, index);
        }

        /// <summary>
        /// Clears the slot status label so an earlier failure or warning does not show the next
        /// time the slot panel opens.
        /// </summary>
        private void ShowMainPanel()
        {
            SetPanelVisibility(showMain: true, showSlots: false, showCredits: false, showSettings: false);
            if (slotStatusLabel != null)
            {
                slotStatusLabel.text = string.Empty;
            }
            SelectHome();
        }

        /// <summary>
        /// The language dropdown is drawn over the home screen, so the home surface is visible for
        /// both main and settings. The CanvasGroup makes the home buttons non-interactable while
        /// the dropdown is open. This method needs the CanvasGroup, menu rail, dismiss layer and
        /// hint panel built during Awake, and a null reference throws before then.
        /// </summary>
        private void SetPanelVisibility(bool showMain, bool showSlots, bool showCredits, bool showSettings)
        {
            bool homeSurface = showMain || showSettings;
            mainPanel.SetActive(homeSurface);
            mainPanel.GetComponent<CanvasGroup>().interactable = showMain;
            menuRail.gameObject.SetActive(homeSurface);
            // The corner language button no longer sits under mainPanel after LayoutHome reparents
            // it, so it is toggled on its own.
            mainButtons[2].gameObject.SetActive(homeSurface);
            languageDismiss.gameObject.SetActive(showSettings);
            // Hides the whole hint panel, the label's parent, outside the home screen, not just
            // the text.
            controlsHintLabel.transform.parent.gameObject.SetActive(showMain);
            slotPanel?.SetActive(showSlots);
            creditsPanel?.SetActive(showCredits);
            settingsPanel?.SetActive(showSettings);
        }

        /// <summary>
        /// Stores the language through GameSettingsState, then closes the dropdown with focus on
        /// the language corner button.
        /// </summary>
        private void SelectLanguage(GameLanguage language)
        {
            GameSettingsState.SetLanguage(language);
            CloseLanguagePicker();
        }

        private void CloseLanguagePicker()
        {
            ShowMainPanel();
            // ShowMainPanel has just selected a home entry, so focus is moved again onto the
            // corner button.
            mainButtons[2].Select();
        }

        /// <summary>
        /// Does nothing while IsConfigured is false. English uses the Latin font and every other
        /// language the CJK font. The font goes to every TMP_Text under this object, then the label
        /// texts, the credits layout and the language buttons are rewritten.
        /// </summary>
        private void RefreshLocalization()
        {
            if (!IsConfigured)
            {
                return;
            }
            TMP_FontAsset activeFont = GameLocalization.CurrentLanguage == GameLanguage.English
                ? latinPixelFont
                : cjkPixelFont;
            // Inactive children are included so hidden panels already carry the right font when
            // they are shown later.
            foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
            {
                ApplyFont(text, activeFont);
            }
            mainButtonLabels[0].text = GameLocalization.Get("save.new_game");
            mainButtonLabels[1].text = GameLocalization.Get("start_menu.load_game");
            // The language corner shows the current language's option label instead of a fixed
            // string.
            mainButtonLabels[2].text = GameLocalization.GetLanguageOptionLabel(GameLocalization.CurrentLanguage);
            mainButtonLabels[3].text = GameLocalization.Get("start_menu.credits");
            mainButtonLabels[4].text = GameLocalization.Get("start_menu.quit");
            // The Continue label is found by the child name "Label" that the clone inherited from
            // the new-game button.
            continueButton.transform.Find("Label").GetComponent<TMP_Text>().text = GameLocalization.Get("menu.continue");
            foreach (TMP_Text label in mainButtonLabels)
            {
                ApplyFont(label, activeFont);
            }
            ApplyFont(slotHeaderLabel, activeFont);
            ApplyFont(slotStatusLabel, activeFont);
            ApplyFont(slotBackLabel, activeFont);
            ApplyFont(creditsHeaderLabel, activeFont);
            ApplyFont(creditsBodyLabel, activeFont);
            // The credits layout is reset on every refresh: 14 pt for English and 13 pt otherwise,
            // in a fixed 510x210 box that lets text overflow.
            creditsBodyLabel.fontSize = GameLocalization.CurrentLanguage == GameLanguage.English ? 14f : 13f;
            creditsBodyLabel.lineSpacing = 0f;
            creditsBodyLabel.overflowMode = TextOverflowModes.Overflow;
            creditsBodyLabel.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            creditsBodyLabel.rectTransform.sizeDelta = new Vector2(510f, 210f);
            creditsBackButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -142f);
            ApplyFont(creditsBackLabel, activeFont);
            ApplyFont(settingsHeaderLabel, activeFont);
            ApplyFont(settingsLanguageLabel, activeFont);
            ApplyFont(settingsBackLabel, activeFont);
            ApplyFont(controlsHintLabel, activeFont);

            slotBackLabel.text = GameLocalization.Get("start_menu.back");
            creditsBackLabel.text = GameLocalization.Get("start_menu.back");
            settingsBackLabel.text = GameLocalization.Get("start_menu.back");
            creditsHeaderLabel.text = GameLocalization.Get("start_menu.credits");
            creditsBodyLabel.text = GameLocalization.Get("start_menu.credits_body");
            settingsHeaderLabel.text = GameLocalization.Get("language.name");
            // Hidden here as well as in LayoutLanguagePicker, so the dropdown never shows this
            // label.
            settingsLanguageLabel.gameObject.SetActive(false);
            // The build identity goes on a second line at size 9 through TextMeshPro rich-text
            // tags.
            controlsHintLabel.text = GameLocalization.Get("start_menu.controls_hint")
                + "\n<size=9>" + SnapshotBuildIdentity.DisplayLabel + "</size>";
            RefreshLanguageButtons();
            // Slot texts are rewritten only while the slot panel is visible.
            if (slotPanel != null && slotPanel.activeSelf)
            {
                RefreshSlotPanel();
            }
        }

        /// <summary>
        /// Every text here concerns slot 0, the only visible entry. The status line carries the
        /// warning that confirming will replace the existing save.
        /// </summary>
        private void RefreshSlotPanel()
        {
            slotHeaderLabel.text = GameLocalization.Get("save.new_game");
            slotStatusLabel.text = GameLocalization.Get("menu.replace_auto");
            slotLabels[0].text = GameLocalization.Get("save.new_game");
        }

        /// <summary>
        /// The current language's button gets an amber normal colour and the others dark brown.
        /// Each label is set through LocalizedTextBinding.SetRuntimeValue to that language's own
        /// name, so the names stay the same whatever language is active. A binding is added the
        /// first time one is missing.
        /// </summary>
        private void RefreshLanguageButtons()
        {
            int selectedIndex = GameLocalization.CurrentLanguage == GameLanguage.English ? 1
                               : GameLocalization.CurrentLanguage == GameLanguage.Korean ? 2 : 0;
            currentLanguageFlag.uvRect = FlagRegion(selectedIndex);
            for (int i = 0; i < languageButtons.Length; i++)
            {
                Button button = languageButtons[i];
                if (button == null)
                {
                    continue;
                }
                GameLanguage language = i == 0 ? GameLanguage.SimplifiedChinese : i == 1 ? GameLanguage.English : GameLanguage.Korean;
                TMP_Text labelComponent = button.transform.Find("Label").GetComponent<TMP_Text>();
                LocalizedTextBinding binding = labelComponent.GetComponent<LocalizedTextBinding>();
                if (binding == null) binding = labelComponent.gameObject.AddComponent<LocalizedTextBinding>();
                binding.SetRuntimeValue(language == GameLanguage.English ? "English"
                                     : language == GameLanguage.Korean ? "한국어" : "简体中文");
                ColorBlock colors = button.colors;
                colors.normalColor = i == selectedIndex
                    ? new Color(0.72f, 0.46f, 0.20f, 1f)
                    : new Color(0.20f, 0.15f, 0.11f, 0.92f);
                button.colors = colors;
            }
        }

        /// <summary>
        /// Prefers whole-number scaling so pixel fonts stay sharp, and falls back to a fractional
        /// scale only on screens smaller than 960x540.
        /// </summary>
        private void RefreshCanvasScale()
        {
            if (menuCanvasScaler == null)
            {
                return;
            }
            // Examples: 1920x1080 gives min(2.0, 2.0) = 2, then 2. 1366x768 gives min(1.423,
            // 1.422), which floors to 1. 800x450 gives 0.833, kept fractional. A zero-sized window
            // gives 0, clamped to 0.1.
            float exactScale = Mathf.Min(Screen.width / (float)LogicalWidth, Screen.height / (float)LogicalHeight);
            float target = exactScale < 1f ? Mathf.Max(0.1f, exactScale) : Mathf.Floor(exactScale);
            // Skips the work when the scale is unchanged and the mode is still ConstantPixelSize,
            // so the scaler is rewritten only on a resize or if its mode was changed elsewhere.
            if (appliedCanvasScale == target
                && menuCanvasScaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize)
            {
                return;
            }
            appliedCanvasScale = target;
            menuCanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            menuCanvasScaler.scaleFactor = target;
            menuCanvasScaler.referencePixelsPerUnit = 32f;
        }

        /// <summary>
        /// Ignores a null label or font, and resolves the font through RuntimeFontService every
        /// time it is applied.
        /// </summary>
        private static void ApplyFont(TMP_Text label, TMP_FontAsset font)
        {
            if (label != null && font != null)
            {
                label.font = Presentation.RuntimeFontService.Resolve(font);
            }
        }

        /// <summary>
        /// With exactly three manual slots, clones slot 0 as an "Autosave Slot" at the front, so
        /// the arrays become [autosave, manual 1, manual 2, manual 3]. Any other count that is not
        /// already four is logged and left alone. The four entries are then stacked at fixed
        /// positions.
        /// </summary>
        private void EnsureSaveSlotEntries()
        {
            if (slotButtons?.Length == LegacyManualSlotCount
                && slotLabels?.Length == LegacyManualSlotCount
                && slotButtons[0] != null)
            {
                Button autosaveButton = Instantiate(slotButtons[0], slotButtons[0].transform.parent);
                autosaveButton.name = "Autosave Slot";
                // Taking slot 0's current sibling index places the clone directly before it in the
                // hierarchy.
                autosaveButton.transform.SetSiblingIndex(slotButtons[0].transform.GetSiblingIndex());
                TMP_Text autosaveLabel = autosaveButton.transform.Find("Label")?.GetComponent<TMP_Text>();
                // On failure the clone is destroyed and the arrays stay at three. The length check
                // below then logs an error, and BindListeners later binds nothing.
                if (autosaveLabel == null)
                {
                    Debug.LogError("StartMenu could not create the autosave slot label.");
                    Destroy(autosaveButton.gameObject);
                    return;
                }
                Button[] expanded = new Button[SlotCount];
                TMP_Text[] expandedLabels = new TMP_Text[SlotCount];
                expanded[0] = autosaveButton;
                expandedLabels[0] = autosaveLabel;
                Array.Copy(slotButtons, 0, expanded, 1, LegacyManualSlotCount);
                Array.Copy(slotLabels, 0, expandedLabels, 1, LegacyManualSlotCount);
                slotButtons = expanded;
                slotLabels = expandedLabels;
            }
            if (slotButtons?.Length != SlotCount || slotLabels?.Length != SlotCount)
            {
                Debug.LogError("StartMenu requires autosave plus three manual slots.");
                return;
            }

            // Vertical positions are 70, 18, -34 and -86: a 52-pixel step for 46-pixel-high
            // buttons leaves 6-pixel gaps. LayoutHome later hides entries 1 to 3 and moves entry
            // 0.
            for (int i = 0; i < SlotCount; i++)
            {
                RectTransform rect = slotButtons[i].GetComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(0f, 70f - (i * 52f));
                rect.sizeDelta = new Vector2(436f, 46f);
                slotLabels[i].rectTransform.sizeDelta = new Vector2(416f, 42f);
                slotLabels[i].fontSize = 14f;
                slotLabels[i].lineSpacing = -8f;
            }
            slotBackButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -147f);
        }

        /// <summary>
        /// Does nothing when the array is null, the index is out of range, the entry is null or
        /// there is no EventSystem.
        /// </summary>
        private static void SelectButton(Button[] buttons, int index = 0)
        {
            if (buttons == null || index < 0 || index >= buttons.Length || buttons[index] == null
                || EventSystem.current == null)
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(buttons[index].gameObject);
        }

        /// <summary>
        /// Only stores the flag. The next Update applies it to every cursor and label.
        /// </summary>
        public void SetKeyboardSelectionVisible(bool visible)
        {
            keyboardSelectionVisible = visible;
        }

        /// <summary>
        /// The hint panel is prepared first because LayoutHome moves it. LayoutHome sets
        /// recentSlot, which decides whether Continue joins the first navigation loop. The language
        /// corner is last in that loop, so Down from Quit reaches it and Up from the top entry
        /// wraps to it.
        /// </summary>
        private void EnsureRuntimeMenuPresentation()
        {
            EnsureControlsHintPresentation();
            ConfigureIndividualMainButtons();
            LayoutHome();

            ConfigureRuntimeButtonGroup(recentSlot >= 0
                ? new Button[] { continueButton, mainButtons[0], mainButtons[1], mainButtons[3], mainButtons[4], mainButtons[2] }
                : new Button[] { mainButtons[0], mainButtons[1], mainButtons[3], mainButtons[4], mainButtons[2] });
            // The slot panel's loop holds only its one visible entry and Back.
            ConfigureRuntimeButtonGroup(new Button[] { slotButtons[0], slotBackButton });
            ConfigureRuntimeButtonGroup(new Button[] { creditsBackButton });
            ConfigureRuntimeButtonGroup(CombineWithBackButton(languageButtons, settingsBackButton));
        }

        /// <summary>
        /// Scans slots 0 to 3 for the valid save with the newest updatedUtc. The strict comparison
        /// means the lower slot wins a tie. With no valid save, recentSlot stays -1 and snow
        /// defaults to on. Snow is shown only when weather effects are enabled, and a
        /// TitleVillageBackdrop child must exist.
        /// </summary>
        private void LayoutHome()
        {
            long newest = long.MinValue;
            bool snowCovered = true;
            for (int slot = 0; slot <= 3; slot++)
            {
                CampaignSaveSlotInfo info = CampaignSaveController.InspectSlot(slot);
                if (info.IsValid && info.Metadata.updatedUtc > newest)
                {
                    newest = info.Metadata.updatedUtc;
                    recentSlot = slot;
                    // Snow follows the newest save: a cover of 0.4 or more counts as snowy.
                    snowCovered = info.SnowCover >= 0.4f;
                }
            }
            GetComponentInChildren<TitleVillageBackdrop>().SetSnow(
                snowCovered && GameSettingsState.WeatherEffectsEnabled);

            // The rail is anchored to the left edge, runs the full screen height and is 356 pixels
            // wide.
            menuRail = SettlementPanelWidgets.Box(transform, Vector2.zero, Vector2.zero,
                new Color(0.065f, 0.094f, 0.087f, 0.94f), "Title Menu Backing");
            // Inserting the rail at mainPanel's sibling index pushes mainPanel one place later, so
            // the rail draws behind the buttons.
            menuRail.SetSiblingIndex(mainPanel.transform.GetSiblingIndex());
            menuRail.anchorMin = Vector2.zero;
            menuRail.anchorMax = Vector2.up;
            menuRail.pivot = new Vector2(0f, 0.5f);
            menuRail.sizeDelta = new Vector2(356f, 0f);
            // A 2-pixel brass strip stretched down the rail's right edge.
            RectTransform edge = SettlementPanelWidgets.Box(menuRail, new Vector2(2f, 0f), Vector2.zero,
                new Color(0.65f, 0.49f, 0.27f), "Brass Edge");
            edge.anchorMin = Vector2.right;
            edge.anchorMax = Vector2.one;

            RectTransform panel = (RectTransform)mainPanel.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.5f);
            // 178 is half of the 356-pixel rail, which centres the button column in it.
            panel.anchoredPosition = new Vector2(178f, 0f);
            // SetPanelVisibility later uses this CanvasGroup to block the home buttons while the
            // dropdown is open.
            mainPanel.AddComponent<CanvasGroup>();
            // The clone inherits the new-game button's children, including the "Label", "Gold
            // Marker" and "Selection Cursor" that the loop below looks up by name.
            continueButton = Instantiate(mainButtons[0], panel);
            continueButton.name = "Continue Campaign";
            continueButton.gameObject.SetActive(recentSlot >= 0);
            Button[] entries = new[] { continueButton, mainButtons[0], mainButtons[1], mainButtons[3], mainButtons[4] };
            // With a recent save there are five visible entries: top = 4 x 47 / 2 = 94, giving 94,
            // 47, 0, -47, -94. Without one there are four: top = 70.5, giving 70.5, 23.5, -23.5,
            // -70.5. The column stays centred either way.
            float top = ((recentSlot >= 0 ? entries.Length - 1 : entries.Length - 2) * 47f) / 2f;
            int visibleIndex = 0;
            foreach (Button button in entries)
            {
                if (!button.gameObject.activeSelf)
                {
                    continue;
                }
                RectTransform rect = (RectTransform)button.transform;
                rect.sizeDelta = new Vector2(260f, 38f);
                rect.anchoredPosition = new Vector2(0f, top - visibleIndex * 47f);
                // The first visible entry gets a lighter olive base. With the colour-tint
                // transition the block colour multiplies this base, so white leaves it unchanged
                // and amber warms it when highlighted or selected.
                button.image.color = visibleIndex++ == 0
                    ? new Color(0.42f, 0.34f, 0.19f)
                    : new Color(0.17f, 0.23f, 0.2f);
                ColorBlock colors = button.colors;
                colors.normalColor = Color.white;
                Color selectedAmber = new Color(1f, 0.87f, 0.61f);
                colors.highlightedColor = selectedAmber;
                colors.selectedColor = selectedAmber;
                button.colors = colors;
                // Every home entry must have "Label", "Gold Marker" and "Selection Cursor"
                // children, or these lookups throw.
                TMP_Text homeLabel = button.transform.Find("Label").GetComponent<TMP_Text>();
                homeLabel.rectTransform.sizeDelta = new Vector2(202f, 38f);
                homeLabel.alignment = TextAlignmentOptions.MidlineLeft;
                ((RectTransform)rect.Find("Gold Marker")).anchoredPosition = new Vector2(-128f, 0f);
                ((RectTransform)rect.Find("Selection Cursor")).anchoredPosition = new Vector2(-112f, 0f);
            }

            // The language button leaves mainPanel and is pinned to the top-right corner of the
            // root, 18 pixels in from both edges.
            RectTransform corner = (RectTransform)mainButtons[2].transform;
            corner.SetParent(transform, false);
            corner.anchorMin = corner.anchorMax = corner.pivot = Vector2.one;
            corner.sizeDelta = new Vector2(196f, 38f);
            corner.anchoredPosition = new Vector2(-18f, -18f);
            // The flag starts on region 0, and RefreshLanguageButtons moves it to the current
            // language.
            currentLanguageFlag = AddLanguageFlag(corner, mainButtonLabels[2], 0);
            foreach (string id in new[] { "Gold Marker", "Selection Cursor" })
            {
                corner.Find(id)?.gameObject.SetActive(false);
            }
            // A chevron placed right of the label, always drawn in the Latin font.
            Graphic chevron = SettlementPanelWidgets.Label(corner, latinPixelFont, new Vector2(20f, 28f),
                new Vector2(80f, 0f), "▼", 14, TextAlignmentOptions.Center, "Text");
            chevron.color = new Color(0.92f, 0.79f, 0.54f);
            LayoutLanguagePicker(corner);

            // The hint panel is pinned to the bottom-right corner, 12 pixels in from each edge.
            RectTransform hint = (RectTransform)controlsHintLabel.transform.parent;
            hint.anchorMin = hint.anchorMax = hint.pivot = Vector2.right;
            hint.anchoredPosition = new Vector2(-12f, 12f);
            slotPanel.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
            // The slot panel shows only entry 0, placed below a wrapping status text that sits 59
            // pixels up.
            for (int index = 1; index < slotButtons.Length; index++)
            {
                slotButtons[index].gameObject.SetActive(false);
            }
            ((RectTransform)slotButtons[0].transform).anchoredPosition = new Vector2(0f, -15f);
            slotStatusLabel.rectTransform.anchoredPosition = new Vector2(0f, 59f);
            slotStatusLabel.rectTransform.sizeDelta = new Vector2(476f, 64f);
            slotStatusLabel.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// Each flag takes a third of the texture's width. For example, index 1 gives Rect(0.333,
        /// 0, 0.333, 1).
        /// </summary>
        private static Rect FlagRegion(int index)
        {
            return new Rect(index / 3f, 0f, 1f / 3f, 1f);
        }

        /// <summary>
        /// Adds a 30x20 flag left of the label and shifts the label right to make room. The flag is
        /// not a raycast target, so clicks still reach the button.
        /// </summary>
        private RawImage AddLanguageFlag(RectTransform button, TMP_Text label, int index)
        {
            GameObject flagObject = new GameObject("Language Flag", typeof(RectTransform), typeof(RawImage));
            RawImage flag = flagObject.GetComponent<RawImage>();
            flag.rectTransform.SetParent(button, false);
            flag.rectTransform.sizeDelta = new Vector2(30f, 20f);
            flag.rectTransform.anchoredPosition = new Vector2(-54f, 0f);
            flag.texture = languageFlags;
            flag.uvRect = FlagRegion(index);
            flag.raycastTarget = false;
            label.rectTransform.sizeDelta = new Vector2(100f, 32f);
            label.rectTransform.anchoredPosition = new Vector2(20f, 0f);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return flag;
        }

        /// <summary>
        /// Builds the dropdown under the corner button: -58 is the 18-pixel margin plus the
        /// 38-pixel corner height plus a 2-pixel gap. The three languages and Back sit at y 60, 20,
        /// -20 and -60. Only the language entries get flags.
        /// </summary>
        private void LayoutLanguagePicker(RectTransform corner)
        {
            languageDismiss = SettlementPanelWidgets.Box(transform, Vector2.zero, Vector2.zero,
                Color.clear, "Dismiss Languages");
            languageDismiss.anchorMin = Vector2.zero;
            languageDismiss.anchorMax = Vector2.one;
            Button dismiss = languageDismiss.gameObject.AddComponent<Button>();
            dismiss.onClick.AddListener(CloseLanguagePicker);
            // With navigation set to None, keyboard or gamepad focus never lands on the invisible
            // dismiss button.
            dismiss.navigation = new Navigation { mode = Navigation.Mode.None };

            RectTransform panel = (RectTransform)settingsPanel.transform;
            panel.pivot = Vector2.one;
            panel.anchorMin = panel.anchorMax = Vector2.one;
            panel.anchoredPosition = new Vector2(-18f, -58f);
            panel.sizeDelta = new Vector2(196f, 169f);
            panel.GetComponent<Image>().color = new Color(0.09f, 0.12f, 0.1f, 0.98f);
            foreach (string id in new[] { "Gold Top Edge", "Gold Left Edge" })
            {
                panel.Find(id)?.gameObject.SetActive(false);
            }
            settingsHeaderLabel.gameObject.SetActive(false);
            settingsLanguageLabel.gameObject.SetActive(false);
            Button[] picker = CombineWithBackButton(languageButtons, settingsBackButton);
            for (int index = 0; index < picker.Length; index++)
            {
                RectTransform button = (RectTransform)picker[index].transform;
                button.pivot = new Vector2(0.5f, 0.5f);
                button.anchorMin = button.anchorMax = new Vector2(0.5f, 0.5f);
                button.anchoredPosition = new Vector2(0f, 60f - (index * 40f));
                button.sizeDelta = new Vector2(180f, 34f);
                button.Find("Gold Marker")?.gameObject.SetActive(false);
                ((RectTransform)button.Find("Label")).sizeDelta = new Vector2(150f, 32f);
                ((RectTransform)button.Find("Selection Cursor")).anchoredPosition = new Vector2(-78f, 0f);
                if (index < languageButtons.Length)
                {
                    AddLanguageFlag(button, button.Find("Label").GetComponent<TMP_Text>(), index);
                }
            }

            // The dismiss layer was created as the last child. Moving the corner and the dropdown
            // after it makes them draw on top and receive clicks first.
            corner.SetAsLastSibling();
            panel.SetAsLastSibling();
        }

        /// <summary>
        /// Makes the main panel's background transparent and not a raycast target. Gives each main
        /// button a dark-brown colour block with a 0.05-second fade. For the home entries,
        /// LayoutHome later replaces the normal, highlighted and selected colours but keeps pressed
        /// and disabled.
        /// </summary>
        private void ConfigureIndividualMainButtons()
        {
            if (mainPanel != null)
            {
                Image surface = mainPanel.GetComponent<Image>();
                if (surface != null)
                {
                    surface.color = Color.clear;
                    surface.raycastTarget = false;
                }
                HideMainPanelDecoration("Gold Top Edge");
                HideMainPanelDecoration("Gold Left Edge");
            }

            foreach (Button button in mainButtons ?? Array.Empty<Button>())
            {
                if (button == null)
                {
                    continue;
                }

                Image image = button.targetGraphic as Image;
                if (image != null)
                {
                    image.color = new Color(0.20f, 0.15f, 0.11f, 0.94f);
                    ColorBlock colors = button.colors;
                    colors.normalColor = new Color(0.20f, 0.15f, 0.11f, 0.94f);
                    colors.highlightedColor = new Color(0.48f, 0.31f, 0.16f, 1f);
                    colors.selectedColor = new Color(0.58f, 0.38f, 0.18f, 1f);
                    colors.pressedColor = new Color(0.12f, 0.085f, 0.055f, 1f);
                    colors.disabledColor = new Color(0.12f, 0.10f, 0.08f, 0.60f);
                    colors.fadeDuration = 0.05f;
                    button.colors = colors;
                }
            }
        }

        private void HideMainPanelDecoration(string objectName)
        {
            Transform decoration = mainPanel != null ? mainPanel.transform.Find(objectName) : null;
            if (decoration == null)
            {
                return;
            }
            decoration.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reuses a child named "Keyboard Controls Panel" or creates one below the centre, then
        /// adds any missing edges. An existing hint label is reparented into the panel, and a new
        /// one is created if none is set. The Latin font here is only initial, since
        /// RefreshLocalization applies the active font.
        /// </summary>
        private void EnsureControlsHintPresentation()
        {
            Transform existingPanel = transform.Find("Keyboard Controls Panel");
            GameObject panel;
            if (existingPanel == null)
            {
                panel = new GameObject("Keyboard Controls Panel",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                panel.transform.SetParent(transform, false);
                RectTransform panelRect = panel.GetComponent<RectTransform>();
                panelRect.anchorMin = new Vector2(0.5f, 0.5f);
                panelRect.anchorMax = new Vector2(0.5f, 0.5f);
                panelRect.pivot = new Vector2(0.5f, 0.5f);
                panelRect.anchoredPosition = new Vector2(170f, -242f);
                panelRect.sizeDelta = new Vector2(560f, 44f);
                Image panelImage = panel.GetComponent<Image>();
                panelImage.color = new Color(0.045f, 0.030f, 0.020f, 0.82f);
                panelImage.raycastTarget = false;
            }
            else
            {
                panel = existingPanel.gameObject;
            }

            // 21 is half the 44-pixel height minus 1, and -279 is half the 560-pixel width minus
            // 1, which puts each 2-pixel edge flush with the top and left borders.
            EnsureHintEdge(panel.transform, "Gold Top Edge", new Vector2(0f, 21f), new Vector2(560f, 2f));
            EnsureHintEdge(panel.transform, "Gold Left Edge", new Vector2(-279f, 0f), new Vector2(2f, 44f));

            if (controlsHintLabel == null)
            {
                GameObject labelObject = new GameObject("Keyboard Controls Hint",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(panel.transform, false);
                controlsHintLabel = labelObject.GetComponent<TextMeshProUGUI>();
            }
            else if (controlsHintLabel.transform.parent != panel.transform)
            {
                controlsHintLabel.transform.SetParent(panel.transform, false);
            }

            RectTransform rect = controlsHintLabel.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(532f, 30f);
            controlsHintLabel.font = latinPixelFont;
            controlsHintLabel.fontSize = 12f;
            controlsHintLabel.color = new Color(0.93f, 0.84f, 0.7f, 1f);
            controlsHintLabel.alignment = TextAlignmentOptions.Center;
            controlsHintLabel.textWrappingMode = TextWrappingModes.NoWrap;
            controlsHintLabel.raycastTarget = false;
        }

        /// <summary>
        /// Creates the edge only when no child of that name exists, so repeated calls add nothing.
        /// </summary>
        private static void EnsureHintEdge(Transform parent, string name, Vector2 position, Vector2 size)
        {
            if (parent.Find(name) != null)
            {
                return;
            }
            GameObject edge = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            edge.transform.SetParent(parent, false);
            RectTransform rect = edge.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = edge.GetComponent<Image>();
            image.color = new Color(0.72f, 0.46f, 0.2f, 0.92f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// Returns the buttons with the back button appended last. For example, three language
        /// buttons give four entries, and a null array gives just the back button.
        /// </summary>
        private static Button[] CombineWithBackButton(Button[] buttons, Button backButton)
        {
            int count = buttons != null ? buttons.Length : 0;
            Button[] combined = new Button[count + 1];
            if (count > 0)
            {
                Array.Copy(buttons, combined, count);
            }
            combined[count] = backButton;
            return combined;
        }

        /// <summary>
        /// Links each button up and down into a wrapping loop and clears left/right. For example,
        /// in a five-button loop, Up from index 0 goes to index 4, and a single button links to
        /// itself. Null entries are skipped, and links to them end up null. Also adds a
        /// StartMenuCancelRelay and a selection cursor where missing.
        /// </summary>
        private void ConfigureRuntimeButtonGroup(Button[] buttons)
        {
            if (buttons == null || buttons.Length == 0)
            {
                return;
            }

            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.Explicit;
                navigation.selectOnUp = buttons[(i - 1 + buttons.Length) % buttons.Length];
                navigation.selectOnDown = buttons[(i + 1) % buttons.Length];
                navigation.selectOnLeft = null;
                navigation.selectOnRight = null;
                button.navigation = navigation;

                if (button.GetComponent<StartMenuCancelRelay>() == null)
                {
                    button.gameObject.AddComponent<StartMenuCancelRelay>();
                }
                EnsureSelectionCursor(button);
            }
        }

        /// <summary>
        /// The cursor sits 18 pixels in from the button's left edge: for a 260-pixel button, -130 +
        /// 18 = -112, the same spot LayoutHome uses. It is 4 pixels shorter than the button and
        /// starts inactive until RefreshButtonVisual turns it on.
        /// </summary>
        private void EnsureSelectionCursor(Button button)
        {
            if (button.transform.Find("Selection Cursor") != null)
            {
                return;
            }

            GameObject cursor = new GameObject("Selection Cursor",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            cursor.transform.SetParent(button.transform, false);
            RectTransform cursorRect = cursor.GetComponent<RectTransform>();
            RectTransform parent = button.GetComponent<RectTransform>();
            cursorRect.anchorMin = new Vector2(0.5f, 0.5f);
            cursorRect.anchorMax = new Vector2(0.5f, 0.5f);
            cursorRect.pivot = new Vector2(0.5f, 0.5f);
            cursorRect.anchoredPosition = new Vector2(-parent.sizeDelta.x * 0.5f + 18f, 0f);
            cursorRect.sizeDelta = new Vector2(20f, parent.sizeDelta.y - 4f);

            TextMeshProUGUI cursorText = cursor.GetComponent<TextMeshProUGUI>();
            cursorText.text = ">";
            cursorText.font = latinPixelFont;
            cursorText.fontSize = 18f;
            cursorText.fontStyle = FontStyles.Bold;
            cursorText.color = new Color(1f, 0.82f, 0.43f, 1f);
            cursorText.alignment = TextAlignmentOptions.Center;
            cursorText.raycastTarget = false;
            cursor.SetActive(false);
        }

        /// <summary>
        /// Runs every frame from Update, covering every button group whether or not its panel is
        /// open. Inactive buttons are never shown as selected.
        /// </summary>
        private void RefreshSelectionVisuals()
        {
            if (EventSystem.current == null)
            {
                return;
            }

            GameObject selected = EventSystem.current.currentSelectedGameObject;
            RefreshButtonVisual(continueButton, selected);
            RefreshButtonGroup(mainButtons, selected);
            RefreshButtonGroup(slotButtons, selected);
            RefreshButtonGroup(languageButtons, selected);
            RefreshButtonVisual(slotBackButton, selected);
            RefreshButtonVisual(creditsBackButton, selected);
            RefreshButtonVisual(settingsBackButton, selected);
        }

        private void RefreshButtonGroup(Button[] buttons, GameObject selected)
        {
            foreach (Button button in buttons ?? Array.Empty<Button>())
            {
                RefreshButtonVisual(button, selected);
            }
        }

        /// <summary>
        /// A button counts as selected only if keyboard selection is visible, the button is active
        /// in the hierarchy and it is the EventSystem's current selection. Its cursor is toggled,
        /// and a child named "Label" is tinted amber when selected and cream otherwise.
        /// </summary>
        private void RefreshButtonVisual(Button button, GameObject selected)
        {
            if (button == null)
            {
                return;
            }

            bool isSelected = keyboardSelectionVisible
                && button.gameObject.activeInHierarchy
                && button.gameObject == selected;
            Transform cursor = button.transform.Find("Selection Cursor");
            if (cursor != null)
            {
                cursor.gameObject.SetActive(isSelected);
            }

            Transform label = button.transform.Find("Label");
            TMP_Text labelText = label != null ? label.GetComponent<TMP_Text>() : null;
            if (labelText != null)
            {
                labelText.color = isSelected
                    ? new Color(1f, 0.82f, 0.43f, 1f)
                    : new Color(0.95f, 0.89f, 0.77f, 1f);
            }
        }

        /// <summary>
        /// Application.Quit does nothing inside the Unity editor, so this works only in a built
        /// player.
        /// </summary>
        private static void QuitGame()
        {
            Application.Quit();
        }
    }
}
