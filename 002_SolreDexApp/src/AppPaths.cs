namespace SolreDex.App;

/// <summary>
/// Where the program writes things — the single source of truth for on-disk locations.
///
/// On Windows, settings and scripts live under %APPDATA%\SolreDex, while logs and
/// speech models live under %LOCALAPPDATA%\SolreDex. Elsewhere everything resolves
/// under a development root.
/// </summary>
public static class AppPaths
{
    // Can be pinned to an explicit root via SOLREDEX_DEV_ROOT instead of using the
    // per-user default.
    private static readonly string DevRoot =
        Environment.GetEnvironmentVariable("SOLREDEX_DEV_ROOT") is { Length: > 0 } r
            ? r
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "SolreDex-dev");

    /// <summary>
    /// These properties are computed once at type initialisation, so changing SOLREDEX_DEV_ROOT
    /// later has no effect. The Create option makes the base folder exist; the SolreDex subfolder
    /// comes from EnsureDirectories.
    /// </summary>
    public static string DataDir { get; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SolreDex")
        : DevRoot;

    public static string LogDir { get; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SolreDex", "logs")
        : Path.Combine(DevRoot, "logs");

    /// <summary>
    /// EnsureDirectories does not create this folder, so code writing models must create it first.
    /// </summary>
    public static string Models { get; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SolreDex", "models")
        : Path.Combine(DevRoot, "models");

    /// <summary>
    /// Rebuilt on each access, but DataDir is fixed, so the path never changes.
    /// </summary>
    public static string Settings => Path.Combine(DataDir, "settings.json");
    public static string Scripts => Path.Combine(DataDir, "scripts.json");
    public static string Allowance => Path.Combine(DataDir, "allowance.json");

    /// <summary>
    /// A policy override file in the user's data folder.
    /// </summary>
    public static string PolicyOverride => Path.Combine(DataDir, "policy.json");

    /// <summary>
    /// The policy file placed beside the app binary, if any; null when there is none.
    /// </summary>
    public static string? BundledPolicy
    {
        get
        {
            // Checked on every access, so adding or removing the file while running is picked up.
            var path = Path.Combine(AppContext.BaseDirectory, "policy.json");
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// Create the directory tree.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogDir);
    }
}
