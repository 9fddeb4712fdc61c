using System;

namespace SolreDex.Core;

/// <summary>Turns "which voices are reporting right now" into "how much talking elapsed".
/// Concurrent voices are counted once, and a gap of <c>Gap</c> or longer between reports
/// is charged as at most <c>Gap</c>.</summary>
public sealed class ActivityClock
{
    /// <summary>
    /// Null until the first report, which is charged nothing because it has no interval before it.
    /// </summary>
    double? _last;

    /// <summary>The most a single interval between reports can be charged. Anything
    /// longer is treated as silence beyond this cap.</summary>
    public double Gap { get; set; }

    public ActivityClock(double gap = 1)
    {
        Gap = gap;
    }

    /// <summary>Records one report and returns the seconds to charge — never negative,
    /// never more than <c>Gap</c>, and zero for a report out of clock order.</summary>
    public double Charge(double now)
    {
        var previous = _last;
        // Never moves backward, so a late report cannot cause a later one to be charged twice.
        _last = Math.Max(_last ?? now, now);
        if (previous is not { } p) return 0;
        // Example with Gap 1: reports at 10.0 and 10.4 charge 0.4, and a jump to 15.0 charges 1.
        return Math.Max(0, Math.Min(now - p, Gap));
    }
}
