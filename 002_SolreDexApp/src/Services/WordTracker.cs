using System.Text.Json;
using System.Threading.Channels;
using SolreDex.Core;
using Vosk;

namespace SolreDex.App.Services;

/// <summary>
/// WORDS script-position tracking: microphone audio drives a Vosk speech
/// recogniser whose recognised words (hypotheses and committed segments) are
/// aligned to the script.
///
/// <para>Threading: <see cref="Push"/> runs on NAudio's audio thread and only
/// converts samples to 16-bit and writes them into a bounded drop-oldest
/// channel. One worker task owns the recogniser, reads the channel and raises
/// <see cref="Position"/> off the UI thread without ever blocking audio.</para>
/// </summary>
public sealed class WordTracker : IDisposable
{
    private readonly SpeechModels _models;
    private readonly object _gate = new();
    private ScriptAligner _aligner = new("");
    private readonly List<string> _heard = new(); // committed recent words (alignment context)
    private bool _resetRecognizer;

    private Channel<(short[] Pcm, int Rate)>? _audio;
    private CancellationTokenSource? _cts;
    private string? _language;

    public event Action<int>? Position;
    public event Action<TrackerStatus, int>? StatusChanged;

    public bool IsRunning => _cts is not null;
    public TrackerStatus Status { get; private set; }
    public string? Language => _language;

    public enum TrackerStatus
    {
        Off,
        Preparing, // waiting for the speech model on this machine
        Downloading,
        Listening,
        Unavailable,
    }

    public WordTracker(SpeechModels models)
    {
        _models = models;
        // -1 silences Vosk's native logging for the whole process.
        Vosk.Vosk.SetLogLevel(-1);
    }

    /// <summary>Installs the script the recogniser is aligned against. Safe while listening:
    /// the next recogniser pass sees fresh context.</summary>
    public void Reset(string script)
    {
        lock (_gate)
        {
            _aligner = new ScriptAligner(script);
            _heard.Clear();
            _resetRecognizer = true;
        }
    }

    /// <summary>Puts the reader back at the top without stopping the microphone — a repeated
    /// run must be followed from its first line, not where the previous pass ended.</summary>
    public void Restart()
    {
        lock (_gate)
        {
            _aligner.Reset();
            _heard.Clear();
            _resetRecognizer = true;
        }
    }

