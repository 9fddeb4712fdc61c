using System.Runtime.InteropServices;
using System.Text;

namespace SolreDex.App;

/// <summary>
/// The app's diagnostics trail. Plain-text and append-only.
/// The log is opened with FileShare.ReadWrite and flushed per line, so it is
/// safe to share and to tail while the app is running.
///
/// SolreDex ---- launch vX.Y.Z OS-description .NET N pid=N
/// YYYY-MM-DD HH:mm:ss.fff message
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Rotation threshold of 2 MiB (2,097,152 bytes). It is checked before each append, so the live
    /// file can end up one line past it.
    /// </summary>
    private const long RotateBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>
    /// Before Start runs, this already resolves to the same file, so early writes land in the
    /// normal log rather than being lost.
    /// </summary>
    public static string Path => _path ?? System.IO.Path.Combine(AppPaths.LogDir, "solredex.log");

    public static void Start(string version)
    {
        AppPaths.EnsureDirectories();
        _path = System.IO.Path.Combine(AppPaths.LogDir, "solredex.log");
        Write("SolreDex ---- launch v{0} {1} .NET {2} pid={3}",
            version, RuntimeInformation.OSDescription, Environment.Version, Environment.ProcessId);
    }

    public static void Write(string format, params object[] args)
    {
        string line;
        try
        {
            // Only formatted when arguments are given, so a plain message containing braces is
            // written verbatim.
            line = args.Length == 0 ? format : string.Format(format, args);
        }
        catch (FormatException)
        {
            line = format; // a stray brace must never cost us a log line
        }
        line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";

        lock (Gate)
        {
            try
            {
                var path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                if (File.Exists(path) && new FileInfo(path).Length > RotateBytes) Rotate(path);
                // Reopened for every line and shared read/write, so no handle is held between
                // writes and another process can read alongside.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
            catch
            {
                // Logging is best-effort by definition: when disk is the failure,
                // there is nothing useful left to do.
            }
        }
    }

    public static void Exception(string context, Exception ex)
        => Write("SolreDex EXCEPTION {0}: {1}", context, ex);

    private static void Rotate(string path)
    {
        // keep a short, bounded history; the live file is renamed aside
        // like any normal appender.
        for (int i = 3; i >= 1; i--)
        {
            // Counting down shifts .2 to .3, .1 to .2, then the live file to .1, so each target is
            // free before it is filled. At most three old files remain, and the oldest is
            // overwritten.
            var source = i == 1 ? path : $"{path}.{i - 1}";
            var target = $"{path}.{i}";
            if (!File.Exists(source)) continue;
            if (File.Exists(target)) File.Delete(target);
            File.Move(source, target);
        }
    }

    /// <summary>
    /// Catch the failures that would otherwise die silently in a windowless
    /// process, so they end up in the log. Subscribe once, early.
    /// </summary>
    public static void InstallCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("SolreDex FATAL unhandled {0}", e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("SolreDex unobserved task exception: {0}", e.Exception);
            // Marks the exception observed so the runtime's unobserved-task policy is not applied
            // after it is logged.
            e.SetObserved();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Write("SolreDex ---- exit");
    }
}
