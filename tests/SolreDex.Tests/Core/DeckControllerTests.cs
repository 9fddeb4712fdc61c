/*
 * Drives DeckController against a real LibraryStore and SettingsStore in a fresh temporary folder,
 * plus an in-memory live slide source. Each test changes the stores or the fake source and then
 * reads the controller's properties right away. No refresh call is made in between, so those
 * properties must already reflect the stores' current state.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public sealed class DeckControllerTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solredex-deck").FullName;
    readonly LibraryStore _library;
    readonly SettingsStore _settings;
    readonly FakeSlides _live = new();
    readonly DeckController _deck;

    public DeckControllerTests()
    {
        _library = new LibraryStore(Path.Combine(_dir, "scripts.json"));
        _settings = new SettingsStore(Path.Combine(_dir, "settings.json"));
        _deck = new DeckController(_library, _settings, _live);
    }

    /// <summary>
    /// Deletes the temporary folder recursively, which removes both JSON files the stores wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The middle slide has empty notes, so the tests can check the placeholder message and that
    /// this slide is left out of the joined text.
    /// </summary>
    static readonly SlideNote[] Notes =
        [new(1, "Intro", "Hello everyone."), new(2, "Middle", ""), new(3, "End", "Thank you.")];

    [Fact]
    public void APlainScriptShowsItsBody()
    {
        _library.UpdateActive(null, "Just the words.");
        Assert.Equal("Just the words.", _deck.PromptText);
        Assert.False(_deck.TrackingActive);
    }

    [Fact]
    public void ADeckShowsTheSlidesNotesAndClampsAtTheEnds()
    {
        _library.AddDeck("Talk", Notes);
        Assert.True(_deck.TrackingActive);
        Assert.Equal(("Intro", "Hello everyone."), (_deck.SlideTitle, _deck.PromptText));

        // Going back from the first slide stays at index 0. Three NextSlide calls from there stop
        // at index 2, the last slide.
        _deck.PreviousSlide();
        Assert.Equal(0, _deck.DisplayIndex);
        _deck.NextSlide();
        Assert.Equal("(No speaker notes on this slide)", _deck.PromptText);
        _deck.NextSlide();
        _deck.NextSlide();
        Assert.Equal((2, "Thank you."), (_deck.DisplayIndex, _deck.PromptText));

        // With slide sync off, the prompt shows every non-empty note joined by a blank line, so
        // the empty middle slide drops out.
        _settings.SlideSync = false;
        Assert.Equal("Hello everyone.\n\nThank you.", _deck.PromptText);
    }

    [Fact]
    public void ALiveSlideIsFollowedUnlessBlocked()
    {
        _library.AddDeck("Talk", Notes);
        int token = _deck.SlideChangeToken;
        _live.Show(3);
        Assert.Equal(("End", SyncState.Live), (_deck.SlideTitle, _deck.SyncState));
        Assert.NotEqual(token, _deck.SlideChangeToken);

        // With FollowBlocked set, the manual step back to index 1 is kept. A later live change to
        // slide 1 (index 0) does not move the display.
        _deck.FollowBlocked = true;
        _deck.PreviousSlide();
        Assert.Equal(1, _deck.DisplayIndex);
        _live.Show(1);
        Assert.Equal(1, _deck.DisplayIndex);
    }

    /// <summary>
    /// Raises Changed after every Show, so the controller reacts as it would to a real presenter. A
    /// null slide reports Manual.
    /// </summary>
    sealed class FakeSlides : ILiveSlideSource
    {
        public event Action? Changed;
        public int? LiveSlide { get; private set; }
        public SyncState State => LiveSlide is null ? SyncState.Manual : SyncState.Live;
        public void Show(int? slide) { LiveSlide = slide; Changed?.Invoke(); }
    }
}
