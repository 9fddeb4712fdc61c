namespace SolreDex.Core;

/// <summary>
/// Anchors live speech to a position in a loaded script: speech recognition only
/// gives a sliding transcript, while the autocue should sit on the exact word the
/// presenter is saying.
///
/// Phrase matching rather than word-by-word alignment: the newest few recognised words
/// are matched as one phrase at every plausible anchor around the cursor, from a little
/// behind it to well ahead of it, and the best-scoring anchor wins.
///
/// CJK is matched character by character with no word boundaries: Japanese and Chinese
/// scripts rarely put spaces between words, so each character is a token of its own.
/// </summary>
public sealed class ScriptAligner
{
    /// <param name="Word">the word, normalised — matching is case and punctuation blind</param>
    /// <param name="End">index just past the word's last character in the script's own
    /// string</param>
    public readonly record struct Token(string Word, int End);

    public IReadOnlyList<Token> Tokens { get; }
    /// <summary>
    /// -1 means no word has been matched yet.
    /// </summary>
    public int Cursor { get; private set; } = -1;

    public ScriptAligner(string script) => Tokens = Tokenize(script);

    /// <summary>
    /// How many of the newest spoken words the match is built from. The whole cumulative
    /// transcript holds every word of the utterance, so a shorter window keeps stale words
    /// from matching script they were not echoing.
    /// </summary>
    public int Window { get; set; } = 6;
    /// <summary>
    /// Script words a phrase has to reproduce before it counts as a match — capped at the
    /// number of spoken words available.
    /// </summary>
    public int MinMatches { get; set; } = 3;
    /// <summary>How far an anchor may start before the cursor — recognition hypotheses are revised.</summary>
    public int LookBehind { get; set; } = 25;
    /// <summary>How far the sliding transcript may overshoot: a skipped line, ad libs, noise.</summary>
    public int LookAhead { get; set; } = 90;

    // Hiragana and katakana, CJK Extension A, the unified ideographs and the
    // compatibility ideographs.
    private static bool IsCjk(char ch) =>
        ch is (>= '\u3040' and <= '\u30ff') or (>= '\u3400' and <= '\u4dbf') or (>= '\u4e00' and <= '\u9fff') or (>= '\uf900' and <= '\ufaff');

    public static string Normalize(string word)
    {
        var sb = new System.Text.StringBuilder(word.Length);
        // Lowercasing happens before the filter, and runes keep surrogate pairs whole, so the
        // apostrophes kept by Tokenize are dropped here: "don't" becomes "dont".
        foreach (var rune in word.ToLowerInvariant().EnumerateRunes())
            if (System.Text.Rune.IsLetterOrDigit(rune))
                sb.Append(rune.ToString());
        return sb.ToString();
    }

