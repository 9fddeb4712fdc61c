using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SolreDex.Core;

/// <summary>
/// Meters free speaking time against several copies at once: one optional file plus any
/// secure-store mirrors. Copies are combined with Merged after each is rolled to the current
/// period, so deleting or corrupting one copy cannot lower the count.
/// </summary>
public sealed class AllowanceMeter
{
    public const string Key = "usage.monthly";

    /// <summary>
    /// Null means no file copy; the mirrors alone hold usage.
    /// </summary>
    readonly string? _filePath;
    readonly IReadOnlyList<ISecureStore> _mirrors;
    readonly TimeSpan _persistInterval;
    readonly Func<DateTimeOffset> _now;
    readonly Func<TimeZoneInfo> _zone;

    AllowanceUsage _stored;
    bool _persistPending;

    /// <summary>
    /// _lock guards _stored and _persistPending; _writeLock serialises disk and mirror writes.
    /// Where both are taken, _writeLock is always taken first, which keeps the two from
    /// deadlocking.
    /// </summary>
    readonly object _lock = new();
    readonly object _writeLock = new();

    /// <param name="filePath">The on-disk location; null keeps usage in the secure
    /// stores alone.</param>
    /// <param name="mirrors">The additional copies in secure storage. With neither a
    /// file nor a mirror, usage is not persisted at all.</param>
    /// <param name="persistInterval">How often live usage is flushed while a run is
    /// going. Zero persists every charge synchronously.</param>
    public AllowanceMeter(
        string? filePath,
        IEnumerable<ISecureStore> mirrors,
        TimeSpan persistInterval = default,
        Func<DateTimeOffset>? now = null,
        Func<TimeZoneInfo>? zone = null)
    {
        _filePath = filePath;
        _mirrors = mirrors.ToList();
        _persistInterval = persistInterval;
        _now = now ?? (() => DateTimeOffset.Now);
        _zone = zone ?? (() => AllowanceCalendar.Current);

        // One clock and zone reading for the whole load, so every copy is rolled against the same
        // instant.
        var now0 = _now();
        var zone0 = _zone();
        AllowanceUsage? merged = null;
        foreach (var loaded in Load(_filePath, _mirrors))
        {
            var rolled = loaded.RolledForward(now0, zone0);
            merged = merged is { } m ? AllowanceUsage.Merged(m, rolled) : rolled;
        }
        // With no readable copy the meter starts empty in the period containing now.
        _stored = merged ?? AllowanceUsage.Empty(AllowancePeriod.StartingOn(now0, zone0));

        // Make sure every configured copy exists from the first run on, so
        // "losing one file" is always the attack the user has to beat — not
        // the normal state of an install that has tallied nothing yet.
        lock (_writeLock) { WriteLocked(_stored); }
    }

    /// <summary>What has been spent this month, already rolled past any month
    /// that has since ended.</summary>
    public AllowanceUsage Usage
    {
        get
        {
            lock (_lock)
            {
                RollOverLocked();
                return _stored;
            }
        }
    }

    /// <summary>When the allowance next resets — the start of the next period,
    /// in the user's calendar.</summary>
    public DateTimeOffset NextRefresh => Usage.Period.Next.Start(_zone());

    /// <summary>Credits <paramref name="seconds"/> of speaking time. May push usage
    /// past the ceiling, which then stays until the month ends: usage is never
    /// trimmed back to fit a lower ceiling.</summary>
    public void AddSeconds(double seconds)
    {
        // The negated comparison also drops NaN, zero and negative amounts, so a bad report can
        // never reduce usage.
        if (!(seconds > 0d)) return;
        lock (_lock)
        {
            RollOverLocked();
            // The period is rolled first, so a charge that arrives after the month turned lands in
            // the new month.
            _stored = _stored with { Seconds = _stored.Seconds + seconds };
        }
        // Called outside _lock because the zero-interval path takes _writeLock, which must come
        // before _lock.
        SchedulePersist();
    }

    /// <summary>Adopts spend this process did not count.
    ///
    /// <para>Reads the secure-store copies again and folds in whatever is larger.
    /// Anything counted twice through `max` is a harmless no-op, where adding
    /// would have charged it twice. The adopted value is written back to every
    /// copy.</para>
    ///
    /// <para>Never subtracts, and writes only on a change, so a poll that finds
    /// nothing new does not rewrite the file.</para></summary>
    public void Reconcile()
    {
        lock (_writeLock)
        {
            // Usage rolls the in-memory value forward, so a stale period is never compared with
            // fresh copies.
            var best = Usage;
            var now0 = _now();

            // Only mirrors are reread here; the file is this process's own output and only read at
            // construction.
            foreach (var candidate in Load(null, _mirrors))
                best = AllowanceUsage.Merged(best, candidate.RolledForward(now0, _zone()));

            bool changed;
            lock (_lock)
            {
                // Record equality, so an unchanged poll writes nothing.
                changed = best != _stored;
                if (changed) _stored = best;
            }
            if (changed) WriteLocked(best);
        }
    }

