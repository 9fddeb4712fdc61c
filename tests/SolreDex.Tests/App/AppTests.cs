/*
 * Starts the real App headless and walks its outer surface in order. It checks the single-instance
 * pipe, handling of an activation link, and every tray menu row against the models and the log.
 * Later checks depend on earlier ones, so the order of steps matters. For example, the prompter is
 * hidden first so that a forwarded link visibly shows it again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SolreDex.App;
using SolreDex.Core;

namespace SolreDex.Tests.App;

public class AppTests
{
    [AvaloniaFact]
    public void TheProgramStartsLinksReachItAndEveryMenuRowDoesItsJob()
    {
        // Fresh wipes the data folder and builds models, and Launch then wires them into the
        // running App.
        TestApp.Fresh();
        var app = (SolreDex.App.App)Application.Current!;
        app.Launch(TestApp.Platform());
        var m = app.Models;
        Assert.True(app.Prompter.IsVisible);
        Assert.Equal(m.Library.ActiveBody, m.Deck.PromptText);

        // A second launch forwards its link through the single-instance pipe; the tray's row follows.
        string? TrayRow() => ((NativeMenuItem)TrayIcon.GetIcons(app)![0].Menu!.Items[1]).Header;
        // The window is hidden first so that the row reading "Hide prompter" later can only come
        // from the forwarded link.
        app.Prompter.Hide();
        Assert.Equal("Show prompter", TrayRow());
        // Another session's instance listening under the machine-wide name neither blocks this
        // session's server nor receives its link.
        using var otherSession = new System.IO.Pipes.NamedPipeServerStream("SolreDex.Activation", System.IO.Pipes.PipeDirection.In);
        // Holding a server under the shared pipe name must not stop this instance from acquiring.
        // The second call, carrying a link, returns false because it forwards the link instead.
        Assert.True(SingleInstance.TryAcquire([]));
        Assert.False(SingleInstance.TryAcquire(["solredex://show"]));
        // The forwarded link arrives asynchronously, so this polls up to 50 times at 20 ms (about
        // one second), running UI jobs in between.
        for (int i = 0; i < 50 && !app.Prompter.IsVisible; i++) { Thread.Sleep(20); TestApp.Run(); }
        Assert.True(app.Prompter.IsVisible);
        Assert.Equal("Hide prompter", TrayRow());

        // The key has the right shape but no valid signature, so it opens the plan window with the
        // bad-signature message.
        app.HandleUrl("solredex://activate?key=TT1.abc.def");
        Assert.NotNull(app.PlanView);
        Assert.Equal(LicenseException.Describe(LicenseError.BadSignature), m.Plan.Feedback?.Message);

        // Rows are found by title prefix, taking the first match.
        MenuEntry Row(string title) => app.Menu().First(e => e.Title.StartsWith(title));
        Row("Play").Action!();
        Assert.True(m.Engine.IsPlaying);
        // While playing, the first row's title flips to Pause.
        Assert.Equal("Pause", app.Menu()[0].Title);
        Row("Pause").Action!();
        Assert.False(m.Engine.IsPlaying);
        Row("Hide prompter").Action!();
        Assert.False(app.Prompter.IsVisible);
        Row("Show prompter").Action!();
        Assert.True(app.Prompter.IsVisible);
        Row("Scripts").Action!();
        Assert.True(app.Scripts?.IsVisible);
        Row("Follow slides").Action!();
        Assert.False(m.Settings.SlideSync);
        Row("Follow my voice").Action!();
        Assert.True(m.Settings.VoiceFollow);
        // Speech language is a submenu, and choosing its Deutsch child stores "de".
        Row("Speech language").Children!.First(l => l.Title.StartsWith("Deutsch")).Action!();
        Assert.Equal("de", m.Settings.SpeechLanguage);
        // The default platform uses UnsupportedStealth, so this row is disabled.
        Assert.False(Row("Hide from screen sharing").Enabled);
        Row("Show log").Action!();
        Assert.Contains("SHELL reveal " + AppLog.Path, TestApp.Log());
        Assert.DoesNotContain(app.Menu(), e => e.Title == "Restart to update");

        // Playing before Quit means quitting has to end an active metering session.
        m.Engine.Play();
        Row("Quit").Action!();
        Assert.False(m.Plan.Service.SessionActive);
    }
}
