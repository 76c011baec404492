// Stand-in for 32feet.NET's InTheHand.Net.Bluetooth.BluetoothSecurity: there is no radio here,
// so pairing and unpairing never succeed.
namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothSecurity
    {
        public static bool PairRequest(BluetoothAddress device) => false;

        public static bool RemoveDevice(BluetoothAddress device) => false;
    }
}
