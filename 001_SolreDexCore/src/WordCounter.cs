namespace SolreDex.Core;

/// <summary>Counts words the way the voice tracker sees them: CJK characters count one each.</summary>
public static class WordCounter
{
    public static int Count(string text) => ScriptAligner.Tokenize(text).Count;

    /// <summary>With the culture's group separators: 12,345.</summary>
    public static string Formatted(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
