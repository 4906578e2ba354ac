/*
 * Each test starts a GameSession on the StartMenu scene, drives the menu with scripted clicks and
 * frames, and then checks the printed screen, the active scene and the campaign's save state. Save
 * slots are set up beforehand. DataWithSave plays a throwaway session that saves a fresh campaign
 * into a slot and hands its data folder to the test's own session, and Damage overwrites a slot's
 * file. Labels are compared against localized texts, so the checks hold in whichever language the
 * menu starts in.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The StartMenu scene as the player starts the game on it. Texts are read in the language the menu shows.
    public class StartMenuTests
    {

        // A text key shown in place of its text, such as "start_menu.quit".
        private static void AssertNoRawKeys(string[] screen)
            => Assert.DoesNotContain(screen, line => Regex.IsMatch(line, @"^[a-z_]+(\.[a-z_]+)+$"));

        // A data folder holding a campaign started from the menu and saved to the slot.
        private static string DataWithSave(int slot)
        {
            // The session is disposed on return, but its data folder, now holding the save, is
            // what the caller gets and passes as the dataPath of a later session.
            using (GameSession session = new GameSession())
            {
                session.Run("frames 1", "click " + T("save.new_game"), "frames 2");
                // Slot 0 means the autosave, and any other number is a manual slot; a failed save
                // fails the test with the controller's last message.
                Assert.True(slot == 0 ? CampaignSaveController.SaveAutosaveNow("test", true)
                    : CampaignSaveController.SaveManualSlot(slot, "test", true), CampaignSaveController.LastLoadMessage);
                return session.DataPath;
            }
        }

        private static void Damage(int slot)
        {
            // Slot 0 maps to the autosave folder and slot 2 to slot_02; the folder is created so
            // that a slot never saved to can be damaged too.
            string directory = Path.Combine(CampaignSaveController.SaveRoot, slot == 0 ? "autosave" : $"slot_{slot:00}");
            Directory.CreateDirectory(directory);
            // The file is replaced with a payload and checksum that the load-game test expects the
            // library to list as invalid.
            File.WriteAllText(Path.Combine(directory, "current.json"), "{\"payload\":\"{}\",\"checksum\":\"0\"}");
        }

        [Fact]
        public void TheTitleShowsItsChoicesAndContinueOnlyOnceASaveExists()
        {
            using (GameSession session = new GameSession())
            {
                string[] screen = Lines(session.Run("frames 2", "screen"));
                foreach (string label in new[] { T("save.new_game"), T("start_menu.load_game"), T("start_menu.credits"),
                    T("start_menu.quit"), GameLocalization.GetLanguageOptionLabel(GameLocalization.CurrentLanguage),
                    T("start_menu.controls_hint"), SnapshotBuildIdentity.DisplayLabel })
                    Assert.Contains(label, screen);
                // Fresh data holds no save, so Continue must be missing; the session below,
                // started on a folder with a slot 1 save, must show it.
                Assert.DoesNotContain(T("menu.continue"), screen);
                AssertNoRawKeys(screen);
                Assert.Equal(0, session.Exceptions);
            }
            using (GameSession session = new GameSession(dataPath: DataWithSave(1)))
                Assert.Contains(T("menu.continue"), Lines(session.Run("frames 2", "screen")));
        }

        [Fact]
        public void NewGameStartsAFreshCampaignInTheSettlement()
        {
            using (GameSession session = new GameSession())
            {
                string before = CampaignSession.State.campaignId;
                session.Run("frames 1", "click " + T("save.new_game"), "frames 2");
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                // Comparing with the id read before the click shows that New Game made a new
                // campaign rather than keeping the one already in memory.
                Assert.NotEqual(before, CampaignSession.State.campaignId);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void NewGameOverAnAutosaveAsksFirstAndOnlyTheConfirmationStartsIt()
        {
            using (GameSession session = new GameSession(dataPath: DataWithSave(0)))
            {
                // The first click only raises the replace-autosave prompt: the scene stays and the
                // autosave is untouched.
                string screen = session.Run("frames 2", "click " + T("save.new_game"), "frames 2", "screen");
                Assert.Contains(T("menu.replace_auto"), screen);
                Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
                Assert.True(CampaignSaveController.InspectSlot(0).Exists);

                // Back dismisses the prompt without leaving the menu.
                session.Run("click " + T("start_menu.back"), "frames 2");
                Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
                // The first click reopens the prompt and the second presses its confirmation,
                // which starts the campaign and removes the autosave.
                session.Run("click " + T("save.new_game"), "click " + T("save.new_game"), "frames 2");
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                Assert.False(CampaignSaveController.InspectSlot(0).Exists);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void ContinueLoadsTheNewestValidSave()
        {
            string dataPath = DataWithSave(2);
            string saved = CampaignSaveController.InspectSlot(2).Metadata.campaignId;
            // Damaging the autosave after slot 2 was saved leaves slot 2 as the only valid save,
            // so Continue must pass over the autosave to load it.
            Damage(0);
            using (GameSession session = new GameSession(dataPath: dataPath))
            {
                // Clearing the in-memory campaign makes the id check below prove that the save was
                // loaded, not left over from DataWithSave.
                CampaignSession.Reset();
                session.Run("frames 1", "click " + T("menu.continue"), "frames 2");
                Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
                Assert.Equal(saved, CampaignSession.State.campaignId);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void LoadGameListsEverySlotWithItsStatusAndLoadsNoDamagedOne()
        {
            string dataPath = DataWithSave(1);
            Damage(2);
            using (GameSession session = new GameSession(dataPath: dataPath))
            {
                string[] screen = Lines(session.Run("frames 2", "click " + T("start_menu.load_game"), "frames 2",
                    "screen"));
                Assert.Contains(T("start_menu.load_game_hint"), screen);
                AssertNoRawKeys(screen);
                Assert.Contains(T("save.invalid"), screen);
                // Slot 1 is valid and slot 2 is invalid, so exactly two of the other listed slots
                // must read as empty.
                Assert.Equal(2, Array.FindAll(screen, line => line == T("save.empty_slot")).Length);
                // This is the summary of slot 1's day-1 save with this build's version; StartsWith
                // allows whatever the line adds after it.
                string day1 = GameLocalization.Format("library.summary", 1, Application.version, "");
                Assert.Contains(screen, line => line.StartsWith(day1));

                CampaignSaveLibraryPanel library = UnityEngine.Object.FindAnyObjectByType<CampaignSaveLibraryPanel>();
                session.Run("click " + GameLocalization.Format("save.manual_slot", 2));
                // The damaged slot can still be selected, but it is marked invalid and loading it
                // is refused.
                Assert.False(library.Selected.Info.IsValid);
                Assert.False(library.LoadSelected());

                session.Run("click " + T("library.close"), "frames 2");
                Assert.False(CampaignSaveLibraryPanel.IsOpen);
                Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
                Assert.Contains(T("save.new_game"), Lines(session.Run("screen")));
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheLanguageChoiceRelabelsTheMenuAndHoldsAtTheNextStart()
        {
            string dataPath;
            // English is set first so that the menu opens on the English option the script clicks.
            GameLocalization.SetLanguage(GameLanguage.English);
            using (GameSession session = new GameSession())
            {
                dataPath = session.DataPath;
                // Clicking the current language's label opens the choices, and clicking 한국어 picks
                // Korean.
                string screen = session.Run("frames 2", "click English", "click 한국어", "frames 2", "screen");
                Assert.Equal(GameLanguage.Korean, GameLocalization.CurrentLanguage);
                string[] korean = { "새 게임", "게임 불러오기", "만든 사람들", "게임 종료", "한국어", "방향키 선택 · Enter 확인 · Esc 뒤로" };
                foreach (string label in korean)
                    Assert.Contains(label, Lines(screen));
                Assert.Equal(0, session.Exceptions);
            }
            // A new process has not read the stored choice yet.
            GameLocalization.SetLanguage(GameLanguage.English);
            // The menu is still Korean here after the reset to English, so the choice was read
            // back from this data folder.
            using (GameSession session = new GameSession(dataPath: dataPath))
                Assert.Contains("새 게임", Lines(session.Run("frames 2", "screen")));
        }

        [Fact]
        public void CreditsShowTheCreditsTextAndBackReturns()
        {
            using (GameSession session = new GameSession())
            {
                string screen = session.Run("frames 2", "click " + T("start_menu.credits"), "frames 2", "screen");
                Assert.Contains(T("start_menu.credits_body"), screen);
                // While the credits show, the title's New Game line is gone; Back brings it back
                // and hides the credits.
                Assert.DoesNotContain(T("save.new_game"), Lines(screen));

                screen = session.Run("click " + T("start_menu.back"), "frames 2", "screen");
                Assert.DoesNotContain(T("start_menu.credits_body"), screen);
                Assert.Contains(T("save.new_game"), Lines(screen));
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void QuitEndsThePlayerWithExitCodeZero()
        {
            using (GameSession session = new GameSession())
            {
                int frame = Time.frameCount;
                session.Run("frames 2", "click " + T("start_menu.quit"), "frames 5");
                Assert.True(PlayerLoopHost.QuitRequested);
                Assert.Equal(0, Application.ExitCode);
                // Seven frames are scripted, so fewer having passed shows the player stopped
                // stepping the script soon after the quit click.
                Assert.True(Time.frameCount < frame + 7);
                Assert.Equal(0, session.Exceptions);
            }
        }
    }
}
