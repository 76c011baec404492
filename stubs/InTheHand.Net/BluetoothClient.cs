// Stand-in for 32feet.NET's InTheHand.Net.Sockets classic Bluetooth client: there is no radio
// here, so an inquiry finds no device and a connection fails as with the radio off.
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothDeviceInfo
    {
        public string DeviceName { get; }

        public BluetoothAddress DeviceAddress { get; }
    }

    public class BluetoothClient : IDisposable
    {
        public bool Connected => false;

        /// <summary>Returns the devices that answered an inquiry: none.</summary>
        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return Array.Empty<BluetoothDeviceInfo>();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public NetworkStream GetStream()
        {
            throw new InvalidOperationException("The client is not connected.");
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
