using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SolreDex.App;

/// <summary>
/// The single source of truth for the brand chrome: the version and the colours
/// under it — calm surfaces, one accent, soft secondary text.
/// </summary>
public static class Branding
{
    /// <summary>
    /// Only AppIcon is cached. WindowIcon and TrayIcon open their asset again on every access.
    /// </summary>
    private static Bitmap? _appIcon;

    /// Informational version from the assembly, with build metadata trimmed.
    public static string Version =>
        typeof(Branding).Assembly.GetCustomAttributes<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0]
        ?? typeof(Branding).Assembly.GetName().Version?.ToString(3)
        ?? "dev";

    // Brand colours — the single source. Kept as exact brushes/colours, not {DynamicResource}s.
    public static readonly Color AccentColor = Color.FromRgb(48, 230, 153); // #30E699 — the brand accent
    /// <summary>
    /// Built from AccentColor, so the brush and the raw colour cannot drift apart.
    /// </summary>
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    /// <summary>
    /// FromRgb is fully opaque. The white fills below are translucent (alpha out of 255: 13, 20,
    /// 166) and take their tone from the surface under them.
    /// </summary>
    public static readonly IBrush WindowBackground = new SolidColorBrush(Color.FromRgb(18, 18, 23));   // #121217
    public static readonly IBrush CardBackground = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)); // #FFFFFF, 5 %
    public static readonly IBrush CardBorder = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));     // #FFFFFF, 8 %
    public static readonly IBrush Secondary = new SolidColorBrush(Color.FromArgb(166, 255, 255, 255)); // FFFFFF @ 65% — informational text

    /// <summary>
    /// The SolreDex app monogram (bundled asset), loaded on first use.
    /// </summary>
    public static Bitmap AppIcon => _appIcon ??= new(AssetLoader.Open(new Uri("avares://SolreDex/Assets/AppIcon-256.png")));

    /// <summary>
    /// The taskbar/title window icon, loaded from the bundled .ico, distinct from the tray icon.
    /// </summary>
    public static WindowIcon WindowIcon => new(AssetLoader.Open(new Uri("avares://SolreDex/Assets/SolreDex.ico")));

    /// <summary>
    /// The system-tray icon — black on a light taskbar, white on a dark one.
    /// </summary>
    public static WindowIcon TrayIcon(bool lightTaskbar) => new(AssetLoader.Open(new Uri(
        lightTaskbar ? "avares://SolreDex/Assets/tray-black.ico" : "avares://SolreDex/Assets/tray-white.ico")));
}
