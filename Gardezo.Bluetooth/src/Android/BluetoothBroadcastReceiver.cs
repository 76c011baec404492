/*
 * Turns Android Bluetooth broadcast intents into C# events: a found-device intent raises
 * DeviceFound with the device and its signal strength, and a discovery-finished intent raises
 * DiscoveryFinished. Each event is raised through Task.Run on a thread-pool thread, so handlers
 * run off the thread that delivered the broadcast and may run at the same time as each other.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Bluetooth;

namespace Gardezo.Bluetooth.Android
{
    /// <summary>Recieves messages from the Bluetooth radio.</summary>
    class BluetoothBroadcastReceiver : BroadcastReceiver
    {
        public delegate void BluetoothDiscoveryFinished(object source);

        /// <summary>Occurs when discovery fails or finishes.</summary>
        public event BluetoothDiscoveryFinished DiscoveryFinished;

        public delegate void BluetoothDeviceFound(object source, BluetoothDevice device, short? rssi);

        public event BluetoothDeviceFound DeviceFound;

        public override void OnReceive(Context context, Intent intent)
        {
            if (BluetoothDevice.ActionFound.Equals(intent.Action))
            {
                System.Console.WriteLine("BluetoothBroadcastReceiver: Got intent ACTION_FOUND");
                BluetoothDevice device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
                // When the intent carries no RSSI extra, short.MinValue is passed on instead, so
                // handlers always receive a non-null value.
                short rssi = intent.GetShortExtra(BluetoothDevice.ExtraRssi, short.MinValue);

                Task.Run(() => DeviceFound?.Invoke(this, device, rssi));
            }
            else if (BluetoothAdapter.ActionDiscoveryFinished.Equals(intent.Action))
            {
                System.Console.WriteLine("BluetoothBroadcastReceiver: Got intent ACTION_DISCOVERY_FINISHED");
                Task.Run(() => DiscoveryFinished?.Invoke(this));
            }
        }

        void InvokeDiscoveryFinished()
        {
            DiscoveryFinished?.Invoke(this);
        }
    }
}
