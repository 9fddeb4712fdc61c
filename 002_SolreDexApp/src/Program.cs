using Avalonia;

namespace SolreDex.App;

/// <summary>
/// Desktop entry point.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack MUST hook the process before any window or tray exists — it
        // never returns when it is handling an install / updated / uninstall
        // event. Under a store package the hook is skipped.
        if (!StorePackage.IsPackaged)
        {
            // This runs before logging starts, so install and update events it handles never reach
            // the log.
            Velopack.VelopackApp.Build().Run();
        }

        AppLog.Start(Branding.Version);
        if (StorePackage.IsPackaged)
            AppLog.Write("SolreDex STORE package {0}", StorePackage.FamilyName);
        AppLog.InstallCrashHandlers();

        // One brain: a second launch hands off and exits, so two engines can
        // never drive two windows. Its own args ride along.
        if (!SingleInstance.TryAcquire(args))
        {
            AppLog.Write("SolreDex already running — forwarded launch and exiting");
            // Returns 0 even if forwarding failed, because Forward only logs its errors.
            return 0;
        }

        App.LaunchArgs = args;
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            AppLog.Write("SolreDex FATAL {0}", ex);
            // The FATAL line is written first. Plain throw then rethrows with the original stack.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
