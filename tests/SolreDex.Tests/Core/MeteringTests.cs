/*
 * Checks the monthly free allowance. AllowanceMeter keeps signed usage both in a JSON file and in
 * a mirror store, and PlanService counts speaking time from activity timestamps against it. The
 * clock and time zone are injected so tests can move time. Each Meter() call builds a new meter
 * that reloads from both copies, much like an app restart.
 */
using SolreDex.Core;

namespace SolreDex.Tests.Core;

public sealed class MeteringTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("solredex-meter").FullName;
    readonly MemoryStore _mirror = new();
    /// <summary>
    /// Mutable so a test can jump into the next month before building a new meter.
    /// </summary>
    DateTimeOffset _now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_dir, true);

    string File1 => Path.Combine(_dir, "allowance.json");

    AllowanceMeter Meter() => new(File1, [_mirror], now: () => _now, zone: () => TimeZoneInfo.Utc);

    PlanService Plan(int freeMinutes = 30) =>
        new(PolicyConfig.Default with { FreeMinutesPerMonth = freeMinutes }, Meter());

    /// <summary>
    /// Notes activity every half second from `from` to `from + seconds` inclusive. So 0 to 60
    /// records 60 seconds between the first and last timestamp.
    /// </summary>
    static void Speak(PlanService plan, double from, double seconds)
    {
        Assert.True(plan.BeginSession());
        for (double t = from; t <= from + seconds; t += 0.5) plan.NoteActivity(t);
        plan.EndSession();
    }

    [Fact]
    public void UsageSurvivesARestartAndTheLossOfEitherCopy()
    {
        Speak(Plan(), 0, 60);
        Assert.Equal(60, Meter().Usage.Seconds, 3);

        // Each damaging step below is checked with a fresh meter, and usage must still read 60
        // seconds every time.
        File.Delete(File1);
        Assert.Equal(60, Meter().Usage.Seconds, 3);

        _mirror.Data.Clear();
        Assert.Equal(60, Meter().Usage.Seconds, 3);

        File.WriteAllText(File1, "2026-03 1 forged");
        Assert.Equal(60, Meter().Usage.Seconds, 3);
    }

    [Fact]
    public void ATamperedCopyIsIgnored()
    {
        Speak(Plan(), 0, 30);
        var forged = SignedUsage.Encode(AllowanceUsage.Empty(new AllowancePeriod(2026, 3)));
        // Flipping one bit of the last byte must make Decode reject the blob. Putting it in the
        // mirror must not override the 30 seconds held in the file.
        forged[^1] ^= 1;
        Assert.Null(SignedUsage.Decode(forged));
        _mirror.Data[AllowanceMeter.Key] = forged;
        Assert.Equal(30, Meter().Usage.Seconds, 3);
    }

    [Fact]
    public void ANewMonthStartsEmpty()
    {
        Speak(Plan(), 0, 30);
        // One second into the next month, the meter must start a new empty period. It must report
        // the first instant of the following month as the next refresh.
        _now = new DateTimeOffset(2026, 4, 1, 0, 0, 1, TimeSpan.Zero);
        var meter = Meter();
        Assert.Equal(0, meter.Usage.Seconds);
        Assert.Equal(new AllowancePeriod(2026, 4), meter.Usage.Period);
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero), meter.NextRefresh);
    }

    [Fact]
    public void TheRunEndsTheMomentTheAllowanceIsSpent()
    {
        // With one free minute, the session must stop itself between 60 and 61 seconds of
        // activity. After that no new session can start and zero minutes remain.
        var plan = Plan(freeMinutes: 1);
        Assert.True(plan.BeginSession());
        double t = 0;
        while (plan.SessionActive && t < 120) plan.NoteActivity(t += 0.5);
        Assert.True(plan.RanOut);
        Assert.InRange(t, 60, 61);
        Assert.False(plan.BeginSession());
        Assert.Equal(0, plan.Plan.MinutesLeft);
    }

    /// <summary>
    /// In-memory ISecureStore. Reading an unknown key returns null.
    /// </summary>
    sealed class MemoryStore : ISecureStore
    {
        public readonly Dictionary<string, byte[]> Data = [];
        public byte[]? Read(string key) => Data.GetValueOrDefault(key);
        public void Write(string key, byte[] data) => Data[key] = data;
    }
}
