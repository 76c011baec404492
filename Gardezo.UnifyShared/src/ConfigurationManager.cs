/*
 * Keeps two SQLite repositories in step with the in-memory models: an app-state database for app
 * settings and notifications, and a swappable user-state database for ports, modes, channels,
 * traces, markers, limits and stimulus. The constructor opens the app-state store, restores
 * notifications, loads the last user-state file, reads saved port assignments and starts watching
 * devices. Each user-state model is attached through a matching Add method, which may write it and
 * subscribe a handler that writes each later change. A matching Remove method unsubscribes and
 * deletes it. Connected devices are mapped onto user-state ports, and the mapping is saved to an
 * XML file.
 */
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared
{
    /// <summary>
    /// Owns the notification manager and device manager links it is given, and stays subscribed to
    /// their events for its whole lifetime, as no shown code detaches these.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// User-state repository. LoadUserState and RenameUserStateDatabasePath replace it. Every
        /// model handler reads this field when its event fires, so after a swap, writes go to the
        /// new database.
        /// </summary>
        private Repository m_repository = null;
        /// <summary>
        /// App-state repository, opened once in the constructor; it stores the app state, identity,
        /// experimental settings and notifications.
        /// </summary>
        private Repository m_appStateRepository = null;
        private NotificationManager m_notificationManager = null;
        private DeviceManager m_deviceManager = null;
        private UserStateModel m_userState = null;
        /// <summary>
        /// Maps a device Identifier to the name of the port it was last given. It is filled from
        /// the XML file and rewritten by AssignPort, and is locked while written or serialised.
        /// </summary>
        private Dictionary<string, string> m_portAssignment = new Dictionary<string, string>();

        public ConfigurationManager(NotificationManager notificationManager, DeviceManager deviceManager)
        {
            m_notificationManager = notificationManager;
            m_deviceManager = deviceManager;

            // Store.db is the older single database; AppState.db holds only app-wide state.
            var store = Path.Combine(AppResources.AppStorageDirectory, "Store.db");
            var appstate = Path.Combine(AppResources.AppStorageDirectory, "AppState.db");

            string fileName = null;
            // Runs once, when an older install has Store.db but no AppState.db yet. The old file
            // is copied so it can serve as the new app-state database.
            if (!File.Exists(appstate) && File.Exists(store))
            {
                File.Copy(store, appstate);
                // The file name is a timestamp formatted with the invariant culture, so month
                // names do not depend on the user's locale.
                var name = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMMdd_hhmmsst}", DateTime.Now);
                // This second copy becomes a regular state file in the states directory, and
                // further down it is loaded as the user state in preference to any saved file
                // name.
                fileName = Path.Combine(AppResources.StatesDirectory, name) + ".ivs";
                File.Copy(store, fileName);
            }

            m_appStateRepository = new Repository(new SQLiteStore(appstate));
            // A null stored id means the database has no app state yet, so a default one is
            // created and persisted.
            if (m_appStateRepository.AppState == null)
            {
                CreateAppState();
            }
            else
            {
                try
                {
                    // If reading fails, a fresh default app state replaces it and the user gets an
                    // error notification carrying the exception text and stack trace.
                    AppState = m_appStateRepository.GetAppState(m_appStateRepository.AppState);
                }
                catch (Exception ex)
                {
                    CreateAppState();
                    m_notificationManager.AddNotification(new Notification(NotificationType.Error,
                        Strings.T("StateManager_AppStateTitle_Error"),
                        Strings.T("StateManager_LoadAppStateFailed_Error"),
                        ex.Message + '\n' + ex.StackTrace));
                }
            }

            // UpgradeResult reports whether opening the store changed its schema. Only then is the
            // stored version stamp updated.
            if (m_appStateRepository.UpgradeResult.Modified)
            {
                m_appStateRepository.UpdateVersion();
            }

            // From here on, every property change on the app state, its identity or its
            // experimental settings is written straight back to the app-state repository.
            AppState.PropertyChanged += OnAppStatePropertyChanged;
            AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;
            AppState.ExperimentalSettings.PropertyChanged += OnExperimentalPropertyChanged;

            foreach (var id in m_appStateRepository.Notifications)
            {
                var notification = m_appStateRepository.GetNotification(id);
                // A stored notification is restored only if it is clearable and is not an Alarm,
                // BatteryWarning or BatteryCritical. Everything else is deleted from the store.
                // For example, a clearable Error is restored, while a non-clearable Error or a
                // clearable Alarm is removed.
                if (!(notification.IsClearable
                    && notification.Type != NotificationType.Alarm
                    && notification.Type != NotificationType.BatteryWarning)
                    || notification.Type == NotificationType.BatteryCritical)
                {
                    m_appStateRepository.RemoveNotification(notification);
                }
                else
                {
                    m_notificationManager.InsertNotification(notification);
                }
            }

            // These handlers are attached only after the stored notifications are reinserted, so
            // the reinsertion above cannot reach OnNotificationAdded.
            m_notificationManager.NotificationAdded += OnNotificationAdded;
            m_notificationManager.NotificationRemoved += OnNotificationRemoved;
            m_notificationManager.NotificationsCleared += OnNotificationsCleared;

            string userStateDatabase = null;
            // A freshly migrated copy wins over the file name saved in the app state.
            if (fileName != null)
            {
                userStateDatabase = fileName;
            }
            else if (!string.IsNullOrWhiteSpace(AppState.UserStateDatabaseFileName))
            {
                userStateDatabase = Path.Combine(AppResources.StatesDirectory, AppState.UserStateDatabaseFileName);
            }

            // If the saved file name points to a missing file, no user state is loaded here, and
            // UserState stays null.
            if (userStateDatabase != null && File.Exists(userStateDatabase))
            {
                LoadUserState(userStateDatabase);
            }

            // Remembered port assignments are read before existing devices are hooked, so
            // AddDevice can look them up once a device reports Connected.
            ReadPortAssignment();
            m_deviceManager.DeviceAdded += OnDeviceAdded;
            m_deviceManager.DeviceRemoved += OnDeviceRemoved;

            // Devices that existed before this subscription get the same property handler as ones
            // added later.
            foreach (var pair in m_deviceManager.Devices)
            {
                OnDeviceAdded(this, new EventArgs<DeviceModel>(pair.Value));
            }

            // CheckAndUpdateVersion sets VersionChange. An upgrade or downgrade clears all
            // notifications, and because the cleared handler is attached by now, the app-state
            // store can be emptied too.
            AppState.CheckAndUpdateVersion();

            // Clear notifications if version has changed
            if (AppState.VersionChange == VersionChange.Upgrade || AppState.VersionChange == VersionChange.Downgrade)
            {
                m_notificationManager.ClearNotifications();
            }
        }

        /// <summary>
        /// Switches to the user-state database at the given path. The old state tree is fully
        /// unsubscribed before its repository is disposed, because those handlers write through
        /// m_repository and would otherwise hit a closed or replaced store. Only the user-state
        /// record itself is attached here. Modes are read later by LoadModes or LoadModesAsync.
        /// </summary>
        public void LoadUserState(string databasePath)
        {
            if (m_repository != null)
            {
                UserState.PropertyChanged -= OnUserStatePropertyChanged;
                UserState.PortsChanged -= OnPortsChanged;
                UserState.ModeAdded -= OnModeAdded;
                UserState.ModeRemoved -= OnModeRemoved;
                UserState.LimitAdded -= OnLimitAdded;
                UserState.LimitRemoved -= OnLimitRemoved;
                UserState.TagsetTagAdded -= OnTagsetTagAdded;
                UserState.TagsetTagRemoved -= OnTagsetTagRemoved;
                UserState.TagsetCleared -= OnTagsetCleared;

                // Unsubscribes every level of the model tree (ports, modes, channels, traces,
                // markers, limits, stimulus), matching what the Add methods subscribed.
                foreach (var port in UserState.Ports)
                {
                    port.PropertyChanged -= OnPortPropertyChanged;
                }

                foreach (var pair in UserState.Modes)
                {
                    var mode = pair.Item1;
                    var vm = pair.Item2;

                    mode.PropertyChanged -= OnModePropertyChanged;
                    mode.ChannelAdded -= OnChannelAdded;
                    mode.ChannelRemoved -= OnChannelRemoved;

                    foreach (var channel in mode.Channels)
                    {
                        channel.PropertyChanged -= OnChannelPropertyChanged;
                        channel.TraceAdded -= OnTraceAdded;
                        channel.TraceRemoved -= OnTraceRemoved;

                        foreach (var trace in channel.Traces)
                        {
                            trace.PropertyChanged -= OnTracePropertyChanged;
                            trace.MarkerAdded -= OnMarkerAdded;
                            trace.MarkerRemoved -= OnMarkerRemoved;

                            foreach (var marker in trace.Markers)
                            {
                                marker.PropertyChanged -= OnMarkerPropertyChanged;
                            }
                        }
                    }
                }

                foreach (var limit in UserState.Limits)
                {
                    limit.PropertyChanged -= OnLimitPropertyChanged;
                }

                UserState.Stimulus.PropertyChanged -= OnStimulusPropertyChanged;

                m_repository.Dispose();
                m_repository = null;
            }

            m_repository = new Repository(new SQLiteStore(databasePath));
            // When the schema upgrade fails, the file's contents are cleared and a new default
            // user state is written into it instead.
            if (!m_repository.UpgradeResult.Success)
            {
                // Clear it and create.
                m_repository.Clear();
                CreateUserState();
            }
            else
            {
                try
                {
                    // On a read failure, CreateUserState builds and attaches a blank state. The
                    // return skips the Load attach below, which would otherwise subscribe that
                    // state a second time.
                    UserState = m_repository.GetUserState(m_repository.UserState);
                }
                catch (Exception ex)
                {
                    CreateUserState();
                    m_notificationManager.AddNotification(new Notification(NotificationType.Error,
                        Strings.T("StateManager_UserStateTitle_Error"),
                        Strings.T("StateManager_LoadUserStateFailed_Error"),
                        ex.Message + '\n' + ex.StackTrace));
                    return;
                }

                // Load mode attaches handlers without writing anything, since the data just came
                // from this repository.
                AddUserState(UserState, Operation.Load, null);
            }
        }

        /// <summary>
        /// The file name is relative to the states directory. Setting it on AppState persists the
        /// choice via OnAppStatePropertyChanged before the file is opened. As an async void method,
        /// its callers cannot await the background mode loading.
        /// </summary>
        public async void ChangeUserStateDatabasePath(string filename)
        {
            AppState.UserStateDatabaseFileName = filename;
            LoadUserState(Path.Combine(AppResources.StatesDirectory, filename));
            await LoadModesAsync();
        }

        /// <summary>
        /// Uses the current file name without its extension as the old title.
        /// </summary>
        public bool RenameCurrentUserStateDatabasePath(string newTitle)
        {
            return RenameUserStateDatabasePath(Path.GetFileNameWithoutExtension(AppState.UserStateDatabaseFileName), newTitle);
        }

        /// <summary>
        /// Titles are file names without the .ivs extension. The method returns false without
        /// touching anything if the source file is missing or the target name already exists.
        /// Example: Site A to Site B moves StatesDirectory/Site A.ivs to Site B.ivs.
        /// </summary>
        public bool RenameUserStateDatabasePath(string oldTitle, string newTitle)
        {
            var isCurrentState = oldTitle + ".ivs" == AppState.UserStateDatabaseFileName;

            var oldFilePath = Path.Combine(AppResources.StatesDirectory, oldTitle) + ".ivs";
            if (!File.Exists(oldFilePath)) return false;

            var newFilePath = Path.Combine(AppResources.StatesDirectory, newTitle) + ".ivs";
            if (File.Exists(newFilePath)) return false;

            // The open repository must be released before File.Move can rename its file.
            if (isCurrentState)
            {
                // close db because we can't modify open db's
                m_repository.Dispose();
            }

            // change the title now
            File.Move(oldFilePath, newFilePath);

            if (isCurrentState)
            {
                // Reopening at the new path keeps the existing model handlers working, since they
                // read m_repository when they fire. Updating the file name on AppState also
                // persists it.
                m_repository = new Repository(new SQLiteStore(newFilePath));
                AppState.UserStateDatabaseFileName = Path.GetFileName(newFilePath);
            }

            return true;
        }

        public AppStateModel AppState { get; private set; } = null;

        public ExperimentalSettingsModel ExperimentalSettings { get; private set; } = null;

        public event EventHandler UserStateChanged;

        /// <summary>
        /// Replacing the user state moves device assignments: connected devices are taken off the
        /// old state's ports, the old state is disposed, and the same devices are then assigned to
        /// ports of the new state through AddDevice. UserStateChanged fires last, once ports are in
        /// place. Setting the same instance does nothing.
        /// </summary>
        public UserStateModel UserState
        {
            get => m_userState;
            private set
            {
                if (m_userState == value) return;

                if (m_userState != null)
                {
                    foreach (var pair in m_deviceManager.Devices)
                    {
                        var device = pair.Value;
                        if (device.State == DeviceState.Connected)
                        {
                            RemoveDevice(device);
                        }
                    }
                    m_userState.Dispose();
                }

                m_userState = value;

                foreach (var pair in m_deviceManager.Devices)
                {
                    var device = pair.Value;
                    if (device.State == DeviceState.Connected)
                    {
                        AddDevice(device);
                    }
                }

                FireUserStateChanged();
            }
        }

        private void FireUserStateChanged() => UserStateChanged?.Invoke(this, EventArgs.Empty);

        public static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Maps a measurement type to a display name and passes it through Strings.T for
        /// translation. PIM depends on timeMode: true gives "PIM: Fixed Tones" and false gives
        /// "PIM: Swept Tones". Any type not listed falls back to "Custom".
        /// </summary>
        public static string MeasurementTypeToPrefix(MeasurementType measurementType, bool timeMode)
        {
            string type = "Custom";
            switch (measurementType)
            {
                case MeasurementType.ReturnLoss:
                    type = "Return Loss";
                    break;
                case MeasurementType.CableLoss:
                    type = "Cable Loss";
                    break;
                case MeasurementType.PIM:
                    type = timeMode ? "PIM: Fixed Tones" : "PIM: Swept Tones";
                    break;
                case MeasurementType.Spectrum:
                    type = "Spectrum Monitoring";
                    break;
                case MeasurementType.DTF:
                    type = "Distance to Fault";
                    break;
                case MeasurementType.DTP:
                    type = "Distance to PIM";
                    break;
                case MeasurementType.PIMFinder:
                    type = "PIM Finder";
                    break;
                case MeasurementType.Transmission:
                    type = "Transmission";
                    break;
            }

            return Strings.T(type);
        }

        /// <summary>
        /// Builds default app state with new identity and experimental settings. The parts are
        /// stored before the app state that refers to them, and the repository's AppState id is set
        /// last so the next start finds it.
        /// </summary>
        void CreateAppState()
        {
            AppState = new AppStateModel();
            AppState.Identity = new Models.IdentityModel();
            AppState.ExperimentalSettings = new ExperimentalSettingsModel();
            m_appStateRepository.PutIdentity(AppState.Identity);
            m_appStateRepository.PutExperimentalSettings(AppState.ExperimentalSettings);
            m_appStateRepository.PutAppState(AppState);
            m_appStateRepository.AppState = AppState.Id;
        }

        /// <summary>
        /// Replaces the current user state with an empty one, which is stored in m_repository and
        /// becomes UserState. It needs an open m_repository.
        /// </summary>
        public UserStateModel CreateUserState()
        {
            var userState = new UserStateModel();
            userState.Stimulus = new StimulusModel(userState);

            // The old state's stored id is cleared and its rows removed before its SelectedMode is
            // reset, so that last change is no longer subscribed and is not written back.
            if (UserState != null)
            {
                // We load this one next, so remove the id.
                m_repository.UserState = null;
                RemoveUserState(UserState);
                UserState.SelectedMode = null;
            }

            // Store mode writes the new state's parts and subscribes to them before the id is
            // saved and the property setter moves devices over.
            AddUserState(userState, Operation.Store, m_repository);
            m_repository.UserState = userState.Id;

            return UserState = userState;
        }

        /// <summary>
        /// Returns a state with only a stimulus. It is neither stored nor subscribed, and it does
        /// not replace UserState.
        /// </summary>
        public UserStateModel CreateBlankUserState()
        {
            var userState = new UserStateModel();
            userState.Stimulus = new StimulusModel(userState);
            return userState;
        }

        /// <summary>
        /// Builds, without storing or subscribing, a state with five modes: Return Loss, Cable
        /// Loss, DTF, Spectrum and PIM Finder. Each mode has one channel and one IVA trace from
        /// Port 1 to Port 2 at 43 MHz. Return Loss, Cable Loss and DTF traces use dB; Spectrum and
        /// PIM Finder use dBm.
        /// </summary>
        public UserStateModel CreateSweepTestingUserState()
        {
            var userState = new UserStateModel();
            userState.Stimulus = new StimulusModel(userState);

            var promptMode = new ModeModel(AppState, userState, null);
            var promptChannel = new ChannelModel(promptMode, 1);
            promptMode.AddChannel(promptChannel);
            var promptChannel1rl = new TraceModel(promptChannel, promptChannel.Mode.UserState.GetPort("Port 1"), promptChannel.Mode.UserState.GetPort("Port 2"));
            promptChannel1rl.Set(InstrumentType.IVA, MeasurementType.ReturnLoss, Unit.dB, centerFrequency_MHz: 43, frequency_MHz: 43);
            promptChannel.AddTrace(promptChannel1rl);
            userState.AddMode(promptMode);

            var cableLossMode = new ModeModel(AppState, userState, null);
            var cableLossChannel = new ChannelModel(cableLossMode, 1);
            cableLossMode.AddChannel(cableLossChannel);
            var cableLossChannel1rl = new TraceModel(cableLossChannel, cableLossChannel.Mode.UserState.GetPort("Port 1"), cableLossChannel.Mode.UserState.GetPort("Port 2"));
            cableLossChannel1rl.Set(InstrumentType.IVA, MeasurementType.CableLoss, Unit.dB, centerFrequency_MHz: 43, frequency_MHz: 43);
            cableLossChannel.AddTrace(cableLossChannel1rl);
            userState.AddMode(cableLossMode);

            var dtfMode = new ModeModel(AppState, userState, null);
            var dtfChannel = new ChannelModel(dtfMode, 1);
            dtfMode.AddChannel(dtfChannel);
            var dtfChannel1rl = new TraceModel(dtfChannel, dtfChannel.Mode.UserState.GetPort("Port 1"), dtfChannel.Mode.UserState.GetPort("Port 2"));
            dtfChannel1rl.Set(InstrumentType.IVA, MeasurementType.DTF, Unit.dB, centerFrequency_MHz: 43, frequency_MHz: 43);
            dtfChannel.AddTrace(dtfChannel1rl);
            userState.AddMode(dtfMode);

            var mfMode = new ModeModel(AppState, userState, null);
            var mfChannel = new ChannelModel(mfMode, 1);
            mfMode.AddChannel(mfChannel);
            var mfChannel1rl = new TraceModel(mfChannel, mfChannel.Mode.UserState.GetPort("Port 1"), mfChannel.Mode.UserState.GetPort("Port 2"));
            mfChannel1rl.Set(InstrumentType.IVA, MeasurementType.Spectrum, Unit.dBm, centerFrequency_MHz: 43, frequency_MHz: 43);
            mfChannel.AddTrace(mfChannel1rl);
            userState.AddMode(mfMode);

            var pimFinderMode = new ModeModel(AppState, userState, null);
            var pimFinderChannel = new ChannelModel(pimFinderMode, 1);
            pimFinderMode.AddChannel(pimFinderChannel);
            var pimFinderChannel1rl = new TraceModel(pimFinderChannel,
                                                  pimFinderChannel.Mode.UserState.GetPort("Port 1"),
                                                  pimFinderChannel.Mode.UserState.GetPort("Port 2"));
            pimFinderChannel1rl.Set(InstrumentType.IVA, MeasurementType.PIMFinder, Unit.dBm, centerFrequency_MHz: 43, frequency_MHz: 43);
            pimFinderChannel.AddTrace(pimFinderChannel1rl);

            // The PIM Finder limit is a maximum spanning every X value, from negative to positive
            // infinity, at the default PIM Finder Y level. It is given X in metres and Y in the
            // trace's format, and is registered with the state and in the trace's LimitResults.
            var limit = new Limit(NewId())
            {
                Type = LimitType.Maximum,
                Label = pimFinderChannel1rl.Channel.Mode.UserState.GenerateLimitLabel(pimFinderChannel1rl.Type),
                X1 = double.NegativeInfinity,
                X2 = double.PositiveInfinity,
                Y1 = LimitViewModel.DEFAULT_PIM_FINDER_Y_VALUE,
                Y2 = LimitViewModel.DEFAULT_PIM_FINDER_Y_VALUE,
                Tolerance = LimitViewModel.DEFAULT_TOLERANCE_VALUE,
                AudioMinToneYOffset = LimitViewModel.DEFAULT_AUDIO_MIN_TONE_Y_OFFSET,
                AudioMaxToneYOffset = LimitViewModel.DEFAULT_AUDIO_MAX_TONE_Y_OFFSET,
                AudioSquelchYPosition = LimitViewModel.DEFAULT_AUDIO_SQUELCH_Y_POSITION,
                MeasurementType = pimFinderChannel1rl.Type,
                XUnit = Unit.m,
                YUnit = pimFinderChannel1rl.Format
            };

            pimFinderChannel1rl.Channel.Mode.UserState.AddLimit(limit);

            pimFinderChannel1rl.LimitResults.Add(new LimitResult(limit));

            userState.AddMode(pimFinderMode);

            return userState;
        }

        /// <summary>
        /// Builds, without storing, an IPA test state for one band name, used as receive and both
        /// transmit bands. PIM modes are added only when TraceValidator finds a valid product, so a
        /// band without one yields only the Spectrum and DTF modes. AddMode is called with false
        /// for each mode.
        /// </summary>
        public UserStateModel CreateIPAPIMTestingUserState(Instrument ipa, string bandName)
        {
            var userState = new UserStateModel();
            userState.Stimulus = new StimulusModel(userState);

            var prod1 = TraceValidator.GetValidProducts(ipa, 1000.0, bandName, bandName, bandName, MeasurementType.PIM).FirstOrDefault();
            if (prod1 != null)
            {
                var mode = new ModeModel(AppState, userState, null);
                var channel = new ChannelModel(mode, 1);
                mode.AddChannel(channel);
                var trace = new TraceModel(channel, channel.Mode.UserState.GetPort("Port 1"), channel.Mode.UserState.GetPort("Port 2"));
                // Fixed-tone PIM uses each tone's default frequency for the chosen product as a
                // zero-width transmit range, for example Range(f1, f1). The trace runs for 30000
                // ms, which is 30 seconds.
                var fc1kHz = ipa.TxBands[bandName].DefaultFrequency1_kHz[prod1];
                var fc2kHz = ipa.TxBands[bandName].DefaultFrequency2_kHz[prod1];
                trace.Set(InstrumentType.IPA, MeasurementType.PIM, Unit.dBm,
                    instrumentModel: ipa.Model, timeMode: true, product: prod1, rxBand: bandName, txBand1: bandName, bandName,
                    rxRange_kHz: ipa.RxBands[bandName].FrequencyRange_kHz.Copy(), txRange1_kHz: new Range(fc1kHz, fc1kHz), txRange2_kHz: new Range(fc2kHz, fc2kHz));
                trace.Duration_ms = 30000;
                channel.AddTrace(trace);
                userState.AddMode(mode, false);
            }

            var prod2 = TraceValidator.GetValidProducts(ipa, 1000.0, bandName, bandName, bandName, MeasurementType.PIM).FirstOrDefault();
            if (prod2 != null)
            {
                var mode = new ModeModel(AppState, userState, null);
                var channel = new ChannelModel(mode, 1);
                mode.AddChannel(channel);
                var trace = new TraceModel(channel, channel.Mode.UserState.GetPort("Port 1"), channel.Mode.UserState.GetPort("Port 2"));
                // The swept variant copies the band's full transmit ranges instead and keeps a
                // max-hold trace.
                trace.Set(InstrumentType.IPA, MeasurementType.PIM, Unit.dBm, instrumentModel: ipa.Model, timeMode: false, product: prod2,
                    rxBand: bandName, txBand1: bandName, bandName, rxRange_kHz: ipa.RxBands[bandName].FrequencyRange_kHz.Copy(),
                    txRange1_kHz: ipa.TxBands[bandName].FrequencyRange1_kHz.Copy(), txRange2_kHz: ipa.TxBands[bandName].FrequencyRange2_kHz.Copy());
                trace.HoldEnabled = true;
                trace.HoldFunction = TraceHoldFunction.Max;
                channel.AddTrace(trace);
                userState.AddMode(mode, false);
            }

            var spectrumMode = new ModeModel(AppState, userState, null);
            var spectrumChannel = new ChannelModel(spectrumMode, 1);
            spectrumMode.AddChannel(spectrumChannel);
            var spectrumTrace = new TraceModel(spectrumChannel, spectrumChannel.Mode.UserState.GetPort("Port 1"), spectrumChannel.Mode.UserState.GetPort("Port 2"));
            // Spectrum trace over a copy of the band's receive range, with max hold.
            spectrumTrace.Set(InstrumentType.IPA, MeasurementType.Spectrum, Unit.dBm, instrumentModel: ipa.Model, rxBand: bandName, rxRange_kHz: ipa.RxBands[bandName].FrequencyRange_kHz.Copy());
            spectrumTrace.HoldEnabled = true;
            spectrumTrace.HoldFunction = TraceHoldFunction.Max;
            spectrumChannel.AddTrace(spectrumTrace);
            userState.AddMode(spectrumMode, false);

            var dtfMode = new ModeModel(AppState, userState, null);
            var dtfChannel = new ChannelModel(dtfMode, 1);
            dtfMode.AddChannel(dtfChannel);
            var dtfChannel1rl = new TraceModel(dtfChannel, dtfChannel.Mode.UserState.GetPort("Port 1"), dtfChannel.Mode.UserState.GetPort("Port 2"));
            dtfChannel1rl.Set(InstrumentType.IPA, MeasurementType.DTF, Unit.dB, instrumentModel: ipa.Model, rxBand: bandName);
            dtfChannel.AddTrace(dtfChannel1rl);

            // The DTP trace, when a product exists, shares the DTF mode's channel, so that mode
            // can hold two traces.
            var prodDTP = TraceValidator.GetValidProducts(ipa, 1000.0, bandName, bandName, bandName, MeasurementType.DTP).FirstOrDefault();
            if (prodDTP != null)
            {
                var dtpTrace = new TraceModel(dtfChannel, dtfChannel.Mode.UserState.GetPort("Port 1"), dtfChannel.Mode.UserState.GetPort("Port 2"));
                dtpTrace.Set(InstrumentType.IPA, MeasurementType.DTP, Unit.dBm, instrumentModel: ipa.Model, timeMode: false, product: prodDTP, rxBand: bandName, txBand1: bandName, bandName,
                    rxRange_kHz: ipa.RxBands[bandName].FrequencyRange_kHz.Copy(),
                    txRange1_kHz: ipa.TxBands[bandName].FrequencyRange1_kHz.Copy(), txRange2_kHz: ipa.TxBands[bandName].FrequencyRange2_kHz.Copy());
                dtfChannel.AddTrace(dtpTrace);
            }

            userState.AddMode(dtfMode, false);

            return userState;
        }

        /// <summary>
        /// Returns the upgrade result. The current user state is swapped out only when the file's
        /// upgrade succeeded; on failure the current state stays in place.
        /// </summary>
        public UpgradeResult ImportUserState(string fileName)
        {
            var result = CreateUserStateFromFile(fileName);
            if (result.Item2.Success)
            {
                ChangeUserState(result.Item1);
            }
            return result.Item2;
        }

        /// <summary>
        /// Reads a state file into a detached model, with modes loaded while the file is still
        /// open, and closes the file before returning. If the upgrade fails, Item1 is null. A
        /// missing file throws FileNotFoundException, and an SQLite "file is not a database" error
        /// is rethrown as InvalidDataException.
        /// </summary>
        public Tuple<UserStateModel, UpgradeResult> CreateUserStateFromFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("State file does not exist.", fileName);

            UpgradeResult result;
            UserStateModel userState = null;
            try
            {
                using (Repository repository = new Repository(new SQLiteStore(fileName, true)))
                {
                    result = repository.UpgradeResult;
                    if (result.Success)
                    {
                        userState = repository.GetUserState(repository.UserState);
                        LoadModes(userState, repository);
                    }
                }
            }
            catch (SQLite.SQLiteException ex) when (ex.Message.Contains("file is not a database"))
            {
                throw new InvalidDataException("File is not a valid state file.", ex);
            }

            return new Tuple<UserStateModel, UpgradeResult>(userState, result);
        }

        /// <summary>
        /// Copies an imported state into the current database. The old state is detached and
        /// deleted, the new one is written and subscribed in Store mode, its id is saved, and the
        /// UserState setter moves devices to it. It needs a current UserState and m_repository.
        /// </summary>
        public void ChangeUserState(UserStateModel stateModel)
        {
            // We get rid of the current user state, because ids in the mode list might match the new mode list and we won't know if they
            // should import or not.
            m_repository.UserState = null;
            RemoveUserState(UserState);
            UserState.SelectedMode = null;
            AddUserState(stateModel, Operation.Store, m_repository);
            m_repository.UserState = stateModel.Id;
            UserState = stateModel;
        }

        /// <summary>
        /// Writes a state into a fresh SQLite file. An existing file is deleted first so no old
        /// rows mix in. Export mode writes every part but subscribes nothing, and disposing the
        /// repository closes the file.
        /// </summary>
        public void ExportSQLiteUserState(UserStateModel stateModel, string fullPath)
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            using (Repository repository = new Repository(new SQLiteStore(fullPath)))
            {
                AddUserState(stateModel, Operation.Export, repository);
                repository.UserState = stateModel.Id;
            }
        }

        public void ExportSQLiteUserState(string fileName)
        {
            ExportSQLiteUserState(UserState, fileName);
        }

        /// <summary>
        /// Creates a channel with 1 as its second constructor argument and adds it to the mode. Any
        /// subscribed ChannelAdded handler stores it.
        /// </summary>
        public static ChannelModel CreateChannel(ModeModel mode)
        {
            var channel = new ChannelModel(mode, 1);
            mode.AddChannel(channel);
            return channel;
        }

        /// <summary>
        /// Adds a default IVA return-loss trace from Port 1 to Port 2 at 43 MHz in dB.
        /// </summary>
        public static TraceModel CreateReturnLossTrace(ChannelModel channel)
        {
            var trace = new TraceModel(channel, channel.Mode.UserState.GetPort("Port 1"), channel.Mode.UserState.GetPort("Port 2"));
            trace.Set(InstrumentType.IVA, MeasurementType.ReturnLoss, Unit.dB, centerFrequency_MHz: 43, frequency_MHz: 43);
            channel.AddTrace(trace);
            return trace;
        }

        void OnAppStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_appStateRepository.PutAppState(sender as AppStateModel);
        }

        /// <summary>
        /// Load subscribes without writing, Store writes and subscribes, and Export writes to
        /// another repository without subscribing.
        /// </summary>
        enum Operation { Load, Store, Export };

        /// <summary>
        /// Attaches a state tree, children before the user-state record. In Store mode the
        /// repository therefore holds the ports, modes, limits and stimulus by the time the state
        /// that lists them is written.
        /// </summary>
        void AddUserState(UserStateModel state, Operation operation, Repository repository)
        {
            foreach (var port in state.Ports)
            {
                AddPort(port, operation, repository);
            }

            foreach (var pair in state.Modes)
            {
                ModeModel mode = pair.Item1;
                AddMode(mode, operation, repository);
            }

            foreach (var limit in state.Limits)
            {
                AddLimit(limit, operation, repository);
            }

            AddStimulus(state.Stimulus, operation, repository);

            if (operation != Operation.Load)
            {
                repository.PutUserState(state);
            }

            // Only live states get change handlers; an exported copy stays detached.
            if (operation != Operation.Export)
            {
                state.PropertyChanged += OnUserStatePropertyChanged;
                state.PortsChanged += OnPortsChanged;
                state.ModeAdded += OnModeAdded;
                state.ModeRemoved += OnModeRemoved;
                state.LimitAdded += OnLimitAdded;
                state.LimitRemoved += OnLimitRemoved;
                state.TagsetTagAdded += OnTagsetTagAdded;
                state.TagsetTagRemoved += OnTagsetTagRemoved;
                state.TagsetCleared += OnTagsetCleared;
            }
        }

        /// <summary>
        /// Unsubscribes the state before deleting anything, then deletes its record and every child
        /// through m_repository. Deleting children also unsubscribes them, so later edits to the
        /// old tree are not written.
        /// </summary>
        void RemoveUserState(UserStateModel state)
        {
            state.PropertyChanged -= OnUserStatePropertyChanged;
            state.PortsChanged -= OnPortsChanged;
            state.ModeAdded -= OnModeAdded;
            state.ModeRemoved -= OnModeRemoved;
            state.LimitAdded -= OnLimitAdded;
            state.LimitRemoved -= OnLimitRemoved;
            state.TagsetTagAdded -= OnTagsetTagAdded;
            state.TagsetTagRemoved -= OnTagsetTagRemoved;
            state.TagsetCleared -= OnTagsetCleared;

            m_repository.RemoveUserState(state);

            foreach (var port in state.Ports)
            {
                RemovePort(port);
            }

            foreach (var pair in state.Modes)
            {
                ModeModel mode = pair.Item1;
                RemoveMode(mode);
            }

            foreach (var limit in state.Limits)
            {
                RemoveLimit(limit);
            }

            RemoveStimulus(state.Stimulus);
        }

        void OnUserStatePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutUserState(sender as UserStateModel);
        }

        /// <summary>
        /// On Add, the new ports are stored before the state that lists them. On Remove, the
        /// state's updated list is written first, then the ports are deleted. Other collection
        /// actions are ignored.
        /// </summary>
        void OnPortsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (PortModel port in e.NewItems)
                {
                    AddPort(port, Operation.Store, m_repository);
                }

                m_repository.PutUserState(sender as UserStateModel);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                m_repository.PutUserState(sender as UserStateModel);
                foreach (PortModel port in e.OldItems)
                {
                    RemovePort(port);
                }
            }
        }

        void AddPort(PortModel port, Operation operation, Repository repository)
        {
            if (operation != Operation.Load)
            {
                repository.PutPort(port);
            }

            if (operation != Operation.Export)
            {
                port.PropertyChanged += OnPortPropertyChanged;
            }
        }

        void RemovePort(PortModel port)
        {
            port.PropertyChanged -= OnPortPropertyChanged;
            m_repository.RemovePort(port);
        }

        /// <summary>
        /// Passes the changed property name so the repository can update only that field; a null
        /// event argument passes a null name.
        /// </summary>
        void OnPortPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutPort(sender as PortModel, e?.PropertyName);
        }

        /// <summary>
        /// The tuple's third value picks Load or Store, so modes read back from the database are
        /// subscribed without being rewritten. The state's mode list is saved only if AddMode
        /// accepted the mode.
        /// </summary>
        void OnModeAdded(object sender, EventArgs<(ModeModel, ModeViewModel, bool)> e)
        {
            if (AddMode(e.Value.Item1, e.Value.Item3 ? Operation.Load : Operation.Store, m_repository))
            {
                m_repository.PutUserState(sender as UserStateModel);
            }
        }

        public void LoadModes()
        {
            LoadModes(UserState, m_repository);
        }

        /// <summary>
        /// Adds each stored mode id to the state with true as the load flag. This triggers
        /// ModeAdded when the state is subscribed, and the schema version is stamped afterwards if
        /// the open upgraded it.
        /// </summary>
        void LoadModes(UserStateModel userState, Repository repository)
        {
            foreach (var id in userState.ModeIds)
            {
                userState.AddMode(repository.GetMode(AppState, userState, id), true);
            }

            if (repository.UpgradeResult.Modified)
            {
                repository.UpdateVersion();
            }
        }

        public Task LoadModesAsync()
        {
            return LoadModesAsync(UserState, m_repository);
        }

        /// <summary>
        /// Runs LoadModes on a thread-pool thread, so the mode events and their repository writes
        /// happen off the caller's thread.
        /// </summary>
        Task LoadModesAsync(UserStateModel userState, Repository repository)
        {
            return Task.Run(() => LoadModes(userState, repository));
        }

        // Return false if rejected
        bool AddMode(ModeModel mode, Operation operation, Repository repository)
        {
            if (mode.Remote) return false;

            foreach (var channel in mode.Channels)
            {
                AddChannel(channel, operation, repository);
            }

            if (operation != Operation.Load)
            {
                repository.PutMode(mode);
            }

            if (operation != Operation.Export)
            {
                mode.PropertyChanged += OnModePropertyChanged;
                mode.ChannelAdded += OnChannelAdded;
                mode.ChannelRemoved += OnChannelRemoved;
            }

            return true;
        }

        /// <summary>
        /// The parent's list is saved before the child is deleted. The channel, trace and marker
        /// removal handlers below follow the same order.
        /// </summary>
        void OnModeRemoved(object sender, EventArgs<ModeModel> e)
        {
            m_repository.PutUserState(sender as UserStateModel);
            RemoveMode(e.Value);
        }

        void RemoveMode(ModeModel mode)
        {
            mode.PropertyChanged -= OnModePropertyChanged;
            mode.ChannelAdded -= OnChannelAdded;
            mode.ChannelRemoved -= OnChannelRemoved;

            m_repository.RemoveMode(mode);
            foreach (var channel in mode.Channels)
            {
                RemoveChannel(channel);
            }
        }

        void OnModePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutMode(sender as ModeModel, e?.PropertyName);
        }

        /// <summary>
        /// The child is stored and subscribed before its parent's child list is written. The trace
        /// and marker add handlers follow the same order.
        /// </summary>
        void OnChannelAdded(object sender, EventArgs<ChannelModel> e)
        {
            AddChannel(e.Value, Operation.Store, m_repository);
            m_repository.PutMode(sender as ModeModel);
        }

        void AddChannel(ChannelModel channel, Operation operation, Repository repository)
        {
            foreach (var trace in channel.Traces)
            {
                AddTrace(trace, operation, repository);
            }

            if (operation != Operation.Load)
            {
                repository.PutChannel(channel);
            }

            if (operation != Operation.Export)
            {
                channel.PropertyChanged += OnChannelPropertyChanged;
                channel.TraceAdded += OnTraceAdded;
                channel.TraceRemoved += OnTraceRemoved;
            }
        }

        void OnChannelRemoved(object sender, EventArgs<ChannelModel> e)
        {
            m_repository.PutMode(sender as ModeModel);
            RemoveChannel(e.Value);
        }

        void RemoveChannel(ChannelModel channel)
        {
            channel.PropertyChanged -= OnChannelPropertyChanged;
            channel.TraceAdded -= OnTraceAdded;
            channel.TraceRemoved -= OnTraceRemoved;

            m_repository.RemoveChannel(channel);
            foreach (var trace in channel.Traces)
            {
                RemoveTrace(trace);
            }
        }

        void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutChannel(sender as ChannelModel, e?.PropertyName);
        }

        void OnTraceAdded(object sender, EventArgs<TraceModel> e)
        {
            AddTrace(e.Value, Operation.Store, m_repository);
            m_repository.PutChannel(sender as ChannelModel);
        }

        void AddTrace(TraceModel trace, Operation operation, Repository repository)
        {
            foreach (var marker in trace.Markers)
            {
                AddMarker(marker, operation, repository);
            }

            if (operation != Operation.Load)
            {
                repository.PutTrace(trace);
            }

            if (operation != Operation.Export)
            {
                trace.PropertyChanged += OnTracePropertyChanged;
                trace.MarkerAdded += OnMarkerAdded;
                trace.MarkerRemoved += OnMarkerRemoved;
                // Limit warnings are recomputed whenever a trace is attached for live editing.
                trace.UpdateLimitWarnings();
            }
        }

        void OnTraceRemoved(object sender, EventArgs<TraceModel> e)
        {
            m_repository.PutChannel(sender as ChannelModel);
            RemoveTrace(e.Value);
        }

        void RemoveTrace(TraceModel trace)
        {
            trace.PropertyChanged -= OnTracePropertyChanged;
            trace.MarkerAdded -= OnMarkerAdded;
            trace.MarkerRemoved -= OnMarkerRemoved;

            m_repository.RemoveTrace(trace);
            foreach (var marker in trace.Markers)
            {
                RemoveMarker(marker);
            }
        }

        void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutTrace(sender as TraceModel, e?.PropertyName);
        }

        void OnMarkerAdded(object sender, EventArgs<MarkerModel> e)
        {
            AddMarker(e.Value, Operation.Store, m_repository);
            m_repository.PutTrace(sender as TraceModel);
        }

        void AddMarker(MarkerModel marker, Operation operation, Repository repository)
        {
            if (operation != Operation.Load)
            {
                repository.PutMarker(marker);
            }

            if (operation != Operation.Export)
            {
                marker.PropertyChanged += OnMarkerPropertyChanged;
            }
        }

        void OnMarkerRemoved(object sender, EventArgs<MarkerModel> e)
        {
            m_repository.PutTrace(sender as TraceModel);
            RemoveMarker(e.Value);
        }

        void RemoveMarker(MarkerModel marker)
        {
            marker.PropertyChanged -= OnMarkerPropertyChanged;
            m_repository.RemoveMarker(marker);
        }

        void OnMarkerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutMarker(sender as MarkerModel, e?.PropertyName);
        }

        void OnLimitAdded(object sender, EventArgs<Limit> e)
        {
            AddLimit(e.Value, Operation.Store, m_repository);
            m_repository.PutUserState(sender as UserStateModel);
        }

        /// <summary>
        /// Limits belong to the user state, not to a trace, so their add and remove handlers save
        /// the user-state record.
        /// </summary>
        void AddLimit(Limit limit, Operation operation, Repository repository)
        {
            if (operation != Operation.Load)
            {
                repository.PutLimit(limit);
            }

            if (operation != Operation.Export)
            {
                limit.PropertyChanged += OnLimitPropertyChanged;
            }
        }

        void OnLimitRemoved(object sender, EventArgs<Limit> e)
        {
            RemoveLimit(e.Value);
            m_repository.PutUserState(sender as UserStateModel);
        }

        void RemoveLimit(Limit limit)
        {
            limit.PropertyChanged -= OnLimitPropertyChanged;
            m_repository.RemoveLimit(limit);
        }

        void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutLimit(sender as Limit, e?.PropertyName);
        }

        /// <summary>
        /// Tag changes live on the user-state record, so the whole record is rewritten.
        /// </summary>
        void OnTagsetTagAdded(object sender, TagEventArgs e)
        {
            m_repository.PutUserState(sender as UserStateModel);
        }

        void OnTagsetTagRemoved(object sender, TagEventArgs e)
        {
            m_repository.PutUserState(sender as UserStateModel);
        }

        void OnTagsetCleared(object sender, TagEventArgs e)
        {
            m_repository.PutUserState(sender as UserStateModel);
        }

        /// <summary>
        /// Notifications are mirrored into the app-state database, so the constructor can restore
        /// them at the next start.
        /// </summary>
        void OnNotificationAdded(object sender, EventArgs<Notification> e)
        {
            m_appStateRepository.PutNotification(e.Value);
        }

        void OnNotificationRemoved(object sender, EventArgs<Notification> e)
        {
            m_appStateRepository.RemoveNotification(e.Value);
        }

        void OnNotificationsCleared(object sender, EventArgs e)
        {
            m_appStateRepository.ClearNotifications();
        }

        public event EventHandler PortAssignmentChanged;
        /// <summary>
        /// Read-only view of the remembered device-to-port map.
        /// </summary>
        public IReadOnlyDictionary<string, string> PortAssignment => m_portAssignment;

        /// <summary>
        /// Converts a port number to its name with UserStateModel.PortNumberToName.
        /// </summary>
        public void AssignPort(DeviceModel device, int port)
        {
            AssignPort(device, UserStateModel.PortNumberToName(port));
        }

        /// <summary>
        /// A user-chosen port: a device already sitting there is moved to a free port instead of
        /// taking the requested device's place.
        /// </summary>
        public void AssignPort(DeviceModel device, string portName)
        {
            AssignPort(device, portName, true);
        }

        /// <summary>
        /// With portNameRequired true, the requested port is taken and any device already on it is
        /// moved to an unassigned port, with its new port remembered. With false, as on reconnect,
        /// a taken port is released and a free one is used instead. Example: A on Port 1 asks for
        /// Port 2, which holds B. A leaves Port 1, B moves to the port GetUnassignedPort returns, A
        /// takes Port 2, and Port 1 is released last.
        /// </summary>
        void AssignPort(DeviceModel device, string portName, bool portNameRequired)
        {
            // See if the device is assigned to a port already.
            var currentPort = UserState.Ports.FirstOrDefault(p => p.Device == device);
            if (currentPort != null)
            {
                if (currentPort.Name == portName)
                {
                    // Nothing to do
                    return;
                }
                currentPort.Device = null;
            }

            // A null name, or a name GetPort does not resolve, falls back to any unassigned port.
            var port = portName != null ? UserState.GetPort(portName, portNameRequired) : null;
            if (port == null)
            {
                port = UserState.GetUnassignedPort();
            }

            // Make sure the port isn't assigned to another device already.
            if (port.Device != null)
            {
                // The requested port already holds this device: it is released, and nothing is
                // recorded or saved.
                if (port.Device == device)
                {
                    // Do nothing, except release it
                    UserState.ReleasePort(port);
                    return;
                }
                else if (portNameRequired)
                {
                    var emptyPort = UserState.GetUnassignedPort();

                    // Make a note of the device the current port is assigned to.
                    lock(m_portAssignment)
                    {
                        // The remembered key is the moved device's Identifier.
                        m_portAssignment[port.Device.Identifier] = emptyPort.Name;
                    }

                    var movedDevice = port.Device;
                    port.Device = null;
                    emptyPort.Device = movedDevice;
                    UserState.ReleasePort(port);
                }
                else
                {
                    UserState.ReleasePort(port);
                    port = UserState.GetUnassignedPort();
                }
            }

            // The device's new port is remembered under its Identifier so a later reconnect
            // returns it to the same port.
            lock (m_portAssignment)
            {
                // Make a note of the port this new device is assigned to.
                m_portAssignment[device.Identifier] = port.Name;
            }

            port.Device = device;
            // The map is saved to disk and listeners are told before the device's previous port is
            // released.
            FirePortAssignmentChanged();
            if (currentPort != null)
            {
                UserState.ReleasePort(currentPort);
            }

        }

        void OnDeviceAdded(object sender, EventArgs<DeviceModel> e)
        {
            e.Value.PropertyChanged += OnDevicePropertyChanged;
        }

        void OnDeviceRemoved(object sender, EventArgs<DeviceModel> e)
        {
            e.Value.PropertyChanged -= OnDevicePropertyChanged;
        }

        /// <summary>
        /// Only State changes are handled. Connected assigns a port and Disconnecting frees it.
        /// Other states and properties are ignored.
        /// </summary>
        void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e?.PropertyName)
            {
                case nameof(DeviceModel.State):
                    var device = (DeviceModel)sender;
                    switch (device.State)
                    {
                        case DeviceState.Connected:
                            AddDevice(device);
                            break;

                        case DeviceState.Disconnecting:
                            RemoveDevice(device);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// TryGetValue leaves the name null when nothing is remembered, and AssignPort then picks
        /// any free port without displacing another device.
        /// </summary>
        void AddDevice(DeviceModel device)
        {
            // If we have a remembered port assignment, give it to the port.
            m_portAssignment.TryGetValue(device.Identifier, out string port);
            AssignPort(device, port, false);
        }

        /// <summary>
        /// The remembered assignment is kept, so the device can get the same port back when it
        /// reconnects. A null UserState is tolerated.
        /// </summary>
        void RemoveDevice(DeviceModel device)
        {
            var port = UserState?.Ports.FirstOrDefault(p => p.Device == device);
            if (port != null)
            {
                port.Device = null;
                UserState.ReleasePort(port);
            }
        }

        /// <summary>
        /// Reads entries shaped like an Assign element with SerialNumber and Port attributes under
        /// a PortAssignment root, overwriting same-key entries. Any read or parse error, including
        /// a missing element, raises an error notification and deletes the file, ignoring any
        /// failure to delete it.
        /// </summary>
        void ReadPortAssignment()
        {
            try
            {
                if (File.Exists(AppResources.PortAssignmentFilePath))
                {
                    var xml = XDocument.Load(AppResources.PortAssignmentFilePath);
                    var elements = xml.Element("PortAssignment").Elements("Assign");
                    foreach (var e in elements)
                    {
                        m_portAssignment[e.Attribute("SerialNumber").Value] = e.Attribute("Port").Value;
                    }
                }
            }
            catch (Exception ex)
            {
                m_notificationManager.AddNotification(new Notification(NotificationType.Error,
                    Strings.T("StateManager_AppStateTitle_Error"),
                    Strings.T("StateManager_LoadAppStateFailed_Error"),
                    ex.Message + '\n' + ex.StackTrace));
                try
                {
                    File.Delete(AppResources.PortAssignmentFilePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes the whole map under the lock. Failures go to the
        /// Sentry error tracker instead of reaching the caller, so an assignment change still
        /// completes in memory.
        /// </summary>
        void WritePortAssignment()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppResources.PortAssignmentFilePath));
                lock (m_portAssignment)
                {
                    var xml = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("PortAssignment", m_portAssignment.Select(pair => new XElement("Assign", new XAttribute("SerialNumber", pair.Key), new XAttribute("Port", pair.Value)))));
                    xml.Save(AppResources.PortAssignmentFilePath);
                }
            }
            catch (Exception e)
            {
                AppResources.Sentry.TrackError(e);
            }
        }

        /// <summary>
        /// Saves the map before raising PortAssignmentChanged, which passes a null sender.
        /// </summary>
        void FirePortAssignmentChanged()
        {
            WritePortAssignment();
            PortAssignmentChanged?.Invoke(null, EventArgs.Empty);
        }

        void AddStimulus(StimulusModel stimulus, Operation operation, Repository repository)
        {
            if (operation != Operation.Load)
            {
                repository.PutStimulus(stimulus);
            }

            if (operation != Operation.Export)
            {
                stimulus.PropertyChanged += OnStimulusPropertyChanged;
            }
        }

        void RemoveStimulus(StimulusModel stimulus)
        {
            stimulus.PropertyChanged -= OnStimulusPropertyChanged;
            m_repository.RemoveStimulus(stimulus);
        }

        void OnStimulusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_repository.PutStimulus(sender as StimulusModel, e?.PropertyName);
        }

        /// <summary>
        /// Identity and experimental settings changes go to the app-state repository, not to the
        /// user-state one.
        /// </summary>
        void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_appStateRepository.PutIdentity(sender as Models.IdentityModel, e?.PropertyName);
        }

        void OnExperimentalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            m_appStateRepository.PutExperimentalSettings(sender as ExperimentalSettingsModel, e?.PropertyName);
        }
    }
}
