/*
 * Keeps two snapshots: every Win32_USBHub device, and the recognised instruments keyed by serial
 * prefix. A full WMI scan rebuilds both. WMI insertion and removal events, once StartUSBMonitor is
 * called, patch them. Each writer builds new collections and swaps the references under m_lock, so
 * the public properties hand out copies and never a list that is being changed. Every completed
 * scan or handled event raises UsbDevicesChanged. Only instrument entries raise UsbDeviceAdded or
 * UsbDeviceRemoved.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Threading;
using Gardezo.Platform;

namespace Gardezo.FtdiSharp
{
    public class FTDIMonitor
    {
        /// <summary>
        /// Created once on the first StartUSBMonitor and reused by later Stop and Start calls. The
        /// same holds for the removal watcher below.
        /// </summary>
        private ManagementEventWatcher m_usbInsertWatcher;
        private ManagementEventWatcher m_usbRemoveWatcher;

        /// <summary>
        /// Guards only the swapping of m_usbDevices and m_usbInstruments. After a collection is
        /// published it is never changed in place, only replaced.
        /// </summary>
        private readonly object m_lock = new object();
        private List<FTDIDeviceInfo> m_usbDevices;
        /// <summary>
        /// Makes a scan that starts while another is running return the previous count instead of
        /// querying again.
        /// </summary>
        private bool m_scanning = false;
        public List<FTDIDeviceInfo> UsbDevices
        {
            // Copies the list under the lock, so the caller may change it freely. The
            // FTDIDeviceInfo objects inside are shared with the monitor. The setter does nothing.
            get
            {
                List<FTDIDeviceInfo> devList;
                lock (m_lock)
                    devList = new List<FTDIDeviceInfo>(m_usbDevices);

                return devList;
            }
            private set { }
        }

        public bool USBMonitorRunning { get; private set; }

        public bool ScanPerformed { get; private set; }


        /// <summary>
        /// The key is the serial text before the first ':'. The first device seen for a key keeps
        /// the slot.
        /// </summary>
        private Dictionary<string, FTDIDeviceInfo> m_usbInstruments;

        /// <summary>
        /// Only valid if using manufacturer explicit serials (not FTDI default)
        /// </summary>
        public Dictionary<string, FTDIDeviceInfo> UsbInstruments
        {
            // Returns a copy taken under the lock, just as UsbDevices does.
            get
            {
                Dictionary<string, FTDIDeviceInfo> instList;
                lock (m_lock)
                    instList = new Dictionary<string, FTDIDeviceInfo>(m_usbInstruments);

                return instList;
            }
            private set { }
        }


        #region Events
        /// <summary>
        /// Raised on the thread that ran the scan, or on the WMI event thread for hot-plug. It also
        /// fires for devices that are not instruments.
        /// </summary>
        public event EventHandler UsbDevicesChanged;
        /// <summary>
        /// The argument is the full SerialNumber, including any ':' suffix, not the instrument key.
        /// </summary>
        public event EventHandler<EventArgs<string>> UsbDeviceAdded;
        /// <summary>
        /// The argument is the serial part of the removed device's id.
        /// </summary>
        public event EventHandler<EventArgs<string>> UsbDeviceRemoved;
        #endregion


        /// <summary>
        /// Both collections start empty, so the properties return empty copies until the first scan
        /// or event.
        /// </summary>
        public FTDIMonitor()
        {
            ScanPerformed = false;

            /* List of connected usb devices */
            m_usbDevices = new List<FTDIDeviceInfo>();
            m_usbInstruments = new Dictionary<string, FTDIDeviceInfo>();
        }


        public void StartUSBMonitor()
        {
            // The watchers are created here, not in the constructor, because WMI exists only on
            // Windows: elsewhere this throws and the monitor stays usable without hot-plug events.
            if (m_usbInsertWatcher == null)
            {
                /* Monitor usb insertion */
                var insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                // WITHIN 2 makes WMI poll for new Win32_USBHub instances every two seconds.
                m_usbInsertWatcher = new ManagementEventWatcher(insertQuery);
                m_usbInsertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);

                /* Monitor usb removal */
                var removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                m_usbRemoveWatcher = new ManagementEventWatcher(removeQuery);
                m_usbRemoveWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            }
            // Start runs on every call, and the handlers are attached only when the watchers are
            // created. A restart after StopUSBMonitor does not attach the handlers twice.
            m_usbInsertWatcher.Start();
            m_usbRemoveWatcher.Start();
            USBMonitorRunning = true;
        }

        public void StopUSBMonitor()
        {
            // Safe to call before StartUSBMonitor; it then only clears USBMonitorRunning.
            if (m_usbInsertWatcher != null) m_usbInsertWatcher.Stop();
            if (m_usbRemoveWatcher != null) m_usbRemoveWatcher.Stop();
            USBMonitorRunning = false;
        }

        /// <summary>
        /// Scan connected USB devices
        /// </summary>
        /// <returns>Number of USB devices, or the last known count if scanning is in progress</returns>
        public int ScanConnectedDevices()
        {
            // Returns the count of the last published list without waiting for the running scan.
            if (m_scanning) return m_usbDevices.Count;
            m_scanning = true;
            // The finally block clears m_scanning even if the WMI query or the FTDI driver call
            // throws. The exception still reaches the caller.
            try
            {

            Console.WriteLine("Starting USB scan");
            
            /* Get list of FTDI devices */
            List<FTDIUtil.DeviceInfo> ftdiDevices = FTDIUtil.GetDeviceList();            

            /* Get list of connected (usb) devices and add to master list */
            List<FTDIDeviceInfo> updatedList = new List<FTDIDeviceInfo>();
            // Both collections are built in full before publishing, so readers never see a scan
            // half done.
            Dictionary<string, FTDIDeviceInfo> updatedInst = new Dictionary<string, FTDIDeviceInfo>();

            ManagementObjectCollection moc;
            // The searcher is disposed once Get returns. The collection it produced is disposed
            // after it has been enumerated.
            using (ManagementObjectSearcher searcherUSBDevice = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                moc = searcherUSBDevice.Get();
            }

            foreach (var v in moc)
            {
                // The hub DeviceID has the form "<bus>\VID_xxxx&PID_xxxx\<serial>", and both the
                // serial and FTDIDeviceInfo's parsing rely on that form.
                var deviceId = (string)v.GetPropertyValue("DeviceID");
                var description = (string)v.GetPropertyValue("Description");
                var pnpDeviceId= (string)v.GetPropertyValue("pnpDeviceId");

                string deviceParentId = "";
                string deviceSerial = "";
                string productDescription = "";

                /* Find corresponding device information */

                /* Get serial number */
                var strs = deviceId.Split('\\');
                if (strs.Length > 2) // First two parts should be, <Bus>\<Vid_ProdId> and 3'rd part could be a serial number
                {
                    deviceSerial = strs[2];
                }

                // Only devices with a serial part are looked up in the FTDI driver list. The
                // others keep empty description and parent id.
                if (!string.IsNullOrEmpty(deviceSerial))
                {
                    foreach (var devInfo in ftdiDevices)
                    {
                        // The serial must match exactly. The first match supplies the driver's
                        // description and the parent id, and the search stops there.
                        if (devInfo.SerialNumber == deviceSerial)
                        {
                            productDescription = devInfo.Description;
                            try
                            {
                                // If the hardware lookup throws, the parent id stays empty.
                                deviceParentId = DeviceHardwareDetails.Get(pnpDeviceId).ParentPnpDeviceId;
                            }
                            catch
                            {
                                /* no parent ID */
                            }
                            break;
                        }
                    }
                }

                /* Add to master list of devices */
                FTDIDeviceInfo di = new FTDIDeviceInfo(deviceId, description, productDescription, deviceParentId);
                // Every hub entry enters the device list, whether or not it is an FTDI device or
                // instrument.
                updatedList.Add(di);

                /* Add to master list of Instruments */
                if (di.DeviceType != FTDIDevices.DEVICE_TYPE.UNKNOWN && di.SerialNumber != null)
                {
                    // Serials "ABC:1" and "ABC:2" both give the key "ABC", so only the first one
                    // enumerated is kept. A serial without ':' is used whole.
                    string instSerial = di.SerialNumber.Split(':')[0];
                    if (!updatedInst.TryGetValue(instSerial, out FTDIDeviceInfo existingDev))
                    {
                        updatedInst.Add(instSerial, di);
                    }
                }
            }

            /* Display instruments */
            Console.WriteLine(updatedInst.Count + " Gardezo USB instruments found:");
            var instIdx = 1;
            foreach (var dev in updatedInst)
            {
                Console.WriteLine(instIdx++ + ". " + dev.Value.Description + " (SN: " + dev.Key + ")");
            }

            // Disposed only after the loop, since the enumeration reads from this collection.
            moc.Dispose();

            /* Update list of usb devices */
            lock (m_lock)
            {
                // Swapping references under the lock means readers holding earlier copies keep
                // them unchanged.
                m_usbDevices = new List<FTDIDeviceInfo>(updatedList);
                m_usbInstruments = new Dictionary<string, FTDIDeviceInfo>(updatedInst);
            }

            // Raised before ScanPerformed becomes true, so on the first scan a handler that reads
            // ScanPerformed still sees false.
            UsbDevicesChanged?.Invoke(this, new EventArgs());

            ScanPerformed = true;
            m_scanning = false;

            Console.WriteLine("USB scan complete");

            // Reads the count outside the lock. An event handler that swapped the list after the
            // publish above would change this number.
            return m_usbDevices.Count;
            }
            finally
            {
                m_scanning = false;
            }
        }

        #region Event handlers
        /// <summary>
        /// Runs on a WMI event thread for each new Win32_USBHub instance. For devices with vendor
        /// id 0x2159 or 0x403, it waits up to about four seconds for the FTDI driver to report the
        /// device, so that the product description can be used when classifying it.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            string deviceSerial = "";
            string deviceId = "";
            string deviceDescription = "";
            string deviceParentId = "";
            string productDescription = "";
            string pnpDeviceId = "";
            bool isGardezo = false;
            int vid = 0;

            try
            {
                // TargetInstance is the Win32_USBHub object whose creation fired the event.
                var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                deviceId = (string)targetInstance.GetPropertyValue("DeviceID");
                deviceDescription = (string)targetInstance.GetPropertyValue("Description");
                pnpDeviceId = (string)targetInstance.GetPropertyValue("pnpDeviceId");

                Console.WriteLine("USB Device inserted: {0}, {1}", deviceDescription, deviceId);

                /* Get serial number */
                var strs = deviceId.Split('\\');
                if (strs.Length > 2) // First two parts should be, <Bus>\<Vid_ProdId> and 3'rd part could be a serial number
                    deviceSerial = strs[2];

                // Uses the same four-hex-digit parse as FTDIDeviceInfo. A malformed id throws
                // here, and the catch below drops the event.
                if (deviceId.Contains("VID_"))
                    vid = Convert.ToInt32(deviceId.Substring(deviceId.IndexOf("VID_") + 4, 4), 16);

            }
            catch (Exception ex)
            {
                Console.WriteLine("[FTDIMonitor] Error reading USB device properties: {0}", ex);
                return;
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                Console.WriteLine("[FTDIMonitor] Error reading USB device properties. DeviceID is null");
                return;
            }

            try
            {
                // If the hardware lookup throws, the parent id stays empty.
                deviceParentId = DeviceHardwareDetails.Get(pnpDeviceId).ParentPnpDeviceId;
            }
            catch
            {
                /* no parent ID */
            }

            /* Check if FTDI drivers loaded */
            if (!string.IsNullOrEmpty(deviceSerial))
            {
                // For other vendors the product description stays empty, so classification depends
                // only on the vendor and product ids.
                if (vid == 0x2159 || vid == 0x403)
                {
                    var isWaiting = false;
                    var timeout = 0;
                    // Each pass reads the driver list. An entry with both serial and description
                    // empty counts as not ready and sets isWaiting. A matching serial clears it
                    // and ends the pass. isWaiting is not reset between passes. If the driver
                    // never matches, the loop runs four passes, each followed by a one-second
                    // sleep, with timeout going 1, 2, 3, 4. If the first pass finds neither a
                    // blank entry nor a match, it ends at once.
                    do
                    {
                        List<FTDIUtil.DeviceInfo> ftdiDevices = FTDIUtil.GetDeviceList();
                        foreach (var dev in ftdiDevices)
                        {
                            if (string.IsNullOrEmpty(dev.SerialNumber) && string.IsNullOrEmpty(dev.Description))
                            {
                                isWaiting = true;
                                continue;
                            }
                            else if (dev.SerialNumber == deviceSerial)
                            {
                                productDescription = dev.Description;
                                isWaiting = false;
                                break;
                            }
                        }

                        if (isWaiting)
                        {
                            Console.WriteLine("USB Device inserted event: {0}, {1} - Waiting for FTDI driver", deviceDescription, deviceId);
                            timeout++;
                            Thread.Sleep(1000);
                        }
                    } while (isWaiting && timeout < 4);
                }
            }

            try
            {
                // The product description may still be empty here, and then a device without
                // vendor 0x2159 ends up UNKNOWN.
                FTDIDeviceInfo di = new FTDIDeviceInfo(deviceId, deviceDescription, productDescription, deviceParentId);

                // Copies, changes and replaces the collections, as the scan does, so published
                // collections are never changed in place.
                lock (m_lock)
                {
                    List<FTDIDeviceInfo> devList = new List<FTDIDeviceInfo>(m_usbDevices);
                    Dictionary<string, FTDIDeviceInfo> instList = new Dictionary<string, FTDIDeviceInfo>(m_usbInstruments);

                    devList.Add(di);
                    m_usbDevices = new List<FTDIDeviceInfo>(devList);

                    /* Add to instrument list */
                    if (di.DeviceType != FTDIDevices.DEVICE_TYPE.UNKNOWN && di.SerialNumber != null)
                    {
                        Console.WriteLine("Gardezo {0}, (SN: {1}) inserted", di.Description, di.SerialNumber);
                        string instSerial = di.SerialNumber.Split(':')[0];
                        // If the key already exists, the older entry stays. isGardezo is still
                        // set, so UsbDeviceAdded is raised anyway.
                        if (!instList.TryGetValue(instSerial, out FTDIDeviceInfo existingDev))
                        {
                            instList.Add(instSerial, di);
                            m_usbInstruments = new Dictionary<string, FTDIDeviceInfo>(instList);
                        }
                        isGardezo = true;
                    }
                }

                // Both events are raised after the lock is released.
                if (isGardezo)
                {
                    UsbDeviceAdded?.Invoke(this, new EventArgs<string>(di.SerialNumber));
                }
                UsbDevicesChanged?.Invoke(this, new EventArgs());
                Console.WriteLine("USB Inserted event exit. {0}", deviceId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FTDIMonitor] Error reading USB device properties: {0}", ex);
            }
        }

        /// <summary>
        /// Runs on a WMI event thread for each deleted Win32_USBHub instance. It removes the device
        /// by its full id and the instrument by serial prefix.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            string deviceSerial = "";
            string deviceId = "";

            try
            {
                var targetInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                deviceId = (string)targetInstance.GetPropertyValue("DeviceID");
                Console.WriteLine("USB Device removed: {0}", deviceId);

                /* Get serial number */
                var strs = deviceId.Split('\\');
                if (strs.Length > 2) // First two parts should be, <Bus>\<Vid_ProdId> and 3'rd part could be a serial number
                    deviceSerial = strs[2];
            }
            catch(Exception ex)
            {
                Console.WriteLine("[FTDIMonitor] Error reading USB device properties: {0}", ex);
                return;
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                Console.WriteLine("[FTDIMonitor] Error reading USB device properties. DeviceID is null");
                return;
            }

            bool isGardezo = false;
            lock (m_lock)
            {
                List<FTDIDeviceInfo> devList = new List<FTDIDeviceInfo>(m_usbDevices);
                Dictionary<string, FTDIDeviceInfo> instList = new Dictionary<string, FTDIDeviceInfo>(m_usbInstruments);
                try
                {
                    /* Update usb device list */ 
                    devList.RemoveAll(delegate (FTDIDeviceInfo devInfo) { return (devInfo.DeviceId == deviceId); });
                    m_usbDevices = new List<FTDIDeviceInfo>(devList);

                    /* Update instrument list */
                    if (!string.IsNullOrEmpty(deviceSerial))
                    {
                        // Looks up the prefix before ':'. Removing either "ABC:1" or "ABC:2" drops
                        // the shared "ABC" entry, whichever device added it.
                        if (instList.ContainsKey(deviceSerial.Split(':')[0]))
                        {
                            Console.WriteLine("Gardezo instrument, (SN: {0}) removed", deviceSerial);
                            instList.Remove(deviceSerial.Split(':')[0]);
                            m_usbInstruments = new Dictionary<string, FTDIDeviceInfo>(instList);
                            isGardezo = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FTDIMonitor] Error removing USB device properties: {0}", ex);
                }
            }
            /* Invoke instrument removed event if instrument */
            UsbDevicesChanged?.Invoke(this, new EventArgs());
            if (isGardezo)
                UsbDeviceRemoved?.Invoke(this, new EventArgs<string>(deviceSerial));
        }
        #endregion
    }
}
