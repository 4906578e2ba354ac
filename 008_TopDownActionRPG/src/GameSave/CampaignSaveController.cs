using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.GameSave
{
    /// <summary>Envelope holding a serialized payload and its checksum.</summary>
    [Serializable]
    internal sealed class CampaignSaveEnvelope
    {
        public string payload;
        public string checksum;
    }

    public readonly struct CampaignSaveSlotInfo
    {
        public CampaignSaveSlotInfo(int slot, bool exists, bool valid, CampaignSaveMetadata metadata, string error, float snowCover = 0f)
        { Slot = slot; Exists = exists; IsValid = valid; Metadata = metadata; SnowCover = snowCover; Error = error ?? string.Empty; }
        public int Slot { get; }
        public bool Exists { get; }
        public bool IsValid { get; }
        public CampaignSaveMetadata Metadata { get; }
        public float SnowCover { get; }
        public string Error { get; }
    }


    /// <summary>
    /// Read model for a save slot found in the current, archived, legacy or test save folders.
    /// </summary>
    public sealed class SaveLibraryEntry
    {
        public string Root { get; internal set; }
        private string source;
        /// <summary>
        /// Holds a localization key, which is translated on every read.
        /// </summary>
        public string Source { get => TopDownActionRPG.Localization.GameLocalization.Get(source); internal set => source = value; }
        public SaveLibraryCategory Category { get; internal set; }
        public CampaignSaveSlotInfo Info { get; internal set; }
        public bool IsCurrent { get; internal set; }
        /// <summary>
        /// Counts as sandbox if it is in the test category, its metadata flag is set, or its root
        /// path contains Visual-Sandbox.
        /// </summary>
        public bool IsSandbox => Category == SaveLibraryCategory.Test || Info.Metadata?.sandboxMode == true || Root.IndexOf("Visual-Sandbox", StringComparison.OrdinalIgnoreCase) >= 0;
        public string Title => Source + " · " + (Info.Slot == 0 ? TopDownActionRPG.Localization.GameLocalization.Get("save.autosave") : TopDownActionRPG.Localization.GameLocalization.Format("save.manual_slot", Info.Slot));
    }

    public static class CampaignSaveLibrary
    {
        public static System.Collections.Generic.IReadOnlyList<SaveLibraryEntry> Discover()
        {
            // The project root is the parent of the data folder. Diagnostics sits under Builds in
            // the editor and next to the project root in a build.
            string projectRoot=Path.GetDirectoryName(Application.dataPath);
            string diagnostics=Application.isEditor ? Path.Combine(projectRoot,"Builds","Diagnostics") : Path.GetFullPath(Path.Combine(projectRoot,"..","Diagnostics"));
            return Discover(CampaignSaveController.SaveRoot,Application.persistentDataPath,diagnostics,CampaignSaveController.IsAutomatedTestSession);
        }
        public static System.Collections.Generic.IReadOnlyList<SaveLibraryEntry> Discover(string activeRoot,string persistentRoot,string diagnostics,bool isolated=false)
        {
            var entries=new System.Collections.Generic.List<SaveLibraryEntry>();
            // Folders are deduplicated by full path, ignoring case, so the first Add wins. Adding
            // the active root first keeps it marked current.
            var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string folder,string name,SaveLibraryCategory category,bool current=false)
            {
                if(string.IsNullOrWhiteSpace(folder))return; folder=Path.GetFullPath(folder); if(!seen.Add(folder))return;
                var repo=new CampaignSaveRepository(folder);
                // Slot 0 is the autosave and slots 1 to 3 are slot_01 to slot_03.
                for(int slot=0;slot<=3;slot++)
                {
                    string directory=Path.Combine(folder,slot==0?"autosave":$"slot_{slot:00}");
                    // The active root lists all four slots even when empty. Other roots list only
                    // slots that have current.json or previous.json.
                    if(!current && !File.Exists(Path.Combine(directory,"current.json")) && !File.Exists(Path.Combine(directory,"previous.json")))continue;
                    var info=repo.InspectSlot(slot);
                    entries.Add(new SaveLibraryEntry{Root=folder,Source=name,Category=category,Info=info,IsCurrent=current});
                }
            }
            Add(activeRoot,"library.current",SaveLibraryCategory.Current,true);
            if(!isolated)
            {
                string snapshots=Path.Combine(persistentRoot,"Snapshots");
                // At most 128 snapshot folders are scanned, in name order, each expected to
                // contain Saves-Commander.
                if(Directory.Exists(snapshots))foreach(string folder in Directories(snapshots).Take(128))Add(Path.Combine(folder,"Saves-Commander"),Path.GetFileName(folder),SaveLibraryCategory.History);
                Add(Path.Combine(persistentRoot,"Saves-Commander"),"library.legacy",SaveLibraryCategory.History);
                Add(Path.Combine(persistentRoot,"Visual-Sandbox","Saves"),"library.sandbox",SaveLibraryCategory.Test);
                if(Directory.Exists(diagnostics))
                    foreach(string folder in Directories(diagnostics).Where(p=>Path.GetFileName(p).StartsWith("Saves-",StringComparison.OrdinalIgnoreCase)).Take(64))
                        Add(folder,TestTitle(Path.GetFileName(folder)),SaveLibraryCategory.Test);
            }
            // Sorted by category order, then newest first, with missing metadata counted as 0 and
            // sorted last, then by slot.
            return entries.OrderBy(e=>e.Category).ThenByDescending(e=>e.Info.Metadata?.updatedUtc??0).ThenBy(e=>e.Info.Slot).ToArray();
        }
        /// <summary>
        /// An unreadable folder yields no entries instead of throwing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Directories(string root)
        { try { return Directory.GetDirectories(root).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray(); } catch(IOException) { return Array.Empty<string>(); } catch(UnauthorizedAccessException) { return Array.Empty<string>(); } }
        private static string TestTitle(string name)
        { return name.Contains("Visual-Sandbox")?"library.sandbox":name.Contains("Village-Life")?"library.village_demo":name.Contains("Water")?"library.water_demo":name.Contains("Population")?"library.population_demo":name.Contains("Rig")?"library.character_demo":"library.test"; }
        public static bool Import(SaveLibraryEntry source,string destinationRoot,int targetSlot,out string error)
        {
            // Only manual slots 1 to 3 are valid targets, and importing into the source's own root
            // is rejected.
            error=string.Empty; if(source==null || targetSlot < 1 || targetSlot > 3 || string.Equals(Path.GetFullPath(source.Root),Path.GetFullPath(destinationRoot),StringComparison.OrdinalIgnoreCase)){error=TopDownActionRPG.Localization.GameLocalization.Get("library.invalid_import");return false;}
            var reader=new CampaignSaveRepository(source.Root);
            if(!reader.TryLoad(source.Info.Slot,out var document,out _,out error))return false;
            // The sandbox flag can only be added here, never cleared.
            document.campaign.sandboxMode|=source.IsSandbox;
            var writer=new CampaignSaveRepository(destinationRoot);
            return writer.TrySave(targetSlot,document.campaign,document.metadata.sceneName,document.metadata.playTimeSeconds,document.metadata,out _,out error);
        }
    }

    /// <summary>
    /// Starts, saves and loads campaigns. Slot 0 is the autosave, slots 1 to 3 are manual saves,
    /// all under SaveRoot.
    /// </summary>
    public static class CampaignSaveController
    {
        private const string DefaultScene = "SettlementSandbox";
        /// <summary>
        /// Metadata last written or read per slot in this campaign, so a slot keeps its save id
        /// and creation time across saves. Cleared when another campaign starts or loads.
        /// </summary>
        private static readonly CampaignSaveMetadata[] slotMetadata =
            new CampaignSaveMetadata[CampaignSaveRepository.MaximumSlot + 1];
        private static double playTimeBefore;
        private static float playTimeSince;
        /// <summary>Unscaled time at which a requested autosave is due; negative when none is.</summary>
        private static float autosaveDue = -1f;

        public static string SaveRoot => new CampaignSaveRepository().SaveRoot;
        /// <summary>
        /// A session given its own save root with -snapshotSaveRoot is an automated test run: its
        /// saves stay apart from the player's and the story skips its staging.
        /// </summary>
        public static bool IsAutomatedTestSession => Array.Exists(Environment.GetCommandLineArgs(),
            x => string.Equals(x, SnapshotBuildIdentity.SaveRootSwitch, StringComparison.OrdinalIgnoreCase));
        /// <summary>The last load's notice or error, or the last failed save's error.</summary>
        public static string LastLoadMessage { get; private set; } = string.Empty;
        private static double PlayTime => playTimeBefore + (Time.unscaledTime - playTimeSince);

        public static CampaignSaveSlotInfo InspectSlot(int slot) => new CampaignSaveRepository().InspectSlot(slot);

        /// <summary>
        /// A new game replaces the autosave; the manual slots are kept. The session is cleared, the
        /// prologue requested, and the scene loaded at the end of the frame.
        /// </summary>
        public static bool StartNewGame(string sceneName)
        {
            try { new CampaignSaveRepository().DeleteSlot(CampaignSaveRepository.AutosaveSlot); }
            catch (Exception exception)
            {
                LastLoadMessage = exception.Message;
                Debug.LogWarning($"A new game could not replace the autosave: {exception.Message}");
                return false;
            }
            CampaignSession.Reset();
            CampaignSession.RequestNewGamePrologue();
            BeginCampaign(0, false);
            SceneManager.LoadScene(sceneName);
            return true;
        }

        /// <summary>
        /// Installs the slot's campaign and its settings, then loads the scene it was saved in. On
        /// failure the running session is left untouched.
        /// </summary>
        public static bool TryLoadSlot(int slot, out string error)
        {
            if (!new CampaignSaveRepository().TryLoad(slot, out CampaignSaveDocument document, out _, out error))
            {
                LastLoadMessage = error;
                return false;
            }
            LastLoadMessage = error;
            CampaignSession.InstallLoadedState(document.campaign);
            GameSettingsState.Apply(document.settings);
            BeginCampaign(document.metadata.playTimeSeconds, document.campaign.sandboxMode);
            slotMetadata[slot] = document.metadata;
            SceneManager.LoadScene(string.IsNullOrWhiteSpace(document.metadata.sceneName)
                ? DefaultScene : document.metadata.sceneName);
            return true;
        }

        /// <summary>
        /// Asks for an autosave after delay seconds of unscaled time. An earlier request keeps its
        /// earlier time; the save waits until the scene can be saved.
        /// </summary>
        public static void RequestAutosave(float delay = .75f)
        {
            float due = Time.unscaledTime + Mathf.Max(0f, delay);
            if (autosaveDue < 0f || due < autosaveDue) autosaveDue = due;
        }

        /// <summary>Without force, nothing is written where CampaignPauseMenu.CanSaveHere is false.</summary>
        public static bool SaveAutosaveNow(string reason, bool force = false) =>
            (force || CampaignPauseMenu.CanSaveHere) && Save(CampaignSaveRepository.AutosaveSlot, reason);

        public static bool SaveManualSlot(int slot, string reason, bool force = false) =>
            (force || CampaignPauseMenu.CanSaveHere) && Save(slot, reason);

        private static bool Save(int slot, string reason)
        {
            // Any autosave written or failed settles the pending request; a failure is not
            // retried every frame.
            if (slot == CampaignSaveRepository.AutosaveSlot) autosaveDue = -1f;
            // The live settlement is written into the session first, so the save holds the scene
            // as it is now.
            var coordinator = UnityEngine.Object.FindAnyObjectByType<SettlementStateCoordinator>();
            if (coordinator != null && coordinator.HasRestored) coordinator.Capture();
            else SettlementMeleeController2D.Active?.Synchronize();
            if (new CampaignSaveRepository().TrySave(slot, CampaignSession.State, SceneManager.GetActiveScene().name,
                    PlayTime, slotMetadata[slot], out CampaignSaveDocument document, out string error))
            {
                slotMetadata[slot] = document.metadata;
                return true;
            }
            LastLoadMessage = $"Save ({reason}) failed: {error}";
            return false;
        }

        private static void BeginCampaign(double playTime, bool sandbox)
        {
            Array.Clear(slotMetadata, 0, slotMetadata.Length);
            autosaveDue = -1f;
            playTimeBefore = playTime;
            playTimeSince = Time.unscaledTime;
            // A save copied from a test folder remembers its sandbox mode; the -visualSandbox
            // switch keeps the sandbox on for every campaign of the process.
            sandbox |= Array.IndexOf(Environment.GetCommandLineArgs(), VisualSandbox2D.Switch) >= 0;
            if (sandbox != VisualSandbox2D.Enabled) VisualSandbox2D.SetSessionMode(sandbox);
        }

        /// <summary>
        /// Hidden host that runs the pause menu's Escape handling before other input each frame
        /// and writes a requested autosave when it is due.
        /// </summary>
        [DefaultExecutionOrder(-500)]
        private sealed class Runner : MonoBehaviour
        {
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
            private static void Install()
            {
                var host = new GameObject("Campaign Save Controller") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(host);
                host.AddComponent<Runner>();
            }

            private void Update()
            {
                CampaignPauseMenu.HandleEscape();
                if (autosaveDue >= 0f && Time.unscaledTime >= autosaveDue)
                    SaveAutosaveNow("autosave");
            }
        }
    }
}
