/*
 * Tracks the RTF units that are reachable, over USB through the FTDI monitor or over IP, as
 * RTFModule objects keyed by serial number. A serial-to-model list kept in RTF/RTFDeviceList.xml
 * under the app data path is loaded first. When a unit's serial is not in that list, its model is
 * probed by briefly connecting to the unit, and the result is added to the list and saved so later
 * scans skip the probe. Both Refresh overloads rebuild the map from scratch under one lock and
 * then swap it into RTFs, so modules absent from a scan drop out.
 */
using System;
using System.Collections.Generic;
using Mirotix.Platform;
using Gardezo.FTDISharp;
using Gardezo.BPIM.FrontEnd;
using Gardezo.RtfCore;

namespace Gardezo.BPIM.DTP
{
    public class RTFManager
    {
        /// <summary>
        /// Replaced as a whole at the end of each refresh rather than edited in place. The
        /// constructor seeds it with every stored device in USB mode.
        /// </summary>
        public Dictionary<string, RTFModule> RTFs { get; private set; }
        private ILogger m_logger;
        private FTDIMonitor m_ftdiMonitor;
        /// <summary>
        /// Passed to each temporary RTF connection built to probe a model.
        /// </summary>
        private string m_rtfConfigFile;
        string m_rtfListFileName;
        /// <summary>
        /// Shared serial-to-model list. Every newly probed model is added here and written back to
        /// m_rtfListFileName.
        /// </summary>
        RTFDevices m_rtfDevices;
        /// <summary>
        /// Serializes both Refresh overloads, which read and replace RTFs and may add to the device
        /// list.
        /// </summary>
        private object m_scanLock = new object();


