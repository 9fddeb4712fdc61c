using Avalonia.Threading;
using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>
/// Drives the prompter's scroll: a run opens with a 3-2-1 countdown and a metered session,
/// moves the text at the chosen speed, and ends on pause, at the end of the text, when the
/// free minutes run out, or after a long while in which nothing moved.
/// </summary>
public sealed class ScrollEngine : ObservableObject
{
    public const double SpeedStep = 10, MinSpeed = 10, MaxSpeed = 300;

    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>Seconds on the app's monotonic clock.</summary>
    public static double Now => Clock.Elapsed.TotalSeconds;

    readonly SettingsStore _settings;
    readonly PlanCoordinator _plan;
    readonly DispatcherTimer _timer;
    bool _isPlaying;
    int _countdown;
    double _offset, _countdownEnds, _lastTick, _lastMoved;
    double? _followTarget;

    public ScrollEngine(SettingsStore settings, PlanCoordinator plan)
    {
        _settings = settings;
        _plan = plan;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) => Tick(Now));
    }

    /// <summary>Raised when a run is refused or cut short because the free minutes are spent.</summary>
    public event Action? RanOut;

    /// <summary>Raised by <see cref="BackToTop"/>, so the word tracker starts over too.</summary>
    public event Action? Restarted;

    /// <summary>A run is going: counting down or scrolling.</summary>
    public bool IsPlaying { get => _isPlaying; private set => Set(ref _isPlaying, value); }

    /// <summary>3, 2, 1 while a run counts down; 0 otherwise.</summary>
    public int Countdown { get => _countdown; private set => Set(ref _countdown, value); }

    /// <summary>How far the text has scrolled, in pixels.</summary>
    public double Offset { get => _offset; private set => Set(ref _offset, value); }

    /// <summary>The most the text can scroll; the run stops there. Set by the prompter.</summary>
    public double Extent { get; set; }

    /// <summary>Whether the text may move now; with voice follow, only while the speaker talks.</summary>
    public Func<bool> MayMove { get; set; } = () => true;

    public double Speed => _settings.Speed;

    public void TogglePlay()
    {
        if (IsPlaying) Pause();
        else Play();
    }

    /// <returns>False when the plan refuses the run.</returns>
    public bool Play()
    {
        if (IsPlaying) return true;
        _plan.Reconcile();
        if (!_plan.Service.BeginSession())
        {
            RanOut?.Invoke();
            return false;
        }
        var now = Now;
        _countdownEnds = now + 3;
        _lastTick = _lastMoved = now;
        Countdown = 3;
        IsPlaying = true;
        _timer.Start();
        return true;
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        _timer.Stop();
        Countdown = 0;
        _followTarget = null;
        IsPlaying = false;
        _plan.Service.EndSession();
        _plan.UsageChanged();
    }

    public void SpeedUp() => _settings.Speed = Math.Min(MaxSpeed, _settings.Speed + SpeedStep);

    public void SpeedDown() => _settings.Speed = Math.Max(MinSpeed, _settings.Speed - SpeedStep);

    public void BackToTop()
    {
        _followTarget = null;
        Offset = 0;
        Restarted?.Invoke();
    }

    /// <summary>Moves the text on to <paramref name="offset"/> (the spoken word) while a run goes.</summary>
    public void FollowTo(double offset)
    {
        if (IsPlaying && offset > Offset) _followTarget = offset;
    }

    public void Tick(double now)
    {
        if (!IsPlaying) return;
        if (Countdown > 0)
        {
            var left = (int)Math.Ceiling(_countdownEnds - now);
            if (left > 0) { Countdown = left; return; }
            Countdown = 0;
            _lastTick = _lastMoved = now;
            return;
        }

        var dt = Math.Max(0, now - _lastTick);
        _lastTick = now;
        double next = Offset;
        if (_followTarget is { } target)
        {
            // Catches up with the spoken word quickly, but never slower than the set speed.
            next = Math.Min(target, Offset + Math.Max(Speed, (target - Offset) * 4) * dt);
            if (next >= target) _followTarget = null;
        }
        else if (MayMove())
        {
            next = Offset + Speed * dt;
        }
        if (Extent > 0) next = Math.Min(next, Extent);

        if (next > Offset)
        {
            Offset = next;
            _lastMoved = now;
            _plan.Service.NoteActivity(now);
            _plan.UsageChanged();
            if (_plan.Service.RanOut)
            {
                Pause();
                RanOut?.Invoke();
                return;
            }
        }
        if ((Extent > 0 && Offset >= Extent) || now - _lastMoved >= _plan.Policy.SessionIdleEndSec)
            Pause();
    }
}
