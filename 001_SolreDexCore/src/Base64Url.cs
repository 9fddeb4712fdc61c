namespace SolreDex.Core;

/// <summary>
/// URL-safe base64 without padding.
/// </summary>
public static class Base64Url
{
    public static string Encode(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <returns><c>null</c> when the text is not valid.</returns>
    public static byte[]? Decode(string s)
    {
        string padded = s.Replace('-', '+').Replace('_', '/');
        while (padded.Length % 4 != 0) padded += "=";
        // Characters outside the alphabet, or a length of 1 mod 4, land here and yield null.
        try { return Convert.FromBase64String(padded); }
        catch (FormatException) { return null; }
    }
}
