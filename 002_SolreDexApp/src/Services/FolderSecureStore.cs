using SolreDex.Core;

namespace SolreDex.App.Services;

/// <summary>
/// A second copy of what must not be lost, one file a key, in a folder apart from the data
/// folder, so deleting one copy can't refund the minutes.
/// </summary>
public sealed class FolderSecureStore : ISecureStore
{
    readonly string _folder;

    public FolderSecureStore(string folder) => _folder = folder;

    public byte[]? Read(string key)
    {
        var path = Path.Combine(_folder, key);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Write(string key, byte[] data) =>
        AtomicFile.Write(Path.Combine(_folder, key), System.Text.Encoding.UTF8.GetString(data));
}
