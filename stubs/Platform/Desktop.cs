// Stand-ins for the Windows desktop seams: global hotkeys (user32 RegisterHotKey), hiding
// from capture (DWM), the shell (protocol registration, opening URLs and folders), the
// machine's hardware id and the screen-sharing probe. Each does what it can on this machine.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SolreDex.App.Platform;

/// <summary>Hotkeys that fire when their gesture is pressed in any SolreDex window — not
/// system-wide, as the Windows ones are.</summary>
public sealed class WindowHotKeys : IHotKeyService
{
    readonly Dictionary<HotKey, Action> _actions = [];
    bool _attached;

    public string ModifierLabel => "Ctrl";

    public void Attach(Window messageWindow)
    {
        if (_attached) return;
        _attached = true;
        InputElement.KeyDownEvent.AddClassHandler<Window>((_, e) => Pressed(e), RoutingStrategies.Tunnel);
    }

    public void Register(HotKey key, Action action) => _actions[key] = action;

    public void Unregister(HotKey key) => _actions.Remove(key);

    /// <summary>Runs the action whose gesture this is; a hotkey press goes no further.</summary>
    public void Pressed(KeyEventArgs e)
    {
        foreach (var (key, action) in _actions.ToList())
        {
            if (!HotKeyGestures.Of(key).Matches(e)) continue;
            e.Handled = true;
            action();
            return;
        }
    }
}

/// <summary>This desktop can't keep a window out of screen capture.</summary>
public sealed class UnsupportedStealth : IStealthService
{
    public bool IsSupported => false;

    public bool Apply(Window? window, bool hidden) => false;
}

/// <summary>Writes each URL or folder to the log instead of opening it.</summary>
public sealed class LoggingShell : IShellService
{
    public void RegisterUrlScheme() => AppLog.Write("SolreDex SHELL register solredex:// (not on this desktop)");

    public void OpenUrl(string url) => AppLog.Write("SolreDex SHELL open {0}", url);

    public void RevealInFileManager(string path) => AppLog.Write("SolreDex SHELL reveal {0}", path);

    public bool LightTaskbar => false;

    /// <summary>Whether a program of that name is on the PATH.</summary>
    public bool IsAppInstalled(string appName) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, appName)));
}

/// <summary>A hash of this machine's id, so the id itself never leaves it.</summary>
public sealed class MachineIdentity : IDeviceIdentity
{
    public string HardwareId()
    {
        string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SolreDex:" + id))).ToLowerInvariant();
    }
}

/// <summary>Looks for screen-sharing and recording apps among the running processes.</summary>
public sealed class ProcessProbe : IPresentationProbe
{
    static readonly Dictionary<string, string> Sharing = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zoom"] = "Zoom",
        ["ms-teams"] = "Microsoft Teams",
        ["teams"] = "Microsoft Teams",
        ["obs"] = "OBS Studio",
        ["obs64"] = "OBS Studio",
        ["discord"] = "Discord",
        ["slack"] = "Slack",
        ["webex"] = "Webex",
        ["skype"] = "Skype",
    };

    public PresentationSnapshot Probe()
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (Sharing.TryGetValue(process.ProcessName, out var name)) return new PresentationSnapshot(name);
                }
                catch (InvalidOperationException) { }
            }
        }
        return new PresentationSnapshot(null);
    }
}
