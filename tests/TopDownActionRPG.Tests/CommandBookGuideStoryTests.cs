/*
 * Drives the running game as a player would: frame steps, key presses, clicks by label and mouse
 * clicks at pixel positions, sent as GameSession scripts. Results are read back from the screen
 * dump, the live command book and campaign state. Helpers start the sandbox village or a new game
 * with the opening guide card dismissed, open the Journal card, wait out page turns and turn a
 * named book area into a click at its centre. Every test ends by asserting that the session logged
 * no exceptions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Guidance;
using TopDownActionRPG.Story;
using UnityEngine;
using Xunit;
using static TopDownActionRPG.Tests.GameSession;

namespace TopDownActionRPG.Tests
{
    // The village's command book, its guide and handbook, and its story dialogue, played as the player
    // plays them: the Journal card, the book's keys and page areas, the guide card's buttons, F1, and a
    // click on a speaker. Labels are read in the language the game shows.
    public class CommandBookGuideStoryTests
    {
        // Chinese text or a bare key ("company.summary") on a label the player reads.
        private static readonly Regex RawText = new Regex(@"[\u3400-\u9FFF]|^[a-z_]+(\.[a-z_0-9]+)+$");

        /// <summary>
        /// The book is looked up again on each access, so after a load or a new game the current
        /// instance is found. FindAnyObjectByType returns null when none exists.
        /// </summary>
        private static SettlementCommandBookUI Book => UnityEngine.Object.FindAnyObjectByType<SettlementCommandBookUI>();

        // The village started on its own, its guide's opening card answered so that time runs.
        private static GameSession Village(string dataPath = null)
        {
            // A dataPath lets a second session start on what an earlier one saved; the settings
            // test relies on this.
            var session = new GameSession("SettlementSandbox", dataPath);
            // The guide start click is what lets time run in the village.
            session.Run("frames 3", "click " + T("guide.start"), "frames 2");
            return session;
        }

        // The village of a new game from the title, its guide's opening card answered.
        private static GameSession NewGame()
        {
            var session = new GameSession();
            session.Run("frames 1", "click " + T("save.new_game"), "frames 3", "click " + T("guide.start"), "frames 2");
            return session;
        }

        // The commander's Journal card, where the dock keeps it under Domain (still out once opened).
        private static void OpenJournal(GameSession session)
        {
            // If the dock entry for the book is not on screen, the manage and land cards are
            // opened first, waiting 12 frames after each click.
            if (!Lines(session.Run("screen")).Contains(T("dock.book")))
                session.Run("click " + T("cards.manage"), "frames 12", "click " + T("cards.land"), "frames 12");
            session.Run("click " + T("dock.book"), "frames 2");
            WhileTurning(session);
        }

        private static void WhileTurning(GameSession session)
        {
            // The loop steps one frame while the book is turning, and on the first frame also
            // while it is not yet open. A closed book that has stopped turning therefore ends the
            // loop, which is what Escape needs. The 150-frame cap stops a stuck transition from
            // hanging the test.
            for (int frame = 0; frame < 150 && (Book.IsTransitioning || !Book.IsOpen && frame == 0); frame++) session.Run("frames 1");
        }

        // A click where the player sees the book's area of that name.
        private static string At(string name)
        {
            // The exception message carries the page, open and turning state, so a missing area
            // can be traced to the book's state at that moment.
            var area = Book.GetComponentsInChildren<RectTransform>().FirstOrDefault(rect => rect.name == name) ?? throw new Exception("no " + name + " page " + Book.SelectedPageIndex + " open " + Book.IsOpen + " turning " + Book.IsTransitioning);
            // A null camera suits a screen-space overlay canvas, where world coordinates are
            // screen pixels. The format then rounds to whole pixels.
            Vector2 point = RectTransformUtility.WorldToScreenPoint(null, area.TransformPoint(area.rect.center));
            return $"mouseclick {point.x:0} {point.y:0}";
        }

        // The text of every label the open book shows.
        private static string[] BookText() => Book.GetComponentsInChildren<TMP_Text>().Select(label => label.text.Trim()).Where(text => text.Length > 0).ToArray();

        [Fact]
        public void TheJournalCardOpensTheCommandBookAndEachOfItsPagesReadsInTheGamesLanguage()
        {
            using (GameSession session = Village())
            {
                OpenJournal(session);
                Assert.True(Book.IsOpen);
                Assert.Equal(0, Book.SelectedPageIndex);
                // The game stays paused while the book is open.
                Assert.Equal(0f, Time.timeScale);
                // Tab neither closes nor opens the book in the commander's village, by the game's choice.
                session.Run("key Tab", "frames 2");
                Assert.True(Book.IsOpen);
                // The pages and turns arrays are paired by index. Page 0 is already showing, page
                // 1 is reached by clicking its tab area, and pages 2 to 5 by Digit3 to Digit6, one
                // digit above the page index.
                string[] pages = { "book.overview.title", "book.company.record", "book.village.labor", "book.records.chronicle", "book.saves.subtitle", "book.settings.choose" };
                string[] turns = { null, At("Tab Click Area 2 - 部队"), "key Digit3", "key Digit4", "key Digit5", "key Digit6" };
                for (int page = 0; page < pages.Length; page++)
                {
                    if (turns[page] != null) { session.Run(turns[page], "frames 1"); WhileTurning(session); }
                    Assert.Equal(page, Book.SelectedPageIndex);
                    // Only one official page is active after each turn.
                    Assert.Equal(1, Book.ActiveOfficialPageCount);
                    Assert.Contains(T(pages[page]), Lines(session.Run("screen")));
                    // Any label that still shows Chinese text or a bare key fails here.
                    Assert.DoesNotContain(BookText(), text => RawText.IsMatch(text));
                }
                session.Run("key Escape", "frames 1");
                WhileTurning(session);
                Assert.False(Book.IsOpen);
                // Closing the book resumes time.
                Assert.True(Time.timeScale > 0f);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheCampaignBriefingTurnsToTheMapAndHandsAnOpenCampToTheExpeditions()
        {
            using (GameSession session = Village())
            {
                // Campaign mode, which no card or key of the village opens, opens the book on its briefing.
                Assert.True(Book.OpenCampaignBriefing());
                WhileTurning(session);
                string[] briefing = Lines(session.Run("screen"));
                // Unlike the Journal, the briefing has no official page active.
                Assert.Equal(0, Book.ActiveOfficialPageCount);
                Assert.Contains(T("book.campaign.orders"), briefing);
                Assert.Contains(T("briefing.empty"), briefing);
                // E turns from the briefing to the map.
                session.Run("key E", "frames 1");
                WhileTurning(session);
                string[] map = Lines(session.Run("screen"));
                var expeditions = UnityEngine.Object.FindAnyObjectByType<TopDownActionRPG.Expedition.ExpeditionService>();
                // The status line must carry the first camp's expected enemy count, formatted into
                // the localized string.
                Assert.Contains(GameLocalization.Format("campaign.status_available", expeditions.GetCamp(0).ExpectedEnemyCount), map);
                Assert.Contains(T("ui.locked"), map);
                Assert.DoesNotContain(BookText(), text => RawText.IsMatch(text));
                // A locked camp keeps the book open; an open one closes it and goes to the expeditions,
                // which turn back a party with nobody in its squad.
                session.Run(At("灰烬营地"), "frames 2");
                Assert.True(Book.IsOpen);
                session.Run(At("河畔哨站"), "frames 1");
                Assert.False(Book.IsOpen);
                // No expedition is pending, because the party had nobody in its squad and was
                // turned back.
                Assert.Null(CampaignSession.State.pendingExpedition);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheSavesPageSavesLoadsAndStartsANewGame()
        {
            using (GameSession session = Village())
            {
                OpenJournal(session);
                session.Run("key Digit5", "frames 1");
                WhileTurning(session);
                // The slot is selected first; Save Game then writes to it.
                session.Run(At("Save Slot 1"), "frames 2");
                session.Run(At("Save Game"), "frames 2");
                Assert.True(CampaignSaveController.InspectSlot(1).IsValid);
                Assert.Contains(GameLocalization.Format("save.saved", 1), Lines(session.Run("screen")));

                session.Run("key Escape", "frames 1");
                WhileTurning(session);
                // After T the day is 2, while the save holds day 1, so the later load can be seen
                // to restore it.
                session.Run("key T", "frames 2");
                Assert.Equal(2, CampaignSession.Settlement.day);
                // The book opens again on the page it was left at; load and new game each ask twice.
                OpenJournal(session);
                // Index 4 is the saves page reached by Digit5.
                Assert.Equal(4, Book.SelectedPageIndex);
                session.Run(At("Load Game"), "frames 2");
                // The second click confirms the load; the day is back to 1 and the book is closed.
                session.Run(At("Load Game"), "frames 3");
                Assert.Equal(1, CampaignSession.Settlement.day);
                Assert.False(Book.IsOpen);

                session.Run("frames 10");
                OpenJournal(session);
                session.Run("key Digit5", "frames 1");
                WhileTurning(session);
                // As with loading, the second click confirms.
                session.Run(At("Start New Game"), "frames 2");
                session.Run(At("Start New Game"), "frames 3");
                Assert.True(CampaignSession.State.villageGuide.founding);
                Assert.Equal("welcome", CampaignSession.State.villageGuide.stepId);
                // A new game leaves slot 1's save in place.
                Assert.True(CampaignSaveController.InspectSlot(1).IsValid);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void TheSettingsPageSetsLanguageDisplaySoundAndWeatherAndTheChoicesHoldInTheNextGame()
        {
            // The data path and full-screen state are captured before any change, so the second
            // session can compare against them.
            string dataPath;
            bool fullScreen;
            using (GameSession session = Village())
            {
                dataPath = session.DataPath;
                fullScreen = UnityEngine.Screen.fullScreen;
                OpenJournal(session);
                session.Run("key Digit6", "frames 1");
                WhileTurning(session);
                // Each category area is clicked before the control it holds: volume down, the
                // weather toggle, full screen, then the language choice.
                foreach (string area in new[] { "Settings Category 音频", "Volume Down", "Settings Category 画面", "Weather Effects Setting", "Settings Category 显示", "Fullscreen", "Settings Category 语言", "Language 2" })
                    session.Run(At(area), "frames 2");
                // "Language 2" must leave Korean as the current language.
                Assert.Equal(GameLanguage.Korean, GameLocalization.CurrentLanguage);
                Assert.Contains(T("book.footer"), Lines(session.Run("screen")));
                Assert.DoesNotContain(BookText(), text => RawText.IsMatch(text));
                Assert.Equal(0, session.Exceptions);
            }
            // The second session reuses the same data path, so each choice must survive into the
            // next game.
            using (GameSession again = Village(dataPath))
            {
                Assert.Equal(GameLanguage.Korean, GameLocalization.CurrentLanguage);
                Assert.Equal(!fullScreen, UnityEngine.Screen.fullScreen);
                // One Volume Down click must leave 0.9, compared to three decimal places.
                Assert.Equal(0.9f, AudioListener.volume, 3);
                Assert.False(GameSettingsState.WeatherEffectsEnabled);
                Assert.Equal(0, again.Exceptions);
            }
        }

        [Fact]
        public void TheFoundingWalkthroughFollowsThePlayersOrdersAndTheHandbookOpensOnItsTopics()
        {
            var session = new GameSession();
            using (session)
            {
                session.Run("frames 1", "click " + T("save.new_game"), "frames 3");
                // Before the guide start click, the welcome card shows.
                Assert.Contains(T("opening.step.welcome.title"), Lines(session.Run("screen")));
                session.Run("click " + T("guide.start"), "frames 2");
                string[] card = Lines(session.Run("screen"));
                Assert.Contains(T("opening.step.opening_work.title"), card);
                // "○" marks a fact not yet met; after the orders, "✓" marks it met.
                Assert.Contains("○ " + T("guide.fact.builder"), card);

                // The player hires a builder and marks a tree and the stone south of the camp.
                session.Run("hold S", "frames 20", "release S", "frames 1");
                // The tree must be one an automated worker can harvest, and it must be on screen
                // clear of the UI.
                TreeResource2D tree = UnityEngine.Object.FindObjectsByType<TreeResource2D>().First(t => t.CanAutomatedWorkerHarvest && InView(t.transform.position));
                MiningDeposit2D stone = UnityEngine.Object.FindObjectsByType<MiningDeposit2D>().First(d => InView(d.transform.position));
                // The "+" click hires one builder.
                session.Run("click " + T("cards.manage"), "frames 12", "click " + T("dock.work"), "frames 12", "click " + T("village.builder"), "frames 12", "click +", "frames 2");
                session.Run("click " + T("dock.orders"), "frames 12", "click " + T("commander.order.fell"), "frames 2");
                // Each drag boxes its target from below-left to above-right, with the offsets in
                // world units.
                session.Run(Drag(tree.transform.position + new Vector3(-0.8f, -0.6f), tree.transform.position + new Vector3(0.8f, 1.2f)));
                session.Run("click " + T("commander.order.mine"), "frames 2");
                session.Run(Drag(stone.transform.position + new Vector3(-0.8f, -0.5f), stone.transform.position + new Vector3(0.8f, 1f)));
                session.Run("key Escape", "frames 40");
                card = Lines(session.Run("screen"));
                Assert.Contains("✓ " + T("guide.fact.builder"), card);
                Assert.Contains("✓ " + T("guide.fact.mark_trees"), card);
                Assert.Contains("✓ " + T("guide.fact.mark_stone"), card);
                session.Run("click " + T("guide.next"), "frames 2");
                // Meeting the three facts and pressing next moves the guide to its store step.
                Assert.Equal("opening_store", CampaignSession.State.villageGuide.stepId);
                Assert.Contains(T("opening.step.opening_store.title"), Lines(session.Run("screen")));

                // F1 opens the handbook on its first topic, a topic button shows its text, F1 closes it.
                card = Lines(session.Run("key F1", "frames 2", "screen"));
                // F1 must open the handbook on its first topic, the controls topic.
                Assert.True(VillageGuideController2D.IsHandbookOpen);
                Assert.Contains(T("guide.topic.controls"), card);
                card = Lines(session.Run("click " + T("guide.topic.families"), "frames 2", "screen"));
                Assert.Contains(T("opening.topic.families.body"), card);
                session.Run("key F1", "frames 2");
                Assert.False(VillageGuideController2D.IsHandbookOpen);
                Assert.Equal(0, session.Exceptions);
            }
        }

        [Fact]
        public void BrandtSpeaksWhenOpenedAndTheDialogueAdvancesWithTheKeys()
        {
            using (GameSession session = NewGame())
            {
                var dialogue = UnityEngine.Object.FindAnyObjectByType<StoryDialogueController2D>();
                Transform brandt = StorySpeakerRegistry.Resolve("brandt");
                // The click lands half a unit above the speaker's position.
                Vector3 point = Camera.main.WorldToScreenPoint(brandt.position + Vector3.up * 0.5f);
                session.Run($"mouseclick {point.x:0} {point.y:0}", "frames 2");
                // The interact button starts the dialogue.
                string[] screen = Lines(session.Run("click " + T("commander.interact"), "frames 2", "screen"));
                Assert.True(dialogue.IsPlaying);
                Assert.Contains(T("story.speaker.brandt"), screen);
                Assert.Contains(T("commander.talk.brandt"), screen);
                Assert.Contains(T("story.continue"), screen);
                // The game is paused during dialogue.
                Assert.Equal(0f, Time.timeScale);

                // One Enter ends this dialogue and records its story id as completed.
                session.Run("key Enter", "frames 2");
                Assert.False(dialogue.IsPlaying);
                Assert.True(CampaignSession.Story.HasCompleted("commander.briefing.brandt"));
                Assert.True(Time.timeScale > 0f);
                Assert.Equal(0, session.Exceptions);
            }
        }

        // A world point the player sees clear of the dock and the guide card.
        private static bool InView(Vector3 world)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            // A point must lie inside x 150 to 1770 and y 250 to 880, but not in the lower-right
            // block where x > 1380 and y < 680. For example, (1500, 600) is rejected and (1500,
            // 700) is accepted.
            return screen.x > 150 && screen.x < 1770 && screen.y > 250 && screen.y < 880 && !(screen.x > 1380 && screen.y < 680);
        }
    }
}
