/*
 * Discovers FTDI devices with a given vendor ID and creates FTUSBStream objects for them.
 * StartDiscovery runs a background loop that, under m_lock, compares the current device list
 * against m_discovered. It fires undiscovered events for serial numbers that vanished and
 * discovered events, with a connection string, for new ones. StopDiscovery takes the same lock,
 * ends the loop and reports every known device as undiscovered.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mirotix.Platform.ProtoMan;
using Gardezo.FTDISharp;

namespace Gardezo.Communication
{
    public class FTUSBStreamFactory : AbstractStreamFactory
    {
        public const string DEFAULT_NAME = "usb";

        private int m_vendorID;
        private int m_baudRate;

        private int m_period_ms;
        /// <summary>
        /// Maps each known serial number to the connection string it was announced with, so the
        /// same string is passed back when it is undiscovered.
        /// </summary>
        private Dictionary<string, string> m_discovered = new Dictionary<string, string>();
        private object m_lock = new object();

        /// <summary>
        /// A baudRate of zero or less leaves BaudRate out of the connection string. A scanning
        /// period of 0 gives a single discovery pass.
        /// </summary>
        public FTUSBStreamFactory(int vendorID, string name = DEFAULT_NAME, int baudRate = -1, int scanningPeriod_ms = 0) : base(name)
        {
            m_vendorID = vendorID;
            m_baudRate = baudRate;

            if (scanningPeriod_ms < 0)
            {
                throw new ArgumentException("Scanning period must be greater or equal to zero");
            }

            m_period_ms = scanningPeriod_ms;
        }

        public override void StartDiscovery()
        {
            Discovering = true;
            Task.Run(() => 
            {
                do
                {
                    // Events are fired on the task thread while the lock is held, so StopDiscovery
                    // waits for any pass in progress to finish.
                    lock (m_lock)
                    {
                        try
                        {
                            // add/update devices
                            IEnumerable<string> devices = from device in FTDIUtil.GetDeviceList(m_vendorID) select device.SerialNumber;

                            // remove non-existent devices
                            List<string> nonDiscoveredDevices = null;
                            // Vanished serial numbers are collected first and removed afterwards,
                            // because removing from the dictionary while enumerating its keys
                            // throws.
                            foreach (string serialNumber in m_discovered.Keys)
                            {
                                if (!devices.Contains(serialNumber))
                                {
                                    if (nonDiscoveredDevices == null)
                                        nonDiscoveredDevices = new List<string>();

                                    nonDiscoveredDevices.Add(serialNumber);
                                }
                            }

                            if (nonDiscoveredDevices != null)
                            {
                                foreach (var serialNumber in nonDiscoveredDevices)
                                {
                                    var connectionParameters = m_discovered[serialNumber];
                                    m_discovered.Remove(serialNumber);
                                    FireDeviceUndiscovered(serialNumber, ConnectionType.Serial, connectionParameters);
                                }
                            }

                            // update devices that aren't known yet
                            foreach (var serialNumber in devices)
                            {
                                if (!m_discovered.ContainsKey(serialNumber))
                                {
                                    // Example: name usb, serial number A1 and baud rate 115200
                                    // give Stream=usb;SerialNumber=A1;BaudRate=115200.
                                    var connectionParameters = string.Format("Stream={0};SerialNumber={1}", Name, serialNumber);
                                    if (m_baudRate > 0)
                                    {
                                        connectionParameters += string.Format(";BaudRate={0}", m_baudRate);
                                    }
                                    m_discovered[serialNumber] = connectionParameters;
                                    FireDeviceDiscovered(serialNumber, ConnectionType.Serial, connectionParameters);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An error in a pass is logged, and the loop carries on to the next
                            // pass.
                            Console.WriteLine("[{0}] {1}", GetType().Name, e);
                        }
                    }

                    Thread.Sleep(m_period_ms);
                } while (Discovering && m_period_ms > 0);
            });
        }

        public override void StopDiscovery()
        {
            lock (m_lock)
            {
                Discovering = false;

                // fire an undiscovered event for all of the devices discovered
                foreach (var device in m_discovered)
                {
                    FireDeviceUndiscovered(device.Key, ConnectionType.Serial, device.Value);
                }

                m_discovered.Clear();
            }
        }
        
        public override Stream Create(ConnectionParameters parameters)
        {
            return new FTUSBStream(parameters);
        }
    }
}
