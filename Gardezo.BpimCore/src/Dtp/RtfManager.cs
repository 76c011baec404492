/*
 * Tracks RTF units reached over USB through the FTDI monitor or over IP, keyed by serial number,
 * and saves serial-to-model pairs in RTFDeviceList.xml under the app data RTF folder. The
 * constructor loads the saved pairs, seeds RtfModules from them, then refreshes. Each refresh
 * builds a new dictionary from the RTF-type USB instruments. A saved serial takes its model from
 * the list. An unsaved serial has its model read by connecting to the unit, with retries, and a
 * successful read is saved. Both Refresh overloads run under m_scanLock and swap the RtfModules
 * reference at the end, so a slow model read holds the lock for seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;
using Gardezo.Pdp;
using Gardezo.RtfCore;
using Gardezo.FtdiSharp;
using System.Net;

namespace Gardezo.BpimCore.Dtp
{
    /// <summary>
    /// Manages connections to RTF devices connected by USB and IP
    /// </summary>
    public class RtfManager
    {

        /// <summary>
        /// Keyed by serial number and replaced by a new dictionary on every successful refresh, so
        /// a caller holding the old reference keeps a stable snapshot.
        /// </summary>
        public Dictionary<string, RtfModule> RtfModules { get; private set; }

        private readonly ILevelledLogger m_logger;
        private readonly FTDIMonitor m_ftdiMonitor;
        /// <summary>
        /// Default.xml in the configuration directory, handed to every RTF instance created for a
        /// model read.
        /// </summary>
        private readonly string m_rtfConfigFile;
        private readonly string m_rtfListFileName;
        private readonly RtfDevices m_rtfDevices;
        /// <summary>
        /// Serializes both Refresh overloads, including their additions to the saved list and the
        /// file writes.
        /// </summary>
        private readonly object m_scanLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configurationDirectory">The folder path that contains the BpimCore configuration files.</param>
        /// <param name="appDataPath">The application data path used to retrieve information about connected instruments (in iQA or Hands-Free format).</param>
        /// <param name="ftdiMonitor">Monitors connected instruments for changes.</param>
        /// <param name="logger">The logger to use</param>
        public RtfManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, ILevelledLogger logger = null)
        {
            RtfModules = new Dictionary<string, RtfModule>();
            m_logger = logger;

            try
            {
                // CreateDirectory does nothing if the folder already exists. A failure is only
                // logged and construction carries on.
                Directory.CreateDirectory(Path.Combine(appDataPath, "RTF"));
            }
            catch (Exception x)
            {
                m_logger?.LogError("Failed to create RTF Devices folder.", x);
            }

            m_rtfListFileName = Path.Combine(appDataPath, "RTF", "RTFDeviceList.xml");
            // The RtfDevices constructor catches read errors, so a missing or bad file leaves an
            // empty list here.
            m_rtfDevices = new RtfDevices(m_rtfListFileName);
            foreach(var item in m_rtfDevices.RtfDeviceList)
            {
                // These seeds use the two-argument RtfModule constructor, so their Mode is USB.
                // The IP pass in Refresh skips them, and after a successful Refresh only the units
                // currently found over USB remain.
                RtfModules.Add(item.Key, new RtfModule(item.Key, item.Value));
            }

            m_rtfConfigFile = Path.Combine(configurationDirectory, "Default.xml");
            m_ftdiMonitor = ftdiMonitor;

            try
            {
                // If Refresh throws before its final assignment, the error is logged and
                // RtfModules keeps the seeded modules.
                Refresh();
            }
            catch (Exception e)
            {
                m_logger?.LogError("[RTFManager] Refresh exception", e);
            }
        }

        public void Refresh()
        {
            lock (m_scanLock)
            {
                Dictionary<string, RtfModule> newRtfModules = new Dictionary<string, RtfModule>();
                // refresh RTF USB devices
                foreach (var instrument in m_ftdiMonitor.UsbInstruments)
                {
                    if (instrument.Value.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
                    {

                        RtfModule rtfModule;
                        string product;
                        // A saved serial needs no device I/O. A new module is built each time so
                        // that DeviceId and ParentPnpID reflect the current USB enumeration.
                        if (m_rtfDevices.RtfDeviceList.TryGetValue(instrument.Key, out product))
                        {
                            rtfModule = new RtfModule(instrument.Key, product)
                            {
                                RtfDeviceId = instrument.Value.DeviceId,
                                RtfParentPnpId = instrument.Value.ParentPnpID,
                                Mode = RtfModule.RtfMode.USB,
                                IpAddress = "",
                                Port = ""
                            };
                        }
                        // check if existing module is in the list
                        else if (!RtfModules.TryGetValue(instrument.Key, out rtfModule))
                        {
                            // When the TryGetValue above fails, product is null and the loop
                            // starts. There are up to three reads, and each failure cycles the USB
                            // port and waits 3000 ms, so the worst case is three failed reads plus
                            // 9 s with the lock held.
                            for (int i = 0; i < 3 && string.IsNullOrWhiteSpace(product); i++)
                            {
                                product = GetRtfModel(instrument.Key);
                                if (string.IsNullOrWhiteSpace(product))
                                {
                                    m_logger?.LogDebug("[RTFManager] Failed to read RTF Model. Cycling USB port and retrying.");
                                    FTDIUtil.CycleUSBPort(instrument.Key);
                                    Thread.Sleep(3000);
                                }
                            }
                            // On failure rtfModule stays null, so the unit is neither listed nor
                            // saved, and the next Refresh tries the read again.
                            if (string.IsNullOrWhiteSpace(product))
                            {
                                m_logger?.LogWarning($"RTF connected (SN: {instrument.Key}). Model could not be determined. Please disconnect and reconnect the RTF USB cable");
                            }
                            else if (product.Contains("RTF-??"))
                            {
                                // A model string containing "RTF-??" counts as not programmed.
                                // Nothing is listed or saved, so the unit is read again on the
                                // next refresh.
                                m_logger?.LogWarning($"RTF connected (SN: {instrument.Key}). Model has not yet been programmed.");
                            }
                            else
                            {
                                rtfModule = new RtfModule(instrument.Key, product)
                                {
                                    RtfDeviceId = instrument.Value.DeviceId,
                                    RtfParentPnpId = instrument.Value.ParentPnpID,
                                    Mode = RtfModule.RtfMode.USB,
                                    IpAddress = "",
                                    Port = ""
                                };
                                // This Add cannot collide, because the serial was not in the list
                                // on entry to this branch. Write then rewrites the whole file with
                                // every known pair.
                                m_rtfDevices.RtfDeviceList.Add(instrument.Key, product);
                                m_rtfDevices.Write(m_rtfListFileName);
                                m_logger?.LogInfo($"RTF connected: Model - {rtfModule.Model}, Serial - {rtfModule.SerialNumber}");
                            }
                        }
                        if(rtfModule != null)
                        {
                            // UsbInstruments is a dictionary keyed by serial, so the USB keys
                            // added here are distinct.
                            newRtfModules.Add(rtfModule.SerialNumber, rtfModule);
                        }
                    }
                }

                // refresh RTF IP devices
                foreach (var module in RtfModules)
                {
                    RtfModule rtfModule;
                    string product = "" ;
                    // IP modules come only from the previous RtfModules, since the FTDI monitor
                    // reports USB units only. Each module is kept only while its serial is still
                    // in the saved list.
                    if (module.Value.Mode == RtfModule.RtfMode.IP)
                    {
                        if (m_rtfDevices.RtfDeviceList.TryGetValue(module.Value.SerialNumber, out product))
                        {
                            // The model and connection fields are copied from the existing module
                            // into a fresh instance.
                            rtfModule = new RtfModule(module.Value.SerialNumber, module.Value.Model)
                            {
                                RtfDeviceId = module.Value.RtfDeviceId,
                                RtfParentPnpId = module.Value.RtfParentPnpId,
                                IpAddress = module.Value.IpAddress,
                                Port = module.Value.Port,
                                Mode = module.Value.Mode
                            };
                            newRtfModules.Add(rtfModule.SerialNumber, rtfModule);
                        }
                        else
                        {
                            // An IP module whose serial is not in the saved list is dropped from
                            // the new dictionary after this log line.
                            m_logger?.LogInfo($"RTF Serial - {module.Value.SerialNumber} IPAddress - {module.Value.IpAddress} Not found in RTFDeviceList");
                        }
                    }
                }
                RtfModules = newRtfModules;
            }
        }

        private string GetRtfModel(string serialNumber)
        {
            string model = "";
            // A short-lived RTF instance is created for each model read and disposed in the
            // finally block.
            RTF rtf = new RTF(m_rtfConfigFile, null, m_ftdiMonitor);
            // The factory is registered under the name "RtfUsb", and the connection string below
            // refers to that same name.
            rtf.AddStreamFactory(new FtUsbStreamFactory("RtfUsb", Gardezo.Platform.Protoman.DeviceType.Rtf, -1, -1, 0));
            try
            {
                rtf.Connect(RtfConnectionStrings.Usb("RtfUsb", serialNumber));
                // If the connection does not open, model stays empty and the caller treats the
                // read as failed.
                if (rtf.IsOpened)
                {
                    model = rtf.Model;
                    rtf.Close();
                }
                m_logger?.LogDebug($"[RTFManager] Reading RTF Model: SN - {serialNumber}, Model - {model}");
            }
            catch (Exception e)
            {
                // Exceptions are logged, not thrown, and the empty model that is returned makes
                // the caller retry.
                m_logger?.LogError($"[RTFManager] Error reading RTF Model ({serialNumber})", e);
            }
            finally
            {
                rtf.Dispose();
            }
            return model;
        }

        /// <summary>
        /// The USB pass matches the one in Refresh(), except that retries don't cycle the USB port.
        /// Afterwards the given IP device is added. IP modules from the previous dictionary other
        /// than this one are not carried over.
        /// </summary>
        public void Refresh(string ipAddress, string port, string serialNumber, string deviceId, string parentId)
        {
            lock (m_scanLock)
            {
                Dictionary<string, RtfModule> newRtfModules = new Dictionary<string, RtfModule>();

                // refresh USB devices
                string product = "";
                foreach (var instrument in m_ftdiMonitor.UsbInstruments)
                {
                    if (instrument.Value.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
                    {
                        // Reset for each instrument so that a value from an earlier iteration
                        // cannot stop the retry loop from running.
                        product = "";

                        RtfModule rtfModule;
                        if (m_rtfDevices.RtfDeviceList.TryGetValue(instrument.Key, out product))
                        {
                            rtfModule = new RtfModule(instrument.Key, product)
                            {
                                RtfDeviceId = instrument.Value.DeviceId,
                                RtfParentPnpId = instrument.Value.ParentPnpID,
                                Mode = RtfModule.RtfMode.USB,
                                IpAddress = "",
                                Port = ""
                            };
                        }
                        else if (!RtfModules.TryGetValue(instrument.Key, out rtfModule))
                        {
                            for(int i = 0; i < 3 && string.IsNullOrWhiteSpace(product); i++)
                            {
                                product = GetRtfModel(instrument.Key);
                                if (string.IsNullOrWhiteSpace(product))
                                {
                                    m_logger?.LogDebug("[RTFManager] Failed to read RTF Model. retrying.");
                                    Thread.Sleep(3000);
                                }
                            }
                            if (string.IsNullOrWhiteSpace(product))
                            {
                                m_logger?.LogWarning($"RTF connected (SN: {instrument.Key}). Model could not be determined. Please disconnect and reconnect the RTF USB cable");
                            }
                            else
                            {
                                // Only serial and model go to the file, so setting the other
                                // fields after the Add doesn't change what Write saves.
                                rtfModule = new RtfModule(instrument.Key, product);
                                m_rtfDevices.RtfDeviceList.Add(instrument.Key, product);
                                rtfModule.RtfDeviceId = instrument.Value.DeviceId;
                                rtfModule.RtfParentPnpId = instrument.Value.ParentPnpID;
                                rtfModule.Mode = RtfModule.RtfMode.USB;
                                rtfModule.IpAddress = "";
                                rtfModule.Port = "";
                                m_rtfDevices.Write(m_rtfListFileName);
                                m_logger?.LogInfo($"RTF connected: Model - {rtfModule.Model}, Serial - {rtfModule.SerialNumber}, IPAddress - {rtfModule.IpAddress}, Port - {rtfModule.Port}");
                            }
                        }
                        if (rtfModule != null)
                        {
                            newRtfModules.Add(rtfModule.SerialNumber, rtfModule);
                        }
                    }
                }

                // Add IP Device
                if (m_rtfDevices.RtfDeviceList.TryGetValue(serialNumber, out product))
                {
                    // A saved serial takes its model from the list, and the caller supplies the
                    // device and parent IDs.
                    var rtfModule = new RtfModule(serialNumber, product) {
                        RtfDeviceId = deviceId,
                        RtfParentPnpId = parentId,
                        Mode = RtfModule.RtfMode.IP,
                        IpAddress = ipAddress,
                        Port = port
                    };
                    newRtfModules.Add(rtfModule.SerialNumber, rtfModule);
                }
                else
                {
                    // TryGetValue left product null. It is reset before the retry loop, which
                    // reads the model over IP up to three times with 3000 ms pauses.
                    product = "";
                    for(int i = 0; i < 3 && string.IsNullOrWhiteSpace(product); i++)
                    {
                        product = GetRtfModel(ipAddress, port);
                        if(string.IsNullOrWhiteSpace(product))
                        {
                            m_logger?.LogDebug("[RTFManager] Failed to read RTF Model. retrying.");
                            Thread.Sleep(3000);
                        }
                    }
                    if(string.IsNullOrWhiteSpace(product))
                    {
                        // On failure nothing is added for this device, and RtfModules will not
                        // contain it after the swap below.
                        m_logger?.LogWarning($"RTF connected (SN: {serialNumber}). Model could not be determined. Please disconnect and reconnect the RTF USB cable");
                    }
                    else
                    {
                        var rtfModule = new RtfModule(serialNumber, product);
                        // Saving the pair lets later calls for this serial skip the model read.
                        m_rtfDevices.RtfDeviceList.Add(serialNumber, product);
                        rtfModule.RtfDeviceId = deviceId;
                        rtfModule.RtfParentPnpId = parentId;
                        rtfModule.Mode = RtfModule.RtfMode.IP;
                        rtfModule.IpAddress = ipAddress;
                        rtfModule.Port = port;
                        m_rtfDevices.Write(m_rtfListFileName);
                        newRtfModules.Add(rtfModule.SerialNumber, rtfModule);
                        m_logger?.LogInfo($"RTF connected: Model - {rtfModule.Model}, Serial - {rtfModule.SerialNumber}, IPAddress - {rtfModule.IpAddress}, Port - {rtfModule.Port}");
                    }
                }
                RtfModules = newRtfModules;
            } // lock
        }

        private string GetRtfModel(string ipAddress, string port)
        {
            string model = "";
            RTF rtf = new RTF(m_rtfConfigFile, null, m_ftdiMonitor);
            rtf.AddStreamFactory(new PdpStreamFactory("RtfPdp"));
            try
            {
                // An unparsable address or port throws inside the try. For example, port "abc"
                // raises a FormatException that is logged, and "" is returned.
                rtf.Connect(RtfConnectionStrings.Pdp("RtfPdp", IPAddress.Parse(ipAddress), int.Parse(port)));
                if (rtf.IsOpened)
                {
                    model = rtf.Model;
                    rtf.Close();
                }

                m_logger?.LogDebug("[RTFManager] Reading RTF Model: IP - " + ipAddress + ", Model - " + model);
            }
            catch (Exception e)
            {
                m_logger?.LogError($"[RTFManager] Error reading RTF Model ({ipAddress}:{port})", e);
            }
            finally
            {
                rtf.Dispose();
            }
            return model;
        }
    }
}
