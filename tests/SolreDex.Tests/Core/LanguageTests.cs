/*
 * Checks language detection against a fixed list of candidate codes, and checks word counting as
 * the tracker sees it.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public class LanguageTests
{
    static readonly string[] Codes = ["en", "es", "fr", "de", "zh", "nl", "it", "ja", "pt", "ru", "tr"];

    /// <summary>
    /// Text with no letters, only digits and punctuation, must give null rather than a guess.
    /// </summary>
    [Theory]
    [InlineData("Thank you all for coming, and welcome to the show.", "en")]
    [InlineData("Gracias a todos por venir. Es un placer estar aquí con ustedes, señoras y señores.", "es")]
    [InlineData("Wir freuen uns, dass Sie heute hier sind. Das ist nicht selbstverständlich.", "de")]
    [InlineData("今日は皆さんにお話しします。", "ja")]
    [InlineData("感谢大家今天来到这里。", "zh")]
    [InlineData("12345 !!!", null)]
    public void DetectsTheScriptsLanguage(string text, string? code) =>
        Assert.Equal(code, ScriptLanguage.Detect(text, Codes));

    [Fact]
    public void WordsCountAsTheTrackerSeesThem()
    {
        // The dash is not a word and "Don't" counts once. Each Chinese character counts as its own
        // word, so four characters plus "ok" make 5.
        Assert.Equal(4, WordCounter.Count("Don't stop — keep going!"));
        Assert.Equal(3, WordCounter.Count("Olá, você está"));
        Assert.Equal(5, WordCounter.Count("感谢大家 ok"));
        // Formatted uses the current culture's thousands grouping, so the expected value is built
        // the same way instead of being hard-coded.
        Assert.Equal(12345.ToString("N0"), WordCounter.Formatted(12345));
    }
}
