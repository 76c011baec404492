/*
 * Keeps a map from serial number to IbaFrontEnd for the connected iBA devices, rebuilt under a
 * lock by Refresh. The device list comes from the monitor's cached scan when one has run, or else
 * from a direct FTDI query. Front ends for serials still present are reused, so their state
 * survives a refresh, and devices that disappear drop out when the new map replaces the old.
 * GetFrontEndConfiguration builds a device-less front end only to load a configuration for a model
 * and build.
 */
namespace Gardezo.BpimCore.FrontEnd
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Gardezo.FtdiSharp;
    using Gardezo.Platform;

    public class IbaFrontEndManager
    {
        private readonly ILevelledLogger m_logger;
        private readonly string m_configPath;
        /// <summary>
        /// Guards Refresh so concurrent calls build and swap the map one at a time.
        /// </summary>
        private readonly object m_lock = new object();

        public Dictionary<string, IbaFrontEnd> FrontEnds { get; private set; }
        private readonly FTDIMonitor m_ftdiMonitor;

        public IbaFrontEndManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, ILevelledLogger logger = null)
        {
            m_ftdiMonitor = ftdiMonitor;

            m_configPath = configurationDirectory;
            m_logger = logger;

            FrontEnds = new Dictionary<string, IbaFrontEnd>();
            try
            {
                // A failing first refresh is logged at debug level and swallowed, leaving
                // FrontEnds empty until a later Refresh.
                Refresh();
            }
            catch (Exception e)
            {
                m_logger?.LogDebug($"IBAFrontEndManager.Refresh exception: {e}");
            }
        }

        public FrontEndConfiguration GetFrontEndConfiguration(string model, uint build)
        {
            // Tries the build-specific file first, then falls back to the model file; e.g. model M
            // with build 3 tries M-3.xml, then M.xml.
            string fileName = Path.Combine(m_configPath, $"{model}-{build}.xml");
            if (!File.Exists(fileName))
            {
                fileName = Path.Combine(m_configPath, model + ".xml");
            }

            // With no serial number no device is opened and the switch setup returns at once, so
            // only the loaded configuration is used.
            const string serialNumber = null;
            const ILogger logger = null;
            IbaFrontEnd frontEnd = new IbaFrontEnd(fileName, serialNumber, logger);
            return frontEnd.Configuration;
        }

        public void Refresh()
        {
            lock (m_lock)
            {
                Dictionary<string, IbaFrontEnd> frontEnds = new Dictionary<string, IbaFrontEnd>();

                List<FTDIUtil.DeviceInfo> deviceInfoList = new List<FTDIUtil.DeviceInfo>();
                // Uses the monitor's cached USB list when a scan has run, keeping only iBA
                // entries; otherwise the device list is queried directly.
                if (m_ftdiMonitor.ScanPerformed)
                {
                    foreach (KeyValuePair<string, FTDIDeviceInfo> deviceInfo in m_ftdiMonitor.UsbInstruments)
                    {
                        if (deviceInfo.Value.DeviceType == FTDIDevices.DEVICE_TYPE.IBA)
                        {
                            var d = new FTDIUtil.DeviceInfo
                            {
                                SerialNumber = deviceInfo.Value.SerialNumber,
                                Description = deviceInfo.Value.ProductDescription
                            };
                            deviceInfoList.Add(d);
                        }
                    }
                }
                else
                {
                    deviceInfoList = FTDIUtil.GetDeviceList(0x21590006);
                }

                foreach (FTDIUtil.DeviceInfo deviceInfo in deviceInfoList)
                {
                    if (!string.IsNullOrEmpty(deviceInfo.SerialNumber) && !string.IsNullOrEmpty(deviceInfo.Description))
                    {
                        // An existing front end for a serial that is still present is reused with
                        // its port and power state; only new serials are constructed.
                        if (!FrontEnds.TryGetValue(deviceInfo.SerialNumber, out var frontEnd))
                        {
                            // The model is the description text before the first ':'; e.g. "M:x"
                            // loads M.xml, and the build-specific file is not tried here.
                            string[] tokens = deviceInfo.Description.Split(':');
                            if (tokens.Length > 0)
                            {
                                string model = tokens[0];
                                string fullFileName = System.IO.Path.Combine(m_configPath, $"{model}.xml");
                                try
                                {
                                    frontEnd = new IbaFrontEnd(fullFileName, deviceInfo.SerialNumber, m_logger);
                                    m_logger?.LogDebug("[IBAFrontEndManager] Created iBA FrontEnd (SN: " + deviceInfo.SerialNumber + "). configPath: " + fullFileName);
                                }
                                catch (Exception ex)
                                {
                                    // The device is then left out of the map and is tried again on
                                    // the next Refresh.
                                    m_logger?.LogError($"IBAFrontEndManager: Unable to create IBA FrontEnd '{deviceInfo.SerialNumber}'", ex);
                                }
                            }
                        }

                        if (frontEnd != null)
                        {
                            // A serial that appears twice makes Add throw, which aborts this
                            // Refresh before the swap and leaves FrontEnds unchanged.
                            frontEnds.Add(deviceInfo.SerialNumber, frontEnd);
                        }
                    }
                }

                // Devices no longer listed drop out here; callers holding the previous dictionary
                // keep seeing it unchanged.
                FrontEnds = frontEnds; // Replace existing list
            }
        }
    }
}
