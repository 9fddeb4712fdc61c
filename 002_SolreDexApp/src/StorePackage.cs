using System.Runtime.InteropServices;

namespace SolreDex.App;

/// <summary>
/// Tells whether the process runs inside a Microsoft Store package and maps
/// paths into the package's redirected storage.
/// </summary>
public static class StorePackage
{
    /// <summary>
    /// Package family name, or <see langword="null"/> when the program is not
    /// packaged.
    /// </summary>
    public static string? FamilyName { get; } = Detect();

    /// <summary>Runs from a Microsoft Store package.</summary>
    public static bool IsPackaged => FamilyName is not null;

    /// <summary>
    /// Real path of a file or folder: for a packaged program, paths under
    /// Local or Roaming application data are looked up in the package's
    /// LocalCache folder. If no redirected copy exists, or the program is not
    /// packaged, the path is returned unchanged.
    /// </summary>
    public static string RealPath(string path)
    {
        if (FamilyName is null) return path;
        try
        {
            string cache = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Packages", FamilyName, "LocalCache");
            var candidates = new[]
            {
                (Environment.SpecialFolder.LocalApplicationData, "Local"),
                (Environment.SpecialFolder.ApplicationData, "Roaming"),
            };
            foreach (var (folder, sub) in candidates)
            {
                string root = Environment.GetFolderPath(folder);
                string rel = Path.GetRelativePath(root, path);
                // A path outside root yields a relative path starting with ".." or, on another
                // drive, a rooted one; either means this root does not contain it.
                if (rel.StartsWith("..", StringComparison.Ordinal) ||
                    Path.IsPathRooted(rel)) continue;
                // Local and Roaming map to same-named subfolders of LocalCache, so the relative
                // part is kept as is.
                string mapped = Path.Combine(cache, sub, rel);
                if (File.Exists(mapped) || Directory.Exists(mapped)) return mapped;
            }
        }
        catch (Exception e)
        {
            AppLog.Write("SolreDex STORE real path failed: {0}", e.Message);
        }
        return path;
    }

    private const int ErrorInsufficientBuffer = 122;

    private static string? Detect()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            uint bufferLength = 0;
            // The first call passes no buffer only to learn the required length; any other result,
            // such as an unpackaged process, means there is no family name.
            if (GetCurrentPackageFamilyName(ref bufferLength, null) != ErrorInsufficientBuffer ||
                bufferLength == 0) return null;
            var buffer = new char[bufferLength];
            if (GetCurrentPackageFamilyName(ref bufferLength, buffer) != 0) return null;
            // bufferLength counts the terminating null, so one char is dropped; for a 20-char name
            // the API reports 21 and the string takes 20.
            return new string(buffer, 0, (int)Math.Max(0, bufferLength - 1));
        }
        catch { return null; }
    }

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFamilyName", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(
        ref uint packageFamilyNameLength, [Out] char[]? packageFamilyName);
}
