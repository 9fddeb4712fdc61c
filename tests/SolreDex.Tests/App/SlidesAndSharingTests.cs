/*
 * Tests slide following against a FilePowerPoint, driven by side files next to a written deck. A
 * ".unsaved" file marks unsaved changes, and a ".slide" file holds the current slide number. Each
 * SlideSync poll reads that state. A manual step blocks following until the slideshow's slide
 * changes. The second test uses fake probe and stealth services to check the share notice and that
 * the capture-hiding setting is applied at once.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SolreDex.App.Platform;
using SolreDex.App.Views;
using SolreDex.Core;

using static SolreDex.Tests.App.TestApp;

namespace SolreDex.Tests.App;

public class SlidesAndSharingTests
{
    [AvaloniaFact]
    public async Task TheDeckFollowsTheSlideshowAndStepsByHandUntilTheNextSlide()
    {
        Directory.CreateDirectory(TestApp.Root);
        // The deck is written beside Root, not inside it, so Fresh's wipe of Root doesn't delete
        // it. The process id keeps parallel runs apart.
        var pptx = TestPptx.Write(Path.Combine(TestApp.Root, "..", $"deck-{Environment.ProcessId}.pptx"),
            ("One", "First notes."), ("Two", "Second notes."), ("Three", "Third notes."));
        var m = TestApp.Fresh(TestApp.Platform(powerPoint: new FilePowerPoint(pptx)));
        var window = new PrompterWindow(m);
        window.Show();
        // Imported live with unsaved changes, then again once saved: both routes update one deck.
        var scripts = new ScriptsWindow(m);
        scripts.Show();
        File.WriteAllText(pptx + ".unsaved", "");
        scripts.ImportOpenPptItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Live import completes asynchronously, so this polls up to about one second for a deck to
        // appear.
        for (int i = 0; i < 50 && !m.Library.Scripts.Any(s => s.IsDeck); i++) { Thread.Sleep(20); TestApp.Run(); }
        File.Delete(pptx + ".unsaved");
        scripts.ImportOpenPptItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Importing again after saving updates the same deck, so exactly one deck exists.
        Assert.Single(m.Library.Scripts, s => s.IsDeck);

        File.WriteAllText(pptx + ".slide", "2");
        await m.SlideSync.PollAsync();
        Assert.Equal(("Second notes.", "Live"), (m.Deck.PromptText, Part<TextBlock>(window, "SyncLabel").Text));

        // A manual step blocks following, so the next poll, still on slide 2, leaves the third
        // slide's notes in place.
        Click(window, "NextSlideButton");
        Assert.True(m.Deck.FollowBlocked);
        Assert.Equal("Third notes.", m.Deck.PromptText);
        await m.SlideSync.PollAsync();
        Assert.Equal("Third notes.", m.Deck.PromptText);

        File.WriteAllText(pptx + ".slide", "1");
        await m.SlideSync.PollAsync();
        // A different slide in the slideshow lifts the block and jumps to it.
        Assert.False(m.Deck.FollowBlocked);
        Assert.Equal(("First notes.", "1/3"), (m.Deck.PromptText, Part<TextBlock>(window, "SlideCounter").Text));

        // Without a slide file, the poll reports no slideshow and the deck drops to Manual.
        File.Delete(pptx + ".slide");
        await m.SlideSync.PollAsync();
        Assert.Equal(SyncState.Manual, m.Deck.SyncState);
        // The deck sits outside Root, so it is removed here.
        File.Delete(pptx);
    }

    [AvaloniaFact]
    public async Task ASharingAppShowsTheNoticeUntilClosedAndTheStealthSettingIsApplied()
    {
        var probe = new FakeProbe();
        var stealth = new FakeStealth();
        var m = TestApp.Fresh(TestApp.Platform(probe: probe, stealth: stealth));
        var window = new PrompterWindow(m);
        window.Show();
        // Showing the window applies the current setting, and each later change is applied
        // immediately.
        Assert.Equal(m.Settings.HideFromCapture, stealth.Hidden);
        m.Settings.HideFromCapture = false;
        Assert.False(stealth.Hidden);
        m.Settings.HideFromCapture = true;
        Assert.True(stealth.Hidden);

        probe.App = "Zoom";
        await m.Presentation.PollAsync();
        Assert.True(Part<Border>(window, "ShareNotice").IsVisible);
        Assert.Equal("Zoom is running. SolreDex is hidden from its screen sharing and recordings.",
            Part<TextBlock>(window, "ShareNoticeText").Text);
        // Closing the notice hides it until a different sharing app is seen.
        Click(window, "ShareNoticeClose");
        Assert.False(Part<Border>(window, "ShareNotice").IsVisible);

        probe.App = "OBS Studio";
        await m.Presentation.PollAsync();
        Assert.True(Part<Border>(window, "ShareNotice").IsVisible);
    }

    /// <summary>
    /// Reports whatever app name the test sets.
    /// </summary>
    sealed class FakeProbe : IPresentationProbe
    {
        public string? App;
        public PresentationSnapshot Probe() => new(App);
    }

    /// <summary>
    /// Records the last hidden value it was asked to apply.
    /// </summary>
    sealed class FakeStealth : IStealthService
    {
        public bool? Hidden;
        public bool IsSupported => true;
        public bool Apply(Window? window, bool hidden) { Hidden = hidden; return true; }
    }
}
