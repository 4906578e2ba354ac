/*
 * Builds and runs a modal save-library panel in code. Open creates a single overlay canvas, pauses
 * game time and remembers the focused UI object so Close can restore it. Reload gets entries from
 * CampaignSaveLibrary.Discover and picks a default target slot. SelectCategory then rebuilds the
 * scrolling row list, and Select and RefreshSelection keep the details, hints, button states and
 * highlight colors in step. Load, import and save actions ask for a second press through the
 * shared confirmation string before acting. OnDisable unhooks the language event, clears the
 * static instance and releases the pause.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDownActionRPG.GameSave
{
    public sealed class CampaignSaveLibraryPanel : MonoBehaviour
    {
        /// <summary>
        /// Save mode lists only current slots, shows no category tabs and hides the load button;
        /// Load mode hides the save button; Browse shows both.
        /// </summary>
        public enum Purpose { Browse, Save, Load }
        /// <summary>
        /// The only open instance; IsOpen relies on Unity's object-to-bool conversion, so a
        /// destroyed panel also reads as closed.
        /// </summary>
        private static CampaignSaveLibraryPanel active;
        TMP_FontAsset font;
        RectTransform content;
        TextMeshProUGUI details, status, loadText, saveText;
        Button load, save, close;
        /// <summary>
        /// Target slots are 1-based and match targetButtons index i + 1.
        /// </summary>
        int targetSlot = 1;
        readonly List<Button> targetButtons = new List<Button>();
        readonly Dictionary<SaveLibraryCategory, Button> categoryButtons = new Dictionary<SaveLibraryCategory, Button>();
        readonly Dictionary<SaveLibraryEntry, Button> rowButtons = new Dictionary<SaveLibraryEntry, Button>();
        SaveLibraryCategory category;
        RectTransform destinationLabel;
        /// <summary>
        /// Holds the pending second-press action: "load", or "import:N" / "save:N" with the target
        /// slot. Selecting a row, switching category or choosing a target clears it.
        /// </summary>
        string confirmation;
        Purpose purpose;
        GameObject previousFocus;
        public static bool IsOpen => active;
        public SaveLibraryEntry Selected { get; private set; }
        public IReadOnlyList<SaveLibraryEntry> Entries { get; private set; }
        public static void Open(Purpose purpose = Purpose.Browse)
        {
            // A second Open while a panel exists is ignored, so only one panel and one pause are
            // active at a time.
            if (IsOpen) return;
            var oldFocus = EventSystem.current?.currentSelectedGameObject;
            // Clears the selection so input no longer drives the object behind the panel; Close
            // puts it back.
            EventSystem.current?.SetSelectedGameObject(null);
            active = new GameObject("Save Library", typeof(RectTransform))
                .AddComponent<CampaignSaveLibraryPanel>();
            active.previousFocus = oldFocus;
            // Build must run before Reload, because SelectCategory writes into content, details,
            // status and the buttons that Build creates.
            active.purpose = purpose; active.Build(); active.Reload();
            // Selected always comes from the rows that were just built, so the dictionary lookup
            // finds its button.
            if (active.Selected != null) active.rowButtons[active.Selected].Select();
            GameLocalization.LanguageChanged += active.RefreshLanguage;
            GameTime.Pause(active);
        }
        public void Close()
        {
            CampaignPauseMenu.ConsumeDismissal();
            // Deactivating first runs OnDisable at once, which clears active and releases the
            // pause. Destroy only takes effect later in the frame.
            gameObject.SetActive(false);
            // Focus is restored only if the old object is still active, because an inactive object
            // cannot be selected.
            if (previousFocus != null && previousFocus.activeInHierarchy)
                EventSystem.current?.SetSelectedGameObject(previousFocus);
            Destroy(gameObject);
        }
        void OnDisable()
        {
            GameLocalization.LanguageChanged -= RefreshLanguage;
            if (active == this) active = null;
            GameTime.Release(this);
        }
        void Update()
        {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close();
        }
        void LateUpdate()
        {
            // Keeps keyboard or gamepad focus inside the panel. If the selection is empty,
            // inactive or outside this hierarchy, it returns to the selected row, or else to the
            // close button.
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && selected.activeInHierarchy
                && selected.transform.IsChildOf(transform)) return;
            if (Selected != null && rowButtons.TryGetValue(Selected, out Button row))
                row.Select();
            else close.Select();
        }
        public void Reload()
        {
            Entries = CampaignSaveLibrary.Discover();
            // Target becomes the lowest-numbered empty current slot, or 1 if none is empty. For
            // example, if current slots 1 and 3 hold saves and slot 2 is empty, the target is 2.
            targetSlot = Entries.Where(e => e.IsCurrent && e.Info.Slot > 0 && !e.Info.Exists)
                .Select(e => e.Info.Slot).DefaultIfEmpty(1).Min();
            // Rebuilds with the remembered category, which starts as the enum's default value.
            SelectCategory(category);
        }
        /// <summary>
        /// Replaces the list without discovery; targetSlot keeps its current value.
        /// </summary>
        public void ShowEntries(IReadOnlyList<SaveLibraryEntry> entries)
        {
            Entries = entries;
            SelectCategory(category);
        }
        public void SelectCategory(SaveLibraryCategory value)
        {
            category = value;
            confirmation = null;
            rowButtons.Clear();
            // Each row is deactivated before Destroy because destruction is deferred, so old rows
            // vanish from this frame's layout.
            foreach (Transform child in content)
            {
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            // In Save mode the category is ignored and current slots are listed by slot number.
            var choices = purpose == Purpose.Save
                ? Entries.Where(e => e.IsCurrent && e.Info.Slot > 0)
                    .OrderBy(e => e.Info.Slot).ToArray()
                : Entries.Where(e => e.Category == category).ToArray();
            // Each row is 54 high on a 60 stride with a 6 top margin. Eight rows need 8 * 60 + 12
            // = 492; the 380 minimum keeps short lists filling the viewport.
            content.sizeDelta = new Vector2(0, Mathf.Max(380, choices.Length * 60 + 12));
            for (int i = 0; i < choices.Length; i++)
            {
                var entry = choices[i];
                var button = MakeButton(content, "Save Entry " + i, new Vector2(550, 54),
                    new Vector2(0, -6 - i * 60), "", () => Select(entry));
                rowButtons.Add(entry, button);
                // MakeButton centers its rect, so anchors and pivot are moved to top-center to
                // stack rows downward: row i's top edge sits at -6 - 60i.
                var rect = button.transform as RectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1);
                rect.pivot = new Vector2(.5f, 1);
                rect.anchoredPosition = new Vector2(0, -6 - i * 60);
                var text = button.GetComponentInChildren<TextMeshProUGUI>();
                text.alignment = TextAlignmentOptions.Left;
                text.fontSize = 15;
                text.text = RowText(entry);
            }
            // Default row: in Save mode the one on the target slot, otherwise the first valid
            // entry. It falls back to the first row, or null when the list is empty.
            var selected = purpose == Purpose.Save
                ? choices.FirstOrDefault(e => e.Info.Slot == targetSlot)
                : choices.FirstOrDefault(e => e.Info.IsValid);
            selected = selected ?? choices.FirstOrDefault();
            Select(selected);
            // Set after Select, because RefreshSelection would overwrite status with a hint.
            if (choices.Length == 0) status.text = GameLocalization.Get("library.none");
        }
        static string RowText(SaveLibraryEntry entry)
        {
            var meta = entry.Info.Metadata;
            // With no metadata the line reads invalid if a file exists, and empty slot if it does
            // not.
            return entry.Title + "\n" + (meta != null
                ? GameLocalization.Format("library.summary", meta.currentDay,
                    meta.gameVersion, Date(meta.updatedUtc))
                : GameLocalization.Get(entry.Info.Exists ? "save.invalid" : "save.empty_slot"));
        }
        /// <summary>
        /// Re-renders rows and details in the new language. Because RefreshSelection replaced
        /// status with a hint, a pending confirmation message is shown again.
        /// </summary>
        void RefreshLanguage()
        {
            foreach (var row in rowButtons)
                row.Value.GetComponentInChildren<TextMeshProUGUI>().text = RowText(row.Key);
            RefreshSelection();
            if (confirmation != null)
                status.text = confirmation == "load" ? GameLocalization.Get("menu.confirm_load")
                    : GameLocalization.Format("library.overwrite", targetSlot);
        }
        public void Select(SaveLibraryEntry entry)
        {
            Selected = entry; confirmation = null;
            // Picking a current slot row makes it the target; other entries leave the target as it
            // was.
            if (entry?.IsCurrent == true && entry.Info.Slot > 0) targetSlot = entry.Info.Slot;
            RefreshSelection();
        }
        void RefreshSelection()
        {
            var entry = Selected;
            details.text = entry != null ? entry.Title + "\n\n" + (entry.Info.Metadata != null
                ? GameLocalization.Format("library.details", entry.Info.Metadata.currentDay,
                    entry.Info.Metadata.gameVersion, Date(entry.Info.Metadata.updatedUtc))
                : GameLocalization.Get(entry.Info.Exists ? "save.invalid" : "save.empty_slot"))
                + "\n\n" + (entry.IsCurrent && purpose != Purpose.Browse ? ""
                    : GameLocalization.Get(entry.IsCurrent ? "library.current_help" : "library.import_help"))
                + (entry.IsSandbox ? "\n\n" + GameLocalization.Get("library.test_help") : "")
                : GameLocalization.Get("library.none");
            // drafting means a non-current entry is selected, which would be imported. Target
            // buttons show only then, or always in Browse.
            bool drafting = entry != null && !entry.IsCurrent;
            bool saveTarget = purpose == Purpose.Browse || drafting;
            destinationLabel.gameObject.SetActive(saveTarget);
            foreach (var button in targetButtons) button.gameObject.SetActive(saveTarget);
            status.text = GameLocalization.Get(purpose == Purpose.Save ? "menu.save_hint"
                : purpose == Purpose.Load && !drafting ? "start_menu.load_game_hint"
                : "library.hint");
            // Loading is offered only for valid saves; saving depends only on whether the pause
            // menu allows saving here.
            load.interactable = entry?.Info.IsValid == true;
            save.interactable = CampaignPauseMenu.CanSaveHere;
            loadText.text = GameLocalization.Get(entry?.IsCurrent == true ? "save.load"
                : "library.import_load");
            saveText.text = GameLocalization.Format("library.save_target", targetSlot);
            for (int i = 0; i < targetButtons.Count; i++)
                targetButtons[i].GetComponent<Image>().color = i + 1 == targetSlot
                    ? new Color(.30f, .50f, .34f) : SettlementBottomPanelLayout.Surface;
            foreach (var tab in categoryButtons)
                tab.Value.GetComponent<Image>().color = tab.Key == category
                    ? new Color(.30f, .50f, .34f) : SettlementBottomPanelLayout.Surface;
            foreach (var row in rowButtons)
                row.Value.GetComponent<Image>().color = ReferenceEquals(row.Key, entry)
                    ? new Color(.22f, .35f, .27f) : SettlementBottomPanelLayout.Surface;
        }
        /// <summary>
        /// Returns true at once for an empty slot. For an occupied slot the first call records
        /// action and slot and shows the warning. Only a repeat with the same key proceeds, for
        /// example save to occupied slot 2: first press stores "save:2", second press saves.
        /// </summary>
        bool ConfirmOverwrite(string action)
        {
            var existing = CampaignSaveController.InspectSlot(targetSlot);
            if (!existing.Exists) return true;
            string key = action + ":" + targetSlot;
            if (confirmation == key) return true;
            confirmation = key;
            status.text = GameLocalization.Format("library.overwrite", targetSlot);
            return false;
        }
        public bool LoadSelected()
        {
            if (Selected == null || !Selected.Info.IsValid) return false;
            // True only when an import would overwrite a slot. In that case the load prompt is
            // skipped, and ConfirmOverwrite asks once instead.
            bool targetOccupied = !Selected.IsCurrent
                && CampaignSaveController.InspectSlot(targetSlot).Exists;
            // The load confirmation is asked only in Load mode outside the StartMenu scene, where
            // loading would replace a running game.
            if (purpose == Purpose.Load && !targetOccupied
                && SceneManager.GetActiveScene().name != "StartMenu"
                && confirmation != "load")
            {
                confirmation = "load";
                status.text = GameLocalization.Get("menu.confirm_load");
                return false;
            }
            int slot = Selected.Info.Slot;
            if (!Selected.IsCurrent)
            {
                // An import needs its own overwrite confirmation before anything is written.
                if (!ConfirmOverwrite("import")) return false;
                if (!CampaignSaveLibrary.Import(Selected, CampaignSaveController.SaveRoot,
                        targetSlot, out string detail))
                {
                    Debug.LogWarning(detail);
                    status.text = GameLocalization.Get("library.load_failed");
                    return false;
                }
                // After an import, the loaded slot is the target slot, not the entry's own slot.
                slot = targetSlot;
            }
            // Success returns true and leaves the panel as it is; failures are logged and reported
            // in status.
            if (CampaignSaveController.TryLoadSlot(slot, out string error)) return true;
            Debug.LogWarning(error);
            status.text = GameLocalization.Get("library.load_failed");
            return false;
        }
        void SaveCurrent()
        {
            if (!CampaignPauseMenu.CanSaveHere || !ConfirmOverwrite("save")) return;
            // Captured because Reload recomputes targetSlot. Selecting the saved current slot
            // afterwards sets targetSlot back to it.
            int slot = targetSlot;
            if (CampaignSaveController.SaveManualSlot(targetSlot, "save_library", true))
            {
                // Switches to the Current tab so the freshly saved slot is visible and selectable.
                category = SaveLibraryCategory.Current;
                Reload();
                Select(Entries.First(e => e.IsCurrent && e.Info.Slot == slot));
                status.text = GameLocalization.Format("save.saved", slot);
            }
            else status.text = GameLocalization.Get("save.failed_console");
        }
        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            // A very high sorting order draws the panel above other overlay canvases.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32765;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200, 675);
            // Expand keeps the whole 1200x675 reference layout on screen at any aspect ratio.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            gameObject.AddComponent<GraphicRaycaster>();
            font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            // A full-screen translucent box behind the frame; its Image also catches clicks
            // outside the frame.
            Box(transform, "Save Library Dimmer", new Vector2(4000, 4000), Vector2.zero,
                new Color(0,0,0,.65f));
            var frame = Box(transform, "Save Library Frame", new Vector2(1060, 590), Vector2.zero,
                SettlementBottomPanelLayout.Background);
            Label(frame, "Save Library Title", new Vector2(900, 40), new Vector2(0, 257), 25)
                .text = GameLocalization.Get(purpose == Purpose.Save ? "save.current_game"
                    : purpose == Purpose.Load ? "start_menu.load_game" : "library.title");
            // Tabs are cast from 0 to 2, and each label key is "library." plus the lowercase
            // category name.
            if (purpose != Purpose.Save) for (int i = 0; i < 3; i++)
            {
                var tab = (SaveLibraryCategory)i;
                categoryButtons.Add(tab, MakeButton(frame, "Save Category " + tab,
                    new Vector2(180, 36), new Vector2(-395 + 190 * i, 205),
                    GameLocalization.Get("library." + tab.ToString().ToLowerInvariant()),
                    () => SelectCategory(tab)));
            }
            var list = Box(frame, "Save List", new Vector2(570, 385), new Vector2(-195, -12),
                SettlementBottomPanelLayout.Surface);
            // Clips rows to the list box while they scroll.
            list.gameObject.AddComponent<RectMask2D>();
            var scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30;
            content = new GameObject("Save Entries", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(list, false);
            // Content stretches across the list width with a top pivot, so sizeDelta.y grows
            // downward from the top edge.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1); content.anchoredPosition = Vector2.zero;
            scroll.viewport = list; scroll.content = content;
            details = Label(frame, "Save Library Details", new Vector2(350, 345), new Vector2(300, 24), 17);
            load = MakeButton(frame, "Load Library Save", new Vector2(350, 38),
                new Vector2(300, -181), "", () => LoadSelected());
            loadText = load.GetComponentInChildren<TextMeshProUGUI>();
            var target = Label(frame, "Import Destination", new Vector2(130, 28), new Vector2(-420, -230), 15);
            target.text = GameLocalization.Get("library.target");
            destinationLabel = target.rectTransform;
            for (int i = 1; i <= 3; i++)
            {
                // Copied per iteration so each button's lambda keeps its own slot number.
                int slot = i;
                targetButtons.Add(MakeButton(frame, "Target Save Slot " + i, new Vector2(72, 30),
                    new Vector2(-355 + i * 82, -230), i.ToString(), () => {
                        targetSlot = slot; confirmation = null; RefreshSelection();
                    }));
            }
            save = MakeButton(frame, "Save Library Current", new Vector2(210, 32),
                new Vector2(45, -230), "", SaveCurrent);
            saveText = save.GetComponentInChildren<TextMeshProUGUI>();
            load.gameObject.SetActive(purpose != Purpose.Save);
            save.gameObject.SetActive(purpose != Purpose.Load);
            // Save mode has no load button, tabs or target buttons, so the save button moves into
            // the load button's spot and the list grows taller.
            if (purpose == Purpose.Save)
            {
                SettlementBottomPanelLayout.Position(save.transform, 300, -181, 350, 38);
                SettlementBottomPanelLayout.Position(list, -195, 14, 570, 426);
            }
            close = MakeButton(frame, "Close Save Library", new Vector2(150, 32),
                new Vector2(400, -230), GameLocalization.Get("library.close"), Close);
            status = Label(frame, "Save Library Status", new Vector2(970, 35), new Vector2(0, -272), 14);
        }
        /// <summary>
        /// Non-positive timestamps show a dash; other values are Unix seconds in local time.
        /// </summary>
        static string Date(long utc) => utc <= 0 ? "—" :
            System.DateTimeOffset.FromUnixTimeSeconds(utc).ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm");
        RectTransform Box(Transform parent, string name, Vector2 size, Vector2 position, Color color)
        {
            // The Image is added with the object, so every box is drawn and can be tinted or used
            // as a button graphic.
            var rect = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.sizeDelta = size; rect.anchoredPosition = position;
            rect.GetComponent<Image>().color = color; return rect;
        }
        TextMeshProUGUI Label(Transform parent, string name, Vector2 size, Vector2 position, int fontSize)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.sizeDelta = size; rect.anchoredPosition = position;
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font; text.fontSize = fontSize; text.color = Color.white;
            // Text does not take raycasts, so labels on buttons never block the button's clicks.
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.TopLeft; return text;
        }
        Button MakeButton(Transform parent, string name, Vector2 size, Vector2 position,
            string text, System.Action action)
        {
            // Every button starts with the plain surface color; RefreshSelection recolors selected
            // tabs, targets and rows.
            var rect = Box(parent, name, size, position, SettlementBottomPanelLayout.Surface);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = rect.GetComponent<Image>();
            button.onClick.AddListener(() => action());
            var label = Label(rect, name + " Label", size - new Vector2(16, 4), Vector2.zero, 16);
            label.alignment = TextAlignmentOptions.Center; label.text = text;
            return button;
        }
    }
}
