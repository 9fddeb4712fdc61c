using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SolreDex.Core;

/// <summary>
/// The speaker's settings, kept as JSON. Every change raises PropertyChanged and is saved.
/// </summary>
public sealed class SettingsStore : ObservableObject
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _path;
    Values _v = new();

    /// <summary>What is written to disk; missing fields keep their defaults.</summary>
    sealed record Values
    {
        public bool SlideSync { get; init; } = true;
        public double TextSize { get; init; } = 30;
        public string TextColor { get; init; } = "#FFFFFF";
        public double PanelOpacity { get; init; } = 0.72;
        /// <summary>Scroll speed in pixels a second.</summary>
        public double Speed { get; init; } = 40;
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
        try
        {
            if (File.Exists(path))
                _v = JsonSerializer.Deserialize<Values>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException) { }
    }

    public bool SlideSync { get => _v.SlideSync; set => Change(_v.SlideSync, value, _v with { SlideSync = value }); }
    public double TextSize { get => _v.TextSize; set => Change(_v.TextSize, value, _v with { TextSize = value }); }
    public string TextColor { get => _v.TextColor; set => Change(_v.TextColor, value, _v with { TextColor = value }); }
    public double PanelOpacity { get => _v.PanelOpacity; set => Change(_v.PanelOpacity, value, _v with { PanelOpacity = value }); }
    public double Speed { get => _v.Speed; set => Change(_v.Speed, value, _v with { Speed = value }); }
    public bool VoiceFollow { get => _v.VoiceFollow; set => Change(_v.VoiceFollow, value, _v with { VoiceFollow = value }); }
    public string SpeechLanguage { get => _v.SpeechLanguage; set => Change(_v.SpeechLanguage, value, _v with { SpeechLanguage = value }); }
    public bool HideFromCapture { get => _v.HideFromCapture; set => Change(_v.HideFromCapture, value, _v with { HideFromCapture = value }); }
    public string? LicenseKey { get => _v.LicenseKey; set => Change(_v.LicenseKey, value, _v with { LicenseKey = value }); }
    public string? ActivationToken { get => _v.ActivationToken; set => Change(_v.ActivationToken, value, _v with { ActivationToken = value }); }

    void Change<T>(T old, T value, Values next, [CallerMemberName] string name = null!)
    {
        if (EqualityComparer<T>.Default.Equals(old, value)) return;
        _v = next;
        AtomicFile.Write(_path, JsonSerializer.Serialize(_v, Json));
        Raise(name);
    }
}
