/*
 * Checks locale normalization and text lookup. Tags are trimmed, lowercased and cut to their
 * language part, and unknown or null tags become Spanish. Texts take format arguments, use the
 * Spanish text for unsupported locales, and return the key itself when no text exists.
 */
using CYVERIA.Shared;
using Xunit;

namespace CYVERIA.Illustrator.Setup.Tests
{
    public sealed class LocalizerTests
    {
        [Fact]
        public void LocalesAreNormalizedWithSpanishAsFallback()
        {
            Assert.Equal("pt", Localizer.NormalizeLocale("pt-BR"));
            Assert.Equal("en", Localizer.NormalizeLocale(" EN_us "));
            Assert.Equal("zh", Localizer.NormalizeLocale("zh-Hans-CN"));
            Assert.Equal("es", Localizer.NormalizeLocale("nl"));
            Assert.Equal("es", Localizer.NormalizeLocale(null));
            // LanguageName applies the same normalization, so a regional tag still gives the
            // language's own name.
            Assert.Equal("Deutsch", Localizer.LanguageName("de-AT"));
        }

        [Fact]
        public void TextsAreFormattedAndFallBack()
        {
            Assert.Equal("An internal installer component is missing: payload.zxp", Localizer.Get("en-GB", "installer.missingComponent", "payload.zxp"));
            Assert.Equal(Localizer.Get("es", "illustratorInstaller.close"), Localizer.Get("nl", "illustratorInstaller.close"));
            Assert.Equal("no.such.text", Localizer.Get("en", "no.such.text"));
            Assert.Empty(Localizer.ValidateCatalog());
        }
    }
}
