/*
 * Builds the app's pricing and link settings by starting from built-in defaults and layering JSON
 * files over them, each layer keeping any field it does not mention. Decode reads one JSON object
 * through the typed helpers Int, Number and Str, which treat a missing or null field as absent and
 * throw JsonException on a wrong type. Load swallows those failures per file, so a bad layer
 * leaves the previous result in place. CheckoutLink then turns the resulting checkout address into
 * a link that carries the chosen plan.
 */
using System.Text.Json;

namespace SolreDex.Core;

/// <summary>
/// Policy numbers and links, layered from a bundled copy and an override file.
/// </summary>
public sealed record PolicyConfig
{
    public static PolicyConfig Default { get; } = new();

    public int FreeMinutesPerMonth { get; init; } = 30;

    public int SessionIdleEndSec { get; init; } = 600;

    public ProPrices Prices { get; init; } = new();

    public string CheckoutURL { get; init; } = "https://vendor.example/buy";

    public string ManageSubscriptionURL { get; init; } = "https://vendor.example/manage";

    public string ActivationURL { get; init; } = "https://vendor.example/api/activate";

    /// <summary>
    /// Fields absent from the document keep <paramref name="base"/>'s value; values of the
    /// wrong type are rejected.
    /// </summary>
    public static PolicyConfig Decode(string json, PolicyConfig @base)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("policy must be an object");

        // Fields not present in the JSON stay as in @base because of the `with` copy. A present
        // "prices" object replaces the whole Prices record, and any price missing inside it takes
        // the ProPrices initializer default rather than @base.Prices.
        return @base with
        {
            FreeMinutesPerMonth = Int(root, "freeMinutesPerMonth") ?? @base.FreeMinutesPerMonth,
            SessionIdleEndSec = Int(root, "sessionIdleEndSec") ?? @base.SessionIdleEndSec,
            CheckoutURL = Str(root, "checkoutURL") ?? @base.CheckoutURL,
            ManageSubscriptionURL = Str(root, "manageSubscriptionURL") ?? @base.ManageSubscriptionURL,
            ActivationURL = Str(root, "activationURL") ?? @base.ActivationURL,
            Prices = Present(root, "prices", out JsonElement prices)
                ? ProPrices.Decode(prices)
                : @base.Prices,
        };
    }

    public static PolicyConfig Load(string? bundledPath, string? overridePath)
    {
        // The layer order sets precedence: an override field beats the bundled one, and the
        // bundled one beats Default. A null, empty or nonexistent path leaves the current result
        // unchanged.
        PolicyConfig policy = Default;
        policy = TryLayer(bundledPath, policy);
        policy = TryLayer(overridePath, policy);
        return policy;
    }

    private static PolicyConfig TryLayer(string? path, PolicyConfig @base)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return @base;
        try { return Decode(File.ReadAllText(path), @base); }
        catch { return @base; }   // a broken override never breaks the app
    }

    /// <summary>Present and non-null — JSON's <c>null</c> counts as missing.</summary>
    internal static bool Present(JsonElement root, string name, out JsonElement value) =>
        root.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;

    internal static int? Int(JsonElement root, string name)
    {
        if (!Present(root, name, out JsonElement v)) return null;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt32(out int i)) return i;
            // A number that TryGetInt32 rejects is still accepted if it is integral and within int
            // range, so 30.0 becomes 30. A value of 30.5, or one beyond int range, falls through
            // to the throw.
            if (v.TryGetDouble(out double d) && d == Math.Floor(d) &&
                d >= int.MinValue && d <= int.MaxValue) return (int)d;
        }
        throw new JsonException(name + " must be a whole number");
    }

    internal static double? Number(JsonElement root, string name)
    {
        if (!Present(root, name, out JsonElement v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)) return d;
        throw new JsonException(name + " must be a number");
    }

    private static string? Str(JsonElement root, string name)
    {
        if (!Present(root, name, out JsonElement v)) return null;
        if (v.ValueKind == JsonValueKind.String) return v.GetString();
        throw new JsonException(name + " must be a string");
    }

    public Uri? CheckoutLink(ProPlan plan, string source)
    {
        // Returns null unless CheckoutURL parses as an absolute, non-file URI. For example,
        // "…/buy?ref=a" with Yearly and source "menu" gets the query
        // "ref=a&plan=yearly&from=menu&prices=2".
        if (!Uri.TryCreate(CheckoutURL, UriKind.Absolute, out Uri? uri) || uri.IsFile) return null;
        var builder = new UriBuilder(uri);
        string next = $"plan={Uri.EscapeDataString(plan.RawValue())}" +
                      $"&from={Uri.EscapeDataString(source)}" +
                      $"&prices={ProPrices.List}";
        // UriBuilder.Query returns its text with a leading '?', which is stripped here so the
        // joined query does not contain a doubled '?'.
        string existing = builder.Query.TrimStart('?');
        builder.Query = existing.Length == 0 ? next : existing + "&" + next;
        return builder.Uri;
    }
}

/// <summary>
/// Any ProPlan value other than Monthly or Yearly is spelled "lifetime".
/// </summary>
public static class ProPlanExtensions
{
    /// <summary>The spelling used in checkout links.</summary>
    public static string RawValue(this ProPlan plan) => plan switch
    {
        ProPlan.Monthly => "monthly",
        ProPlan.Yearly => "yearly",
        _ => "lifetime",
    };
}
