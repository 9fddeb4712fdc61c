namespace SolreDex.Core;

/// <summary>
/// A keyed copy kept apart from the app's data folder, so that deleting one copy of the
/// usage never refunds it.
/// </summary>
public interface ISecureStore
{
    /// <summary>Null when nothing is stored under <paramref name="key"/>.</summary>
    byte[]? Read(string key);

    void Write(string key, byte[] data);
}
