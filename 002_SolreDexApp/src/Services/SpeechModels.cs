namespace SolreDex.App.Services;

using SolreDex.Core;
using System.Security.Cryptography;
using System.IO.Compression;

/// <summary>
/// One speech language: the Vosk model to run, its download size and
/// checksum, and whether it ships with the app.
/// </summary>
public sealed record SpeechLanguage(
    string Code,
    string Name,
    string Model,
    long Bytes,
    string Sha256,
    bool Bundled)
{
    /// <summary>
    /// Decimal megabytes, rounded to whole numbers: 41,205,931 bytes shows as "41 MB".
    /// </summary>
    public string SizeText => $"{Bytes / 1_000_000.0:F0} MB";
}

/// <summary>
/// Where the engine's models live and how a script picks one. Models that
/// do not ship with the app are downloaded on demand and verified against
/// their SHA-256 before use. One Vosk model speaks exactly one language.
/// </summary>
public sealed class SpeechModels
{
    public const string DownloadBase = "https://downloads.example/windows/models/";

    /// <summary>
    /// The speakable languages and their model archives. Those marked
    /// Bundled ship with the app; the others are fetched when needed.
    /// </summary>
    public static readonly IReadOnlyList<SpeechLanguage> All =
    [
        new("en", "English", "vosk-model-small-en-us-0.15", 41_205_931, "30f26242c4eb449f948e42cb302dd7a686cb29a3423a8367f99ff41780942498", true),
        new("es", "Español (Spanish)", "vosk-model-small-es-0.42", 39_817_833, "09b239888f633ef2f0b4e09736e3d9936acfd810bc65d53fad45261762c6511f", true),
        new("fr", "Français (French)", "vosk-model-small-fr-0.22", 42_233_323, "cabf6180e177eb9b3a9a9d43a437bd5e549f3a7d09525e5d69a3fed787be12ad", true),
        new("de", "Deutsch (German)", "vosk-model-small-de-0.15", 46_499_967, "b7e53c90b1f0a38456f4cd62b366ecd58803cd97cd42b06438e2c131713d5e43", true),
        new("zh", "中文 (Chinese)", "vosk-model-small-cn-0.22", 43_898_754, "3af8b0e7e0f835ae9d414ce5df580237a3cfb08d586c9fbbb0f7ff29ad5b14ba", false),
        new("nl", "Nederlands (Dutch)", "vosk-model-small-nl-0.22", 40_441_176, "039811c3b829de64e4f123a9f684a53784005b212a346ac0b899dc7efce2ed0a", false),
        new("it", "Italiano (Italian)", "vosk-model-small-it-0.22", 49_665_141, "9ec65e75861d1c6c2e457cccd932705340dcdf233f5b239f00733b4de0bf3267", false),
        new("ja", "日本語 (Japanese)", "vosk-model-small-ja-0.22", 49_704_573, "efa092d280153a77615e9e0c7d7283e93e600de3d19d3bec686c57ef19d52eac", false),
        new("pt", "Português (Portuguese)", "vosk-model-small-pt-0.3", 32_453_112, "6e1ce909032e1afa7a88e68a3d628ecafff302bdf195befab308826c395e93b7", false),
        new("ru", "Русский (Russian)", "vosk-model-small-ru-0.22", 46_236_750, "961d5ff98a17f4aa6de69864d0aa71fa5bac682301d2b5d17a3f24c5c99a46d4", false),
        new("tr", "Türkçe (Turkish)", "vosk-model-small-tr-0.3", 36_855_784, "8c8d07cec1bce31add14967c16891c84152cdf76d391e33c08278119b9ea96e5", false),
    ];

    /// <summary>
    /// One shared client serves every download. The long timeout covers reading the whole archive
    /// over a slow connection.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    public static SpeechLanguage? Find(string code)
        => All.FirstOrDefault(l => l.Code == code);

    public enum Source { Chosen, Script, Windows }

    private readonly string _bundledDir = Path.Combine(AppContext.BaseDirectory, "models");
    private readonly string _downloadDir;

    public SpeechModels(string downloadDir) => _downloadDir = downloadDir;

    // The detected language is remembered for as long as the script text
    // has not changed, so repeated calls skip the detection.
    static string? _lastScript, _lastDetected;

