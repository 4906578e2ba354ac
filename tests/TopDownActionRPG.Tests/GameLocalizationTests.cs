/*
 * Checks GameLocalization: lookup in the current language, formatting, missing keys, and reverse
 * lookup from source text in any language. It also checks the change event and the catalog check.
 * The current language is static state, so each test that reads text sets it first.
 */
using TopDownActionRPG.Localization;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class GameLocalizationTests
    {
        [Theory]
        [InlineData(GameLanguage.SimplifiedChinese, "出征清剿营地")]
        [InlineData(GameLanguage.English, "March to clear camp")]
        [InlineData(GameLanguage.Korean, "야영지 토벌에 나서기")]
        public void GetReturnsTheTextOfTheCurrentLanguage(GameLanguage language, string expected)
        {
            GameLocalization.SetLanguage(language);
            Assert.Equal(expected, GameLocalization.Get("bandit.clear_begin"));
        }

        [Fact]
        public void FormatFillsArgumentsWithInvariantNumbers()
        {
            GameLocalization.SetLanguage(GameLanguage.English);
            Assert.Equal("ETA 2h 05m", GameLocalization.Format("bandit.clear_eta", 2, 5));
            // The ETA format needs two arguments, and one alone throws instead of printing a
            // partial string.
            Assert.Throws<System.FormatException>(() => GameLocalization.Format("bandit.clear_eta", 2));
        }

        [Fact]
        public void MissingKeyShowsTheKeyAndNullShowsNothing()
        {
            Assert.Equal("no.such.key", GameLocalization.Get("no.such.key"));
            // A null key gives an empty string rather than the key or null.
            Assert.Equal(string.Empty, GameLocalization.Get(null));
        }

        [Fact]
        public void SourceTextInAnyLanguageTranslatesToTheCurrentOne()
        {
            GameLocalization.SetLanguage(GameLanguage.Korean);
            Assert.True(GameLocalization.TryGetKeyForSource("Cancel departure", out string key));
            Assert.Equal("bandit.clear_cancel", key);
            // The Chinese source text resolves to its key and comes out in Korean.
            Assert.Equal("출정 취소", GameLocalization.TranslateSource("取消出征"));
            Assert.Equal("울타리로 둘러싼 풀밭에 표지판을 세워 목초지로 지정합니다.", GameLocalization.TranslateSource("Mark a fenced grass enclosure for sheep."));
            Assert.Equal("Unknown text", GameLocalization.TranslateSource("Unknown text"));
            // The source match is case-sensitive.
            Assert.False(GameLocalization.TryGetKeyForSource("cancel departure", out _));
        }

        [Fact]
        public void SwitchingLanguageNotifiesOnlyOnAChange()
        {
            GameLocalization.SetLanguage(GameLanguage.English, false);
            int raised = 0;
            void Count() => raised++;
            GameLocalization.LanguageChanged += Count;
            // The handler is removed in finally so the static event does not carry it into other
            // tests.
            try
            {
                Assert.True(GameLocalization.SetLanguage(GameLanguage.Korean));
                Assert.False(GameLocalization.SetLanguage(GameLanguage.Korean));
                // The undefined value 99 falls back to English. Because it moves away from Korean,
                // it counts as a change and raises the event.
                Assert.True(GameLocalization.SetLanguage((GameLanguage)99));
                Assert.Equal((2, GameLanguage.English), (raised, GameLocalization.CurrentLanguage));
            }
            finally { GameLocalization.LanguageChanged -= Count; }
        }

        [Fact]
        public void CatalogIsCompleteAndLaterRegistrationsWin()
        {
            // The catalog error text becomes the assertion message when validation fails.
            Assert.True(GameLocalization.ValidateCatalog(out string error), error);
            GameLocalization.SetLanguage(GameLanguage.English);
            Assert.Equal("Choose sheep, chickens, cattle or pigs in a fenced pasture.", GameLocalization.Get("pasture.sign_desc"));
        }
    }
}
