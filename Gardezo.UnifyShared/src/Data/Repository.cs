/*
 * Stores the application's state as JSON records in a keyed IStore and rebuilds the model objects
 * from them. A record under the key "root" holds the format version, the app and user state ids
 * and the ordered list of notification ids. Each port, mode, channel, trace, marker, limit,
 * stimulus, identity, settings object and notification is its own record under its Id, and a
 * parent record holds only the ids of its children. Reads start from an id and load children by
 * id: a mode loads its channels, a channel its traces, a trace its markers. Reads also convert
 * older layouts according to Version. Most writers rebuild the whole record, and most of them do
 * so only when the changed property name is one they persist.
 */
using Gardezo.NimbusCommon.Models;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Notification = Gardezo.UnifyShared.Notifications.Notification;
using Limit = Gardezo.Platform.Plots.Limit;
using LimitType = Gardezo.Platform.Plots.LimitType;
using MeasurementType = Gardezo.Platform.MeasurementType;
using NotificationType = Gardezo.UnifyShared.Notifications.NotificationType;
using PowerMeasurement = Gardezo.Platform.Plots.PowerMeasurement;
using PowerMeasurementType = Gardezo.Platform.Plots.PowerMeasurementType;
using Product = Gardezo.Platform.Pim.Product;

namespace Gardezo.UnifyShared.Data
{
    /// <summary>
    /// Owns the IStore it is given: Dispose(true) disposes it. The root is read once, in the
    /// constructor. After that, Version changes only through UpdateVersion or Clear, and the root
    /// is rewritten whenever the state ids or the notification list change.
    /// </summary>
    public class Repository : IDisposable
    {
        /// <summary>
        /// Current record format. Readers compare Version with lower numbers (below 3, below 5,
        /// below 7) to decide which conversions to apply. A root stamped higher than this is
        /// refused in GetRoot.
        /// </summary>
        public const int LATEST_VERSION = 7;

        #region Repository members

        /// <summary>
        /// The store behind every record. Disposed with this repository, so callers must not
        /// dispose it themselves while the repository is in use.
        /// </summary>
        private IStore m_store;
        private bool m_disposed = false;
        /// <summary>
        /// Id of the user state record, mirrored into the root. It is null until a root with a
        /// "state" value is read or the UserState setter is used.
        /// </summary>
        private string m_userState;
        private string m_appState;
        /// <summary>
        /// Ids of stored notification records, kept in insertion order. PutNotification adds an id
        /// only if it is not already present, so ids are not duplicated through that path.
        /// </summary>
        private List<string> m_notifications = new List<string>();

        /// <summary>
        /// The root is read here, so Version and UpgradeResult are valid as soon as the object is
        /// built. A store with no root reports a migration as required and then takes the latest
        /// Version, as it holds nothing old.
        /// </summary>
        public Repository(IStore store)
        {
            m_store = store;

            UpgradeResult = GetRoot();
        }

        /// <summary>
        /// The only member that stamps the root with LATEST_VERSION. It should run only after every
        /// record has been rewritten in the current layout: readers such as GetTrace and
        /// GetAppState test Version to convert old fields, and stamping early would make later
        /// reads skip those conversions.
        /// </summary>
        public void UpdateVersion()
        {
            Version = LATEST_VERSION;
            PutRoot();
        }

        /// <summary>
        /// Passes false so that the store, a managed object that may already have been finalized,
        /// is not touched from the finalizer thread.
        /// </summary>
        ~Repository()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The store has already been released, so the finalizer no longer needs to run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The m_disposed flag makes a second call a no-op. The store is disposed only on the
        /// explicit path (disposing true), never from the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            if (disposing)
            {
                m_store.Dispose();
            }

            m_disposed = true;
        }

        #endregion

        #region Repository methods

        /// <summary>
        /// Loads the root into Version, the two state ids and the notification list, and reports
        /// what the caller must do. A missing root leaves Version at its default 0 until it is
        /// reset below.
        /// </summary>
        private UpgradeResult GetRoot()
        {
            // The root variable declared here stays in scope after the if, which lets the null
            // test further down tell a missing root apart from a loaded one.
            if (m_store.TryGet("root", out var root))
            {
                Version = (int)root["version"];

                // Format 1 is refused outright. Nothing else is loaded, so both state ids stay
                // null and the notification list stays empty, while Version keeps 1.
                if (Version == 1)
                {
                    return new UpgradeResult(
                        new Notification(NotificationType.Error, "Notification_UnsupportedStateVersion_Title",
                            "Notification_UnsupportedStateVersion_Message", default));
                }

                // A file written by a newer build is refused, and the store's file name is passed
                // as the summary parameter so the message can name the file. State fields are
                // again left unloaded.
                if (Version > LATEST_VERSION)
                {
                    return new UpgradeResult(
                        new Notification(NotificationType.Error, "Notification_AppUpdateRequired", "Notification_FileRequiresAppUpdate", default)
                        {
                            SummaryParameters = new string[] { m_store.FileName }
                        });
                }

                m_appState = (string)root["appState"];
                m_userState = (string)root["state"];

                // Roots without a "notifications" array load with an empty list rather than
                // failing.
                if (root["notifications"] is not null)
                {
                    m_notifications.AddRange(root["notifications"].Select((n) => (string)n));
                }
            }

            // Worked cases: a root with version 5 and state "u1" gives showUpgradeIndication true
            // and migrationRequired true; version 7 with no state id gives false and false. With
            // no root at all, Version is 0 at this point, so migration is reported as required
            // before Version is reset.
            var showUpgradeIndication = !string.IsNullOrEmpty(m_userState);
            var migrationRequired = Version != LATEST_VERSION;

            // A store without a root holds no records in an old format, so whatever is written to
            // it is stamped current.
            if (root == null)
            {
                Version = LATEST_VERSION;
            }

            return new UpgradeResult(showUpgradeIndication, migrationRequired);
        }

        /// <summary>
        /// The root is stamped with the Version property, which keeps the loaded value until
        /// UpdateVersion is called. Only UpdateVersion therefore marks the file as current on disk.
        /// </summary>
        private void PutRoot()
        {
            // Rewrites the complete root each time. The setters, PutNotification,
            // RemoveNotification and ClearNotifications all call this, so the root always reflects
            // the in-memory ids at the moment of the call.
            m_store.Put("root", new JObject
            (
                new JProperty("version", Version),
                new JProperty("appState", m_appState),
                new JProperty("state", m_userState),
                new JProperty("notifications", new JArray(m_notifications.Select((n) => new JValue(n))))
            ));
        }

        /// <summary>
        /// Empties the whole store, including the root. The in-memory app and user state ids are
        /// left as they were; Version becomes the latest, as no old record is left to read.
        /// </summary>
        public void Clear()
        {
            // The notification ids are dropped together with their records, so the list names no
            // record that is gone. The root is not rewritten here; the next root write recreates
            // it from the ids still held in memory.
            m_notifications.Clear();
            m_store.Clear();
            Version = LATEST_VERSION;
        }

        /// <summary>
        /// Taken from the root, or LATEST_VERSION when no root exists. Readers consult this to
        /// decide whether an old layout needs converting, so it must keep the on-disk value until
        /// migration finishes.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Assigned once, by the constructor; nothing else in the class changes it.
        /// </summary>
        public UpgradeResult UpgradeResult { get; private set; }

        public string UserState
        {
            get => m_userState;
            set
            {
                // Assigning the same id again does not rewrite the root. Only a real change costs
                // a store write.
                if (m_userState != value)
                {
                    m_userState = value;
                    PutRoot();
                }
            }
        }

