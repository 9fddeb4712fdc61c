/*
 * Opens the prompter window over fresh models and drives ScrollEngine with explicit tick times, so
 * timing is deterministic. It checks the countdown, scrolling, metering, and idle pause. It also
 * covers the notice when the free allowance is spent, the style strip's saved settings, and
 * stepping a deck with the slide chip. Controls are found by name through TestApp.Part.
 */
using Avalonia.Controls;

using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using SolreDex.App.Services;
using SolreDex.App.Views;
using SolreDex.Core;

using static SolreDex.Tests.App.TestApp;

namespace SolreDex.Tests.App;

public class PrompterWindowTests
{
    /// <summary>
    /// Running pending UI jobs after Show lets layout and bindings settle before the tests read
    /// controls.
    /// </summary>
    static PrompterWindow Open(SolreDex.App.AppModels m)
    {
        var window = new PrompterWindow(m);
        window.Show();
        TestApp.Run();
        return window;
    }

    [AvaloniaFact]
    public void PlayCountsDownThenScrollsAndMetersOnlyTheMovingTime()
    {
        var m = TestApp.Fresh();
        var window = Open(m);
        var text = Part<TextBlock>(window, "ScriptText");
        Assert.Equal(m.Library.ActiveBody, text.Text);
        var shift = (TranslateTransform)text.RenderTransform!;
        // The starting translate Y is the reference that scrolling offsets are measured from.
        double top = shift.Y;

        Click(window, "PlayButton");
        // Now is captured right after Play, so later tick times are offsets from the start of the
        // run.
        var t = ScrollEngine.Now;
        Assert.True(Part<Border>(window, "CountdownOverlay").IsVisible);
        Assert.Equal("3", Part<TextBlock>(window, "CountdownText").Text);
        Assert.True(Part<Avalonia.Controls.Shapes.Path>(window, "PauseIcon").IsVisible);
        // The countdown lasts three seconds, so 2.5 s in shows "1".
        m.Engine.Tick(t + 2.5);
        Assert.Equal("1", Part<TextBlock>(window, "CountdownText").Text);
        // At 3.1 s the countdown is over, and none of it was metered.
        m.Engine.Tick(t + 3.1);
        Assert.False(Part<Border>(window, "CountdownOverlay").IsVisible);
        Assert.Equal(0, m.Plan.Service.Usage.Seconds);

        // About ten ticks of 0.1 s give roughly one second of movement, so the offset is close to
        // Speed × 1 and usage is close to 1 s.
        for (double s = 3.2; s < 4.2; s += 0.1) m.Engine.Tick(t + s);
        Assert.Equal(m.Settings.Speed * 1.0, m.Engine.Offset, 0);
        // The text moves up by exactly the engine offset.
        Assert.Equal(top - m.Engine.Offset, shift.Y, 3);
        Assert.True(Part<Canvas>(window, "TextCanvas").IsArrangeValid); // no layout pass a tick
        Assert.Equal("scrolling", Part<TextBlock>(window, "StatusLabel").Text);
        Assert.InRange(m.Plan.Service.Usage.Seconds, 0.8, 1.1);

        // From the default speed, one SpeedUp yields 50.
        m.Engine.SpeedUp();
        Assert.Equal(50, m.Settings.Speed);
        m.Engine.BackToTop();
        Assert.Equal(top, shift.Y, 3);

        // Nothing moves while paused, and a long stillness ends the run.
        m.Engine.MayMove = () => false;
        // With MayMove false nothing scrolls, and a tick past SessionIdleEndSec of stillness
        // pauses the run.
        m.Engine.Tick(t + 4.2 + m.Plan.Policy.SessionIdleEndSec);
        Assert.False(m.Engine.IsPlaying);
        Assert.Equal("paused", Part<TextBlock>(window, "StatusLabel").Text);
    }

