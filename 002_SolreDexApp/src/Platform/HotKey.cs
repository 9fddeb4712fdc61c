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

/// <summary>The key each shortcut answers to, for the menu's shortcut text and the hotkey service.</summary>
public static class HotKeyGestures
{
    public static Avalonia.Input.KeyGesture Of(HotKey key) => key switch
    {
        HotKey.TogglePlay => new(Avalonia.Input.Key.P, Ctrl),
        HotKey.ToggleVisibility => new(Avalonia.Input.Key.H, Ctrl),
        HotKey.SpeedUp => new(Avalonia.Input.Key.Up, Ctrl),
        HotKey.SpeedDown => new(Avalonia.Input.Key.Down, Ctrl),
        HotKey.BackToTop => new(Avalonia.Input.Key.Home, Ctrl),
        _ => new(Avalonia.Input.Key.P),
    };

    const Avalonia.Input.KeyModifiers Ctrl = Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Alt;

    /// <summary>"Ctrl+Alt+P", as the tooltips write it.</summary>
    public static string Text(HotKey key) => Of(key).ToString();
}
