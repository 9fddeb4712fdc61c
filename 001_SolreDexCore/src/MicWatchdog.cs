namespace SolreDex.Core;

/// <summary>
/// Decides when the microphone should be reopened because it has gone silent.
/// Capture is the host's: it calls <see cref="Opened"/> and <see cref="Heard"/>,
/// and polls <see cref="ShouldReopen"/> at its own cadence.
/// </summary>
public sealed class MicWatchdog
{
    /// <summary>Silence longer than this counts as dead.</summary>
    public const double SilenceLimit = 2;

    /// <summary>First backoff, and the floor it returns to.</summary>
    public const double FirstRetryDelay = 2;

    /// <summary>Longest backoff between reopen attempts.</summary>
    public const double MaxRetryDelay = 30;

    private double _lastHeard = double.NegativeInfinity;
    private double _openedAt = double.NegativeInfinity;
    private double _nextReopen = double.NegativeInfinity;
    private double _retryDelay = FirstRetryDelay;

    public void Opened(double now) => _openedAt = now;

    public void Heard(double now) => _lastHeard = now;

    /// <returns><c>true</c> at most once per retry interval, backing off while it keeps failing.</returns>
    public bool ShouldReopen(double now, bool isOpen)
    {
        // Heard at 10 counts as alive through 12 and dead from 12 onward.
        bool alive = now - _lastHeard <= SilenceLimit;
        // A freshly opened microphone gets the same grace period before silence counts against it.
        if (isOpen && (alive || now - _openedAt <= SilenceLimit))
        {
            // Only real sound resets the backoff; the post-open grace period leaves it as it was.
            if (alive) { _retryDelay = FirstRetryDelay; _nextReopen = double.NegativeInfinity; }
            return false;
        }

        if (now < _nextReopen) return false;
        // Successive reopens wait 2, 4, 8, 16, 30, 30 seconds while the silence continues.
        _nextReopen = now + _retryDelay;
        _retryDelay = Math.Min(_retryDelay * 2, MaxRetryDelay);
        return true;
    }
}
