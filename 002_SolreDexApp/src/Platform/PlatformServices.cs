namespace SolreDex.App.Platform;

/// <summary>The presentation PowerPoint has open.</summary>
/// <param name="LocalPath">The file on disk; null for one never saved.</param>
/// <param name="Saved">False while it has changes not yet saved.</param>
public sealed record OpenDeck(string Name, string? LocalPath, bool Saved);

/// <summary>What the presenter's machine is running right now.</summary>
/// <param name="SharingApp">The name of a running screen-sharing or recording app, if any.</param>
public sealed record PresentationSnapshot(string? SharingApp);

/// <summary>
/// The platform seams in one place. Their Windows implementations (user32, DWM, PowerPoint's
/// COM, the sound card) can't run on this machine, so <see cref="Create"/> hands out the
/// stand-ins in stubs/ (see the README).
/// </summary>
public sealed class PlatformServices
{
    public required IPowerPointAutomation PowerPoint { get; init; }
    public required IHotKeyService HotKeys { get; init; }
    public required IStealthService Stealth { get; init; }
    public required IShellService Shell { get; init; }
    public required IMicrophoneCapture Microphone { get; init; }
    public required IDeviceIdentity Device { get; init; }
    public required IPresentationProbe Probe { get; init; }

    public static PlatformServices Create() => new()
    {
        PowerPoint = new FilePowerPoint(Environment.GetEnvironmentVariable("SOLREDEX_PPTX")),
        HotKeys = new WindowHotKeys(),
        Stealth = new UnsupportedStealth(),
        Shell = new LoggingShell(),
        Microphone = new WavMicrophone(Environment.GetEnvironmentVariable("SOLREDEX_MIC_WAV")),
        Device = new MachineIdentity(),
        Probe = new ProcessProbe(),
    };
}
