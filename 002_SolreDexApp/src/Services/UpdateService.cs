using SolreDex.Core;
using Velopack;

namespace SolreDex.App.Services;

/// <summary>
/// Updates through Velopack: an installed copy checks at start and downloads what is new;
/// the menu then offers a restart into it. A copy that isn't installed does nothing.
/// </summary>
public sealed class UpdateService : ObservableObject
{
    public const string FeedUrl = "https://downloads.example/windows/";

    UpdateManager? _manager;
    UpdateInfo? _ready;

    public bool IsReady => _ready is not null;

    public async Task CheckAsync()
    {
        try
        {
            _manager = new UpdateManager(FeedUrl);
            if (!_manager.IsInstalled)
            {
                AppLog.Write("SolreDex UPDATE not installed, no update check");
                return;
            }
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
            {
                AppLog.Write("SolreDex UPDATE up to date ({0})", Branding.Version);
                return;
            }
            await _manager.DownloadUpdatesAsync(update);
            AppLog.Write("SolreDex UPDATE ready {0}", update.TargetFullRelease.Version);
            _ready = update;
            Raise(nameof(IsReady));
        }
        catch (Exception ex)
        {
            AppLog.Write("SolreDex UPDATE check failed: {0}", ex.Message);
        }
    }

    public void RestartToUpdate()
    {
        if (_manager is not null && _ready is not null) _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }
}