    /// <summary>
    /// The chosen language wins. Otherwise the script's language is
    /// detected, falling back to the machine's language.
    /// </summary>
    public static (SpeechLanguage Language, Source Source) Pick(string chosen, string scriptText)
    {
        var c = Find(chosen);
        if (c is not null) return (c, Source.Chosen);
        // Ordinal comparison means any edit to the script, even a change of case, triggers
        // detection again.
        if (!string.Equals(scriptText, _lastScript, StringComparison.Ordinal))
        {
            _lastScript = scriptText;
            _lastDetected = ScriptLanguage.Detect(scriptText, All.Select(l => l.Code).ToList());
        }
        // An unrecognised or null detection result leads to the machine's language, and that
        // result is also remembered for unchanged text.
        var l = Find(_lastDetected!);
        // DefaultCode only ever returns a code from All, so this Find cannot return null.
        if (l is null) return (Find(DefaultCode())!, Source.Windows);
        return (l, Source.Script);
    }

    /// <summary>
    /// The language closest to the machine's own UI culture, or English.
    /// </summary>
    public static string DefaultCode()
    {
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        // Culture names such as "en-NZ" never match the two-letter codes in All, so in practice
        // only an invariant or neutral culture is found here.
        var exact = Find(culture.Name.ToLowerInvariant());
        if (exact is not null) return exact.Code;
        // "en-NZ" should answer to "en", and "pt-BR" to "pt".
        var bare = Find(culture.TwoLetterISOLanguageName);
        return bare?.Code ?? "en";
    }

    /// <summary>The model's folder once it is on disk — bundled, or downloaded.</summary>
    public string? PathFor(string code)
    {
        var l = Find(code);
        if (l is null) return null;
        // A model counts as present when its final.mdl sits either under
        // `am/` or directly in the model folder.
        foreach (var dir in new[] { Path.Combine(_bundledDir, l.Model), Path.Combine(_downloadDir, l.Model) })
            if (File.Exists(Path.Combine(dir, "am", "final.mdl"))
                || File.Exists(Path.Combine(dir, "final.mdl")))
                return dir;
        return null;
    }

    public bool IsReady(string code) => PathFor(code) is not null;

    /// <summary>
    /// Returns the model's folder, downloading, verifying and extracting it
    /// first when it is not yet on disk. Null for an unknown language.
    /// </summary>
    public async Task<string?> EnsureAsync(string code, Action<int>? progress,
        CancellationToken ct)
    {
        // A model already on disk, whether bundled or downloaded, is returned with no network
        // access.
        if (PathFor(code) is { } here) return here;
        var lang = Find(code);
        if (lang is null) return null;
        Directory.CreateDirectory(_downloadDir);
        var part = Path.Combine(_downloadDir, lang.Model + ".zip.part");
        // Extracted into its own staging folder, then moved into `_downloadDir`.
        var staging = Path.Combine(_downloadDir, lang.Model + ".unpacking");
        try
        {
            using (var response = await Http.GetAsync(DownloadBase + lang.Model + ".zip",
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, the size listed for the language serves as the
                // progress total.
                var total = response.Content.Headers.ContentLength ?? lang.Bytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using (var file = File.Create(part))
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920];
                    long read = 0;
                    int last = -1, n;
                    while ((n = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, n), ct);
                        sha.AppendData(buffer, 0, n);
                        read += n;
                        // Progress is a whole percentage capped at 100, since the archive can run
                        // longer than the reported length. Max(1, total) keeps a zero
                        // Content-Length from dividing by zero. For example, 20,602,965 of
                        // 41,205,931 bytes read gives 50.
                        var pct = (int)Math.Min(100, read * 100 / Math.Max(1, total));
                        // The callback fires only when the percentage changes, at most about 101
                        // times per download rather than once per 80 KB buffer.
                        if (pct != last) progress?.Invoke(last = pct);
                    }
                    // The hash is taken over the bytes as they were written, so the archive is
                    // never read twice. Convert.ToHexString gives uppercase, and the listed hashes
                    // are lowercase.
                    if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != lang.Sha256)
                        throw new InvalidDataException($"{lang.Model}.zip failed its checksum");
                }
            }
            // A staging folder left by an interrupted run would make extraction clash with old
            // files.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(part, staging);
            // Falls back to the archive's single top folder when it is not
            // named after the model.
            var inner = Path.Combine(staging, lang.Model);
            // Single() throws unless the archive has exactly one top folder, so an archive of any
            // other layout fails here instead of being moved into place half-understood.
            if (!Directory.Exists(inner)) inner = Directory.GetDirectories(staging).Single();
            var dest = Path.Combine(_downloadDir, lang.Model);
            // A leftover folder from an earlier, incomplete install would make Directory.Move
            // fail, so it is cleared first.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(inner, dest);
            // The folder is checked again after the move, so an archive without final.mdl counts
            // as a failure, not a ready model.
            return PathFor(code) ?? throw new InvalidDataException($"{lang.Model} is incomplete");
        }
        finally
        {
            // The archive is not needed once it is extracted, and a cancelled
            // or failed download would otherwise leave a .zip.part behind.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }
}
