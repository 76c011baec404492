/*
 * Sets the contract for finding devices and opening them: after StartDiscovery, a factory raises
 * events as devices appear or vanish, as signal strength changes and when discovery completes.
 * Create then opens a Stream from a device's connection string. Every event passes the factory
 * first, so one handler can serve several factories.
 */
using System.IO;

namespace Gardezo.Platform.Protoman;

/// <summary>
/// Only this event carries a connectionString, the argument Create and RemoveDiscoveredDevice take.
/// </summary>
public delegate void DeviceDiscoveredEventHandler(IStreamFactory streamFactory, string identifier, DeviceType deviceType,
    ConnectionType connectionType, string connectionString);

/// <summary>
/// Unknown is 0, so an unset DeviceType reads as Unknown.
/// </summary>
public enum DeviceType
{
    Unknown,

    Ipa,

    Iva,
    
    Iwa,

    Rtf,

    Iqa,
    
    AisgModem
}

/// <summary>
/// Gives only the identifier of the lost device, with no connection string.
/// </summary>
public delegate void DeviceUndiscoveredEventHandler(IStreamFactory streamFactory, string identifier,
    ConnectionType connectionType);

public delegate void DiscoveryCompleteEventHandler(IStreamFactory streamFactory);

public delegate void RssiChangedHandler(IStreamFactory streamFactory, string identifer, int rssi);

public interface IStreamFactory
{
    string Name { get; }

    event DiscoveryCompleteEventHandler DiscoveryComplete;
    event DeviceDiscoveredEventHandler DeviceDiscovered;
    event DeviceUndiscoveredEventHandler DeviceUndiscovered;
    event RssiChangedHandler RssiChanged;

    void StartDiscovery();
    void StopDiscovery();
    bool RemoveDiscoveredDevice(string connectionString);
    Stream Create(string connectionString);
}
