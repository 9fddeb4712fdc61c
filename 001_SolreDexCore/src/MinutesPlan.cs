using System;

namespace SolreDex.Core;

// Policy + plan + usage → everything shown about the monthly allowance (pure).
//
// Every threshold below is a fraction of AllowanceSeconds, which in turn is
// Policy.FreeMinutesPerMonth × 60. Nothing in this type contains a number of
// allowance minutes, which makes the allowance a single knob: change the policy
// and the low warning and the countdown follow.
public readonly record struct MinutesPlan(PolicyConfig Policy, bool IsPro, AllowanceUsage Usage)
{
    /// <summary>Five minutes — the near-empty countdown.</summary>
    public const double CountdownSeconds = 300;

    /// <summary>What the monthly allowance is worth against the current rules.</summary>
    public double AllowanceSeconds => Policy.FreeMinutesPerMonth * 60d;

    /// <summary>Seconds left before speaking is refused; null for Pro, which has no allowance.</summary>
    public double? SecondsLeft => IsPro ? null : Math.Max(0d, AllowanceSeconds - Usage.Seconds);

    /// <summary>
    /// Rounds down: 119.9 s left shows as 1 minute.
    /// </summary>
    public int? MinutesLeft => SecondsLeft is { } s ? (int)Math.Floor(s / 60d) : null;

    /// <summary>
    /// Pro has no SecondsLeft, and the fallback of 1 lets it always start.
    /// </summary>
    public bool CanStart => (SecondsLeft ?? 1d) > 0d;

    /// <summary>Has used more than three-quarters.</summary>
    public bool IsLow => SecondsLeft is { } s && s < AllowanceSeconds / 4d;

    /// <summary>Inside the last five minutes, with some time still left.</summary>
    public bool InCountdown => SecondsLeft is { } s && s > 0 && s <= CountdownSeconds;

    /// <summary>
    /// Rounds up and never shows 0 while time remains: 61 s shows 2, 0.5 s shows 1.
    /// </summary>
    public int? CountdownMinutes => InCountdown && SecondsLeft is { } s ? Math.Max(1, (int)Math.Ceiling(s / 60d)) : null;

    /// <summary>0 when used up, 1 for brand new or Pro.</summary>
    public double FractionLeft => SecondsLeft is { } s
        ? (AllowanceSeconds > 0 ? Math.Min(1, s / AllowanceSeconds) : 0)
        : 1;
}
