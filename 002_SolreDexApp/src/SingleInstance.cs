using System.IO.Pipes;
using System.Text;

namespace SolreDex.App;

/// <summary>
/// A second launch should hand off and exit, so two engines can never drive two windows.
/// First instance wins and listens on a named pipe; everyone else forwards to it.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the session, so each signed-in user gets their own
    /// instance.
    /// </summary>
    private const string MutexName = @"Local\SolreDex.SingleInstance";
    /// <summary>
    /// Scoped to the session as the mutex is, and open to this user alone, so another session's
    /// instance neither blocks this one's server nor receives its links.
    /// </summary>
    private static readonly string PipeName = "SolreDex.Activation." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
    private static Mutex? _mutex;

    public static event Action<string>? UrlReceived;

    /// <summary>True if this process is the first — otherwise it has forwarded and must exit.</summary>
    public static bool TryAcquire(string[] args)
    {
        // Created already owned. The static field keeps it held for the life of the first process.
        _mutex = new Mutex(true, MutexName, out var first);
        if (first)
        {
            StartServer();
            return true;
        }

        // This process is not the owner, so the handle is released before forwarding.
        _mutex.Dispose();
        _mutex = null;
        Forward(args);
        return false;
    }

    private static void Forward(string[] args)
    {
        var urls = args.Where(a => a.StartsWith("solredex://", StringComparison.OrdinalIgnoreCase)).ToList();
        // No URL (double-clicked exe) still has to *do* something: ask the first
        // instance to present itself.
        if (urls.Count == 0) urls.Add("solredex://show");
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 2000 ms for the server. A timeout lands in the catch below.
            pipe.Connect(2000);
            // Newline-joined to match the server's split on '\n'.
            var bytes = Encoding.UTF8.GetBytes(string.Join('\n', urls));
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }
        catch (Exception ex)
        {
            // The owning instance may be mid-startup or unresponsive; log it and exit cleanly.
            AppLog.Write("SolreDex SINGLE forward failed: {0}", ex.Message);
        }
    }

    private static void StartServer()
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Single-instance pipe, recreated per connection, so clients are served one at
                    // a time.
                    using var pipe = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // ReadToEnd returns when the client closes, so one connection is one message.
                    // Blank entries are dropped and whitespace is trimmed.
                    foreach (var url in reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        UrlReceived?.Invoke(url);
                }
                catch (Exception ex)
                {
                    AppLog.Write("SolreDex SINGLE server error: {0}", ex.Message);
                    // Pausing stops a repeating failure from spinning the loop.
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "SolreDex.SingleInstance" }.Start();
    }
}
