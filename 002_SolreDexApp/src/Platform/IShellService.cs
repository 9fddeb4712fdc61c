namespace SolreDex.App.Platform;

/// <summary>
/// Cross-platform shell verbs: URL/protocol registration and opening URLs / folders.
/// </summary>
public interface IShellService
{
    /// <summary>Declares the casper:// scheme OS-wide.</summary>
    void RegisterUrlScheme();
    /// <summary>
    /// The operating system picks the handler from the URL's scheme.
    /// </summary>
    void OpenUrl(string url);
    /// <summary>
    /// Shows path in the platform's file manager.
    /// </summary>
    void RevealInFileManager(string path);

    /// <summary>Whether the desktop's taskbar area is light.</summary>
    bool LightTaskbar { get; }

    /// <summary>Whether a named app is installed.</summary>
    bool IsAppInstalled(string appName);
}
