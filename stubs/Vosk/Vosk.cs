// Stand-in for the Vosk speech recogniser's .NET binding, which no package registry here
// serves. It offers only the members WordTracker calls and hands the recognition itself to
// Debian's pocketsphinx (libpocketsphinx3 with the pocketsphinx-en-us model) through P/Invoke.
// Only English has a model here; a model folder is accepted when it holds am/final.mdl.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vosk;

public static class Vosk
{
    /// <summary>Below zero, the recogniser writes no log.</summary>
    internal static int LogLevel { get; private set; }

    public static void SetLogLevel(int level) => LogLevel = level;
}

/// <summary>A speech model on disk.</summary>
public sealed class Model : IDisposable
{
    /// <summary>Debian's US English acoustic model, language model and dictionary.</summary>
    internal const string Root = "/usr/share/pocketsphinx/model/en-us";

    internal string Folder { get; }

    public Model(string path)
    {
        if (!File.Exists(Path.Combine(path, "am", "final.mdl")) && !File.Exists(Path.Combine(path, "final.mdl")))
            throw new IOException($"No speech model in {path}");
        if (!Directory.Exists(Path.Combine(Root, "en-us")))
            throw new IOException($"pocketsphinx-en-us is not installed ({Root})");
        Folder = path;
    }

    public void Dispose() { }
}

/// <summary>
/// Takes 16-bit mono audio and gives what was said: a final result at the end of each
/// utterance (speech followed by silence), and a partial one while it is going.
/// </summary>
public sealed class VoskRecognizer : IDisposable
{
    const int ModelRate = 16000;

    readonly float _rate;
    IntPtr _decoder;
    bool _inSpeech;
    string _final = "";

    public VoskRecognizer(Model model, float sampleRate)
    {
        _rate = sampleRate;
        string[] args =
        [
            "-hmm", Path.Combine(Model.Root, "en-us"),
            "-lm", Path.Combine(Model.Root, "en-us.lm.bin"),
            "-dict", Path.Combine(Model.Root, "cmudict-en-us.dict"),
            "-samprate", ModelRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-logfn", Vosk.LogLevel < 0 ? "/dev/null" : Path.Combine(Path.GetTempPath(), "solredex-pocketsphinx.log"),
        ];
        var argv = args.Select(Marshal.StringToHGlobalAnsi).ToArray();
        try
        {
            var config = Native.cmd_ln_parse_r(IntPtr.Zero, Native.ps_args(), argv.Length, argv, 1);
            if (config == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx rejected its settings");
            _decoder = Native.ps_init(config);
            if (_decoder == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx could not load the model");
        }
        finally
        {
            foreach (var p in argv) Marshal.FreeHGlobal(p);
        }
        Native.ps_start_utt(_decoder);
    }

    /// <returns>True when an utterance just ended; <see cref="Result"/> then holds it.</returns>
    public bool AcceptWaveform(short[] data, int len)
    {
        var pcm = Resample(data, len);
        Native.ps_process_raw(_decoder, pcm, (nuint)pcm.Length, 0, 0);
        bool speaking = Native.ps_get_in_speech(_decoder) != 0;
        bool ended = _inSpeech && !speaking;
        _inSpeech = speaking;
        if (!ended) return false;
        Native.ps_end_utt(_decoder);
        _final = Hypothesis();
        Native.ps_start_utt(_decoder);
        return true;
    }

    public string Result() => JsonSerializer.Serialize(new Dictionary<string, string> { ["text"] = _final });

    public string PartialResult() => JsonSerializer.Serialize(new Dictionary<string, string> { ["partial"] = Hypothesis() });

    /// <summary>Drops the utterance in progress.</summary>
    public void Reset()
    {
        Native.ps_end_utt(_decoder);
        Native.ps_start_utt(_decoder);
        _inSpeech = false;
        _final = "";
    }

    public void Dispose()
    {
        if (_decoder == IntPtr.Zero) return;
        Native.ps_end_utt(_decoder);
        Native.ps_free(_decoder);
        _decoder = IntPtr.Zero;
    }

    string Hypothesis() => Marshal.PtrToStringAnsi(Native.ps_get_hyp(_decoder, out _)) ?? "";

    /// <summary>The model hears 16 kHz; other rates are interpolated to it.</summary>
    short[] Resample(short[] data, int len)
    {
        if ((int)_rate == ModelRate) return data.AsSpan(0, len).ToArray();
        int n = (int)((long)len * ModelRate / _rate);
        var output = new short[n];
        for (int i = 0; i < n; i++)
        {
            double x = i * _rate / ModelRate;
            int a = Math.Min((int)x, len - 1), b = Math.Min(a + 1, len - 1);
            output[i] = (short)(data[a] + (data[b] - data[a]) * (x - (int)x));
        }
        return output;
    }

    static class Native
    {
        [DllImport("libsphinxbase.so.3")]
        public static extern IntPtr cmd_ln_parse_r(IntPtr inout, IntPtr definitions, int argc, IntPtr[] argv, int strict);

        [DllImport("libpocketsphinx.so.3")] public static extern IntPtr ps_args();
        [DllImport("libpocketsphinx.so.3")] public static extern IntPtr ps_init(IntPtr config);
        [DllImport("libpocketsphinx.so.3")] public static extern int ps_start_utt(IntPtr decoder);
        [DllImport("libpocketsphinx.so.3")] public static extern int ps_process_raw(IntPtr decoder, short[] data, nuint samples, int noSearch, int fullUtterance);
        [DllImport("libpocketsphinx.so.3")] public static extern byte ps_get_in_speech(IntPtr decoder);
        [DllImport("libpocketsphinx.so.3")] public static extern IntPtr ps_get_hyp(IntPtr decoder, out int bestScore);
        [DllImport("libpocketsphinx.so.3")] public static extern int ps_end_utt(IntPtr decoder);
        [DllImport("libpocketsphinx.so.3")] public static extern int ps_free(IntPtr decoder);
    }
}