    public void Start(string language)
    {
        // Starting again with the same language while running is a no-op, so the model and
        // recogniser are not rebuilt.
        if (_cts is not null && _language == language) return;
        Stop();
        _language = language;
        _cts = new CancellationTokenSource();
        // 300 chunks at the microphone's typical buffer size is about five seconds of audio.
        _audio = Channel.CreateBounded<(short[] Pcm, int Rate)>(new BoundedChannelOptions(300) // ~5 s
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        var ct = _cts.Token;
        var audio = _audio;
        // The worker gets the channel and token as arguments rather than reading the fields, so a
        // later Stop/Start that replaces them cannot hand an old worker the new channel.
        _ = Task.Run(() => RunAsync(language, audio, ct));
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null;
        _language = null;
        // Completing the writer ends the worker's ReadAllAsync loop even before the cancellation
        // is observed; Push sees the null field and drops audio from then on.
        _audio?.Writer.TryComplete();
        _audio = null;
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
        Status = TrackerStatus.Off;
        StatusChanged?.Invoke(TrackerStatus.Off, 0);
    }

    /// <summary>
    /// Forces a full restart even for the same language, e.g. after Unavailable, which Start alone
    /// would skip while a run is still registered.
    /// </summary>
    public void Retry()
    {
        var language = _language;
        if (language is null) return;
        Stop();
        Start(language);
    }

    private void Report(TrackerStatus status, int percent, CancellationToken ct)
    {
        // Once the run is cancelled, a late status from the old worker must not overwrite the Off
        // that Stop reported.
        if (ct.IsCancellationRequested) return;
        Status = status;
        StatusChanged?.Invoke(status, percent);
    }

    /// <summary>Audio pushed from the microphone delegate (NAudio thread).</summary>
    public void Push(float[] samples, int count, int rate)
    {
        var channel = _audio;
        if (channel is null || count <= 0 || rate <= 0) return;
        var pcm = new short[count];
        for (var i = 0; i < count; i++)
            pcm[i] = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
        // On a full channel the oldest chunk is dropped, so the audio thread never blocks and
        // recognition lags at most the queue length.
        channel.Writer.TryWrite((pcm, rate));
    }

    private async Task RunAsync(string language, Channel<(short[] Pcm, int Rate)> audio, CancellationToken ct)
    {
        Report(TrackerStatus.Preparing, 0, ct);
        string? modelPath;
        try
        {
            modelPath = await _models.EnsureAsync(language, percent =>
                Report(TrackerStatus.Downloading, percent, ct), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLog.Write($"WORDS model for {language} unavailable: {ex.Message}");
            Report(TrackerStatus.Unavailable, 0, ct);
            return;
        }
        // A null path from EnsureAsync means no model for this language, reported the same as a
        // failed download.
        if (modelPath is null || ct.IsCancellationRequested)
        {
            Report(TrackerStatus.Unavailable, 0, ct);
            return;
        }

        Model model;
        try { model = new Model(modelPath); }
        catch (Exception ex)
        {
            AppLog.Write($"WORDS model failed to load: {ex.Message}");
            Report(TrackerStatus.Unavailable, 0, ct);
            return;
        }
        // Stop may have come during model loading; the model is released here since the finally
        // below is not yet reached.
        if (ct.IsCancellationRequested) { model.Dispose(); return; }

        AppLog.Write($"WORDS listening ({language}, {Path.GetFileName(modelPath)})");
        Report(TrackerStatus.Listening, 0, ct);

        VoskRecognizer? recognizer = null;
        var rate = 0;
        var partial = Array.Empty<string>();
        var lastPartialPoll = 0L;
        var lastReported = -1;
        try
        {
            await foreach (var (pcm, chunkRate) in audio.Reader.ReadAllAsync(ct))
            {
                bool reset;
                lock (_gate)
                {
                    // Read and clear under the lock so a Reset or Restart that lands mid-loop is
                    // applied exactly once, on the next chunk.
                    reset = _resetRecognizer;
                    _resetRecognizer = false;
                }
                // A change of sample rate needs a new recogniser because VoskRecognizer is built
                // for one rate; the new one also starts with no partial hypothesis.
                if (recognizer is null || chunkRate != rate)
                {
                    recognizer?.Dispose();
                    recognizer = new VoskRecognizer(model, chunkRate);
                    rate = chunkRate;
                    partial = Array.Empty<string>();
                    lastReported = -1;
                }
                else if (reset)
                {
                    recognizer.Reset();
                    partial = Array.Empty<string>();
                    lastReported = -1;
                }

                bool changed;
                if (recognizer.AcceptWaveform(pcm, pcm.Length))
                {
                    var committed = Words(recognizer.Result(), "text");
                    lock (_gate)
                    {
                        _heard.AddRange(committed);
                        // Caps the committed history at 80 words, dropping the oldest, so memory
                        // and alignment cost stay bounded during long reads.
                        if (_heard.Count > 80) _heard.RemoveRange(0, _heard.Count - 80);
                    }
                    partial = Array.Empty<string>();
                    changed = true;
                }
                else if (Environment.TickCount64 - lastPartialPoll >= 100)
                {
                    // Partials only every 100 ms: enough words per second to align
                    // on, without tokenising dozens of hypothesis objects a second.
                    lastPartialPoll = Environment.TickCount64;
                    partial = Words(recognizer.PartialResult(), "partial");
                    changed = true;
                }
                else
                {
                    changed = false;
                }
                if (!changed) continue;

                int? position;
                lock (_gate)
                {
                    // Alignment context is at most the last 40 committed words plus the current
                    // partial; _heard itself keeps 80.
                    var context = _heard.Skip(Math.Max(0, _heard.Count - 40)).Concat(partial).ToList();
                    position = _aligner.Align(context);
                }
                // Only changed positions are raised, and never after cancellation, so listeners
                // see no stale updates from a stopped worker.
                if (position is { } p && p != lastReported && !ct.IsCancellationRequested)
                {
                    lastReported = p;
                    Position?.Invoke(p);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Write($"WORDS stopped: {ex.Message}");
        }
        finally
        {
            recognizer?.Dispose();
            model.Dispose();
        }
    }

    /// <summary>Pulls the words out of a Vosk result object (<c>{"text": "…"}</c> or
    /// <c>{"partial": "…"}</c>); a malformed result yields no words.</summary>
    private static string[] Words(string json, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(key, out var el)
                ? (el.GetString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    public void Dispose() => Stop();
}