    /// <summary>Development aid: usage drops to zero, as if the month had just
    /// turned. This is the thing to use when checking that a fresh month really
    /// does restore the full allowance.</summary>
    public void ResetForDevelopment()
    {
        lock (_writeLock)
        {
            AllowanceUsage value;
            lock (_lock)
            {
                // The empty value is written to every copy below, so no larger copy survives to be
                // merged back in.
                _stored = AllowanceUsage.Empty(AllowancePeriod.StartingOn(_now(), _zone()));
                // Clears the flag so a pending delayed write knows it has nothing new; it still
                // writes the current value when it fires.
                _persistPending = false;
                value = _stored;
            }
            WriteLocked(value);
        }
    }

    public void Flush()
    {
        lock (_writeLock)
        {
            AllowanceUsage value;
            lock (_lock)
            {
                // Rolling here means a flush after the month ended persists the new, empty period.
                RollOverLocked();
                _persistPending = false;
                value = _stored;
            }
            // Even when there is nothing new to write, the write is what re-seeds
            // a copy that is missing or was deleted — see the constructor.
            WriteLocked(value);
        }
    }

    // MARK: loading ---

    void RollOverLocked()
    {
        _stored = _stored.RolledForward(_now(), _zone());
    }

    /// <summary>
    /// Returns every copy that decoded. Duplicates are harmless because the caller combines them
    /// with Merged, and an empty list means no copy was readable.
    /// </summary>
    static List<AllowanceUsage> Load(string? filePath, IReadOnlyList<ISecureStore> mirrors)
    {
        var loaded = new List<AllowanceUsage>();

        if (filePath is not null)
        {
            try
            {
                // The file is read regardless of whether any mirrors are configured.
                if (File.Exists(filePath) && SignedUsage.Decode(File.ReadAllBytes(filePath)) is { } fromFile)
                    loaded.Add(fromFile);
            }
            catch
            {
                // Unreadable is treated as absent, not as zero usage. The caller's
                // `max` is what makes losing one copy harmless, and quietly
                // fabricating a fresh empty allowance amounts to a refund.
            }
        }

        foreach (var mirror in mirrors)
        {
            byte[]? raw = null;
            // A failing store is skipped like a missing one.
            try { raw = mirror.Read(Key); } catch { }
            if (raw is not null && SignedUsage.Decode(raw) is { } fromMirror)
                loaded.Add(fromMirror);
        }

        return loaded;
    }

    // MARK: writing ---

    void SchedulePersist()
    {
        // No timer to forget: the burst is at most one file plus the configured
        // secure-store copies, so writing through is cheap enough.
        if (_persistInterval <= TimeSpan.Zero) { Flush(); return; }

        // Only one delayed write is queued at a time. Charges arriving meanwhile are picked up
        // because the write reads _stored when it fires, not when it was scheduled.
        lock (_lock)
        {
            if (_persistPending) return;
            _persistPending = true;
        }

        // Runs on the thread pool; any charge made while waiting is included in the value written.
        Task.Delay(_persistInterval).ContinueWith(_ =>
        {
            lock (_writeLock)
            {
                AllowanceUsage value;
                lock (_lock) { _persistPending = false; value = _stored; }
                WriteLocked(value);
            }
        }, TaskScheduler.Default);
    }

    // Callers must hold _writeLock so one call's in-memory value cannot win the
    // race to disk by being written later.
    void WriteLocked(AllowanceUsage value)
    {
        byte[] data;
        // If encoding fails nothing is written, so existing copies keep their last value.
        try { data = SignedUsage.Encode(value); }
        catch { return; }

        if (_filePath is not null)
        {
            try
            {
                // The directory is created so the first write on a fresh install succeeds.
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The signed bytes go through a UTF-8 string round trip, which assumes Encode
                // produces text.
                AtomicFile.Write(_filePath, Encoding.UTF8.GetString(data));
            }
            catch { }
        }

        foreach (var mirror in _mirrors)
        {
            // Each mirror is written independently; one failing store does not stop the others.
            try { mirror.Write(Key, data); } catch { }
        }
    }
}
