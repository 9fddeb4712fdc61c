namespace SolreDex.Core;

/// <summary>
/// A license link is <c>solredex://activate?key=...</c>.
/// </summary>
public static class LicenseUrl
{
    public const string Scheme = "solredex";

    /// <summary>
    /// The <c>key</c> value of a license link; <c>null</c> unless <paramref name="url"/>
    /// is one. The host must be <c>activate</c> and the key is whatever the query string
    /// says — nothing else is trusted.
    /// </summary>
    public static string? KeyFrom(string url)
    {
        // The trim lets a link pasted with surrounding whitespace or a trailing newline still
        // parse.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)) return null;
        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (!uri.Host.Equals("activate", StringComparison.OrdinalIgnoreCase)) return null;
        return Pairs(uri.Query);
    }

    private static string? Pairs(string component)
    {
        const string name = "key";
        foreach (string pair in component.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equal = pair.IndexOf('=');
            string key = equal < 0 ? pair : pair[..equal];
            // Only the first pair named exactly "key" (case-sensitive) is used; later duplicates
            // are ignored.
            if (!key.Equals(name, StringComparison.Ordinal)) continue;

            // A plus in a query means a space, so it is turned into one before unescaping; a
            // literal plus must arrive as %2B.
            string value = equal < 0 ? "" : pair[(equal + 1)..].Replace('+', ' ');
            string unescaped = Uri.UnescapeDataString(value).Trim();
            // A key that is empty or only whitespace after unescaping counts as no key at all.
            return unescaped.Length == 0 ? null : unescaped;
        }

        return null;
    }
}
