/*
 * Polls PowerPoint every half second on a dispatcher timer and publishes the slideshow's current
 * slide number. The number is null when slide sync is off, the active script isn't a deck,
 * PowerPoint isn't running, or the query fails. Changed fires only when the value differs from the
 * last one.
 */
using Avalonia.Threading;
using SolreDex.App.Platform;
using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>
/// The live slide of PowerPoint's running slideshow, polled while slide sync is on and the
/// active script is a deck. Changed is raised on the UI thread.
/// </summary>
public sealed class SlideSyncService : ILiveSlideSource
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    readonly IPowerPointAutomation _powerPoint;
    readonly SettingsStore _settings;
    readonly LibraryStore _library;
    bool _polling;

    public SlideSyncService(IPowerPointAutomation powerPoint, SettingsStore settings, LibraryStore library)
    {
        _powerPoint = powerPoint;
        _settings = settings;
        _library = library;
        // Returning true keeps the timer running for the life of the app. The returned task is
        // discarded, so PollAsync has to catch its own errors.
        DispatcherTimer.Run(() => { _ = PollAsync(); return true; }, PollInterval);
    }

    public event Action? Changed;

    public int? LiveSlide { get; private set; }

    public SyncState State => LiveSlide is null ? SyncState.Manual : SyncState.Live;

    public async Task PollAsync()
    {
        // A tick that arrives while a slow query is still being awaited returns at once instead of
        // starting a second query.
        if (_polling) return;
        _polling = true;
        int? slide = null;
        try
        {
            if (_settings.SlideSync && _library.ActiveScript?.IsDeck == true && _powerPoint.IsRunning)
                slide = await _powerPoint.CurrentSlideAsync();
        }
        catch (Exception ex)
        {
            // A failure leaves slide at null, so the service falls back to Manual instead of
            // keeping a stale slide number.
            AppLog.Write("SolreDex SLIDES poll failed: {0}", ex.Message);
        }
        finally
        {
            _polling = false;
        }
        // Null after a failure and null when sync is off both mean Manual, so moving between them
        // raises no event.
        if (slide == LiveSlide) return;
        LiveSlide = slide;
        AppLog.Write("SolreDex SLIDES live={0}", slide?.ToString() ?? "-");
        Changed?.Invoke();
    }
}