        public string AppState
        {
            get => m_appState;
            set
            {
                // Same rule as UserState: the root is written only when the id changes.
                if (m_appState != value)
                {
                    m_appState = value;
                    PutRoot();
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can keep iterating while the list is changed.
        /// ClearNotifications relies on this to remove records after clearing the list.
        /// </summary>
        public string[] Notifications => m_notifications.ToArray();

        /// <summary>
        /// Reads the user state record and loads its limits, ports and stimulus as objects. Modes
        /// are kept only as ids, to be loaded later through GetMode. Limits are loaded first
        /// because GetTrace later looks each trace's limit ids up in this state's Limits, so a user
        /// state must be read before its traces.
        /// </summary>
        public UserStateModel GetUserState(string id)
        {
            var obj = (JObject)m_store.Get(id)["state"];

            var state = new UserStateModel(id, ((IEnumerable<JToken>)obj["modes"]).Select((modeId) => (string)modeId).ToList());

            foreach (var limitId in (IEnumerable<JToken>)obj["limits"])
            {
                var limit = GetLimit((string)limitId);

                // Version 2 limits were single ended for PIM, but could be specified as double ended and therefore mismatch Y displayed values
                if (Version < 3 && (limit.Type == LimitType.Minimum || limit.Type == LimitType.Maximum) &&
                    (limit.MeasurementType == MeasurementType.PIM || limit.MeasurementType == MeasurementType.DTP || limit.MeasurementType == MeasurementType.PIMFinder))
                {
                    // Example: a Version 2 PIM Minimum limit stored with Y1 -150 and Y2 -140 ends
                    // with both at -150, so its Y band becomes a single value.
                    limit.Y2 = limit.Y1;
                }

                state.AddLimit(limit);
            }

            foreach (var tag in (IEnumerable<JToken>)obj["tagset"])
            {
                state.AddTagsetTag((string)tag);
            }

            foreach (var tag in (IEnumerable<JToken>)obj["tags"])
            {
                state.Tags.Add((string)tag);
            }

            // Records without a "ports" array load with no ports. A listed port whose record is
            // missing is skipped, because TryGetPort returns false instead of throwing.
            if ((obj["ports"] is not null))
            {
                foreach (var portId in (IEnumerable<JToken>)obj["ports"])
                {
                    if (TryGetPort((string)portId, state, out var port))
                    {
                        state.AddPort(port);
                    }
                }
            }

            if ((obj["stimulus"] is not null))
            {
                state.Stimulus = GetStimulus((string)obj["stimulus"], state);
            }
            else
            {
                // A user state without a stimulus gets a new one. The stimulus record is stored
                // first and then the user state is rewritten, so the stored state refers to a
                // record that exists. PutUserState reads state.Stimulus.Id, so the stimulus must
                // be assigned before it runs.
                var stimulus = new StimulusModel(state);

                PutStimulus(stimulus);
                state.Stimulus = stimulus;

                PutUserState(state);
            }

            return state;
        }

        /// <summary>
        /// Writes only ids and tag strings. Ports, limits and the stimulus must be stored through
        /// their own Put methods. Stimulus must be non-null because its Id is read unconditionally.
        /// </summary>
        public void PutUserState(UserStateModel state)
        {
            var obj = new JObject
            (
                new JProperty("state", new JObject
                (
                    new JProperty("ports", new JArray(state.Ports.Select((p) => new JValue(p.Id)))),

                    new JProperty("modes", new JArray(state.ModeIds.Select((m) => new JValue(m)))),

                    new JProperty("limits", new JArray(state.Limits.Select((l) => new JValue(l.Id)))),

                    new JProperty("tagset", new JArray(state.Tagset.Select((t) => new JValue(t)))),

                    new JProperty("tags", new JArray(state.Tags.Select((t) => new JValue(t)))),

                    new JProperty("stimulus", state.Stimulus.Id)
                ))
            );

            m_store.Put(state.Id, obj);
        }

        public void RemoveUserState(UserStateModel state)
        {
            // Removes only the user state record itself; the port, limit and stimulus records it
            // refers to stay in the store.
            m_store.Remove(state.Id);
        }

        /// <summary>
        /// Reads the app state record. Keys tested with TryGetValue are optional and keep the
        /// AppStateModel's own values when absent, while the few keys read by indexer are taken as
        /// stored. The migrated flag records whether anything was created here, so the record is
        /// written back once at the end.
        /// </summary>
        public AppStateModel GetAppState(string id)
        {
            JObject obj = (JObject)m_store.Get(id)["appState"];
            AppStateModel state = new AppStateModel(id);

            JToken value = null;
            var migrated = false;

            if (obj.TryGetValue("userStateDatabaseFileName", out value))
            {
                state.UserStateDatabaseFileName = (string)value;
            }

            if (obj["identity"] is not null)
            {
                // When an identity record is missing, a blank identity is stored under its own id
                // and the app state is marked for rewriting so it points at that id.
                state.Identity = GetIdentity((string)obj["identity"]);
            }
            else
            {
                var identity = new Models.IdentityModel();
                PutIdentity(identity);
                state.Identity = identity;
                migrated = true;
            }

            if (obj["experimentalSettings"] is not null)
            {
                // Experimental settings follow the same rule as the identity: a missing record is
                // created, stored and linked by a rewrite at the end.
                state.ExperimentalSettings = GetExperimentalSettings((string)obj["experimentalSettings"]);
            }
            else
            {
                var experimentalSettings = new ExperimentalSettingsModel();
                PutExperimentalSettings(experimentalSettings);
                state.ExperimentalSettings = experimentalSettings;
                migrated = true;
            }

            state.ReportLayout = obj["reportLayout"].ToEnum<Orientation>();
            // The stored keys use "contractor" while the model properties use Contact and Logo;
            // PutAppState writes the same keys back, so both directions stay matched.
            state.ContactName = (string)obj["contractorName"];
            state.ContactDetails = (string)obj["contractorDetails"];
            state.Logo = (string)obj["contractorLogo"];

            if (obj.TryGetValue("linearPowerUnit", out value))
            {
                state.LinearPowerUnit = value.ToEnum<Gardezo.Platform.Units.Unit>();
            }

            if (obj.TryGetValue("distanceUnit", out value))
            {
                state.DistanceUnit = value.ToEnum<Gardezo.Platform.Units.Unit>();
            }

            if (obj.TryGetValue("frequencyUnit", out value))
            {
                state.FrequencyUnit = value.ToEnum<Gardezo.Platform.Units.Unit>();
            }

            if (obj.TryGetValue("timeUnit", out value))
            {
                state.TimeUnit = value.ToEnum<Gardezo.Platform.Units.Unit>();
            }

            if (obj.TryGetValue("pimUnit", out value))
            {
                state.PIMUnit = value.ToEnum<Gardezo.Platform.Units.Unit>();
            }

            if (obj.TryGetValue("isLightTheme", out value))
            {
                // The theme and the pinned state are loaded into both the live and the OnRestart
                // properties. PutAppState saves only the OnRestart value, so a change made during
                // a session is what the next start sees.
                state.IsLightTheme = state.IsLightThemeOnRestart = (bool)value;
            }

            if (obj.TryGetValue("isNavPinned", out value))
            {
                state.IsNavPinned = state.IsNavPinnedOnRestart = (bool)value;
            }

            // Records before format 7 turn BeepOnFail on whatever they hold. From format 7 the
            // stored value is used, and an absent key leaves the model value.
            if (Version < 7)
            {
                state.BeepOnFail = true;
            }
            else
            {
                if (obj.TryGetValue("beepOnFail", out value))
                {
                    state.BeepOnFail = (bool)value;
                }
            }

            if (obj.TryGetValue("tcpApiServerEnabled", out value))
            {
                state.TcpApiServerEnabled = (bool)value;
            }

            if (obj.TryGetValue("tcpApiServerPort", out value))
            {
                // The port number is read as an unsigned value; a negative number in the record
                // would make this cast fail.
                state.TcpApiServerPort = (uint)value;
            }

            if (obj.TryGetValue("mainWindowInfo", out value))
            {
                // Each dialog placement is optional and parsed by DialogInfo.FromJToken.
                // PutAppState calls ToJObject on every one of them, so after loading none of them
                // may be null when the state is saved.
                state.MainWindowInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("tracesConfigurationDialogInfo", out value))
            {
                state.TracesConfigurationDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("channelsConfigurationDialogInfo", out value))
            {
                state.ChannelsConfigurationDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("markersConfigurationDialogInfo", out value))
            {
                state.MarkersConfigurationDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("limitsConfigurationDialogInfo", out value))
            {
                state.LimitsConfigurationDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("traceHoldConfigurationDialogInfo", out value))
            {
                state.TraceHoldConfigurationDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("reportItemEditDialogInfo", out value))
            {
                state.ReportItemEditDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("addTestDialogInfo", out value))
            {
                state.AddTestDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("connectionDiagramDialogInfo", out value))
            {
                state.ConnectionDiagramDialogInfo = DialogInfo.FromJToken(value);
            }

            if (obj.TryGetValue("lastRunVersion", out value))
            {
                // The saved "lastRunVersion" comes from RunningVersion in PutAppState, so after
                // loading, this holds the version of the build that last saved the state.
                state.LastRunVersion = (string)value;
            }

            if (obj.TryGetValue("showPopupOnAceForRtfStepTransition", out value))
            {
                state.ShowPopupOnAceForRtfStepTransition = (bool)value;
            }

            if (obj.TryGetValue("rememberedDevices", out value))
            {
                // Devices are passed to AddOrUpdateRememberedDevice in stored order, one call
                // each.
                foreach (var jvalue in (IEnumerable<JToken>)value)
                {
                    var rememberedDevice = RememberedDevice.FromJToken(jvalue);

                    state.AddOrUpdateRememberedDevice(rememberedDevice);
                }
            }

            state.ReportsDirectory = (string)obj["reportsDirectory"];
            state.TracesDirectory = (string)obj["tracesDirectory"];
            state.StatesDirectory = (string)obj["statesDirectory"];
            state.OslCalibrationsDirectory = (string)obj["oslCalibrationsDirectory"];
            state.NotificationsDirectory = (string)obj["notificationsDirectory"];

            if (migrated)
            {
                // Written back only when an identity or settings record was created above, so a
                // plain load causes no store write.
                PutAppState(state);
            }

            return state;
        }

        /// <summary>
        /// Rewrites the entire app state record. The identity and experimental settings are stored
        /// only as ids, so their contents must be saved with PutIdentity and
        /// PutExperimentalSettings. Identity, ExperimentalSettings and every dialog info must be
        /// non-null, because their Id or ToJObject is read unconditionally.
        /// </summary>
        public void PutAppState(AppStateModel state)
        {
            var obj = new JObject(new JProperty("appState", new JObject
            (
                new JProperty("userStateDatabaseFileName", state.UserStateDatabaseFileName),
                new JProperty("identity", state.Identity.Id),
                new JProperty("experimentalSettings", state.ExperimentalSettings.Id),
                new JProperty("reportLayout", state.ReportLayout),
                new JProperty("contractorName", state.ContactName),
                new JProperty("contractorDetails", state.ContactDetails),
                new JProperty("contractorLogo", state.Logo),
                new JProperty("linearPowerUnit", state.LinearPowerUnit),
                new JProperty("distanceUnit", state.DistanceUnit),
                new JProperty("frequencyUnit", state.FrequencyUnit),
                new JProperty("timeUnit", state.TimeUnit),
                new JProperty("pimUnit", state.PIMUnit),
                new JProperty("isLightTheme", state.IsLightThemeOnRestart),
                new JProperty("isNavPinned", state.IsNavPinnedOnRestart),
                new JProperty("beepOnFail", state.BeepOnFail),
                new JProperty("mainWindowInfo", state.MainWindowInfo.ToJObject()),
                new JProperty("tracesConfigurationDialogInfo", state.TracesConfigurationDialogInfo.ToJObject()),
                new JProperty("channelsConfigurationDialogInfo", state.ChannelsConfigurationDialogInfo.ToJObject()),
                new JProperty("markersConfigurationDialogInfo", state.MarkersConfigurationDialogInfo.ToJObject()),
                new JProperty("limitsConfigurationDialogInfo", state.LimitsConfigurationDialogInfo.ToJObject()),
                new JProperty("traceHoldConfigurationDialogInfo", state.TraceHoldConfigurationDialogInfo.ToJObject()),
                new JProperty("reportItemEditDialogInfo", state.ReportItemEditDialogInfo.ToJObject()),
                new JProperty("addTestDialogInfo", state.AddTestDialogInfo.ToJObject()),
                new JProperty("connectionDiagramDialogInfo", state.ConnectionDiagramDialogInfo.ToJObject()),
                new JProperty("lastRunVersion", state.RunningVersion),
                new JProperty("tcpApiServerEnabled", state.TcpApiServerEnabled),
                new JProperty("tcpApiServerPort", state.TcpApiServerPort),
                new JProperty("showPopupOnAceForRtfStepTransition", state.ShowPopupOnAceForRtfStepTransition),
                new JProperty("rememberedDevices", new JArray(state.RememberedDevices.Select((rd) => rd.ToJObject()))),
                new JProperty("reportsDirectory", state.ReportsDirectory),
                new JProperty("tracesDirectory", state.TracesDirectory),
                new JProperty("statesDirectory", state.StatesDirectory),
                new JProperty("oslCalibrationsDirectory", state.OslCalibrationsDirectory),
                new JProperty("notificationsDirectory", state.NotificationsDirectory)
            )));

            m_store.Put(state.Id, obj);
        }

        public void RemoveAppState(AppStateModel state)
        {
            // Removes only the app state record; the identity and settings records it names are
            // left in place.
            m_store.Remove(state.Id);
        }

        /// <summary>
        /// Returns false with a null port when no record has this id, so GetUserState can skip
        /// missing ports. A record that exists must hold "port", "name" and "tags".
        /// </summary>
        public bool TryGetPort(string id, UserStateModel userState, out PortModel port)
        {
            if (!m_store.TryGet(id, out var obj))
            {
                port = null;
                return false;
            }

            obj = (JObject)obj["port"];

            port = new PortModel(id, (string)obj["name"], userState);

            foreach (var tag in (IEnumerable<JToken>)obj["tags"])
            {
                port.Tags.Add((string)tag);
            }

            return true;
        }

        public void PutPort(PortModel port, string propertyName = null)
        {
            // Only an unspecified change or a Tags change writes the record; a change reported
            // under any other property name, such as Name, is not written.
            if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(PortModel.Tags))
            {
                var obj = new JObject(new JProperty("port", new JObject
                (
                    new JProperty("name", port.Name),
                    new JProperty("tags", new JArray(port.Tags.Select((t) => new JValue(t)))))
                ));

                m_store.Put(port.Id, obj);
            }
        }

        public void RemovePort(PortModel port)
        {
            m_store.Remove(port.Id);
        }

        /// <summary>
        /// Builds a mode and loads each listed channel through GetChannel, which in turn loads
        /// traces and markers. The mode's user state must already hold the limits its traces refer
        /// to.
        /// </summary>
        public ModeModel GetMode(AppStateModel appState, UserStateModel userState, string id)
        {
            var obj = (JObject)m_store.Get(id)["mode"];

            var mode = new ModeModel(appState, userState, id, (string)obj["name"], false);

            if (obj["trigger"] is not null)
            {
                mode.Trigger = obj["trigger"].ToEnum<Trigger>();
            }
            else if (obj["continuous"] is not null)
            {
                // Pre 4.5.1 converstion
                mode.Trigger = ((bool)obj["continuous"]) ? Trigger.Continuous : Trigger.TraceHold;
            }


            foreach (var tag in (IEnumerable<JToken>)obj["tags"])
            {
                mode.Tags.Add((string)tag);
            }

            foreach (var channelId in (IEnumerable<JToken>)obj["channels"])
            {
                var channel = GetChannel(mode, (string)channelId);

                // Tags found on a channel are moved up to the mode and the channel's list is
                // emptied, so after loading, tags are kept on the mode only. A tag held by several
                // channels is added once per channel.
                if (channel.Tags is not null)
                {
                    foreach (var tag in channel.Tags)
                    {
                        mode.Tags.Add(tag);
                    }
                    channel.Tags.Clear();
                }

                mode.AddChannel(channel);
            }

            return mode;
        }

        public void PutMode(ModeModel mode, string propertyName = null)
        {
            // Because && binds tighter than ||, a Tags change writes the record only when the mode
            // has at least one channel. An unspecified, Name or Trigger change writes it
            // regardless.
            if (string.IsNullOrEmpty(propertyName) ||
                propertyName == nameof(ModeModel.Name) ||
                propertyName == nameof(ModeModel.Trigger) ||
                propertyName == nameof(ModeModel.Tags) && mode.Channels.Count > 0)
            {
                var obj = new JObject(new JProperty("mode", new JObject
                (
                    new JProperty("name", mode.Name),
                    new JProperty("trigger", mode.Trigger),
                    new JProperty("tags", new JArray(mode.Tags.Select((t) => new JValue(t)))),
                    new JProperty("channels", new JArray(mode.Channels.Select((c) => new JValue(c.Id))))
                )));

                m_store.Put(mode.Id, obj);
            }
        }

        public void RemoveMode(ModeModel mode)
        {
            m_store.Remove(mode.Id);
        }

        /// <summary>
        /// Builds a channel with its stored axes, tags and traces, then links trace math and marker
        /// references. Both links need every trace of the channel loaded first, which is why they
        /// run in a second pass.
        /// </summary>
        public ChannelModel GetChannel(ModeModel mode, string id)
        {
            var obj = (JObject)m_store.Get(id)["channel"];

            // Records without "subplots" default to one subplot.
            var channel = new ChannelModel(mode, id, (obj["subplots"] is null) ? 1 : (int)obj["subplots"]);

            if (obj["xAxes"] is not null)
            {
                foreach (var xAxis in (JObject)obj["xAxes"])
                {
                    var xAxisType = default(XAxisType);

                    // Axis keys are enum names. A name that does not parse, or an axis type the
                    // new channel does not already have, is skipped rather than added.
                    if (Enum.TryParse(xAxis.Key, out xAxisType))
                    {
                        if (channel.XAxes.ContainsKey(xAxisType))
                        {
                            var minimum = (xAxis.Value["minimum"] as JValue).Value<double>();
                            var maximum = (xAxis.Value["maximum"] as JValue).Value<double>();
                            Platform.Units.Unit unit;
                            // With a stored unit, the bounds are converted into the app-wide unit
                            // for that axis kind and the axis is labelled with it. For example,
                            // bounds stored in GHz while the app uses MHz are rescaled by
                            // Units.Convert and the axis becomes MHz. Axis kinds other than
                            // Distance, Frequency and Time keep their numbers but get
                            // Unit.Unknown.
                            if (xAxis.Value["unit"] is not null)
                            {
                                unit = xAxis.Value["unit"].ToEnum<Platform.Units.Unit>();
                                switch (xAxisType)
                                {
                                    case XAxisType.Distance:
                                        minimum = Platform.Units.Units.Convert(mode.AppState.DistanceUnit, minimum, unit);
                                        maximum = Platform.Units.Units.Convert(mode.AppState.DistanceUnit, maximum, unit);
                                        unit = mode.AppState.DistanceUnit;
                                        break;

                                    case XAxisType.Frequency:
                                        minimum = Platform.Units.Units.Convert(mode.AppState.FrequencyUnit, minimum, unit);
                                        maximum = Platform.Units.Units.Convert(mode.AppState.FrequencyUnit, maximum, unit);
                                        unit = mode.AppState.FrequencyUnit;
                                        break;

                                    case XAxisType.Time:
                                        minimum = Platform.Units.Units.Convert(mode.AppState.TimeUnit, minimum, unit);
                                        maximum = Platform.Units.Units.Convert(mode.AppState.TimeUnit, maximum, unit);
                                        unit = mode.AppState.TimeUnit;
                                        break;
                                    default:
                                        unit = Platform.Units.Unit.Unknown;
                                        break;
                                }
                            }
                            else //Enforce the app wide units when unit absent.
                            {
                                switch (xAxisType)
                                {
                                    case XAxisType.Distance:
                                        unit = mode.AppState.DistanceUnit;
                                        break;
                                    case XAxisType.Frequency:
                                        unit = mode.AppState.FrequencyUnit;
                                        break;
                                    case XAxisType.Time:
                                        unit = mode.AppState.TimeUnit;
                                        break;
                                    default:
                                        unit = Platform.Units.Unit.Unknown;
                                        break;
                                }
                            }
                            channel.XAxes[xAxisType].Unit = unit;
                            channel.XAxes[xAxisType].Range = new Platform.Range
                            (
                                minimum,
                                maximum
                            );
                            channel.XAxes[xAxisType].IsPanEnabled = (bool)(xAxis.Value["isPanEnabled"] as JValue).Value;
                            channel.XAxes[xAxisType].IsZoomEnabled = (bool)(xAxis.Value["isZoomEnabled"] as JValue).Value;
                            channel.XAxes[xAxisType].IsAuto = (bool)(xAxis.Value["isAuto"] as JValue).Value;
                        }
                    }
                }
            }

            if (obj["yAxes"] is not null)
            {
                var yAxes = (JArray)obj["yAxes"];
                // Y axes are stored as one object per subplot, keyed by unit name. Entry a is
                // applied only when the channel has a subplot at index a that already holds that
                // unit, so extra subplots or unknown units in the record are ignored.
                for (var a = 0; a < yAxes.Count; a++)
                {
                    foreach (var yAxis in (JObject)yAxes[a])
                    {
                        if (Enum.TryParse(yAxis.Key, out Platform.Units.Unit unit))
                        {
                            if (channel.YAxes.Length > a && channel.YAxes[a].ContainsKey(unit))
                            {
                                channel.YAxes[a][unit].Range = new Platform.Range
                                (
                                    (yAxis.Value["minimum"] as JValue).Value<double>(),
                                    (yAxis.Value["maximum"] as JValue).Value<double>()
                                );
                                channel.YAxes[a][unit].IsPanEnabled = (bool)(yAxis.Value["isPanEnabled"] as JValue).Value;
                                channel.YAxes[a][unit].IsZoomEnabled = (bool)(yAxis.Value["isZoomEnabled"] as JValue).Value;
                                channel.YAxes[a][unit].IsAuto = (bool)(yAxis.Value["isAuto"] as JValue).Value;
                            }
                        }
                    }
                }
            }

            foreach (var tag in (IEnumerable<JToken>)obj["tags"])
            {
                channel.Tags.Add((string)tag);
            }

            // The operand of a trace's math is another trace, named by id, which may be loaded
            // later in this loop. The pending operation and operand are collected in load order,
            // one entry per trace, and resolved once every trace exists.
            var mathTypes = new List<Tuple<TraceMathOperation, string>>();

            foreach (var traceId in (IEnumerable<JToken>)obj["traces"])
            {
                channel.AddTrace(GetTrace(channel, (string)traceId, out var traceMath));

                mathTypes.Add(traceMath);
            }

            for (var t = 0; t < channel.Traces.Count; t++)
            {
                var trace = channel.Traces[t];

                // Index t pairs each trace with its entry in mathTypes, which relies on AddTrace
                // adding exactly one trace per call, in order. An operation with no matching
                // option in TraceMathOptions leaves the trace's math unchanged.
                if (mathTypes[t] is not null && mathTypes[t].Item1 != TraceMathOperation.Nop)
                {
                    var operation = mathTypes[t].Item1;
                    var operand = mathTypes[t].Item2;
                    var mathModel = trace.TraceMathOptions.FirstOrDefault((m) => m.Operation == operation && m.Operand.Id == operand);
                    if (mathModel is not null)
                    {
                        trace.TraceMath = mathModel;
                    }
                }

                foreach (var marker in trace.Markers)
                {
                    // A stored reference is searched for across the markers of every trace in this
                    // channel. When found, it is linked and ReferenceId is cleared. A reference to
                    // a marker outside the channel is not linked and keeps its id.
                    if (marker.ReferenceId is not null)
                    {
                        foreach (var trace2 in channel.Traces)
                        {
                            foreach (var marker2 in trace2.Markers)
                            {
                                if (marker2.Id == marker.ReferenceId)
                                {
                                    marker.Reference = marker2;
                                    marker.ReferenceId = null;
                                }
                            }
                        }
                    }
                }
            }

            return channel;
        }

        public void PutChannel(ChannelModel channel, string propertyName = null)
        {
            // The record is written only for an unspecified change or for Tags, Subplots, XAxes or
            // YAxes. It stores trace ids only, so each trace must be saved with PutTrace.
            if (string.IsNullOrEmpty(propertyName) ||
                propertyName == nameof(ChannelModel.Tags) ||
                propertyName == nameof(ChannelModel.Subplots) ||
                propertyName == nameof(ChannelModel.XAxes) ||
                propertyName == nameof(ChannelModel.YAxes))
            {
                var obj = new JObject
                (
                    new JProperty("channel", new JObject
                    (
                        new JProperty("subplots", channel.Subplots),
                        new JProperty("xAxes", new JObject
                        (
                            channel.XAxes.Select((kvp) => new JProperty(kvp.Key.ToString(), new JObject
                            (
                                new JProperty("unit", kvp.Value.Unit.ToString()),
                                new JProperty("minimum", kvp.Value.Range.Start),
                                new JProperty("maximum", kvp.Value.Range.End),
                                new JProperty("isPanEnabled", kvp.Value.IsPanEnabled),
                                new JProperty("isZoomEnabled", kvp.Value.IsZoomEnabled),
                                new JProperty("isAuto", kvp.Value.IsAuto)
                            ))))
                        ),
                        new JProperty("yAxes", new JArray(channel.YAxes.Select((d) =>
                            new JObject(d.Select((kvp) => new JProperty(kvp.Key.ToString(), new JObject
                            (
                                new JProperty("minimum", kvp.Value.Range.Start),
                                new JProperty("maximum", kvp.Value.Range.End),
                                new JProperty("isPanEnabled", kvp.Value.IsPanEnabled),
                                new JProperty("isZoomEnabled", kvp.Value.IsZoomEnabled),
                                new JProperty("isAuto", kvp.Value.IsAuto)
                            ))))
                        ))),
                        new JProperty("tags", new JArray(channel.Tags.Select((t) => new JValue(t)))),
                        new JProperty("traces", new JArray(channel.Traces.Select((t) => new JValue(t.Id))))
                    ))
                );

                m_store.Put(channel.Id, obj);
            }
        }

        public void RemoveChannel(ChannelModel channel)
        {
            m_store.Remove(channel.Id);
        }

        /// <summary>
        /// Reads one trace. The math link is returned through traceMath instead of being applied,
        /// because its operand trace may not exist yet; GetChannel applies it after all traces are
        /// loaded. Ports are matched by name against the mode's user state, and limits by id
        /// against its Limits.
        /// </summary>
        public TraceModel GetTrace(ChannelModel channel, string id, out Tuple<TraceMathOperation, string> traceMath)
        {
            var obj = (JObject)m_store.Get(id)["trace"];

            var port1 = obj["port1"].ToPort(channel.Mode.UserState);
            var port2 = obj["port2"].ToPort(channel.Mode.UserState);

            var type = obj["type"].ToEnum<MeasurementType>();

            var numPoints = (int)obj["numPoints"];
            bool timeMode;

            // Before format 5 there was no "timeMode". It is derived as follows: SweptPIM becomes
            // PIM in sweep mode, PIMFinder is time mode, a PIM trace is time mode, and any other
            // type is time mode only when it has one point. Example: a format 4 trace of another
            // type with numPoints 1 gives timeMode true.
            if (Version < 5)
            {
                if (type == MeasurementType.SweptPIM)
                {
                    type = MeasurementType.PIM;
                    timeMode = false;
                }
                else if (type == MeasurementType.PIMFinder)
                {
                    timeMode = true;
                }
                else
                {
                    timeMode = type == MeasurementType.PIM || numPoints == 1;
                }
            }
            else
            {
                timeMode = (bool)obj["timeMode"];
            }

            var trace = new TraceModel(channel, id, port1, port2);

            var instrument = (string)obj["instrument"];

            InstrumentType instrumentType1;

            // The instrument type comes from the stored value, or else from the stored model
            // looked up in the instrument manager. If neither gives a type, it falls back to IVA
            // and the model name is dropped, so only the default analyzer name is used.
            if (obj.TryGetValue("instrumentType1", out var value))
            {
                instrumentType1 = value.ToEnum<InstrumentType>();
            }
            else
            if (instrument is not null && AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(instrument, out var inst))
            {
                instrumentType1 = inst.Type;
            }
            else
            {
                instrumentType1 = InstrumentType.IVA;
                //Only ever use the default analyzer names during save/load.
                instrument = null;
            }

            // Absent band ranges are passed as null, absent power setpoints as 43 and absent cable
            // loss as 0. "format", "dtfRange_m" and "dtfVelocityFactor" are read as stored.
            trace.Set
            (
                    instrumentType1,
                    type,
                    obj["format"].ToEnum<Gardezo.Platform.Units.Unit>(),
                    instrument,
                    timeMode,
                    obj["product"] is null ? default : Product.ByName((string)obj["product"]),
                    (string)obj["rxBand"],
                    (string)obj["txBand1"],
                    (string)obj["txBand2"],
                    (obj.Property("rxRange_kHz") is null) ? null : new Platform.Range
                    (
                        (double)obj["rxRange_kHz"]["start"],
                        (double)obj["rxRange_kHz"]["end"]
                    ),
                    (obj.Property("txRange1_kHz") is null) ? null : new Platform.Range
                    (
                        (double)obj["txRange1_kHz"]["start"],
                        (double)obj["txRange1_kHz"]["end"]
                    ),
                    (obj.Property("txRange2_kHz") is null) ? null : new Platform.Range
                    (
                        (double)obj["txRange2_kHz"]["start"],
                        (double)obj["txRange2_kHz"]["end"]
                    ),
                    (obj["powerSetpoint1_dBm"] is null) ? 43 : (double)obj["powerSetpoint1_dBm"],
                    (obj["powerSetpoint2_dBm"] is null) ? 43 : (double)obj["powerSetpoint2_dBm"],
                    (obj["dtfCableLoss_dB_per_m"] is null) ? 0 : (double)obj["dtfCableLoss_dB_per_m"],
                    (double)obj["dtfRange_m"],
                    (double)obj["dtfVelocityFactor"]
            );

            // The following optional fields are assigned only when present, so the values set by
            // trace.Set or the constructor stay in place otherwise.
            if (obj.TryGetValue("duration_ms", out value))
            {
                trace.Duration_ms = (int)value;
            }

            if (obj.TryGetValue("useDuration", out value))
            {
                trace.UseDuration = (bool)value;
            }

            if (obj.TryGetValue("group", out value))
            {
                trace.Group = (int)value;
            }

            if (obj.TryGetValue("preampMode", out value))
            {
                trace.PreampMode = value.ToEnum<Gardezo.CaaCore.Enums.PreampMode>();
            }

            if (obj.Property("cableType") is not null)
                trace.CableType = (string)obj["cableType"];

            if (obj.Property("centerSpanMode") is not null)
                trace.CenterSpanMode = (bool)obj["centerSpanMode"];

            if (obj.Property("frequencyCenter_kHz") is not null)
                trace.FrequencyCenter_kHz = (double)obj["frequencyCenter_kHz"];

            if (obj.Property("frequencySpan_kHz") is not null)
                trace.FrequencySpan_kHz = (double)obj["frequencySpan_kHz"];

            if (obj.Property("frequencyStep_kHz") is not null)
                trace.FrequencyStep_kHz = (double)obj["frequencyStep_kHz"];

            // "range_kHz" is read unconditionally and must hold "start" and "end".
            trace.Range_kHz = new Gardezo.Platform.Range
            (
                (double)obj["range_kHz"]["start"],
                (double)obj["range_kHz"]["end"]
            );

            if (obj["rxSweepStep_kHz"] is not null)
                trace.RxSweepStep_kHz = (double)obj["rxSweepStep_kHz"];

            // Assigned from the value read earlier, which also fed the pre-format-5 time mode
            // decision above.
            trace.NumPoints = numPoints;

            foreach (var markerId in (IEnumerable<JToken>)obj["markers"])
            {
                // Markers are loaded with ReferenceId still unresolved; GetChannel links
                // references once every trace of the channel is loaded.
                trace.AddMarker(GetMarker((string)markerId));
            }

            trace.LimitResults = new List<LimitResult>();

            foreach (var limitId in (IEnumerable<JToken>)obj["limits"])
            {
                var limitId2 = (string)limitId;
                // Each limit id must exist in the user state's Limits, otherwise First throws; the
                // user state therefore has to be loaded, with its limits, before its traces.
                var limit = channel.Mode.UserState.Limits.First((l) => l.Id == limitId2);
                trace.LimitResults.Add(new LimitResult(limit));
            }

            trace.IsLimitsVisible = (bool)obj["isLimitsVisible"];

            foreach (var tag in (IEnumerable<JToken>)obj["tags"])
            {
                trace.Tags.Add((string)tag);
            }

            if ((obj["limitWarnings"] is not null))
            {
                // Warning ids are matched against the notifications currently held by the
                // notification manager. Ids with no match are dropped silently, and any exception
                // during a lookup is written to the console and skipped, so one bad id does not
                // stop the load.
                foreach (var notificationId in (IEnumerable<JToken>)obj["limitWarnings"])
                {
                    var warningId = (string)notificationId;
                    try
                    {
                        var notification = AppResources.NotificationManager.Notifications.FirstOrDefault(notification => notification.Id == warningId);
                        if (notification is not null)
                        {
                            trace.LimitWarnings.Add(notification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }

            // A missing flag counts as false.
            trace.IsPowerMonitorVisible = (bool)(obj["isPowerMonitorVisible"] ?? false);
            if ((obj["powerMeasurements"] is not null))
            {
                foreach (var powerMeasurementJObject in (IEnumerable<JToken>)obj["powerMeasurements"])
                {
                    try
                    {
                        // Entries without an id are skipped. Any entry that fails to parse is
                        // logged to the console and skipped, so the rest still load.
                        if ((powerMeasurementJObject["id"] is not null))
                        {
                            var measurementId = ((JValue)powerMeasurementJObject["id"]).Value.ToString();
                            var range = new Gardezo.Platform.Range(
                                (double)powerMeasurementJObject["range_kHz"]["start"],
                                (double)powerMeasurementJObject["range_kHz"]["end"]
                            );
                            var measurementType =
                                (PowerMeasurementType)Enum.Parse(typeof(PowerMeasurementType),
                                    ((JValue)powerMeasurementJObject["type"]).Value.ToString());
                            var powerMeasurement = new PowerMeasurement(measurementId, range)
                            {
                                Type = measurementType
                            };
                            trace.AddPowerMeasurement(new PowerMeasurementModel(powerMeasurement));
                            // Each successful entry overwrites PowerMeasurementsType, so the trace
                            // ends with the type of the last valid entry.
                            trace.PowerMeasurementsType = measurementType;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                // One result object is created per loaded measurement, in the same order,
                // replacing any earlier results.
                trace.PowerMeasurementResults = trace.PowerMeasurements.Select((measurement) =>
                    new PowerMeasurementResult(measurement.Measurement)).ToList();
            }

            if (obj.Property("offsetType") is not null)
                trace.OffsetType = obj["offsetType"].ToEnum<OffsetType>();
            if (obj.Property("offset_dB") is not null)
                trace.Offset_dB = (double)obj["offset_dB"];

            var mathOps = Enum.GetNames(typeof(TraceMathOperation));
            // The operation name is checked against the enum names before parsing, so an unknown
            // name yields no math instead of an exception. A record with no "traceMath" also
            // yields null.
            if (obj["traceMath"] is not null && mathOps.Contains((string)obj["traceMath"]["operation"]))
            {
                object operation = Enum.Parse(typeof(TraceMathOperation), (string)obj["traceMath"]["operation"]);
                string operand = (string)obj["traceMath"]["operand"];
                traceMath = new Tuple<TraceMathOperation, string>((TraceMathOperation)operation, operand);
            }
            else
            {
                traceMath = null;
            }

            return trace;
        }

        public void PutTrace(TraceModel trace, string propertyName = null)
        {
            // Any property name outside this list, for example a change to Markers, leaves the
            // stored record untouched; only an unspecified change or a listed property rewrites
            // it.
            if (string.IsNullOrEmpty(propertyName) ||
                propertyName == nameof(TraceModel.InstrumentType1) ||
                propertyName == nameof(TraceModel.InstrumentModel) ||
                propertyName == nameof(TraceModel.Type) ||
                propertyName == nameof(TraceModel.TimeMode) ||
                propertyName == nameof(TraceModel.Format) ||
                propertyName == nameof(TraceModel.Port1) ||
                propertyName == nameof(TraceModel.Port2) ||
                propertyName == nameof(TraceModel.Group) ||
                propertyName == nameof(TraceModel.PreampMode) ||
                propertyName == nameof(TraceModel.DTFVelocityFactor) ||
                propertyName == nameof(TraceModel.DTFCableLoss_dB_per_m) ||
                propertyName == nameof(TraceModel.CableType) ||
                propertyName == nameof(TraceModel.DTFRange_m) ||
                propertyName == nameof(TraceModel.Range_kHz) ||
                propertyName == nameof(TraceModel.CenterSpanMode) ||
                propertyName == nameof(TraceModel.FrequencyCenter_kHz) ||
                propertyName == nameof(TraceModel.FrequencySpan_kHz) ||
                propertyName == nameof(TraceModel.FrequencyStep_kHz) ||
                propertyName == nameof(TraceModel.RxRange_kHz) ||
                propertyName == nameof(TraceModel.TxRange1_kHz) ||
                propertyName == nameof(TraceModel.TxRange2_kHz) ||
                propertyName == nameof(TraceModel.PowerSetpoint1_dBm) ||
                propertyName == nameof(TraceModel.PowerSetpoint2_dBm) ||
                propertyName == nameof(TraceModel.Duration_ms) ||
                propertyName == nameof(TraceModel.UseDuration) ||
                propertyName == nameof(TraceModel.Product) ||
                propertyName == nameof(TraceModel.RxBand) ||
                propertyName == nameof(TraceModel.TxBand1) ||
                propertyName == nameof(TraceModel.TxBand2) ||
                propertyName == nameof(TraceModel.RxSweepStep_kHz) ||
                propertyName == nameof(TraceModel.NumPoints) ||
                propertyName == nameof(TraceModel.LimitResults) ||
                propertyName == nameof(TraceModel.IsLimitsVisible) ||
                propertyName == nameof(TraceModel.Tags) ||
                propertyName == nameof(TraceModel.LimitWarnings) ||
                propertyName == nameof(TraceModel.TraceMath) ||
                propertyName == nameof(TraceModel.PowerMeasurements) ||
                propertyName == nameof(TraceModel.IsPowerMonitorVisible) ||
                propertyName == nameof(TraceModel.OffsetType) ||
                propertyName == nameof(TraceModel.Offset_dB))
            {
                var obj = new JObject(new JProperty("trace", new JObject
                (
                    new JProperty("instrumentType1", trace.InstrumentType1),
                    new JProperty("instrument", trace.InstrumentModel),
                    new JProperty("type", trace.Type),
                    new JProperty("timeMode", trace.TimeMode),
                    new JProperty("format", trace.Format),
                    new JProperty("port1", trace.Port1?.Name),
                    new JProperty("port2", trace.Port2?.Name),
                    new JProperty("group", trace.Group),
                    new JProperty("preampMode", trace.PreampMode),
                    new JProperty("dtfVelocityFactor", trace.DTFVelocityFactor),
                    new JProperty("dtfCableLoss_dB_per_m", trace.DTFCableLoss_dB_per_m),
                    new JProperty("cableType", trace.CableType),
                    new JProperty("dtfRange_m", trace.DTFRange_m),
                    new JProperty("range_kHz", new JObject
                    (
                        new JProperty("start", trace.Range_kHz.Start),
                        new JProperty("end", trace.Range_kHz.End)
                    )),
                    new JProperty("rxRange_kHz", new JObject
                    (
                        new JProperty("start", trace.RxRange_kHz.Start),
                        new JProperty("end", trace.RxRange_kHz.End)
                    )),
                    new JProperty("txRange1_kHz", new JObject
                    (
                        new JProperty("start", trace.TxRange1_kHz.Start),
                        new JProperty("end", trace.TxRange1_kHz.End)
                    )),
                    new JProperty("txRange2_kHz", new JObject
                    (
                        new JProperty("start", trace.TxRange2_kHz.Start),
                        new JProperty("end", trace.TxRange2_kHz.End)
                    )),
                    new JProperty("powerSetpoint1_dBm", trace.PowerSetpoint1_dBm),
                    new JProperty("powerSetpoint2_dBm", trace.PowerSetpoint2_dBm),
                    new JProperty("duration_ms", trace.Duration_ms),
                    new JProperty("useDuration", trace.UseDuration),
                    new JProperty("product", trace.Product?.Name),
                    new JProperty("rxBand", trace.RxBand),
                    new JProperty("txBand1", trace.TxBand1),
                    new JProperty("txBand2", trace.TxBand2),
                    new JProperty("rxSweepStep_kHz", trace.RxSweepStep_kHz),
                    new JProperty("numPoints", trace.NumPoints),
                    new JProperty("centerSpanMode", trace.CenterSpanMode),
                    new JProperty("frequencyCenter_kHz", trace.FrequencyCenter_kHz),
                    new JProperty("frequencySpan_kHz", trace.FrequencySpan_kHz),
                    new JProperty("frequencyStep_kHz", trace.FrequencyStep_kHz),
                    new JProperty("markers", new JArray(trace.Markers.Select((m) => new JValue(m.Id)))),
                    new JProperty("limits", new JArray(trace.LimitResults.Select((l) => new JValue(l.Definition.Id)))),
                    new JProperty("isLimitsVisible", trace.IsLimitsVisible),
                    new JProperty("tags", new JArray(trace.Tags.Select((t) => new JValue(t)))),
                    new JProperty("limitWarnings", new JArray(trace.LimitWarnings.Select((n) => new JValue(n.Id)))),
                    new JProperty("isPowerMonitorVisible", trace.IsPowerMonitorVisible),
                    new JProperty("powerMeasurements", new JArray(trace.PowerMeasurements.Select((p) => new JObject(
                        new JProperty("id", p.Measurement.Id),
                        new JProperty("range_kHz", new JObject(
                                new JProperty("start", p.Range_kHz.Start),
                                new JProperty("end", p.Range_kHz.End)
                            )),
                        new JProperty("type", p.Type.ToString())
                    )))),
                    new JProperty("offsetType", trace.OffsetType),
                    new JProperty("offset_dB", trace.Offset_dB),
                    new JProperty("traceMath", new JObject(
                        new JProperty("operation", trace.TraceMath.Operation),
                        new JProperty("operand", trace.TraceMath.IsNop ? "" : trace.TraceMath.Operand.Id)
                    ))
                )));

                m_store.Put(trace.Id, obj);
            }
        }

        public void RemoveTrace(TraceModel trace)
        {
            m_store.Remove(trace.Id);
        }

        public MarkerModel GetMarker(string id)
        {
            var obj = (JObject)m_store.Get(id)["marker"];

            var marker = new MarkerModel(id);

            var type = (string)obj["type"];

            // Upper-case type names in older records are mapped explicitly. Any other string must
            // be an exact MarkerType name, or Enum.Parse throws.
            switch (type)
            {
                case "VALUE":
                    marker.Type = MarkerType.Value;
                    break;

                case "MAX":
                    marker.Type = MarkerType.Max;
                    break;

                case "MIN":
                    marker.Type = MarkerType.Min;
                    break;

                case "ABSOLUTE":
                    marker.Type = MarkerType.Absolute;
                    break;

                default:
                    marker.Type = (MarkerType)Enum.Parse(typeof(MarkerType), type);
                    break;
            }

            // Kept as a plain id here; GetChannel replaces it with a marker object once every
            // trace of the channel has its markers.
            marker.ReferenceId = (string)obj["reference"];
            marker.IsVisible = (bool)obj["isVisible"];
            marker.XValue = (double)obj["xValue"];
            marker.YValue = (double)obj["yValue"];

            return marker;
        }

        public void PutMarker(MarkerModel marker, string propertyName = null)
        {
            // Only an unspecified change or one of these five properties rewrites the record. The
            // reference is saved from the linked marker's Id.
            if (string.IsNullOrEmpty(propertyName) ||
                propertyName == nameof(MarkerModel.Type) ||
                propertyName == nameof(MarkerModel.Reference) ||
                propertyName == nameof(MarkerModel.IsVisible) ||
                propertyName == nameof(MarkerModel.XValue) ||
                propertyName == nameof(MarkerModel.YValue))
            {
                var obj = new JObject(new JProperty("marker", new JObject
                (
                    new JProperty("type", marker.Type),
                    new JProperty("reference", marker.Reference?.Id),
                    new JProperty("isVisible", marker.IsVisible),
                    new JProperty("xValue", marker.XValue),
                    new JProperty("yValue", marker.YValue)
                )));

                m_store.Put(marker.Id, obj);
            }
        }

        public void RemoveMarker(MarkerModel marker)
        {
            m_store.Remove(marker.Id);
        }

        /// <summary>
        /// Reads a limit with defaults for fields missing from older records. An "x1" or "y1" key
        /// that is present but null means an open end.
        /// </summary>
        public Limit GetLimit(string id)
        {
            var obj = (JObject)m_store.Get(id)["limit"];

            var limit = new Limit(id) {
                    Label = (string)obj["label"],
                    Ripple = (double)obj["ripple"],
                    Type = obj["type"].ToEnum<LimitType>()
                };

            if (obj.TryGetValue("x1", out var value))
            {
                // A null bound reads back as an infinity. Example: a limit saved by PutLimit with
                // X1 at negative infinity has "x1": null and is restored as NegativeInfinity.
                limit.X1 = (double?)value ?? double.NegativeInfinity;
                limit.X2 = (double?)obj["x2"] ?? double.PositiveInfinity;
            }
            else
            {
                // Records without "x1" keep their bounds as "start" and "end" strings parsed by
                // PointD.Parse; the same points also supply Y when "y1" is absent.
                var start = PointD.Parse((string)obj["start"]);
                var end = PointD.Parse((string)obj["end"]);

                limit.X1 = start.X;
                limit.X2 = end.X;
            }

            // Version 2 limits had a single Y component
            if (obj.TryGetValue("y1", out value))
            {
                limit.Y1 = (double?)value ?? double.NegativeInfinity;
                limit.Y2 = (double?)obj["y2"] ?? double.PositiveInfinity;
            }
            else
            {
                var start = PointD.Parse((string)obj["start"]);
                var end = PointD.Parse((string)obj["end"]);

                limit.Y1 = start.Y;
                limit.Y2 = end.Y;
            }

            if (obj.TryGetValue("tolerance", out value))
            {
                limit.Tolerance = (double)value;
            }
            else
            {
                // Without a stored tolerance, it becomes the Y band width. Example: Y1 -150 and Y2
                // -140 give a tolerance of 10.
                limit.Tolerance = Math.Abs(limit.Y1 - limit.Y2);
            }

            if (obj.TryGetValue("audioMinToneYOffset", out value))
            {
                limit.AudioMinToneYOffset = (double)value;
            }
            else
            {
                // Missing audio settings default to 10 for both tone offsets and 0 for the squelch
                // position.
                limit.AudioMinToneYOffset = 10;
            }

            if (obj.TryGetValue("audioMaxToneYOffset", out value))
            {
                limit.AudioMaxToneYOffset = (double)value;
            }
            else
            {
                limit.AudioMaxToneYOffset = 10;
            }

            if (obj.TryGetValue("audioSquelchYPosition", out value))
            {
                limit.AudioSquelchYPosition = (double)value;
            }
            else
            {
                limit.AudioSquelchYPosition = 0;
            }

            if (obj.TryGetValue("measurementtype", out value))
            {
                limit.MeasurementType = value.ToEnum<MeasurementType>();
                // SweptPIM limits are folded into PIM, and PIMFinder limits are forced to Maximum.
                // Records with no measurement type count as PIM.
                if (limit.MeasurementType == MeasurementType.SweptPIM)
                {
                    limit.MeasurementType = MeasurementType.PIM;
                }
                else if (limit.MeasurementType == MeasurementType.PIMFinder && limit.Type != LimitType.Maximum)
                {
                    limit.Type = LimitType.Maximum;
                }
            }
            else
            {
                limit.MeasurementType = MeasurementType.PIM;
            }

            // Missing units default to GHz for both X and Y.
            if (obj.TryGetValue("xunit", out value))
            {
                limit.XUnit = value.ToEnum<Platform.Units.Unit>();
            }
            else
            {
                limit.XUnit = Platform.Units.Unit.GHz;
            }

            if (obj.TryGetValue("yunit", out value))
            {
                limit.YUnit = value.ToEnum<Platform.Units.Unit>();
            }
            else
            {
                limit.YUnit = Platform.Units.Unit.GHz;
            }

            return limit;
        }

        /// <summary>
        /// propertyName is not consulted, so every call rewrites the whole record. Infinite bounds
        /// are stored as null, which GetLimit reads back as the same infinities.
        /// </summary>
        public void PutLimit(Limit limit, string propertyName = null)
        {
            var obj = new JObject(new JProperty("limit", new JObject
            (
                new JProperty("label", limit.Label),
                new JProperty("x1", double.IsInfinity(limit.X1) ? default(double?) : limit.X1),
                new JProperty("x2", double.IsInfinity(limit.X2) ? default(double?) : limit.X2),
                new JProperty("y1", double.IsInfinity(limit.Y1) ? default(double?) : limit.Y1),
                new JProperty("y2", double.IsInfinity(limit.Y2) ? default(double?) : limit.Y2),
                new JProperty("tolerance", limit.Tolerance),
                new JProperty("audioMinToneYOffset", limit.AudioMinToneYOffset),
                new JProperty("audioMaxToneYOffset", limit.AudioMaxToneYOffset),
                new JProperty("audioSquelchYPosition", limit.AudioSquelchYPosition),
                new JProperty("ripple", limit.Ripple),
                new JProperty("type", limit.Type),
                new JProperty("measurementtype", limit.MeasurementType),
                new JProperty("xunit", limit.XUnit),
                new JProperty("yunit", limit.YUnit)
            )));

            m_store.Put(limit.Id, obj);
        }

        public void RemoveLimit(Limit limit)
        {
            m_store.Remove(limit.Id);
        }

        /// <summary>
        /// Rebuilds a notification from its record. Parameter arrays are set only when their keys
        /// are present and are left at their default otherwise.
        /// </summary>
        public Notification GetNotification(string id)
        {
            var obj = (JObject)m_store.Get(id)["notification"];

            //We should use the app version that was current when notification was recorded, but new IAs don't include verson number
            var notification = new Notification(
                id, 
                (DateTime)obj["created"],
                (obj.Property("version") is not null) ? (string)obj["version"] : "",
                obj["type"].ToEnum<NotificationType>(),
                (string)obj["title"],
                (string)obj["summary"],
                (string)obj["details"])
            {
                TitleParameters = (obj["titleParameters"] is not null) ? ((IEnumerable<JToken>)obj["titleParameters"]).Select((i) => (string)i).ToArray() : default,
                SummaryParameters = (obj["summaryParameters"] is not null) ? ((IEnumerable<JToken>)obj["summaryParameters"]).Select((i) => (string)i).ToArray() : default,
                DetailsParameters = (obj["detailsParameters"] is not null) ? ((IEnumerable<JToken>)obj["detailsParameters"]).Select((i) => (string)i).ToArray() : default
            };

            JToken value = null;

            // Records without "isClearable" keep the value the Notification constructor gives.
            if (obj.TryGetValue("isClearable", out value))
            {
                notification.IsClearable = (bool)value;
            }

            return notification;
        }

        /// <summary>
        /// Writes the notification record, then adds its id to the root list if it is new. Storing
        /// an existing notification again updates its record without touching the root.
        /// </summary>
        public void PutNotification(Notification notification)
        {
            var obj = new JObject(new JProperty("notification", new JObject(
                new JProperty("created", notification.Created),
                new JProperty("version", notification.Version),
                new JProperty("type", notification.Type),
                new JProperty("title", notification.Title),
                new JProperty("summary", notification.Summary),
                new JProperty("details", notification.Details),
                new JProperty("titleParameters", (notification.TitleParameters is null) ? default : new JArray(notification.TitleParameters)),
                new JProperty("summaryParameters", (notification.SummaryParameters is null) ? default : new JArray(notification.SummaryParameters)),
                new JProperty("detailsParameters", (notification.DetailsParameters is null) ? default : new JArray(notification.DetailsParameters)),
                new JProperty("isClearable", notification.IsClearable)
            )));

            m_store.Put(notification.Id, obj);

            if (!m_notifications.Contains(notification.Id))
            {
                m_notifications.Add(notification.Id);
                PutRoot();
            }
        }

        public void RemoveNotification(Notification notification)
        {
            // The root is rewritten before the record is removed, so if removal fails, the root
            // does not list an id whose record is gone.
            m_notifications.Remove(notification.Id);
            PutRoot();

            m_store.Remove(notification.Id);
        }

        public void ClearNotifications()
        {
            // A copy is taken first, because the list is cleared and the root rewritten before any
            // record is removed; the copy supplies the ids to delete.
            var notifications = Notifications;

            m_notifications.Clear();
            PutRoot();

            foreach (var id in notifications)
            {
                m_store.Remove(id);
            }
        }

        /// <summary>
        /// Loads a stimulus with its port, resolved by name against the user state, and its points
        /// in stored order.
        /// </summary>
        public StimulusModel GetStimulus(string id, UserStateModel userState)
        {
            var obj = (JObject)m_store.Get(id)["stimulus"];

            var stimulus = new StimulusModel(id, userState);

            stimulus.Port = obj["port"].ToPort(userState);

            foreach (JObject p in (IEnumerable<JToken>)obj["points"])
            {
                stimulus.AddPoint(new StimulusModel.Point((double)p["frequency_kHz"], (double)p["time_s"]));
            }

            return stimulus;
        }

        public void PutStimulus(StimulusModel stimulus, string propertyName = null)
        {
            // Only an unspecified change, Port or Points rewrites the record. Port must be
            // non-null because its Name is saved.
            if (string.IsNullOrEmpty(propertyName) ||
                propertyName == nameof(StimulusModel.Port) ||
                propertyName == nameof(StimulusModel.Points))
            {
                var obj = new JObject(new JProperty("stimulus", new JObject
                (
                    new JProperty("port", stimulus.Port.Name),
                    new JProperty("points", new JArray(stimulus.Points.Select((p) => new JObject
                    (
                        new JProperty("frequency_kHz", p.Frequency_kHz),
                        new JProperty("time_s", p.Time_s)
                    ))))
                )));

                m_store.Put(stimulus.Id, obj);
            }
        }

        public void RemoveStimulus(StimulusModel stimulus)
        {
            m_store.Remove(stimulus.Id);
        }

        /// <summary>
        /// Builds an identity from its record. Names default to empty strings, while tokens, ids
        /// and the picture may stay null. Feature and permission lists may be absent and then give
        /// empty sets.
        /// </summary>
        public Models.IdentityModel GetIdentity(string id)
        {
            var obj = (JObject)m_store.Get(id)["identity"];

            var accessToken = (string)obj["accessToken"];
            var refreshToken = (string)obj["refreshToken"];
            var userId = (int?)obj["userId"];
            var userName = (string)obj["userName"];
            var fullName = (string)obj["fullName"] ?? "";
            var organisationId = (int?)obj["organisationId"];
            var organisationName = (string)obj["organisationName"] ?? "";
            var picture = (string)obj["picture"];
            var availableFeatures = obj["availableFeatures"] ?? new JArray();
            // Each entry is converted with ToEnum through TrySelect. The error handler passed here
            // does nothing, so conversion problems are not reported from this method.
            var availableFeaturesSet = new HashSet<Feature>(availableFeatures.TrySelect(
                t => t.ToEnum<Feature>(),
                e => { }));
            var userFeatures = obj["userFeatures"] ?? new JArray();
            var userFeaturesSet = new HashSet<Feature>(userFeatures.TrySelect(
                t => t.ToEnum<Feature>(),
                e => { }));
            var userPermissions = obj["userPermissions"] ?? new JArray();
            var userPermissionsSet = new HashSet<UserPermission>(userPermissions.TrySelect(
                t => t.ToEnum<UserPermission>(),
                e => { }));

            // App versions and per-device feature maps are null when their keys are absent, not
            // empty; each device name maps to its own feature set.
            var appVersionsObj = (JObject)obj["appVersions"];
            var appVersions = appVersionsObj is null ? null : appVersionsObj.Properties().ToDictionary(
                p => p.Name,
                p => p.Value.ToString());
            var devicePreviewFeatures = (JObject)obj["devicePreviewFeatures"];
            var previewFeaturesForDevices = devicePreviewFeatures is null ? null : devicePreviewFeatures.Properties().ToDictionary(
                p => p.Name,
                p => (ISet<Feature>)new HashSet<Feature>(p.Value.TrySelect(
                    t => t.ToEnum<Feature>(),
                    e => { })));
            var devicePurchasedFeatures = (JObject)obj["devicePurchasedFeatures"];
            var purchasedFeaturesForDevices = devicePurchasedFeatures is null ? null : devicePurchasedFeatures.Properties().ToDictionary(
                p => p.Name,
                p => (ISet<Feature>)new HashSet<Feature>(p.Value.TrySelect(
                    t => t.ToEnum<Feature>(),
                    e => { })));

            // "lastUpdate" is read as a nullable date, so a record without it passes null.
            return new Models.IdentityModel(id, accessToken, refreshToken, userId, userName, fullName, organisationId, organisationName, picture, availableFeaturesSet, userFeaturesSet, userPermissionsSet,
                appVersions, previewFeaturesForDevices, purchasedFeaturesForDevices, (DateTime?)obj["lastUpdate"]);
        }

        public void PutIdentity(Models.IdentityModel identity, string propertyName = null)
        {
            // Only an unspecified change or a DevicePurchasedFeatures change rewrites the record.
            // AppVersions, DevicePreviewFeatures and DevicePurchasedFeatures must be non-null
            // because they are enumerated.
            if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(identity.DevicePurchasedFeatures))
            {
                var obj = new JObject(new JProperty("identity", new JObject
                (
                    new JProperty("accessToken", identity.AccessToken),
                    new JProperty("refreshToken", identity.RefreshToken),
                    new JProperty("userId", identity.UserId),
                    new JProperty("userName", identity.UserName),
                    new JProperty("fullName", identity.FullName),
                    new JProperty("organisationId", identity.OrganisationId),
                    new JProperty("organisationName", identity.OrganisationName),
                    new JProperty("picture", identity.Picture),
                    new JProperty("availableFeatures", new JArray(identity.AvailableFeatures.Select((f) => f.ToString()))),
                    new JProperty("userFeatures", new JArray(identity.UserFeatures.Select((f) => f.ToString()))),
                    new JProperty("userPermissions", new JArray(identity.UserPermissions.Select((f) => f.ToString()))),
                    new JProperty("appVersions", new JObject(identity.AppVersions.Select(av => new JProperty(av.Name, av.MinimumVersion)))),
                    new JProperty("devicePreviewFeatures", new JObject(identity.DevicePreviewFeatures.Select(pair => new JProperty(pair.Key, new JArray(pair.Value.Select(f => f.ToString())))))),
                    new JProperty("devicePurchasedFeatures", new JObject(identity.DevicePurchasedFeatures.Select(pair => new JProperty(pair.Key, new JArray(pair.Value.Select(f => f.ToString()))))))
                     ,new JProperty("lastUpdate", identity.LastUpdate)
                                      )));

                m_store.Put(identity.Id, obj);
            }
        }

        public void RemoveIdentity(Models.IdentityModel identity)
        {
            m_store.Remove(identity.Id);
        }

        public ExperimentalSettingsModel GetExperimentalSettings(string id)
        {
            var obj = (JObject)m_store.Get(id)["experimentalSettings"];

            var experimentalSettings = new ExperimentalSettingsModel(id);

            // If "pimFinderLatchOnFailure" cannot be read as a bool, for example because it is
            // missing, the catch marks the record for upgrade. It is then rewritten with the value
            // the new model holds.
            var upgrade = false;
            try
            {
                experimentalSettings.PimFinderLatchOnFailure = (bool)obj["pimFinderLatchOnFailure"];
            }
            catch
            {
                upgrade = true;
            }

            if (upgrade)
                PutExperimentalSettings(experimentalSettings);

            return experimentalSettings;
        }

        public void PutExperimentalSettings(ExperimentalSettingsModel settings, string propertyName = null)
        {
            // Only an unspecified change or PimFinderLatchOnFailure rewrites the record, which
            // holds that single setting.
            if (string.IsNullOrEmpty(propertyName) || propertyName == nameof(settings.PimFinderLatchOnFailure))
            {
                var obj = new JObject(new JProperty("experimentalSettings", new JObject
                (
                    new JProperty("pimFinderLatchOnFailure", settings.PimFinderLatchOnFailure)
                )));

                m_store.Put(settings.Id, obj);
            }
        }

        #endregion
    }
}
