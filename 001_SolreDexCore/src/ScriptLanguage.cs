namespace SolreDex.Core;

/// <summary>
/// Guesses a script's language from its own letters and its most common words, so the
/// speech recogniser can be picked without asking.
/// </summary>
public static class ScriptLanguage
{
    /// <summary>The commonest short words of each Latin-script language.</summary>
    static readonly Dictionary<string, HashSet<string>> CommonWords = new()
    {
        ["en"] = ["the", "and", "is", "of", "to", "you", "that", "it", "with", "for", "this", "are", "we", "be", "what", "have"],
        ["es"] = ["el", "la", "los", "las", "que", "y", "es", "de", "en", "por", "con", "una", "para", "como", "pero", "muy"],
        ["fr"] = ["le", "la", "les", "et", "est", "des", "une", "que", "pour", "dans", "nous", "vous", "pas", "avec", "sur", "qui"],
        ["de"] = ["der", "die", "das", "und", "ist", "nicht", "ein", "eine", "wir", "sie", "ich", "mit", "auf", "für", "zu", "den"],
        ["nl"] = ["de", "het", "een", "en", "is", "niet", "van", "wij", "ik", "dat", "met", "voor", "op", "zijn", "je", "ook"],
        ["it"] = ["il", "la", "che", "di", "e", "è", "non", "per", "una", "sono", "gli", "con", "del", "della", "questo", "anche"],
        ["pt"] = ["o", "a", "os", "as", "que", "e", "é", "não", "uma", "de", "do", "da", "com", "para", "em", "você"],
        ["tr"] = ["ve", "bir", "bu", "da", "de", "için", "ile", "çok", "ne", "mi", "var", "daha", "gibi", "olarak", "ama", "biz"],
    };

    /// <returns>The likeliest of <paramref name="codes"/>, or null when the text doesn't tell.</returns>
    public static string? Detect(string text, IReadOnlyList<string> codes)
    {
        int kana = 0, han = 0, cyrillic = 0;
        foreach (var ch in text)
        {
            if (ch is >= '\u3040' and <= '\u30ff') kana++;
            else if (ch is (>= '\u3400' and <= '\u4dbf') or (>= '\u4e00' and <= '\u9fff')) han++;
            else if (ch is >= '\u0400' and <= '\u04ff') cyrillic++;
        }
        // Japanese mixes kana into its kanji; Chinese has none.
        if (kana > 0 && codes.Contains("ja")) return "ja";
        if (han > 0 && codes.Contains("zh")) return "zh";
        if (cyrillic > 0 && codes.Contains("ru")) return "ru";

        var scores = new Dictionary<string, double>();
        foreach (var token in ScriptAligner.Tokenize(text))
            foreach (var (code, words) in CommonWords)
                if (words.Contains(token.Word))
                    scores[code] = scores.GetValueOrDefault(code) + 1;
        // Letters only one of the languages uses weigh more than any single word.
        foreach (var ch in text.ToLowerInvariant())
        {
            string? code = ch switch
            {
                'ñ' or '¿' or '¡' => "es",
                'ß' => "de",
                'ğ' or 'ş' or 'ı' => "tr",
                'ã' or 'õ' => "pt",
                'œ' or 'ê' or 'ç' when !text.Contains('ş') => "fr",
                _ => null,
            };
            if (code is not null) scores[code] = scores.GetValueOrDefault(code) + 2;
        }
        var best = scores.Where(s => codes.Contains(s.Key)).OrderByDescending(s => s.Value).FirstOrDefault();
        return best.Value > 0 ? best.Key : null;
    }
}
