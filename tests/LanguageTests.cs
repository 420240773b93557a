/*
 * Checks how a language name is chosen, that every text key has both languages, that shown text
 * maps between the two languages, and which guide link and link label each language gets. Each
 * test sets the language itself before it asserts, because L.Language is read through the type
 * name and so holds across calls.
 */
using System.Linq;
using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void StartPicksJapaneseOnlyForJapaneseCulturesAndEveryTextHasBothLanguages()
        {
            Assert.Equal("ja", L.ResolveLanguage("ja-JP"));
            Assert.Equal("en", L.ResolveLanguage("en-US"));
            L.SetLanguage("JA");
            Assert.Equal("ja", L.Language);
            // Each of these names is expected to end up as English, including the empty string and
            // null; "jam" shows that a leading "ja" alone is not enough.
            foreach (var name in new[] { "fr-FR", "jam", "", null })
            {
                L.SetLanguage(name);
                Assert.Equal("en", L.Language);
            }
            var keys = L.Keys.ToArray();
            Assert.Contains("MainForm.051", keys);
            // Every key must pass HasExactResource for "ja", so adding a key without its own
            // Japanese entry fails this test.
            Assert.All(keys, key => Assert.True(L.HasExactResource(key, "ja"), key));
            Assert.Equal("[No.Such.Key]", L.T("No.Such.Key"));
        }

        [Fact]
        public void LanguageSwitchMapsEveryTextToItsOwnKeyAndLeavesOtherTextAlone()
        {
            var keys = L.Keys.ToArray();
            // For both directions, the text of each key in the source language must map to that
            // same key's text in the target language, and a path that matches no key must come
            // back unchanged.
            foreach (var (from, to) in new[] { ("en", "ja"), ("ja", "en") })
            {
                L.SetLanguage(to);
                foreach (var key in keys)
                    Assert.True(L.Text(key, to) == L.TranslateUiText(L.Text(key, from), from), key);
                Assert.Equal(@"C:\Games\game.exe", L.TranslateUiText(@"C:\Games\game.exe", from));
            }
        }

        [Fact]
        public void EnglishGuideLinksMapToEnglishPagesAndOthersAreLabelled()
        {
            L.SetLanguage("en");
            const string en = "https://welvinix.example/en/games/monster-hunter-wilds/not-launching";
            Assert.Equal(en, L.GuideUrl(WildsProfile.Guide));
            var wilds = WildsProfile.Steps;
            Assert.Equal(en, wilds.First(x => x.Id == "wilds-security").GuideUrl);
            Assert.Equal("https://welvinix.example/en/games/monster-hunter-wilds#requirements", wilds.First(x => x.Id == "wilds-requirements").GuideUrl);
            Assert.Equal("https://welvinix.example/en/guide/pc-game-crash", Rules.Steps.First(x => x.Id == "observe").GuideUrl);
            Assert.Equal("https://welvinix.example/en/guide/pc-game-crash", GameProfile.Steps.First(x => x.Id == "game-records").GuideUrl);
            Assert.Equal(en, L.LinkLabel(en));
            // The graphics step's link is expected to gain a language tag in its label while
            // English is set, and to come back unchanged once Japanese is set.
            var driver = Rules.Steps.First(x => x.Id == "graphics").GuideUrl;
            Assert.Equal("https://welvinix.example/guide/gpu-driver-update (Japanese)", L.LinkLabel(driver));
            L.SetLanguage("ja");
            Assert.Equal(WildsProfile.Guide, L.GuideUrl(WildsProfile.Guide));
            Assert.Equal(GameProfile.Guide, GameProfile.Steps.First(x => x.Id == "game-records").GuideUrl);
            Assert.Equal(driver, L.LinkLabel(driver));
        }
    }
}
