using TMPro;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Save page: the autosave and the three manual slots on the left, the selected slot's details
    /// with save and load on the right, and a new-game action. Slot 0 is the autosave.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookGameSavePagePresenter : CommandBookPagePresenter
    {
        private const string NewGameScene = "SettlementSandbox";
        [Header("Controller")]
        [SerializeField] private SettlementCommandBookUI commandBook;
        [Header("Slots")]
        [SerializeField] private RectTransform autosaveArea;
        [SerializeField] private TextMeshProUGUI autosaveLabel;
        [SerializeField] private RectTransform[] slotAreas;
        [SerializeField] private TextMeshProUGUI[] slotLabels;
        [Header("Details")]
        [SerializeField] private TextMeshProUGUI detailLabel;
        [SerializeField] private TextMeshProUGUI statusLabel;
        [Header("Actions")]
        [SerializeField] private RectTransform saveArea;
        [SerializeField] private TextMeshProUGUI saveLabel;
        [SerializeField] private RectTransform loadArea;
        [SerializeField] private TextMeshProUGUI loadLabel;
        [SerializeField] private RectTransform newGameArea;
        [SerializeField] private TextMeshProUGUI newGameLabel;
        [SerializeField] private RectTransform libraryArea;
        private int selectedSlot = 1;
        /// <summary>
        /// The action waiting for a second click ("save:2", "load:0", "new"); any other click
        /// drops it.
        /// </summary>
        private string confirmation;
        /// <summary>
        /// Status is kept as a key and its arguments, so every Refresh localizes it again. A null
        /// key shows the page's standing hint.
        /// </summary>
        private string statusKey;
        private object[] statusArguments;
        /// <summary>The status label's authored text, taken before the first status replaces it.</summary>
        private string standingHint;

        /// <summary>
        /// Wires the same references as the inspector fields, without refreshing. The library area
        /// may be null; it then opens nothing.
        /// </summary>
        public void Configure(
            SettlementCommandBookUI owner,
            RectTransform autosaveSlotArea,
            TextMeshProUGUI autosaveSlotLabel,
            RectTransform[] manualSlotAreas,
            TextMeshProUGUI[] manualSlotLabels,
            TextMeshProUGUI selectedDetailsLabel,
            TextMeshProUGUI operationStatusLabel,
            RectTransform saveButtonArea,
            TextMeshProUGUI saveButtonLabel,
            RectTransform loadButtonArea,
            TextMeshProUGUI loadButtonLabel,
            RectTransform newGameButtonArea,
            TextMeshProUGUI newGameButtonLabel,
            RectTransform saveLibraryArea)
        {
            commandBook = owner;
            autosaveArea = autosaveSlotArea; autosaveLabel = autosaveSlotLabel; slotAreas = manualSlotAreas; slotLabels = manualSlotLabels;
            detailLabel = selectedDetailsLabel; statusLabel = operationStatusLabel; saveArea = saveButtonArea; saveLabel = saveButtonLabel;
            loadArea = loadButtonArea; loadLabel = loadButtonLabel; newGameArea = newGameButtonArea; newGameLabel = newGameButtonLabel;
            libraryArea = saveLibraryArea;
        }

        public override void OnShown() { confirmation = null; statusKey = null; Refresh(); }

        public override void Refresh()
        {
            CampaignSaveSlotInfo selected = default;
            for (int slot = 0; slot <= 3; slot++)
            {
                CampaignSaveSlotInfo info = CampaignSaveController.InspectSlot(slot);
                if (slot == selectedSlot) selected = info;
                TextMeshProUGUI label = slot == 0 ? autosaveLabel : slotLabels != null && slot <= slotLabels.Length ? slotLabels[slot - 1] : null;
                if (label != null) label.text = Title(slot) + "\n" + (info.Metadata != null
                    ? GameLocalization.Format("library.summary", info.Metadata.currentDay, info.Metadata.gameVersion, Date(info.Metadata.updatedUtc))
                    : GameLocalization.Get(info.Exists ? "save.invalid" : "save.empty_slot"));
                CommandBookSettingsPagePresenter.SetAreaSelected(slot == 0 ? autosaveArea : slotAreas != null && slot <= slotAreas.Length ? slotAreas[slot - 1] : null, slot == selectedSlot);
            }
            if (detailLabel != null)
                detailLabel.text = Title(selectedSlot) + "\n\n" + (selected.Metadata != null
                    ? GameLocalization.Format("library.details", selected.Metadata.currentDay, selected.Metadata.gameVersion, Date(selected.Metadata.updatedUtc))
                    : GameLocalization.Get(selected.Exists ? "save.invalid" : "save.empty_slot"));
            // The autosave is written by the game itself, so only manual slots take a save.
            if (saveLabel != null)
                saveLabel.text = GameLocalization.Get(selectedSlot > 0 && CampaignPauseMenu.CanSaveHere ? "save.current_game" : "menu.save_unavailable");
            if (loadLabel != null) loadLabel.text = GameLocalization.Get("save.load");
            if (newGameLabel != null) newGameLabel.text = GameLocalization.Get("save.new_game");
            if (statusLabel == null) return;
            standingHint ??= statusLabel.text;
            statusLabel.text = statusKey != null ? GameLocalization.Format(statusKey, statusArguments) : standingHint;
        }

        /// <summary>
        /// Save, load and new game each need a second click on the same action: save only over an
        /// occupied slot, load and new game always, since both leave the running game.
        /// </summary>
        public override bool HandlePointerClick(Vector2 pointer, Camera eventCamera)
        {
            for (int slot = 0; slot <= 3; slot++)
                if (ContainsPointer(slot == 0 ? autosaveArea : slotAreas != null && slot <= slotAreas.Length ? slotAreas[slot - 1] : null, pointer, eventCamera))
                {
                    selectedSlot = slot; confirmation = null; statusKey = null; Refresh();
                    return true;
                }
            if (ContainsPointer(saveArea, pointer, eventCamera)) { Save(); return true; }
            if (ContainsPointer(loadArea, pointer, eventCamera)) { Load(); return true; }
            if (ContainsPointer(newGameArea, pointer, eventCamera))
            {
                if (Confirm("new", true, "menu.replace_auto") && !CampaignSaveController.StartNewGame(NewGameScene))
                    SetStatus("save.new_failed");
                return true;
            }
            if (ContainsPointer(libraryArea, pointer, eventCamera)) { CampaignSaveLibraryPanel.Open(); return true; }
            return false;
        }

        private void Save()
        {
            if (selectedSlot == 0 || !CampaignPauseMenu.CanSaveHere) { SetStatus("menu.save_unavailable"); return; }
            if (!Confirm("save:" + selectedSlot, CampaignSaveController.InspectSlot(selectedSlot).Exists, "library.overwrite", selectedSlot)) return;
            if (CampaignSaveController.SaveManualSlot(selectedSlot, "command_book")) SetStatus("save.saved", selectedSlot);
            else SetStatus("save.failed_console");
        }

        private void Load()
        {
            if (!CampaignSaveController.InspectSlot(selectedSlot).IsValid) { SetStatus("library.load_failed"); return; }
            if (!Confirm("load:" + selectedSlot, true, "menu.confirm_load")) return;
            // A successful load replaces the scene at the end of the frame, this page with it.
            if (!CampaignSaveController.TryLoadSlot(selectedSlot, out string error))
            {
                Debug.LogWarning(error);
                SetStatus("library.load_failed");
            }
        }

        /// <summary>
        /// True when the action may go ahead: it needs no confirmation, or this is its second
        /// click. The first click shows the prompt.
        /// </summary>
        private bool Confirm(string action, bool needed, string promptKey, params object[] arguments)
        {
            if (!needed || confirmation == action) { confirmation = null; return true; }
            confirmation = action;
            SetStatus(promptKey, arguments);
            return false;
        }

        private void SetStatus(string key, params object[] arguments) { statusKey = key; statusArguments = arguments; Refresh(); }

        private static string Title(int slot) =>
            slot == 0 ? GameLocalization.Get("save.autosave") : GameLocalization.Format("save.manual_slot", slot);

        /// <summary>
        /// Non-positive timestamps show a dash; the rest is shown in local time.
        /// </summary>
        private static string Date(long utc) => utc <= 0 ? "—" :
            System.DateTimeOffset.FromUnixTimeSeconds(utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}
