using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;
using Gardezo.FtdiSharp;
using System.Net.Sockets;

namespace Gardezo.BpimCore.Aisg
{
    /// <summary>
    /// Manages connections to AISG devices connected by USB
    /// </summary>
    public class AisgManager
    {
        /// <summary>
        /// Keyed by serial number and replaced as a whole on each Refresh.
        /// </summary>
        public Dictionary<string, AisgModule> AisgModules { get; private set; }

        private readonly ILevelledLogger m_logger;
        private readonly FTDIMonitor m_ftdiMonitor;
        private readonly object m_lock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="appDataPath">The application data path used to retrieve information about connected instruments (in iQA or Hands-Free format).</param>
        /// <param name="ftdiMonitor">Monitors connected instruments for changes.</param>
        /// <param name="logger">The logger to use</param>
        public AisgManager(string appDataPath, FTDIMonitor ftdiMonitor, ILevelledLogger logger = null)
        {
            AisgModules = new Dictionary<string, AisgModule>();
            m_logger = logger;
            m_ftdiMonitor = ftdiMonitor;

            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                m_logger?.LogDebug($"Refresh exception: {e}");
            }
        }

        /// <summary>
        /// Keeps existing AisgModule objects, and so their Status, for devices that are still
        /// attached. Detached devices are dropped and new ones are added.
        /// </summary>
        public void Refresh()
        {
            lock (m_lock)
            {
                var usbInstruments = new Dictionary<string, FTDIDeviceInfo>();

                Dictionary<string, AisgModule> newAisgModules = new Dictionary<string, AisgModule>();
                // refresh USB devices
                usbInstruments = m_ftdiMonitor.UsbInstruments;
                foreach (KeyValuePair<string, FTDIDeviceInfo> productInfo in usbInstruments)
                {
                    if (productInfo.Value.DeviceType == FTDIDevices.DEVICE_TYPE.AISG_MODEM)
                    {
                        AisgModule aisgModule;
                        // check if existing module is in the list
                        if (!AisgModules.TryGetValue(productInfo.Key, out aisgModule))
                        {
                            aisgModule = new AisgModule(productInfo.Key);
                        }
                        if (aisgModule != null)
                        {
                            newAisgModules.Add(aisgModule.SerialNumber, aisgModule);
                        }
                    }
                }

                AisgModules = newAisgModules;

            } // lock
        }
    }
}
