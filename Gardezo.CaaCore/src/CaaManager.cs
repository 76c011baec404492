/*
 * Tracks every known device in one static registry, keyed by identifier, and turns the events of
 * the registered stream factories into device objects and re-raised static events. A factory must
 * be added through AddStreamFactory before StartDiscovery or StopDiscovery reaches it. Each
 * discovery report is validated, then either creates a new Iva or Iwa instance or adds or updates
 * a connection option on the existing one. When a connection option is added or removed, a
 * charging mode can be pushed to the device. The per-device events are forwarded as static events
 * that carry the device instead of a plain sender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform.ProtoMan;
using Gardezo.Platform;

namespace Gardezo.CaaCore
{
    public static class CaaManager
    {
        /// <summary>
        /// Concurrent because discovery callbacks are async void and may run on different threads;
        /// all device lookup, creation and removal goes through TryGetValue, TryAdd and TryRemove.
        /// </summary>
        private static ConcurrentDictionary<string, Caa> m_caas = new ConcurrentDictionary<string, Caa>();
        public const int GARDEZO_CAA_USB_BAUD_RATE = 1093750; //Use the value which matches the configuration of the MPSSE SPI Master from FTDI
        public static readonly Guid GARDEZO_IVA_SERVICE = new Guid(@"{92CA66E6-EF5A-4F46-8837-DC42C7FDBAC9}");
        public const string GARDEZO_IVA_IAP_PROTOCOL = "com.gardezo.iva";
        /// <summary>
        /// A non-BLE identifier must be exactly 12 characters: one of the listed two-letter
        /// prefixes, three digits with the first non-zero, a two-digit group from 00 to 53, then
        /// five digits. For example, TX1002712345 matches, while TX1005412345 fails on the 54
        /// group.
        /// </summary>
        public const string GARDEZO_DEVICE_NAME_REGEX = @"^(AN|DN|GS|IE|JT|LX|MD|PM|PV|SE|SU|TX)[1-9]\d{2}([0-4][0-9]|5[0-3])\d{5}$";
        public static IReadOnlyDictionary<string, Caa> Caas => m_caas;

        public const string IvaUsbStreamName = "IvaUsb";
        public const string IvaBluetoothClassicStreamName = "IvaBluetoothClassic";
        public const string IwaUsbStreamName = "IwaUsb";
        public const string IwaBluetoothLeStreamName = "IwaBluetoothLe";

        /// <summary>
        /// A plain Dictionary keyed by factory name, so a second factory with the same name makes
        /// Add throw before any handlers are attached.
        /// </summary>
        private static Dictionary<string, IStreamFactory> m_streamFactories = new Dictionary<string, IStreamFactory>();
        public static IReadOnlyDictionary<string, IStreamFactory> StreamFactories => m_streamFactories;

        public static void AddStreamFactory(IStreamFactory factory)
        {
            m_streamFactories.Add(factory.Name, factory);

            // The three subscriptions are never removed, so a factory keeps feeding this registry
            // for the life of the process.
            factory.DeviceDiscovered += OnDeviceDiscovered;
            factory.DeviceUndiscovered += OnDeviceUndiscovered;
            factory.RssiChanged += OnRssiChanged;
        }

        public static void StartDiscovery(string stream = null)
        {
            foreach (IStreamFactory factory in m_streamFactories.Values)
            {
                // A null name reaches every factory; a name matching no factory does nothing and
                // raises no error.
                if (stream == null || factory.Name == stream)
                {
                    factory.StartDiscovery();
                }
            }
        }

        public static void StopDiscovery(string stream = null)
        {
            foreach (IStreamFactory factory in m_streamFactories.Values)
            {
                if (stream == null || factory.Name == stream)
                {
                    factory.StopDiscovery();
                }
            }
        }

        /// <summary>
        /// Sends a manually supplied connection down the same path as a discovered one, so the same
        /// identifier validation, device creation and events apply.
        /// </summary>
        public static void AddConnection(IStreamFactory streamFactory, string identifier, DeviceType deviceType, ConnectionType connectionType, string connectionString)
        {
            OnDeviceDiscovered(streamFactory, identifier, deviceType, connectionType, connectionString);
        }

        public static async Task RemoveAsync(string identifier)
        {
            // An identifier that is not registered leaves everything unchanged and raises no
            // Removed event. The device is taken out of the map before it is disconnected, so
            // lookups no longer find it while the disconnect is awaited.
            if (m_caas.TryRemove(identifier, out Caa caa))
            {
                await caa.DisconnectAsync(false);
                // Unsubscribing stops later events from the disconnected instance from reaching
                // the static events after Removed has fired.
                caa.Connected -= OnConnected;
                caa.Disconnected -= OnDisconnected;
                caa.Error -= OnError;
                caa.FirmwareUploaded -= OnFirmwareUploaded;
                caa.StateChanged -= OnStateChanged;
                caa.StatusUpdate -= OnStatusUpdate;

                Log($"{caa.Identifier} removed");
                Removed?.Invoke(caa);
            }
        }

        public delegate void DeviceEventHandler(Caa caa);
        public static event DeviceEventHandler Added;
        public static event DeviceEventHandler Connected;
        public static event DeviceEventHandler Removed;
        public static event DeviceEventHandler FirmwareUploaded;

        public delegate void UnknownDeviceEventHandler(string identifier);
        public static event UnknownDeviceEventHandler UnknownDeviceAdded;

        public delegate void CaaStateEventHandler(Caa caa, CaaState from, CaaState to);
        public static event CaaStateEventHandler StateChanged;
        /// <summary>
        /// The sender is cast to Caa, so these handlers must only be attached to Caa instances, as
        /// OnDeviceDiscovered does.
        /// </summary>
        private static void OnConnected(object sender, EventArgs args)
        {
            Caa caa = (Caa)sender;
            Log("{0} connected", caa.Identifier);
            Connected?.Invoke(caa);
        }

        public delegate void ExceptionEventHandler(Caa caa, ExceptionEventArgs args);
        public static event ExceptionEventHandler Disconnected;
        public static event ExceptionEventHandler Error;
        private static void OnDisconnected(object sender, ExceptionEventArgs args)
        {
            Caa caa = (Caa)sender;
            Log("{0} disconnected", caa.Identifier);
            Disconnected?.Invoke(caa, args);
        }

        private static void OnError(object sender, ExceptionEventArgs args)
        {
            Caa caa = (Caa)sender;
            Log("{0} error", caa.Identifier);
            Error?.Invoke(caa, args);
        }

        private static void OnFirmwareUploaded(object sender, EventArgs e)
        {
            Caa caa = (Caa)sender;
            FirmwareUploaded?.Invoke(caa);
        }

        private static void OnStateChanged(Caa caa, CaaState from, CaaState to)
        {
            Log("{0} state changed from {1} to {2}", caa.Identifier, from, to);
            StateChanged?.Invoke(caa, from, to);
        }

        private static void OnStatusUpdate(Caa caa, string description, int progress)
        {
            StatusChanged?.Invoke(caa, description, progress);
        }

        /// <summary>
        /// async void because it is attached as a factory event handler; an exception thrown here,
        /// such as the one for an unsupported device type, is not returned to the factory as a
        /// failed Task.
        /// </summary>
        private static async void OnDeviceDiscovered(IStreamFactory streamFactory, string identifier, DeviceType deviceType, ConnectionType connectionType, string connectionString)
        {
            Log("{0} discovered. Type: {1}", identifier, connectionType);

            // Validate identifier
            if (string.IsNullOrEmpty(identifier) || (connectionType != ConnectionType.BluetoothLowEnergy && !Regex.IsMatch(identifier, GARDEZO_DEVICE_NAME_REGEX)))
            {
                Log("Invalid device identifier '{0}'. Ignoring.", identifier);
                return;
            }

            // Do an initial device type check
            if (deviceType == DeviceType.Unknown)
            {
                // An unknown device type is only reported by identifier; nothing is stored, so a
                // later report for the same identifier is handled from the start again.
                UnknownDeviceAdded?.Invoke(identifier);
                return;
            }

            ConnectionInfo info = new ConnectionInfo(connectionType, connectionString);

            if (m_caas.TryGetValue(identifier, out Caa existingCaa))
            {
                // For a device already in the map, the report only adds or refreshes the option
                // for its connection type.
                await AddOrUpdateConnectionOptionAsync(existingCaa, info, false);
            }
            else
            {
                Caa caa;
                switch (deviceType)
                {
                    case DeviceType.Iva: { caa = new Iva.Iva(identifier); } break;
                    case DeviceType.Iwa: { caa = new Iwa.Iwa(identifier); } break;
                    default: { throw new Exception($"Unsupported device type: {deviceType}"); }
                }

                // Handlers are attached before the connection option is added, so a state change
                // or status update raised while the charging mode is set is already forwarded.
                caa.Connected += OnConnected;
                caa.Disconnected += OnDisconnected;
                caa.Error += OnError;
                caa.FirmwareUploaded += OnFirmwareUploaded;
                caa.StateChanged += OnStateChanged;
                caa.StatusUpdate += OnStatusUpdate;

                await AddOrUpdateConnectionOptionAsync(caa, info, true);

                // If another discovery for the same identifier adds a device first, TryAdd fails,
                // this instance is not stored and no Added event is raised.
                if (m_caas.TryAdd(identifier, caa))
                {
                    Log($"{caa.Identifier} added: {caa.ConnectionOptions.Keys.FirstOrDefault()}");
                    Added?.Invoke(caa);
                }
            }
        }

        public delegate void ConectionOptionEventHandler(Caa caa, ConnectionType connectionType);
        public static event ConectionOptionEventHandler ConnectionOptionAdded;
        public static event ConectionOptionEventHandler ConnectionOptionUpdated;
        public static event ConectionOptionEventHandler ConnectionOptionRemoved;
        /// <summary>
        /// Stores the connection under its type and, for USB, probes the device's FTDI chip to pick
        /// a charging mode. deviceAdded suppresses ConnectionOptionAdded for a brand-new device,
        /// because the Added event announces that device instead.
        /// </summary>
        private static async Task AddOrUpdateConnectionOptionAsync(Caa caa, ConnectionInfo connection, bool deviceAdded)
        {
            ChargingMode? chargingMode = null;
            // Locking on the device serialises this method with OnDeviceUndiscovered for the same
            // device, so an add and a remove of one option do not interleave.
            lock (caa)
            {
                // Write a bit pattern on the debug header for determining if the debug pcb 
                // has been connected.
                try
                {
                    // Only USB connections get a charging mode here. Success selects Basic, and
                    // any exception while opening or configuring the chip selects
                    // UnknownPeripheral. Other connection types leave the mode null, so no mode is
                    // sent.
                    if (connection.Type == ConnectionType.Usb)
                    {
                        FtdiSharp.FTUSB ftdi = FtdiSharp.FTUSB.CreateBySerialNumber(caa.Identifier);
                        ftdi.Open(1000);
                        ftdi.SetBitMode(0xF8, FtdiSharp.FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                        ftdi.Close();

                        chargingMode = ChargingMode.Basic;
                    }
                }
                catch
                {
                    chargingMode = ChargingMode.UnknownPeripheral;
                }

                if (caa.ConnectionOptions.TryAdd(connection.Type, connection))
                {
                    if (!deviceAdded)
                    {
                        Log($"{caa.Identifier} connection option added: {connection.Type}");
                        ConnectionOptionAdded?.Invoke(caa, connection.Type);
                    }
                }
                else
                {
                    // A second report for a type that is already stored replaces the stored info
                    // with the new one.
                    caa.ConnectionOptions[connection.Type] = connection;
                    Log($"{caa.Identifier} connection option updated: {connection.Type}");
                    ConnectionOptionUpdated?.Invoke(caa, connection.Type);
                }
            }

            // await is not allowed inside a lock statement, so the mode is recorded under the lock
            // and sent after the lock is released.
            if (chargingMode is not null)
            {
                await caa.SetChargingModeAsync(chargingMode.Value);
            }
        }

        /// <summary>
        /// Unknown identifiers and connection types with no stored option are ignored. The device
        /// stays registered even when its last option is removed.
        /// </summary>
        private static async void OnDeviceUndiscovered(IStreamFactory streamFactory, string identifier, ConnectionType connectionType)
        {
            Log("{0} undiscovered. Type: {1}", identifier, connectionType);

            if (m_caas.TryGetValue(identifier, out Caa caa))
            {
                ChargingMode? chargingMode = null;

                lock (caa)
                {
                    if (caa.ConnectionOptions.TryRemove(connectionType, out _))
                    {
                        // Losing the USB option always pushes LostUsbDebugAdapter; other
                        // connection types change no charging mode.
                        if (connectionType == ConnectionType.Usb)
                        {
                            chargingMode = ChargingMode.LostUsbDebugAdapter;
                        }

                        Log($"{caa.Identifier} connection option updated: {connectionType}");
                        ConnectionOptionRemoved?.Invoke(caa, connectionType);
                    }
                }

                if (chargingMode is not null)
                {
                    await caa.SetChargingModeAsync(chargingMode.Value);
                }
            }
        }

        public delegate void RssiEventHandler(Caa caa, int rssi);
        public static event RssiEventHandler RssiChanged;
        /// <summary>
        /// Reports for unregistered identifiers are dropped, and an unchanged value raises no
        /// event, so RssiChanged fires only on a real change.
        /// </summary>
        private static void OnRssiChanged(IStreamFactory streamFactory, string identifier, int rssi)
        {
            if (m_caas.TryGetValue(identifier, out Caa caa))
            {
                if (caa.BluetoothRssi == rssi)
                {
                    return;
                }

                caa.BluetoothRssi = rssi;
                RssiChanged?.Invoke(caa, rssi);
            }
        }
        public delegate void StatusEventHandler(Caa caa, string description, int progress);
        public static event StatusEventHandler StatusChanged;

        #region Private Methods
        /// <summary>
        /// Every message is prefixed with the class tag and passed to Console.WriteLine as a
        /// composite format, with arg filling its placeholders.
        /// </summary>
        private static void Log(string format, params object[] arg) => Console.WriteLine("[CaaManager] " + format, arg);
        #endregion
    }
}
