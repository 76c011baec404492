/*
 * Polls the FTDI driver on one background thread, once a second, for each registered listener. A
 * listener is a name with a vendor and product id. When an active listener's device count is
 * nonzero, DeviceConnected fires once, and the listener is switched off until Activate is called.
 * DevicesChanged fires whenever the count differs from the last one seen. Both callbacks run on
 * the polling thread while m_listenerLock is held.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace Gardezo.FtdiSharp
{
    public static class FTDIUSBDetector
    {
        public delegate void USBDetectorEventHandler(string name);
        public static event USBDetectorEventHandler DevicesChanged;
        public static event USBDetectorEventHandler DeviceConnected;

        /// <summary>
        /// Devices holds the last count seen for this listener and starts at 0.
        /// </summary>
        private class Listener
        {
            public uint Vid;
            public uint Pid;
            public bool Active;
            public uint Devices;
        }

        /// <summary>
        /// Keyed by listener name. Calling RegisterListener again with the same name replaces the
        /// entry, which sets Devices back to 0 and Active to true.
        /// </summary>
        private static readonly Dictionary<string, Listener> m_listeners = new Dictionary<string, Listener>();
        private static readonly Object m_listenerLock = new Object();
        private static Thread m_thread = null;

        public static void RegisterListener(string name, uint vid, uint pid)
        {
            lock (m_listenerLock)
            {
                Console.WriteLine($"[FTDIUSBDetector] Registering listener - {name} ({vid}, {pid})");
                // Replaces any listener with this name. The next poll then compares against a
                // count of 0.
                m_listeners[name] = new Listener
                {
                    Active = true,
                    Vid = vid,
                    Pid = pid
                };
            }

            // Only the first registration starts the thread. It loops forever as a background
            // thread, so it does not keep the process alive.
            if (m_thread == null)
            {
                m_thread = new Thread(Run)
                {
                    Name = "FTDI_USBDetector",
                    IsBackground = true
                };
                m_thread.Start();
            }
        }

        /// <summary>
        /// Unknown names are ignored. Reactivating lets DeviceConnected fire again on the next poll
        /// that finds devices.
        /// </summary>
        public static void Activate(string name)
        {
            lock (m_listenerLock)
            {
                if (m_listeners.ContainsKey(name))
                {
                    Console.WriteLine("[FTDIUSBDetector] Activating listener - " + name);
                    m_listeners[name].Active = true;
                }
            }
        }

        /// <summary>
        /// Unknown names are ignored. An inactive listener is skipped entirely, so its Devices
        /// count is not updated while it is off.
        /// </summary>
        public static void Deactivate(string name)
        {
            lock (m_listenerLock)
            {
                if (m_listeners.ContainsKey(name))
                {
                    Console.WriteLine("[FTDIUSBDetector] Deactivating listener - " + name);
                    m_listeners[name].Active = false;
                }
            }
        }

        private static void Run()
        {
            while (true)
            {
                lock (m_listenerLock)
                {
                    foreach (KeyValuePair<string, Listener> entry in m_listeners)
                    {
                        string name = entry.Key;
                        Listener listener = entry.Value;

                        if (!listener.Active)
                            continue;

                        // Asks the driver how many devices with the listener's vendor and product
                        // id are attached; a driver error skips the listener until the next poll.
                        uint numdevs;
                        try
                        {
                            // The vendor id goes into the high 16 bits and the product id into the
                            // low 16 bits, so vid 0x1234 and pid 0x5678 give 0x12345678.
                            numdevs = (uint)FTDIUtil.GetDeviceList((int)(listener.Vid << 16 | listener.Pid)).Count;
                        }
                        catch (FTDIException ex)
                        {
                            Console.WriteLine("[FTDIUSBDetector.cs] Run(): device count exception: {0}", ex);
                            continue;
                        }

                        // call back
                        if (numdevs != 0)
                        {
                            // NOTE: We deactivate the listener here, and require the ftdicb_deviceConnected() callback explicitly activate it
                            // again to remain active. Alternatively, the callback could deactivate the listener itself.
                            listener.Active = false;
                            Console.WriteLine("[FTDIUSBDetector.cs] Run(): USB Device Connected");
                            // Copying the delegate to a local means a handler removed after the
                            // null check cannot make the call fail. A handler's exception is
                            // logged so polling continues.
                            var callBack = DeviceConnected;
                            if (callBack != null)
                            {
                                try
                                {
                                    callBack(name);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("[FTDIUSBDetector.cs] Run(): DeviceConnected exception: {0}", ex);
                                }
                            }
                        }

                        // devices changed callback
                        if (numdevs != listener.Devices)
                        {
                            // Fires on any change, up or down, including the first poll that goes
                            // from 0 to n. After a reactivation, the count is compared with the
                            // one stored before the listener was switched off.
                            Console.WriteLine("[FTDIUSBDetector.cs] Run(): Devices changed: {0} -> {1}", listener.Devices, numdevs);
                            listener.Devices = numdevs;
                            var callBack = DevicesChanged;
                            if (callBack != null)
                            {
                                try
                                {
                                    callBack(name);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("[FTDIUSBDetector.cs] Run(): DevicesChanged exception: {0}", ex);
                                }
                            }
                        }
                    }
                }
                // Sleeps outside the lock, so RegisterListener, Activate and Deactivate can take
                // it between polls.
                Thread.Sleep(1000);
            }
        }
    }
}
