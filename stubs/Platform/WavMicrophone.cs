// Stand-in for the sound card's microphone capture. It plays the WAV file named by
// SOLREDEX_MIC_WAV (16-bit PCM, any rate, mono or stereo) as live mono float samples, at the
// pace of real time, in 100 ms frames; after the file it delivers digital silence, as a dead
// microphone does. With no file named, Start returns false: there is no microphone.
namespace SolreDex.App.Platform;

public sealed class WavMicrophone : IMicrophoneCapture
{
    readonly string? _path;
    CancellationTokenSource? _run;

    public WavMicrophone(string? path) => _path = string.IsNullOrEmpty(path) ? null : path;

    public event Action<float[], int>? Samples;

    public int SampleRate { get; private set; } = 16000;

    public bool IsCapturing => _run is not null;

    public bool Start()
    {
        if (_run is not null) return true;
        if (_path is null || !File.Exists(_path)) return false;
        float[] audio;
        try { audio = Read(_path); }
        catch (Exception ex)
        {
            AppLog.Write("SolreDex MIC can't read {0}: {1}", _path, ex.Message);
            return false;
        }
        var run = _run = new CancellationTokenSource();
        new Thread(() => Play(audio, run.Token)) { IsBackground = true, Name = "SolreDex.Microphone" }.Start();
        return true;
    }

    public void Stop()
    {
        _run?.Cancel();
        _run = null;
    }

    public void Dispose() => Stop();

    void Play(float[] audio, CancellationToken stop)
    {
        int frame = SampleRate / 10;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long sent = 0; !stop.IsCancellationRequested; sent += frame)
        {
            var chunk = new float[frame];
            if (sent < audio.Length) Array.Copy(audio, sent, chunk, 0, Math.Min(frame, audio.Length - sent));
            Samples?.Invoke(chunk, frame);
            var due = TimeSpan.FromSeconds((sent + frame) / (double)SampleRate) - clock.Elapsed;
            if (due > TimeSpan.Zero) stop.WaitHandle.WaitOne(due);
        }
    }

    /// <summary>The file's samples, channels averaged, as floats in [-1, 1].</summary>
    float[] Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV file");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAV file");
        int channels = 1, bits = 16;
        while (true)
        {
            var id = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            if (id == "fmt ")
            {
                var fmt = reader.ReadBytes(size);
                channels = BitConverter.ToInt16(fmt, 2);
                SampleRate = BitConverter.ToInt32(fmt, 4);
                bits = BitConverter.ToInt16(fmt, 14);
            }
            else if (id == "data")
            {
                if (bits != 16) throw new InvalidDataException("only 16-bit PCM is read");
                // Streamed WAVs (espeak-ng to a pipe) leave the size unset.
                var data = reader.ReadBytes(size is <= 0 or int.MaxValue ? int.MaxValue : size);
                var samples = new float[data.Length / 2 / channels];
                for (int i = 0; i < samples.Length; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(data, (i * channels + c) * 2);
                    samples[i] = sum / channels / 32768f;
                }
                return samples;
            }
            else reader.ReadBytes(size);
        }
    }
}
