namespace SolreDex.App.Platform;

/// <summary>The global shortcuts the app registers.</summary>
public enum HotKey
{
    /// <summary>
    /// Values of this enum are the keys passed to IHotKeyService Register and Unregister.
    /// </summary>
    TogglePlay,
    SpeedUp,
    SpeedDown,
    BackToTop,
    ToggleVisibility,
    PlainP
}
