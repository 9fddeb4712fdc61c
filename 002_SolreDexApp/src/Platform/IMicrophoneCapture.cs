namespace SolreDex.App.Platform;

/// <summary>
/// Microphone capture with a raw float PCM tap, so speech adapters stay off platform
/// concretions.
/// </summary>
public interface IMicrophoneCapture : IDisposable
{
    /// <summary>Raw mic frames at <see cref="SampleRate"/> — mono float PCM.</summary>
    event Action<float[], int>? Samples;

    /// <summary>
    /// Rate of the frames raised by Samples; consumers read it rather than assuming one.
    /// </summary>
    int SampleRate { get; }

    bool Start();

    void Stop();

    bool IsCapturing { get; }
}
