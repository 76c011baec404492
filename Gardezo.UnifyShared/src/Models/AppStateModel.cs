/*
 * Holds the application's saved settings and window state as one observable model: report layout,
 * display units, theme and navigation choices, the TCP API server switch and port, dialog
 * placements, version tracking, remembered devices and working directories. Each property setter
 * goes through MvvmLight's Set, which raises PropertyChanged only when the value changes. Many
 * setters also log a telemetry event on change. Only TcpApiServerEnabled acts on anything else: it
 * starts or stops the shared API server. CheckAndUpdateVersion reads LastRunVersion, so called
 * before that value is restored it reports a new install.
 */
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Notifications;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Encapuslates the entire "serializable" state of the Application. That means
    /// that all of the top level documents shoudl be accessible from within the AppStateModule
    /// </summary>
    public class AppStateModel : GalaSoft.MvvmLight.ObservableObject
    {
        private string m_userStateDatabaseFileName;

        /// <summary>
        /// Each new state gets a fresh id from ConfigurationManager; the other constructor restores
        /// a known id.
        /// </summary>
        public AppStateModel() : this(ConfigurationManager.NewId())
        {
        }

        /// <summary>
        /// Id is assigned only here in the shown code, so it raises no change notification and
        /// keeps its value for the life of the object. A null or empty id is stored as given.
        /// </summary>
        public AppStateModel(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        /// <summary>
        /// The setter uses Set, so bindings are notified when the file name changes, but no
        /// telemetry is logged.
        /// </summary>
        public string UserStateDatabaseFileName
        {
            get { return m_userStateDatabaseFileName; }
            set { Set(ref m_userStateDatabaseFileName, value); }
        }

        /// <summary>
        /// Identity and ExperimentalSettings are plain auto-properties, so replacing either raises
        /// no PropertyChanged, unlike the properties around them.
        /// </summary>
        public IdentityModel Identity { get; set; }
        public ExperimentalSettingsModel ExperimentalSettings { get; set; }

        private Orientation m_reportLayout = Orientation.Portrait;
        /// <summary>
        /// Setters in this class report a telemetry event only when Set reports an actual change,
        /// so assigning the same value is silent.
        /// </summary>
        public Orientation ReportLayout
        {
            get
            {
                return m_reportLayout;
            }
            set
            {
                // The event name comes from the enum value's ToString, so setting Portrait while
                // Landscape is stored logs "Setting.ReportLayout.Portrait"; setting Portrait again
                // logs nothing.
                if (Set(ref m_reportLayout, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.ReportLayout.{value}");
                }
            }
        }

        private string m_contactName;
        public string ContactName
        {
            get { return m_contactName; }
            set { Set(ref m_contactName, value); }
        }

        private string m_contactDetails;
        public string ContactDetails
        {
            get { return m_contactDetails; }
            set { Set(ref m_contactDetails, value); }
        }

        /// <summary>
        /// Logo starts null and is stored as a string with no check on its content.
        /// </summary>
        private string m_logo = null;
        public string Logo
        {
            get { return m_logo; }
            set { Set(ref m_logo, value); }
        }

        /// <summary>
        /// Each unit category starts with its own default: dBm for linear power, m for distance, Hz
        /// for frequency, s for time and dBc for PIM.
        /// </summary>
        private Unit m_linearPowerUnit = Unit.dBm;
        public Unit LinearPowerUnit
        {
            get
            {
                return m_linearPowerUnit;
            }
            set
            {
                if (Set(ref m_linearPowerUnit, value))
                {
                    // Every unit setter follows the same pattern with a category-specific prefix.
                    // For example, switching distance from m to another unit logs
                    // "Setting.Unit.Distance." followed by that unit's name.
                    AppResources.Sentry.TrackEvent($"Setting.Unit.LinearPower.{value}");
                }
            }
        }

        private Unit m_distanceUnit = Unit.m;
        public Unit DistanceUnit
        {
            get
            {
                return m_distanceUnit;
            }
            set
            {
                if (Set(ref m_distanceUnit, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.Unit.Distance.{value}");
                }
            }
        }

        private Unit m_frequencyUnit = Unit.Hz;
        public Unit FrequencyUnit
        {
            get
            {
                return m_frequencyUnit;
            }
            set
            {
                if (Set(ref m_frequencyUnit, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.Unit.Frequency.{value}");
                }
            }
        }

        private Unit m_timeUnit = Unit.s;
        public Unit TimeUnit
        {
            get
            {
                return m_timeUnit;
            }
            set
            {
                if (Set(ref m_timeUnit, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.Unit.Time.{value}");
                }
            }
        }

        private Unit m_pimUnit = Unit.dBc;
        public Unit PIMUnit
        {
            get
            {
                return m_pimUnit;
            }
            set
            {
                if (Set(ref m_pimUnit, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.Unit.PIM.{value}");
                }
            }
        }

        /// <summary>
        /// IsLightTheme is the theme actually in use and logs no telemetry. The user's pick is
        /// recorded in IsLightThemeOnRestart instead.
        /// </summary>
        private bool m_isLightTheme = true;
        public bool IsLightTheme
        {
            get
            {
                return m_isLightTheme;
            }
            set
            {
                Set(ref m_isLightTheme, value);
            }
        }

        /// <summary>
        /// The theme picked by the user is stored here and applied to IsLightTheme on the next
        /// start rather than switched live.
        /// </summary>
        private bool m_isLightThemeOnRestart = true; //required to avoid sticky behaviour with MahApps nav menu
        public bool IsLightThemeOnRestart
        {
            get
            {
                return m_isLightThemeOnRestart;
            }
            set
            {
                if (Set(ref m_isLightThemeOnRestart, value))
                {
                    // The bool is mapped to one of two fixed event names rather than formatted, so
                    // true logs "Setting.Theme.Light" and false logs "Setting.Theme.Dark".
                    AppResources.Sentry.TrackEvent(value ? "Setting.Theme.Light" : "Setting.Theme.Dark");
                }
            }
        }

        /// <summary>
        /// IsNavPinned is the live pinned state and logs no telemetry. It starts unpinned.
        /// </summary>
        private bool m_isNavPinned = false;
        public bool IsNavPinned
        {
            get
            {
                return m_isNavPinned;
            }
            set
            {
                Set(ref m_isNavPinned, value);
            }
        }

        /// <summary>
        /// Same split as the theme: the pinned state chosen now takes effect on restart.
        /// </summary>
        private bool m_isNavPinnedOnRestart = false; //required to avoid sticky behaviour with MahApps nav menu
        public bool IsNavPinnedOnRestart
        {
            get
            {
                return m_isNavPinnedOnRestart;
            }
            set
            {
                if (Set(ref m_isNavPinnedOnRestart, value))
                {
                    AppResources.Sentry.TrackEvent(value ? "Setting.Nav.Docked" : "Setting.Nav.Hidden");
                }
            }
        }

        /// <summary>
        /// BeepOnFail defaults to on, so a new state beeps on failure until the user turns it off.
        /// </summary>
        private bool m_beepOnFail = true;
        public bool BeepOnFail
        {
            get
            {
                return m_beepOnFail;
            }
            set
            {
                if (Set(ref m_beepOnFail, value))
                {
                    AppResources.Sentry.TrackEvent(value ? "Setting.BeepOnFail.On" : "Setting.BeepOnFail.Off");
                }
            }
        }

        /// <summary>
        /// The server is off by default, so a new state never starts it.
        /// </summary>
        private bool m_tcpApiServerEnabled = false;
        /// <summary>
        /// Turning this on starts the API server on the current TcpApiServerPort, and turning it
        /// off stops it. Nothing happens when no server instance exists. A start failure is
        /// reported as an error notification instead of being thrown, and the flag stays true.
        /// </summary>
        public bool TcpApiServerEnabled
        {
            get
            {
                return m_tcpApiServerEnabled;
            }
            set
            {
                if (Set(ref m_tcpApiServerEnabled, value))
                {
                    AppResources.Sentry.TrackEvent(value ? "Setting.TcpApiServerEnabled.On" : "Setting.TcpApiServerEnabled.Off");

                    // If no server instance exists, the flag still changes and the event is still
                    // logged. Because Set then sees no change, assigning true again later does not
                    // start a server that appears afterwards; the flag has to go false and back to
                    // true.
                    if (AppResources.UnifyApiServer != null)
                    {
                        if (value)
                        {
                            // A new transport is built on each enable, so it uses the port value
                            // current at that moment.
                            try
                            {
                                // The uint port is cast to int; values above int.MaxValue wrap to
                                // negative.
                                AppResources.UnifyApiServer.Start(new UnifyApi.TcpServerTransport((int)TcpApiServerPort));
                            }
                            catch (Exception ex)
                            {
                                // If NotificationManager is null, the exception is dropped and
                                // nothing is reported. ex.ToString passes the full exception text,
                                // including the stack trace, as the notification detail.
                                AppResources.NotificationManager?.AddNotification(
                                    new Notification(NotificationType.Error, "TcpApiServerEnabled",
                                        "TcpApiServerStartError", ex.ToString()));
                            }
                        }
                        else
                        {
                            // Any exception thrown by Stop is not caught here. It leaves the
                            // setter after the flag has already been set to false.
                            AppResources.UnifyApiServer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The port defaults to 1234. Because the type is uint, negative values cannot be stored.
        /// </summary>
        private uint m_tcpApiServerPort = 1234;
        /// <summary>
        /// Changing the port does not restart a running server; it is only read when the server is
        /// enabled.
        /// </summary>
        public uint TcpApiServerPort
        {
            get
            {
                return m_tcpApiServerPort;
            }
            set
            {
                if (Set(ref m_tcpApiServerPort, value))
                {
                    AppResources.Sentry.TrackEvent($"Setting.TcpApiServerPort.{value}");
                }
            }
        }


        /// <summary>
        /// Set compares DialogInfo values with the type's default equality. Changing fields on the
        /// stored instance raises no notification; only assigning a different, unequal object does.
        /// The other dialog properties below behave the same way and start null.
        /// </summary>
        private DialogInfo m_mainWindowInfo;
        public DialogInfo MainWindowInfo
        {
            get
            {
                return m_mainWindowInfo;
            }
            set
            {
                Set(ref m_mainWindowInfo, value);
            }
        }

        private DialogInfo m_tracesConfigurationDialogInfo;
        public DialogInfo TracesConfigurationDialogInfo
        {
            get
            {
                return m_tracesConfigurationDialogInfo;
            }
            set
            {
                Set(ref m_tracesConfigurationDialogInfo, value);
            }
        }

        private DialogInfo m_channelsConfigurationDialogInfo;
        public DialogInfo ChannelsConfigurationDialogInfo
        {
            get
            {
                return m_channelsConfigurationDialogInfo;
            }
            set
            {
                Set(ref m_channelsConfigurationDialogInfo, value);
            }
        }

        private DialogInfo m_markersConfigurationDialogInfo;
        public DialogInfo MarkersConfigurationDialogInfo
        {
            get
            {
                return m_markersConfigurationDialogInfo;
            }
            set
            {
                Set(ref m_markersConfigurationDialogInfo, value);
            }
        }

        private DialogInfo m_limitsConfigurationDialogInfo;
        public DialogInfo LimitsConfigurationDialogInfo
        {
            get
            {
                return m_limitsConfigurationDialogInfo;
            }
            set
            {
                Set(ref m_limitsConfigurationDialogInfo, value);
            }
        }

        private DialogInfo m_traceHoldConfigurationDialogInfo;
        public DialogInfo TraceHoldConfigurationDialogInfo
        {
            get
            {
                return m_traceHoldConfigurationDialogInfo;
            }
            set
            {
                Set(ref m_traceHoldConfigurationDialogInfo, value);
            }
        }

        private DialogInfo m_reportItemEditDialogInfo;
        public DialogInfo ReportItemEditDialogInfo
        {
            get
            {
                return m_reportItemEditDialogInfo;
            }
            set
            {
                Set(ref m_reportItemEditDialogInfo, value);
            }
        }

        private DialogInfo m_addTestDialogInfo;
        public DialogInfo AddTestDialogInfo
        {
            get
            {
                return m_addTestDialogInfo;
            }
            set
            {
                Set(ref m_addTestDialogInfo, value);
            }
        }

        private DialogInfo m_connectionDiagramDialogInfo;
        public DialogInfo ConnectionDiagramDialogInfo
        {
            get
            {
                return m_connectionDiagramDialogInfo;
            }
            set
            {
                Set(ref m_connectionDiagramDialogInfo, value);
            }
        }


        public void CheckAndUpdateVersion()
        {
            // Check Version
            bool firstRun = true;
            // The version comes from the assembly that contains this class, not from whichever
            // application hosts it.
            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            VersionChange change = VersionChange.New;

            if (LastRunVersion != null)
            {
                Version lastVersion;
                // If TryParse fails, change stays New and firstRun stays true, the same as when no
                // version was stored.
                if (Version.TryParse(LastRunVersion, out lastVersion))
                {
                    if (currentVersion == lastVersion)
                    {
                        firstRun = false;
                        change = VersionChange.Unchanged;
                    }
                    else if (currentVersion > lastVersion)
                    {
                        change = VersionChange.Upgrade;
                    }
                    else if (currentVersion < lastVersion)
                    {
                        // Together the three comparisons cover every case, so a parsed version
                        // always replaces New.
                        change = VersionChange.Downgrade;
                    }
                }
            }

            // LastRunVersion is left untouched here, so the comparison stays valid until the
            // caller copies RunningVersion into it.
            FirstRun = firstRun;
            // RunningVersion goes through Set and notifies bindings. FirstRun and VersionChange
            // are auto-properties, so their new values raise no notification.
            RunningVersion = currentVersion.ToString();
            VersionChange = change;
        }

        /// <summary>
        /// FirstRun stays false until CheckAndUpdateVersion runs, even for a brand-new state.
        /// </summary>
        public bool FirstRun { get; private set; }

        private string m_lastRunVersion;
        public string LastRunVersion
        {
            get { return m_lastRunVersion; }
            set { Set(ref m_lastRunVersion, value); }
        }

        private string m_runningVersion;
        public string RunningVersion
        {
            get { return m_runningVersion; }
            private set { Set(ref m_runningVersion, value); }
        }

        /// <summary>
        /// Until CheckAndUpdateVersion runs, this holds the enum's default value, not a computed
        /// result.
        /// </summary>
        public VersionChange VersionChange { get; private set; }

        /// <summary>
        /// Defaults to true, so the popup is shown until this is turned off.
        /// </summary>
        private bool m_showPopupOnAceForRtfStepTransition = true;
        public bool ShowPopupOnAceForRtfStepTransition
        {
            get { return m_showPopupOnAceForRtfStepTransition; }
            set { Set(ref m_showPopupOnAceForRtfStepTransition, value); }
        }

        /// <summary>
        /// Keyed by device Identifier, so adding a device with an existing identifier replaces the
        /// stored one.
        /// </summary>
        private ConcurrentDictionary<string, RememberedDevice> m_rememberedDevices = new ConcurrentDictionary<string, RememberedDevice>();
        /// <summary>
        /// ConcurrentDictionary.Values returns a snapshot. Callers iterating it are not affected by
        /// later adds or removes, and its order is not defined.
        /// </summary>
        public IEnumerable<RememberedDevice> RememberedDevices
        {
            get
            {
                return m_rememberedDevices.Values;
            }
        }
        /// <summary>
        /// Always raises a change notification, even when an identical entry is replaced.
        /// </summary>
        public void AddOrUpdateRememberedDevice(RememberedDevice rd)
        {
            // A null rd throws NullReferenceException, and a null Identifier makes the dictionary
            // indexer throw ArgumentNullException. In both cases no notification is raised.
            m_rememberedDevices[rd.Identifier] = rd;
            RaisePropertyChanged("RememberedDevices");
        }
        /// <summary>
        /// Returns false and raises nothing when the identifier is unknown.
        /// </summary>
        public bool RemoveRememberedDevice(string identifier)
        {
            // A null identifier makes TryRemove throw ArgumentNullException. The removed device is
            // discarded, and only a real removal notifies bindings.
            if (m_rememberedDevices.TryRemove(identifier, out RememberedDevice _rememberedDevice))
            {
                RaisePropertyChanged("RememberedDevices");
                return true;
            }

            return false;
        }
        /// <summary>
        /// These directory paths are stored exactly as assigned, with no validation or
        /// normalization. Each notifies bindings through Set, and the backing fields are declared
        /// below.
        /// </summary>
        public string ReportsDirectory { get => m_reportsDirectory; set => Set(ref m_reportsDirectory, value); }
        public string TracesDirectory { get => m_tracesDirectory; set => Set(ref m_tracesDirectory, value); }
        public string StatesDirectory { get => m_statesDirectory; set => Set(ref m_statesDirectory, value); }
        public string OslCalibrationsDirectory { get => m_oslCalibrationsDirectory; set => Set(ref m_oslCalibrationsDirectory, value); }
        public string NotificationsDirectory { get => m_notificationsDirectory; set => Set(ref m_notificationsDirectory, value); }

        /// <summary>
        /// The directory fields start null until they are assigned or restored.
        /// </summary>
        private string m_reportsDirectory;
        private string m_tracesDirectory;
        private string m_statesDirectory;
        private string m_oslCalibrationsDirectory;
        private string m_notificationsDirectory;
    }
}
