using System.Globalization;
using System.Text.Json;

namespace SolreDex.Core;

/// <summary>
/// What a Pro copy costs, and how to show it.
/// </summary>
public sealed record ProPrices
{
    /// <summary>Sent as <c>prices</c> in checkout links.</summary>
    public const int List = 2;

    public double Monthly { get; init; } = 7.99;
    public double FirstMonth { get; init; } = 0.99;
    public double Yearly { get; init; } = 29.99;
    public double Lifetime { get; init; } = 49.00;

    /// <exception cref="JsonException">Not an object, or a price that is not a number.</exception>
    internal static ProPrices Decode(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new JsonException("prices must be an object");

        // Missing price fields fall back to the built-in defaults, not to any earlier layer's
        // prices.
        ProPrices @base = new();
        return new ProPrices
        {
            Monthly = PolicyConfig.Number(element, "monthly") ?? @base.Monthly,
            FirstMonth = PolicyConfig.Number(element, "firstMonth") ?? @base.FirstMonth,
            Yearly = PolicyConfig.Number(element, "yearly") ?? @base.Yearly,
            Lifetime = PolicyConfig.Number(element, "lifetime") ?? @base.Lifetime,
        };
    }

    /// <summary><c>$49</c>, <c>$7.99</c> — whole dollars carry no cents, everything else does.</summary>
    public static string Format(double usd)
    {
        // Rounding to whole cents first avoids float noise: 7.985 becomes 799 cents, shown as
        // $7.99, and 49.0 becomes $49.
        long cents = (long)Math.Round(usd * 100, MidpointRounding.AwayFromZero);
        return cents % 100 == 0
            ? string.Create(CultureInfo.InvariantCulture, $"${cents / 100}")
            : string.Create(CultureInfo.InvariantCulture, $"${cents / 100}.{cents % 100:D2}");
    }

    public double Price(ProPlan plan) => plan switch
    {
        ProPlan.Monthly => Monthly,
        ProPlan.Yearly => Yearly,
        _ => Lifetime,
    };

    /// <summary>
    /// 68 for the defaults: a year costs 68% less than twelve monthly payments. Zero when
    /// monthly is not positive — dividing by a non-positive number says nothing about savings.
    /// </summary>
    public int YearlySavingsPercent =>
        !(Monthly > 0) ? 0 : (int)Math.Floor((1 - Yearly / (Monthly * 12)) * 100);

    public string Summary =>
        $"{Format(Monthly)} a month, {Format(Yearly)} a year, or {Format(Lifetime)} once";
}
