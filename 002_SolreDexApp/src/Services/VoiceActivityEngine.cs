using Avalonia.Threading;
using SolreDex.App.Platform;
using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>
/// Opens the microphone when the prompter needs it (MicDemand), reopens one that went silent
/// (MicWatchdog), measures the level for the meter, tells whether the speaker is talking,
/// and feeds the word tracker while listening.
/// </summary>
public sealed class VoiceActivityEngine : ObservableObject, IDisposable
{
    /// <summary>A frame louder than this (RMS) is speech.</summary>
    public const double TalkThreshold = 0.02;

    /// <summary>How long talking lasts after the last loud frame, so the text doesn't stutter between words.</summary>
    public const double TalkHold = 0.6;

    readonly SettingsStore _settings;
    readonly IMicrophoneCapture _mic;
    readonly WordTracker _words;
    readonly DeckController _deck;
    readonly MicWatchdog _watchdog = new();
    readonly object _gate = new();
    readonly DispatcherTimer _watch, _linger;
    double _level, _lastLoud = double.NegativeInfinity;
    MicDemand.Need _need;

    public VoiceActivityEngine(SettingsStore settings, IMicrophoneCapture mic, WordTracker words, DeckController deck)
    {
        _settings = settings;
        _mic = mic;
        _words = words;
        _deck = deck;
        Demand.VoiceFollow = settings.VoiceFollow;
        _watch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _watch.Tick += (_, _) => Watch(ScrollEngine.Now);
        _linger = new DispatcherTimer();
        _linger.Tick += (_, _) => { _linger.Stop(); Refresh(ScrollEngine.Now); };
        mic.Samples += OnSamples;
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsStore.VoiceFollow)) { Demand.VoiceFollow = settings.VoiceFollow; Refresh(ScrollEngine.Now); }
            else if (e.PropertyName == nameof(SettingsStore.SpeechLanguage) && _need == MicDemand.Need.Listen) StartWords();
        };
        deck.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DeckController.PromptText)) _words.Reset(deck.PromptText);
        };
        _words.Reset(deck.PromptText);
    }

    public MicDemand Demand { get; } = new();

    /// <summary>0–1, for the level meter.</summary>
    public double Level { get => _level; private set => Set(ref _level, value); }

    /// <summary>The speaker talked within the last <see cref="TalkHold"/> seconds.</summary>
    public bool Talking
    {
        get { lock (_gate) return ScrollEngine.Now - _lastLoud <= TalkHold; }
    }

    public MicDemand.Need Need => _need;

    public bool PrompterVisible { set { Demand.PrompterVisible = value; Refresh(ScrollEngine.Now); } }

    public bool SettingsOpen { set { Demand.SettingsOpen = value; Refresh(ScrollEngine.Now); } }

    public void SetPlaying(bool playing)
    {
        var now = ScrollEngine.Now;
        Demand.SetPlaying(playing, now);
        Refresh(now);
    }

    /// <summary>Opens or closes the capture as the demand says at <paramref name="now"/>.</summary>
    public void Refresh(double now)
    {
        var need = Demand.NeedAt(now);
        if (need != MicDemand.Need.Off && !_mic.IsCapturing)
        {
            if (_mic.Start()) { lock (_gate) _watchdog.Opened(now); _watch.Start(); }
            else AppLog.Write("SolreDex VOICE no microphone");
        }
        else if (need == MicDemand.Need.Off && _mic.IsCapturing)
        {
            _mic.Stop();
            _watch.Stop();
            Level = 0;
        }
        if (need == MicDemand.Need.Listen && _need != MicDemand.Need.Listen) StartWords();
        else if (need != MicDemand.Need.Listen && _need == MicDemand.Need.Listen) _words.Stop();
        if (Set(ref _need, need, nameof(Need))) AppLog.Write("SolreDex VOICE {0}", need);

        // The linger after a stop ends by itself: look again when it does.
        _linger.Stop();
        if (Demand.NextChange(now) is { } at)
        {
            _linger.Interval = TimeSpan.FromSeconds(Math.Max(0.05, at - now + 0.01));
            _linger.Start();
        }
    }

    /// <summary>Reopens a capture that has gone silent, backing off while it stays so.</summary>
    public void Watch(double now)
    {
        bool reopen;
        lock (_gate) reopen = _need != MicDemand.Need.Off && _watchdog.ShouldReopen(now, _mic.IsCapturing);
        if (!reopen) return;
        AppLog.Write("SolreDex VOICE microphone silent, reopening");
        _mic.Stop();
        if (_mic.Start()) lock (_gate) _watchdog.Opened(now);
    }

    void StartWords()
    {
        var (language, source) = SpeechModels.Pick(_settings.SpeechLanguage, _deck.PromptText);
        AppLog.Write("SolreDex VOICE words in {0} ({1})", language.Code, source);
        _words.Start(language.Code);
    }

    /// <summary>On the audio thread.</summary>
    void OnSamples(float[] samples, int count)
    {
        double sum = 0, peak = 0;
        for (int i = 0; i < count; i++)
        {
            sum += samples[i] * samples[i];
            peak = Math.Max(peak, Math.Abs(samples[i]));
        }
        double rms = count > 0 ? Math.Sqrt(sum / count) : 0;
        var now = ScrollEngine.Now;
        lock (_gate)
        {
            // A real microphone is never exactly zero; digital silence is a dead capture.
            if (peak > 0) _watchdog.Heard(now);
            if (rms >= TalkThreshold) _lastLoud = now;
        }
        if (_need == MicDemand.Need.Listen) _words.Push(samples, count, _mic.SampleRate);
        Dispatcher.UIThread.Post(() => Level = _mic.IsCapturing ? Math.Min(1, rms * 8) : 0);
    }

    public void Dispose()
    {
        _mic.Samples -= OnSamples;
        _mic.Dispose();
        _words.Dispose();
    }
}
