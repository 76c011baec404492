/*
 * Wraps one BPIM transceiver as a server-side instrument that several clients share. It owns a
 * working state and a production state, a set of measurement modes keyed by ModeID, a production
 * test runner and a notification list. Modes raise measurement events that are merged into one
 * pending buffer per client, and runner results are copied into every client's result buffer; Poll
 * hands a client its buffers and swaps in empty ones under the same lock. Control calls pass a
 * master check in which a null connection id stands for an internal call. The lifecycle moves
 * through Stopped, Paused and Running via Start, Resume, Pause and Stop, and a one-shot timer
 * switches the transmitters off once they have been on longer than the configured timeout.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using OxyPlot;

using Mirotix.Platform.Units;
using Mirotix.Platform.PIM;
using Mirotix.IQACore;
using Mirotix.AISG.Library;
using Gardezo.AisgLibrary;
using Gardezo.BPIM.Production;


namespace Gardezo.BPIM
{

    /// <summary>
    /// Each instance is built around one BPIM and its transceiver. The constructor both creates
    /// folders and opens a state file on disk and subscribes to transceiver events, so creating an
    /// instance has side effects beyond memory.
    /// </summary>
    internal class Instrument
    {

        #region Constants

        /// <summary>
        /// Thrown by every gated call when a non-null connection id differs from the current
        /// master. A null id skips the check, which is how internal paths such as the Tx timeout
        /// and SetMaster reach the same methods.
        /// </summary>
        private const string CONTROL_ERROR = "Non-controlling client cannot perform this operation";

        #endregion Constants


        #region Delegates

        /// <summary>
        /// Node and device delegates share one signature; the string is the id raised by the
        /// transceiver and passed through unchanged.
        /// </summary>
        public delegate void AISGNodeDelegate(string id);
        public delegate void AISGDeviceDelegate(string id);
        public delegate void ModemOverCurrentDelegate(bool overCurrent);

        /// <summary>
        /// Carries no arguments, so the new power state has to be read back, for example through
        /// AISGModemPowerChannel.
        /// </summary>
        public delegate void AISGModemDelegate();

        public delegate void AISGScanDelegate(DateTime dt);

        #endregion Delegates


        #region Events

        /// <summary>
        /// The AISG events below are raised only from handlers that the constructor attaches when
        /// the transceiver is an IBATransceiver; for any other transceiver they never fire.
        /// </summary>
        public event AISGDeviceDelegate AISGModemConnected;

        public event AISGDeviceDelegate AISGModemDisconnected;

        public event AISGNodeDelegate AISGNodeDiscovered;

        public event AISGNodeDelegate AISGNodeConnectTimeout;

        public event AISGNodeDelegate AISGNodeTimeout;

        public event AISGNodeDelegate AISGNodeConnected;

        public event AISGNodeDelegate AISGNodeDisconnected;

        public event AISGScanDelegate AISGScanStarted;

        public event AISGScanDelegate AISGScanComplete;

        public event AISGModemDelegate AISGModemPowerStateChanged;

        public event ModemOverCurrentDelegate AISGModemOverCurrentStateChanged;

        /// <summary>
        /// Raised after a mode measurement has been merged into the per-client buffers, on the
        /// thread that raised the mode's event.
        /// </summary>
        public event EventHandler<MeasurementEventArgs> Measurement;

        #endregion Events


        #region Event Handlers

        /// <summary>
        /// The On… handlers forward transceiver events to this class's events; the null-conditional
        /// invoke makes a raise with no subscribers a no-op.
        /// </summary>
        private void OnAISGModemConnected(string id)
        {
            AISGModemConnected?.Invoke(id);
        }

        private void OnAISGModemDisconnected(string id)
        {
            AISGModemDisconnected?.Invoke(id);
        }

        private void OnAISGModemPowerStateChanged()
        {
            AISGModemPowerStateChanged?.Invoke();
        }

        private void OnAISGModemOverCurrentStateChanged(bool overCurrent)
        {
            AISGModemOverCurrentStateChanged?.Invoke(overCurrent);
        }

        private void OnAISGNodeDiscovered(string id)
        {
            AISGNodeDiscovered?.Invoke(id);
        }

        /// <summary>
        /// Besides forwarding, a connect timeout leaves an error notification in the manager, so
        /// clients that only poll notifications still learn of it.
        /// </summary>
        private void OnAISGNodeConnectTimeout(string id)
        {
            AISGNodeConnectTimeout?.Invoke(id);
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, "AISG Connection failed",
                $"Failed to connect to {id}. The connection attempt timed out", ""));
        }

        /// <summary>
        /// Same pattern as the connect timeout, for a node that stopped answering after it was
        /// connected.
        /// </summary>
        private void OnAISGNodeTimeout(string id)
        {
            AISGNodeTimeout?.Invoke(id);
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, "AISG Connection lost",
                $"The connection to {id} has been lost. Communications timed out", ""));
        }
        
        private void OnAISGNodeConnected(string id)
        {
            AISGNodeConnected?.Invoke(id);
        }

        private void OnAISGNodeDisconnected(string id)
        {
            AISGNodeDisconnected?.Invoke(id);
        }

        private void OnAISGScanStarted(DateTime dt)
        {
            AISGScanStarted?.Invoke(dt);
        }

        private void OnAISGScanComplete(DateTime dt)
        {
            AISGScanComplete?.Invoke(dt);
        }



        /// <summary>
        /// Runs when the transceiver connection closes. The Tx timer is disarmed for every close,
        /// but only an error close deactivates the current mode and marks the instrument Stopped,
        /// so a later Resume goes through Start and calls Transceiver.Start again.
        /// </summary>
        private void OnTransceiverClosed(object sender, Gardezo.Platform.EventArgs<ClosedInfo> e)
        {
            LogToInstrument("[Instrument] Transceiver Closed.");
            // Due time and period of -1 stop the timer, so a pending TxOnTimeout cannot fire after
            // the link is gone.
            m_txOntimer.Change(-1, -1);

            if (e.Value.Error)
            {
                Notification notification = new Notification(NotificationType.Error, "Connection Error", $"Connection to {m_instrumentType} ({m_instrumentName}) has been lost", "");

                m_notificationManager.AddNotification(notification);

                try
                {
                    // Deactivation can throw once the link is down; the exception is only logged
                    // so that the status still reaches Stopped below.
                    m_modes[m_mode].Deactivate();
                }
                catch (Exception ex)
                {
                    LogToInstrument($"[Instrument] Transceiver Closed. Failed to deactivate {m_mode} mode. {ex}");
                }

                // Status is written under m_statusLock, the same lock Start, Resume and Pause hold
                // while they read and change it.
                lock (m_statusLock)
                {
                    m_status = InstrumentStatus.Stopped;
                }

            }
        }

        /// <summary>
        /// Builds the notification text from whichever limits the alarm carries, then stores the
        /// notification by alarm name so OnAlarmRemoved can find its ID. Example: name Temp, value
        /// 72, minimum 0 and maximum 70 give "Temp value 72 is outside limits 0 to 70"; with no
        /// value the text is only the name. Dictionary.Add throws if an alarm with the same name
        /// arrives before its earlier one is removed.
        /// </summary>
        private void OnAlarmAdded(object sender, Transceiver.AlarmEventArgs e)
        {
            // {0} is always the alarm name; placeholders {1} to {3} are appended only for the
            // parts that exist, and string.Format ignores the surplus arguments.
            string msg = "{0}";

            if (e.Alarm.Value != null)
            {
                if (e.Alarm.Minimum != null)
                {
                    if (e.Alarm.Maximum != null)
                    {
                        msg += " value {1} is outside limits {2} to {3}";
                    }
                    else
                    {
                        msg += " value {1} is below minumum limit {2}";
                    }
                }
                else if (e.Alarm.Maximum != null)
                {
                    msg += " value {1} is above maximum limit {2}";
                }
                else
                {
                    msg += " value {1}";
                }
            }

            msg = string.Format(msg, e.Name, e.Alarm.Value, e.Alarm.Minimum, e.Alarm.Maximum);
            Notification notification = new Notification(NotificationType.Alarm, "TR Module Alarm", msg, "");

            m_notificationManager.AddNotification(notification);
            m_alarmNotifications.Add(e.Name, notification);

            LogToInstrument($"[Instrument] New Alarm - {msg}");
        }

        /// <summary>
        /// Looks up the notification recorded for this alarm name; the indexer throws
        /// KeyNotFoundException if no alarm of that name was recorded.
        /// </summary>
        private void OnAlarmRemoved(object sender, Transceiver.AlarmEventArgs e)
        {
            m_notificationManager.RemoveNotification(m_alarmNotifications[e.Name].ID);
            m_alarmNotifications.Remove(e.Name);
        }

        /// <summary>
        /// The exception message becomes the notification text and e.Value.ToString(), which
        /// includes the stack trace, is passed as the fourth argument.
        /// </summary>
        private void OnTransceiverException(object sender, Gardezo.Platform.EventArgs<Exception> e)
        {
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, "TR Module Error", e.Value.Message, e.Value.ToString()));
        }

        #endregion Event Handlers


        #region Members

        private int m_id;
        private string m_instrumentName;
        private BPIM m_bpim;
        private BPIMServer m_bpimServer;
        private Gardezo.Platform.ILogger m_serverLogger;
        private Gardezo.Platform.ILogger m_instrumentLogger;
        private string m_appDataPath;
        private string m_productionDataPath;
        /// <summary>
        /// Relative path of the model's default state file, used to seed both states here and to
        /// re-import them in ResetState.
        /// </summary>
        private string m_defaultState;
        private string m_softwareVersion;
        /// <summary>
        /// Working state used whenever Use is not Production; it is opened against the
        /// per-instrument file in the constructor and saved by ResetState.
        /// </summary>
        private BPIMState m_state;
        /// <summary>
        /// Separate state used when Use is Production; it is seeded from the same default file but
        /// is not opened against a file in the constructor.
        /// </summary>
        private BPIMState m_productionState;
        /// <summary>
        /// Key of the active mode in m_modes; Reset, Trigger, Configure, SetPaused and the other
        /// mode calls act only on this entry.
        /// </summary>
        private ModeID m_mode;
        private InstrumentStatus m_status;
        private InstrumentType m_instrumentType;
        private Dictionary<ModeID, Mode> m_modes;
        /// <summary>
        /// One pending-measurement dictionary per connected client, keyed by connection id;
        /// OnMeasurement fills them and Poll takes and replaces them. Its keys double as the client
        /// list.
        /// </summary>
        private ConcurrentDictionary<string, Dictionary<ModeID, MeasurementData>> m_measurements;
        /// <summary>
        /// Per-client pending production results keyed by result id, filled by OnTestResult and
        /// drained by Poll the same way as m_measurements.
        /// </summary>
        private Dictionary<string, Dictionary<int, Gardezo.BPIM.Production.Result>> m_testResults;
        private NotificationManager m_notificationManager;
        /// <summary>
        /// Maps an alarm name to the notification raised for it, so removing the alarm can remove
        /// that notification by ID.
        /// </summary>
        private Dictionary<string, Notification> m_alarmNotifications;
        private Gardezo.BPIM.Production.Runner m_runner;
        /// <summary>
        /// Connection id of the controlling client, or null when no client has control; every gated
        /// call compares against it.
        /// </summary>
        private string m_master;
        /// <summary>
        /// While true, SetMaster refuses any other client; RemoveClient clears it when the master
        /// disconnects.
        /// </summary>
        private bool m_locked;
        /// <summary>
        /// One-shot safety timer armed by SetTxOn when a transmitter turns on; when it elapses
        /// TxOnTimeout switches both transmitters off.
        /// </summary>
        private Timer m_txOntimer;
        private InstrumentConfiguration m_instrumentConfiguration;
        /// <summary>
        /// Guards the per-client buffers and mode switches, taken by Poll, OnMeasurement,
        /// OnTestResult and SetMode.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Guards status transitions. Start and Resume can take it twice on one thread, which
        /// Monitor-based locks allow.
        /// </summary>
        private object m_statusLock = new object();
        /// <summary>
        /// Serialises the background transmitter power changes started by SetLowNoiseSpectrumMode,
        /// so two quick toggles run one after the other.
        /// </summary>
        private object m_powerLock = new object();

        #endregion Members


        #region Constructors

        /// <summary>
        /// Order matters: the default state name is derived from the front end before the states
        /// exist, option tweaks are applied to the defaults, then the working state is opened
        /// against its per-instrument file; modes must exist before their Measurement events are
        /// wired to this class and to the runner. The Tx timer is created last and unarmed.
        /// </summary>
        public Instrument(int id, string instrumentName, BPIM bpim, BPIMServer bpimServer, Gardezo.Platform.ILogger serverLogger, InstrumentType instrumentType)
        {
            m_id = id;
            m_instrumentName = instrumentName;
            m_bpim = bpim;
            m_bpimServer = bpimServer;
            // Logging is switched on at construction; Stop turns it off again and Start and Resume
            // turn it back on.
            m_bpim.Transceiver.LogEnabled = true;
            m_serverLogger = serverLogger;
            m_instrumentLogger = m_bpim.Transceiver.Logger;
            m_instrumentType = instrumentType;
            m_softwareVersion = bpimServer.SoftwareVersion;
            m_appDataPath = bpimServer.AppDataPath;
            m_notificationManager = new NotificationManager(m_serverLogger);
            m_alarmNotifications = new Dictionary<string, Notification>();

            m_instrumentConfiguration = new InstrumentConfiguration(m_instrumentName, m_bpim, true);

            string defaultState;

            // Example: ModelID 7, Model X and CustomOption 2 give 007-X_2.xml; with CustomOption 0
            // the name is 007-X.xml. The format {0:000} pads the model id to three digits.
            if (m_bpim.FrontEnd.CustomOption > 0)
            {
                defaultState = string.Format("{0:000}-{1}_{2}.xml", m_bpim.FrontEnd.Configuration.ModelID, m_bpim.FrontEnd.Configuration.Model, m_bpim.FrontEnd.CustomOption);
            }
            else
            {
                defaultState = string.Format("{0:000}-{1}.xml", m_bpim.FrontEnd.Configuration.ModelID,  m_bpim.FrontEnd.Configuration.Model);
            }


            // Path.Combine leaves this path relative, so it resolves against the process's current
            // directory when the file is read.
            m_defaultState = System.IO.Path.Combine("Configuration", "State", defaultState);

            // Both states start from the same default file; only the working state is then opened
            // against the per-instrument file below.
            m_state = new BPIMState(m_defaultState);
            m_productionState = new BPIMState(m_defaultState);

            if (m_instrumentType == InstrumentType.IQA)
            {
                // With option B both transmitters get the union of their default sweep ranges; see
                // SetFullBand.
                if (m_bpim.FrontEnd.OptionB)
                {
                    SetFullBand();
                }

                // Options D or F add a Port2 cable-loss entry of 0 dB when the working defaults
                // lack one, so lookups by Port2 find a value in the defaults, the current losses
                // and the production defaults.
                if (m_bpim.FrontEnd.OptionD || m_bpim.FrontEnd.OptionF)
                {
                    if (!m_state.DefaultTestPortCableLosses_dB.ContainsKey(FrontPort.Port2))
                    {
                        m_state.DefaultTestPortCableLosses_dB.Add(FrontPort.Port2, 0.0);
                        m_productionState.DefaultTestPortCableLosses_dB.Add(FrontPort.Port2, 0.0);
                        m_state.TestPortCableLosses_dB.Add(FrontPort.Port2, 0.0);
                    }
                }

                // IQA instruments get no RTF mode, so code that needs RTF checks ContainsKey
                // first, as Poll does. RealTime gets its own TimeMode instance, separate from the
                // one under Time.
                m_modes = new Dictionary<ModeID, Mode>()
                {
                    { ModeID.Time, new TimeMode(this) },
                    { ModeID.PIM, new PIMMode(this) },
                    { ModeID.SpectrumMonitor, new SpectrumMonitorMode(this) },
                    { ModeID.RealTime, new TimeMode(this) },
                };
            }
            else
            {
                m_modes = new Dictionary<ModeID, Mode>()
                {
                    { ModeID.Time, new TimeMode(this) },
                    { ModeID.PIM, new PIMMode(this) },
                    { ModeID.SpectrumMonitor, new SpectrumMonitorMode(this) },
                    { ModeID.RTF, new RTFMode(this) },
                    { ModeID.RealTime, new TimeMode(this) },
                };
            }
            
            // CreateDirectory does nothing when the folder already exists. The working state is
            // tied to AppData/State/<id>.xml, so each instrument id keeps its own file.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(m_appDataPath, "State"));
            m_state.Open(System.IO.Path.Combine(m_appDataPath, "State", m_id + ".xml"));

            m_measurements = new ConcurrentDictionary<string, Dictionary<ModeID, MeasurementData>>();

            // Example: id 3 on model X gives AppData/Production/3-X, the same <id>-<Model> naming
            // ReportsPath uses for per-instrument report folders.
            m_productionDataPath = System.IO.Path.Combine(m_appDataPath, "Production", string.Format("{0}-{1}", m_id, m_bpim.Model));
            System.IO.Directory.CreateDirectory(m_productionDataPath);
            m_runner = new Production.Runner(this, m_serverLogger, m_productionDataPath);

            m_runner.ResultChanged += OnTestResult;
            m_testResults = new Dictionary<string, Dictionary<int, Production.Result>>();

            // Every mode feeds both the client buffers through OnMeasurement and the production
            // runner; both handlers run for each measurement whatever the current Use.
            foreach (Mode mode in m_modes.Values)
            {
                mode.Measurement += OnMeasurement;
                mode.Measurement += m_runner.OnMeasurement;
            }
        
            // Transceiver alarms become notifications; removing one relies on the name map filled
            // when it was added.
            m_bpim.Transceiver.AlarmAdded += OnAlarmAdded;
            m_bpim.Transceiver.AlarmRemoved += OnAlarmRemoved;
        
            m_bpim.Transceiver.Exception += OnTransceiverException;
            m_bpim.Transceiver.Closed += OnTransceiverClosed;

            // The pattern match both tests the type and gives the typed reference used to attach
            // the AISG handlers.
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                ibat.AISGModemConnected += OnAISGModemConnected;
                ibat.AISGModemDisconnected += OnAISGModemDisconnected;
                ibat.AISGNodeDiscovered += OnAISGNodeDiscovered;
                ibat.AISGNodeConnectTimeout += OnAISGNodeConnectTimeout;
                ibat.AISGNodeTimeout += OnAISGNodeTimeout;
                ibat.AISGNodeConnected += OnAISGNodeConnected;
                ibat.AISGNodeDisconnected += OnAISGNodeDisconnected;
                ibat.AISGModemPowerStateChanged += OnAISGModemPowerStateChanged;
                ibat.AISGModemOverCurrentStateChanged += OnAISGModemOverCurrentStateChanged;
                ibat.AISGScanStarted += OnAISGScanStarted;
                ibat.AISGScanComplete += OnAISGScanComplete;
            }

            // This overload leaves the timer unarmed until SetTxOn calls Change.
            m_txOntimer = new System.Threading.Timer(TxOnTimeout);
        }

        #endregion Constructors

        #region Logging

        /// <summary>
        /// Either logger may be null; the call is then skipped instead of throwing. LogToServer
        /// writes to the server log, LogToInstrument to the transceiver's own logger.
        /// </summary>
        private void LogToServer(string format, params object[] args)
        {
            if (m_serverLogger != null)
            {
                m_serverLogger.Log(format, args);
            }
        }

        public void LogToInstrument(string format, params object[] args)
        {
            if (m_instrumentLogger != null)
            {
                m_instrumentLogger.Log(format, args);
            }
        }


        #endregion Logging

        #region Band

        /// <summary>
        /// Takes the lower start and the higher end of the two default transmitter sweep ranges and
        /// applies that span to both transmitters. Example: Tx1 1,710,000–1,785,000 kHz and Tx2
        /// 1,805,000–1,880,000 kHz give 1,710,000–1,880,000 kHz for both. In the working state both
        /// default and current ranges change; in the production state only the defaults do. On
        /// equal values the Tx2 value is taken, which is the same number.
        /// </summary>
        private void SetFullBand()
        {
            double start_kHz;

            if (m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.Start < m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.Start)
            {
                start_kHz = m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.Start;
            }
            else
            {
                start_kHz = m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.Start;
            }

            double end_kHz;

            if (m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.End > m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.End)
            {
                end_kHz = m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.End;
            }
            else
            {
                end_kHz = m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.End;
            }

            m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
            m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
            m_state.Tx[TransmitterID.Tx1].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
            m_state.Tx[TransmitterID.Tx2].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
            m_productionState.DefaultTx[TransmitterID.Tx1].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
            m_productionState.DefaultTx[TransmitterID.Tx2].SweepRange_kHz = new Gardezo.Platform.Range(start_kHz, end_kHz);
        }

        #endregion Band

        #region Instrument Information

        public int ID
        {
            get { return m_id; }
        }

        public BPIM BPIM
        {
            get { return m_bpim; }
        }

        /// <summary>
        /// Builds a new InstrumentConfiguration, bands included, on every read, so loops that read
        /// it repeatedly repeat that construction.
        /// </summary>
        public InstrumentConfiguration InstrumentConfiguration
        {
            get { return new InstrumentConfiguration(m_instrumentName, m_bpim, true); }
        }

        public BPIMState State
        {
            get { return m_state; }
        }

        public BPIMState ProductionState
        {
            get { return m_productionState; }
        }        

        public InstrumentStatus Status
        {
            get { return m_status; }
        }

        public InstrumentType InstrumentType
        {
            get { return m_instrumentType; }
        }



        /// <summary>
        /// Selects which state object the control calls act on: Production uses m_productionState,
        /// any other value m_state. Setting it has no side effect; the change applies on the next
        /// call that reads it.
        /// </summary>
        public Use Use
        {
            get;
            set;
        }

        public NotificationManager NotificationManager
        {
            get { return m_notificationManager; }
        }

        public Production.Runner Runner
        {
            get { return m_runner; }
        }

        #endregion Instrument Information

        #region Clients

        /// <summary>
        /// Connection ids of added clients, taken from the keys of the measurement buffers.
        /// </summary>
        public IEnumerable<string> Clients
        {
            get { return m_measurements.Keys; }
        }

        public int ClientsCount
        {
            get { return m_measurements.Keys.Count; }
        }

        #endregion Clients

        #region Reports

        /// <summary>
        /// With per-instrument folders enabled the path is ReportsFolder/&lt;id&gt;-&lt;Model&gt;,
        /// for example Reports/3-X; otherwise it is the shared ReportsFolder itself.
        /// </summary>
        public string ReportsPath
        {
            get
            {
                if (m_bpimServer.SystemConfiguration.ReportsUseInstrumentFolders)
                {
                    return System.IO.Path.Combine(m_bpimServer.SystemConfiguration.ReportsFolder, string.Format("{0}-{1}", m_id, m_bpim.Model));
                }
                else
                {
                    return System.IO.Path.Combine(m_bpimServer.SystemConfiguration.ReportsFolder);
                }

            }
        }

        #endregion Reports

        #region System Configuration

        public ServerCustomFeatures CustomFeatures
        {
            get
            {
                return m_bpimServer.SystemConfiguration.CustomFeatures;
            }
        }

        /// <summary>
        /// Seconds the transmitters may stay on; SetTxOn multiplies it by 1000 for the timer, and
        /// TxOnTimeout quotes it in its message.
        /// </summary>
        public int TxTimeout_s
        {
            get
            {
                return m_bpimServer.SystemConfiguration.TxTimeout_s;
            }
        }

        public bool RTFSweepLoggingEnabled
        {
            get { return m_bpimServer.SystemConfiguration.EnableLogging; }
        }

        #endregion System Configuration

        #region Control

        /// <summary>
        /// Brings the instrument from Stopped towards Running: starts the transceiver, checks the
        /// saved transmitter settings against the connected hardware, moves to Paused with the
        /// saved mode, then Resume activates that mode. If the status is not Stopped only Resume
        /// runs. Resume's return value is ignored, so Start returns false only when starting the
        /// transceiver or the settings check throws.
        /// </summary>
        public bool Start()
        {
            m_bpim.Transceiver.LogEnabled = true;
            LogToInstrument("[Instrument] Starting Instrument - {0}", m_bpim.Transceiver.SerialNumber);

            lock (m_statusLock)
            {
                if (m_status == InstrumentStatus.Stopped)
                {
                    try
                    {
                        m_bpim.Transceiver.Start();
                        Console.WriteLine("Transceiver started");
                    }
                    catch (Exception e)
                    {
                        string msg;

                        // Only the user hint depends on instrument type; the exception itself goes
                        // to the instrument log.
                        if (InstrumentType == InstrumentType.IQA)
                        {
                            msg = $"Please check that the instrument ({m_instrumentName}) is in Remote Control Mode.";
                        }
                        else
                        {
                            msg = $"Please check that the instrument ({m_instrumentName}) is powered on and that the USB cable is connected.";
                        }

                        LogToServer($"Error starting instrument {m_bpim.Transceiver.SerialNumber}. {msg}");
                        LogToInstrument("[Instrument] Failed to start instrument: {0}", e);
                        return false;
                    }

                    try
                    {


                        // Each transmitter's saved frequency must lie in either its low or its
                        // high band on the connected hardware, and its power setpoint in the first
                        // band's power range; values outside are replaced by the defaults in the
                        // working state. Example: a saved 2,600,000 kHz on hardware whose bands
                        // end at 2,200,000 kHz is reset to the default frequency.
                        foreach (TransmitterID tx in Enum.GetValues(typeof(TransmitterID)))
                        {
                            // Check State is consistent with new hardware
                            if (!m_bpim.Transceiver.Configuration.Tx.LowBand_kHz[tx].Contains(m_state.Tx[tx].Frequency_kHz) && 
                                !m_bpim.Transceiver.Configuration.Tx.HighBand_kHz[tx].Contains(m_state.Tx[tx].Frequency_kHz))
                            {
                                LogToServer("{0} - Transmitter {1} frequency {2}kHz out of band. Reset to default value {3}kHz",
                                    m_bpim.Transceiver.SerialNumber, tx, m_state.Tx[tx].Frequency_kHz, m_state.DefaultTx[tx].Frequency_kHz);

                                m_state.Tx[tx].Frequency_kHz = m_state.DefaultTx[tx].Frequency_kHz;
                            }

                            // FirstOrDefault on an empty band set yields a null Value; the
                            // exception that follows is caught below and Start returns false. Each
                            // iteration builds a new InstrumentConfiguration through the property.
                            BandData firstBand = InstrumentConfiguration.Bands.FirstOrDefault().Value;

                            if (!firstBand.Stimulus.Tx[tx.ToString()].PowerRange_dBm.Contains(m_state.Tx[tx].PowerSetpoint_dBm))
                            {
                                LogToServer("{0} - Transmitter {1} Power Setpoint {2}dBm is invalid. Reset to default value of {3}dBm",
                                    m_bpim.Transceiver.SerialNumber, tx, m_state.Tx[tx].PowerSetpoint_dBm, m_state.DefaultTx[tx].PowerSetpoint_dBm);

                                m_state.Tx[tx].PowerSetpoint_dBm = m_state.DefaultTx[tx].PowerSetpoint_dBm;
                            }

                            // The checked working-state values are written to the transceiver
                            // here; the production state is not checked at start.
                            m_bpim.Transceiver.Tx[tx].Frequency_kHz = m_state.Tx[tx].Frequency_kHz;
                            m_bpim.Transceiver.Tx[tx].PowerSetpoint_dBm = m_state.Tx[tx].PowerSetpoint_dBm;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogToServer($"Error starting instrument {m_bpim.Transceiver.SerialNumber}. {ex.Message}");
                        LogToInstrument("[Instrument] Failed to start instrument: {0}", ex);
                        return false;
                    }

                    // Restores the mode saved in the working state; Paused lets the following
                    // Resume take its activation branch.
                    m_mode = this.State.Mode;
                    m_status = InstrumentStatus.Paused;
                }

                // Called while holding m_statusLock; Resume enters the same lock again on this
                // thread.
                Resume();
            }

            return true;
        }

        /// <summary>
        /// Moves Paused to Running by activating the current mode. A closed transceiver forces
        /// Stopped first, and Stopped hands over to Start, which itself ends by calling Resume. A
        /// Running instrument is left as it is and true is returned. Any exception becomes an error
        /// notification and false.
        /// </summary>
        public bool Resume()
        {
            lock (m_statusLock)
            {
                try
                {
                    m_bpim.Transceiver.LogEnabled = true;
                    LogToInstrument("[Instrument] Resuming Instrument Previous status - {0}", m_status);
                    if (!m_bpim.Transceiver.IsOpen)
                    {
                        m_status = InstrumentStatus.Stopped;
                    }

                    if (m_status == InstrumentStatus.Stopped)
                    {
                        return Start();
                    }
                    else if (m_status == InstrumentStatus.Paused)
                    {

                        Console.WriteLine("[Instrument.Resume]. Activating {0} mode", m_mode);

                        // The Port1/Tx1 bias factor keys are compared with the dBm setpoints. When
                        // there is more than one key and either setpoint is below the smallest,
                        // the transceiver gets zero cable loss and the top of the first band's
                        // power range instead. Example: keys 33, 40 and 46 with a Tx2 setpoint of
                        // 30 send both transmitters the range end. The state itself keeps its
                        // setpoints.
                        if (m_bpim.Transceiver.Calibration.Port[FrontPort.Port1].Tx[TransmitterID.Tx1].BiasFactors.Keys.Count > 1)
                        {
                            var biasMin = m_bpim.Transceiver.Calibration.Port[FrontPort.Port1].Tx[TransmitterID.Tx1].BiasFactors.Keys.Min();

                            // The setpoints come from the state selected by Use, so production
                            // setpoints are the ones checked during Production use.
                            BPIMState state = (Use == Use.Production) ? m_productionState : m_state;

                            if (state.Tx[TransmitterID.Tx1].PowerSetpoint_dBm < biasMin
                                || state.Tx[TransmitterID.Tx2].PowerSetpoint_dBm < biasMin)
                            {
                                m_bpim.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = 0.0;
                                m_bpim.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = 0.0;

                                m_bpim.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.End;
                                m_bpim.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.End;
                            }
                        }


                        // RTF needs the ranger powered on; otherwise the working state falls back
                        // to Time and m_mode follows it, so the mode activated below is Time.
                        if (m_mode == ModeID.RTF)
                        {
                            if (m_bpim.Transceiver.RangerStatus != Ranger.State.PowerOn)
                            {
                                m_state.Mode = ModeID.Time;
                                m_mode = this.State.Mode;
                            }
                        }

                        // Status becomes Running only after activation returns; if it throws, the
                        // status stays Paused and the catch reports the failure.
                        m_modes[m_mode].Activate();
                        m_status = InstrumentStatus.Running;
                    }
                }

                catch (Exception e)
                {
                    m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Failed to start instrument", e.Message, ""));

                    LogToInstrument("[Instrument] Failed to resume instrument: {0}", e);
                    return false;
                }


            }

            return true;
        }

        /// <summary>
        /// Acts only when Running, and AISG is paused first in both branches. With LowNoiseStandby
        /// the transceiver is stopped as well and the status becomes Stopped, so the next Resume
        /// runs a full Start; otherwise the mode is only deactivated and the status becomes Paused.
        /// A failure in either branch is logged and leaves Stopped.
        /// </summary>
        public void Pause()
        {
            LogToInstrument("[Instrument] Pausing Instrument");

            lock (m_statusLock)
            {
                if (m_status == InstrumentStatus.Running)
                {
                    PauseAISG();

                    if (m_bpimServer.SystemConfiguration.LowNoiseStandby)
                    {
                        try
                        {
                            LogToInstrument("[Instrument] Entering Low power standby");
                            m_modes[m_mode].Deactivate();

                            m_bpim.Transceiver.Stop();

                            m_status = InstrumentStatus.Stopped;
                        }
                        catch (Exception e)
                        {
                            LogToInstrument($"[Instrument] Unable to pause Instrument. Exception: {e}");
                            m_status = InstrumentStatus.Stopped;
                        }

                    }
                    else
                    {
                        try
                        {
                            m_modes[m_mode].Deactivate();
                            m_status = InstrumentStatus.Paused;
                        }
                        catch (Exception ex)
                        {
                            LogToServer($"Unable to pause Instrument {m_bpim.Transceiver.SerialNumber}.  {ex.Message}");
                            LogToInstrument($"[Instrument] Unable to pause Instrument. Exception: {ex}");
                            m_status = InstrumentStatus.Stopped;
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Pauses a running instrument first, which may already end in Stopped, then stops the
        /// transceiver in both branches and marks Stopped. A ConnectionException turns into a
        /// notification; any other exception propagates after the finally block, which switches
        /// transceiver logging off in every case.
        /// </summary>
        public void Stop()
        {
            LogToInstrument("[Instrument] Stopping Instrument");

            try
            {
                if (m_status == InstrumentStatus.Running)
                {
                    Pause();
                }

                if (m_status == InstrumentStatus.Paused)
                {
                    lock (m_statusLock)
                    {
                        m_bpim.Transceiver.Stop();
                        m_status = InstrumentStatus.Stopped;
                    }
                }
                else
                {
                    m_bpim.Transceiver.Stop();
                    m_status = InstrumentStatus.Stopped;
                }
            }

            catch (Gardezo.Platform.ConnectionException)
            {
                m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Connection Error", $"Connection to {m_instrumentType.ToString()} ({m_instrumentName}) has been lost", "Please check the connection to the instrument"));

                m_status = InstrumentStatus.Stopped;
            }

            finally
            {
                m_bpim.Transceiver.LogEnabled = false;
                LogToServer($" Instrument stopped: {m_bpim.Transceiver.SerialNumber}");
            }
        }

        /// <summary>
        /// Disables both transmitters and then turns their HPAOn flags off;
        /// PowerAndBiasTransmitters works in the opposite order, powering and biasing first and
        /// enabling last.
        /// </summary>
        public void ShutDownTransmitters()
        {
            LogToInstrument("[Instrument] Shutting Down Transmitters");

            m_bpim.Transceiver.Tx[TransmitterID.Tx1].Enabled = false;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].Enabled = false;

            m_bpim.Transceiver.Tx[TransmitterID.Tx1].HPAOn = false;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].HPAOn = false;
        }

        public void PowerAndBiasTransmitters()
        {
            LogToInstrument("[Instrument] Power and Bias Transmitters");
            m_bpim.Transceiver.PowerAndBiasTransmitters();

            m_bpim.Transceiver.Tx[TransmitterID.Tx1].Enabled = true;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].Enabled = true;
        }

        #endregion Control

        #region AISG

        /// <summary>
        /// Every AISG member forwards to the IBATransceiver when the transceiver is one, and
        /// otherwise returns a neutral value: false, Off, an empty list, 0, Range.Empty, null,
        /// UNKNOWN or an empty string.
        /// </summary>
        public bool AISGModemOpened
        {
            get
            {
                if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
                {
                    return ibat.AISGModemOpened;
                }
                else
                {
                    return false;
                }
            }
        }

        public ModemPowerChannel AISGModemPowerChannel
        {
            get
            {
                if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
                {
                    return ibat.AISGModemPower;
                }
                else
                {
                    return ModemPowerChannel.Off;
                }
            }
            // For other transceivers the assigned value is dropped without error.
            set
            {
                if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
                {
                    ibat.AISGModemPower = value;
                }
            }
        }

        /// <summary>
        /// Called from Pause. Any connected node is disconnected before modem power is switched
        /// off.
        /// </summary>
        private void PauseAISG()
        {
            LogToInstrument("Pausing AISG");
            DisconnectAISGNode();
            AISGModemPowerChannel = ModemPowerChannel.Off;
        }

        public void ScanAISG()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                ibat.ScanAISG();
            }
        }

        public bool ScanningAISG
        {
            get
            {
                if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
                {
                    return ibat.ScanningAISG;
                 }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A new empty list is returned for other transceivers, so callers can iterate the result
        /// without a null check.
        /// </summary>
        public List<string> GetAISGDevices()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetAISGDevices();
            }
            else
            {
                return new List<string>();
            }
        }

        public bool ConnectAISGNode(string serialNumber)
        {

            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.ConnectAISGNode(serialNumber);
            }
            else
            {
                return false;
            }
        }

        public bool DisconnectAISGNode()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.DisconnectedAISGNode();
            }
            else
            {
                return false;
            }
        }

        public uint GetNumberAntennas()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
               return ibat.GetNumberAntennas();
            }
            else
            {
                return 0;
            }
        }

        public bool SetAntennaTilt(byte antenna, double tilt_deg)
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.SetAISGTilt(antenna, tilt_deg);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Antenna 0 is used when no index is given, here and in GetAntennaTiltRange.
        /// </summary>
        public double GetAntennaTilt(byte antenna = 0)
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetAISGTilt(antenna);
            }
            else
            {
                return 0;
            }
        }

        public Gardezo.Platform.Range GetAntennaTiltRange(byte antenna = 0)
        {

            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetAISGTiltRange(antenna);
            }
            else
            {
                return Gardezo.Platform.Range.Empty;
            }

        }

        public bool SetTMAGain(byte subunit, double gain_dB)
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.SetTMAGain(subunit, gain_dB);
            }
            else
            {
                return false;
            }

        }

        public double GetTMAGain(byte subunit)
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetTMAGain(subunit);
            }
            else
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Callers get null here for transceivers without AISG support, unlike the other getters,
        /// which return a value.
        /// </summary>
        public AISGInfo GetAISGInfo()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetAISGInfo();
            }
            else
            {
                return null;
            }

        }

        public AISGDeviceType GetAISGDeviceType()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetAISGDeviceType();
            }
            else
            {
                return AISGDeviceType.UNKNOWN;
            }
        }

        public string GetConnectedAISGNode()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.GetConnectedAISGNode();
            }
            else
            {
                return "";
            }
        }

        public bool ResetAISGNode()
        {
            if (m_bpim.Transceiver is Transceiver.IBATransceiver ibat)
            {
                return ibat.ResetAISGNode();
            }
            else
            {
                return false;
            }
        }

        #endregion AISG

        #region Measurements

        /// <summary>
        /// Creates the two empty buffers a client needs; Poll indexes both by connection id. A
        /// repeated id is ignored by TryAdd but makes Dictionary.Add on m_testResults throw.
        /// </summary>
        public void AddClient(string connectionId)
        {
            LogToInstrument($"[Instrument] Adding Client - {connectionId}");
            m_measurements.TryAdd(connectionId, new Dictionary<ModeID, MeasurementData>());
            m_testResults.Add(connectionId, new Dictionary<int, Gardezo.BPIM.Production.Result>());
        }

        /// <summary>
        /// Drops the client's buffers; an unknown id is ignored by both removals. If the client was
        /// master, production testing stops, a waiting step measurement is released, the selected
        /// test is cleared and both transmitters are switched off before control is freed.
        /// </summary>
        public void RemoveClient(string connectionId)
        {
            LogToInstrument($"[Instrument] Remove Client - {connectionId}");
            m_measurements.TryRemove(connectionId, out _);
            m_testResults.Remove(connectionId);

            if (m_master == connectionId)
            {
                try
                {
                    m_runner.Testing = false;
                    m_runner.ContinueStepMeasurement();
                    m_runner.Name = null;
                    // The leaving client is still m_master at this point, so the control check in
                    // SetTxOn passes.
                    SetTxOn(connectionId, TransmitterID.Tx1, false);
                    SetTxOn(connectionId, TransmitterID.Tx2, false);
                }
                catch (Exception e)
                {
                    LogToInstrument($"[Instrument] RemoveClient - Unable to switch Tx off. Exception: {e}");
                }


                // Runs even when the switch-off threw, so another client can take control
                // afterwards.
                m_locked = false;
                m_master = null;
            }
        }

        /// <summary>
        /// Merges a mode measurement into every client's pending buffer under m_lock: an entry for
        /// the same mode is updated in place, otherwise the data is added. Example: two Time
        /// measurements arriving before a poll leave one Time entry, the second merged into the
        /// first by Update.
        /// </summary>
        private void OnMeasurement(object sender, MeasurementEventArgs e)
        {
            lock (m_lock)
            {
                foreach (Dictionary<ModeID, MeasurementData> data in m_measurements.Values)
                {
                    if (data.TryGetValue(e.ModeID, out MeasurementData pendingData))
                    {
                        pendingData.Update(e.Data);
                    }
                    else
                    {
                        data.Add(e.ModeID, e.Data);
                    }
                }
            }

            // Raised after the lock is released, so subscribers run without holding m_lock.
            Measurement?.Invoke(this, e);
        }

        #endregion Measurements

        #region Access Control

        /// <summary>
        /// Taking control switches both transmitters off first, using a null id so the check is
        /// skipped, then records the new master; asking again as the current master does nothing.
        /// While locked, any other client gets an exception. Releasing works only for the current
        /// master and also switches the transmitters off.
        /// </summary>
        public void SetMaster(string connectionId, bool master)
        {

            if (master)
            {
                if (m_master != connectionId)
                {
                    if (!m_locked)
                    {
                        // If either switch-off times out, the exception propagates and the master
                        // is not changed.
                        SetTxOn(null, TransmitterID.Tx1, false);
                        SetTxOn(null, TransmitterID.Tx2, false);
                        m_master = connectionId;
                        LogToInstrument($"[Instrument] Setting Master to {connectionId}");
                    }
                    else
                    {
                        throw new Exception("Control is locked to " + m_master);
                    }
                }
            }
            else
            {
                if (m_master == connectionId)
                {
                    SetTxOn(null, TransmitterID.Tx1, false);
                    SetTxOn(null, TransmitterID.Tx2, false);
                    m_master = null;
                }
            }
        }

        /// <summary>
        /// Only the master, or an internal caller passing null, can change the lock flag. A null
        /// caller can set it even while no master is recorded.
        /// </summary>
        public void SetLocked(string connectionId, bool locked)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_locked = locked;
        }

        public Mode Mode
        {
            get
            {
                return m_modes[m_mode];
            }
        }

        #endregion Access Control

        #region Spectrum Monitor

        /// <summary>
        /// Stores the flag in the state selected by Use. The hardware changes only while the
        /// spectrum monitor is active, on a separate STA thread so the caller returns at once:
        /// measurements pause, the transmitters are shut down for low-noise mode or powered and
        /// biased otherwise, then measurements resume. Exceptions there are only logged.
        /// </summary>
        public void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            BPIMState state = (Use == Use.Production) ? m_productionState : m_state;

            state.LowNoiseSpectrumMonitor = lowNoiseMode;

            if (m_mode == ModeID.SpectrumMonitor)
            {
                // The lambda reads m_mode when the thread runs, not when it is created.
                Thread powerThread = new Thread(() =>
                {

                    lock (m_powerLock)
                    {
                        try
                        {
                            if (lowNoiseMode)
                            {
                                m_modes[m_mode].PauseMeasurements();

                                ShutDownTransmitters();

                                m_modes[m_mode].ResumeMeasurements();
                            }
                            else
                            {
                                m_modes[m_mode].PauseMeasurements();

                                PowerAndBiasTransmitters();

                                m_modes[m_mode].ResumeMeasurements();
                            }
                        }
                        catch (Exception e)
                        {
                            LogToInstrument("[Instrument.SetLowNoiseSpectrumMode] Exception: {0}", e);
                        }
                    }
                });

                // The thread is not marked as a background thread, so it keeps the process alive
                // until the power change finishes.
                powerThread.SetApartmentState(ApartmentState.STA);
                powerThread.Start();
            }

        }

        #endregion Spectrum Monitor

        #region Processing


        /// <summary>
        /// Returns everything a client needs for one refresh. Its pending measurements and results
        /// are taken and replaced with empty dictionaries inside m_lock, so each buffered item is
        /// handed out once and anything arriving later waits for the next poll. The rest is read
        /// from the state chosen by Use, the active mode, the runner and, when the link is open,
        /// the transceiver.
        /// </summary>
        public PollData Poll(string connectionId)
        {
            BPIMState state = (Use == Use.Production) ? m_productionState : m_state;

            PollData result = new PollData();

            lock (m_lock) // lock to ensure that everything is consistent on the polling client
            {
                // Indexing throws KeyNotFoundException for a connection id that AddClient never
                // registered.
                result.Measurements = m_measurements[connectionId];
                // Swapping in a new dictionary instead of clearing hands the old one to the caller
                // intact; later measurements go into the new one.
                m_measurements[connectionId] = new Dictionary<ModeID, MeasurementData>();

                result.Results = m_testResults[connectionId];
                m_testResults[connectionId] = new Dictionary<int, Gardezo.BPIM.Production.Result>();
            }

            result.Products = state.Products;
            result.RxPorts = state.RxPorts;
            result.TxPorts = state.TxPorts;
            result.Master = m_master;
            result.Locked = m_locked;
            result.Paused = m_modes[m_mode].Paused;
            result.LowNoiseSpectrumMode = state.LowNoiseSpectrumMonitor;
            result.PeakHold = state.PeakHold;

            result.Use = Use;

            result.Mode = m_mode;
            result.Configured = m_modes[m_mode].ConfigurationStatus.Configured;

            result.SweepStep_kHz = state.SweepStep_kHz;
            result.TestPortCableLosses_dB = state.TestPortCableLosses_dB;

            result.Step = m_runner.Step;
            result.Testing = m_runner.Testing;

            // Setpoint frequency comes from the state, while live frequency, power and temperature
            // come from the transceiver. Power is rounded to two decimals, e.g. 43.2567 becomes
            // 43.26, and stays null when the transceiver reports none.
            if (m_bpim.Transceiver.IsOpen)
            {
                foreach (KeyValuePair<TransmitterID, PollData.TxData> item in result.Tx)
                {
                    PollData.TxData txData = item.Value;
                    BPIMState.TxState txState = state.Tx[item.Key];
                    Gardezo.BPIM.Transceiver.ITransmitter tx = m_bpim.Transceiver.Tx[item.Key];

                    txData.State = tx.State;
                    txData.Enabled = tx.Enabled;
                    txData.On = tx.On;
                    txData.PowerSetpoint_dBm = tx.PowerSetpoint_dBm;
                    txData.Power_dBm = (tx.Power_dBm != null) ? Math.Round((double)tx.Power_dBm, 2) : (double?)null;
                    txData.PowerOK = tx.PowerOK;
                    txData.FrequencySetPoint_kHz = txState.Frequency_kHz;
                    txData.Frequency_kHz = tx.Frequency_kHz;
                    txData.SweepRange_kHz = txState.SweepRange_kHz;
                    txData.Temperature_degC = tx.Temperature_degC;
                }
            }
            else
            {
                // With the link closed no hardware is read, and each transmitter entry is reported
                // idle, disabled, off and not OK.
                foreach (KeyValuePair<TransmitterID, PollData.TxData> item in result.Tx)
                {
                    PollData.TxData txData = item.Value;
                    txData.State = TxState.Idle;
                    txData.Enabled = false;
                    txData.On = false;
                    txData.PowerOK = false;
                }
            }

            result.Rx.SweepRange_kHz = state.Rx.SweepRange_kHz;
            result.Rx.SweepStep_kHz = state.Rx.SweepStep_kHz;

            result.Rtf = new PollData.RtfData();
            result.Rtf.Status = m_bpim.Transceiver.RangerStatus;
            // The RTF temperature is always reported as 0.0.
            result.Rtf.Temperature_degC = 0.0;
            result.Rtf.VelocityFactor = state.RTF.RTFVelocityFactor;
            result.Rtf.MaxDistance_m = state.RTF.RTFMaxDistance_m;


            result.Rtf.Products = state.RTF.RTFIMProducts;
            result.Rtf.FixedToneFreq_kHz = state.RTF.RTFFixedToneFrequency_kHz;
            result.Rtf.SweptFreqRange_kHz = state.RTF.RTFSweptFrequencyRange_kHz;
            result.Rtf.PerformRLSweep = state.RTF.RTFPerformRLSweep;
            result.Rtf.RLSweepRange_kHz = state.RTF.RTFRLFrequencyRange_kHz;

            // IQA instruments have no RTF mode, so idle, zero progress and not calibrated are
            // reported instead of casting a missing entry.
            if (m_modes.ContainsKey(ModeID.RTF))
            {
                result.Rtf.SweepState = ((RTFMode)m_modes[ModeID.RTF]).SweepState;
                result.Rtf.SweepProgress = m_modes[ModeID.RTF].SweepProgress;
                result.Rtf.Calibrated = ((RTFMode)m_modes[ModeID.RTF]).RTFCalibrated;
            }
            else
            {
                result.Rtf.SweepState = RTFSweepState.Idle;
                result.Rtf.SweepProgress = 0;
                result.Rtf.Calibrated = false;
            }

            return result;
        }

        /// <summary>
        /// Asks the BPIM to switch the transmitter, then polls the transceiver every 10 ms until it
        /// reports the new state, throwing TimeoutException after 501 checks, about 5 s. Turning
        /// one on restarts the one-shot timer for TxTimeout_s, e.g. 60 s becomes 60,000 ms; turning
        /// one off disarms it only when both are off, so the countdown continues while the other is
        /// still on.
        /// </summary>
        public void SetTxOn(string connectionId, TransmitterID id, bool on)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_bpim.SetTxOn(id, on);

            int t = 0;
            while (m_bpim.Transceiver.Tx[id].On != on)
            {
                Thread.Sleep(10);
                t++;
                if (t > 500)
                {
                    throw new TimeoutException(string.Format("Failed to switch transmitter {0} within 5 seconds", id));
                }
            }

            if (on)
            {
                // A period of -1 makes the timer fire once, and each switch-on restarts the
                // countdown from the full timeout.
                m_txOntimer.Change(m_bpimServer.SystemConfiguration.TxTimeout_s * 1000, -1);
            }
            else
            {
                if (!m_bpim.Transceiver.Tx[TransmitterID.Tx1].On && !m_bpim.Transceiver.Tx[TransmitterID.Tx2].On)
                {
                    m_txOntimer.Change(Timeout.Infinite, -1);
                }
            }

        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. It posts a message notification with a null
        /// id, which bypasses the master check, then switches both transmitters off. A failure is
        /// only logged; an exception escaping a Timer callback would be unhandled and end the
        /// process.
        /// </summary>
        public void TxOnTimeout(object state)
        {
            AddNotification(null, new Notification(NotificationType.Message, "Tx On Time out", "The transmitters have been switched off",
                $"The transmitters have been left on for longer than {TxTimeout_s}s and will now be turned off to prevent potential damage"));

            try
            {
                LogToInstrument("Tx Timer has timed out. Switching off RF");
                SetTxOn(null, TransmitterID.Tx1, false);
                SetTxOn(null, TransmitterID.Tx2, false);
            }
            catch (Exception e)
            {
                LogToInstrument($"[Instrument] TxOnTimeout. Unable to switch off transmitters. {e}");
            }

        }

        #endregion Processing

        #region User Control

        /// <summary>
        /// Takes a fresh snapshot from every mode, active or not, and leaves the client buffers
        /// used by Poll untouched; the result is the same for every caller.
        /// </summary>
        public Dictionary<ModeID, MeasurementData> GetMeasurements(string connectionId)
        {
            Dictionary<ModeID, MeasurementData> measurements = new Dictionary<ModeID, MeasurementData>();

            foreach (KeyValuePair<ModeID, Mode> item in m_modes)
            {
                measurements.Add(item.Key, item.Value.GetData());
            }

            return measurements;
        }

        /// <summary>
        /// Reset, ResetPeaks and Trigger are master-gated and act only on the active mode.
        /// </summary>
        public void Reset(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_modes[m_mode].Reset();
        }

        public void ResetPeaks(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            LogToInstrument("[Instrument] Measurement Peaks Reset");
            m_modes[m_mode].ResetPeaks();
        }

        public void Trigger(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_modes[m_mode].Trigger();
        }

        /// <summary>
        /// Reloads the default state file into the state selected by Use, with the active mode
        /// deactivated around the import and activated again afterwards against the reloaded
        /// values. m_mode is not reread from the reloaded state. Only the working state is saved to
        /// its file.
        /// </summary>
        public void ResetState(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            LogToInstrument($"[Instrument] Reset State. Use: {Use}");

            m_modes[m_mode].Deactivate();

            // A production reset reloads m_productionState only; the working state is untouched.
            if (Use == Use.Production)
            {
                m_productionState.Import(m_defaultState);
            }
            else
            {
                m_state.Import(m_defaultState);
            }

            m_modes[m_mode].Activate();

            if (Use != Use.Production)
            {
                m_state.Save();
            }
        }

        public ModeID GetMode(string connectionId)
        {
            return m_mode;
        }

        /// <summary>
        /// Switching deactivates the old mode before activating the new one, all under m_lock, the
        /// lock OnMeasurement and Poll's buffer swap also take. Reselecting the current mode does
        /// nothing. The choice is stored in the working state only outside Production, so a
        /// production session leaves the saved mode as it was.
        /// </summary>
        public void SetMode(string connectionId, ModeID mode)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            lock (m_lock) // lock because mode needs to be consistent with measurements and configuration
            {
                LogToInstrument($"[Instrument] Set Mode: {m_mode} -> {mode}");
                if (m_mode != mode)
                {
                    m_modes[m_mode].Deactivate();
                    m_mode = mode;
                    m_modes[m_mode].Activate();

                    if (Use != Use.Production)
                    {
                        m_state.Mode = m_mode;
                    }
                }
            }
        }

        /// <summary>
        /// Logs first, then checks control. When the configuration asks for Engineering use, the
        /// saved working mode is reselected and measurements are resumed before the active mode
        /// applies the configuration. A failed configuration adds an error notification only when
        /// the instrument's current Use is Engineering; the result is returned in both cases.
        /// </summary>
        public ModeConfigurationResult Configure(string connectionId, ModeConfiguration m)
        {
            LogToInstrument("[Instrument] Configure Mode - {0}", m);

            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            // m.Use is nullable; without a value the mode and pause state are left as they are.
            if (m.Use != null && (Use)m.Use == Use.Engineering)
            {
                SetMode(connectionId, m_state.Mode);
                SetPaused(connectionId, false);
            }

            ModeConfigurationResult result = m_modes[m_mode].Configure(m);

            if (Use == Use.Engineering && !result.Configured)
            {
                NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", result.ConfigurationErrorMessage));

                LogToInstrument($"[Instrument] Invalid Configuration - {result.ConfigurationErrorMessage}");
            }

            return result;
        }

        /// <summary>
        /// Reads the working state's products, whatever the current Use.
        /// </summary>
        public List<Product> GetProducts(string connectionId)
        {
            return State.Products;
        }

        public void ExportPlotData(string connectionId, string pimUnits)
        {
            m_modes[m_mode].ExportPlotData(pimUnits);
        }

        public bool CalibrateDTP(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            return m_modes[m_mode].StartDTPCalibration();

        }

        /// <summary>
        /// Outside RTF, cancelling means switching both transmitters off; in RTF the mode's
        /// StopSweeping handles the stop instead.
        /// </summary>
        public void CancelRTFSweep(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            if (m_mode != ModeID.RTF)
            {
                SetTxOn(connectionId, TransmitterID.Tx1, false);
                SetTxOn(connectionId, TransmitterID.Tx2, false);
            }
            else
            {
                ((RTFMode)m_modes[m_mode]).StopSweeping();
            }
        }

        /// <summary>
        /// Pauses or resumes measurement in the active mode only; the instrument status does not
        /// change.
        /// </summary>
        public void SetPaused(string connectionId, bool paused)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            if (paused)
            {
                LogToInstrument("[Instrument] Pausing Mode - {0}", m_mode);
                m_modes[m_mode].PauseMeasurements();
            }
            else
            {
                LogToInstrument("[Instrument] Resuming Mode - {0}", m_mode);
                m_modes[m_mode].ResumeMeasurements();
            }
        }

        /// <summary>
        /// Builds a new configuration on each call; includeBands is passed through, whereas the
        /// InstrumentConfiguration property always passes true.
        /// </summary>
        public InstrumentConfiguration GetConfiguration(string connectionId, bool includeBands)
        {
            return new InstrumentConfiguration(m_instrumentName, m_bpim, includeBands);
        }

        public List<Notification> GetNotifications(string connectionId)
        {
            return m_notificationManager.Notifications;
        }

        /// <summary>
        /// Adding, removing and clearing notifications are master-gated, while GetNotifications is
        /// open to every client.
        /// </summary>
        public void AddNotification(string connectionId, Notification n)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_notificationManager.AddNotification(n);
        }

        public void RemoveNotification(string connectionId, int id)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_notificationManager.RemoveNotification(id);
        }

        public void ClearNotifications(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_notificationManager.ClearNotifications();
        }


        #endregion User Control

        #region Production

        /// <summary>
        /// Open to any client without a control check; it copies the runner's current test name,
        /// test and results into a new object.
        /// </summary>
        public Production.ProductionState GetProductionState(string connectionId)
        {
            Production.ProductionState result = new Production.ProductionState();

            result.Name = m_runner.Name;
            result.Test = m_runner.Test;
            result.Results = m_runner.Results;

            return result;
        }

        /// <summary>
        /// The production calls below are master-gated forwards to the runner; they do not look at
        /// Use.
        /// </summary>
        public void NewTest(string connectionId, string name, string duplicate)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.NewTest(name, duplicate);
        }

        public void DeleteTest(string connectionId, string name)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.DeleteTest(name);
        }

        /// <summary>
        /// Selecting a test sets the runner's Name directly; RemoveClient sets it back to null when
        /// the master leaves.
        /// </summary>
        public void SelectTest(string connectionId, string test)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.Name = test;
        }

        public void SetTestMetadata(string connectionId, Production.Metadata m)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.SetTestMetadata(m);
        }

        public void NewStep(string connectionId, int position, Production.StepConfiguration c)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.NewStep(position, c);
        }

        public void DeleteStep(string connectionId, int id)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.DeleteStep(id);
        }

        public void MoveStep(string connectionId, int id, int position)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.MoveStep(id, position);
        }

        public void ConfigureStep(string connectionId, int id, Production.StepConfiguration c)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            m_runner.ConfigureStep(id, c);
        }

        /// <summary>
        /// RemoveClient also sets this flag to false when the master disconnects.
        /// </summary>
        public void SetTesting(string connectionId, bool enabled)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }

            LogToInstrument("[Instrument] Production Mode SetTesting - {0}", enabled);
            m_runner.Testing = enabled;
        }

        public void NextTestStep(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.NextStep();
        }

        public void ContinueStepMeasurement(string connectionId)
        {
            if (connectionId != null && connectionId != m_master)
            {
                throw new Exception(CONTROL_ERROR);
            }
            m_runner.ContinueStepMeasurement();
        }

        #endregion Production


        /// <summary>
        /// Not gated, and takes the mode explicitly so a configuration can be checked for a mode
        /// that is not active. A ModeID with no entry in m_modes, such as RTF on an IQA, throws
        /// KeyNotFoundException.
        /// </summary>
        public ModeConfigurationResult ValidateConfiguration(ModeID mode, ModeConfiguration m)
        {
            return m_modes[mode].ValidateConfiguration(m);
        }

        /// <summary>
        /// A non-master caller returns silently instead of getting CONTROL_ERROR. The work runs on
        /// a separate STA thread, and failures there become an error notification and a log entry.
        /// </summary>
        public void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename)
        {
            if (connectionId != null && connectionId != m_master)
            {
                return;
            }

            LogToInstrument("[Instrument] Printing Test Report");

            ManualResetEvent reportFinished = new ManualResetEvent(false);

            Thread reportThread = new Thread(() =>
                {
                    try
                    {
                    }
                    catch (Exception e)
                    {
                        m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Report generation failed", e.Message, ""));
                        LogToInstrument("[Instrument] Printing Test Report failed: {0}", e);
                    }
                    finally
                    {
                        reportFinished.Set();
                    }
                });

            reportThread.SetApartmentState(ApartmentState.STA);
            reportThread.Start();
            // Blocks the calling thread until the report thread's finally block signals, so the
            // method returns only after that thread is done, whether it succeeded or failed.
            reportFinished.WaitOne();

        }


        #region Helpers

        /// <summary>
        /// Copies each runner result into every client's pending results under m_lock, keyed by
        /// result id, so a newer result for the same id replaces one not yet polled. Clients added
        /// later do not receive earlier results.
        /// </summary>
        void OnTestResult(object sender, Production.ResultEventArgs e)
        {
            lock (m_lock)
            {
                foreach (var clientResults in m_testResults.Values)
                {
                    clientResults[e.Id] = e.Result;
                }
            }
        }

        #endregion Helpers
    }
}
