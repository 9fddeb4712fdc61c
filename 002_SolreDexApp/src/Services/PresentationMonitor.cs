using Avalonia.Threading;
using SolreDex.App.Platform;
using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>Watches for screen-sharing and recording apps, so the prompter can say whether
/// they can see it.</summary>
public sealed class PresentationMonitor : ObservableObject
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    readonly IPresentationProbe _probe;
    PresentationSnapshot _snapshot = new(null);
    bool _polling;

    public PresentationMonitor(IPresentationProbe probe)
    {
        _probe = probe;
        DispatcherTimer.Run(() => { _ = PollAsync(); return true; }, PollInterval);
    }

    public PresentationSnapshot Snapshot { get => _snapshot; private set => Set(ref _snapshot, value); }

    /// <summary>Probes off the UI thread and publishes the result on it.</summary>
    public async Task PollAsync()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            var snapshot = await Task.Run(_probe.Probe);
            if (snapshot != Snapshot) AppLog.Write("SolreDex PRESENTATION sharing={0}", snapshot.SharingApp ?? "-");
            Snapshot = snapshot;
        }
        catch (Exception ex)
        {
            AppLog.Exception("presentation probe", ex);
        }
        finally
        {
            _polling = false;
        }
    }
}