        public RTFManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, ILogger logger = null)
        {
            RTFs = new Dictionary<string, RTFModule>();
            m_logger = logger;

            string rtfDevicesDir = System.IO.Path.Combine(appDataPath, "RTF");
            if (!System.IO.Directory.Exists(rtfDevicesDir))
            {
                System.IO.Directory.CreateDirectory(rtfDevicesDir);
            }
            m_rtfListFileName = System.IO.Path.Combine(rtfDevicesDir, "RTFDeviceList.xml");
            // A missing file just yields an empty list.
            m_rtfDevices = new RTFDevices(m_rtfListFileName);

            // These seeded entries are all in USB mode, and Refresh carries over only IP entries.
            // The first scan therefore keeps only the stored units that actually appear among the
            // USB instruments.
            foreach (var rtf in m_rtfDevices.RTFDeviceList)
            {
                RTFs.Add(rtf.Key, new RTFModule(rtf.Key, rtf.Value));
            }

            m_rtfConfigFile = System.IO.Path.Combine(configurationDirectory, "Default.xml");

            m_ftdiMonitor = ftdiMonitor;
            // A failing first scan is printed and swallowed, so the manager is still constructed.
            // RTFs keeps the seeded entries, because Refresh assigns it only at its end.
            try
            {
                Refresh();
            }
            catch (Exception x)
            {
                Console.WriteLine("[RTFManager] Refresh exception: {0}", x);
            }
        }
        /// <summary>
        /// Rescans USB instruments of RTF type. A serial known to the device list gets a fresh USB
        /// module, an unknown serial already in RTFs keeps its existing module, and any other
        /// serial has its model probed. IP modules from the previous map are then copied over if
        /// their serial is in the device list.
        /// </summary>
        public void Refresh()
        {
            lock (m_scanLock)
            {
                Dictionary<string, RTFModule> newRTFs = new Dictionary<string, RTFModule>();
                foreach (var ftdiInfo in m_ftdiMonitor.UsbInstruments)
                {
                    if (ftdiInfo.Value.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
                    {
                        RTFModule foundRTF;
                        string model;
                        if (m_rtfDevices.RTFDeviceList.TryGetValue(ftdiInfo.Key, out model))
                        {
                            foundRTF = new RTFModule(ftdiInfo.Key, model)
                            {
                                RTFDeviceId = ftdiInfo.Value.DeviceId,
                                RTFParentPnpID = ftdiInfo.Value.ParentPnpID,
                                Mode = RTFModule.RTFMode.USB,
                                IPaddress = "",
                                Port = "",
                            };
                        }
                        else if (!RTFs.TryGetValue(ftdiInfo.Key, out foundRTF))
                        {
                            // Probes up to 3 times and stops at the first non-blank model. After
                            // each failure the USB port is cycled and the thread sleeps 3000 ms,
                            // so a silent unit holds the lock for at least 3 x 3000 = 9000 ms.
                            for (int i = 0; i < 3 && string.IsNullOrWhiteSpace(model); i++)
                            {
                                model = GetRTFModel(ftdiInfo.Key);
                                if (string.IsNullOrWhiteSpace(model))
                                {
                                    Console.WriteLine("[RTFManager] Failed to read RTF Model. Cycling USB port and retrying.");
                                    FTDIUtil.CycleUSBPort(ftdiInfo.Key);
                                    System.Threading.Thread.Sleep(3000);
                                }
                            }

                            // With no model, foundRTF stays null and the unit is left out of this
                            // scan. It is probed again on the next Refresh, since it is neither in
                            // the device list nor in RTFs.
                            if (string.IsNullOrWhiteSpace(model))
                            {
                                Log("RTF connected (SN: {0}). Model could not be determined. Please disconnect and reconnect the RTF USB cable", ftdiInfo.Key);
                            }

                            else
                            {
                                foundRTF = new RTFModule(ftdiInfo.Key, model);
                                // Adding to the device list before Write makes the probe a
                                // one-time cost per serial, across restarts too.
                                m_rtfDevices.RTFDeviceList.Add(ftdiInfo.Key, model);
                                foundRTF.RTFDeviceId = ftdiInfo.Value.DeviceId;
                                foundRTF.RTFParentPnpID = ftdiInfo.Value.ParentPnpID;
                                foundRTF.Mode = RTFModule.RTFMode.USB;
                                foundRTF.IPaddress = "";
                                foundRTF.Port = "";
                                m_rtfDevices.Write(m_rtfListFileName);
                                Log("RTF connected: Model - {0}, Serial - {1}", foundRTF.Model, foundRTF.SerialNumber);
                            }
                        }
                        // Null here means the probe failed. A module kept from the old map is
                        // re-added unchanged.
                        if (foundRTF != null)
                        {
                            newRTFs.Add(foundRTF.SerialNumber, foundRTF);
                        }
                    }
                }
                foreach (KeyValuePair<string, RTFModule> r in RTFs)
                {
                    // USB modules were all rebuilt above, so only IP ones need carrying over. An
                    // IP serial missing from the device list is logged and dropped.
                    if (r.Value.Mode == RTFModule.RTFMode.IP)
                    {
                        string model = "";
                        if (m_rtfDevices.RTFDeviceList.TryGetValue(r.Value.SerialNumber, out model))
                        {
                            // The copy keeps the old module's model rather than the list's value.
                            // It does not carry Status, which falls back to its default.
                            var name = new RTFModule(r.Value.SerialNumber, r.Value.Model)
                            {
                                RTFDeviceId = r.Value.RTFDeviceId,
                                RTFParentPnpID = r.Value.RTFParentPnpID,
                                IPaddress = r.Value.IPaddress,
                                Port = r.Value.Port,
                                Mode = r.Value.Mode
                            };
                            newRTFs.Add(name.SerialNumber, name);
                        }
                        else
                        {
                            Log("RTF Serial - {0} IPAddress - {1} Not found in RTFDeviceList", r.Value.SerialNumber, r.Value.IPaddress);
                        }
                    }
                }
                RTFs = newRTFs;
            }
        }

        /// <summary>
        /// Opens a throwaway USB connection to the unit with the given serial, reads its Model and
        /// closes it. Any exception is printed and an empty string is returned, which callers treat
        /// as a failed probe.
        /// </summary>
        private string GetRTFModel(string serialNumber)
        {
            string result = "";
            RTF rtf = new RTF(m_rtfConfigFile, null, m_ftdiMonitor);
            rtf.AddStreamFactory(new Gardezo.FtdiSharp.FtUsbStreamFactory("RtfUsb", Gardezo.Platform.Protoman.DeviceType.Rtf, -1, -1, 0));
            try
            {
                rtf.Connect(RtfConnectionStrings.Usb("RtfUsb", serialNumber));
                if (rtf.IsOpened)
                {
                    result = rtf.Model;
                    rtf.Close();
                }
                Console.WriteLine("[RTFManager] Reading RTF Model: SN - {0}, Model - {1}", serialNumber, result);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[RTFManager] Error reading RTF Model ({serialNumber}): {e}");
            }
            finally
            {
                // Runs on success and failure alike, so each attempt's RTF object is disposed
                // before the next one is built.
                rtf.Dispose();
                rtf = null;
            }
            return result;
        }

        /// <summary>
        /// Runs the same USB rescan as the other overload, but without port cycling between
        /// retries, then adds the one IP unit described by the arguments. IP modules already in
        /// RTFs are not copied over, so after this call the given unit is the only IP module.
        /// </summary>
        public void Refresh(string ipAddress, string port, string serialNumber, string deviceId, string parentId)
        {
            lock (m_scanLock)
            {
                Dictionary<string, RTFModule> newRTFs = new Dictionary<string, RTFModule>();
                string model = "";
                foreach (var ftdiInfo in m_ftdiMonitor.UsbInstruments)
                {
                    if (ftdiInfo.Value.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
                    {
                        model = "";
                        RTFModule foundRTF;
                        if (m_rtfDevices.RTFDeviceList.TryGetValue(ftdiInfo.Key, out model))
                        {
                            foundRTF = new RTFModule(ftdiInfo.Key, model)
                            {
                                RTFDeviceId = ftdiInfo.Value.DeviceId,
                                RTFParentPnpID = ftdiInfo.Value.ParentPnpID,
                                Mode = RTFModule.RTFMode.USB,
                                IPaddress = "",
                                Port = "",
                            };
                        }
                        else if (!RTFs.TryGetValue(ftdiInfo.Key, out foundRTF))
                        {
                            for (int i = 0; i < 3 && string.IsNullOrWhiteSpace(model); i++)
                            {
                                model = GetRTFModel(ftdiInfo.Key);
                                if (string.IsNullOrWhiteSpace(model))
                                {
                                    Console.WriteLine("[RTFManager] Failed to read RTF Model. retrying.");                                    
                                    System.Threading.Thread.Sleep(3000);
                                }
                            }

                            if (string.IsNullOrWhiteSpace(model))
                            {
                                Log("RTF connected (SN: {0}). Model could not be determined. Please disconnect and reconnect the RTF USB cable", ftdiInfo.Key);
                            }
                            else
                            {
                                foundRTF = new RTFModule(ftdiInfo.Key, model);
                                m_rtfDevices.RTFDeviceList.Add(ftdiInfo.Key, model);
                                foundRTF.RTFDeviceId = ftdiInfo.Value.DeviceId;
                                foundRTF.RTFParentPnpID = ftdiInfo.Value.ParentPnpID;
                                foundRTF.Mode = RTFModule.RTFMode.USB;
                                foundRTF.IPaddress = "";
                                foundRTF.Port = "";
                                m_rtfDevices.Write(m_rtfListFileName);
                                Log("RTF connected: Model - {0}, Serial - {1}, IPAddress - {2}, Port - {3}", foundRTF.Model, foundRTF.SerialNumber, foundRTF.IPaddress, foundRTF.Port);
                            }
                        }

                        if (foundRTF != null)
                        {
                            newRTFs.Add(foundRTF.SerialNumber, foundRTF);
                        }

                    }
                }

                // A serial already in the device list is added in IP mode without contacting the
                // unit. Otherwise the model is probed over IP using the same 3-try, 3000 ms retry
                // pattern.
                if (m_rtfDevices.RTFDeviceList.TryGetValue(serialNumber, out model))
                {
                    RTFModule rtfModule = new RTFModule(serialNumber, model)
                    {
                        RTFDeviceId = deviceId,
                        RTFParentPnpID = parentId,
                        Mode = RTFModule.RTFMode.IP,
                        IPaddress = ipAddress,
                        Port = port                        
                    };
                    newRTFs.Add(rtfModule.SerialNumber, rtfModule);
                }
                else
                {
                    model = "";
                    RTFModule foundRTF;
                    for (int i = 0; i < 3 && string.IsNullOrWhiteSpace(model); i++)
                    {
                        model = GetRTFModel(ipAddress, port);
                        if (string.IsNullOrWhiteSpace(model))
                        {
                            Console.WriteLine("[RTFManager] Failed to read RTF Model. retrying.");
                            System.Threading.Thread.Sleep(3000);
                        }
                    }

                    // If no model was read, the IP unit is not added to the new map.
                    if (string.IsNullOrWhiteSpace(model))
                    {
                        Log("RTF connected (SN: {0}). Model could not be determined. Please disconnect and reconnect the RTF USB cable", serialNumber);
                    }
                    else
                    {
                        foundRTF = new RTFModule(serialNumber, model);
                        m_rtfDevices.RTFDeviceList.Add(serialNumber, model);
                        foundRTF.RTFDeviceId = deviceId;
                        foundRTF.RTFParentPnpID = parentId;
                        foundRTF.Mode = RTFModule.RTFMode.IP;
                        foundRTF.IPaddress = ipAddress;
                        foundRTF.Port = port;
                        m_rtfDevices.Write(m_rtfListFileName);
                        newRTFs.Add(foundRTF.SerialNumber, foundRTF);
                        Log("RTF connected: Model - {0}, Serial - {1}, IPAddress - {2}, Port - {3}", foundRTF.Model, foundRTF.SerialNumber, foundRTF.IPaddress, foundRTF.Port);
                    }

                }

                RTFs = newRTFs;
            }
        }

        /// <summary>
        /// IP counterpart of the USB probe. The address and port are parsed inside the try, so a
        /// malformed address or a non-numeric port ends as an empty result rather than an
        /// exception.
        /// </summary>
        private string GetRTFModel(string ipAddress, string port)
        {
            string result = "";
            RTF rtf = new RTF(m_rtfConfigFile, null, m_ftdiMonitor);
            rtf.AddStreamFactory(new Gardezo.Pdp.PdpStreamFactory("RtfPdp"));
            try
            {
                rtf.Connect(RtfConnectionStrings.Pdp("RtfPdp", System.Net.IPAddress.Parse(ipAddress), int.Parse(port)));
                if (rtf.IsOpened)
                {
                    result = rtf.Model;
                    rtf.Close();
                }
                Console.WriteLine("[RTFManager] Reading RTF Model: IP - {0}, Model - {1}", ipAddress, result);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[RTFManager] Error reading RTF Model ({ipAddress}:{port}): {e}");
            }
            finally
            {
                rtf.Dispose();
                rtf = null;
            }
            return result;
        }


        /// <summary>
        /// Does nothing when no logger was given; the console output in this class is written
        /// regardless.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            m_logger?.Log(format, args);
        }

    }
}
