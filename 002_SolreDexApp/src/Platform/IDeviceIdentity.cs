namespace SolreDex.App.Platform;

/// <summary>A stable identifier for the machine the app runs on.</summary>
public interface IDeviceIdentity
{
    /// <summary>
    /// The summary promises a value that stays the same on one machine.
    /// </summary>
    string HardwareId();
}
