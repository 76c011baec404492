/*
 * Transport used to reach a device; Unknown is value 4, and default(ConnectionType) is Usb.
 */
namespace Gardezo.Platform.Protoman;

public enum ConnectionType
{
    Usb,
    Bluetooth,
    Network,
    Simulation,
    Unknown
}
