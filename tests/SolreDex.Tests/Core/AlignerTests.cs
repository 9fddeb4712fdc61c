/*
 * Checks that ScriptAligner follows spoken words to character positions in the script and holds
 * still on unmatched words. Its fuzzy match forgives one slip in long words and accepts a prefix
 * only for the newest word.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public class AlignerTests
{
    const string Script = "Good evening and welcome to the annual meeting. Tonight we look back on a remarkable year for the whole team.";

    [Fact]
    public void FollowsASpokenPhraseAndStaysPutOnAdLibs()
    {
        var aligner = new ScriptAligner(Script);
        var at = aligner.Align("good evening and welcome".Split(' '));
        // Align returns the character index just past the last matched word.
        Assert.Equal(Script.IndexOf("welcome") + "welcome".Length, at);

        // Unmatched words return null and leave the cursor at 3, where the first phrase left it.
        Assert.Null(aligner.Align("sorry my microphone was off".Split(' ')));
        Assert.Equal(3, aligner.Cursor);

        at = aligner.Align("tonight we look back".Split(' '));
        Assert.Equal(Script.IndexOf("back") + "back".Length, at);
    }

    [Fact]
    public void MatchingForgivesOneSlipInLongWordsAndAPrefixOfTheNewest()
    {
        // One wrong letter is forgiven in a long word but not in a short one.
        Assert.True(ScriptAligner.Matches("remarcable", "remarkable", lastWord: false));
        Assert.False(ScriptAligner.Matches("yeer", "year", lastWord: false));
        // A partial word matches only as the newest one, since it may still be being spoken.
        Assert.True(ScriptAligner.Matches("rema", "remarkable", lastWord: true));
        Assert.False(ScriptAligner.Matches("rema", "remarkable", lastWord: false));
    }
}
