/*
 * Checks voice following at two levels. The first feeds speech synthesized with espeak-ng, which
 * must be installed, through a WavMicrophone into a WordTracker and waits for positions to reach a
 * word partway through. The second drives MicDemand with a fake microphone through meter, listen,
 * linger and off states. It also checks the silence watchdog that reopens the capture.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using SolreDex.App.Platform;
using SolreDex.App.Services;
using SolreDex.Core;

namespace SolreDex.Tests.App;

public class VoiceTests
{
    const string Script = "Thank you all for coming tonight. We look back on a remarkable year for the whole team. " +
        "Next we talk about the plans for the new year. Thank you and good night.";

    [Fact]
    public async Task SpokenWordsMoveThePositionForwardThroughTheScript()
    {
        var dir = Directory.CreateTempSubdirectory("solredex-voice").FullName;
        var wav = Path.Combine(dir, "speech.wav");
        // espeak-ng writes the script to a WAV file at 120 words per minute in US English.
        using (var espeak = Process.Start("espeak-ng", ["-v", "en-us", "-s", "120", "-w", wav, Script])) espeak.WaitForExit();

        using var tracker = new WordTracker(new SpeechModels(dir));
        var heard = new List<int>();
        // Positions may be raised off the test thread, so the list is locked.
        tracker.Position += p => { lock (heard) heard.Add(p); };
        tracker.Reset(Script);
        tracker.Start("en");
        using var mic = new WavMicrophone(wav);
        // Each captured buffer goes to the tracker together with the microphone's sample rate.
        mic.Samples += (samples, count) => tracker.Push(samples, count, mic.SampleRate);
        Assert.True(mic.Start());

        // The test passes once a reported position reaches the start of "remarkable".
        int end = Script.IndexOf("remarkable");
        // Waits up to 300 × 100 ms, about 30 seconds.
        for (int i = 0; i < 300 && (heard.Count == 0 || heard.Max() < end); i++) await Task.Delay(100);
        Assert.Equal(WordTracker.TrackerStatus.Listening, tracker.Status);
        lock (heard)
        {
            Assert.NotEmpty(heard);
            Assert.True(heard.Max() >= end, $"last position {heard.Max()} of {Script.Length}");
        }
        // The folder is removed only when the assertions pass.
        Directory.Delete(dir, true);
    }

    [AvaloniaFact]
    public void TheMicrophoneOpensAsTheDemandSaysLingersAndIsReopenedWhenSilent()
    {
        var mic = new FakeMicrophone();
        var m = TestApp.Fresh(TestApp.Platform(microphone: mic));
        var voice = m.Voice;
        voice.PrompterVisible = true;
        voice.SettingsOpen = true;
        Assert.False(mic.IsCapturing);

        // Turning on voice follow needs the mic only for metering, and the capture opens.
        m.Settings.VoiceFollow = true;
        Assert.Equal((MicDemand.Need.Meter, true), (voice.Need, mic.IsCapturing));
        // A level of 0.3 counts as talking.
        mic.Speak(0.3f);
        Assert.True(voice.Talking);

        // Playing raises the need to Listen and starts word tracking.
        m.Engine.Play();
        Assert.Equal(MicDemand.Need.Listen, voice.Need);
        Assert.True(m.Words.IsRunning);
        voice.SettingsOpen = false;
        m.Engine.Pause();
        var stopped = ScrollEngine.Now;
        // Five seconds after pausing the mic is still held. By 10.5 s it is released and tracking
        // stops.
        voice.Refresh(stopped + 5);
        Assert.Equal((MicDemand.Need.Listen, true), (voice.Need, mic.IsCapturing));
        voice.Refresh(stopped + 10.5);
        Assert.Equal((MicDemand.Need.Off, false), (voice.Need, mic.IsCapturing));
        Assert.False(m.Words.IsRunning);

        // Digital silence for longer than the watchdog allows: the capture is opened again.
        voice.SettingsOpen = true;
        // A buffer of zeros followed by a watchdog check 3 s later must restart the capture once.
        int starts = mic.Starts;
        mic.Speak(0f);
        voice.Watch(ScrollEngine.Now + 3);
        Assert.Equal(starts + 1, mic.Starts);
    }

    /// <summary>
    /// Counts Start calls. Speak sends 1600 samples of one level, which is 0.1 s at 16000 Hz.
    /// </summary>
    sealed class FakeMicrophone : IMicrophoneCapture
    {
        public event Action<float[], int>? Samples;
        public int SampleRate => 16000;
        public bool IsCapturing { get; private set; }
        public int Starts { get; private set; }
        public bool Start() { Starts++; return IsCapturing = true; }
        public void Stop() => IsCapturing = false;
        public void Dispose() => Stop();
        public void Speak(float level) => Samples?.Invoke(Enumerable.Repeat(level, 1600).ToArray(), 1600);
    }
}
