/*
 * Wraps one DeviceModel as a bindable row of the device list, turning its raw state into flags,
 * icon resource names, text and commands. Input arrives through event handlers for the device's
 * PropertyChanged, app state, identity, port assignment and user state. Each handler maps what
 * changed onto RaisePropertyChanged calls for the view-model properties that read it. Commands
 * forward to the DeviceManager (connect, disconnect, forget) or to the device itself. Their
 * CanExecute is re-raised through the main-thread dispatcher whenever an input they read changes.
 * The constructor subscribes and primes state, and Dispose detaches those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.NimbusCommon.Models;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.CaaCommon;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// The constructor reads parent.DetailsVisible and ConfigurationManager.AppState with its
    /// Identity, so all of them must exist when a row is built.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DeviceViewModel : ViewModelBase, IDisposable
    {
        private DevicesViewModel m_parent;
        private DeviceModel m_device;
        private DeviceManager m_deviceManager;
        private RelayCommand m_identifyCommand;
        private RelayCommand m_toggleConnectionCommand;
        private RelayCommand m_toggleSoundOnCommand;
        private UserStateModel m_state;
        /// <summary>
        /// Port name assigned to this device. It is filled from ConfigurationManager.PortAssignment
        /// at construction and on each assignment change, and written back by the Port setter.
        /// </summary>
        private string m_port;
        /// <summary>
        /// Copied once from the parent at construction, so later parent changes reach this row only
        /// if DetailsVisible is set on it directly.
        /// </summary>
        private bool m_detailsVisible;

        /// <summary>
        /// RSSI window mapped onto the Bluetooth signal icons; ConnectionTypeResourceId clamps
        /// readings outside it to the first or last icon.
        /// </summary>
        private const int RSSI_MIN = -90;
        private const int RSSI_MAX = -50;

        /// <summary>
        /// A new list is built on each access; IsLocked tests the device's instrument type against
        /// it.
        /// </summary>
        private List<InstrumentType> LockedInstrumentTypes => new List<InstrumentType> { InstrumentType.IPA };
        private List<DeviceType> UnsupportedDeviceTypes =>
            new List<DeviceType>();

        /// <summary>
        /// Instrument types for which DisplayOverTorqueWarning can be true.
        /// </summary>
        private List<InstrumentType> OverTorqueWarningInstrumentTypes => new List<InstrumentType> { InstrumentType.IVA };

        public RelayCommand IdentifyCommand
        {
            get
            {
                // Created on first access and cached, so bindings and later RaiseCanExecuteChanged
                // calls share one instance; it has no CanExecute predicate, so it is always
                // enabled.
                return m_identifyCommand ?? (m_identifyCommand = new RelayCommand(async () =>
                {
                    AppResources.Sentry.TrackEvent("Device.Identify");

                    // Works as a toggle: a device that is already identifying gets a duration of
                    // 0, otherwise 10000 is passed.
                    await m_device.IdentifyAsync(m_port, m_device.IsIdentifying ? 0 : 10000);
                }));
            }
        }

        public RelayCommand ToggleConnectionCommand
        {
            get
            {
                // CanExecute allows disconnecting any connected device but connecting only one
                // that is neither locked nor unsupported; OnPropertyChanged and
                // OnIdentityPropertyChanged re-raise it because those inputs change there.
                return m_toggleConnectionCommand ?? (m_toggleConnectionCommand = new RelayCommand(async () =>
                {
                    try
                    {
                        if (IsConnected)
                        {
                            AppResources.Sentry.TrackEvent("Device.Disconnect");

                            await m_deviceManager.DisconnectAsync(SerialNumber);
                        }
                        else
                        {
                            AppResources.Sentry.TrackEvent("Device.Connect");

                            // Bluetooth connections first check and request the connection
                            // permission, and if it is still not granted the user is sent to
                            // change it instead of connecting; other connection types connect
                            // directly.
                            bool needsBluetoothPermissionSet = m_device.ConnectionType == ConnectionType.Bluetooth;
                            if (needsBluetoothPermissionSet)
                                needsBluetoothPermissionSet = !await AppResources.Permitter.CheckAndRequestBluetoothConnectionPermission();

                            if (needsBluetoothPermissionSet)
                            {
                                await AppResources.Permitter.RequestBluetoothPermissionChange();
                            }
                            else
                            {
                                await m_deviceManager.ConnectAsync(SerialNumber);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in connect, disconnect or the permission calls is shown as a
                        // system exception notification instead of escaping the async command.
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex,
                            title: "Error_SystemException_Title");
                    }
                }, () => m_device.State == DeviceState.Connected || (!IsLocked && !IsUnsupported)));
            }
        }

        public RelayCommand ToggleSoundOnCommand
        {
            // Enabled only for a connected IPA device, the only type with sound; execution flips
            // the device's current IsSoundOn.
            get => m_toggleSoundOnCommand ?? (m_toggleSoundOnCommand = new RelayCommand(() =>
            {
                AppResources.Sentry.TrackEvent("Device.Sound");
                m_device.SetSoundOn(!m_device.IsSoundOn);
            }, () => HasSoundAndIsConnected));
        }

        public DeviceViewModel(DevicesViewModel parent, DeviceModel device, DeviceManager deviceManager)
        {
            m_parent = parent;
            m_device = device;
            m_deviceManager = deviceManager;

            m_detailsVisible = m_parent.DetailsVisible;

            m_device.PropertyChanged += OnPropertyChanged;

            AppResources.ConfigurationManager.AppState.PropertyChanged += OnAppStatePropertyChanged;
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;
            // A null property name takes the handler's refresh-all branch, so IsLocked and the
            // connection command's state are current before the first binding.
            OnIdentityPropertyChanged(null, new PropertyChangedEventArgs(null));

            AppResources.ConfigurationManager.PortAssignmentChanged += OnPortAssignmentChanged;
            // Fills m_port from the current assignment map the same way later assignment changes
            // do.
            OnPortAssignmentChanged(null, EventArgs.Empty);

            // UserState may still be null here; State then stays null until UserStateChanged
            // fires, which is subscribed only after this initial read.
            if (AppResources.ConfigurationManager.UserState != null)
            {
                State = AppResources.ConfigurationManager.UserState;
            }

            AppResources.ConfigurationManager.UserStateChanged += OnStateChanged;
        }

        /// <summary>
        /// Detaches the five handlers the constructor attached; until this runs, the long-lived
        /// AppState, Identity and ConfigurationManager objects keep a reference to this row and
        /// keep calling into it.
        /// </summary>
        public void Dispose()
        {
            m_device.PropertyChanged -= OnPropertyChanged;

            AppResources.ConfigurationManager.AppState.PropertyChanged -= OnAppStatePropertyChanged;
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged -= OnIdentityPropertyChanged;
            AppResources.ConfigurationManager.PortAssignmentChanged -= OnPortAssignmentChanged;
            AppResources.ConfigurationManager.UserStateChanged -= OnStateChanged;
        }

        /// <summary>
        /// The setter moves the PortsChanged subscription from the old user state to the new one,
        /// so only the current instance drives Ports and Port, and it notifies both on every swap,
        /// including to or from null.
        /// </summary>
        private UserStateModel State
        {
            get { return m_state; }

            set
            {
                if (m_state != value)
                {
                    if (m_state != null)
                    {
                        m_state.PortsChanged -= OnPortsChanged;
                    }

                    m_state = value;

                    if (m_state != null)
                    {
                        m_state.PortsChanged += OnPortsChanged; ;
                    }

                    RaisePropertyChanged(nameof(Ports));
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            State = AppResources.ConfigurationManager.UserState;
        }

        private void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means everything changed, as in the other handlers
            // here. ForgetCommand's CanExecuteChanged goes through MainThreadDispatcher so its
            // listeners receive it on the main thread.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(AppStateModel.RememberedDevices))
            {
                RaisePropertyChanged(nameof(IsRemembered));
                AppResources.MainThreadDispatcher.Invoke(() => ForgetCommand.RaiseCanExecuteChanged());
            }
        }

        private void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the identity State matters because IsLocked reads it, and IsLocked feeds the
            // connection command's CanExecute.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(Models.IdentityModel.State))
            {
                RaisePropertyChanged(nameof(IsLocked));
                AppResources.MainThreadDispatcher.Invoke(() => ToggleConnectionCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Maps each reported feature through m_featureNames, building a new list per read; a
        /// feature without an entry there makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public List<string> Features => m_device.Features.Select(f => m_featureNames[f]).ToList();

        private void OnPortsChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(Ports));
            RaisePropertyChanged(nameof(Port));
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Fans each device property name out to the view-model properties derived from it. A
            // State change alone refreshes ten properties and both toggle commands, while Charging
            // and BatteryPercentage each refresh the battery icon and text.
            var all = string.IsNullOrEmpty(e?.PropertyName);

            if (all || e.PropertyName == nameof(m_device.Features))
            {
                RaisePropertyChanged(nameof(Features));
            }

            if (all || e.PropertyName == nameof(m_device.Identifier))
            {
                RaisePropertyChanged(nameof(SerialNumber));
            }

            if (all || e.PropertyName == nameof(m_device.ConnectionType))
            {
                RaisePropertyChanged(nameof(ConnectionTypeResourceId));
            }

            if (all || e.PropertyName == nameof(m_device.State))
            {
                RaisePropertyChanged(nameof(IsConnecting));
                RaisePropertyChanged(nameof(IsLoadingCalibration));
                RaisePropertyChanged(nameof(IsConnected));
                RaisePropertyChanged(nameof(HasSoundAndIsConnected));
                RaisePropertyChanged(nameof(ConnectionTypeResourceId));
                RaisePropertyChanged(nameof(BatteryIconResourceId));
                RaisePropertyChanged(nameof(BatteryDetails));
                RaisePropertyChanged(nameof(IsLocked));
                RaisePropertyChanged(nameof(IsUnsupported));
                RaisePropertyChanged(nameof(DisplayOverTorqueWarning));
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    ToggleConnectionCommand.RaiseCanExecuteChanged();
                    ToggleSoundOnCommand.RaiseCanExecuteChanged();
                });
            }

            if (all || e.PropertyName == nameof(m_device.InstrumentModel))
            {
                RaisePropertyChanged(nameof(Model));
            }

            if (all || e.PropertyName == nameof(m_device.FirmwareVersion))
            {
                RaisePropertyChanged(nameof(FirmwareVersion));
            }

            if (all || e.PropertyName == nameof(m_device.CalibrationDate))
            {
                RaisePropertyChanged(nameof(CalibrationDate));
            }

            if (all || e.PropertyName == nameof(m_device.Charging))
            {
                RaisePropertyChanged(nameof(BatteryIconResourceId));
                RaisePropertyChanged(nameof(BatteryDetails));
            }

            if (all || e.PropertyName == nameof(m_device.BatteryPercentage))
            {
                RaisePropertyChanged(nameof(BatteryIconResourceId));
                RaisePropertyChanged(nameof(BatteryDetails));
            }

            if (all || e.PropertyName == nameof(m_device.RSSI))
            {
                RaisePropertyChanged(nameof(ConnectionTypeResourceId));
            }

            if (all || e.PropertyName == nameof(m_device.LoadingProgress))
            {
                RaisePropertyChanged(nameof(IsLoadingCalibration));
                RaisePropertyChanged(nameof(LoadingProgress));
            }

            // Matched by the CaaDeviceModel property name. LoadingProgressDescription reads
            // CaaState, and DisplayOverTorqueWarning reads that description.
            if (all || e.PropertyName == nameof(CaaDeviceModel.CaaState))
            {
                RaisePropertyChanged(nameof(LoadingProgressDescription));
                RaisePropertyChanged(nameof(DisplayOverTorqueWarning));
            }

            if (all || e.PropertyName == nameof(m_device.IsIdentifying))
            {
                RaisePropertyChanged(nameof(IsIdentifying));
            }

            if (all || e.PropertyName == nameof(m_device.IsSoundOn))
            {
                RaisePropertyChanged(nameof(IsSoundOn));
            }

            if (all || e.PropertyName == nameof(m_device.SinglePortCalCollectionStatus))
            {
                RaisePropertyChanged(nameof(SinglePortCalStatus));
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    SinglePortCalibrateCommand.RaiseCanExecuteChanged();
                });
            }
        }

        private void OnPortAssignmentChanged(object sender, EventArgs e)
        {
            // TryGetValue leaves port null when the device has no assignment, which clears m_port.
            // Set with the property name writes the field directly, skipping the Port setter's
            // connected check and its AssignPort call, so a configuration change is not written
            // back to the configuration.
            AppResources.ConfigurationManager.PortAssignment.TryGetValue(m_device.Identifier, out var port);
            Set(nameof(Port), ref m_port, port);
        }

        /// <summary>
        /// Null, not an empty list, when there is no user state or it has no port list.
        /// </summary>
        public List<string> Ports => AppResources.ConfigurationManager.UserState?.Ports?.Select(p => p.Name)?.ToList();

        public string Port
        {
            get { return m_port; }
            set
            {
                // Selections are ignored unless the device is connected, and null never clears the
                // port; Set returns true only for a new value, so only real changes reach
                // AssignPort.
                if (m_device.State != DeviceState.Connected || value == null)
                    return;

                if (Set(ref m_port, value))
                {
                    AppResources.ConfigurationManager.AssignPort(m_device, value);
                }
            }
        }

        public CalStatus? SinglePortCalStatus => m_device.SinglePortCalCollectionStatus;

        public bool IsIdentifying => m_device.IsIdentifying;
        /// <summary>
        /// Locked means an IPA instrument type, a disconnected device, an identity in any state
        /// other than SignedOut, and IsDebug false. A connected device is never locked, so
        /// disconnecting stays possible.
        /// </summary>
        public bool IsLocked => LockedInstrumentTypes.Contains(m_device.InstrumentType) && m_device.State == DeviceState.Disconnected && AppResources.ConfigurationManager.AppState.Identity.State != Models.IdentityModel.IdentityState.SignedOut && !IsDebug;
        public bool IsUnsupported => UnsupportedDeviceTypes.Contains(m_device.DeviceType) && m_device.State == DeviceState.Disconnected && !IsDebug;
        public bool IsDebug => false;
        public string AutoId => m_device.Identifier;

        /// <summary>
        /// True for an IVA device that is disconnected, or that is connecting while
        /// LoadingProgressDescription is empty; an IVA in the UpgradeFirmware state gets a
        /// non-empty description, which hides the warning.
        /// </summary>
        public bool DisplayOverTorqueWarning => OverTorqueWarningInstrumentTypes.Contains(m_device.InstrumentType) && !IsUnsupported && (m_device.State == DeviceState.Disconnected || (m_device.State == DeviceState.Connecting && LoadingProgressDescription == ""));
        public bool HasSound => m_device.InstrumentType == InstrumentType.IPA;
        public bool HasSoundAndIsConnected => HasSound && IsConnected;
        public bool IsSoundOn => m_device.IsSoundOn;
        /// <summary>
        /// Falls back to the device type's display name when the instrument has not reported a
        /// model.
        /// </summary>
        public string Model => m_device.InstrumentModel ?? m_device.DeviceType.DisplayName();
        public string SerialNumber => m_device.Identifier;
        public string FirmwareVersion => m_device.FirmwareVersion ?? "";

        /// <summary>
        /// Uses the invariant culture: day without a leading zero, abbreviated month name and
        /// four-digit year. Empty when no date is known.
        /// </summary>
        public string CalibrationDate => m_device.CalibrationDate.HasValue ? string.Format(CultureInfo.InvariantCulture, "{0:d MMM yyyy}", m_device.CalibrationDate.Value) : "";

        public double LoadingProgress => m_device.LoadingProgress;

        public string LoadingProgressDescription
        {
            get
            {
                // Only a CaaDeviceModel gets a description, and only in the two CAA states below;
                // every other case yields "".
                if (m_device is CaaDeviceModel caaDevice)
                {
                    switch (caaDevice.CaaState)
                    {
                        case CaaCommon.CaaState.AuthenticateTemporaryCal:
                            return Strings.T("Devices_LoadingFactoryCalibration");
                        case CaaCommon.CaaState.UpgradeFirmware:
                            // The device's parsed firmware version is compared with Item2 of the
                            // firmware entry keyed by device type and boot version. Lower gives
                            // the upgrade message and equal or higher the downgrade message, both
                            // naming that target version. An entry for the key must exist.
                            return FirmwareInfo.ParseIvaVersion(caaDevice.Caa.FirmwareVersionInfo.SoftwareVersion) < AppResources.DeviceManager.Firmware[(caaDevice.DeviceType, caaDevice.DeviceBootVersion)].Item2 ?
                                Strings.T("Devices_FirmwareUpgrade", AppResources.DeviceManager.Firmware[(caaDevice.DeviceType, caaDevice.DeviceBootVersion)].Item2) :
                                Strings.T("Devices_FirmwareDowngrade", AppResources.DeviceManager.Firmware[(caaDevice.DeviceType, caaDevice.DeviceBootVersion)].Item2);
                        default:
                            return "";
                    }
                }

                return "";
            }
        }

        public bool IsConnecting => m_device.State == DeviceState.Connecting;
        /// <summary>
        /// Connecting alone sets IsConnecting; calibration loading also needs LoadingProgress above
        /// 0.
        /// </summary>
        public bool IsLoadingCalibration => m_device.State == DeviceState.Connecting && m_device.LoadingProgress > 0;
        public bool IsConnected => m_device.State == DeviceState.Connected;

        public bool DetailsVisible
        {
            get { return m_detailsVisible; }
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged.
                m_detailsVisible = value;
                RaisePropertyChanged(nameof(DetailsVisible));
            }
        }

        public string ConnectionTypeResourceId
        {
            get
            {
                const string usbIcon = "iconUSB";
                const string bluetoothIcon = "iconBluetooth";
                const string wifiIcon = "iconWiFi";
                const string empty = "iconBlank";
                const string simulationIcon = "iconSmiley";

                switch (m_device.ConnectionType)
                {
                    case ConnectionType.Simulation:
                        return simulationIcon;

                    case ConnectionType.Usb:
                        return usbIcon;

                    case ConnectionType.Bluetooth:
                        // Integer arithmetic gives blueSignal0 to blueSignal5. For example, -70
                        // gives (20*100/40)/17 = 50/17 = 2, so blueSignal2, and -50 gives 100/17 =
                        // 5. A reading of -40 gives 7, clamped to 5, and -100 gives -25/17 = -1,
                        // clamped to 0. Without an RSSI the plain Bluetooth icon is used.
                        if (m_device.RSSI is int v)
                        {
                            var quality = (v - RSSI_MIN) * 100 / (RSSI_MAX - RSSI_MIN) / 17;
                            quality = Math.Max(0, Math.Min(5, quality));
                            return "blueSignal" + quality;
                        }
                        return bluetoothIcon;

                    case ConnectionType.Wifi:
                        return wifiIcon;
                }

                // Connection types not handled above get the blank icon.
                return empty;
            }
        }

        /// <summary>
        /// A connected device gets level floor(percentage / 17): 50% gives 2 (iconBattery2) and
        /// 100% gives 5. "Charging" comes before the number while charging, as in
        /// iconBatteryCharging2. A disconnected device gets plain "iconBattery".
        /// </summary>
        public string BatteryIconResourceId => $"iconBattery{(IsConnected ? (m_device.Charging ? "Charging" : "") + Math.Floor(m_device.BatteryPercentage / 17.0) : "")}";

        /// <summary>
        /// Empty when disconnected; otherwise the percentage, a space and the localized charging
        /// text, which is empty when not charging.
        /// </summary>
        public string BatteryDetails => $"{(IsConnected ? $"{m_device.BatteryPercentage}% {(m_device.Charging ? Strings.T("BatteryCharging") : "")}" : "")}";

        public RelayCommand SinglePortCalibrateCommand
        {
            get
            {
                // Enabled only while the device exposes a single-port calibration collection;
                // OnPropertyChanged re-raises it when SinglePortCalCollectionStatus changes.
                return m_singlePortCalibrateCommand ?? (m_singlePortCalibrateCommand = new RelayCommand(
                    () =>
                    {
                        AppResources.Sentry.TrackEvent("Device.Cal");

                        // Points the calibration view model at this device's collection, then
                        // sends the Calibration page shortcut through Messenger.Default to its
                        // recipients. First throws if no Calibration shortcut exists.
                        AppResources.CalibrationViewModel.IdentifyCommand.Execute(m_device.SinglePortCalCollection);
                        AppResources.CalibrationViewModel.SelectedCalCollection = m_device.SinglePortCalCollection;

                        var shortcut = AppResources.NavigationViewModel.PageShortcuts.First(item => item.PageType == NavigationViewModel.PageType.Calibration);
                        Messenger.Default.Send(shortcut);
                    },
                    () => m_device.SinglePortCalCollection != null));
            }
        }

        /// <summary>
        /// Matches remembered devices by identifier; OnAppStatePropertyChanged re-raises this and
        /// ForgetCommand when RememberedDevices changes.
        /// </summary>
        public bool IsRemembered => AppResources.ConfigurationManager.AppState.RememberedDevices.Any(rd => rd.Identifier == m_device.Identifier);

        /// <summary>
        /// Enabled only for remembered devices. A failure becomes a system exception notification,
        /// as in ToggleConnectionCommand.
        /// </summary>
        public RelayCommand ForgetCommand => m_forgetCommand ?? (m_forgetCommand = new RelayCommand(async () =>
        {
            try
            {
                AppResources.Sentry.TrackEvent("Device.Disconnect");
                await m_deviceManager.ForgetAsync(SerialNumber);
            }
            catch (Exception ex)
            {
                AppResources.NotificationManager.AddSystemExceptonNotification(ex, title: "Error_SystemException_Title");
            }
        }, () => IsRemembered));

        /// <summary>
        /// Names used as the Features list entries. Unlike FeatureLock's map, it covers only three
        /// features, so any other reported feature cannot be listed.
        /// </summary>
        private static Dictionary<Feature, string> m_featureNames = new Dictionary<Feature, string>
        {
            [Feature.ChannelPower] = "channelPower",
            [Feature.Transmission] = "transmissionMode",

            [Feature.PimFinder] = "pimFinder",
        };

        /// <summary>
        /// Backing fields for commands created lazily by their properties on first access.
        /// </summary>
        private RelayCommand m_singlePortCalibrateCommand;
        private RelayCommand m_forgetCommand;
    }
}
