/*
 * Handles the server's connection side: starting and stopping the web, FastCGI and WebSocket
 * servers and the USB monitors, tracking each client connection, and binding connections to
 * instruments or instrument groups. Every connection starts in m_portalConnections; Attach moves
 * it to m_instrumentConnections or m_instrumentGroupConnections and starts the instrument, and
 * Detach moves it back and pauses the instrument once no clients remain. Per-connection commands
 * look up the bound instrument and run while holding a lock on that object, so calls from
 * different connections to one instrument run one at a time. SystemConfiguration front end and
 * transceiver status entries are set to InUse or Available as instruments start, fail or lose
 * their last client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Gardezo.AceDriver;
using Gardezo.BpimCommon;
using static Gardezo.BpimCommon.SystemConfiguration;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.FtdiSharp;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using FastCgi;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace Gardezo.BpimBackEnd
{
    public partial class BpimServer : Wellebex.Bpim.Server, INotifyPropertyChanged
    {
        public override void RemoveIqa(string connectionId, string ipAddress)
        {
            // The transceiver manager resolves the IP address to a serial number, and that serial
            // is the key for everything removed below; an unknown address is only logged at debug
            // level, and nothing is removed.
            string serialNumber = IqaTransceiverManager.GetIqaSerial(ipAddress);
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                m_logger?.LogDebug($"Error removing iQA from server - IP Address: {ipAddress}");
                return;
            }

            m_logger?.LogInfo($"Removing iQA from server - IP Address: {ipAddress}, Serial number: {serialNumber}");

            // Remove the instrument from the server
            List<int> instrumentIdsToRemove = [];
            // Matches configured instruments by transceiver serial, so one iQA can back several
            // instruments; each running match is stopped and dropped from Instruments.
            foreach (var instrumentItem in SystemConfiguration.Instruments)
            {
                if (instrumentItem.Value.TransceiverSerialNumber == serialNumber)
                {
                    if (Instruments.TryGetValue(instrumentItem.Key, out Instrument instrument))
                    {
                        // Throws before any configuration entry is removed, so when an instrument
                        // still has clients, SystemConfiguration keeps all of this device's front
                        // end, transceiver and instrument entries.
                        if (instrument.ClientsCount > 0)
                            throw new InvalidOperationException("Tried to remove instrument while it is in use.");

                        // Locking the instrument makes the stop wait for any per-connection
                        // command (SetTxOn, Trigger and so on) that holds the same lock.
                        lock (instrument)
                        {
                            instrument.Stop().GetAwaiter().GetResult();
                        }
                        Instruments.TryRemove(instrumentItem.Key, out _);
                    }
                    // Configured instruments with no running instance are collected too, so their
                    // configuration entries are removed as well.
                    instrumentIdsToRemove.Add(instrumentItem.Key);
                }
            }
            // Closes the event client of only the first transceiver at this IP whose client is
            // CONNECTED; a transceiver in any other state is left alone.
            foreach (var transceiverItem in IqaTransceiverManager.Transceivers)
            {
                if ((ipAddress == transceiverItem.Value.IpAddress) && (transceiverItem.Value.EventClient.ClientStatus == IqaEventClient.ProtoManClientState.CONNECTED))
                {
                    transceiverItem.Value.EventClient.CloseConnection();
                    break;
                }
            }
            // The managers are removed by IP address, while the configuration dictionaries below
            // are keyed by the serial number looked up at the start.
            IqaTransceiverManager.RemoveDevice(ipAddress);
            IqaFrontEndManager.RemoveDevice(ipAddress);
            SystemConfiguration.FrontEnds.TryRemove(serialNumber, out _);
            SystemConfiguration.Transceivers.TryRemove(serialNumber, out _);
            // Configuration entries are removed only after the device is gone from both managers,
            // using the ids gathered in the first loop.
            foreach (var instrumentId in instrumentIdsToRemove)
            {
                m_logger?.LogDebug($"[RemoveIQA] Instrument ID: {instrumentId}");
                SystemConfiguration.Instruments.TryRemove(instrumentId, out _);
            }
            // Runs once, after all three configuration collections have been pruned.
            UpdateSystemConfiguration(false);
        }

        /// <summary>
        /// Lifecycle state that Start and Stop move through (Starting, Running, Stopping, Stopped),
        /// published to binding listeners through INotifyPropertyChanged.
        /// </summary>
        public ServerStatus ServerStatus
        {
            get
            {
                return m_serverStatus;
            }
            set
            {
                // PropertyChanged is raised on every assignment, even when the new value equals
                // the old one.
                m_serverStatus = value;
                OnPropertyChanged(nameof(ServerStatus));
            }
        }

        public override void Start()
        {
            // The parameterless override always redirects web server output.
            Start(true);
        }

        /// <summary>
        /// Starts the WebSocket base server, then FastCGI, then the web server; any of these three
        /// failing logs the port and throws WebException, which skips all later steps and leaves
        /// ServerStatus at Starting.
        /// </summary>
        public void Start(bool redirectWebServerOutput)
        {
            ServerStatus = ServerStatus.Starting;

            m_logger?.LogInfo("Starting Server");

            try
            {
                m_logger?.LogDebug("Starting Wellebex Server.");
                base.Start();
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Failed to start Server. Please check that the Websocket port (port {SystemConfiguration.ServerPorts.WebSocketServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to start WebSocket Server. Please check that the Websocket port (port {SystemConfiguration.ServerPorts.WebSocketServer}) is not being used by another application.\n Inner Exception: {ex}");
            }

            try
            {
                m_logger?.LogDebug("Starting CGI Server.");
                m_cgiServer.Start();
            }
            catch (Exception ex)
            {
                m_logger?.LogError($"Failed to start Server. Please check that the Fast CGI port (port {SystemConfiguration.ServerPorts.FastCgiServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to start FastCGI Server. Please check that the FastCGI port (port {SystemConfiguration.ServerPorts.FastCgiServer}) is not being used by another application.\n Inner Exception: {ex}");
            }

            try
            {
                m_logger?.LogDebug("Starting WebServer.");
                m_webServer.Start(redirectWebServerOutput);
            }
            catch (Exception ex)
            {
                m_logger?.LogDebug($"Failed to start WebServer. {ex}");
                m_logger?.LogError($"Failed to start Server. Please check that the Webserver port (port {SystemConfiguration.ServerPorts.WebServer}) is not being used by another application.", ex);
                throw new WebException($"Failed to start Web Server. Please check that the Web Server port (port {SystemConfiguration.ServerPorts.WebServer}) is not being used by another application.\n Inner Exception: {ex}");
            }

            // USB monitor and ACE scanning failures are only logged, so the server still reaches
            // Running without hardware detection.
            try
            {
                m_logger?.LogDebug("Starting USB Monitor.");
                m_ftdiMonitor.StartUSBMonitor();
            }
            catch (Exception ex)
            {
                m_logger?.LogError("Failed to start USB Monitor.", ex);
            }

            try
            {
                m_ace.StartScanning();
            }
            catch (Exception ex)
            {
                m_logger?.LogError("Failed to start ACE USB Monitor.", ex);
            }

            // Simulated modules are created after the hardware monitors have started and before
            // the status becomes Running.
            CreateSimulatedModules();

            m_logger?.LogInfo("Servers Started.");
            ServerStatus = ServerStatus.Running;
        }

        /// <summary>
        /// Removes and disposes every instrument group and then every instrument, with groups
        /// first; an exception from one item is swallowed so the remaining items are still
        /// disposed.
        /// </summary>
        public void DisposeInstruments()
        {
            // The keys are copied into a list first, and TryRemove skips any id another thread has
            // already removed.
            List<int> groupIds = new(InstrumentGroups.Keys);
            foreach (var id in groupIds)
            {
                try
                {
                    if (InstrumentGroups.TryRemove(id, out var group))
                    {
                        group.Dispose();
                        group = null;
                    }
                }
                catch { }
            }

            // Instruments are handled after all groups have been disposed, using the same
            // snapshot-and-TryRemove pattern.
            List<int> instrumentIds = new(Instruments.Keys);
            foreach (var id in instrumentIds)
            {
                try
                {
                    if (Instruments.TryRemove(id, out var instrument))
                    {
                        instrument.Dispose();
                        instrument = null;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Shuts everything down in a fixed order and keeps going past failures, so each step is
        /// attempted even if an earlier one threw; instruments are stopped but stay in Instruments,
        /// because only DisposeInstruments removes them.
        /// </summary>
        public override void Stop()
        {
            ServerStatus = ServerStatus.Stopping;

            m_logger?.LogDebug("Stopping servers.");

            // The null-conditional calls let Stop run even when a transceiver manager was never
            // created.
            IqaTransceiverManager?.DisableCheckPowerTimer();
            IbaTransceiverManager?.DisableCheckPowerTimer();
            BpimTransceiverManager?.DisableCheckPowerTimer();

            // Master locks are released before the instruments are stopped.
            UnlockAllInstruments();

            // Each instrument is stopped on its own, so one failure does not keep the others
            // running.
            foreach (var instrument in Instruments.Values)
            {
                try
                {
                    instrument.Stop().GetAwaiter().GetResult();
                }
                catch { }
            }

            // The web server gets its own try block, and a failure is only logged at debug level.
            try
            {
                m_webServer.Stop(10000);
            }
            catch (Exception ex)
            {
                m_logger?.LogDebug($"Failed to stop WebServer. {ex}");
            }

            try
            {
                m_cgiServer.Stop();
            }
            catch (Exception ex)
            {
                m_logger?.LogDebug($"Failed to stop CGI Server. {ex}");
            }

            try
            {
                m_ftdiMonitor.StopUSBMonitor();
            }
            catch (Exception ex)
            {
                m_logger?.LogDebug($"Failed to stop USB Monitor. {ex}");
            }

            try
            {
                m_ace.StopScanning();
            }
            catch { }

            // The WebSocket base server is stopped last, and any error from it is ignored.
            try
            {
                base.Stop();
            }
            catch { }

            m_logger?.LogInfo("Server Stopped.");
            // Stopped is set even if some of the steps above failed.
            ServerStatus = ServerStatus.Stopped;
        }

        /// <summary>
        /// unlocks all instruments in server.
        /// </summary>
        public void UnlockAllInstruments()
        {
            m_logger?.LogInfo("Unlocking all instruments");

            // A single try wraps the whole loop, so an exception from one instrument skips the
            // instruments after it; groups are still attempted in their own block below.
            try
            {
                foreach (var instrumentKvp in Instruments)
                {
                    instrumentKvp.Value.UnlockMaster();
                }
            }
            catch { }

            // Groups are unlocked in a separate try, so instrument failures do not keep them
            // locked.
            try
            {
                foreach (var groupKvp in InstrumentGroups)
                {
                    groupKvp.Value.UnlockMaster();
                }
            }
            catch { }
        }

        /// <summary>
        /// Every new connection starts as a portal client, and the client count property is
        /// re-published so bound views refresh.
        /// </summary>
        protected override void OnConnected(string connectionId)
        {
            m_logger?.LogInfo("Client connected: " + connectionId);
            AddPortalClient(connectionId);
            OnPropertyChanged(nameof(ServerConnectedClients));
        }

        /// <summary>
        /// Makes the connection a portal client whose notification events reach it; Detach uses it
        /// too when a connection goes back to the portal.
        /// </summary>
        private void AddPortalClient(string connectionId)
        {
            // TryAdd keeps any PortalClient already stored for this id, and the TryGetValue that
            // follows picks up whichever instance is in the dictionary.
            m_portalConnections.TryAdd(connectionId, new PortalClient(m_logger));
            if (m_portalConnections.TryGetValue(connectionId, out var client))
            {
                // The one-item list is captured by the handlers below, so this client's
                // notification events go only to this connection.
                var clients = new List<string> { connectionId };
                var notificationManager = client.NotificationManager;

                // Forwards the PortalClient's NotificationManager events through the server's
                // notification methods.
                notificationManager.NotificationAdded += (s, e) => OnNotificationAdded(e.Notification, clients);
                notificationManager.NotificationRemoved += (s, e) => OnNotificationRemoved(e.ID, clients);
                notificationManager.NotificationsCleared += (s, e) => OnNotificationsCleared(clients);
            }
        }

        /// <summary>
        /// Releases any instrument or group binding first and then drops the portal entry.
        /// </summary>
        protected override void OnDisconnected(string connectionId)
        {
            m_logger?.LogInfo("Client disconnected: " + connectionId);
            // Detach calls AddPortalClient, and the TryRemove that follows deletes that entry
            // again, so a disconnected id is left in none of the three dictionaries.
            if (m_instrumentConnections.ContainsKey(connectionId) || m_instrumentGroupConnections.ContainsKey(connectionId))
            {
                Detach(connectionId);
            }
            // Runs for every disconnect, whether or not the connection was attached.
            m_portalConnections.TryRemove(connectionId, out _);
            OnPropertyChanged(nameof(ServerConnectedClients));
        }

        /// <summary>
        /// Sums the counts of m_portalConnections and m_instrumentConnections; a null dictionary
        /// adds zero. Example: 2 portal connections and 3 instrument connections give 5.
        /// </summary>
        public int ServerConnectedClients
        {
            get
            {
                int clients = 0;

                if (m_portalConnections != null)
                {
                    clients += m_portalConnections.Count;
                }

                if (m_instrumentConnections != null)
                {
                    clients += m_instrumentConnections.Count;
                }

                return clients;
            }
        }

        /// <summary>
        /// Binds a connection to the instrument or instrument group with this id, creating it if
        /// needed, and starts it if it is not running; returns false on a creation failure and
        /// throws if the id is unknown or the start fails.
        /// </summary>
        public override bool Attach(string connectionId, int instrumentId)
        {
            m_logger?.LogDebug($"[BPIMServer] Attach - {connectionId}, {instrumentId}");

            Instrument instrument = null;
            InstrumentGroup instrumentGroup = null;
            bool started = false;

            // The lookup, creation and binding run under m_connectionLock, which also serializes
            // Detach and SetMaster; the instrument start further down runs after the lock is
            // released.
            lock (m_connectionLock)
            {
                if (SystemConfiguration.Instruments.ContainsKey(instrumentId))
                {
                    try
                    {
                        // A running instance is reused; CreateInstrument is called only when none
                        // is present in Instruments.
                        if (!Instruments.TryGetValue(instrumentId, out instrument))
                        {
                            instrument = CreateInstrument(instrumentId);
                            // A null result for a configured id is turned into an exception, so it
                            // is reported through the catch below.
                            if ((instrument == null) && SystemConfiguration.Instruments.TryGetValue(instrumentId, out var instrumentConfiguration))
                            {
                                throw new Exception($"Unable to create instrument: {instrumentConfiguration.Name}, (ID: {instrumentId})");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogError("Failed to attach to instrument.", ex);
                        // The error goes to the caller as a notification only while the connection
                        // is still a portal client; the method then returns false without binding
                        // anything.
                        if (m_portalConnections.TryGetValue(connectionId, out var client))
                        {
                            client.AddNotification(new Notification(NotificationType.Error, $"Failed to connect to instrument {instrumentId}", "", ex.Message));
                        }
                        return false;
                    }
                    if (instrument != null)
                    {
                        // A failed AddClient is only logged, and the connection is still recorded
                        // as bound on the next lines.
                        var clientAdded = instrument.AddClient(connectionId).GetAwaiter().GetResult();
                        if (!clientAdded)
                        {
                            m_logger?.LogWarning("Client " + connectionId + " was not added to instrument: " + SystemConfiguration.Instruments[instrumentId].Name);
                        }
                        // Moving the connection from the portal dictionary to the instrument
                        // dictionary is what routes later Poll and command calls to this
                        // instrument.
                        m_instrumentConnections[connectionId] = instrument;
                        m_portalConnections.TryRemove(connectionId, out PortalClient _);
                        // The invalid calibration warning goes only to the master connection, so
                        // other viewers do not receive it.
                        if (!instrument.CalibrationIsValid && instrument.Master == connectionId)
                        {
                            instrument.AddNotification(connectionId, new Notification(NotificationType.Warning, Strings.T("CalibrationSignatureInvalidTitle"), Strings.T("CalibrationSignatureInvalidMessage"), ""));
                        }
                    }
                    else
                        return false;
                }

                else if (SystemConfiguration.InstrumentGroups.ContainsKey(instrumentId))
                {
                    try
                    {
                        if (!InstrumentGroups.TryGetValue(instrumentId, out instrumentGroup))
                        {
                            instrumentGroup = CreateInstrumentGroup(instrumentId);
                            if ((instrumentGroup == null) && SystemConfiguration.InstrumentGroups.TryGetValue(instrumentId, out var groupConfiguration))
                            {
                                throw new Exception($"Unable to create instrument group: {groupConfiguration.Name}, (ID: {instrumentId})");
                            }
                            InstrumentGroups.TryAdd(instrumentId, instrumentGroup);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogError("Failed to attach to instrument group.", ex);
                        if (m_portalConnections.TryGetValue(connectionId, out var client))
                        {
                            client.AddNotification(new Notification(NotificationType.Error, $"Failed to connect to instrument group {instrumentId}", "", ex.Message));
                        }
                        return false;
                    }
                    if (instrumentGroup != null)
                    {
                        var clientAdded = instrumentGroup.AddClient(connectionId).GetAwaiter().GetResult();
                        if (!clientAdded)
                        {
                            m_logger?.LogWarning("Client " + connectionId + " was not added to instrument group: " + SystemConfiguration.InstrumentGroups[instrumentId].Name);
                        }
                        m_instrumentGroupConnections[connectionId] = instrumentGroup;
                        m_portalConnections.TryRemove(connectionId, out PortalClient _);
                        if (!instrumentGroup.CalibrationIsValid && instrumentGroup.IsMaster(connectionId))
                        {
                            instrumentGroup.AddNotification(connectionId, new Notification(NotificationType.Warning, Strings.T("CalibrationSignatureInvalidTitle"), Strings.T("CalibrationSignatureInvalidMessage"), ""));
                        }
                    }
                    else
                        return false;
                }
                else
                {
                    // An id found in neither configuration dictionary throws, unlike creation
                    // failures, which return false.
                    throw new InvalidOperationException($"Instrument or group with Id {instrumentId} not found");
                }
            }

            // This runs outside m_connectionLock, so a slow start does not block other connections
            // from attaching or detaching.
            if (instrument != null)
            {
                if (instrument.Status != InstrumentStatus.Running)
                {
                    m_logger?.LogDebug($"Starting instrument: {SystemConfiguration.Instruments[instrument.Id].Name} (Client ConnectionID: {connectionId})");
                    // `started` stays false when the instrument is already Running, so the check
                    // below also tests Status.
                    started = instrument.Start(true, false).GetAwaiter().GetResult();
                }
                // On success the instrument's front end and transceiver are marked InUse, and
                // InstrumentStatusChanged is called.
                if (started || instrument.Status == InstrumentStatus.Running)
                {
                    var config = SystemConfiguration.Instruments[instrument.Id];
                    // An Iba instrument configured with an RTF serial number has RTF power
                    // switched on when it is attached.
                    if ((config.InstrumentType == InstrumentType.Iba) && !string.IsNullOrWhiteSpace(config.RtfSerialNumber))
                    {
                        ((IbaFrontEnd)(object)instrument.Bpim.FrontEnd).RtfPowerOn = true;
                    }

                    SystemConfiguration.FrontEnds[config.FrontEndDeviceId].Status = ModuleStatus.InUse;
                    SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.InUse;
                    InstrumentStatusChanged();
                    m_logger?.LogDebug("Instrument attached");
                    return true;
                }
                // When the start fails, the modules are set back to Available and an exception is
                // thrown; the connection stays recorded in m_instrumentConnections, so a later
                // Detach or disconnect releases it.
                var conf = SystemConfiguration.Instruments[instrument.Id];
                SystemConfiguration.FrontEnds[conf.FrontEndDeviceId].Status = ModuleStatus.Available;
                SystemConfiguration.Transceivers[conf.TransceiverSerialNumber].Status = ModuleStatus.Available;
                InstrumentStatusChanged();
                throw new Exception("Failed to start instrument: " + SystemConfiguration.Instruments[instrument.Id].Name);
            }
            if (instrumentGroup != null)
            {
                if (instrumentGroup.Status != InstrumentStatus.Running)
                {
                    m_logger?.LogDebug($"Starting instrument group: {SystemConfiguration.InstrumentGroups[instrumentId].Name} (Client ConnectionID: {connectionId})");
                    started = instrumentGroup.Start().GetAwaiter().GetResult();
                }
                if (started || instrumentGroup.Status == InstrumentStatus.Running)
                {
                    // Every member of the group marks its own front end and transceiver InUse.
                    // Example: a group of instruments 3 and 5 marks two front ends and two
                    // transceivers.
                    foreach (var id in instrumentGroup.Instruments.Keys)
                    {
                        var config = SystemConfiguration.Instruments[id];
                        SystemConfiguration.FrontEnds[config.FrontEndDeviceId].Status = ModuleStatus.InUse;
                        SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.InUse;
                    }
                    InstrumentStatusChanged();
                    m_logger?.LogDebug("Instrument group attached");
                    return true;
                }
                // On a failed group start, every member's modules go back to Available before the
                // exception is thrown.
                foreach (var id in instrumentGroup.Instruments.Keys)
                {
                    var conf = SystemConfiguration.Instruments[id];
                    SystemConfiguration.FrontEnds[conf.FrontEndDeviceId].Status = ModuleStatus.Available;
                    SystemConfiguration.Transceivers[conf.TransceiverSerialNumber].Status = ModuleStatus.Available;
                }
                InstrumentStatusChanged();
                throw new Exception("Failed to start instrument group: " + SystemConfiguration.InstrumentGroups[instrumentId].Name);
            }
            return false;
        }

        /// <summary>
        /// Unbinds a connection from its instrument or group and returns it to portal status; the
        /// last client leaving pauses the instrument and releases its modules, but the instance
        /// stays in Instruments for reuse.
        /// </summary>
        public override void Detach(string connectionId)
        {
            m_logger?.LogDebug("Detach - " + connectionId);

            lock (m_connectionLock)
            {
                // The instrument dictionary is checked first; the group branch runs only when the
                // connection is not bound to a single instrument.
                if (m_instrumentConnections.TryRemove(connectionId, out var instrument) && instrument != null)
                {

                    // A departing master first releases any step measurement waiting on it, so the
                    // measurement is not left paused.
                    if (instrument.IsMaster(connectionId))
                    {
                        instrument.ContinueStepMeasurement(connectionId);
                    }

                    // A failed RemoveClient is only logged, and the rest of the detach still runs.
                    var clientRemoved = instrument.RemoveClient(connectionId).GetAwaiter().GetResult();
                    if (!clientRemoved)
                    {
                        m_logger?.LogWarning("Client " + connectionId + " was not removed from instrument: " + SystemConfiguration.Instruments[instrument.Id].Name);
                    }
                    // Clients still attached keep the instrument running and its modules InUse.
                    if (instrument.ClientsCount == 0)
                    {
                        try
                        {
                            if (instrument.Status == InstrumentStatus.Running)
                            {
                                m_logger?.LogDebug("Pausing instrument: " + SystemConfiguration.Instruments[instrument.Id].Name);
                                // The pause holds the same instrument lock as the per-connection
                                // commands, so it cannot interleave with one of them.
                                lock (instrument)
                                {
                                    instrument.Pause().GetAwaiter().GetResult();
                                }
                            }
                            // Errors while pausing or releasing modules are logged at debug level
                            // and swallowed, so the connection is still made a portal client
                            // below.
                            var config = SystemConfiguration.Instruments[instrument.Id];
                            SystemConfiguration.FrontEnds[config.FrontEndDeviceId].Status = ModuleStatus.Available;
                            SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.Available;

                            InstrumentStatusChanged();
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"[BPIMServer.Detach] Failed to detach. Exception: {ex}");
                        }
                    }
                    // Re-registers the connection as a portal client with fresh notification
                    // handlers.
                    AddPortalClient(connectionId);
                }
                else if (m_instrumentGroupConnections.TryRemove(connectionId, out var instrumentGroup) && instrumentGroup != null)
                {
                    // The group path mirrors the instrument path but has no step-measurement
                    // hand-off for the master.
                    var clientRemoved = instrumentGroup.RemoveClient(connectionId).GetAwaiter().GetResult();
                    if (!clientRemoved)
                    {
                        m_logger?.LogWarning("Client " + connectionId + " was not removed from instrument group: " + SystemConfiguration.InstrumentGroups[instrumentGroup.Id].Name);
                    }
                    // When the last client leaves, a running group is paused and the modules of
                    // every member are set back to Available.
                    if (instrumentGroup.ClientsCount == 0)
                    {
                        try
                        {
                            if (instrumentGroup.Status == InstrumentStatus.Running)
                            {
                                m_logger?.LogDebug("Pausing instrument group: " + SystemConfiguration.InstrumentGroups[instrumentGroup.Id].Name);
                                lock (instrumentGroup)
                                {
                                    instrumentGroup.Pause().GetAwaiter().GetResult();
                                }
                            }
                            foreach (var id in instrumentGroup.Instruments.Keys)
                            {
                                var config = SystemConfiguration.Instruments[id];
                                SystemConfiguration.FrontEnds[config.FrontEndDeviceId].Status = ModuleStatus.Available;
                                SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.Available;
                            }
                            InstrumentStatusChanged();
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"[BPIMServer.Detach] Failed to detach. Exception: {ex}");
                        }
                    }
                    // The connection returns to portal status even if the pause above failed.
                    AddPortalClient(connectionId);
                }
            }
        }

        /// <summary>
        /// A connection bound only to a group, or to nothing, gets an empty PollData rather than an
        /// error.
        /// </summary>
        public override PollData Poll(string connectionId)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                return instrument.Poll(connectionId);
            }
            return new PollData();
        }

        /// <summary>
        /// Returns an empty GroupPollData when the connection is not bound to a group.
        /// </summary>
        public override GroupPollData GroupPoll(string connectionId)
        {
            if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
            {
                return instrumentGroup.Poll(connectionId).GetAwaiter().GetResult();
            }
            return new GroupPollData();
        }

        /// <summary>
        /// The command pattern used from here on: look up the connection's instrument, run the call
        /// while holding that instrument's lock, and only log at debug level when the connection is
        /// not bound.
        /// </summary>
        public override void SetTxOn(string connectionId, TransmitterID id, bool on)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.SetTxOn(connectionId, id, on);
                }
            }
            else
            {
                m_logger?.LogDebug("SetTxOn Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        public override void SetTonesOn(string connectionId, bool tonesOn)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.SetTonesOn(connectionId, tonesOn).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("SetTonesOn Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Switches tones on every Running instrument at once, in parallel, each under its own
        /// lock; null is passed as the client id, and instruments that are not running are skipped.
        /// </summary>
        public override void SetAllInstrumentsTonesOn(string connectionId, bool txOn)
        {
            Parallel.ForEach(Instruments.Values, (instrument) =>
            {
                if (instrument.Status == InstrumentStatus.Running)
                {
                    lock (instrument)
                    {
                        instrument.SetTonesOn(null, txOn).GetAwaiter().GetResult();
                    }
                }
            });
        }

        /// <summary>
        /// Get the measurements from the instrument associated with the
        /// given connection ID.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <returns>The measurements.</returns>
        public override Dictionary<ModeId, MeasurementData> GetMeasurements(string connectionId)
        {
            // Measurements are read under the instrument lock, so they are not taken in the middle
            // of a command.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    return instrument.GetMeasurements();
                }
            }
            else
            {
                m_logger?.LogDebug("GetMeasurements Error. Client " + connectionId + " is not associated with an instrument");
                // An unbound connection receives an empty dictionary, never null.
                return new Dictionary<ModeId, MeasurementData>();
            }
        }

        /// <summary>
        /// Get the grouped measurements from the instrument group
        /// associated with the given connection ID.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <returns>The measurements.</returns>
        public override Dictionary<ModeId, MeasurementData> GetGroupedMeasurements(string connectionId, int instrumentId)
        {
            // instrumentId picks the member instrument whose measurements the group returns.
            if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
            {
                lock (instrumentGroup)
                {
                    return instrumentGroup.GetMeasurements(instrumentId);
                }
            }
            else
            {
                m_logger?.LogDebug("GetMeasurements Error. Client " + connectionId + " is not associated with an instrument group");
                return new Dictionary<ModeId, MeasurementData>();
            }
        }

        /// <summary>
        /// Reset the instrument associated with the given
        /// client connection ID.
        /// </summary>
        /// <param name="connectionId"></param>
        public override void Reset(string connectionId)
        {
            // Reset runs while holding the instrument lock; an unbound connection is only logged.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.Reset(connectionId).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("Reset Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Resets the peak data for the instrument associated with the given
        /// client connection ID.
        /// </summary>
        /// <param name="connectionId"></param>
        public override void ResetPeaks(string connectionId)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.ResetPeaks(connectionId).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("ResetPeaks Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Trigger the instrument associated with the given
        /// client connection ID.
        /// </summary>
        /// <param name="connectionId"></param>
        public override void Trigger(string connectionId, bool switchTxOn, bool tx1On, bool tx2On)
        {
            // A trigger failure becomes an error notification for this connection and is then
            // rethrown, so the caller sees it as well.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    try
                    {
                        instrument.Trigger(connectionId, switchTxOn, tx1On, tx2On).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        instrument.AddNotification(connectionId, new Notification(NotificationType.Error, "Error triggering measurement", ex.Message, ""));
                        throw;
                    }

                }
            }
            else
            {
                m_logger?.LogDebug("Trigger Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Wait for the instrument's front end power amp to power up
        /// after a Trigger call has been made.
        /// </summary>
        /// <param name="connectionId"></param>
        public void WaitForPowerOk(string connectionId)
        {
            // Errors are reported the same way as in Trigger: first a notification, then a
            // rethrow.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    try
                    {
                        instrument.WaitForPowerOk(connectionId).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        instrument.AddNotification(connectionId, new Notification(NotificationType.Error, "Error waiting for power ok", ex.Message, ""));
                        throw;
                    }
                }
            }
            else
            {
                m_logger?.LogDebug("WaitForPowerOk Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        public override void StopMeasurement(string connectionId)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.StopMeasurement(connectionId).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("StopMeasurement Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        public override void ResetState(string connectionId)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.ResetState(connectionId).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("ResetState Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Runs under m_connectionLock rather than the instrument lock, so master changes cannot
        /// overlap Attach or Detach; returns false when the connection is not bound.
        /// </summary>
        public override bool SetMaster(string connectionId, bool master)
        {
            lock (m_connectionLock)
            {
                if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
                {
                    return instrument.SetMaster(connectionId, master).GetAwaiter().GetResult();
                }
                else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
                {
                    return instrumentGroup.SetMaster(connectionId, master).GetAwaiter().GetResult();
                }
                else
                {
                    m_logger?.LogDebug("SetMaster Error. Client " + connectionId + " is not associated with an instrument");
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the use (Production or Factory) for the requesting client's instrument
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="use"></param>
        /// <returns></returns>
        public override bool SetUse(string connectionId, Use use)
        {
            // Single instruments are checked before groups, each call runs under its own object's
            // lock, and an unbound connection returns false.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    return instrument.SetUse(connectionId, use).GetAwaiter().GetResult();
                }
            }
            else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
            {
                lock (instrumentGroup)
                {
                    return instrumentGroup.SetUse(connectionId, use).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("SetUse Error. Client " + connectionId + " is not associated with an instrument");
                return false;
            }
        }

        /// <summary>
        /// The same instrument-then-group lookup as SetUse; this call is made synchronously, with
        /// no await.
        /// </summary>
        public override void SetLocked(string connectionId, bool locked)
        {
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.SetLocked(connectionId, locked);
                }
            }
            else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
            {
                lock (instrumentGroup)
                {
                    instrumentGroup.SetLocked(connectionId, locked);
                }
            }
            else
            {
                m_logger?.LogDebug("SetLocked Error. Client " + connectionId + " is not associated with an instrument");
            }
        }

        /// <summary>
        /// Sets the low noise spectrum measurement on/off for the instrument associated with the given client connection ID.
        /// </summary>
        /// <param name="connectionId">The connection of the portal client that is requesting this change.</param>
        /// <param name="lowNoiseMode">True enables the low noise spectrum mode, False disabled.</param>
        public override void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode)
        {
            // Applies only to single-instrument connections; a connection bound to a group falls
            // through to the debug log.
            if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
            {
                lock (instrument)
                {
                    instrument.SetLowNoiseSpectrumMode(connectionId, lowNoiseMode).GetAwaiter().GetResult();
                }
            }
            else
            {
                m_logger?.LogDebug("SetLowNoiseSpectrumMode Error. Client " + connectionId + " is not associated with an instrument");
            }
        }
    }
}
