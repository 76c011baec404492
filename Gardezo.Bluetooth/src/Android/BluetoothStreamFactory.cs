/*
 * Discovers nearby Bluetooth devices and creates BluetoothStream connections to them. The
 * constructor subscribes a BluetoothBroadcastReceiver to found-device broadcasts and starts a
 * restart timer. StartDiscovery sets m_discovering under m_lock, and while it is set, each found
 * device whose name passes the optional regex is recorded once by name and reported, and later
 * sightings only report signal strength. StopDiscovery clears the flag, which stops both recording
 * and the timer's restarts, and RemoveDiscoveredDevice forgets a device so its next sighting is
 * reported again.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Bluetooth;
using Gardezo.Platform;

namespace Gardezo.Bluetooth.Android
{
    public class BluetoothStreamFactory : ProtoMan.AbstractStreamFactory
    {
        public const string DEFAULT_NAME = "bt";

        /// <summary>
        /// Maps device name to connection string; a device is reported as discovered only when its
        /// name is not yet a key here, so two devices sharing a name share one entry.
        /// </summary>
        Dictionary<string, string> m_discovered = new Dictionary<string, string>();
        /// <summary>
        /// Latest RSSI per device name; entries stay here even after the device is removed from
        /// m_discovered.
        /// </summary>
        Dictionary<string, short> m_rssi = new Dictionary<string, short>();

        string m_deviceNameRegex;
        BluetoothBroadcastReceiver m_receiver;

        // Discovery thread info
        Object m_lock = new object();
        bool m_discovering = false;
        System.Threading.Timer m_restartTimer;

        public BluetoothStreamFactory(string name = DEFAULT_NAME, string deviceNameRegex = null)
            : base(name)
        {
            m_deviceNameRegex = deviceNameRegex;

            // Track discovery on the adapter
            m_receiver = new BluetoothBroadcastReceiver();
            m_receiver.DeviceFound += DeviceFound;
            Application.Context.RegisterReceiver(m_receiver, new IntentFilter(BluetoothDevice.ActionFound));

            // Timer to restart discovery every 5 seconds if BT adapter not responding.
            m_restartTimer = new System.Threading.Timer((s) =>
            {
                // The timer first fires after 1000 ms and then every 5000 ms, and restarts
                // discovery only while it is still requested and the adapter has stopped
                // discovering.
                if (m_discovering && Adapter != null && !Adapter.IsDiscovering)
                {
                    Console.WriteLine("BluetoothStreamFactory: Restarting discovery.");
                    if (!Adapter.StartDiscovery())
                        Console.WriteLine("BluetoothStreamFactory: Failed to restart discovery.");
                }
            }, null, 1000, 5000);
        }

        public BluetoothAdapter Adapter { get { return BluetoothAdapter.DefaultAdapter; } }

        public override async void StartDiscovery()
        {
            if (Adapter == null)
                return;

            Console.WriteLine("BluetoothStreamFactory: StartDiscovery");

            // If the adapter is not enabled, ask to enable it
            if (!Adapter.IsEnabled)
            {
                try
                {
                    // Awaits the system prompt to enable Bluetooth; a cancelled or failed request
                    // is swallowed and discovery is still attempted below.
                    await ActivityUtilities.StartActivityForResult(new Intent(BluetoothAdapter.ActionRequestEnable));
                }
                catch (NullReferenceException) { } // Thrown by StartActivityForResult
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }

            lock (m_lock)
            {
                if (Adapter.StartDiscovery())
                    m_discovering = true;
                else
                {
                    Console.WriteLine("BluetoothStreamFactory: Failed to start discovery.");
                    // m_discovering stays false here, so found devices are ignored and the timer
                    // does not retry.
                    FireDiscoveryComplete();
                }
            }
        }

        public override void StopDiscovery()
        {
            if (Adapter == null)
                return;

            Console.WriteLine("BluetoothStreamFactory: StopDiscovery");

            lock (m_lock)
            {
                if (m_discovering)
                {
                    m_discovering = false;
                    Adapter.CancelDiscovery();
                }
            }
        }

        public override bool RemoveDiscoveredDevice(ProtoMan.ConnectionParameters parameters)
        {
            string name = parameters.GetString("SerialNumber", false, null);
            bool removed;
            // The receiver updates m_discovered under the same lock.
            lock (m_lock)
            {
                // The key is the SerialNumber parameter, which AddDiscoveredDevice set to the
                // device name.
                removed = m_discovered.Remove(name);
            }
            if (removed)
            {
                Console.WriteLine("BluetoothStreamFactory: Removing device " + name);
                FireDeviceUndiscovered(name, ProtoMan.ConnectionType.Bluetooth);
                return true;
            }
            return false;
        }

        public override ProtoMan.Stream Create(ProtoMan.ConnectionParameters parameters)
        {
            return new BluetoothStream(parameters);
        }

        // --------------------------
        // Discovery
        // --------------------------
        void DeviceFound(object sender, BluetoothDevice device, short? rssi)
        {
            try
            {
                string name = device.Name;

                Console.WriteLine("BluetoothStreamFactory: Discovered " + device.Address + " (" + name + ")");
                lock (m_lock)
                {
                    // Runs on a thread-pool thread started by the receiver; sightings are dropped
                    // when discovery is not active or the device has no name, since the name is
                    // the key.
                    if (m_discovering && name != null)
                    {
                        // Honor the filters like the AndroidStreamFactory
                        // by simply dropping ones we don't want from our list.
                        //
                        if (string.IsNullOrEmpty(m_deviceNameRegex) || Regex.IsMatch(name, m_deviceNameRegex))
                        {
                            // A first sighting stores the RSSI before AddDiscoveredDevice so it
                            // can be reported right after the discovery event; a repeat sighting
                            // only reports the new RSSI. With regex ^Slate, seeing Slate-42 twice
                            // gives one discovery, then one RSSI change.
                            if (!m_discovered.ContainsKey(name))
                            {
                                if (rssi != null)
                                    m_rssi[name] = (short)rssi;

                                AddDiscoveredDevice(device.Name, device.Address);
                            }
                            else if (rssi != null)
                                FireRssiChanged(name, (int)rssi);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("BluetoothStreamFactory: DeviceFound error: {0}", e));
            }
        }

        void AddDiscoveredDevice(string deviceName, string deviceAddress)
        {
            Console.WriteLine("BluetoothStreamFactory: Adding " + deviceName);
            // With factory name bt, device Slate-42 at 00:11:22:33:44:55 gives
            // Stream=bt;SerialNumber=Slate-42;Server=00:11:22:33:44:55, and BluetoothStream reads
            // Server as the address to connect to.
            var parms = "Stream=" + Name + ";SerialNumber=" + deviceName + ";Server=" + deviceAddress;
            m_discovered[deviceName] = parms;

            FireDeviceDiscovered(deviceName, ProtoMan.DeviceType.Slate, ProtoMan.ConnectionType.Bluetooth, parms);

            // If we have an RSSI sample we need to fire it now.   Usually the ACTION_FOUND is not
            // repeated directly on the phone.
            short rssi;
            // Called with m_lock held from DeviceFound, so this reads the RSSI value stored just
            // before the call.
            if(m_rssi.TryGetValue(deviceName, out rssi)) {
                FireRssiChanged(deviceName, rssi);
            }
        }
    }
}
