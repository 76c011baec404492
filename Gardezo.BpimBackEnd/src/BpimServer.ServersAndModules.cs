/*
 * Server bootstrap and hardware-event handling for the back end, as one part of a partial server
 * class. CreateAndConfigureServers brings up the WebSocket transport, a FastCGI server with its
 * API layer and a web server, and stops at the first stage that fails. The USB, ACE and IQA
 * handlers turn device arrivals, removals and power messages into module refreshes and status
 * changes in the shared SystemConfiguration. InstrumentStatusChanged derives each instrument's and
 * group's status from its front end and transceiver under m_systemConfigLock, then raises the
 * configuration-changed notification. That notification is what the save, refresh and simulation
 * paths end on.
 */
using FastCgi;
using Gardezo.AceDriver;
using Gardezo.BpimCommon;
using Gardezo.BpimCore;
using Gardezo.BpimCore.Aisg;
using Gardezo.BpimCore.Dtp;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.FtdiSharp;
using Gardezo.McpUsb;
using Gardezo.Platform;
using Wellebex.Bpim;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Runtime.CompilerServices;
using static Gardezo.FtdiSharp.FTDIUtil;


namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// A WebSocket Server based on Wellebex.Bpim.Server. The BPIM Server is responsible for changing modes of injected BPIMs,
    /// receiving control instructions from remote controllers and streaming data from BPIMs
    /// </summary>
    public partial class BpimServer : Server, INotifyPropertyChanged
    {
        /// <summary>
        /// Stages run in a fixed order: WebSocket, then FastCGI plus API, then web server. Each
        /// stage logs its error and rethrows a WebException naming the port it used, so a failure
        /// leaves the later stages unconfigured.
        /// </summary>
        public void CreateAndConfigureServers()
        {
            // Create BpimServer
            m_logger?.LogInfo("Configuring Server");
            // Configure attaches the WebSocket transport on the configured port; the second
            // constructor argument is passed through unchanged.
            try
            {
                // Configure Instance
                Configure(new WebSocketServerTransport(SystemConfiguration.ServerPorts.WebSocketServer, 10000000));
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Failed to configure Server. Please check that the WebSocket server port (port {SystemConfiguration.ServerPorts.WebSocketServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to configure WebSocket Server. Please check that the WebSocket Server port (port {SystemConfiguration.ServerPorts.WebSocketServer}) is not being used by another application.");
            }

            // FastCgi Server to establish communications between Webserver and API Server
            try
            {
                // FastCGI Server
                m_cgiServer = new FastCgiServer(null, SystemConfiguration.ServerPorts.FastCgiServer);
                // The handler is registered before the ApiServer is built around the same FastCGI
                // server, so the "port" route exists alongside whatever handlers the API adds.
                m_cgiServer.AddHandler(FastCgiServer.Visibility.Local, "port", PortRequestHandler);

                // API Server
                m_apiServer = new ApiServer(this, m_cgiServer, m_logger);
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Failed to start Server. Please check that the FastCGI Server port (port {SystemConfiguration.ServerPorts.FastCgiServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to configure FCGI Server. Please check that the FastCGI Server port (port {SystemConfiguration.ServerPorts.FastCgiServer}) is not being used by another application.");
            }

            // BPIM Web Server
            try
            {
                // Configure Web Server
                m_webServer = new WebServer(m_logger, m_appDataPath,
                    SystemConfiguration.ServerPorts.WebServer,
                    SystemConfiguration.ServerPorts.FastCgiServer);
                // Stop normal web server
                m_webServer.Stop(10000);

                // Log level to verbose
                LogLevel = LogLevel.Verbose;
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Failed to start Server. Please check that the Webserver port (port {SystemConfiguration.ServerPorts.WebServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to configure Web Server. Please check that the Web Server port (port {SystemConfiguration.ServerPorts.WebServer}) is not being used by another application.");
            }
        }

        /// <summary>
        /// Handles text messages from the transceiver manager; the event type comes from a
        /// substring of the message, and its payload is the field after the first '|'.
        /// </summary>
        public void ProcessIqaEvents(object sender, EventArgs<IqaEventArgs> e)
        {
            // Message received from transceiver manager
            string ipAddress = e.Value.IpAddress.ToString();
            string receivedIP = e.Value.IpAddress.ToString();
            // RTF modules reported this way are refreshed with this fixed port, together with the
            // sender's IP.
            string port = "9997";
            string serialNumber;
            string rtfDescription = "RTF";
            // Example: "RTFConnected|X" gives message[1] = "X", which becomes the FTDI device id
            // for the new RTF entry.
            if (e.Value.Message.Contains("RTFConnected"))
            {
                string[] message = e.Value.Message.Split('|');
                if (message[1] != null)
                {
                    FTDIDeviceInfo rtfDevice = new FTDIDeviceInfo(message[1], rtfDescription, rtfDescription, ipAddress);
                    serialNumber = rtfDevice.SerialNumber;
                    if (serialNumber != null)
                    {
                        // Registers or updates the RTF under the sender's IP, then persists the
                        // configuration and re-runs RTF auto-linking so a new RTF can be attached.
                        m_rtfManager.Refresh(receivedIP, port, rtfDevice.SerialNumber, rtfDevice.DeviceId, rtfDevice.ParentPnpID);
                        UpdateSystemConfiguration(false);
                        this.CheckRtfAutoLink();
                    }
                }
            }
            else if (e.Value.Message.Contains("RTFDisconnected"))
            {
                string[] message = e.Value.Message.Split('|');
                if (message[1] != null)
                {
                    FTDIDeviceInfo rtfDevice = new FTDIDeviceInfo(message[1], rtfDescription, rtfDescription, ipAddress);
                    serialNumber = rtfDevice.SerialNumber;
                    if (serialNumber != null)
                    {
                        // The module is removed by serial number before the parameterless Refresh,
                        // so that refresh works on a list that no longer holds it.
                        m_rtfManager.RtfModules.Remove(rtfDevice.SerialNumber);
                        m_logger?.LogDebug($"Gardezo {rtfDevice.Description}, (SN: {rtfDevice.SerialNumber}) removed");
                        m_rtfManager.Refresh();
                        UpdateSystemConfiguration(false);
                    }
                }
            }
            else if (e.Value.Message.Contains("IQAPowerStatus"))
            {
                // Example: "IQAPowerStatus|1" sets message[1] = "1"; any value other than "0" or
                // "1" changes nothing.
                string[] message = e.Value.Message.Split('|');
                if (message[1] != null)
                {
                    foreach (var trans in this.IqaTransceiverManager.Transceivers)
                    {
                        // Transceivers are matched by IP address, not serial number; every
                        // transceiver with the sender's IP is updated.
                        if (trans.Value.IpAddress == receivedIP)
                        {
                            m_logger?.LogDebug("IQA: " + trans.Value.IpAddress + "  Received IP: " + receivedIP);
                            if (SystemConfiguration.Transceivers.TryGetValue(trans.Key, out var confIQA))
                            {
                                if (message[1] == "0")
                                {
                                    m_logger?.LogDebug("IQA: " + trans.Value.IpAddress + " Powered OFF");
                                    // Power off marks the transceiver Injected and the front end
                                    // Available, but only when the transceiver was not already
                                    // Injected and a front end is configured under the same key.
                                    if (confIQA.Status != ModuleStatus.Injected)
                                    {
                                        if (SystemConfiguration.FrontEnds.TryGetValue(trans.Key, out var confTma))
                                        {
                                            m_logger?.LogDebug("IQA: " + trans.Value.IpAddress + " No Power");
                                            confIQA.Status = ModuleStatus.Injected;
                                            confTma.Status = ModuleStatus.Available;
                                            this.InstrumentStatusChanged();
                                        }
                                    }
                                }
                                else if (message[1] == "1")
                                {
                                    m_logger?.LogDebug("IQA: " + trans.Value.IpAddress + " Powered ON");
                                    // Power on makes both modules Available only when the
                                    // transceiver was Injected or Instrument_Not_Injected; any
                                    // other state is left as it is.
                                    if (confIQA.Status == ModuleStatus.Injected || confIQA.Status == ModuleStatus.Instrument_Not_Injected)
                                    {
                                        if (SystemConfiguration.FrontEnds.TryGetValue(trans.Key, out var confTma))
                                        {
                                            confIQA.Status = ModuleStatus.Available;
                                            confTma.Status = ModuleStatus.Available;
                                            m_logger?.LogDebug("IQA: " + trans.Value.IpAddress + " Available");
                                            this.InstrumentStatusChanged();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the app data path
        /// </summary>
        public string AppDataPath => m_appDataPath;

        /// <summary>
        /// Gets the notification manager
        /// </summary>
        public NotificationManager NotificationManager => m_notificationManager;

        /// <summary>
        /// Reacts to an MCP USB arrival by opening it as the single shared ACE (m_ace), probing it,
        /// then announcing it through OnPimPalConnected.
        /// </summary>
        private void OnAceConnected(object sender, McpDevice device)
        {
            // Only process newly connected ACE Devices
            if (!device.IsAce)
            {
                m_logger?.LogDebug($"USB Device inserted (SN: {device.SerialNumber}) is not an ACE standard");
                return;
            }

            string serialNumber = device.SerialNumber;
            try
            {
                if (serialNumber != null)
                {
                    // If there is another open ACE device that is different, alert the user
                    if (m_ace.IsOpen && m_ace.SerialNumber != serialNumber)
                    {
                        NotificationManager.AddNotification(new Notification(NotificationType.Warning, "Multiple ACE devices detected",
                            "Only one ACE device should be connected to the PC", "Please disconnect any connected ACE devices before connecting a new one"));
                    }

                    // Finally open the new device
                    m_logger?.LogDebug($"Opening ACE (SN: {device.SerialNumber})");
                    m_ace.Open(device);
                }
                else
                {
                    m_logger?.LogWarning($"[ACE.Open] Failed to open ACE. Serial Number is empty");
                }
            }
            catch (Exception ex)
            {
                // A failed Open can leave the device half open, so it is closed before returning.
                if (m_ace.IsOpen)
                {
                    m_ace.Close();
                }
                m_logger?.LogError("Failed to open ACE " + serialNumber + ". Please try reconnecting.", ex);
                return;
            }

            if (m_ace.IsOpen)
            {
                string model = m_ace.Model;
                m_logger?.LogInfo($"ACE Model {model} Serial {serialNumber} Connected");
                // Attempt to read temperature. If successful, add ACE as available
                try
                {
                    // The temperature reading only acts as a probe that the device responds; the
                    // value is discarded, and a null reading becomes 0.
                    double? temperature = Math.Round(m_ace.ReadTemperature_C() ?? 0, 1);
                }
                catch (Exception ex)
                {
                    {
                        // A failed probe returns without announcing the device, and m_ace stays
                        // open.
                        m_logger?.LogError("Failed to open ACE " + serialNumber + ". Please try reconnecting.", ex);
                        return;
                    }
                }
                m_logger?.LogInfo($"[BpimServer] ACE {m_ace.SerialNumber} opened");
                //Notify server that ACE is connected
                OnPimPalConnected(serialNumber, model, null);
            }
            else
            {
                m_logger?.LogWarning($"Failed to open ACE " + serialNumber + ". Please try reconnecting.");
            }
        }

        /// <summary>
        /// Closes the shared m_ace and announces disconnection for any removed device flagged as an
        /// ACE; the removed serial number is not compared with the open one.
        /// </summary>
        private void OnAceDisconnected(object sender, McpDevice device)
        {
            // Don't actually close the connections to avoid errors. They can be refreshed when the devise is reconnected
            // Only disconnect the ACE that has been removed from the device list
            if (m_ace is not null)
            {
                // Ensure the device is an ACE
                if (device.IsAce)
                {
                    m_ace.Close();
                    m_logger?.LogInfo("ACE " + device.SerialNumber + " Removed");
                    OnPimPalDisconnected(device.SerialNumber);
                }
            }
        }

        /// <summary>
        /// Marks a removed USB module as Instrument_Not_Injected. Transceivers are checked first,
        /// then RTFs, so a serial found in both is only treated as a transceiver.
        /// </summary>
        private void OnUsbDeviceRemoved(object sender, EventArgs<string> e)
        {
            m_logger?.LogInfo($"USB Device removed. SN: {e.Value}");
            // Make sure the device has a valid serial number
            if (string.IsNullOrWhiteSpace(e.Value)) return;

            // Get the base serial number (exclude port)
            string baseSerialNumber = e.Value.Split(':')[0];

            if (SystemConfiguration.Transceivers.TryGetValue(baseSerialNumber, out var tx))
            {
                tx.Status = ModuleStatus.Instrument_Not_Injected;
                // Only iBA transceivers pull their front end, stored under the same serial, into
                // the same status.
                if (tx.InstrumentType == InstrumentType.Iba && SystemConfiguration.FrontEnds.TryGetValue(baseSerialNumber, out var fe))
                {
                    fe.Status = ModuleStatus.Instrument_Not_Injected;
                }

                // InstrumentStatusChanged recomputes instrument and group status and raises the
                // configuration change; the RTF branch raises the change directly because RTFs
                // have no derived status.
                InstrumentStatusChanged();
            }
            else if (SystemConfiguration.Rtfs.TryGetValue(baseSerialNumber, out var rtf))
            {
                rtf.Status = ModuleStatus.Instrument_Not_Injected;
                OnSystemConfigurationChanged(SystemConfiguration);
            }
        }

        /// <summary>
        /// Finds the FTDI record for a newly inserted device, refreshes the manager for its type,
        /// then persists and re-runs the iBA and RTF auto-detection.
        /// </summary>
        private void OnUsbDeviceAdded(object sender, EventArgs<string> e)
        {
            // Ignore invalid serial numbers
            if (string.IsNullOrWhiteSpace(e.Value))
                return;
            m_logger?.LogInfo($"USB Device inserted. SN: {e.Value}");
            // Get the base serial number (exclude port)
            string baseSerialNumber = e.Value.Split(':')[0];

            // Fallback when the monitor has no instrument for the base serial: scan the live FTDI
            // list for an entry with that base serial and an "SI-" description (any case), then
            // look up its full serial in UsbDevices.
            if (!m_ftdiMonitor.UsbInstruments.TryGetValue(baseSerialNumber, out FTDIDeviceInfo device))
            {
                List<DeviceInfo> devActual = GetDeviceList();
                foreach (DeviceInfo FTdevice in devActual)
                {
                    if (FTdevice.SerialNumber.Split(':')[0] == baseSerialNumber && FTdevice.Description.ToUpper().StartsWith("SI-"))
                    {
                        for (int i = 0; i < m_ftdiMonitor.UsbDevices.Count; i++)
                        {
                            if (m_ftdiMonitor.UsbDevices[i].SerialNumber == e.Value)
                            {
                                device = m_ftdiMonitor.UsbDevices[i];
                                break;
                            }
                        }
                        // This break ends the scan after the first matching entry, whether or not
                        // UsbDevices held it, so device can remain null.
                        break;
                    }
                }

            }

            if (device == null)
                return;

            switch (device.DeviceType)
            {
                // These three types all refresh the BPIM front-end and transceiver managers.
                case FTDIDevices.DEVICE_TYPE.BPIM_F_TR:
                case FTDIDevices.DEVICE_TYPE.IqaTransceiver:
                case FTDIDevices.DEVICE_TYPE.IqaFrontEnd:
                    try
                    {
                        BpimFrontEndManager.Refresh();
                        BpimTransceiverManager.Refresh();
                    }
                    catch { }
                    break;
                case FTDIDevices.DEVICE_TYPE.IBA:
                    try
                    {
                        IbaFrontEndManager.Refresh();
                        IbaTransceiverManager.Refresh();
                    }
                    catch { }
                    break;
                case FTDIDevices.DEVICE_TYPE.RTF:
                    try
                    {
                        m_rtfManager.Refresh();
                    }
                    catch { }
                    break;
                case FTDIDevices.DEVICE_TYPE.AISG_MODEM:
                    try
                    {
                        m_aisgManager.Refresh();
                    }
                    catch { }
                    break;
                // ACE and unknown devices return before UpdateSystemConfiguration, so they change
                // no stored configuration here.
                case FTDIDevices.DEVICE_TYPE.MCP:
                    // Do nothing with ACE devices. For now, rely on any connections and do not scan like other devices
                    return;
                default:
                    return;
            }

            // Runs only after a successful type match. The true argument differs from the false
            // used by the other refresh paths in this file.
            UpdateSystemConfiguration(true);
            this.AutoDetectIba();
            this.CheckRtfAutoLink();
        }


        /// <summary>
        /// Called when a web request asks for the WebSocket server port
        /// </summary>
        /// <param name="server">the server that received the request</param>
        /// <param name="request">the web request object (contains information not video stream)</param>
        /// <returns></returns>
        private int PortRequestHandler(FastCgiServer server, FastCGIRequest request)
        {
            // Disposing the writer flushes the response into the request's output stream.
            using (StreamWriter writer = new StreamWriter(request.OutputStream))
            {
                // A CGI response starts with headers ending in a blank line, hence the double CRLF
                // before the body.
                writer.Write("Content-Type: application/json; charset=UTF-8\r\n\r\n");

                // Write out json data
                writer.Write("{{\"port\":{0}}}", SystemConfiguration.ServerPorts.WebSocketServer);
            }

            // The return value goes back to the FastCGI server; this handler always returns 0.
            return 0;
        }

        /// <summary>
        /// Gets or sets configuration storage
        /// </summary>
        public SystemConfigurationManager SystemConfigurationManager { get; private set; }


        /// <summary>
        /// Gets the underlying configuration
        /// </summary>
        public SystemConfiguration SystemConfiguration { get; private set; }


        /// <summary>
        /// Builds a new list on each read: the transceiver serial of each runtime instrument, in
        /// dictionary order.
        /// </summary>
        public List<string> ActiveInstruments
        {
            get
            {

                List<string> serialNumbers = new List<string>();
                foreach (Instrument instrument in Instruments.Values)
                {
                    serialNumbers.Add(instrument.Bpim.Transceiver.SerialNumber);
                }
                return serialNumbers;

            }
        }

        /// <summary>
        /// Each group is reported as Id-Name; a group with Id 3 and Name "North" gives "3-North".
        /// </summary>
        public List<string> ActiveInstrumentGroups
        {
            get
            {

                List<string> ids = new List<string>();
                foreach (InstrumentGroup group in InstrumentGroups.Values)
                {
                    ids.Add($"{group.Id}-{group.Name}");
                }
                return ids;
            }
        }



        // Refresh all modules. This requires checking the modules list one by one.
        private void RefreshModules()
        {
            // Each module family gets its own try, so an error in one family only logs at debug
            // level and does not skip the others.
            try
            {
                this.BpimFrontEndManager.Refresh();
                this.BpimTransceiverManager.Refresh();
            }
            catch (Exception ex)
            {
                this.m_logger?.LogDebug($"Error refreshing BPIM modules - {ex}");
            }
            try
            {
                this.IqaFrontEndManager.Refresh();
                this.IqaTransceiverManager.Refresh();
            }
            catch (Exception ex)
            {
                this.m_logger?.LogDebug($"Error refreshing iQA modules - {ex}");
            }
            try
            {
                this.IbaFrontEndManager.Refresh();
                this.IbaTransceiverManager.Refresh();
            }
            catch (Exception ex)
            {
                this.m_logger?.LogDebug($"Error refreshing iBA modules - {ex}");
            }
            try
            {
                // RTF and AISG share one try, so an RTF refresh error also skips the AISG refresh.
                this.m_rtfManager.Refresh();
                this.m_aisgManager.Refresh();
            }
            catch (Exception ex)
            {
                this.m_logger?.LogDebug($"Error refreshing RTF modules - {ex}");
            }
            // Runs after all refresh attempts, even failed ones, followed by the same
            // auto-detection steps as device insertion.
            UpdateSystemConfiguration(false);
            this.AutoDetectIba();
            this.CheckRtfAutoLink();
        }
        /// <summary>
        /// Raises the configuration-changed notification without recomputing instrument or group
        /// status.
        /// </summary>
        public void SystemSettingsChanged()
        {
            OnSystemConfigurationChanged(SystemConfiguration);
        }

        /// <summary>
        /// Derives statuses from the stored modules under m_systemConfigLock, then raises the
        /// change notification after the lock is released.
        /// </summary>
        public void InstrumentStatusChanged()
        {
            lock (m_systemConfigLock)
            {
                // Update instrument groups
                foreach (var (_, instrument) in SystemConfiguration.Instruments)
                {
                    // Every instrument is reset here, and group membership sets the flag again
                    // below, so instruments removed from all groups lose it.
                    instrument.IsPartOfAGroup = false;
                    SystemConfiguration.FrontEnds.TryGetValue(instrument.FrontEndDeviceId, out var fe);
                    SystemConfiguration.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out var trans);

                    // An instrument whose front end or transceiver is missing from the
                    // configuration keeps its previous status.
                    if (fe is not null && trans is not null)
                    {
                        // Checks run in priority order: both Available, then NoPower, then
                        // Instrument_Not_Injected, then a transceiver that is Injected, then
                        // NotConnected. A front end Instrument_Not_Injected and a transceiver
                        // NoPower give NoPower; a combination that matches none leaves the status
                        // unchanged.
                        if (fe.Status == ModuleStatus.Available && trans.Status == ModuleStatus.Available)
                        {
                            instrument.Status = ModuleStatus.Available;
                        }
                        else if (fe.Status == ModuleStatus.NoPower || trans.Status == ModuleStatus.NoPower)
                        {
                            instrument.Status = ModuleStatus.NoPower;
                        }
                        else if (fe.Status == ModuleStatus.Instrument_Not_Injected || trans.Status == ModuleStatus.Instrument_Not_Injected)
                        {
                            instrument.Status = ModuleStatus.Instrument_Not_Injected;
                        }
                        else if (trans.Status == ModuleStatus.Injected)
                        {
                            instrument.Status = ModuleStatus.Injected;
                        }
                        else if (fe.Status == ModuleStatus.NotConnected || trans.Status == ModuleStatus.NotConnected)
                        {
                            instrument.Status = ModuleStatus.NotConnected;
                        }
                    }
                }

                foreach (var (_, instrumentGroup) in SystemConfiguration.InstrumentGroups)
                {
                    // Assume it is available and override if it's not
                    instrumentGroup.Status = ModuleStatus.Available;
                    // Only group ids present in the configuration resolve to instruments; ids with
                    // no entry are simply not found here.
                    var instruments = SystemConfiguration.Instruments.Where(i => instrumentGroup.InstrumentIds.Contains(i.Key)).Select(i => i.Value).ToList();
                    foreach (var ins in instruments)
                    {
                        ins.IsPartOfAGroup = true;
                    }
                    // Missing members win over every other state: a group listing 3 ids with only
                    // 2 configured instruments is Instrument_Not_Injected.
                    if (instruments.Count < instrumentGroup.InstrumentIds.Count)
                    {
                        instrumentGroup.Status = ModuleStatus.Instrument_Not_Injected;
                    }
                    else if (instruments.Any(i => i.Status == ModuleStatus.Instrument_Not_Injected))
                    {
                        instrumentGroup.Status = ModuleStatus.Instrument_Not_Injected;
                    }
                    else if (instruments.Any(i => i.Status == ModuleStatus.Injected))
                    {
                        instrumentGroup.Status = ModuleStatus.Injected;
                    }
                    else if (instruments.Any(i => i.Status == ModuleStatus.NotConnected))
                    {
                        instrumentGroup.Status = ModuleStatus.NotConnected;
                    }
                    else if (instruments.Any(i => i.Status == ModuleStatus.NoPower))
                    {
                        instrumentGroup.Status = ModuleStatus.NoPower;
                    }
                }
            }

            OnSystemConfigurationChanged(SystemConfiguration);
        }

        /// <summary>
        /// Returns false without writing when no configuration is loaded; otherwise it writes under
        /// the lock and reports whether the write succeeded.
        /// </summary>
        public bool SaveSystemConfiguration()
        {
            if (SystemConfiguration is not null)
            {
                bool saved = true;
                try
                {
                    lock (m_systemConfigLock)
                    {
                        m_logger?.LogDebug($"[BPIMServer.SaveSystemConfiguration] Saving SystemConfiguration file.");
                        // The file is written from the manager, not from the SystemConfiguration
                        // property.
                        SystemConfigurationManager.Write(m_configurationFileName);
                    }
                }
                catch (Exception ex)
                {
                    m_logger?.LogError("Error saving System Configuration.", ex);
                    saved = false;
                }

                // Statuses are recomputed and the change is raised even when the write failed.
                InstrumentStatusChanged();
                return saved;
            }
            return false;
        }

        /// <summary>
        /// Loads the configuration from m_configurationFileName if the file exists, otherwise
        /// builds a default manager and tries to save it; SystemConfiguration is then set from the
        /// manager.
        /// </summary>
        private void CreateSystemConfiguration()
        {
            m_logger?.LogDebug($"[BPIMServer] Creating System Configuration.");
            lock (m_systemConfigLock)
            {
                if (File.Exists(m_configurationFileName))
                {
                    // Read from specified location
                    SystemConfigurationManager = new SystemConfigurationManager(m_appDataPath, m_configurationFileName, logger: m_logger);
                }
                else
                {
                    // Write Default File to Disk
                    SystemConfigurationManager = new SystemConfigurationManager(m_appDataPath, null, logger: m_logger);
                    // This runs inside m_systemConfigLock, and SaveSystemConfiguration takes the
                    // same lock again; C# locks are re-entrant on the same thread, so this does
                    // not deadlock.
                    SaveSystemConfiguration();
                }

                SystemConfiguration = SystemConfigurationManager.Configuration;
                if (SystemConfigurationManager.Configuration.CustomFeatures.GalvorioPimFinder)
                {
                    m_logger?.LogInfo("Custom features available: Huawei Pim Finder");
                }
                if (SystemConfigurationManager.EnableLogging)
                {
                    m_logger?.LogInfo($"Debug logging is enabled. Log files can be found at {Path.Combine(m_appDataPath, "Logs")}");
                }
            }
        }

        /// <summary>
        /// When simulation is enabled, gives each m_simDevices entry a simulated front end and
        /// transceiver, creating only missing ones so repeated calls keep existing instances.
        /// </summary>
        private void CreateSimulatedModules()
        {
            try
            {
                if (SystemConfiguration.EnableSimulatedInstruments)
                {
                    // Set up fake modules
                    foreach (var device in m_simDevices)
                    {
                        if (device.Value.FrontEnd == null)
                        {
                            m_logger?.LogInfo($"Creating simulated iBA - {device.Value.Model}");
                            // A missing configuration file name becomes "", so the path resolves
                            // to the Configuration/Core folder itself.
                            device.Value.FrontEnd = new SimulatedFrontEnd(device.Key, Path.Combine("Configuration", "Core", device.Value.ConfigurationFile ?? ""));
                        }

                        if (device.Value.Transceiver == null)
                        {
                            // The calibration path is null when no calibration file is named;
                            // otherwise it points under the app data Calibration/Transceiver
                            // folder.
                            device.Value.Transceiver = new SimulatedTransceiver(device.Key,
                                Path.Combine("Configuration", "Core", device.Value.ConfigurationFile ?? ""),
                                string.IsNullOrEmpty(device.Value.CalibrationFile) ? null : Path.Combine(m_appDataPath, "Calibration", "Transceiver", device.Value.CalibrationFile ?? ""), m_appDataPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and shown as an error notification instead of being thrown,
                // so startup continues.
                m_logger?.LogError("Error creating simulated modules", ex);
                m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Error creating simulated modules", "An error occurred while creating simulated modules.", ex.Message));
            }
            // Runs even when creation failed or simulation is off, so the stored configuration
            // reflects whatever modules now exist.
            UpdateSystemConfiguration(false);
        }
    }
}