    /// <summary>
    /// CJK characters stand alone, separated by their neighbours; anything else is
    /// delimited by whatever is not a letter or digit. Apostrophes (ASCII and curly) are
    /// kept inside a word so "don't" stays whole.
    /// </summary>
    public static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var current = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // IsCjk tests single chars, so ideographs outside the basic plane arrive as surrogates
            // and are gathered into runs like letters.
            if (IsCjk(ch))
            {
                if (current.Length > 0)
                {
                    var word = Normalize(current.ToString());
                    // i is the CJK character itself, which is also the position just past the run
                    // before it.
                    if (word.Length > 0) tokens.Add(new Token(word, i));
                    current.Clear();
                }
                // A CJK character is one char long, so its End is i + 1.
                tokens.Add(new Token(ch.ToString(), i + 1));
            }
            // A surrogate pair is tested as the one character it encodes, at its high half and
            // again at its low half, so both halves join the word.
            else if (char.IsLetterOrDigit(text, i) || char.IsLowSurrogate(ch) && i > 0 && char.IsLetterOrDigit(text, i - 1) || ch is '\'' or '’')
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                var word = Normalize(current.ToString());
                // i is the delimiter, which is the position just past the word.
                if (word.Length > 0) tokens.Add(new Token(word, i));
                current.Clear();
            }
        }
        if (current.Length > 0)
        {
            var word = Normalize(current.ToString());
            if (word.Length > 0) tokens.Add(new Token(word, text.Length));
        }
        return tokens;
    }

    /// <summary>
    /// Finds the anchor at which the tail of <paramref name="spoken"/> matches the script
    /// best, and moves the cursor there — or leaves it unmoved and returns null when
    /// nothing matches (ad libs, other hosts, a skipped line). Among anchors with the same
    /// score, the one nearest the cursor wins.
    /// </summary>
    /// <returns>
    /// The index in the script string just past the matched word, or null.
    /// </returns>
    public int? Align(IReadOnlyList<string> spoken)
    {
        // Every utterance is cumulative and begins with the words already used, so only
        // its tail is news.
        var pieces = spoken.SelectMany(Pieces).ToList();
        // Pieces that normalize to nothing are dropped after the window is taken, so a window can
        // hold fewer than Window words.
        var words = pieces
            // Take from the END of the utterance before normalizing, so a long
            // utterance does not normalize its entire token stream just to discard
            // all but the last few.
            .Skip(System.Math.Max(0, pieces.Count - Window))
            .Select(Normalize)
            .Where(w => w.Length > 0)
            .ToList();
        if (words.Count == 0 || Tokens.Count == 0)
            return null;

        // With two spoken words and MinMatches 3, both words must match, because a third match
        // could never happen.
        var minimum = System.Math.Min(MinMatches, words.Count);
        var from = System.Math.Max(0, Cursor - LookBehind);
        // A cursor of -1 counts as 0 here, so the first search covers tokens 0 through 90 at the
        // defaults.
        var to = System.Math.Min(Tokens.Count - 1, System.Math.Max(Cursor, 0) + LookAhead);
        // When the range is empty, the cursor is left where it is, just as when nothing matches.
        if (from > to)
            return null;

        (int score, int lag, int anchor)? best = null;
        for (var pos = from; pos <= to; pos++)
        {
            var score = 0;
            for (var k = words.Count - 1; k >= 0; k--)
            {
                // The newest word sits at pos and each older word one token further back, so
                // anchor 10 with three words compares tokens 8, 9 and 10.
                var idx = pos - (words.Count - 1 - k);
                // Near the start of the script the older words have no token to line up with, so
                // anchors there can only score on the words that fit.
                if (idx < 0) break;
                // Only the newest word may still be mid-utterance and unsettled.
                if (Matches(words[k], Tokens[idx].Word, lastWord: k == words.Count - 1))
                    score++;
            }
            var lag = System.Math.Abs(pos - System.Math.Max(Cursor, 0));
            // Ties on score go to the smaller distance from the cursor, and because the comparison
            // is strict, the earlier anchor wins when both score and distance are equal.
            if (score >= minimum && (best is null || score > best.Value.score || (score == best.Value.score && lag < best.Value.lag)))
                best = (score, lag, pos);
        }
        if (best is null)
            return null;
        // Cursor is a token index, while the return value is a character offset into the script
        // string.
        Cursor = best.Value.anchor;
        return Tokens[best.Value.anchor].End;
    }

    /// <summary>
    /// Whether a spoken word stands for a script word: exactly, as the cut-off start of the
    /// newest word, or — for longer words — with a single misrecognised letter.
    /// </summary>
    public static bool Matches(string spoken, string script, bool lastWord)
    {
        if (spoken == script)
            return true;
        // A prefix counts only for the newest word and only from three letters, so "pre" can stand
        // for "presenter" while it is still being spoken.
        if (lastWord && spoken.Length >= 3 && script.StartsWith(spoken, System.StringComparison.Ordinal))
            return true;
        // The length guard is cheap and rejects pairs whose lengths differ by two or more, which
        // could never be within one edit, before the quadratic distance runs.
        return spoken.Length >= 5 && script.Length >= 5
            && System.Math.Abs(spoken.Length - script.Length) <= 1
            && EditDistance(spoken, script) <= 1;
    }

    /// <summary>
    /// This is the Levenshtein distance kept in two rolling rows; "kitten" and "sitting" give 3.
    /// </summary>
    public static int EditDistance(string a, string b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
            previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = System.Math.Min(System.Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // After the final swap, previous holds the last row that was computed.
        return previous[b.Length];
    }

    /// <summary>Puts the cursor back before the start of the script.</summary>
    public void Reset() => Cursor = -1;

    /// <summary>
    /// Splits a recognised word the way <see cref="Tokenize"/> splits the script: each CJK
    /// character on its own, runs of anything else kept together.
    /// </summary>
    private static IEnumerable<string> Pieces(string word)
    {
        // A word without CJK passes through unsplit.
        if (!word.Any(IsCjk))
        {
            yield return word;
            yield break;
        }
        var run = new System.Text.StringBuilder();
        foreach (var ch in word)
        {
            if (IsCjk(ch))
            {
                if (run.Length > 0)
                {
                    yield return run.ToString();
                    run.Clear();
                }
                yield return ch.ToString();
            }
            else
            {
                run.Append(ch);
            }
        }
        if (run.Length > 0)
            yield return run.ToString();
    }
}
