using System;
using System.IO;

namespace SolreDex.Core;

public static class AtomicFile
{
    /// <summary>Temp file → replace destination; falls back to move if destination does not exist yet.
    /// The destination's folder is created first, so the first write on a fresh install succeeds.</summary>
    public static void Write(string path, string contents)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits beside the destination, so Replace and Move stay on one volume.
        // Concurrent writers to the same path would share it.
        var temp = path + ".tmp";
        File.WriteAllText(temp, contents);
        if (File.Exists(path))
            File.Replace(temp, path, null);
        else
            File.Move(temp, path);
    }
}
