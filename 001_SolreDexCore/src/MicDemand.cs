namespace SolreDex.Core;

/// <summary>
/// What demand the teleprompter places on the microphone, as a pure decision.
/// The capture itself belongs to the host; this owns the linger window and the
/// priority between voice following and the level meter.
/// </summary>
public sealed class MicDemand
{
    /// <summary>How long listening lingers after a run stops.</summary>
    public const double LingerSeconds = 10;

    private bool _voiceFollow;
    private bool _prompterVisible;
    private double? _lingerUntil;

    public bool VoiceFollow
    {
        get => _voiceFollow;
        // Turning voice follow off drops any pending linger, so re-enabling it never revives a
        // stale window.
        set { _voiceFollow = value; if (!value) _lingerUntil = null; }
    }

    public bool PrompterVisible
    {
        get => _prompterVisible;
        // Hiding the prompter likewise cancels the linger.
        set { _prompterVisible = value; if (!value) _lingerUntil = null; }
    }

    public bool SettingsOpen { get; set; }

    /// <summary>Whether a run is going. Changing it through <see cref="SetPlaying"/> also starts or clears the linger.</summary>
    public bool Playing { get; private set; }

    public void SetPlaying(bool playing, double now)
    {
        // Repeating the same state is ignored, so a second stop does not push the linger deadline
        // further out.
        if (playing == Playing) return;
        Playing = playing;
        // Stopping at now = 100 keeps listening until 110; starting clears the window.
        _lingerUntil = playing ? null : now + LingerSeconds;
    }

    public Need NeedAt(double now)
    {
        if (!VoiceFollow) return Need.Off;
        // Listening needs the prompter on screen; playing or lingering alone is not enough.
        if (PrompterVisible && (Playing || Lingering(now))) return Need.Listen;
        // The meter only opens when settings are showing and no listening is wanted.
        return SettingsOpen ? Need.Meter : Need.Off;
    }

    /// <summary>
    /// The next instant at which <see cref="NeedAt"/> changes without anything
    /// else happening, or <c>null</c> when nothing time-driven is pending.
    /// </summary>
    public double? NextChange(double now) =>
        VoiceFollow && PrompterVisible && !Playing && Lingering(now) ? _lingerUntil : null;

    public enum Need
    {
        /// <summary>Microphone closed.</summary>
        Off,

        /// <summary>Listening for the spoken word.</summary>
        Listen,

        /// <summary>Open only to draw the level meter.</summary>
        Meter,
    }

    /// <summary>
    /// The window is half-open: at exactly the deadline lingering has ended.
    /// </summary>
    private bool Lingering(double now) => _lingerUntil is { } u && now < u;
}