    [AvaloniaFact]
    public void ASpentAllowanceRefusesTheRunAndSaysSo()
    {
        var m = TestApp.Fresh();
        // This leaves exactly 240 s, shown as "4 min left" on the chip.
        m.Plan.Service.Meter.AddSeconds(m.Plan.FreeMinutes * 60 - 240);
        var window = Open(m);
        Assert.True(Part<Button>(window, "CountdownChip").IsVisible);
        Assert.Equal("4 min left", Part<TextBlock>(window, "CountdownChipText").Text);

        // 210 s more leaves 30 s, which shows as "0 of 30" because whole minutes are shown.
        m.Plan.Service.Meter.AddSeconds(210);
        m.Plan.UsageChanged();
        Assert.Equal("0 of 30 free minutes left this month.", Part<TextBlock>(window, "PlanNoticeText").Text);
        // The last 30 s spends the allowance. The notice is then closed, so the refused Play has
        // to open it again.
        m.Plan.Service.Meter.AddSeconds(30);
        m.Plan.UsageChanged();
        Click(window, "PlanNoticeClose");
        Click(window, "PlayButton");
        Assert.False(m.Engine.IsPlaying);
        Assert.True(Part<Border>(window, "PlanNotice").IsVisible);
        Assert.StartsWith("You've used this month's 30 free minutes", Part<TextBlock>(window, "PlanNoticeText").Text);
        Assert.True(Part<Button>(window, "SeeProButton").IsVisible);
    }

    [AvaloniaFact]
    public void TheStyleStripChangesTheTextAndIsSaved()
    {
        var m = TestApp.Fresh();
        var window = Open(m);
        // Opening the style strip also marks settings as open in the voice demand.
        Click(window, "StyleButton");
        Assert.True(Part<Border>(window, "StyleStrip").IsVisible);
        Assert.True(m.Voice.Demand.SettingsOpen);

        Part<Slider>(window, "StyleSizeSlider").Value = 48;
        Part<Slider>(window, "StyleOpacitySlider").Value = 0.4;
        var swatches = Part<StackPanel>(window, "SwatchRow").Children.OfType<Button>().ToList();
        // Each swatch's Tag holds the color string it applies.
        Click(swatches[2]);

        var text = Part<TextBlock>(window, "ScriptText");
        Assert.Equal(48, text.FontSize);
        Assert.Equal(0.4, Part<Border>(window, "Backdrop").Opacity);
        Assert.Equal(Color.Parse((string)swatches[2].Tag!), ((ISolidColorBrush)text.Foreground!).Color);
        // A new SettingsStore reads from disk, which proves the values were saved and not only
        // applied.
        var saved = new SettingsStore(SolreDex.App.AppPaths.Settings);
        Assert.Equal((48d, 0.4, (string)swatches[2].Tag!), (saved.TextSize, saved.PanelOpacity, saved.TextColor));
    }

    [AvaloniaFact]
    public void TheSlideChipStepsThroughADeck()
    {
        var m = TestApp.Fresh();
        var window = Open(m);
        // Adding a deck shows the chip at 1/3, with Prev disabled on the first slide.
        m.Library.AddDeck("Talk", [new(1, "Intro", "Hello."), new(2, "Plan", "First, the plan."), new(3, "End", "Thanks.")]);
        Assert.True(Part<Border>(window, "SlideChip").IsVisible);
        Assert.Equal("1/3", Part<TextBlock>(window, "SlideCounter").Text);
        Assert.False(Part<Button>(window, "PrevSlideButton").IsEnabled);

        Click(window, "NextSlideButton");
        Click(window, "NextSlideButton");
        Assert.Equal(("3/3", "End"), (Part<TextBlock>(window, "SlideCounter").Text, Part<TextBlock>(window, "SlideTitleText").Text));
        Assert.Equal("Thanks.", Part<TextBlock>(window, "ScriptText").Text);
        Assert.False(Part<Button>(window, "NextSlideButton").IsEnabled);
        // Stepping by hand shows the Manual sync label.
        Assert.Equal("Manual", Part<TextBlock>(window, "SyncLabel").Text);
    }
}
