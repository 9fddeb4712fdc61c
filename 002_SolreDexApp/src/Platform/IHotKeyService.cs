using Avalonia.Controls;

namespace SolreDex.App.Platform;

/// <summary>
/// Global hotkeys. Shortcuts must fire while SolreDex is in the background, since the
/// presenter's hands are on the clicker/keyboard, not on our window. Implementations are
/// platform-specific.
/// </summary>
public interface IHotKeyService
{
    /// <summary>Binds to the app's hidden message window. Call once, right after the window exists.</summary>
    void Attach(Window messageWindow);

    /// <summary>Registers <paramref name="key"/> with the action to run when it fires.</summary>
    void Register(HotKey key, Action action);

    /// <summary>
    /// Undoes Register for key, so its action no longer fires while the app is in the background.
    /// </summary>
    void Unregister(HotKey key);

    /// <summary>The platform's modifier glyph for tooltips — ⌘ on macOS, Ctrl on Windows.</summary>
    string ModifierLabel { get; }
}

/// <summary>Hides a window from screen capture where the platform supports it.</summary>
public interface IStealthService
{
    /// <summary>
    /// When false, Apply cannot hide the window, so its result reports whether hiding actually took
    /// effect.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Excludes <paramref name="window"/> from display capture when <paramref name="hidden"/>
    /// is true, and includes it again otherwise. Returns whether the change was applied.
    /// </summary>
    bool Apply(Window? window, bool hidden);
}
