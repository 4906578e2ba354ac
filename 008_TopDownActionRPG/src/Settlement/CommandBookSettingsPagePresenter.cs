/*
 * Drives the settings page of the command book. Refresh rebuilds every label and highlight from
 * live engine state (Screen, QualitySettings), from GameSettingsState and from the locally held
 * volume and mute values. HandlePointerClick hit-tests the pointer against the areas of the
 * selected category and changes that state. Most changes go through SavePreferences, which pushes
 * the local volume and mute values into GameSettingsState, requests an autosave, records a status
 * message key and calls Refresh again. OnShown loads the local volume and mute copies from saved
 * settings before anything is shown. The first Refresh also clones extra rows for cloud shadows,
 * weather and environment volume from existing areas and shifts the layout once.
 */
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Settings presenter with persistent left-side navigation and functional controls.</summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookSettingsPagePresenter : CommandBookPagePresenter
    {
        /// <summary>
        /// Owner whose Toggle is called when the close area is clicked; if it is null the click is
        /// still reported as handled but nothing closes.
        /// </summary>
        [Header("Controller")]
        [SerializeField] private SettlementCommandBookUI commandBook;
        [Header("Categories")]
        [SerializeField] private RectTransform[] categoryAreas;
        [SerializeField] private TextMeshProUGUI[] categoryLabels;
        /// <summary>
        /// Only the root at the selected index is active; every other root is deactivated on each
        /// Refresh.
        /// </summary>
        [SerializeField] private GameObject[] categoryRoots;
        [SerializeField] private TextMeshProUGUI categoryTitle;
        [Header("Display")]
        [SerializeField] private RectTransform fullscreenArea;
        [SerializeField] private TextMeshProUGUI fullscreenLabel;
        [SerializeField] private TextMeshProUGUI resolutionLabel;
        [Header("Graphics")]
        [SerializeField] private RectTransform qualityPreviousArea;
        [SerializeField] private RectTransform qualityNextArea;
        [SerializeField] private TextMeshProUGUI qualityLabel;
        [SerializeField] private RectTransform vsyncArea;
        [SerializeField] private TextMeshProUGUI vsyncLabel;
        [SerializeField] private RectTransform chatterArea;
        [SerializeField] private TextMeshProUGUI chatterLabel;
        /// <summary>
        /// Set once the extra rows exist and the action buttons and status label have been moved
        /// down by 60 units, so that shift happens only once for this component.
        /// </summary>
        private bool extendedLayout;
        /// <summary>
        /// These areas and labels are not serialized. Refresh creates them at runtime by cloning
        /// chatterArea (clouds), the clouds clone (weather) and muteArea (environment volume), each
        /// only when its source exists.
        /// </summary>
        private RectTransform cloudsArea;
        private RectTransform weatherArea;
        private RectTransform environmentArea;
        private TextMeshProUGUI weatherLabel;
        private TextMeshProUGUI environmentLabel;
        private TextMeshProUGUI cloudsLabel;
        [Header("Audio")]
        [SerializeField] private RectTransform volumePreviousArea;
        [SerializeField] private RectTransform volumeNextArea;
        [SerializeField] private TextMeshProUGUI volumeLabel;
        [SerializeField] private RectTransform muteArea;
        [SerializeField] private TextMeshProUGUI muteLabel;
        [Header("Language")]
        [SerializeField] private RectTransform[] languageAreas;
        [SerializeField] private TextMeshProUGUI[] languageLabels;
        [Header("Actions")]
        [SerializeField] private RectTransform defaultsArea;
        [SerializeField] private RectTransform closeArea;
        [SerializeField] private TextMeshProUGUI statusLabel;
        /// <summary>
        /// Index into CategoryKeys: 0 display, 1 graphics, 2 audio, 3 controls, 4 language.
        /// HandlePointerClick enables each control only for its category, and no control is handled
        /// for category 3.
        /// </summary>
        private int selectedCategory;
        /// <summary>
        /// Local copy of the master volume in 0..1, loaded by LoadPreferences and committed through
        /// SavePreferences. Muting leaves it untouched, so unmuting restores the same level.
        /// </summary>
        private float masterVolume = 1f;
        private bool muted;
        /// <summary>
        /// Status line state, shown at the next Refresh: a plain lookup when the argument is empty,
        /// otherwise formatted with the argument.
        /// </summary>
        private string statusMessageKey = "settings.autosave";
        private string statusMessageArgument;
        /// <summary>
        /// Colors for selection borders, fills and label text, parsed through Hex, which falls back
        /// to white if a string fails to parse.
        /// </summary>
        private static readonly Color SelectedBorder = Hex("17634F");
        private static readonly Color DefaultBorder = Hex("D8BF8E");
        private static readonly Color SelectedFill = Hex("D4E6CF");
        private static readonly Color DefaultFill = new Color(.93f, .86f, .71f, .58f);
        private static readonly Color Ink = Hex("233149");
        private static readonly Color Accent = Hex("17634F");
        /// <summary>
        /// Localization keys for the left-hand categories; the length of this array sets how many
        /// categories are drawn and the clamp range for selectedCategory.
        /// </summary>
        private static readonly string[] CategoryKeys =
        {
            "settings.display", "settings.graphics", "settings.audio", "settings.controls", "language.name"
        };
        /// <summary>
        /// The order here decides which language each languageAreas index selects and which
        /// languageLabels entry is highlighted.
        /// </summary>
        private static readonly GameLanguage[] Languages =
        {
            GameLanguage.SimplifiedChinese, GameLanguage.English, GameLanguage.Korean
        };
        /// <summary>
        /// Replaces the serialized references in one call and does not redraw, so the new
        /// references show at the next Refresh or OnShown. chatterArea and chatterLabel are not
        /// parameters and keep their serialized values; the extra rows are cloned from chatterArea.
        /// </summary>
        public void Configure(
            SettlementCommandBookUI owner,
            RectTransform[] settingsCategoryAreas,
            TextMeshProUGUI[] settingsCategoryLabels,
            GameObject[] settingsCategoryRoots,
            TextMeshProUGUI settingsCategoryTitle,
            RectTransform fullscreenButtonArea,
            TextMeshProUGUI fullscreenButtonLabel,
            TextMeshProUGUI currentResolutionLabel,
            RectTransform previousQualityArea,
            RectTransform nextQualityArea,
            TextMeshProUGUI currentQualityLabel,
            RectTransform verticalSyncArea,
            TextMeshProUGUI verticalSyncLabel,
            RectTransform volumeDownArea,
            RectTransform volumeUpArea,
            TextMeshProUGUI masterVolumeLabel,
            RectTransform muteButtonArea,
            TextMeshProUGUI muteButtonLabel,
            RectTransform[] languageButtonAreas,
            TextMeshProUGUI[] languageButtonLabels,
            RectTransform restoreDefaultsArea,
            RectTransform returnToGameArea,
            TextMeshProUGUI operationStatusLabel)
        {
            commandBook = owner;
            categoryAreas = settingsCategoryAreas; categoryLabels = settingsCategoryLabels; categoryRoots = settingsCategoryRoots;
            categoryTitle = settingsCategoryTitle; fullscreenArea = fullscreenButtonArea; fullscreenLabel = fullscreenButtonLabel;
            resolutionLabel = currentResolutionLabel; qualityPreviousArea = previousQualityArea; qualityNextArea = nextQualityArea;
            qualityLabel = currentQualityLabel; vsyncArea = verticalSyncArea; vsyncLabel = verticalSyncLabel; volumePreviousArea = volumeDownArea;
            volumeNextArea = volumeUpArea; volumeLabel = masterVolumeLabel; muteArea = muteButtonArea; muteLabel = muteButtonLabel;
            languageAreas = languageButtonAreas; languageLabels = languageButtonLabels; defaultsArea = restoreDefaultsArea;
            closeArea = returnToGameArea; statusLabel = operationStatusLabel;
        }
        /// <summary>
        /// The order matters: volume and mute must be loaded before Refresh renders masterVolume
        /// and muted, and the status resets to the autosave notice each time the page opens.
        /// </summary>
        public override void OnShown() { LoadPreferences(); SetStatus("settings.autosave"); Refresh(); }
        public override void Refresh()
        {
            // Keeps selectedCategory a valid CategoryKeys index before it is used for the title;
            // for example, 7 becomes 4.
            selectedCategory = Mathf.Clamp(selectedCategory, 0, CategoryKeys.Length - 1);
            for (int index = 0; index < CategoryKeys.Length; index++)
            {
                bool selected = index == selectedCategory;
                if (categoryRoots != null && index < categoryRoots.Length && categoryRoots[index] != null) categoryRoots[index].SetActive(selected);
                if (categoryLabels != null && index < categoryLabels.Length && categoryLabels[index] != null)
                {
                    string label = GameLocalization.Get(CategoryKeys[index]);
                    // The selected entry gets an arrow prefix and the others a blank prefix, so
                    // the text of every entry stays roughly in the same column.
                    categoryLabels[index].text = selected ? "▶  " + label : "    " + label;
                    categoryLabels[index].color = selected ? Accent : Ink;
                }
                if (categoryAreas != null && index < categoryAreas.Length) SetAreaSelected(categoryAreas[index], selected);
            }
            if (categoryTitle != null) categoryTitle.text = GameLocalization.Get(CategoryKeys[selectedCategory]);

            // The fixed runs of spaces separate the setting name from its on/off value inside a
            // single label.
            if (fullscreenLabel != null)
                fullscreenLabel.text = GameLocalization.Get("settings.fullscreen") + "                         " +
                    GameLocalization.Get(Screen.fullScreen ? "common.on" : "common.off");
            if (resolutionLabel != null)
                resolutionLabel.text = GameLocalization.Get("settings.resolution") +
                    $"                 {Screen.width} × {Screen.height}";

            // With an empty quality list the index falls back to 0 and the label shows the unknown
            // text, so qualityNames is never indexed when it is empty.
            string[] qualityNames = QualitySettings.names;
            int qualityIndex = qualityNames != null && qualityNames.Length > 0
                ? Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, qualityNames.Length - 1) : 0;
            if (qualityLabel != null)
            {
                string name = qualityNames != null && qualityNames.Length > 0 ? qualityNames[qualityIndex] : GameLocalization.Get("common.unknown");
                qualityLabel.text = GameLocalization.Get("settings.quality") + "  " + name;
            }
            if (vsyncLabel != null)
                vsyncLabel.text = GameLocalization.Get("settings.vsync") + "                         " +
                    GameLocalization.Get(QualitySettings.vSyncCount > 0 ? "common.on" : "common.off");
            if (volumeLabel != null)
                volumeLabel.text = GameLocalization.Get("settings.master_volume") + "  " + $"{Mathf.RoundToInt(masterVolume * 100f)}%";
            if (muteLabel != null)
                muteLabel.text = GameLocalization.Get("settings.mute") + "                             " + GameLocalization.Get(muted ? "common.on" : "common.off");
            RefreshLanguageOptions();
            // Each clone is made at most once, because its field stays set afterwards. Clouds sits
            // 46 units below chatter, weather 46 below clouds, and environment volume one mute-row
            // height plus 12 below mute. The first TextMeshProUGUI found in each clone becomes its
            // label.
            if (cloudsArea == null && chatterArea != null)
            {
                cloudsArea = Instantiate(chatterArea, chatterArea.parent);
                cloudsArea.name = "Cloud Shadows Setting";
                cloudsArea.anchoredPosition = chatterArea.anchoredPosition + new Vector2(0f, -46f);
                cloudsLabel = cloudsArea.GetComponentInChildren<TextMeshProUGUI>();
            }
            if (weatherArea == null && cloudsArea != null)
            {
                weatherArea = Instantiate(cloudsArea, cloudsArea.parent);
                weatherArea.name = "Weather Effects Setting";
                weatherArea.anchoredPosition = cloudsArea.anchoredPosition + new Vector2(0f, -46f);
                weatherLabel = weatherArea.GetComponentInChildren<TextMeshProUGUI>();
            }
            if (environmentArea == null && muteArea != null)
            {
                environmentArea = Instantiate(muteArea, muteArea.parent);
                environmentArea.name = "Environment Volume Setting";
                environmentArea.anchoredPosition = muteArea.anchoredPosition + new Vector2(0f, -muteArea.rect.height - 12f);
                environmentLabel = environmentArea.GetComponentInChildren<TextMeshProUGUI>();
            }
            // Runs once, after the needed areas exist. It moves defaults, close and status down 60
            // units, then stacks chatter, clouds and weather below vsync at 72% of the chatter
            // height with 4-unit gaps. Example: vsync at y -100 with height 40 and chatter height
            // 50 gives height 36 and a first y of -100-20-18-5 = -143, followed by -183 and -223.
            if (!extendedLayout && weatherArea != null && defaultsArea != null && closeArea != null)
            {
                extendedLayout = true;
                defaultsArea.anchoredPosition += new Vector2(0f, -60f);
                closeArea.anchoredPosition += new Vector2(0f, -60f);
                if (statusLabel != null) statusLabel.rectTransform.anchoredPosition += new Vector2(0f, -60f);
                float height = chatterArea.rect.height * .72f;
                float y = vsyncArea.anchoredPosition.y - vsyncArea.rect.height * .5f - height * .5f - 5f;
                foreach (RectTransform area in new[] { chatterArea, cloudsArea, weatherArea })
                {
                    area.sizeDelta = new Vector2(area.sizeDelta.x, height);
                    area.anchoredPosition = new Vector2(area.anchoredPosition.x, y); y -= height + 4f;
                }
            }
            if (weatherLabel != null) weatherLabel.text = GameLocalization.Get("weather.effects") + "    " + GameLocalization.Get(GameSettingsState.WeatherEffectsEnabled ? "common.on" : "common.off");
            if (environmentLabel != null) environmentLabel.text = GameLocalization.Get("weather.volume") + "  " + Mathf.RoundToInt(GameSettingsState.EnvironmentVolume * 100f) + "%";
            if (cloudsLabel != null) cloudsLabel.text = GameLocalization.Get("environment.clouds") + "    " + GameLocalization.Get(GameSettingsState.CloudShadowsEnabled ? "common.on" : "common.off");

            if (chatterLabel != null) chatterLabel.text = GameLocalization.Get("chatter.setting") + "    " + GameLocalization.Get(GameSettingsState.VillagerChatterEnabled ? "common.on" : "common.off");

            // The status text follows the key and argument last stored by SetStatus.
            if (statusLabel != null) statusLabel.text = string.IsNullOrEmpty(statusMessageArgument) ? GameLocalization.Get(statusMessageKey) : GameLocalization.Format(statusMessageKey, statusMessageArgument);
        }
        /// <summary>
        /// Returns true when the click hit a known area, false otherwise. Category buttons are
        /// tested first and work in every category. Other controls respond only when their category
        /// is selected. Defaults and close work anywhere. If areas overlap, the earlier test wins.
        /// </summary>
        public override bool HandlePointerClick(Vector2 pointer, Camera eventCamera)
        {
            if (categoryAreas != null)
                for (int index = 0; index < categoryAreas.Length; index++)
                    if (ContainsPointer(categoryAreas[index], pointer, eventCamera)) { selectedCategory = index; SetStatus("settings.adjusting", GameLocalization.Get(CategoryKeys[index])); Refresh(); return true; }
            // The flipped state is passed to SavePreferences as the fullscreen argument instead of
            // being set on Screen here; the label reads Screen.fullScreen when it refreshes.
            if (selectedCategory == 0 && ContainsPointer(fullscreenArea, pointer, eventCamera))
            {
                SavePreferences("settings.updated", GameLocalization.Get("settings.fullscreen"), !Screen.fullScreen);
                return true;
            }
            if (selectedCategory == 1 && ContainsPointer(qualityPreviousArea, pointer, eventCamera)) { ChangeQuality(-1); return true; }
            if (selectedCategory == 1 && ContainsPointer(qualityNextArea, pointer, eventCamera)) { ChangeQuality(1); return true; }
            if (selectedCategory == 1 && ContainsPointer(weatherArea, pointer, eventCamera))
            {
                GameSettingsState.SetWeatherEffects(!GameSettingsState.WeatherEffectsEnabled);
                Refresh();
                return true;
            }
            // The environment volume row belongs to the audio category even though it was cloned
            // at runtime. Each click adds 0.1 up to 1 and wraps to 0 at 0.99 or more, for example
            // 0.7, 0.8, 0.9, 1.0, 0.
            if (selectedCategory == 2 && ContainsPointer(environmentArea, pointer, eventCamera))
            {
                GameSettingsState.SetEnvironmentVolume(
                    GameSettingsState.EnvironmentVolume >= .99f ? 0f : Mathf.Min(1f, GameSettingsState.EnvironmentVolume + .1f));
                Refresh();
                return true;
            }
            if (selectedCategory == 1 && ContainsPointer(cloudsArea, pointer, eventCamera))
            {
                GameSettingsState.SetCloudShadows(!GameSettingsState.CloudShadowsEnabled);
                SavePreferences("settings.updated", GameLocalization.Get("environment.clouds"));
                return true;
            }
            if (selectedCategory == 1 && ContainsPointer(chatterArea, pointer, eventCamera))
            {
                GameSettingsState.SetVillagerChatter(!GameSettingsState.VillagerChatterEnabled);
                SavePreferences("chatter.updated");
                return true;
            }
            if (selectedCategory == 1 && ContainsPointer(vsyncArea, pointer, eventCamera))
            {
                // Any positive count becomes 0 and 0 becomes 1, so a count of 2 is switched off
                // rather than reduced.
                QualitySettings.vSyncCount = QualitySettings.vSyncCount > 0 ? 0 : 1;
                SavePreferences("settings.updated", GameLocalization.Get("settings.vsync"));
                return true;
            }
            if (selectedCategory == 2 && ContainsPointer(volumePreviousArea, pointer, eventCamera)) { ChangeVolume(-.1f); return true; }
            if (selectedCategory == 2 && ContainsPointer(volumeNextArea, pointer, eventCamera)) { ChangeVolume(.1f); return true; }
            if (selectedCategory == 2 && ContainsPointer(muteArea, pointer, eventCamera))
            {
                // Flipping muted and reapplying leaves masterVolume as it was, so unmuting brings
                // back the earlier level.
                muted = !muted; ApplyVolume();
                SavePreferences(muted ? "settings.muted" : "settings.unmuted");
                return true;
            }
            // Only indexes below the lengths of both languageAreas and Languages are tested.
            // SavePreferences then redraws every label in the newly set language.
            if (selectedCategory == 4 && languageAreas != null)
                for (int index = 0; index < languageAreas.Length && index < Languages.Length; index++)
                    if (ContainsPointer(languageAreas[index], pointer, eventCamera)) { GameLocalization.SetLanguage(Languages[index], true); SavePreferences("language.changed"); return true; }
            if (ContainsPointer(defaultsArea, pointer, eventCamera)) { RestoreDefaults(); return true; }
            if (ContainsPointer(closeArea, pointer, eventCamera)) { commandBook?.Toggle(); return true; }
            return false;
        }
        /// <summary>
        /// Copies only volume and mute from the captured settings; every other setting is read live
        /// from GameSettingsState or the engine on each Refresh.
        /// </summary>
        private void LoadPreferences()
        {
            GameSettingsSaveData data = GameSettingsState.Capture();
            masterVolume = data.masterVolume;
            muted = data.muted;
        }
        /// <summary>
        /// The level is clamped, so pressing previous at level 0 stays at 0 but still saves and
        /// shows the updated status. The true argument lets QualitySettings apply its expensive
        /// changes.
        /// </summary>
        private void ChangeQuality(int direction)
        {
            string[] names = QualitySettings.names;
            if (names == null || names.Length == 0) return;
            QualitySettings.SetQualityLevel(Mathf.Clamp(QualitySettings.GetQualityLevel() + direction, 0, names.Length - 1), true);
            SavePreferences("settings.updated", GameLocalization.Get("settings.quality"));
        }
        /// <summary>
        /// Rounding to a tenth removes float drift: 0.7 + 0.1 = 0.8000001 becomes 8.000001, rounds
        /// to 8 and gives 0.8. Clamp01 keeps 1.0 + 0.1 at 1 and 0 - 0.1 at 0.
        /// </summary>
        private void ChangeVolume(float delta)
        {
            masterVolume = Mathf.Clamp01(Mathf.Round((masterVolume + delta) * 10f) / 10f);
            ApplyVolume();
            SavePreferences("settings.volume_updated");
        }
        /// <summary>
        /// Turns the chatter, cloud and weather toggles on, sets environment volume to 0.7, sets a
        /// 1920x1080 windowed resolution, picks the last quality level and vsync 1, restores full
        /// unmuted volume, and then saves once.
        /// </summary>
        private void RestoreDefaults()
        {
            GameSettingsState.SetVillagerChatter(true);
            GameSettingsState.SetCloudShadows(true);
            GameSettingsState.SetWeatherEffects(true);
            GameSettingsState.SetEnvironmentVolume(.7f);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            string[] names = QualitySettings.names;
            if (names != null && names.Length > 0) QualitySettings.SetQualityLevel(names.Length - 1);
            QualitySettings.vSyncCount = 1;
            masterVolume = 1f;
            muted = false;
            ApplyVolume();
            SavePreferences("settings.restored");
        }
        /// <summary>
        /// Muting sets the listener volume to zero without touching masterVolume.
        /// </summary>
        private void ApplyVolume() { AudioListener.volume = muted ? 0f : masterVolume; }
        /// <summary>
        /// Common commit path: passes volume, mute and the optional fullscreen value to
        /// GameSettingsState, requests an autosave, stores the status and redraws. Only the
        /// fullscreen button passes a non-null fullscreen value.
        /// </summary>
        private void SavePreferences(string messageKey, string argument = null, bool? fullscreen = null)
        {
            GameSettingsState.ApplyCurrentRuntimeSettings(masterVolume, muted, true, fullscreen);
            CampaignSaveController.RequestAutosave(.75f);
            SetStatus(messageKey, argument);
            Refresh();
        }
        /// <summary>
        /// Highlights the entry whose language matches GameLocalization.CurrentLanguage, using the
        /// same arrow and color scheme as the categories.
        /// </summary>
        private void RefreshLanguageOptions()
        {
            for (int index = 0; index < Languages.Length; index++)
            {
                bool current = GameLocalization.CurrentLanguage == Languages[index];
                if (languageLabels != null && index < languageLabels.Length && languageLabels[index] != null)
                {
                    languageLabels[index].text = current
                        ? "▶  " + GameLocalization.GetLanguageOptionLabel(Languages[index])
                        : "    " + GameLocalization.GetLanguageOptionLabel(Languages[index]);
                    languageLabels[index].color = current ? Accent : Ink;
                }
                if (languageAreas != null && index < languageAreas.Length) SetAreaSelected(languageAreas[index], current);
            }
        }
        /// <summary>
        /// Only stores the key and argument; nothing is shown until the next Refresh.
        /// </summary>
        private void SetStatus(string key, string argument = null) { statusMessageKey = key; statusMessageArgument = argument; }
        /// <summary>
        /// Internal and static, so other types in the assembly can call it. It recolors the child
        /// Images named Border and Fill, and ignores a null area, a missing child or a child
        /// without an Image.
        /// </summary>
        internal static void SetAreaSelected(RectTransform area, bool selected)
        {
            if (area == null) return;
            Transform border = area.Find("Border"), fill = area.Find("Fill");
            if (border != null && border.TryGetComponent(out Image borderImage))
                borderImage.color = selected ? SelectedBorder : DefaultBorder;
            if (fill != null && fill.TryGetComponent(out Image fillImage))
                fillImage.color = selected ? SelectedFill : DefaultFill;
        }
        /// <summary>
        /// Adds the leading # that ColorUtility expects, and returns white if parsing fails.
        /// </summary>
        private static Color Hex(string value) { return ColorUtility.TryParseHtmlString("#" + value, out Color color) ? color : Color.white; }
    }
}
