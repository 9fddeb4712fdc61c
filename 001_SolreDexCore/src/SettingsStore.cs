/*
 * Keeps the speaker's settings in one immutable Values record. The constructor loads the record
 * from a JSON file once, and every change rewrites the whole file. Each property setter builds the
 * next record with a with-expression and passes it to Change. Change ignores assignments that
 * change nothing; otherwise it swaps in the new record, writes the file and raises the change
 * notification.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SolreDex.Core;

/// <summary>
/// The speaker's settings, kept as JSON. Every change raises PropertyChanged and is saved.
/// </summary>
public sealed class SettingsStore : ObservableObject
{
    /// <summary>
    /// One shared options instance is used for both reading and writing. Indented output keeps the
    /// saved file readable by hand.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _path;
    /// <summary>
    /// Starts as all defaults. It stays that way when the file is absent, holds invalid JSON, or
    /// holds the JSON literal null.
    /// </summary>
    Values _values = new();

    /// <summary>What is written to disk; missing fields keep their defaults.</summary>
    sealed record Values
    {
        public bool SlideSync { get; init; } = true;
        public double TextSize { get; init; } = 30;
        public string TextColor { get; init; } = "#FFFFFF";
        public double PanelOpacity { get; init; } = 0.72;
        /// <summary>Scroll speed in pixels a second.</summary>
        public double Speed { get; init; } = 40;
        /// <summary>
        /// There is no initializer, so voice follow is off unless the file turns it on.
        /// </summary>
        public bool VoiceFollow { get; init; }
        /// <summary>A language code, or empty for automatic.</summary>
        public string SpeechLanguage { get; init; } = "";
        public bool HideFromCapture { get; init; } = true;
        public string? LicenseKey { get; init; }
        public string? ActivationToken { get; init; }
    }

    public SettingsStore(string path)
    {
        _path = path;
        // Only JsonException is caught, which leaves the defaults in place. An I/O or access error
        // while reading still escapes the constructor.
        try
        {
            if (File.Exists(path))
                _values = JsonSerializer.Deserialize<Values>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Each setter passes the old value, the new value and the next record it has already built.
    /// That record is created even when Change then discards it as unchanged.
    /// </summary>
    public bool SlideSync { get => _values.SlideSync; set => Change(_values.SlideSync, value, _values with { SlideSync = value }); }
    public double TextSize { get => _values.TextSize; set => Change(_values.TextSize, value, _values with { TextSize = value }); }
    public string TextColor { get => _values.TextColor; set => Change(_values.TextColor, value, _values with { TextColor = value }); }
    public double PanelOpacity { get => _values.PanelOpacity; set => Change(_values.PanelOpacity, value, _values with { PanelOpacity = value }); }
    public double Speed { get => _values.Speed; set => Change(_values.Speed, value, _values with { Speed = value }); }
    public bool VoiceFollow { get => _values.VoiceFollow; set => Change(_values.VoiceFollow, value, _values with { VoiceFollow = value }); }
    public string SpeechLanguage { get => _values.SpeechLanguage; set => Change(_values.SpeechLanguage, value, _values with { SpeechLanguage = value }); }
    public bool HideFromCapture { get => _values.HideFromCapture; set => Change(_values.HideFromCapture, value, _values with { HideFromCapture = value }); }
    public string? LicenseKey { get => _values.LicenseKey; set => Change(_values.LicenseKey, value, _values with { LicenseKey = value }); }
    public string? ActivationToken { get => _values.ActivationToken; set => Change(_values.ActivationToken, value, _values with { ActivationToken = value }); }

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so the notification always
    /// names the property that was just set.
    /// </summary>
    void Change<T>(T old, T value, Values next, [CallerMemberName] string name = null!)
    {
        // Uses default equality: ordinal for strings and exact for doubles. Setting TextSize to 30
        // again is ignored, but setting it to 30.0001 rewrites the file.
        if (EqualityComparer<T>.Default.Equals(old, value)) return;
        _values = next;
        // The file is written before listeners are told, so a handler that reads the file sees the
        // new values.
        AtomicFile.Write(_path, JsonSerializer.Serialize(_values, Json));
        Raise(name);
    }
}
