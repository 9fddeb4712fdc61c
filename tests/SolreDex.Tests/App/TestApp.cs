/*
 * Hosts the program's own App on Avalonia's headless platform for every test in the assembly, with
 * tests run one at a time. Each test process gets its own data root, passed through an environment
 * variable that is set at module load before any test runs. Fresh wipes that root and rebuilds the
 * models. Platform supplies defaults backed by files, logging, and no-ops, which tests replace
 * piecemeal. The helpers run dispatcher jobs, find named controls, and raise clicks directly.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using SolreDex.App;
using SolreDex.App.Platform;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SolreDex.Tests.App.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolreDex.Tests.App;

/// <summary>The program's own App, headless, with its data in a folder of the test run's.</summary>
public static class TestApp
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing a folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "solredex-tests-" + Environment.ProcessId);

    /// <summary>
    /// A module initializer runs when the assembly loads, so the variable is set before any test
    /// touches the App.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestFolder() => Environment.SetEnvironmentVariable("SOLREDEX_DEV_ROOT", Root);

    /// <summary>
    /// The AvaloniaTestApplication attribute uses this builder to start the headless App.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SolreDex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The models as the program builds them, over an empty data folder.</summary>
    public static AppModels Fresh(PlatformServices? platform = null)
    {
        // The recursive delete clears everything a previous test left behind.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        AppPaths.EnsureDirectories();
        return SolreDex.App.App.BuildModels(platform ?? Platform());
    }

    /// <summary>
    /// By default, PowerPoint and the microphone get no file, the shell only logs, and stealth is
    /// unsupported.
    /// </summary>
    public static PlatformServices Platform(IPowerPointAutomation? powerPoint = null, IPresentationProbe? probe = null,
        IStealthService? stealth = null, IMicrophoneCapture? microphone = null) => new()
    {
        PowerPoint = powerPoint ?? new FilePowerPoint(null),
        HotKeys = new WindowHotKeys(),
        Stealth = stealth ?? new UnsupportedStealth(),
        Shell = new LoggingShell(),
        Microphone = microphone ?? new WavMicrophone(null),
        Device = new MachineIdentity(),
        Probe = probe ?? new ProcessProbe(),
    };

    /// <summary>
    /// Runs queued UI-thread jobs synchronously, so posted work completes before the next
    /// assertion.
    /// </summary>
    public static void Run() => Dispatcher.UIThread.RunJobs();

    /// <summary>
    /// A wrong name gives null here and fails at first use.
    /// </summary>
    public static T Part<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Raising ClickEvent directly bypasses pointer input and the button's enabled check.
    /// </summary>
    public static void Click(Button button) =>
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    public static void Click(Window w, string name) => Click(Part<Button>(w, name));

    /// <summary>
    /// Returns an empty string when nothing has been logged yet.
    /// </summary>
    public static string Log() => File.Exists(AppLog.Path) ? File.ReadAllText(AppLog.Path) : "";
}
