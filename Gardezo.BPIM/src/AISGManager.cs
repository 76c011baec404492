/*
 * Tracks the AISG modem devices that the FTDI monitor reports, keyed by serial. Refresh builds a
 * new dictionary from the monitor's current UsbInstruments and keeps only entries whose device
 * type is AISG_MODEM. A module already known under the same key is reused, so its Status carries
 * over, and modules no longer reported drop out. The constructor runs one Refresh, and any
 * exception from it is written to the console rather than thrown.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Gardezo.FTDISharp;

namespace Gardezo.BPIM
{
    public class AISGManager
    {
        private ILogger m_logger;

        private FTDIMonitor m_ftdiMonitor;

        /// <summary>
        /// Replaced as a whole on each Refresh, so a caller holding the old reference keeps seeing
        /// the previous snapshot.
        /// </summary>
        public Dictionary<string, AISGModule> AISGModules { get; private set; }

        public AISGManager(string appDataPath, FTDIMonitor ftdiMonitor, ILogger logger = null)
        {
            AISGModules = new Dictionary<string, AISGModule>();
            

            m_logger = logger;

            m_ftdiMonitor = ftdiMonitor;

            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                Console.WriteLine("Refresh exception: {0}", e);
            }
            
        }

        public void Refresh()
        {
            Dictionary<string, AISGModule> newInstruments = new Dictionary<string, AISGModule>();
            
            
            foreach (KeyValuePair<string, FTDIDeviceInfo> entry in m_ftdiMonitor.UsbInstruments)
            {
                if (entry.Value.DeviceType == FTDIDevices.DEVICE_TYPE.AISG_MODEM)
                {

                    AISGModule aisgModule;

                    // Reusing the existing instance preserves its Status field across refreshes;
                    // only unseen keys get a fresh module in its default State.
                    if (AISGModules.TryGetValue(entry.Key, out aisgModule) == false)
                    {
                        aisgModule = new AISGModule(entry.Key);
                    }

                    if (aisgModule != null)
                        newInstruments.Add(aisgModule.SerialNumber, aisgModule);
                }
            }

            // Swapping in the new dictionary is how modules missing from UsbInstruments are
            // removed.
            AISGModules = newInstruments;
            
        }
        
    }


    public class AISGModule
    {
        public string SerialNumber;
        public State Status;

        public enum State { Disconnected, PowerDisconnected, PowerFail, PowerOn }

        public AISGModule(string serialNumber)
        {
            SerialNumber = serialNumber;
        }
    }
}
