/*
 * Keeps a concurrent set of attached devices keyed by serial number, fed by a one-off WMI query of
 * Win32_USBHub and by two WMI event watchers for insertion and removal. Every path parses the
 * DeviceID with TryParse and keeps only devices that pass IsMcp. DeviceFound or DeviceRemoved is
 * raised only when the dictionary actually changes, so a device seen by both the scan and a
 * watcher is reported once. Watcher events exist only after StartScanning; Scan can also be called
 * alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Gardezo.McpUsb.Windows
{
    public class McpMonitor : IMcpMonitor
    {
        /// <summary>
        /// Because the key is the serial number, two devices sharing a serial keep only the first.
        /// The dictionary is concurrent because watcher callbacks arrive asynchronously to the
        /// caller.
        /// </summary>
        private readonly ConcurrentDictionary<string, McpDevice> m_devices;
        private ManagementEventWatcher? m_usbInsertWatcher;
        private ManagementEventWatcher? m_usbRemoveWatcher;
        
        public event EventHandler<McpDevice>? DeviceFound;
        public event EventHandler<McpDevice>? DeviceRemoved;

        public McpMonitor()
        {
            m_devices = new ConcurrentDictionary<string, McpDevice>();
        }
        
        /// <summary>
        /// Returns a new list snapshot on each read; later changes do not appear in it.
        /// </summary>
        public List<McpDevice> Devices => m_devices.Values.ToList();
        
        public void Scan()
        {
            ManagementObjectCollection devices;
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                devices = searcher.Get();
            }

            foreach (var device in devices)
            {
                if (TryParse(device, out var mcpDevice) && mcpDevice.IsMcp)
                {
                    // TryAdd fails for a serial that is already known, so a rescan raises no
                    // repeat events.
                    if (m_devices.TryAdd(mcpDevice.SerialNumber, mcpDevice))
                        DeviceFound?.Invoke(this, mcpDevice);
                }
            }            
        }

        public void StartScanning()
        {
            // The watchers are created here, not in the constructor, because WMI exists only on
            // Windows: elsewhere this throws and the monitor can still be created.
            if (m_usbInsertWatcher == null)
            {
                // WITHIN 2 asks WMI to poll for new hub instances every two seconds, so an event
                // can lag by that much.
                var queryInsert = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                m_usbInsertWatcher = new ManagementEventWatcher(queryInsert);
                m_usbInsertWatcher.EventArrived += DeviceInsertedEvent;

                var queryRemove = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                m_usbRemoveWatcher = new ManagementEventWatcher(queryRemove);
                m_usbRemoveWatcher.EventArrived += DeviceRemovedEvent;
            }
            // The watchers start before the initial Scan so that a device plugged in meanwhile is
            // still caught; the dictionary drops the duplicate.
            m_usbInsertWatcher.Start();
            m_usbRemoveWatcher.Start();
            Scan();
        }

        public void StopScanning()
        {
            // The watchers are kept for a later StartScanning, and known devices stay in the
            // dictionary.
            m_usbInsertWatcher?.Stop();
            m_usbRemoveWatcher?.Stop();
        }
        
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            if(e.NewEvent["TargetInstance"] is ManagementBaseObject mbo && TryParse(mbo, out var mcpDevice) && mcpDevice.IsMcp)
            {
                if (m_devices.TryAdd(mcpDevice.SerialNumber, mcpDevice))
                    DeviceFound?.Invoke(this, mcpDevice);
            }
        }
        
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            // The removed instance is parsed afresh, and the event carries that new object rather
            // than the one stored in the dictionary.
            if (e.NewEvent["TargetInstance"] is ManagementBaseObject mbo && TryParse(mbo, out var mcpDevice) && mcpDevice.IsMcp)
            {
                if (m_devices.TryRemove(mcpDevice.SerialNumber, out _))
                    DeviceRemoved?.Invoke(this, mcpDevice);         
            }
        }

        private static bool TryParse(ManagementBaseObject? managementObject, out McpDevice device)
        {
            if (managementObject == null)
            {
                device = null;
                return false;
            }
            
            // Example: USB\VID_2159&PID_0008\AB12 yields Vid 0x2159, Pid 8 and serial AB12. IDs
            // whose tail holds characters other than letters, digits or underscore, such as &, do
            // not match and are skipped.
            var reg = new Regex("^USB\\\\VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})\\\\(\\w+)$");
            var match = reg.Match(((string)managementObject.GetPropertyValue("DeviceID")));
            if (match.Success)
            {
                // The descriptors stay null because the device ID carries only the VID, PID and
                // serial.
                device = new McpDevice(Convert.ToInt32(match.Groups[1].Value, 16),
                    Convert.ToInt32(match.Groups[2].Value, 16),
                    match.Groups[3].Value, null, null);
                return true;
            }

            device = null;
            return false;
        }
    }
}
