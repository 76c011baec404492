// Stand-in for 32feet.NET's InTheHand.Net.BluetoothAddress: a 48-bit device address.
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong m_value;

        private BluetoothAddress(ulong value)
        {
            m_value = value;
        }

        /// <summary>Accepts "001122334455" or the same with ':' or '-' between the bytes.</summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            var hex = bluetoothString.Replace(":", "").Replace("-", "");
            if (hex.Length != 12)
                throw new FormatException("Bluetooth address must hold 12 hex digits: " + bluetoothString);
            return new BluetoothAddress(ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public override string ToString() => m_value.ToString("X12", CultureInfo.InvariantCulture);
    }
}
