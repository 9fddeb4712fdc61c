using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolreDex.Core;

/// <summary>One calendar month of the allowance, in the user's time zone.</summary>
public readonly record struct AllowancePeriod(int Year, int Month) : IComparable<AllowancePeriod>
{
    /// <summary>The month that contains <paramref name="now"/> where the user lives.</summary>
    public static AllowancePeriod StartingOn(DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(now, zone);
        return new(local.Year, local.Month);
    }

    public AllowancePeriod Next => Month == 12 ? new(Year + 1, 1) : new(Year, Month + 1);

    /// <summary>The first instant of the month in <paramref name="zone"/>.</summary>
    public DateTimeOffset Start(TimeZoneInfo zone)
    {
        var midnight = new DateTime(Year, Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(midnight, zone.GetUtcOffset(midnight));
    }

    public int CompareTo(AllowancePeriod other) => (Year * 12 + Month).CompareTo(other.Year * 12 + other.Month);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Year:D4}-{Month:D2}");
}

public static class AllowanceCalendar
{
    /// <summary>The zone the user's months are counted in.</summary>
    public static TimeZoneInfo Current => TimeZoneInfo.Local;
}

/// <summary>Seconds spoken in one period.</summary>
public sealed record AllowanceUsage(AllowancePeriod Period, double Seconds)
{
    public static AllowanceUsage Empty(AllowancePeriod period) => new(period, 0);

    /// <summary>A month that has since ended gives way to the current one, empty.</summary>
    public AllowanceUsage RolledForward(DateTimeOffset now, TimeZoneInfo zone)
    {
        var current = AllowancePeriod.StartingOn(now, zone);
        return current.CompareTo(Period) > 0 ? Empty(current) : this;
    }

    /// <summary>The same month keeps the larger count; otherwise the later month wins.</summary>
    public static AllowanceUsage Merged(AllowanceUsage a, AllowanceUsage b)
    {
        int order = a.Period.CompareTo(b.Period);
        if (order != 0) return order > 0 ? a : b;
        return a.Seconds >= b.Seconds ? a : b;
    }
}

/// <summary>
/// Usage as signed text: <c>period seconds signature</c>. A copy edited by hand no longer
/// verifies and is treated as absent.
/// </summary>
public static class SignedUsage
{
    static readonly byte[] Key = Encoding.UTF8.GetBytes("SolreDex.allowance.v1/7f3c9a51e2d84b06");

    public static byte[] Encode(AllowanceUsage usage)
    {
        var body = string.Create(CultureInfo.InvariantCulture, $"{usage.Period} {usage.Seconds:R}");
        return Encoding.UTF8.GetBytes(body + " " + Sign(body));
    }

    /// <summary>Null for anything unsigned, tampered with or unreadable.</summary>
    public static AllowanceUsage? Decode(byte[] data)
    {
        try
        {
            var text = Encoding.UTF8.GetString(data).Trim();
            int cut = text.LastIndexOf(' ');
            if (cut < 0) return null;
            var body = text[..cut];
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Sign(body)), Encoding.ASCII.GetBytes(text[(cut + 1)..])))
                return null;
            var parts = body.Split(' ');
            var ym = parts[0].Split('-');
            var period = new AllowancePeriod(int.Parse(ym[0], CultureInfo.InvariantCulture), int.Parse(ym[1], CultureInfo.InvariantCulture));
            double seconds = double.Parse(parts[1], CultureInfo.InvariantCulture);
            if (period.Month is < 1 or > 12 || !(seconds >= 0)) return null;
            return new AllowanceUsage(period, seconds);
        }
        catch
        {
            return null;
        }
    }

    static string Sign(string body) => Base64Url.Encode(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(body)));
}
