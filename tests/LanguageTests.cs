using Xunit;

namespace Welvinix.Diagnostics.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void ResolveLanguagePicksJapaneseOnlyForJapaneseCultures()
        {
            Assert.Equal("ja", L.ResolveLanguage("ja-JP"));
            Assert.Equal("en", L.ResolveLanguage("en-US"));
        }
    }
}
