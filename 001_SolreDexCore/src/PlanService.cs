namespace SolreDex.Core;

/// <summary>
/// Meters free-tier use and ends the run the moment the allowance is spent.
/// </summary>
public sealed class PlanService
{
    private ActivityClock _clock = new(1);

    public PlanService(PolicyConfig policy, AllowanceMeter meter, bool isPro = false)
    {
        Policy = policy;
        Meter = meter;
        IsPro = isPro;
    }

    public PolicyConfig Policy { get; }
    public AllowanceMeter Meter { get; }

    public bool IsPro { get; set; }

    public AllowanceUsage Usage => Meter.Usage;

    public MinutesPlan Plan => new(Policy, IsPro, Meter.Usage);

    public DateTimeOffset NextRefresh => Meter.NextRefresh;

    /// <summary>Whether a run is in progress.</summary>
    public bool SessionActive { get; private set; }

    /// <summary>How many times <see cref="MayStart"/> was asked while a run was in progress.</summary>
    public int PolicyChecksDuringSession { get; private set; }

    public bool RanOut { get; private set; }

    public bool MayStart()
    {
        // While a run is going a start is always allowed, even if the allowance ran out mid-run;
        // the check is only counted.
        if (SessionActive) { PolicyChecksDuringSession++; return true; }
        return Plan.CanStart;
    }

    public bool BeginSession()
    {
        // A second begin while running succeeds without resetting RanOut or the clock.
        if (SessionActive) return true;
        if (!Plan.CanStart) return false;
        SessionActive = true;
        RanOut = false;
        // Each run starts a new clock, so time from an earlier run is never charged.
        _clock = new ActivityClock(1);
        return true;
    }

    public void EndSession()
    {
        if (!SessionActive) return;
        SessionActive = false;
        Meter.Flush();
    }

    /// <summary>
    /// Charges metered time and reports the seconds added. Pro use is never charged.
    /// </summary>
    public double NoteActivity(double now)
    {
        if (!SessionActive) return 0;
        double charged = _clock.Charge(now);
        // Pro time is still advanced on the clock but never reaches the meter, and zero is
        // reported.
        if (!(charged > 0) || IsPro) return 0;

        Meter.AddSeconds(charged);
        // Spending the last of the allowance ends the run at once and flushes the meter.
        if (!Plan.CanStart)
        {
            RanOut = true;
            EndSession();
        }
        return charged;
    }
}
