/*
 * Tracks every known device in one concurrent dictionary keyed by identifier and keeps it in step
 * with two sources: the static CaaManager events for devices found over stream factories, and the
 * IPAManager events for hub connections. Discovery, connect, disconnect, forget and clear requests
 * from callers change device state, and the event handlers update the same dictionary. Each
 * addition or removal is raised through DeviceAdded or DeviceRemoved. Bluetooth stream factories
 * are matched by a case-insensitive "bluetooth" substring of their key. InitDiscovery is the call
 * that attaches the DiscoveryComplete handler that clears IsScanning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Iva;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using GalaSoft.MvvmLight;
using Gardezo.IpaCommon;
using Wellebex.IpaHub;
using ConnectionInfo = Gardezo.IpaCommon.ConnectionInfo;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;

namespace Gardezo.UnifyShared
{
    /// <summary>
    /// Observable so bindings see IsScanning changes; Devices is the single registry that every
    /// handler reads and mutates, possibly from background threads.
    /// </summary>
    public class DeviceManager : ObservableObject
    {
        private NotificationManager m_notificationManager;
        /// <summary>
        /// Maps a device type and boot version to the bundled firmware file and its version;
        /// CheckFirmware indexes it directly, so a missing pair throws KeyNotFoundException.
        /// </summary>
        private IReadOnlyDictionary<(DeviceType type, string bootVersion), (string FileName, Version Version)> m_firmware;
        private bool m_isScanning;

        public event EventHandler<Platform.EventArgs<DeviceModel>> DeviceAdded;
        public event EventHandler<Platform.EventArgs<DeviceModel>> DeviceRemoved;
        public event EventHandler<Platform.EventArgs<string>> DeviceConnected;
        public event EventHandler<Platform.EventArgs<string>> DeviceDisconnected;

        public DeviceManager(NotificationManager notificationManager)
        {
            // A concurrent dictionary because CaaManager and IPAManager callbacks and the Task.Run
            // connect loop touch it off the caller's thread.
            Devices = new ConcurrentDictionary<string, DeviceModel>();
            m_notificationManager = notificationManager;
            m_firmware = CaaResources.Firmware;

            //Register for the CaaManager events
            CaaManager.Added += OnCaaAdded;
            CaaManager.Removed += OnCaaRemoved;
            CaaManager.StateChanged += OnStateChanged;
            CaaManager.Connected += OnConnected;
            CaaManager.Disconnected += OnDisconnected;
            CaaManager.Error += OnError;
            CaaManager.ConnectionOptionAdded += OnConnectionOptionAdded;
            CaaManager.ConnectionOptionRemoved += OnConnectionOptionRemoved;
            CaaManager.RssiChanged += OnRssiChanged;
            CaaManager.UnknownDeviceAdded += OnUnknownDeviceAdded;

            // The factory is added before the ConnectionAdded handler is attached.
            IPAManager.AddConnectionFactory(new FinderConnectionFactory());
            IPAManager.ConnectionAdded += OnIPAConnectionAdded;
            IPAManager.ConnectionRemoved += OnIPAConnectionRemoved;
        }

        public void InitDiscovery()
        {
            CaaManager.StartDiscovery(null);

            // Key names are matched by substring, so any factory key containing "bluetooth" in any
            // case qualifies.
            List<string> sfs = CaaManager.StreamFactories.Keys.Where(sf => sf.Contains("bluetooth", StringComparison.InvariantCultureIgnoreCase)).ToList();
            foreach (string streamFactory in sfs)
            {
                if (CaaManager.StreamFactories.TryGetValue(streamFactory, out var stream))
                {
                    // IsScanning is cleared only here or in StopDiscovery, so StartDiscovery stays
                    // blocked until one of them runs.
                    stream.DiscoveryComplete += _ => IsScanning = false;

                    // A remembered device is tied to a factory when its connection string contains
                    // that factory's key, which lets previously used devices be re-registered
                    // without a scan.
                    foreach (RememberedDevice rd in AppResources.ConfigurationManager.AppState.RememberedDevices.Where(d => d.ConnectionString.Contains(streamFactory)))
                    {
                        CaaManager.AddConnection(stream, rd.Identifier, rd.DeviceType, rd.ConnectionType, rd.ConnectionString);
                    }
                }
            }

            // The IPA side is started only after all remembered Bluetooth connections have been
            // queued.
            IPAManager.Start();
        }

        public void AddDevice(DeviceModel device)
        {
            // With a duplicate identifier, TryAdd keeps the existing entry, yet DeviceAdded still
            // fires with the passed model; the other AddDevice overload overwrites instead.
            Devices.TryAdd(device.Identifier, device);
            FireDeviceAdded(new Platform.EventArgs<DeviceModel>(device));
        }

        /// <summary>
        /// Lazily evaluated, so each enumeration reflects the current states; callers that need a
        /// stable set take a snapshot, as SyncIvasAsync does with ToList.
        /// </summary>
        public IEnumerable<Caa> ConnectedIvas 
            => Devices.Values
                      .Where(d => d is CaaDeviceModel && d.DeviceType == DeviceType.Iva && d.State == DeviceState.Connected)
                      .Select(d => (d as CaaDeviceModel).Caa);

        public async Task SyncIvasAsync(CancellationToken cancellationToken)
        {
            // Drift compensation is paused for the whole sync and restarted in finally, so a
            // cancelled or failed sync still leaves it running.
            Syncer.StopDriftCompensation();
            try
            {
                await Syncer.SyncAsync(ConnectedIvas.ToList(), cancellationToken, 10);
            }
            finally
            {
                Syncer.StartDriftCompensation();
            }
        }

        public ConcurrentDictionary<string, DeviceModel> Devices { get; private set; }

        public bool IsScanning
        {
            get
            {
                return m_isScanning;
            }

            private set
            {
                Set(ref m_isScanning, value);
            }
        }

        public IReadOnlyDictionary<(DeviceType type, string bootVersion), (string FileName, Version Version)> Firmware
        {
            get { return m_firmware; }
        }

        public async Task<string> AddNetworkDevice(string host, bool showPopup)
        {
            try
            {
                // The blocking AddConnection runs on the thread pool; the hub is reached over a
                // WebSocket on port 8081 of the given host.
                await Task.Run(() => IPAManager.AddConnection(new ConnectionInfo(ConnectionType.IpaHub, host, null, null, new WebSocketClientTransport { Host = host, Port = 8081 })));
            }
            catch (ProtocolException pe)
            {
                // A ProtocolException means the host answered. Only when both sides use the same
                // protocol name is it treated as a version conflict; otherwise the host counts as
                // unreachable.
                Log("Failed to add network device: {0}", pe);
                if (pe.ServerProtocolName == pe.ClientProtocolName)
                {
                    string errorMessage = GetProtocolExceptionMessage(pe);
                    if (showPopup)
                    {
                        await ShowProtocolExceptionPopup(errorMessage);
                    }
                    else
                    {
                        // Without a popup the caller receives the upgrade message key to display
                        // itself.
                        return errorMessage;
                    }
                }
                else
                {
                    // Devices cannot be reached
                    return "Devices_CannotBeReached";
                }
            }
            catch (Exception ex)
            {
                Log("Failed to add network device: {0}", ex);
                // Devices cannot be reached
                return "Devices_CannotBeReached";
            }
            // Null means success, or that the version conflict has already been shown in a popup.
            return null;
        }

        private string GetProtocolExceptionMessage(ProtocolException pe)
        {
            // Both versions are parsed with System.Version, so a malformed version string throws
            // here.
            var serverProtocolVersion = new Version(pe.ServerProtocolVersion);
            var clientProtocolVersion = new Version(pe.ClientProtocolVersion);
            // Example: server "2.1" against client "2.0" compares greater, so the app side needs
            // upgrading; equal or older server versions point to the device side.
            return serverProtocolVersion > clientProtocolVersion ? "Devices_AppNeedsUpgrade" : "Devices_IpaNeedsUpgrade";
        }

        private async Task ShowProtocolExceptionPopup(string message)
        {
            // Without a Popupper, answer stays false and nothing opens.
            bool answer = AppResources.Popupper != null;
            if (answer)
                answer = await AppResources.Popupper.Prompt("Error_ConnectionFailure", message, "Update", "Cancel");
            if (answer)
            {
                // Opens the download page only when the user picks "Update"; a null UriHandler
                // silently skips it.
                AppResources.UriHandler?.OpenUri(new Uri("https://www.gardezo.com/en/resource-center/software-downloads?category=All&s=iPA+Software"));
            }
        }

        private void OnIPAConnectionAdded(ConnectionInfo connectionInfo)
        {
            // The first connection for an identifier creates the model; later ones add an extra
            // connection option to the same model.
            if (!Devices.TryGetValue(connectionInfo.Identifier, out DeviceModel device))
            {
                device = new IPADeviceModel(connectionInfo);
                AddDevice(connectionInfo.Identifier, device);
            }
            else
            {
                var ipaDevice = device as IPADeviceModel;
                ipaDevice.ConnectionOptions.Add(connectionInfo.Type, connectionInfo);
                // A USB option becomes the active connection type only while the device is
                // disconnected, so a live connection is never switched underneath.
                if (connectionInfo.Type == ConnectionType.Usb && ipaDevice.State == DeviceState.Disconnected)
                {
                    ipaDevice.ConnectionType = ConnectionType.Usb;
                }
            }
        }

        private void OnIPAConnectionRemoved(ConnectionInfo connectionInfo)
        {
            if (Devices.TryGetValue(connectionInfo.Identifier, out DeviceModel device))
            {
                var ipaDevice = device as IPADeviceModel;
                ipaDevice.ConnectionOptions.Remove(connectionInfo.Type);
                // Falls back to the first remaining option, or to the enum default when none
                // remain.
                ipaDevice.ConnectionType = ipaDevice.ConnectionOptions.Keys.FirstOrDefault();
                // A device is dropped only after its last connection option disappears;
                // FireDeviceRemoved then disposes the model.
                if (ipaDevice.ConnectionOptions.Count == 0)
                {
                    IPAManager.RemoveDevice(connectionInfo.Identifier);
                    if (Devices.TryRemove(connectionInfo.Identifier, out DeviceModel removed))
                    {
                        FireDeviceRemoved(new Platform.EventArgs<DeviceModel>(removed));
                    }
                }
            }
        }

        /// <summary>
        /// Start looking for devices using the factories.
        /// </summary>
        /// <param name="showPopup">Indicates whether to show a popup if we can not scan or not.</param>
        public void StartDiscovery(bool showPopup)
        {
            // Guards against starting a second scan while one is still marked as running.
            if (IsScanning)
            {
                return;
            }

            // Discover all iVA/iWA devices.
            List<string> bluetoothStreamFactories = CaaManager.StreamFactories.Keys.Where(sf => sf.Contains("bluetooth", StringComparison.InvariantCultureIgnoreCase)).ToList();

            if (bluetoothStreamFactories.Count > 0)
            {
                // The flag is set before the factories start, so a DiscoveryComplete that fires at
                // once still clears it.
                IsScanning = true;
                foreach (string streamFactory in bluetoothStreamFactories)
                {
                    CaaManager.StreamFactories[streamFactory].StartDiscovery();
                }
            }
            else if (showPopup)
            {
                // The alert appears only when no Bluetooth factory exists and the caller asked for
                // it; a null Popupper skips it.
                AppResources.Popupper?.Alert("ScanFailed", "Devices_BluetoothUnavailableGeneric", "Ok");
            }
        }

        public void AddDevice(string identifier, Models.DeviceModel model)
        {
            // Indexer assignment replaces any existing model with the same identifier, and
            // DeviceAdded fires either way.
            Devices[identifier] = model;
            FireDeviceAdded(new Platform.EventArgs<DeviceModel>(model));
        }

        public async Task ClearDevicesAsync()
        {
            foreach (var model in Devices.Values)
            {
                // Only disconnected devices that are not remembered are removed. Enumerating a
                // ConcurrentDictionary while RemoveAsync deletes entries does not throw.
                if (model.State == DeviceState.Disconnected && !AppResources.ConfigurationManager.AppState.RememberedDevices.Any(rd => rd.Identifier == model.Identifier))
                {
                    await RemoveAsync(model);
                }
            }
        }

        private async Task RemoveAsync(DeviceModel model)
        {
            // IPA devices are removed here directly; CAA devices are handed to CaaManager, and
            // their registry entry goes away through the OnCaaRemoved callback.
            if (model is IPADeviceModel)
            {
                IPAManager.RemoveDevice(model.Identifier);
                if (Devices.TryRemove(model.Identifier, out _))
                {
                    FireDeviceRemoved(new Platform.EventArgs<DeviceModel>(model));
                }
            }
            else if (model is CaaDeviceModel caa)
            {
                await CaaManager.RemoveAsync(caa.Identifier);
                foreach (var pair in caa.Caa.ConnectionOptions)
                {
                    // Each connection string names its stream factory under the "Stream" key, so
                    // the discovered entry is cleared from the factory that found it and can be
                    // found again on the next scan.
                    var cp = new ConnectionParameters(pair.Value.ConnectionString);
                    string streamName = cp.GetString("Stream", false, null);
                    // The factory indexer throws if the named stream is not registered.
                    IStreamFactory factory = CaaManager.StreamFactories[streamName];
                    factory.RemoveDiscoveredDevice(cp);
                }
            }
        }

        public void StopDiscovery()
        {
            List<string> sfs = CaaManager.StreamFactories.Keys.Where(sf => sf.Contains("bluetooth", StringComparison.InvariantCultureIgnoreCase)).ToList();
            foreach (string streamFactory in sfs)
            {
                CaaManager.StreamFactories[streamFactory].StopDiscovery();
            }
            // Cleared even if no factory was running, which also unblocks StartDiscovery.
            IsScanning = false;
            // Signal strength only has meaning during a scan, so every device's RSSI is reset to
            // null.
            foreach (var pair in Devices)
            {
                pair.Value.RSSI = null;
            }
        }

        /// <summary>
        /// Forget a device so that Unify won't try to connect to it on future startups.
        /// </summary>
        /// <param name="identifier">The identifier of the device to forget.</param>
        public async Task ForgetAsync(string identifier)
        {
            // Unlike DisconnectAsync, an unknown identifier throws here.
            if (!Devices.TryGetValue(identifier, out DeviceModel model))
                throw new ArgumentException("Unknown device with identifier " + identifier);

            // Disconnect and removal happen only if the device was actually in the remembered
            // list; otherwise the call does nothing.
            if (AppResources.ConfigurationManager.AppState.RemoveRememberedDevice(identifier))
            {
                await DisconnectAsync(identifier);

                await RemoveAsync(model);
            }
        }

        /// <summary>
        /// Connect to the selected device
        /// </summary>
        /// <param name="identifier">The identifier of the device to connect to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public Task ConnectAsync(string identifier)
        {
            // Discovery is stopped before a user-initiated connect, and that connect gets no
            // retries.
            StopDiscovery();
            return ConnectAsync(identifier, 0);
        }

        private Task ConnectAsync(string identifier, int retryCount)
        {
            Log("Connecting to {0} with {1} retries", identifier, retryCount);
            if (!Devices.TryGetValue(identifier, out DeviceModel model))
                throw new ArgumentException("Unknown device with identifier " + identifier);

            // A device that is already connecting or connected completes at once, so repeated
            // clicks do not start parallel attempts.
            if (model.State == DeviceState.Connecting || model.State == DeviceState.Connected)
            {
                Log($"Connecting to {identifier}, but device is already {model.State}");
                return Task.CompletedTask;
            }

            return Task.Run(async () =>
            {
                // The state is checked again inside the task because it can change between the
                // earlier check and the task starting.
                if (model.State < DeviceState.Connecting)
                {
                    model.State = DeviceState.Connecting;
                    int attempts = 0;
                    Exception exception = null;
                    // The loop runs retryCount + 1 times; with retryCount 2 there are three
                    // attempts, with a 2000 ms pause before the second and the third.
                    while (attempts <= retryCount)
                    {
                        ++attempts;
                        if (attempts > 1)
                        {
                            // Have good connections starting early in case the scan is still running.
                            await Task.Delay(2000);
                        }
                        try
                        {
                            Log("Connecting to {0} using {1}. Attempt {2}. {3} retries allowed.", model.Identifier, model.ConnectionType, attempts, retryCount);
                            await model.ConnectAsync();
                            Log("Connected to {0}. State: {1}", model.Identifier, model.State);
                            //Connected and running.
                            FireDeviceConnected(new Platform.EventArgs<string>(identifier));

                            // PS-631: Calibration Signature invalid
                            if ((model is IPADeviceModel) && !model.CalibrationSignatureIsValid)
                            {
                                AppResources.Popupper?.Alert("CalibrationSignatureInvalidTitle", "CalibrationSignatureInvalidMessage", "Ok");
                            }

                            // The first successful attempt ends the task; failures only record the
                            // latest exception and loop again.
                            return;
                        }
                        catch (Exception e)
                        {
                            exception = e;
                        }
                    }

                    // Reached when every attempt threw; attempts then equals retryCount + 1.
                    if (attempts > retryCount) 
                    {
                        AppResources.Sentry.TrackEvent("Device.Connect.Fail");
                        Log("Exceeded maximum number of reconnection attempts");

                        // The state goes back to Disconnected before any user feedback, so the
                        // device can be connected again.
                        model.State = DeviceState.Disconnected;

                        // A protocol conflict gets the upgrade popup; other failures become a
                        // notification carrying the exception text.
                        if (exception is ProtocolException pe)
                        {
                            await ShowProtocolExceptionPopup(GetProtocolExceptionMessage(pe));
                        }
                        else if (exception != null)
                        {
                            string error = "Error_ConnectionFailure";
                            // The message separates a failed automatic reconnect (retries above
                            // zero) from a single failed user connect.
                            string errorMessage = retryCount>0 ? "Error_ExceededMaximumNumberOfReconnectionAttempts" :"Error_FailedToConnect";
                            string ex = exception.ToString();
                            m_notificationManager.AddNotification(new Notification(NotificationType.Error, error, errorMessage, ex));
                        }

                        // A device that is not remembered is removed after a failed connect;
                        // remembered devices stay listed for later attempts.
                        if (!AppResources.ConfigurationManager.AppState.RememberedDevices.Any(rd => rd.Identifier == model.Identifier))
                        {
                            // Connection failed for first time, remove device since we can not trust it
                            await RemoveAsync(model);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Disconnect any connected devices.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DisconnectAllAsync()
        {
            // Selects devices whose state is at or past Connecting, so attempts still in progress
            // are cancelled too; the disconnects run concurrently.
            var disconnectTasks = Devices.Where(d => d.Value.State >= DeviceState.Connecting)
                .Select(device => DisconnectAsync(device.Key))
                .ToList();

            await Task.WhenAll(disconnectTasks);
        }

        /// <summary>
        /// Disconnect the selected device.
        /// </summary>
        /// <param name="identifier">The identifier of the device to disconnect.</param>
        /// <param name="turnOff">Indicates whether the device should be turned off.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DisconnectAsync(string identifier, bool turnOff = false)
        {
            Log("Disconnecting from {0}", identifier);
            if (!Devices.TryGetValue(identifier, out DeviceModel model))
            {
                Log("Unknown device with identifier " + identifier);
                return;
            }

            // Failed and Disconnected devices are skipped, so calling this twice is harmless.
            if (model.State == DeviceState.Failed || model.State == DeviceState.Disconnected)
            {
                Log($"Disconnecting from {identifier}, but device is already {model.State}");
                return;

            }
            // Disconnecting is set before the await so that concurrent connect calls see the
            // device as busy.
            model.State = DeviceState.Disconnecting;

            await model.DisconnectAsync(turnOff);

            // DeviceDisconnected fires only after the model's own disconnect completes; if it
            // throws, the event is not raised.
            FireDeviceDisconnected(new Platform.EventArgs<string>(identifier));
        }

        private void OnCaaAdded(Caa caa)
        {
            var model = new CaaDeviceModel(caa);

            // Get instrument type if exist from RememberedDevices
            RememberedDevice rd = AppResources.ConfigurationManager.AppState.RememberedDevices.FirstOrDefault(x => x.Identifier == model.Identifier);
            // A remembered entry restores the instrument model, which the live device alone does
            // not report here.
            if (rd != null)
            {
                model.InstrumentModel = rd.Model;
            }

            // Overwrites any existing entry with the same identifier, so a re-added device
            // replaces its stale model.
            Devices[model.Identifier] = model;
            FireDeviceAdded(new Platform.EventArgs<DeviceModel>(model));
        }

        private void OnCaaRemoved(Caa caa)
        {
            // DeviceRemoved fires only if the entry was still present, which avoids a double event
            // after RemoveAsync or OnIPAConnectionRemoved.
            if (Devices.TryRemove(caa.Identifier, out DeviceModel removed))
            {
                FireDeviceRemoved(new Platform.EventArgs<DeviceModel>(removed));
            }
        }

        private void OnConnectionOptionAdded(Caa caa, ConnectionType type)
        {
            // USB is taken over only for a device that is already connected; a disconnected device
            // keeps its chosen type.
            if (caa.State == CaaState.Connected // We are already connected
                && type == ConnectionType.Usb   // Add usb to the connection options
                && Devices.TryGetValue(caa.Identifier, out DeviceModel model))
            {
                model.ConnectionType = ConnectionType.Usb;
            }
        }

        private async void OnConnectionOptionRemoved(Caa caa, ConnectionType type)
        {
            // With no options left the device cannot be reached, so it is disconnected and removed
            // from CaaManager, which in turn drives OnCaaRemoved.
            if (caa.ConnectionOptions.Count == 0)
            {
                // The device we are trying to connect with has disconnected.
                await caa.DisconnectAsync();
                await CaaManager.RemoveAsync(caa.Identifier);
            }
            else if (Devices.TryGetValue(caa.Identifier, out DeviceModel model) && model.ConnectionType == type)
            {
                // We are using a connection type that was removed. Switch to any available connection type.
                model.ConnectionType = caa.ConnectionOptions.Keys.First();
            }
        }

        /// <summary>
        /// Async void: only KeyNotFoundException from the firmware lookup is caught below, so any
        /// other exception escapes the handler.
        /// </summary>
        private async void OnStateChanged(Caa caa, CaaState from, CaaState to)
        {
            switch (to)
            {
                case CaaState.Ready:
                    if (Devices.TryGetValue(caa.Identifier, out DeviceModel dev))
                    {
                        // Moving to Disconnecting lets ConnectAsync start a new attempt, since
                        // that state is neither Connecting nor Connected.
                        dev.State = DeviceState.Disconnecting; // An unexpected shift to ready can follow a failed connection attempt,
                                                               // so leave the connected state to stop the capability read loop.
                    }
                    break;
                // Both mismatch states go to the firmware check, which may upload a bundled image.
                case CaaState.VersionMismatch or CaaState.ProtocolMismatch:
                    try
                    {
                        await CheckFirmware(caa, true);
                    }
                    catch (KeyNotFoundException ex)
                    {
                        Log("No bundled firmware for {0}: {1}", caa.Identifier, ex);
                        m_notificationManager.AddSystemExceptonNotification(ex);
                    }
                    break;
            }
        }

        private async void OnConnected(Caa caa)
        {
            // A connection that lands in Started is treated as not configured: it is dropped at
            // once and reported.
            if (caa.State == CaaState.Started) // Device not ready atm.
            {
                await DisconnectAsync(caa.Identifier);
                m_notificationManager.AddNotification(new Notification(NotificationType.Error, Strings.T("Error_CaaConnectionFailure", caa is IIva?"iVA":"iWA"), $"Device is not configured."));
                return;
            }
        }

        /// <summary>
        /// Returns true when it acted, by uploading or by giving up on an equal version, and false
        /// when the device is at least as new and no mismatch was reported.
        /// </summary>
        private async Task<bool> CheckFirmware(Caa caa, bool versionMismatch)
        {
            // The boot version is part of the lookup key because the bundled image depends on the
            // type and the boot version together.
            Version v = FirmwareInfo.ParseIvaVersion(caa.FirmwareVersionInfo.SoftwareVersion);
            string bootVersion = await caa.GetDeviceBootVersionAsync();
            (string firmwareFileName, Version firmwareVersion) = m_firmware[(caa.DeviceType, bootVersion)];
            // Example: device at 3.0 with bundled 3.1 falls straight through to the upload below.
            if (v < firmwareVersion)
            {
                // The device runs older firmware, upload the bundled one.
            }
            else if (versionMismatch)
            {
                // Equal versions that still mismatch cannot be fixed by uploading the same image,
                // so the device is disconnected instead.
                if (v == firmwareVersion)
                {
                    Log("Version mismatch on same version {0} vs {1}", v, firmwareVersion);
                    m_notificationManager.AddNotification(new Notification(NotificationType.Error, Strings.T("Error_CaaConnectionFailure", caa is IIva ? "iVA" : "iWA"), "Unable to resolve version mismatch."));
                    await DisconnectAsync(caa.Identifier);
                    return true;
                }
                // Example: device at 3.2 with bundled 3.1 under a mismatch gets an app-update hint
                // and is then downgraded by the upload below.
                NotificationManager notificationManager = AppResources.NotificationManager;
                var notification = new Notification(NotificationType.Message, "Notification_AppUpdateRecommended", "Notification_CaaFirmwareDowngradeAppUpdateHint");
                notification.SummaryParameters = new string[] { caa.Identifier };
                notificationManager.AddNotification(notification);
            }
            else
            {
                return false;
            }
            // The stream opens read-only from the resource provider for the named file.
            await caa.FirmwareUploadAsync(CaaResources.ResourceProvider.GetStream(firmwareFileName, FileMode.Open, FileAccess.Read), true, false);
            return true;
        }

        private async void OnDisconnected(Caa caa, ExceptionEventArgs args)
        {
            if (Devices.TryGetValue(caa.Identifier, out DeviceModel model))
            {
                // Marked Disconnected first, so the ConnectAsync below passes its state check and
                // can run.
                model.State = DeviceState.Disconnected;
                // Only try to reconnect on an exception for iVAs
                if (args.Exception != null && caa.Connection.Type == ConnectionType.Bluetooth)
                {
                    // Two retries give three attempts; this applies only to Bluetooth links that
                    // dropped with an exception.
                    await ConnectAsync(caa.Identifier, 2);
                }
            }
        }

        private async void OnError(Caa caa, ExceptionEventArgs e)
        {
            // Only the Failed state forces a disconnect, but every error is reported as a
            // notification.
            if (caa.State == CaaState.Failed)
                await DisconnectAsync(caa.Identifier);
            m_notificationManager.AddSystemExceptonNotification(e.Exception);
        }

        private void OnRssiChanged(Caa caa, int rssi)
        {
            if (Devices.TryGetValue(caa.Identifier, out DeviceModel model))
            {
                // Updates go only to devices already in the registry; RSSI for unknown identifiers
                // is dropped.
                model.RSSI = rssi;
            }
        }

        private void OnUnknownDeviceAdded(string identifier)
        {
            // The device was seen but is not a supported type, so the user is told rather than the
            // device being added.
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, Strings.T("Error_CaaConnectionFailure", "iVA/iWA"), $"The selected device '{identifier}' is not supported in Unify."));
        }

        private void FireDeviceAdded(Platform.EventArgs<DeviceModel> args)
        {
            DeviceAdded?.Invoke(this, args);
        }

        private void FireDeviceRemoved(Platform.EventArgs<DeviceModel> args)
        {
            DeviceRemoved?.Invoke(this, args);
            // The model is disposed after every handler has run, so subscribers must not keep
            // using it past the event.
            args.Value.Dispose();
        }

        private void FireDeviceConnected(Platform.EventArgs<string> args)
        {
            DeviceConnected?.Invoke(this, args);
        }

        private void FireDeviceDisconnected(Platform.EventArgs<string> args)
        {
            DeviceDisconnected?.Invoke(this, args);
        }

        private static void Log(string format, params object[] arg)
        {
        }
    }
}
