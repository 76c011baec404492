using System.IO;

namespace Gardezo.Platform.ProtoMan
{
    /// <summary>
    /// Raised per device found; the connection string is what Create later accepts, parsed into
    /// ConnectionParameters.
    /// </summary>
    public delegate void DeviceDiscoveredEventHandler(IStreamFactory streamFactory, string identifier, DeviceType deviceType,
        ConnectionType connectionType, string connectionString);

    public delegate void DeviceUndiscoveredEventHandler(IStreamFactory streamFactory, string identifier, ConnectionType connectionType);

    public delegate void DiscoveryCompleteEventHandler(IStreamFactory streamFactory);

    public delegate void RssiChangedHandler(IStreamFactory streamFactory, string identifier, int rssi);

    /// <summary>
    /// Device kinds that the ProtoMan stream factories report.
    /// </summary>
    public enum DeviceType
    {
        Unknown,
        Ipa,
        Iva,
        Iwa,
        Rtf,
        Iqa,
        ATAK,
        AisgModem
    }

    /// <summary>
    /// How a ProtoMan stream reaches its device.
    /// </summary>
    public enum ConnectionType
    {
        Usb,
        Bluetooth,
        Network,
        Simulation,
        Wifi,
        BluetoothLowEnergy,
        Unknown,
        IpaHub
    }

    /// <summary>
    /// A transport factory that discovers devices and creates streams from connection parameters.
    /// </summary>
    public interface IStreamFactory
    {
        string Name { get; }

        event DiscoveryCompleteEventHandler DiscoveryComplete;
        event DeviceDiscoveredEventHandler DeviceDiscovered;
        event DeviceUndiscoveredEventHandler DeviceUndiscovered;
        event RssiChangedHandler RssiChanged;

        void StartDiscovery();
        void StopDiscovery();
        bool RemoveDiscoveredDevice(ConnectionParameters parameters);
        Stream Create(ConnectionParameters parameters);
    }
}

namespace Gardezo.Platform.Protoman
{
    /// <summary>
    /// The transport base of the Protoman streams: the ProtoMan stream (same members, with its
    /// Logger and Tag), so a stream made by a Protoman factory serves the ProtoMan clients too.
    /// </summary>
    public abstract class Stream : Gardezo.Platform.ProtoMan.Stream
    {
    }
}
