/*
 * Wraps one physical PIM instrument for a server that several clients share. Most public members
 * hop onto a private AsyncContextThread first, and those that change the instrument usually check
 * that the calling connection holds control. From there they drive the transceiver, the current
 * measurement mode or the production runner. The lifecycle runs Start (open the transceiver,
 * repair frequencies and power setpoints, reach Paused), then Resume (bias the transmitters,
 * activate the mode, reach Running), then Pause and Stop. Each client registered with AddClient
 * gets private buffers that OnMeasurement and OnRunnerResultChanged fill and Poll drains, and the
 * first client becomes master. Hardware alarms, exceptions and a one-shot on-time timer can force
 * the tones off, while AISG, PimPal and calibration calls are passed through to the transceiver or
 * the PimPal mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Gardezo.AisgLibrary;
using Gardezo.AceDriver;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.BpimCore;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Nito.AsyncEx;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Range=Gardezo.Platform.Range;
using Timer = System.Threading.Timer;
using Gardezo.NimbusCommon.Models;
using Notification = Gardezo.BpimCommon.Notification;
using NotificationType = Gardezo.BpimCommon.NotificationType;
using Product = Gardezo.Platform.Pim.Product;
using Sweep = Gardezo.PimPalClient.Sweep;
using SweepProgressEventArgs = Gardezo.PimPalClient.SweepProgressEventArgs;
using System.Threading;
using static Gardezo.BpimCommon.SystemConfiguration;

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// Owns one instrument (a Bpim transceiver plus, for BPIM, a front end) and runs every hardware
    /// call on its own AsyncContextThread. Public members check InvokeRequired and re-enter on that
    /// thread, so the m_ fields are meant to be touched only there, apart from the two
    /// lock-protected per-client dictionaries.
    /// </summary>
    public class Instrument : IDisposable
    {
        /// <summary>
        /// Thrown by every guarded operation when the caller is not the master. HasControl treats a
        /// null connection id as internal and always lets it through.
        /// </summary>
        private const string CONTROL_ERROR = "Non-controlling client cannot perform this operation";
        /// <summary>
        /// The id names the saved state file "&lt;id&gt;.xml", the production folder
        /// "&lt;id&gt;-&lt;model&gt;" and the per-instrument reports folder. It must therefore stay
        /// unique and stable between runs, or another instrument's settings and tests would be
        /// picked up.
        /// </summary>
        private readonly int m_id;
        /// <summary>
        /// Not readonly because RenameInstrument replaces it. It appears in log and notification
        /// text and is passed to every regeneration of the instrument configuration, but no file or
        /// folder name depends on it.
        /// </summary>
        private string m_instrumentName;
        /// <summary>
        /// All hardware and state work is queued on this thread. InvokeRequired compares the
        /// current AsyncContext with this thread's context, and both Dispose and the finalizer end
        /// the thread.
        /// </summary>
        private readonly AsyncContextThread m_thread;
        private readonly Bpim m_bpim;
        /// <summary>
        /// Supplies the software version and app data path at construction, plus the system
        /// configuration that several properties read at call time (low-noise standby, Tx timeout,
        /// reports folder, logging). It also performs the iQA calibration upload.
        /// </summary>
        private readonly BpimServer m_bpimServer;
        private readonly ILevelledLogger m_serverLogger;
        /// <summary>
        /// Taken from the transceiver and possibly null, which is why every use goes through ?.
        /// instead of a direct call. The server logger carries the messages meant for the whole
        /// server, such as start failures and connection loss.
        /// </summary>
        private readonly ILevelledLogger m_instrumentLogger;
        private readonly string m_appDataPath;
        private readonly string m_productionDataPath;
        /// <summary>
        /// Folder "&lt;appdata&gt;/Features", searched by IsMultiIbaProductionModeSupported for the
        /// signed licence files named after the serial number.
        /// </summary>
        private readonly string m_signedFeaturesPath;
        /// <summary>
        /// Kept after construction so ResetState can re-import the same defaults that seeded both
        /// states here. The path is relative, so it resolves against the process working directory.
        /// </summary>
        private readonly string m_defaultState;
        private readonly string m_softwareVersion;
        /// <summary>
        /// Machine (engineering) settings, opened from the per-id saved file and written back only
        /// by ResetState under engineering use. Start also reads its frequencies, power setpoints,
        /// mode and remembered production test name.
        /// </summary>
        private readonly BpimState m_state;
        /// <summary>
        /// Used by Resume, Poll, SetLowNoiseSpectrumMode and ResetState whenever Use is not
        /// Engineering. It is never opened from a saved file here, so it holds the defaults plus
        /// any option adjustments and later edits.
        /// </summary>
        private readonly BpimState m_productionState;
        /// <summary>
        /// Key into m_modes for every mode operation. It is loaded from m_state.Mode in Start and
        /// changed by SetMode, by Configure through SetMode, and by the RTF fallback in Resume.
        /// </summary>
        private ModeId m_mode;
        /// <summary>
        /// Moves to Paused in Start and to Running in Resume. Pause, Stop, a transceiver close and
        /// failed deactivations move it back, and Resume re-runs Start whenever it reads Stopped.
        /// </summary>
        private InstrumentStatus m_status;

        private readonly InstrumentType m_instrumentType;
        /// <summary>
        /// Its keys define the modes this instrument supports. SetMode rejects any other id, and
        /// Poll checks for the Rtf key before casting to RtfMode.
        /// </summary>
        private readonly Dictionary<ModeId, MeasurementModes.Mode> m_modes;
        /// <summary>
        /// Maps connection id to that client's measurements waiting to be collected. The keys of
        /// this dictionary are also the list of clients (Clients, ClientsCount).
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<ModeId, MeasurementData>> m_measurements;
        /// <summary>
        /// Guards the inner per-client dictionaries, which are plain Dictionary objects. The outer
        /// ConcurrentDictionary only covers adding and removing whole clients, not edits inside one
        /// client's buffer.
        /// </summary>
        private readonly object m_measurementLock = new object();
        /// <summary>
        /// Maps connection id to that client's step results waiting to be collected, indexed by
        /// step id. Clients are added and removed together with m_measurements.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<int, StepResult>> m_testResults;
        /// <summary>
        /// Same role as m_measurementLock, for the step-result buffers shared by
        /// OnRunnerResultChanged and Poll.
        /// </summary>
        private readonly object m_testResultLock = new object();
        private readonly NotificationManager m_notificationManager;
        /// <summary>
        /// Maps alarm name to the notification raised for it, so OnTransceiverAlarmRemoved can take
        /// down exactly that notification. Alarms that never got a notification have no entry.
        /// </summary>
        private readonly Dictionary<string, Notification> m_alarmNotifications;
        /// <summary>
        /// Active alarm definitions, kept in step with the transceiver's add and remove events, at
        /// most one per name.
        /// </summary>
        private readonly List<AlarmDefinition> m_alarmDefinitions;
        /// <summary>
        /// Production test runner, built with this Instrument and the production folder path. Its
        /// ResultChanged event feeds the per-client result buffers.
        /// </summary>
        private readonly Production.Runner m_runner;
        /// <summary>
        /// Connection id of the client in control, or null when no client has control.
        /// </summary>
        private string m_master;
        /// <summary>
        /// When true, SetMaster refuses to hand control to another client. It is cleared whenever
        /// the master leaves or the last client is removed.
        /// </summary>
        private bool m_locked;
        /// <summary>
        /// Set by the interlock-door alarm and cleared when that alarm is removed. SetTxOn aborts
        /// switching while it is set.
        /// </summary>
        private bool m_interlockDoorOpen;
        /// <summary>
        /// One-shot safety timer. It is re-armed each time a tone is switched on and disarmed only
        /// when both transmitters are off.
        /// </summary>
        private readonly Timer m_txOntimer;
        /// <summary>
        /// Replaced by RenameInstrument and OnLinkedRangerChanged with a newly generated object.
        /// Start and Resume read the power ranges of its first band.
        /// </summary>
        private InstrumentConfiguration m_instrumentConfiguration;
        /// <summary>
        /// Changed only through SetGroupMode, which acts only when the new value differs from this
        /// one.
        /// </summary>
        private InstrumentGroupMode m_groupMode;
        /// <summary>
        /// Starts as an empty instance. IsMultiIbaProductionModeSupported reads licence files into
        /// it and uses its serial number as the cache key.
        /// </summary>
        private SignedFeature m_multiIbaProductionModeFeature = new SignedFeature();
        
        /// <summary>
        /// Wires up state, modes, production runner and hardware events. State-file and folder
        /// failures are logged, not thrown, so an instrument is still created with default state.
        /// </summary>
        public Instrument(int id, string instrumentName, Bpim bpim, BpimServer bpimServer, Ace ace, ILevelledLogger serverLogger,
            InstrumentType instrumentType)
        {
            m_id = id;
            m_instrumentName = instrumentName;
            // The thread exists before any handler is attached below, so InvokeRequired and
            // RunOnInstrumentThread work as soon as events can arrive.
            m_thread = new AsyncContextThread();
            m_bpim = bpim;
            m_bpimServer = bpimServer;
            // Logging is switched on before the logger reference is taken two lines down. Start
            // and Resume switch it on again, and Stop and Dispose switch it off.
            m_bpim.Transceiver.LogEnabled = true;
            m_serverLogger = serverLogger;
            m_instrumentLogger = m_bpim.Transceiver.Logger;
            m_instrumentType = instrumentType;
            m_softwareVersion = bpimServer.SoftwareVersion;
            m_appDataPath = bpimServer.AppDataPath;
            // e.g. app data "<data>" gives "<data>/Features".
            m_signedFeaturesPath = Path.Combine(m_appDataPath, "Features");
            m_notificationManager = new NotificationManager(m_serverLogger);
            m_alarmNotifications = new Dictionary<string, Notification>();
            m_alarmDefinitions = new List<AlarmDefinition>();
                

            //instrument configuration
            m_instrumentConfiguration = InstrumentConfigurationManager.GenerateInstrumentConfiguration(m_instrumentName, instrumentType, bpim, true);

            // These three values and the custom option name the default state file. The front-end
            // configuration is read here for every instrument type, not only BPIM.
            var modelId = m_bpim.FrontEnd.Configuration.ModelID;
            var model = m_bpim.FrontEnd.Configuration.Model;
            var buildStandard = m_bpim.FrontEnd.Configuration.BuildStandard;
            // A non-zero custom option adds a suffix, so option 3 gives "_3".
            var customOption = m_bpim.FrontEnd.CustomOption > 0 ? $"_{m_bpim.FrontEnd.CustomOption}" : "";
            
            // Tries the most specific default state file first, e.g. model id 7 gives
            // "007-<model>-<build>_3.xml". It falls back to the name without the build standard.
            m_defaultState = Path.Combine("Configuration", "State", $"{modelId:000}-{model}-{buildStandard}{customOption}.xml");
            // Only the build-specific name is tested. The shorter name is used without its own
            // existence check.
            if (!File.Exists(m_defaultState))
            {
                m_defaultState = Path.Combine("Configuration", "State", $"{modelId:000}-{model}{customOption}.xml");
            }
            m_instrumentLogger?.LogInfo($"Creating Instrument {m_instrumentName} ({m_id}). " +
                                        $"Transceiver: " +
                                        $"Model {m_bpim.Transceiver.Configuration.Model}, " +
                                        $"Build {m_bpim.Transceiver.Configuration.BuildStandard} FrontEnd: " +
                                        $"Model {m_bpim.FrontEnd.Configuration.Model}, " +
                                        $"Build {m_bpim.FrontEnd.Configuration.BuildStandard}");
            m_instrumentLogger?.LogInfo("Loading default State File: "+ m_defaultState);
            // The machine state and the production state both start from the same default file.
            // Only m_state is then overlaid with the per-instrument saved file.
            m_state = new BpimState(m_defaultState);
            // Two separate BpimState objects are constructed from the file, so edits to one never
            // show in the other.
            m_productionState = new BpimState(m_defaultState);

           
            
           
            // PimPal mode is created once and shared by both mode tables. Its events are re-raised
            // with this Instrument as the sender.
            var pimPalMode = new MeasurementModes.PimPalMode(this, ace);
            // These subscriptions are made once, here. Because the same PimPalMode instance sits
            // in whichever table is built, each PimPal event is forwarded exactly once.
            pimPalMode.PimPalSweepProgress += (_, e) => PimPalSweepProgress?.Invoke(this, e);
            pimPalMode.PimPalSweepResult += (_, e) => PimPalSweepResult?.Invoke(this, e);
            pimPalMode.PimPalStepProgress += (_, e) => PimPalStepProgress?.Invoke(this, e);
            pimPalMode.PimPalStepsUpdated += (_, e) => PimPalStepsUpdated?.Invoke(this, e);
            pimPalMode.PimPalCalibrationStateChanged += (_, e) => PimPalCalibrationStateChanged?.Invoke(this, e);

            // These front-end option adjustments run before the saved state is opened, so they
            // apply to the defaults. SetDualPort runs again after Open, because the loaded file
            // replaces the port cable losses.
            if (InstrumentType == InstrumentType.Bpim)
            {
                // Option B widens both transmitters to the full band through SetFullBand.
                // ResetState repeats the same check after re-importing defaults.
                if (m_bpim.FrontEnd.OptionB)
                {
                    SetFullBand();
                }

                // Options D and F each mean a second test port, handled by SetDualPort. Either
                // option alone is enough.
                if (m_bpim.FrontEnd.OptionD || m_bpim.FrontEnd.OptionF)
                {
                    SetDualPort();
                }

                m_modes = new Dictionary<ModeId, MeasurementModes.Mode>
                {
                    {ModeId.Time, new MeasurementModes.TimeMode(this)},
                    {ModeId.Pim, new MeasurementModes.PimMode(this)},
                    {ModeId.SpectrumMonitor, new MeasurementModes.SpectrumMonitorMode(this)},
                    {ModeId.PimPal, pimPalMode}
                };

                
            }
            else
            {
                
                // Only non-BPIM instruments get RTF mode, so code that looks up ModeId.Rtf must
                // check ContainsKey first.
                m_modes = new Dictionary<ModeId, MeasurementModes.Mode>
                {
                    {ModeId.Time, new MeasurementModes.TimeMode(this)},
                    {ModeId.Pim, new MeasurementModes.PimMode(this)},
                    {ModeId.SpectrumMonitor, new MeasurementModes.SpectrumMonitorMode(this)},
                    {ModeId.Rtf, new MeasurementModes.RtfMode(this)},
                    {ModeId.PimPal, pimPalMode}
                };
            }
            // ReSharper disable EmptyGeneralCatchClause
            try
            {
                // CreateDirectory does nothing when the folder exists, so repeating it on every
                // construction is harmless.
                Directory.CreateDirectory(Path.Combine(m_appDataPath, "State"));
                // The saved state is keyed by instrument id, so two instruments with the same
                // model still keep separate settings.
                m_state.Open(Path.Combine(m_appDataPath, "State", $"{m_id}.xml"));

               
                if (m_bpim.FrontEnd.OptionD || m_bpim.FrontEnd.OptionF)
                {
                    SetDualPort();
                }
            }
            catch (Exception e)
            {
                // If Open throws, m_state keeps the default-file values with the option
                // adjustments above, and the second SetDualPort call is skipped. Construction
                // still continues.
                m_instrumentLogger?.LogError("Failed to open state.", e);
            }
            // ReSharper restore EmptyGeneralCatchClause

            m_measurements = new ConcurrentDictionary<string, Dictionary<ModeId, MeasurementData>>();
            // Both per-client maps start empty. AddClient fills them, RemoveClient empties them,
            // and OnMeasurement, OnRunnerResultChanged and Poll work on whatever clients are
            // present.
            m_testResults = new ConcurrentDictionary<string, Dictionary<int, StepResult>>();

            // The production folder is keyed by id and model. When it is first created, tests are
            // copied from the matching " B" folder if one exists. Files that already exist or fail
            // to copy are logged and skipped.
            m_productionDataPath = Path.Combine(m_appDataPath, "Production", $"{m_id}-{Model}");
            // The copy runs only when the folder is missing, so an existing production folder and
            // its tests are never touched here.
            if (!Directory.Exists(m_productionDataPath))
            {
                try
                {
                 
                    Directory.CreateDirectory(m_productionDataPath);
                    string newTestsFolder = Path.Combine(m_productionDataPath, "Tests");
                    Directory.CreateDirectory(newTestsFolder);
                    
                    //copy old tests
                    var oldProductionDataPath = m_productionDataPath + " B";
                    // e.g. "<data>/Production/3-M B/Tests" is the source for
                    // "<data>/Production/3-M/Tests".
                    var oldTestsFolder = Path.Combine(oldProductionDataPath, "Tests");
                    if (Directory.Exists(oldTestsFolder))
                    {
                        // Only top-level *.xml files are copied. Subfolders and other file types
                        // are ignored.
                        foreach (var test in Directory.GetFiles(oldTestsFolder, "*.xml"))
                        {
                            try
                            {
                                // File.Copy without overwrite throws if the target already exists.
                                // The inner catch logs that and moves on to the next file, so one
                                // bad file does not stop the rest.
                                File.Copy(test, Path.Combine(newTestsFolder, Path.GetFileName(test)));
                                m_instrumentLogger?.LogDebug("Copying Test " + test + " to new Production folder. " + newTestsFolder);
                            }
                            catch (Exception e)
                            {
                                m_instrumentLogger?.LogError("Failed to copy " + test + " to new Production folder.", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure creating the folders is logged to both logs. The runner below is
                    // still created with the same path.
                    m_serverLogger?.LogError("Failed to create Production Test folder.", e);
                    m_instrumentLogger?.LogError("Failed to create Production Test folder.", e);
                }
            }
            // The runner is built after the folder work, so the folders exist by the time it gets
            // the path, unless creating them failed.
            m_runner = new Production.Runner(this, m_productionDataPath);
            // Each result change is copied to every connected client by OnRunnerResultChanged.
            m_runner.ResultChanged += OnRunnerResultChanged;

            

            //Transceiver events
            m_bpim.Transceiver.AlarmAdded   += OnTransceiverAlarmAdded;
            // These handlers can be raised from transceiver threads. The alarm and close handlers
            // re-enter on the instrument thread themselves, while the exception and linked-ranger
            // handlers do not.
            m_bpim.Transceiver.AlarmRemoved += OnTransceiverAlarmRemoved;
            m_bpim.Transceiver.Exception    += OnTransceiverException;
            m_bpim.Transceiver.Closed       += OnTransceiverClosed;
            m_bpim.Transceiver.LinkedRangerChanged += OnLinkedRangerChanged;

            //Iba Transceiver events
            var iba = m_bpim.Transceiver as IbaTransceiver;
            // Only an IbaTransceiver raises AISG events. For any other transceiver, the AISG
            // events of this class are never raised.
            if (iba != null)
            {
                iba.AISGModemConnected            += OnAisgModemConnected;
                iba.AISGModemDisconnected         += OnAisgModemDisconnected;
                iba.AISGNodeDiscovered            += OnAisgNodeDiscovered;
                iba.AISGNodeConnectTimeout        += OnAisgNodeConnectTimeout;
                iba.AISGNodeTimeout               += OnAisgNodeTimeout;
                iba.AISGNodeConnected             += OnAisgNodeConnected;
                iba.AISGNodeDisconnected          += OnAisgNodeDisconnected;
                iba.AISGModemPowerStateChanged    += OnAisgModemPowerStateChanged;
                iba.AISGModemOverCurrentStateChanged += OnAisgModemOverCurrentStateChanged;
                iba.AISGScanStarted               += OnAisgScanStarted;
                iba.AISGScanComplete              += OnAisgScanComplete;
            }

            // The timer is created disarmed. SetTxOn arms it with Change.
            m_txOntimer = new Timer(TxOnTimeout);
        }

       

        /// <summary>
        /// Releases any production step waiting for the user, stops the hardware, then ends the
        /// instrument thread. The finalizer only disposes the thread.
        /// </summary>
        public void Dispose()
        {
            // The null id passes HasControl, so this always reaches the runner. It runs on the
            // caller's thread, as do the two transceiver calls that follow.
            ContinueStepMeasurement(null);
            // The transceiver is stopped directly, without Stop, so m_status, the mode
            // subscription and the timer are left as they were.
            m_bpim.Transceiver.Stop();
            m_bpim.Transceiver.LogEnabled = false;
            // The thread is ended last, after the hardware work above.
            m_thread?.Dispose();
        }

        ~Instrument()
        {
            m_thread?.Dispose();
        }


        /// <summary>
        /// Comes from the Bpim object. Combined with the id, it names the production and reports
        /// folders.
        /// </summary>
        public string Model => Bpim.Model;

        public string SerialNumber
        {
            get
            {
                // BPIM reports "frontEnd,transceiver". Other types report the transceiver serial
                // alone. The license file names and the runner step lookup depend on this exact
                // string.
                return InstrumentType != InstrumentType.Bpim ? Bpim.Transceiver.SerialNumber : Bpim.FrontEnd.SerialNumber + "," + Bpim.Transceiver.SerialNumber;
            }
        }

        public string Name => m_instrumentName;

        /// <summary>
        /// True whenever the caller is not running inside this instrument's AsyncContext.
        /// </summary>
        public bool InvokeRequired => !ReferenceEquals(AsyncContext.Current, m_thread.Context);

        /// <summary>
        /// Blocks the caller until the action has finished on the instrument thread. Calling it
        /// from that thread would deadlock, which is why callers test InvokeRequired first.
        /// </summary>
        public void RunOnInstrumentThread(Action action)
        {
            // GetAwaiter().GetResult() rethrows the original exception instead of an
            // AggregateException. Callers therefore catch the same exception types they would see
            // on the instrument thread.
            m_thread.Factory.StartNew(action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// When passed an async lambda, StartNew yields the inner Task. GetResult returns that
        /// Task, and callers await it, so the rest of the async work continues on the instrument
        /// thread.
        /// </summary>
        public T RunOnInstrumentThread<T>(Func<T> function)
        {
            return m_thread.Factory.StartNew(function).GetAwaiter().GetResult();
        }

        /// <summary>
        /// These five PimPal events are raised from the handlers attached to the shared PimPal mode
        /// in the constructor.
        /// </summary>
        public event EventHandler<SweepProgressEventArgs> PimPalSweepProgress;
        public event EventHandler<SweepResultEventArgs> PimPalSweepResult;
        public event EventHandler<StepProgressEventArgs> PimPalStepProgress;
        public event EventHandler<StepsUpdatedEventArgs> PimPalStepsUpdated;
        public event EventHandler<EventArgs<CalibrationState>> PimPalCalibrationStateChanged;
        /// <summary>
        /// Raised at the end of SetCalibrationInfo. It carries the calibration event id that was
        /// passed in.
        /// </summary>
        public event EventHandler<EventArgs<int>> CalibrationInfoUpdated;
        /// <summary>
        /// The AISG events below are forwarded unchanged from the IbaTransceiver handlers, on
        /// whatever thread raised them. No thread hop happens on the way.
        /// </summary>
        public event AisgDeviceDelegate AisgModemConnected;
        public event AisgDeviceDelegate AisgModemDisconnected;
        public event AisgNodeDelegate AisgNodeDiscovered;
        public event AisgNodeDelegate AisgNodeConnectTimeout;
        public event AisgNodeDelegate AisgNodeTimeout;
        public event AisgNodeDelegate AisgNodeConnected;
        public event AisgNodeDelegate AisgNodeDisconnected;
        public event AisgScanDelegate AisgScanStarted;
        public event AisgScanDelegate AisgScanComplete;
        public event AisgModemDelegate AisgModemPowerStateChanged;
        public event ModemOverCurrentDelegate AisgModemOverCurrentStateChanged;

        private void OnAisgModemConnected(string id) { AisgModemConnected?.Invoke(id); }
        private void OnAisgModemDisconnected(string id) { AisgModemDisconnected?.Invoke(id); }
        private void OnAisgModemPowerStateChanged() { AisgModemPowerStateChanged?.Invoke(); }
        private void OnAisgModemOverCurrentStateChanged(bool overCurrent) { AisgModemOverCurrentStateChanged?.Invoke(overCurrent); }

        private void OnAisgNodeDiscovered(string id) { AisgNodeDiscovered?.Invoke(id); }

        /// <summary>
        /// The event is raised first, then the user gets an error notification. e.g. id "N1" gives
        /// "Failed to connect to N1. The connection attempt timed out".
        /// </summary>
        private void OnAisgNodeConnectTimeout(string id)
        {
            AisgNodeConnectTimeout?.Invoke(id);
            m_notificationManager.AddNotification( 
                    new Notification(NotificationType.Error,
                        "AISG Connection failed", 
                        "Failed to connect to "+id+". The connection attempt timed out","")
                    );
        }

        /// <summary>
        /// Same pattern for a node that stops answering after it connected, titled "AISG Connection
        /// lost".
        /// </summary>
        private void OnAisgNodeTimeout(string id)
        {
            AisgNodeTimeout?.Invoke(id);
            m_notificationManager.AddNotification( 
                    new Notification(NotificationType.Error,
                        "AISG Connection lost", 
                        "The connection to "+id+" has been lost. Communications timed out","")
                    );
        }

        private void OnAisgNodeConnected(string id) { AisgNodeConnected?.Invoke(id); }
        private void OnAisgNodeDisconnected(string id) { AisgNodeDisconnected?.Invoke(id); }
        private void OnAisgScanStarted(DateTime dt) { AisgScanStarted?.Invoke(dt); }
        private void OnAisgScanComplete(DateTime dt) { AisgScanComplete?.Invoke(dt); }

        /// <summary>
        /// async void handler. Exceptions after the first await are not observed by the caller, so
        /// each step is wrapped.
        /// </summary>
        private async void OnTransceiverClosed(object sender, EventArgs<ClosedInfo> e)
        {
            // The lambda returns nothing, so the Action overload is used. With an async void
            // method, that blocks the caller only until the handler reaches its first incomplete
            // await, and the rest continues on the instrument thread.
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverClosed(sender, e));
                return;
            }
            // The error flag only picks the log level here. Below, it also decides whether a
            // reconnect is attempted.
            if(e.Value.Error)
            {
                m_instrumentLogger?.LogWarning("[Instrument] Transceiver Closed. " + e.Value.Message);
            }
            else
            {
                m_instrumentLogger?.LogInfo("[Instrument] Transceiver Closed. " + e.Value.Message);
            }
            
            
            // The Tx-on timer is disarmed first, so it cannot fire against a closed transceiver.
            m_txOntimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                // A failed deactivate is logged and the close handling carries on, so the status
                // is still set below.
                await m_modes[m_mode].Deactivate();
            }
            catch (Exception ex)
            {
                m_instrumentLogger?.LogError($"[Instrument] Transceiver Closed. Failed to deactivate {m_mode} mode.", ex);
            }

            // The measurement subscription is removed even when Deactivate failed, so a later
            // Resume ends up with exactly one subscription.
            m_modes[m_mode].Measurement -= OnMeasurement;
            // Stopped makes the next Resume go through Start, which calls Transceiver.Start again.
            m_status = InstrumentStatus.Stopped;
         

            // Recovery is tried only after an error close, and only while at least one client is
            // connected. A normal close just leaves the instrument NotOpen.
            if (e.Value.Error && ClientsCount > 0)
            {
                m_serverLogger?.LogWarning(m_instrumentName + " (" + m_bpim.Transceiver.SerialNumber + ") connection lost. Attempting to recover connection");

                // Up to 2 restart attempts. The user is notified only when both fail.
                if (!await RecoverLostConnection(2))
                {
                    // Reached only after RecoverLostConnection returned false, meaning both Start
                    // attempts failed or threw.
                    m_notificationManager.AddNotification(
                        new Notification(NotificationType.Error,
                            "Connection Error",
                            $"Connection to {m_instrumentType} ({m_instrumentName}) has been lost",
                            "")
                    );
                }
            }
        }

        /// <summary>
        /// Builds a format string with only the placeholders that apply, e.g. Minimum 10, Maximum
        /// 20, Value 25 gives "&lt;name&gt; value 25 is outside limits 10 to 20". Missing values
        /// are simply not referenced.
        /// </summary>
        private static string GenerateAlarmSummary(string name, Alarm alarm)
        {
            // Placeholder {0} is always the name. With no value, the result is just the name.
            var alarmMessage = "{0}";

            if (alarm.Value.HasValue)
            {
                if (alarm.Minimum.HasValue && alarm.Maximum.HasValue)
                {
                    // e.g. name "Temp", value 85 and limits 0 to 70 give "Temp value 85 is outside
                    // limits 0 to 70".
                    alarmMessage += " value {1} is outside limits {2} to {3}";
                }
                else
                {
                    // e.g. value 2 with only a minimum of 5 gives "<name> value 2 is below minimum
                    // limit 5".
                    if (alarm.Minimum.HasValue)
                        alarmMessage += " value {1} is below minimum limit {2}";
                    else if (alarm.Maximum.HasValue)
                        alarmMessage += " value {1} is above maximum limit {2}";
                    else
                        alarmMessage += " value {1}";
                }
            }
            // All four values are always passed. string.Format ignores arguments that no
            // placeholder references and prints a null argument as empty text.
            return string.Format(alarmMessage, name, alarm.Value, alarm.Minimum, alarm.Maximum);
        }



        private async void OnTransceiverAlarmAdded(object sender, AlarmEventArgs e)
        {
            // Same Action-overload hop as OnTransceiverClosed, so the transceiver's caller waits
            // only until the first incomplete await, here the SetTonesOn call.
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverAlarmAdded(sender, e));
                return;
            }
            try
            {
                m_instrumentLogger?.LogDebug(
                    $"[Instrument] Transceiver Alarm added - Type: {e.AlarmDefinition.Type} Code: {e.AlarmDefinition.Code}");

                // Definitions are de-duplicated by name. HasTxErrors and HasRxErrors read this
                // list.
                if (!m_alarmDefinitions.Any(a => a.Name == e.AlarmDefinition.Name))
                {
                    // The definition is recorded before the power-on-reset and interlock checks.
                    // Those alarms therefore count toward HasTxErrors and HasRxErrors too,
                    // whenever their level is Major or above.
                    m_alarmDefinitions.Add(e.AlarmDefinition);
                }

                //ignore Power on Reset notifications
                if (e.AlarmDefinition.Type == AlarmType.Firmware && e.AlarmDefinition.Code == 1)
                {
                    // A firmware alarm with code 1 is the power-on reset. It is logged as the
                    // instrument starting and gets neither a notification nor an
                    // m_alarmNotifications entry.
                    m_serverLogger?.LogInfo(m_instrumentName + " (" + m_bpim.Transceiver.SerialNumber + ") started");
                    m_instrumentLogger?.LogDebug("[Instrument] Transceiver Power On reset");
                    return;
                }
           
                //ignore Interlock door open notification
                if (e.AlarmDefinition.Type == AlarmType.Tx &&
                    e.AlarmDefinition.Code == (ulong)TransmitterAlarmId.InterlockOpen)
                {
                    {
                        //only trigger if this is the first time
                        if (m_bpim.Transceiver.RfCommandedOn && !m_interlockDoorOpen)
                        {
                            // The first door-open while RF is commanded on raises one alarm
                            // notification and switches the tones off. Later door-open alarms only
                            // stop the sweep and log.
                            var notification = new Notification(NotificationType.Alarm, Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message"), "");
                            m_notificationManager.AddNotification(notification);
                            // Dictionary.Add throws on a duplicate name. That exception is caught
                            // below and logged, so a repeated alarm name produces no second
                            // notification.
                            m_alarmNotifications.Add(e.AlarmDefinition.Name, notification);
                            // A null id passes HasControl, so the current mode's tones go off
                            // whoever is master. m_interlockDoorOpen is still false while this
                            // await runs.
                            await SetTonesOn(null, false);
                        }
                        // A running sweep is stopped whether or not RF was commanded on.
                        if (m_bpim.Transceiver.Sweeper.Running)
                        {
                            m_bpim.Transceiver.Sweeper.StopSweep(legacyBehaviour: true);
                        }
                    }
                    // The flag is set even when no notification was raised. SetTxOn's wait loop
                    // and Poll see the door as open from here on.
                    m_interlockDoorOpen = true;

                    m_instrumentLogger?.LogWarning("[Instrument] Interlock door open - " + e.AlarmDefinition.Name);
                    // Returning here keeps the interlock alarm out of the generic notification
                    // path below.
                    return;
                }

                //everything else
                {
                    // Any other alarm gets a summary from GenerateAlarmSummary, shown under the
                    // title "TR Module Alarm" and tracked by name for later removal.
                    var msg = GenerateAlarmSummary(e.AlarmDefinition.Name, e.AlarmDefinition.Alarm);
                    var notification = new Notification(NotificationType.Alarm, "TR Module Alarm", msg, "");
                    m_notificationManager.AddNotification(notification);
                    m_alarmNotifications.Add(e.AlarmDefinition.Name, notification);
                    m_instrumentLogger?.LogWarning("[Instrument] New Alarm - " + msg);
                }
            }
            catch (Exception ex)
            {
                m_instrumentLogger?.LogError("[Instrument] OnTransceiverAlarmAdded.", ex);
            }
        }

        /// <summary>
        /// Removes the notification tied to the alarm name and forgets its definition, which can
        /// re-enable tone switching.
        /// </summary>
        private void OnTransceiverAlarmRemoved(object sender, string name)
        {
            // This handler is not async, so the caller stays blocked until the removal has fully
            // finished on the instrument thread.
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverAlarmRemoved(sender, name));
                return;
            }
            m_instrumentLogger?.LogDebug("[Instrument] Transceiver Alarm removed - " + name);
            // Alarms that never got a notification, such as the power-on reset or an interlock
            // alarm raised with RF off, have no entry. They only lose their definition below.
            if (m_alarmNotifications.ContainsKey(name))
            {
                m_notificationManager.RemoveNotification(m_alarmNotifications[name].Id);
                m_alarmNotifications.Remove(name);
            }

            // Every definition with this name is removed, although the add handler keeps at most
            // one per name.
            m_alarmDefinitions.RemoveAll(a => a.Name == name);


            // Matching is by substring of the enum name, so any alarm name that contains it clears
            // the door-open flag.
            if (name.Contains(Gardezo.IqaCore.TransmitterAlarmId.InterlockOpen.ToString()))
            {
                m_interlockDoorOpen = false;
                m_instrumentLogger?.LogInfo("[Instrument] Interlock door closed - " + name);
            }
        }

        /// <summary>
        /// Any transceiver exception switches the tones off and stops the instrument before
        /// notifying. The two steps are guarded separately so the notification is still raised if
        /// the shutdown fails.
        /// </summary>
        private async void OnTransceiverException(object sender, EventArgs<Exception> e)
        {
            // No thread hop here. SetTonesOn and Stop each hop onto the instrument thread
            // themselves.
            try
            {
                // Tones go off through the current mode before Stop pauses and stops the
                // transceiver. If SetTonesOn throws, Stop is skipped, but the notification below
                // is still raised.
                await SetTonesOn(null, false);
                await Stop();
            }
            catch (Exception ex)
            {
                m_instrumentLogger?.LogError("[Instrument] OnTransceiverException. Failed to turn off.", ex);
            }

            try
            {
                // The notification carries the exception message as its text and the full
                // ToString, including the stack trace, as its details.
                m_notificationManager.AddNotification(
                                           new Notification(NotificationType.Error,
                                                "TR Module Error. Instrument stopped",
                                                 e.Value.Message,
                                                 e.Value.ToString()));
                
                m_instrumentLogger?.LogError("[Instrument] TR Module exception.", e.Value);
            }
            catch (Exception ex)
            {
                m_instrumentLogger?.LogError("[Instrument] OnTransceiverException. Logging error:", ex);
            }

        }

        private void OnLinkedRangerChanged(object sender, EventArgs<String> e)
        {
            // Runs on the caller's thread with no hop. The configuration field is replaced by a
            // newly generated object, so earlier references to the old one are not updated.
            m_instrumentLogger?.LogInfo("[Instrument] Linked Ranger changed to "+e.Value+". Updating InstrumentConfiguration");
            //update instrument configuration
            m_instrumentConfiguration = InstrumentConfigurationManager.GenerateInstrumentConfiguration(m_instrumentName, m_instrumentType, m_bpim, true);
        }

        public ILevelledLogger ServerLogger => m_serverLogger;

        public ILevelledLogger InstrumentLogger => m_instrumentLogger;

        /// <summary>
        /// Widens both transmitters to the union of their default sweep ranges, e.g. 1800–1900 and
        /// 1850–2000 kHz become 1800–2000 kHz for both. Only the production defaults are updated,
        /// not its live Tx.
        /// </summary>
        private void SetFullBand()
        {
            m_instrumentLogger?.LogInfo("[Instrument] Full Band Option enabled on SI frontend. Setting default state to full band for both Tx");
            // Reads m_state's defaults. In the constructor it therefore sees the default file
            // before the saved state is opened, and in ResetState it sees the freshly imported
            // defaults.
            var start = Math.Min(m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.Start,
                m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.Start);
            var end = Math.Max(m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz.End,
                m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz.End);
            m_state.DefaultTx[TransmitterID.Tx1].SweepRange_kHz = new Range(start, end);
            m_state.DefaultTx[TransmitterID.Tx2].SweepRange_kHz = new Range(start, end);
            m_state.Tx[TransmitterID.Tx1].SweepRange_kHz = new Range(start, end);
            m_state.Tx[TransmitterID.Tx2].SweepRange_kHz = new Range(start, end);
            m_productionState.DefaultTx[TransmitterID.Tx1].SweepRange_kHz = new Range(start, end);
            m_productionState.DefaultTx[TransmitterID.Tx2].SweepRange_kHz = new Range(start, end);
        }

        /// <summary>
        /// Adds a zero cable loss for port two if it is missing. The live dictionary is replaced
        /// rather than edited, so the state setter sees the change.
        /// </summary>
        private void SetDualPort()
        {
            m_instrumentLogger?.LogInfo("[Instrument] Dual Port Option enabled on SI frontend. Adding port 2 cable loss to default state");
            // The production default dictionary is edited under the machine default's check, with
            // no test of its own keys.
            if (!m_state.DefaultTestPortCableLosses_dB.ContainsKey(FrontPort.Port2))
            {
                // The default dictionaries are changed in place with Add, unlike the live
                // dictionary below.
                m_state.DefaultTestPortCableLosses_dB.Add(FrontPort.Port2, 0);
                m_productionState.DefaultTestPortCableLosses_dB.Add(FrontPort.Port2, 0);
            }
            if (!m_state.TestPortCableLosses_dB.ContainsKey(FrontPort.Port2))
            {
                var tpcl = new Dictionary<FrontPort, double>(m_state.TestPortCableLosses_dB);
                tpcl.Add(FrontPort.Port2, 0);
                m_state.TestPortCableLosses_dB = tpcl;
            }
        }
        /// <summary>
        /// Raised by OnMeasurement after every client's buffer has been updated, outside the lock,
        /// with this Instrument as sender.
        /// </summary>
        public event EventHandler<MeasurementEventArgs> Measurement;

        public int Id => m_id;

        public Bpim Bpim => m_bpim;

        public InstrumentConfiguration InstrumentConfiguration => m_instrumentConfiguration;

        public BpimState State => m_state;

        public BpimState ProductionState => m_productionState;

        public InstrumentStatus Status => m_status;

        public InstrumentType InstrumentType => m_instrumentType;

        /// <summary>
        /// Engineering selects m_state, and any other value selects m_productionState, in every
        /// method that chooses a state. Besides external callers, Configure's production branch
        /// assigns it.
        /// </summary>
        public Use Use { get; set; }

        public InstrumentGroupMode GroupMode => m_groupMode;

        public bool InterlockModuleFitted => m_bpim.Transceiver.InterlockModuleFitted;

        public bool InterlockDoorOpen => m_interlockDoorOpen;

        public NotificationManager NotificationManager => m_notificationManager;

        public Production.Runner Runner => m_runner;

        /// <summary>
        /// Lists the connection ids that have been added and not yet removed.
        /// </summary>
        public IEnumerable<string> Clients => m_measurements.Keys;

        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot copy, so this count reflects the moment it
        /// was read.
        /// </summary>
        public int ClientsCount => m_measurements.Keys.Count;

        /// <summary>
        /// Written by UpdateVerificationResult and read back by
        /// GetLastPimPalVerificationResultMessage.
        /// </summary>
        public string LastVerificationMessage { get; set; }

        public string FirmwareVersion => m_bpim.Transceiver.FirmwareVersion;

        public SignedFeature MultiIbaProductionModeFeature => m_multiIbaProductionModeFeature;

        /// <summary>
        /// With instrument folders enabled, id 3 and model "M" give "&lt;ReportsFolder&gt;/3-M".
        /// Otherwise the reports folder itself is used.
        /// </summary>
        public string ReportsPath => m_bpimServer.SystemConfigurationManager.ReportsUseInstrumentFolders ? Path.Combine(m_bpimServer.SystemConfigurationManager.ReportsFolder, $"{m_id}-{Model}") : Path.Combine(m_bpimServer.SystemConfigurationManager.ReportsFolder);

        public string ProductionDataPath => m_productionDataPath;


        public CustomFeature CustomFeatures => m_bpimServer.SystemConfigurationManager.Configuration.CustomFeatures;

        /// <summary>
        /// Seconds. SetTxOn multiplies by 1000 for the timer, so 60 arms it for 60000 ms.
        /// </summary>
        public int TxTimeout_s => m_bpimServer.SystemConfigurationManager.TxTimeout_s;

        public bool RtfSweepLoggingEnabled => m_bpimServer.SystemConfigurationManager.EnableLogging;

        /// <summary>
        /// Reports the earlier of the transceiver and front-end calibration dates, in UTC. With no
        /// recorded date it falls back to the due date minus 365 days.
        /// </summary>
        public DateTime CalibrationDate
        {
            get
            {
                // e.g. with no recorded dates, the result is the due date minus 365 days. Any
                // recorded transceiver date replaces this fallback.
                DateTime date = CalibrationDueDate.Subtract(TimeSpan.FromDays(365));

                if (m_bpim.Transceiver.Calibration.CalDate != null)
                {
                    date = m_bpim.Transceiver.Calibration.CalDate.Value.ToUniversalTime();
                }

                // For BPIM, a recorded front-end date wins only when it is earlier than the value
                // chosen so far.
                if ((InstrumentType == InstrumentType.Bpim) && (m_bpim.FrontEnd.Calibration.CalDate != null))
                {
                    if (date > m_bpim.FrontEnd.Calibration.CalDate.Value.ToUniversalTime())
                    {
                        date = m_bpim.FrontEnd.Calibration.CalDate.Value.ToUniversalTime();
                    }
                }
                return date;
            }
        }

        /// <summary>
        /// Reports the earlier of the two due dates for BPIM. The comparison uses the raw values,
        /// and the result is converted to UTC.
        /// </summary>
        public DateTime CalibrationDueDate
        {
            get
            {
                var dueDate = m_bpim.Transceiver.Calibration.DueDate.ToUniversalTime();
                if(InstrumentType == InstrumentType.Bpim && m_bpim.Transceiver.Calibration.DueDate > m_bpim.FrontEnd.Calibration.DueDate) 
                {
                    dueDate = m_bpim.FrontEnd.Calibration.DueDate.ToUniversalTime();
                }
                return dueDate;
            }
        }

        /// <summary>
        /// Only alarms at Major level or above block transmission. Lower levels are shown but
        /// ignored here.
        /// </summary>
        public bool HasTxErrors(TransmitterID id) => m_alarmDefinitions.Any( a => (a.AlarmLevel >= AlarmLevel.Major) && (id == TransmitterID.Tx1 ? a.IsTx1 : a.IsTx2));

        /// <summary>
        /// Either SetTxOn overload checks this before switching anything on, so receiver errors
        /// block both transmitters.
        /// </summary>
        public bool HasRxErrors => m_alarmDefinitions.Any(a => (a.AlarmLevel >= AlarmLevel.Major) && a.IsRx);

        public bool CalibrationIsValid
        {
            get
            {
                bool valid;
                try
                {
                    // Simulated instruments always pass. BPIM needs both signatures valid. A read
                    // failure counts as invalid.
                    if (InstrumentType == InstrumentType.Simulated)
                    {
                        return true;
                    }
                    else if (InstrumentType == InstrumentType.Bpim)
                    {
                        valid = m_bpim.Transceiver.Calibration.SignatureIsValid && m_bpim.FrontEnd.Calibration.SignatureIsValid;
                    }
                    else
                    {
                        valid = m_bpim.Transceiver.Calibration.SignatureIsValid;
                    }
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("[Instrument] Error validating calibration signature.", e);
                    return false;
                }

                return valid;
            }
        }

        /// <summary>
        /// The parsed feature is cached by serial number. "&lt;serial&gt;-License.xml" is
        /// preferred, then "&lt;serial&gt;_&lt;feature&gt;.xml". When neither file exists, the
        /// default SignedFeature decides.
        /// </summary>
        public bool IsMultiIbaProductionModeSupported()
        {
            // Simulated instruments report the feature as present without reading any file.
            if (InstrumentType == InstrumentType.Simulated)
            {
                return true;
            }
            // A cached result is reused only while the feature read earlier carries the current
            // serial. For BPIM that serial includes the front end.
            if (m_multiIbaProductionModeFeature.SerialNumber == SerialNumber)
            {
                return m_multiIbaProductionModeFeature.FeatureIsValid;
            }
            try
            {
                // e.g. serial "F1,T1" gives "F1,T1-License.xml" in the Features folder.
                var licensePath = Path.Combine(m_signedFeaturesPath, SerialNumber+"-License.xml");
                if (!File.Exists(licensePath))
                    licensePath = Path.Combine(m_signedFeaturesPath,
                        $@"{SerialNumber}_{Feature.MultiIbaTesting}.xml");
                // When neither file exists, nothing is read and the feature object's current
                // FeatureIsValid is returned.
                if (File.Exists(licensePath))
                {
                    m_multiIbaProductionModeFeature.Read(licensePath);
                }
            }
            catch (Exception e)
            {
                // Read errors are only logged as warnings, and the method still answers from the
                // feature object.
                m_instrumentLogger?.LogWarning($"[Instrument] Error reading Multi-iBA Production Mode feature file. {e}");
            }

            return m_multiIbaProductionModeFeature.FeatureIsValid;
        }

        public void RenameInstrument(string newName)
        {
            // No thread hop. The saved state, production folder and reports path stay keyed by id
            // and model, so renaming moves no files.
            m_instrumentName = newName;
            //update instrument configuration
            m_instrumentConfiguration = InstrumentConfigurationManager.GenerateInstrumentConfiguration(m_instrumentName, m_instrumentType, m_bpim, true);
        }

        /// <summary>
        /// The post-increment means retryCount is the total number of attempts, e.g. 2 gives two
        /// Start calls.
        /// </summary>
        private async Task<bool> RecoverLostConnection(int retryCount)
        {
            var restarted = false;
            var restartAttempts = 0;
            // e.g. retryCount 2: the test sees 0 < 2 and then 1 < 2, and 2 < 2 ends the loop,
            // giving two attempts.
            while (!restarted && restartAttempts++ < retryCount)
            {
                try
                {
                    // Start(true, true) opens the transceiver and resumes. With connectionRecovery
                    // set, a failed open returns false quietly and the loop tries again.
                    restarted = await Start(true, true);
                    if (restarted)
                        return true;
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("[Instrument] Transceiver Closed. Failed to restart.", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the transceiver if needed, repairs out-of-range state, and reaches Paused. It then
        /// optionally resumes. When connectionRecovery is set, start failures are reported to the
        /// caller only through the return value.
        /// </summary>
        public async Task<bool> Start(bool activateMode, bool connectionRecovery)
        {
            // Hops like the other members. The Task<bool> produced on the instrument thread is
            // awaited here.
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => Start(activateMode, connectionRecovery));
            }
            m_bpim.Transceiver.LogEnabled = true;
            m_instrumentLogger?.LogInfo("[Instrument] Starting Instrument - "+m_bpim.Transceiver.SerialNumber);

            // Only a Stopped instrument opens the transceiver and repairs its state. A Paused or
            // Running one goes straight to the Resume step at the end.
            if (m_status == InstrumentStatus.Stopped)
            {
                try
                {
                    m_bpim.Transceiver.Start();
                    m_instrumentLogger?.LogDebug("Transceiver started");
                }
                catch (Exception e)
                {
                    // Recovery attempts skip all logging and user messages on failure, and the
                    // caller decides what to report.
                    if (connectionRecovery)
                        return false;

                    string message;
                    // The advice depends on the type. An iQA must be in remote control mode, and
                    // other types need power and a USB cable.
                    if (InstrumentType == InstrumentType.Iqa)
                    {
                        message = "Please check that the instrument (" + m_instrumentName + ") is in Remote Control Mode.";

                    }
                    else
                    {
                        message = "Please check that the instrument (" + m_instrumentName + ") is powered on and that the USB cable is connected.";
                    }

                    m_serverLogger?.LogWarning($"Error starting instrument {m_bpim.Transceiver.SerialNumber}. {message}");
                    // Only a CoreException is also written in full to the server log.
                    if (e is CoreException)
                    {
                        m_serverLogger?.LogError("",e);
                    }

                    m_instrumentLogger?.LogError("[Instrument] Failed to start instrument.", e);
                    return false;
                }


                try
                {
                    // Every TransmitterID value is checked and written in turn. Frequency and
                    // target power go to the hardware one transmitter at a time.
                    foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
                    {
                        // A frequency is valid if it lies in either the low or the high band.
                        // Otherwise the default is applied before it is written to the hardware.
                        if (!m_bpim.Transceiver.Configuration.Tx.LowBand_kHz[id].Contains(m_state.Tx[id].Frequency_kHz) &&
                            !m_bpim.Transceiver.Configuration.Tx.HighBand_kHz[id].Contains(m_state.Tx[id].Frequency_kHz))
                        {
                            m_serverLogger?.LogInfo($"{m_bpim.Transceiver.SerialNumber} - Transmitter {id} frequency {m_state.Tx[id].Frequency_kHz}kHz out of band. " +
                                          $"Reset to default value {m_state.DefaultTx[id].Frequency_kHz}kHz");
                            // e.g. a saved frequency outside both bands is replaced by the default
                            // before it is written. The replacement stays in m_state.
                            m_state.Tx[id].Frequency_kHz = m_state.DefaultTx[id].Frequency_kHz;
                        }

                        var powerSetpoint_dBm = m_state.Tx[id].PowerSetpoint_dBm;
                        // The power range comes from the first band in the configuration only.
                        if(!InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[id.ToString()].PowerRange_dBm.Contains(powerSetpoint_dBm))
                        {
                            // An out-of-range setpoint is replaced by the default in the same way,
                            // and the change is kept in m_state.
                            var defaultSetpoint = m_state.DefaultTx[id].PowerSetpoint_dBm;
                            m_serverLogger?.LogInfo($"{m_bpim.Transceiver.SerialNumber} - Transmitter {id} Power Setpoint {powerSetpoint_dBm}dBm is invalid. " +
                                          $"Reset to default value of {defaultSetpoint}dBm");
                            m_state.Tx[id].PowerSetpoint_dBm = defaultSetpoint;
                        }

                        m_bpim.Transceiver.Tx[id].Frequency_kHz = m_state.Tx[id].Frequency_kHz;

                        // Cable loss is taken for the first Tx port. A zero entry is added when
                        // that port has none, so the indexer below cannot throw.
                        var port = m_state.TxPorts.Values.FirstOrDefault();
                        if (!m_state.TestPortCableLosses_dB.ContainsKey(port))
                        {
                            var tpcl = new Dictionary<FrontPort, double>(m_state.TestPortCableLosses_dB);
                            tpcl.Add(port, 0);
                            m_state.TestPortCableLosses_dB = tpcl;
                        }

                        // Target power is set from the state setpoint and the loss of the first Tx
                        // port, and that same port is used for both transmitters.
                        m_bpim.Transceiver.Tx[id].SetTargetPower(m_state.Tx[id].PowerSetpoint_dBm, m_state.TestPortCableLosses_dB[port]);
                    }
                   
                }
                catch (Exception e)
                {
                    // Any failure while checking or writing Tx settings returns false with the
                    // status still Stopped, even though Transceiver.Start already succeeded.
                    m_serverLogger?.LogError("Error starting instrument "+m_bpim.Transceiver.SerialNumber+".",e);
                    m_instrumentLogger?.LogError("[Instrument] Failed to start instrument.", e);
                    return false;
                }
                // The mode is restored from the saved state only here, not on each Resume.
                m_mode = m_state.Mode;
                // The remembered production test is reselected only if it still exists. Otherwise
                // no test is selected.
                await m_runner.SelectTest(m_runner.TestManager.Tests.ContainsKey(m_state.ProductionTestName) ? m_state.ProductionTestName : null, false);

                // Paused means the transceiver is open and configured but no mode is running yet.
                m_status = InstrumentStatus.Paused;
            }

            // Short-circuits, so Resume runs only when activateMode is true.
            return !activateMode || await Resume();
        }

        public async Task<bool> Resume()
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(Resume);
            }
            try
            {

                m_bpim.Transceiver.LogEnabled = true;
                m_instrumentLogger?.LogInfo($"[Instrument] Resuming Instrument Previous status - {m_status}");
                // A transceiver closed underneath a Paused instrument is demoted to NotOpen, so
                // the full Start path runs.
                if(!m_bpim.Transceiver.IsOpen)
                {
                    // This lets Resume recover an instrument whose transceiver closed while its
                    // status still read Paused or Running.
                    m_status = InstrumentStatus.Stopped;
                }
                //Frontend
                if (InstrumentType == InstrumentType.Bpim)
                {
                    // For BPIM, the front end is initialized on every Resume, before the status
                    // decides whether Start must run.
                    try
                    {
                        ((BpimFrontEnd)m_bpim.FrontEnd).Initialize();
                    }
                    catch (Exception e)
                    {
                        m_serverLogger?.LogError("Error starting instrument. FE module " + m_bpim.FrontEnd.SerialNumber + " could not be initialized", e);
                        m_instrumentLogger?.LogError("[Instrument] Failed to initialize BPIM Frontend.", e);
                        // A front-end failure returns false before the transceiver is started or
                        // any mode is activated.
                        return false;
                    }
                }

                //Transceiver
                if (m_status == InstrumentStatus.Stopped)
                {
                    // A NotOpen instrument goes through Start, which calls back into Resume once
                    // the transceiver is open.
                    return await Start(true, false);
                }
                else if (m_status == InstrumentStatus.Paused)
                {

                    m_instrumentLogger?.LogDebug($"[Instrument.Resume]. Activating {m_mode} mode");
               
                    // The transmitters are powered, biased and enabled on every resume from
                    // Paused.
                    PowerAndBiasTransmitters();

                    //set to low power if required
                    if (m_bpim.Transceiver.Tx[TransmitterID.Tx1].CalibrationBiasModes.Count > 1)
                    {
                        // The lowest calibration bias mode is the low-power threshold. The check
                        // runs only when more than one bias mode exists.
                        var lowPower = m_bpim.Transceiver.Tx[TransmitterID.Tx1].CalibrationBiasModes.Min();
                        // Engineering use reads the machine state, and anything else reads the
                        // production state.
                        var state = Use == Use.Engineering ? m_state : m_productionState;
                        // Both maxima come from the first band's power ranges, one for each
                        // transmitter.
                        var maxPower = InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.End;
                        var maxPower2 = InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.End;

                        var port = state.TxPorts.Values.FirstOrDefault();
                        if (!state.TestPortCableLosses_dB.ContainsKey(port))
                        {
                            var tpcl = new Dictionary<FrontPort, double>(state.TestPortCableLosses_dB);
                            tpcl.Add(port, 0);
                            state.TestPortCableLosses_dB = tpcl;
                        }
                        var cablelOSS = state.TestPortCableLosses_dB[port];

                        // e.g. lowest bias 30, Tx1 maximum 43, loss 0.5: a Tx1 setpoint of 28
                        // gives 28.5 < 30, so both transmitters are targeted at their own maximum
                        // minus 0.5, which is 42.5 for Tx1. If the lowest bias is not below Tx1's
                        // maximum, nothing happens.
                        if (lowPower < maxPower)
                        {
                            if (state.Tx[TransmitterID.Tx1].PowerSetpoint_dBm + cablelOSS < lowPower ||
                                state.Tx[TransmitterID.Tx2].PowerSetpoint_dBm + cablelOSS < lowPower)
                            {
                                m_instrumentLogger?.LogDebug("[Instrument.Resume]. Re-biasing to ensure correct low power bias state");
                                m_bpim.Transceiver.Tx[TransmitterID.Tx1].SetTargetPower(maxPower - cablelOSS, cablelOSS);
                                m_bpim.Transceiver.Tx[TransmitterID.Tx2].SetTargetPower(maxPower2 - cablelOSS, cablelOSS);
                                m_instrumentLogger?.LogDebug("[Instrument.Resume]. Finished re-biasing");
                            }
                        }
                    }
                  


                    //switch back to time mode if Transceiver was changed 
                    if(m_mode == ModeId.Rtf && m_bpim.Transceiver.RangerStatus != Gardezo.IqaCore.Ranger.State.PowerOn)
                    {
                        // RTF mode without a powered ranger falls back to Time mode in both m_mode
                        // and m_state, whatever the Use.
                        m_instrumentLogger?.LogInfo("[Instrument] Resume. Switching from RTF to Time Mode - Ranger Status: " + m_bpim.Transceiver.RangerStatus);
                        m_state.Mode = ModeId.Time;
                        m_mode = ModeId.Time;
                    }

                    m_instrumentLogger?.LogInfo("Interlock module fitted - " + m_bpim.Transceiver.InterlockModuleFitted);
                    // Removing before adding keeps exactly one subscription, however many times
                    // Resume runs.
                    m_modes[m_mode].Measurement -= OnMeasurement;
                    m_modes[m_mode].Measurement += OnMeasurement;
                    // The mode is activated before the status becomes Running. An Activate failure
                    // leaves the status Paused, with the transmitters already biased, and ends in
                    // the catch.
                    await m_modes[m_mode].Activate();

                    m_status = InstrumentStatus.Running;

                }
            }
            catch (Exception e)
            {
                // Any exception in the steps above produces a "Failed to start instrument"
                // notification carrying its message, and a false result.
                m_notificationManager.AddNotification(
                    new Notification(NotificationType.Error,
                        "Failed to start instrument",
                        e.Message,
                        ""));

                m_instrumentLogger?.LogError("[Instrument] Failed to resume instrument.", e);
                return false;
            }

            return true;
        }

        public async Task Pause()
        {
            // Any production step waiting for the user is released before the thread hop, so
            // StopTesting below does not wait on it.
            ContinueStepMeasurement(null);
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Pause);
                return;
            }
            m_instrumentLogger?.LogInfo("[Instrument] Pausing Instrument");
            // Paused and Stopped instruments are left unchanged, although a waiting production
            // step has already been released above.
            if (m_status == InstrumentStatus.Running)
            {
                // The production run is stopped first, then AISG is paused, and only after that is
                // the mode deactivated.
                await m_runner.StopTesting();

                // AISG is paused in both the standby branch and the normal branch.
                PauseAisg();

                // In low-noise standby the transceiver is fully stopped (NotOpen) instead of
                // Paused, so a later Resume goes through Start.
                if (m_bpimServer.SystemConfigurationManager.LowNoiseStandby)
                {
                    try
                    {
                        m_instrumentLogger?.LogInfo("[Instrument] Entering Low power standby");
                        await m_modes[m_mode].Deactivate();
                        m_modes[m_mode].Measurement -= OnMeasurement;
                        // The transceiver is stopped right after the mode. The status is then
                        // Stopped, so a later Resume runs Start.
                        m_bpim.Transceiver.Stop();
                        m_status = InstrumentStatus.Stopped;
                    }
                    catch (Exception e)
                    {
                        m_instrumentLogger?.LogError("[Instrument] Unable to pause Instrument.", e);
                        // Even a failed standby entry is recorded as Stopped.
                        m_status = InstrumentStatus.Stopped;
                    }
                }
                else
                {
                    //deactivate mode           
                    try
                    {
                        await m_modes[m_mode].Deactivate();
                        m_modes[m_mode].Measurement -= OnMeasurement;
                        m_status = InstrumentStatus.Paused;
                    }
                    catch (Exception e)
                    {
                        m_serverLogger?.LogError("Unable to pause Instrument "+m_bpim.Transceiver.SerialNumber+".",e);
                        m_instrumentLogger?.LogError("[Instrument] Unable to pause Instrument.", e);
                        // A failed deactivate is treated as NotOpen, so the next Resume restarts
                        // from scratch.
                        m_status = InstrumentStatus.Stopped;
                    }
                }
            }
        }

        public async Task Stop()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Stop);
                return;
            }
            m_instrumentLogger?.LogInfo("[Instrument] Stopping Instrument");

            try
            {
                // Pause may already leave the status NotOpen. Either way the transceiver is then
                // stopped.
                if (m_status == InstrumentStatus.Running)
                {
                    // If Pause returns normally, the status is then Paused or Stopped, depending
                    // on low-noise standby and on whether deactivation failed.
                    await Pause();
                }

                if (m_status == InstrumentStatus.Paused)
                {
                    // The transceiver is stopped and the status set to Stopped whatever the status
                    // was on entry.
                    m_bpim.Transceiver.Stop();
                    m_status = InstrumentStatus.Stopped;
                }
                else
                {
                    m_bpim.Transceiver.Stop();
                    m_status = InstrumentStatus.Stopped;
                }
            }
            catch (ConnectionException)
            {
                // Only ConnectionException is caught. Other exceptions still run the finally block
                // below and then reach the caller.
                m_notificationManager.AddNotification(
                    new Notification(NotificationType.Error,
                        "Connection Error",
                        $"Connection to {InstrumentType} ({m_instrumentName}) has been lost",
                        "Please check the connection to the instrument")
                    );
                m_status = InstrumentStatus.Stopped;
            }
            finally
            {
                // Logging is switched off and the stop recorded even when an exception escapes.
                m_bpim.Transceiver.LogEnabled = false;
                m_serverLogger?.LogInfo(" Instrument stopped: " + m_bpim.Transceiver.SerialNumber);
                
            }
        }

        public void ShutDownTransmitters()
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(ShutDownTransmitters);
                return;
            }
            m_instrumentLogger?.LogInfo("[Instrument] Shutting Down Transmitters");
            // Both transmitters are disabled before HpaOn is cleared on each.
            m_bpim.Transceiver.Tx[TransmitterID.Tx1].Enabled = false;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].Enabled = false;
            m_bpim.Transceiver.Tx[TransmitterID.Tx1].HpaOn = false;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].HpaOn = false;
        }

        public void PowerAndBiasTransmitters()
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(PowerAndBiasTransmitters);
                return;
            }
            m_instrumentLogger?.LogInfo("[Instrument] Power and Bias Transmitters");
            // The transceiver powers and biases its transmitters before both are enabled.
            // ShutDownTransmitters reverses the enable and clears HpaOn.
            m_bpim.Transceiver.PowerAndBiasTransmitters();
            m_bpim.Transceiver.Tx[TransmitterID.Tx1].Enabled = true;
            m_bpim.Transceiver.Tx[TransmitterID.Tx2].Enabled = true;
        }


        public bool AisgModemOpened
        {
            get
            {
                if (InvokeRequired)
                {
                    return RunOnInstrumentThread( () => AisgModemOpened );
                }
                // iBA and simulated transceivers each keep their own AISG modem state. Any other
                // transceiver reports the modem as not opened.
                if (m_bpim.Transceiver is IbaTransceiver trController)
                {
                    return trController.AISGModemOpened;
                }
                if (m_bpim.Transceiver is SimulatedTransceiver tr)
                {
                    return tr.AISGModemOpened;
                }
                return false;
            }
        }

        public ModemPowerChannel AisgModemPowerChannel
        {
            get
            {
                if (InvokeRequired)
                {
                    return RunOnInstrumentThread( () => AisgModemPowerChannel );
                }
                if (m_bpim.Transceiver is IbaTransceiver trController)
                {
                    return trController.AISGModemPower;
                }
                if (m_bpim.Transceiver is SimulatedTransceiver tr)
                {
                    return tr.AISGModemPower;
                }

                // Other transceiver types report the channel as Off.
                return ModemPowerChannel.Off;
            }
            set
            {
                if (InvokeRequired)
                {
                    RunOnInstrumentThread(() => AisgModemPowerChannel = value);
                    return;
                }

                // Setting the channel has no effect on other transceiver types.
                if (m_bpim.Transceiver is IbaTransceiver trController)
                {
                    trController.AISGModemPower = value;
                    return;
                }
                if (m_bpim.Transceiver is SimulatedTransceiver tr)
                {
                    tr.AISGModemPower = value;
                }
            }
        }

        /// <summary>
        /// Disconnects the AISG node and cuts modem power when the instrument pauses.
        /// </summary>
        private void PauseAisg()
        {
            m_instrumentLogger?.LogDebug("Pausing AISG");
            // PauseAisg is called only from Pause, already on the instrument thread, so these two
            // calls do not hop again.
            DisconnectAisgNode();
            AisgModemPowerChannel = ModemPowerChannel.Off;
        }

        public void AisgBroadcastReset(string connectionId)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => AisgBroadcastReset(connectionId));
                return;
            }

            // Among the AISG calls in this class, only the broadcast reset checks for control.
            if (!HasControl(connectionId)) throw new Exception(CONTROL_ERROR);

            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                trController.AISGBroadcastReset();
            }
        }


        public void ScanAisg()
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => ScanAisg());
                return;
            }
            // Non-iBA transceivers ignore the scan request.
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                trController.ScanAISG();
            }

        }

        public bool ScanningAisg
        {
            get
            {
                if (InvokeRequired)
                {
                    return RunOnInstrumentThread(() => ScanningAisg);
                }
                if (m_bpim.Transceiver is IbaTransceiver trController)
                {
                    return trController.ScanningAISG;
                }
                return false;
            }
        }

        public List<string> GetAisgDevices()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetAisgDevices());
            }
            // Non-iBA transceivers return a new empty list.
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetAISGDevices();
            }
            return new List<string>();
        }

        public bool ConnectAisgNode(string serialNumber)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => ConnectAisgNode(serialNumber));
            }

            // The && short-circuit returns false for any non-iBA transceiver without calling the
            // hardware.
            return m_bpim.Transceiver is IbaTransceiver trController && trController.ConnectAISGNode(serialNumber);
        }

        public bool DisconnectAisgNode()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => DisconnectAisgNode());
            }

            // Returns the result of DisconnectedAISGNode, or false for other transceiver types.
            return m_bpim.Transceiver is IbaTransceiver trController && trController.DisconnectedAISGNode();
        }

        public uint GetNumberAntennas()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetNumberAntennas());
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetNumberAntennas();
            }
            // Other transceivers report 0 antennas. The getters below use similar defaults: tilt
            // 0, Range.Empty, gain 0, null info, UNKNOWN type and an empty node name.
            return 0;
        }

        public bool SetAntennaTilt(byte antenna, double tilt_deg)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => SetAntennaTilt(antenna, tilt_deg));
            }

            // False for other transceivers, as for the gain setter below.
            return m_bpim.Transceiver is IbaTransceiver trController && trController.SetAISGTilt(antenna, tilt_deg);
        }

        public double GetAntennaTilt(byte antenna = 0)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetAntennaTilt(antenna));
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetAISGTilt(antenna);
            }
            return 0;
        }

        public Range GetAntennaTiltRange(byte antenna = 0)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetAntennaTiltRange(antenna));
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetAISGTiltRange(antenna);
            }

            return Range.Empty;
        }

        public bool SetTmaGain(byte subunit, double gain_dB)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => SetTmaGain(subunit, gain_dB));
            }

            return m_bpim.Transceiver is IbaTransceiver trController && trController.SetTMAGain(subunit, gain_dB);
        }

        public double GetTmaGain(byte subunit)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetTmaGain(subunit));
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetTMAGain(subunit);
            }
            return 0;
        }

        public AISGInfo GetAisgInfo()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetAisgInfo());
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetAISGInfo();
            }
            return null;
        }

        public AISGDeviceType GetAisgDeviceType()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetAisgDeviceType());
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetAISGDeviceType();
            }
            return AISGDeviceType.UNKNOWN;
        }

        public string GetConnectedAisgNode()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetConnectedAisgNode());
            }
            if (m_bpim.Transceiver is IbaTransceiver trController)
            {
                return trController.GetConnectedAISGNode();
            }
            return "";
        }

        public bool ResetAisgNode()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(ResetAisgNode);
            }

            return m_bpim.Transceiver is IbaTransceiver trController && trController.ResetAISGNode();
        }

        /// <summary>
        /// The first client to be added becomes master and locks control. A stale lock with no
        /// clients is cleared first, so a new client is never shut out.
        /// </summary>
        public async Task<bool> AddClient(string connectionId)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => AddClient(connectionId));
            }
            m_instrumentLogger?.LogInfo("[Instrument] Adding Client - " + connectionId);
            
            if (m_measurements.Count == 0 && m_locked)
            {
                m_instrumentLogger?.LogWarning("[Instrument] Client count is 0, but control is locked");
                m_master = null;
                m_locked = false;
            }

            // TryAdd returns false for an id already present, and that client's existing buffers
            // are kept.
            var clientAdded = m_measurements.TryAdd(connectionId, new Dictionary<ModeId, MeasurementData>());
            // The result buffer is added on its own, and its outcome is not checked.
            m_testResults.TryAdd(connectionId, new Dictionary<int, StepResult>());
            // Non-short-circuit &, with both sides already computed; the effect equals &&.
            if (ClientsCount == 1 & clientAdded)
            {
                try
                {
                    // The new client becomes master only when it is the only client after adding.
                    // If the transceiver is open, SetMaster also switches the tones off.
                    await SetMaster(connectionId, true);
                    // Locking succeeds because the caller is now master. Any failure here is only
                    // logged, and the client stays added.
                    SetLocked(connectionId,true);
                }
                catch (Exception e) {
                    m_instrumentLogger?.LogError("[Instrument] Failed to set new client (" + connectionId + ") as master.",e);
                }

            }

            // True means the client was newly registered, whether or not it became master.
            return clientAdded;
        }

        /// <summary>
        /// When the master leaves, tones go off and the production test is stopped and reselected.
        /// Control is freed in finally, even if those steps fail.
        /// </summary>
        public async Task<bool> RemoveClient(string connectionId)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => RemoveClient(connectionId));
            }
            m_instrumentLogger?.LogInfo("[Instrument] Remove Client - " + connectionId);
            // Only the master's departure touches the tones and the production test.
            if (m_master == connectionId)
            {
                try
                {
                    // The null id means control is not checked again, since m_master still holds
                    // this client at this point.
                    await SetTonesOn(null, false);
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("[Instrument] RemoveClient - Unable to switch Tx off.", e);
                }


                try
                {
                    await m_runner.StopTesting();
                  
                    // The remembered production test is reselected, or none if it no longer
                    // exists, just as Start does.
                    await m_runner.SelectTest(m_runner.TestManager.Tests.ContainsKey(m_state.ProductionTestName) ? m_state.ProductionTestName : null, false);
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("[Instrument] RemoveClient - Unable to reset test.", e);
                }
                finally
                {
                    m_locked = false;
                    m_master = null;
                }

            }

            // Buffers are dropped after the master handling, so any data still pending for this
            // client is discarded.
            var removed = m_measurements.TryRemove(connectionId, out _);
            m_testResults.TryRemove(connectionId, out _);
            if (!removed)
            {
                m_instrumentLogger?.LogWarning("[Instrument] Failed to remove client " + connectionId + " from instrument");
            }
            // Removing a non-master while other clients remain leaves control and the lock
            // unchanged.
            if (m_measurements.Count == 0 && m_locked)
            {
                m_instrumentLogger?.LogWarning("[Instrument] Client count is 0, but control is locked");
                m_master = null;
                m_locked = false;
            }

            return removed;
        }

        /// <summary>
        /// Raised on the mode's thread. Each client keeps its own copy per mode, either merged with
        /// Update or added fresh, until it collects them in Poll.
        /// </summary>
        void OnMeasurement(object sender, MeasurementEventArgs e)
        {
            // The lock stops Poll from swapping a client's dictionary while this loop updates it.
            lock (m_measurementLock)
            {
                // Every connected client, master or not, receives each measurement.
                foreach (var clientMeasurements in m_measurements.Values)
                {
                    if (clientMeasurements.TryGetValue(e.ModeID, out var md))
                    {
                        md.Update(e.Data);
                    }
                    else
                    {
                        // When this client has not yet seen this mode, it stores the event's data
                        // object directly.
                        clientMeasurements.Add(e.ModeID, e.Data);
                    }
                }
            }
            Measurement?.Invoke(this, e);
        }

        public void UnlockMaster()
        {
            // No thread hop and no control check. Any caller can clear the lock this way.
            m_locked = false;
        }

        /// <summary>
        /// Taking control succeeds only while unlocked, and switches the tones off for the new
        /// master. Releasing is honoured only from the current master, and the release path always
        /// returns false.
        /// </summary>
        public async Task<bool> SetMaster(string connectionId, bool master)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => SetMaster(connectionId, master));
            }
            if (master)
            {
                // A repeat request from the current master succeeds without switching the tones.
                if (m_master == connectionId) return true;

               

                if (!m_locked)
                {
                    // The new master is recorded before the tones go off, and a failure switching
                    // them off does not undo it.
                    m_master = connectionId;
                    m_instrumentLogger?.LogInfo("[Instrument] Setting Master to " + connectionId);
                    try
                   {
                       if (m_bpim.Transceiver.IsOpen)
                       {
                           await SetTonesOn(null, false);
                       }
                   }
                   catch (Exception e)
                   {
                       m_instrumentLogger?.LogError("[Instrument] Error Setting Tx off (" + connectionId + ")", e);
                   }
                   return true;
                }
                m_instrumentLogger?.LogWarning("[Instrument] Unable to Set Master to " + connectionId + ". Control is locked by " + m_master);
                return false;
            }
            // A release request from anyone other than the master changes nothing.
            if (m_master == connectionId)
            {
                m_master = null;
                m_locked = false;
                m_instrumentLogger?.LogInfo("[Instrument] Master Control released by " + connectionId);
                try
                {
                    await SetTonesOn(null, false);
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("[Instrument] Error Setting Tx off (" + connectionId + ")", e);
                }
            }

            return false;
        }

        public string Master => m_master;

        /// <summary>
        /// With no master, a null id counts as master.
        /// </summary>
        public bool IsMaster(string connectionId) => connectionId == m_master;

        /// <summary>
        /// A null connection id means an internal caller and always has control.
        /// </summary>
        private bool HasControl(string connectionId) => connectionId == null || connectionId == m_master;

        public async Task<bool> SetUse(string connectionId, Use use)
        {
            if (InvokeRequired)
            {

                return await RunOnInstrumentThread(() => SetUse(connectionId, use));
            }
            // Without control this returns false instead of throwing, unlike most guarded members.
            if (!HasControl(connectionId))
                return false;
            
            m_instrumentLogger?.LogInfo($"[Instrument] Set Use to {use}");
            // Only Use is set in this configuration. Configure acts on it to pick the mode before
            // configuring the current one.
            var modeConfigurationResult = await Configure(connectionId, new ModeConfiguration { Use = use });
            if(!modeConfigurationResult.Configured)
            {
                m_serverLogger?.LogWarning("The selected instrument's configuration is invalid. Resetting to defaults.");
                // An invalid configuration for the new Use is replaced by the default state
                // instead of failing the call.
                await ResetState(connectionId);
            }

            // Returns true even after the reset path.
            return true;
        }

        public async Task SetGroupMode(string connectionId, InstrumentGroupMode groupMode)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetGroupMode(connectionId, groupMode));
                return;
            }

            if (!HasControl(connectionId)) throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogInfo($"[Instrument] Set Group Mode to {groupMode}");
            // Setting the same group mode again does nothing, including the lock changes below.
            if (m_groupMode != groupMode)
            {
                m_groupMode = groupMode;

                // Interference mode clears the lock. Single-transponder mode sets the lock and
                // deactivates the current mode, which stops its transmitters.
                if (groupMode == InstrumentGroupMode.PimInterference)
                {
                    //reset lock in case interference mode was locked
                    SetLocked(connectionId, false);
                }
                else if (groupMode == InstrumentGroupMode.SingleTransponder)
                {
                    //if single mode is locked automatically lock in single transponder mode to ensure DTP times are correctly calculated
                    SetLocked(connectionId, true);
                    //stop transmitters if in single transponder mode
                    await m_modes[m_mode].Deactivate();
                    m_modes[m_mode].Measurement -= OnMeasurement;
                }
            }
        }

        public void SetLocked(string connectionId, bool locked)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => SetLocked(connectionId, locked));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Only a caller with control, or a null id, can set or clear the lock here.
            // UnlockMaster clears it with no check.
            m_locked = locked;
        }

        public async Task SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetLowNoiseSpectrumMode(connectionId,lowNoiseMode));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            
            // The flag is stored in the state that the current Use selects.
            var state = Use == Use.Engineering ? m_state : m_productionState;
            state.LowNoiseSpectrumMonitor = lowNoiseMode;

            // Measurements are paused around the transmitter power change so no samples are taken
            // mid-transition.
            if (m_mode == ModeId.SpectrumMonitor)
            {
                // Only in Spectrum Monitor mode does the change reach the transmitters
                // immediately. In other modes the flag is just stored.
                try
                {
                    if (lowNoiseMode)
                    {
                        // Entering low-noise mode shuts the transmitters down, and leaving it
                        // powers and biases them again. In both cases measurements are paused
                        // around the change.
                        await m_modes[m_mode].PauseMeasurements();
                        ShutDownTransmitters();
                        await m_modes[m_mode].ResumeMeasurements();
                    }
                    else
                    {
                        await m_modes[m_mode].PauseMeasurements();
                        PowerAndBiasTransmitters();
                        await m_modes[m_mode].ResumeMeasurements();
                    }
                }
                catch (Exception e)
                {
                    // Failures are only logged, and the stored flag stays changed.
                    m_instrumentLogger?.LogError("[Instrument.SetLowNoiseSpectrumMode] Exception.", e);
                }
                
            }
        }

        /// <summary>
        /// No control check. Any client may poll. Measurements and results are handed over once:
        /// each is copied and then cleared for this client only.
        /// </summary>
        public PollData Poll(string connectionId)
        {
            // No thread hop. Fields are read on the caller's thread, and locks are taken only
            // around the client buffers.
            var ret = new PollData();

            ret.InstrumentId =m_id;
            ret.Master = m_master;
            ret.Locked = m_locked;

            ret.InterlockDoorOpen = m_interlockDoorOpen;
            ret.Use = Use;
            BpimState state = Use == Use.Engineering ? m_state : m_productionState;

            // Lists and dictionaries are copied, so the caller never holds the state's own
            // collections.
            ret.Products = new List<Product>(state.Products);
            ret.RxPorts = new Dictionary<string, FrontPort>(state.RxPorts);
            ret.TxPorts = new Dictionary<string, FrontPort>(state.TxPorts);

            // In RTF mode every reported port is replaced by the RTF port.
            if (m_mode == ModeId.Rtf)
            {
                foreach (var kvp in state.RxPorts)
                {
                    // e.g. every named Rx and Tx port reports the RTF port while RTF mode is
                    // current.
                    ret.RxPorts[kvp.Key] = state.Rtf.RtfPort;
                }
                foreach (var kvp in state.TxPorts)
                {
                    ret.TxPorts[kvp.Key] = state.Rtf.RtfPort;
                }
            }

            ret.TxSweepStep_kHz = state.TxSweepStep_kHz;
            ret.TestPortCableLosses_dB = new Dictionary<FrontPort, double>(state.TestPortCableLosses_dB);
            ret.Rx.SweepRange_kHz = new Range(state.Rx.SweepRange_kHz);
            ret.Rx.SweepStep_kHz = state.Rx.SweepStep_kHz;

            ret.Mode = m_mode;
            ret.Configured = m_modes[m_mode].ConfigurationStatus.Configured;
            ret.Paused = m_modes[m_mode].Paused;
            // These fields always come from the machine state, even when Use selects production.
            ret.LowNoiseSpectrumMode = m_state.LowNoiseSpectrumMonitor;
            ret.PeakHold = m_state.PeakHold;
            ret.TxPowersLinked = m_state.TxPowersLinked;
            ret.TriggerMode = m_state.TriggerMode;
            ret.SingleTriggerTestTime_s = m_state.SingleTriggerTestTime_s;
            ret.TestStepIndex = m_runner.TestStepIndex;
            // The runner's current step is looked up by SerialNumber, which for BPIM is
            // "frontEnd,transceiver".
            ret.StepId = m_runner.GetInstrumentTestStep(SerialNumber);
            ret.Testing = m_runner.Testing;

            ret.TransceiverIsOpen = m_bpim.Transceiver.IsOpen;
            // Live values come from the hardware only while the transceiver is open.
            if (m_bpim.Transceiver.IsOpen)
            {
                // The Tx entries come from PollData itself. Each one is filled from the hardware
                // and from the state that Use selects.
                foreach (var txDataKvp in ret.Tx)
                {
                    var id = txDataKvp.Key;
                    var txData = txDataKvp.Value;

                    var txState = state.Tx[id];
                    var tx = m_bpim.Transceiver.Tx[id];
                    txData.State = (PollData.PollTxState)tx.State;
                    txData.Enabled = tx.Enabled;
                    txData.On = tx.On;
                    txData.PowerSetpoint_dBm = tx.DutPowerSetpoint_dBm;
                    // e.g. 43.456 is reported as 43.46, and a missing reading is reported as null.
                    txData.Power_dBm = (tx.DutPower_dBm.HasValue) ? (double?)Math.Round(tx.DutPower_dBm.Value, 2) : null;
                    txData.PowerOk = tx.PowerOk;
                    // The set-point frequency comes from the state, while the actual frequency
                    // comes from the hardware.
                    txData.FrequencySetPoint_kHz = txState.Frequency_kHz;
                    txData.Frequency_kHz = tx.Frequency_kHz;
                    txData.SweepRange_kHz = new Range(txState.SweepRange_kHz);
                    txData.Temperature_degC = tx.Temperature_degC;
                }
            }
            else
            {
                // With the transceiver closed, each Tx reports off, with state setpoints and no
                // power reading. Temperature and actual frequency are not set.
                foreach (var txDataKvp in ret.Tx)
                {
                    var id = txDataKvp.Key;
                    var txData = txDataKvp.Value;

                    var txState = state.Tx[id];
                    txData.State = PollData.PollTxState.Off;
                    txData.Enabled = false;
                    txData.On = false;
                    txData.PowerOk = false;
                    txData.PowerSetpoint_dBm = txState.PowerSetpoint_dBm;
                    txData.Power_dBm = null;
                    txData.FrequencySetPoint_kHz = txState.Frequency_kHz;
                    txData.SweepRange_kHz = new Range(txState.SweepRange_kHz);
                }
            }

            // Temperature is always reported as 0.0 here.
            ret.Rtf = new PollData.PollRtfData
            {
                Status = (PollData.PollRangerState)m_bpim.Transceiver.RangerStatus,
                Temperature_degC = 0.0,
                VelocityFactor = state.Rtf.RtfVelocityFactor,
                MaxDistance_m = state.Rtf.RtfMaxDistance_m,
                Products = new List<Product>(state.Rtf.RtfImProducts),
                Tx1FrequencyRange_kHz = new Range(state.Rtf.RtfTx1FrequencyRange_kHz),
                Tx2FrequencyRange_kHz = new Range(state.Rtf.RtfTx2FrequencyRange_kHz),
                PerformReturnLossSweep = state.Rtf.RtfPerformReturnLossSweep,
                RlSweepRange_kHz = new Range(state.Rtf.RtfRlFrequencyRange_kHz)
            };

            if (m_modes.ContainsKey(ModeId.Rtf))
            {
                ret.Rtf.SweepState = ((MeasurementModes.RtfMode)m_modes[ModeId.Rtf]).SweepState;
                ret.Rtf.SweepProgress = m_modes[ModeId.Rtf].SweepProgress;
                ret.Rtf.Calibrated = ((MeasurementModes.RtfMode)m_modes[ModeId.Rtf]).RtfCalibrated;
            }
            else
            {
                // Instruments without RTF report an idle, uncalibrated RTF with zero progress.
                ret.Rtf.SweepState = RtfSweepState.Idle;
                ret.Rtf.SweepProgress = 0.0;
                ret.Rtf.Calibrated = false;
            }

            lock (m_measurementLock)
            {
                // An unknown connection returns the snapshot without measurements or results.
                if (!m_measurements.ContainsKey(connectionId))
                {
                    return ret;
                }

                ret.Measurements = new Dictionary<ModeId, MeasurementData>();
                foreach (var kvp in m_measurements[connectionId])
                {
                    // Each measurement is sent out as a new MeasurementData built from the
                    // buffered one.
                    ret.Measurements.Add(kvp.Key,new MeasurementData(kvp.Value));
                }
                // Swapping in an empty dictionary means each measurement reaches this client only
                // once.
                m_measurements[connectionId] = new Dictionary<ModeId, MeasurementData>();
            }

            lock (m_testResultLock)
            {
                if (!m_testResults.ContainsKey(connectionId))
                {
                    // Reached when the id is in m_measurements but not in m_testResults, e.g.
                    // between the two adds or the two removes.
                    return ret;
                }

                ret.Results = new Dictionary<int, StepResult>(m_testResults[connectionId]);
                m_testResults[connectionId] = new Dictionary<int, StepResult>();
            }

            return ret;
        }

        public async Task SetTonesOn(string connectionId, bool tonesOn)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetTonesOn(connectionId, tonesOn));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);
            
            // The current mode decides how its tones are switched.
            await m_modes[m_mode].SetTonesOn(tonesOn);
        }

        /// <summary>
        /// Blocking single-transmitter switch. It waits up to 10 s for biasing to finish, refuses
        /// while Major alarms exist (forcing both tones off), then waits up to 5 s for the change
        /// to take effect.
        /// </summary>
        public void SetTxOn(string connectionId, TransmitterID id, bool on)
        {
            if (InvokeRequired)
            {
                // This overload blocks the calling thread, including during the hop.
                RunOnInstrumentThread(() => SetTxOn(connectionId, id, on));
                return;
            }
            m_instrumentLogger?.LogDebug($"[Instrument] Setting Tone: {id} - {on}");
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            if (on && m_bpim.Transceiver.Tx[id].State == TxState.Off)
            {
                throw new InvalidOperationException($"Unable to switch Tone {id} on. The transmitter is not powered on.");
            }

            if (on && m_bpim.Transceiver.Tx[id].State == TxState.Biasing)
            {
                var startTime = Environment.TickCount;

                // Thread.Sleep holds the instrument thread, so nothing else queued there runs
                // during this wait.
                while (m_bpim.Transceiver.Tx[id].State == TxState.Biasing)
                {
                    Thread.Sleep(10);
                    // Subtracting TickCount values stays correct across the 32-bit wrap.
                    if (Environment.TickCount - startTime > 10000)
                    {
                        throw new TimeoutException($"Failed to switch transmitter {id} on while biasing");
                    }
                }
            }

            if (on)
            {
                // Major alarms on either transmitter or on the receiver block switching any
                // transmitter on.
                if (HasRxErrors || HasTxErrors(TransmitterID.Tx1) || HasTxErrors(TransmitterID.Tx2))
                {
                    try
                    {
                        m_bpim.SetTxOn(TransmitterID.Tx1, false);
                        m_bpim.SetTxOn(TransmitterID.Tx2, false);
                    }
                    catch (Exception e)
                    {
                        m_instrumentLogger?.LogError("[Instrument] Setting Tx tones off failed.", e);
                    }

                    throw new InvalidOperationException(Strings.T("AlarmsEncountered"));
                }
            }

            m_bpim.SetTxOn(id, on);

            var switchStart = Environment.TickCount;
            // Switching off also waits for the hardware to confirm the change.
            while (m_bpim.Transceiver.Tx[id].On != on)
            {
                Thread.Sleep(10);
                if (Environment.TickCount - switchStart > 5000)
                {
                    throw new TimeoutException($"Failed to switch transmitter {id} within 5 seconds");
                }
            }

            if (on)
            {
                // e.g. TxTimeout_s of 60 arms a single 60000 ms shot, and each later switch-on
                // restarts it.
                m_txOntimer.Change(TxTimeout_s * 1000, Timeout.Infinite);
            }
            else
            {
                // The timer is cleared only when neither transmitter is still on.
                if (m_bpim.Transceiver.Tx[TransmitterID.Tx1].On == false && m_bpim.Transceiver.Tx[TransmitterID.Tx2].On == false)
                {
                    // Switching one transmitter off while the other stays on leaves the timer
                    // running.
                    m_txOntimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Async two-transmitter switch. Fast Rx polling is suspended while switching and restored
        /// on the timeout paths and on success.
        /// </summary>
        public async Task SetTxOn(string connectionId, bool tx1On, bool tx2On)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetTxOn(connectionId, tx1On, tx2On));
                return;
            }
            m_instrumentLogger?.LogInfo($"[Instrument] Setting Tones On - {tx1On}, {tx2On}");
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Only the transmitters being switched on must be powered. Requesting off needs no
            // check.
            if ((tx1On && m_bpim.Transceiver.Tx[TransmitterID.Tx1].State == TxState.Off) ||
                (tx2On && m_bpim.Transceiver.Tx[TransmitterID.Tx2].State == TxState.Off))
            {
                throw new InvalidOperationException("Unable to switch Tones on. The transmitter is not powered on.");
            }

            if (tx1On || tx2On)
            {
                if (HasRxErrors || HasTxErrors(TransmitterID.Tx1) || HasTxErrors(TransmitterID.Tx2))
                {
                    try
                    {
                        m_bpim.SetTxOn(TransmitterID.Tx1, false);
                        m_bpim.SetTxOn(TransmitterID.Tx2, false);
                    }
                    catch (Exception e)
                    {
                        m_instrumentLogger?.LogError("[Instrument] Setting Tx tones off failed.", e);
                    }

                    throw new InvalidOperationException(Strings.T("AlarmsEncountered"));
                }
            }

            m_bpim.Transceiver.EnableFastRxPoll = false;

            var biasTicks = Environment.TickCount;

            while ((tx1On && m_bpim.Transceiver.Tx[TransmitterID.Tx1].State == TxState.Biasing) ||
                (tx2On && m_bpim.Transceiver.Tx[TransmitterID.Tx2].State == TxState.Biasing))
            {
                // Task.Delay gives the instrument thread back between checks, so other queued work
                // can run there, unlike in the blocking overload.
                await Task.Delay(10);
                // A lost connection ends the wait at once instead of waiting out the timeout.
                if (!m_bpim.Transceiver.IsOpen)
                {
                    throw new ConnectionException("Instrument connection has been lost");
                }
                if (Environment.TickCount - biasTicks > 10000)
                {
                    m_bpim.Transceiver.EnableFastRxPoll = true;
                    throw new TimeoutException("Failed to switch transmitter on while biasing");
                }
            }
            // Each transmitter is set independently, so a failure on one still lets the other
            // switch. The wait loop below then times out.
            try
            {
                m_bpim.SetTxOn(TransmitterID.Tx1, tx1On);
            }
            catch (Exception e)
            {
                m_instrumentLogger?.LogError($"[Instrument] Setting Tx1 {tx1On} failed.",e);
            }
            try
            {
                m_bpim.SetTxOn(TransmitterID.Tx2, tx2On);
            }
            catch (Exception e)
            {
                m_instrumentLogger?.LogError($"[Instrument] Setting Tx2 {tx2On} failed.", e);
            }

            var txOnOffTicks = Environment.TickCount;
            // Both transmitters must reach their requested states, including any that were asked
            // to switch off.
            while (m_bpim.Transceiver.Tx[TransmitterID.Tx1].On != tx1On || m_bpim.Transceiver.Tx[TransmitterID.Tx2].On != tx2On)
            {
                await Task.Delay(10);
                if (!m_bpim.Transceiver.IsOpen)
                {
                    throw new ConnectionException("Instrument connection has been lost");
                }

                // A sweep still running 2 s into switching on is stopped, so the tones can settle.
                if (m_bpim.Transceiver.Sweeper.Running && (tx1On || tx2On) && (Environment.TickCount - txOnOffTicks > 2000))
                {
                    m_bpim.Transceiver.Sweeper.StopSweep(legacyBehaviour: true);
                }

                // The door opening during the switch forces both tones off and returns without an
                // exception, and without arming the timer.
                if (m_interlockDoorOpen)
                {
                    var notification = new Notification(NotificationType.Alarm, Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message"), "");
                    m_notificationManager.AddNotification(notification);
                    m_bpim.SetTxOn(TransmitterID.Tx1, false);
                    m_bpim.SetTxOn(TransmitterID.Tx2, false);
                    return;
                }

                if (Environment.TickCount - txOnOffTicks > 5000)
                {
                    m_bpim.Transceiver.EnableFastRxPoll = true;
                    throw new TimeoutException("Failed to switch transmitters within 5 seconds");
                }
            }

            m_bpim.Transceiver.EnableFastRxPoll = true;

            if (tx1On || tx2On)
            {
                // Re-armed on every switch-on, so the limit counts from the most recent switch.
                m_txOntimer.Change(TxTimeout_s * 1000, Timeout.Infinite);
            }
            else
            {
                // Switching both transmitters off always disarms the timer.
                m_txOntimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread when the one-shot timer fires. The warning is shown only if
        /// a tone is still on, but the tones are switched off in every case.
        /// </summary>
        private async void TxOnTimeout(object state)
        {
            try
            {
                // The tone check only decides whether to warn. The switch-off below happens either
                // way.
                if (m_bpim.Transceiver.Tx[TransmitterID.Tx1].On || m_bpim.Transceiver.Tx[TransmitterID.Tx2].On)
                {
                    // AddNotification with a null id passes the control check and hops onto the
                    // instrument thread from the timer's thread.
                    AddNotification(null, new Notification(NotificationType.Warning,
                        "Tx On Time out",
                        "The transmitters have been switched off",
                        $"The transmitters have been left on for longer than {TxTimeout_s}s and will now be turned off to prevent potential damage"));

                }
                m_instrumentLogger?.LogWarning("Tx Timer has timed out. Switching off RF");
                // SetTonesOn also hops, and the null id passes control whoever is master.
                await SetTonesOn(null, false);
            }
            catch (Exception e)
            {
                m_instrumentLogger?.LogError("[Instrument] TxOnTimeout. Unable to switch off transmitters.",e);
            }
        }

        public Dictionary<ModeId, MeasurementData> GetMeasurements()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetMeasurements);
            }
            var ret = new Dictionary<ModeId, MeasurementData>();
            foreach (var kvp in m_modes)
            {
                // Every mode's data is collected, active or not, keyed by mode id.
                ret.Add(kvp.Key, kvp.Value.GetData());
            }

            return ret;
        }

        public async Task Reset(string connectionId = null)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => Reset(connectionId));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogDebug("[Instrument] Measurement Mode Reset");
            // Reset and ResetPeaks act only on the current mode.
            await m_modes[m_mode].Reset();
        }

        public async Task ResetPeaks(string connectionId = null)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => ResetPeaks(connectionId));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogDebug("[Instrument] Measurement Peaks Reset");
            await m_modes[m_mode].ResetPeaks();
        }

        public async Task Trigger(string connectionId,bool switchTxOn, bool tx1On = true, bool tx2On = true)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => Trigger(connectionId, switchTxOn, tx1On, tx2On));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogDebug("[Instrument] Trigger Measurement");
            if (switchTxOn)
            {
                // The same connection id is passed on, so the control check runs again and passes.
                await SetTxOn(connectionId, tx1On, tx2On);
                // Power is confirmed before the mode is triggered. A timeout there switches the
                // tones off, rethrows and skips the trigger.
                await WaitForPowerOk(connectionId);
            }
            // The trigger goes to the current mode whether or not tones were switched here.
            await m_modes[m_mode].Trigger();
        }

        public async Task WaitForPowerOk(string connectionId = null)
        {
            if (InvokeRequired)
            {
                m_instrumentLogger?.LogDebug("Instrument. Waiting for power ok - InvokeRequired");
                await RunOnInstrumentThread(() => WaitForPowerOk(connectionId));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            try
            {
                m_instrumentLogger?.LogDebug("Instrument. Waiting for power ok");
                await m_bpim.Transceiver.WaitForPowerOk();
            }
            catch (TimeoutException)
            {
                // Only a timeout switches the tones off, and the exception is then rethrown
                // unchanged. Other exceptions pass straight through.
                await SetTonesOn(connectionId, false);
                throw;
            }
        }

        public async Task StopMeasurement(string connectionId = null)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => StopMeasurement(connectionId));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_modes[m_mode].StopMeasurement();
        }

        /// <summary>
        /// The current mode is deactivated while the state is replaced, so it never runs on
        /// half-imported settings. The option adjustments are re-applied to match construction, and
        /// only the machine state is saved.
        /// </summary>
        public async Task ResetState(string connectionId = null)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => ResetState(connectionId));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogInfo($"[Instrument] Reset State. Use: {Use}");
            await m_modes[m_mode].Deactivate();
            m_modes[m_mode].Measurement -= OnMeasurement;
            // Only the state matching the current Use is re-imported from the default file.
            if (Use == Use.Engineering)
            {
                m_state.Import(m_defaultState); 
            }
            else
            {
                m_productionState.Import(m_defaultState);
            }
            // The same option adjustments as in the constructor. SetFullBand and SetDualPort edit
            // m_state and the production defaults whichever state was imported.
            if (InstrumentType == InstrumentType.Bpim)
            {
                if (m_bpim.FrontEnd.OptionB)
                {
                    SetFullBand();
                }

                if (m_bpim.FrontEnd.OptionD || m_bpim.FrontEnd.OptionF)
                {
                    SetDualPort();
                }
            }
            m_modes[m_mode].Measurement += OnMeasurement;
            await m_modes[m_mode].Activate();
            // The production state is not saved after a reset.
            if (Use == Use.Engineering)
                m_state.Save();
        }


        public ModeId GetMode()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetMode);
            }
            return m_mode;
        }

        /// <summary>
        /// Switching to PimPal first forces Use to unify. Only machine use remembers the mode in
        /// state. Re-selecting an inactive current mode re-activates it.
        /// </summary>
        public async Task SetMode(string connectionId, ModeId mode)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetMode(connectionId, mode));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogInfo($"[Instrument] Set Mode: {m_mode} -> {mode}");
            // Checked before anything is deactivated, so an unsupported mode leaves the current
            // mode running.
            if (!m_modes.ContainsKey(mode))
            {
                throw new ArgumentException($"Mode {mode} is not supported by this instrument");
            }

            if (m_mode != mode)
            {
                //deactivate mode
                {
                    // The old mode is stopped and its events detached before m_mode changes.
                    await m_modes[m_mode].Deactivate();
                    m_modes[m_mode].Measurement -= OnMeasurement;
                }

                if (mode == ModeId.PimPal)
                {
                    // SetUse runs while m_mode still names the old mode, so its Configure call
                    // reaches the mode just deactivated.
                    await SetUse(connectionId, Use.Calibration);
                }
                m_mode = mode;
                //activate mode
                {
                    m_modes[m_mode].Measurement += OnMeasurement;
                    await m_modes[m_mode].Activate();


                    //save state
                    if (Use == Use.Engineering)
                        m_state.Mode = m_mode;
                }
            }
            else
            {
                // Re-selecting the current mode while it is active does nothing.
                if (!IsModeActive(mode))
                {
                    //deactivate events
                    m_modes[m_mode].Measurement -= OnMeasurement;
                    m_modes[m_mode].Measurement += OnMeasurement;
                    //re-activate mode
                    await m_modes[m_mode].Activate();
                }
            }
        }

        public bool IsModeActive(ModeId mode)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => IsModeActive(mode));
            }
            if (!m_modes.ContainsKey(mode))
            {
                return false;
            }
            // True only for the current mode, and only when that mode reports itself active.
            return (m_mode == mode) && m_modes[mode].Active;
        }

        public async Task<ModeConfigurationResult> Configure(string connectionId, ModeConfiguration configuration)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(() => Configure(connectionId, configuration));
            }

            m_instrumentLogger?.LogInfo($"[Instrument] Configure Mode - {configuration}");
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);
            
            // Machine use restores the saved mode and starts it straight away under single
            // trigger. Production use forces Time mode unless the mode is Time or PIM.
            if (configuration.Use != null)
            {
                if (configuration.Use == Use.Engineering)
                {
                    // Switches to the remembered mode. If it is already current and active,
                    // nothing changes.
                    await SetMode(connectionId, m_state.Mode);

                    if (m_state.TriggerMode == TriggerMode.Single)
                    {
                        //start mode
                        await SetPaused(connectionId,false);
                    }
                }
                else
                {
                    //enforce Time/PIM mode for any SpecMon or RTF settings when user is production
                    if (configuration.Use == Use.Production && (m_mode != ModeId.Time && m_mode != ModeId.Pim))
                    {
                        // Use is assigned here only on this branch, before SetMode runs.
                        Use = configuration.Use.Value;
                        await SetMode(connectionId, ModeId.Time);
                    }
                }
            }

            // The configuration is applied to whatever mode is current after the Use handling
            // above.
            var result = await m_modes[m_mode].Configure(configuration);

            // Invalid configurations raise a notification only under engineering use. The result
            // is returned either way.
            if (Use == Use.Engineering && !result.Configured)
            {
                var notification = new Notification(NotificationType.Error,
                                         "Invalid Configuration",
                                         $"Unable to perform measurement",
                                         result.ConfigurationErrorMessage);

                NotificationManager.AddNotification(notification);
                m_instrumentLogger?.LogWarning("[Instrument] Invalid Configuration - "+result.ConfigurationErrorMessage);
            }
            return result;
        }


        public List<Product> GetProducts()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetProducts);
            }
            // Returns the machine state's own list, not a copy, whatever the Use.
            return State.Products;
        }

        public async Task ExportPlotData(string pimUnits)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => ExportPlotData(pimUnits));
                return;
            }
            await m_modes[m_mode].ExportPlotData(pimUnits);
        }

        public Task<bool> CalibrateDTP(string connectionId)
        {
            if (InvokeRequired)
            {
                // The Task from the mode is handed back here without being awaited.
                return RunOnInstrumentThread(() => CalibrateDTP(connectionId));
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            return m_modes[m_mode].StartDtpCalibration();
        }

        public async Task CancelRTFSweep(string connectionId)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => CancelRTFSweep(connectionId));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Outside RTF mode, cancelling only switches the tones off.
            if (m_mode != ModeId.Rtf)
            {
                //if in time or spectrum monitor mode, turn off tones (in case they are on from measuring a different mode like PIM when using RTF)
                await SetTonesOn(connectionId, false);
            }
            else
            {
                await ((MeasurementModes.RtfMode)m_modes[m_mode]).StopSweeping();
            }
        }

        public async Task SetPaused(string connectionId, bool paused)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetPaused(connectionId, paused));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            if (paused)
            {
                m_instrumentLogger?.LogInfo($"[Instrument] Pausing Mode - {m_mode}");
                // Pausing suspends only the current mode's measurements. m_status stays as it is.
                await m_modes[m_mode].PauseMeasurements();
            }
            else
            {
                m_instrumentLogger?.LogInfo($"[Instrument] Resuming Mode - {m_mode}");
                await m_modes[m_mode].ResumeMeasurements();
            }
        }

        public InstrumentConfiguration GetConfiguration(bool includeBands)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetConfiguration(includeBands));
            }

            // A new configuration is generated on each call, separate from the stored field.
            return InstrumentConfigurationManager.GenerateInstrumentConfiguration(m_instrumentName, m_instrumentType, m_bpim, includeBands);
        }

        public List<Notification> GetNotifications()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetNotifications);
            }
            return m_notificationManager.Notifications;
        }

        public void AddNotification(string connectionId, Notification notification)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => AddNotification(connectionId, notification));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_notificationManager.AddNotification(notification);
        }

        public void RemoveNotification(string connectionId, int id)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => RemoveNotification(connectionId, id));
                return;
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_notificationManager.RemoveNotification(id);
        }

        public void ClearNotifications(string connectionId)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => ClearNotifications(connectionId));
                return;
            }
            // Without control the call returns quietly instead of throwing.
            if (!HasControl(connectionId))
                return; //lock is not required to dismiss old alarms

            m_notificationManager.ClearNotifications();
        }

        public Dictionary<FrontPort, List<Sweep>> GetPimPalFactorySweeps(CharacterisationConfiguration configuration)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetPimPalFactorySweeps(configuration));
            }
            // The PimPal entry exists in both mode tables, so this reaches the shared PimPal mode
            // even when another mode is current.
            return (m_modes[ModeId.PimPal] as MeasurementModes.PimPalMode)?.GetPimPalFactorySweeps(configuration);
        }

        public Dictionary<FrontPort, List<Sweep>> GetPimPalFieldSweeps(CharacterisationConfiguration configuration)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetPimPalFieldSweeps(configuration));
            }
            return (m_modes[ModeId.PimPal] as MeasurementModes.PimPalMode)?.GetPimPalFieldSweeps(configuration);
        }

        public void SetSupportedAceBands(string connectionId, string aceSerialNumber, List<string> supportedBands)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => SetSupportedAceBands(connectionId, aceSerialNumber, supportedBands));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            (m_modes[ModeId.PimPal] as MeasurementModes.PimPalMode)?.SetSupportedAceBands(aceSerialNumber, supportedBands);
        }

        public bool InitialisePimPalFieldSteps(string connectionId, string configurationXml, string unifyServerVersion, Verification verification)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => InitialisePimPalFieldSteps(connectionId, configurationXml, unifyServerVersion, verification));
            }
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // The XML string is parsed from a UTF-8 memory stream into one or more configurations.
            var configurations = CharacterisationConfiguration.Load(new MemoryStream(Encoding.UTF8.GetBytes(configurationXml)));

            return InitialisePimPalFieldSteps(connectionId, configurations, unifyServerVersion, verification);
        }

        /// <summary>
        /// This overload does not hop. The string overload calls it after already hopping.
        /// </summary>
        public bool InitialisePimPalFieldSteps(string connectionId, IEnumerable<CharacterisationConfiguration> configurations, string unifyServerVersion, Verification verification)
        {
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);
            return (m_modes[ModeId.PimPal] as MeasurementModes.PimPalMode)?.InitialisePimPalFieldSteps(configurations, unifyServerVersion, verification) ?? false;
        }

        public Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> GetPimPalFieldSteps()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetPimPalFieldSteps);
            }
            return (m_modes[ModeId.PimPal] as MeasurementModes.PimPalMode)?.GetPimPalFieldSteps();
        }

        public async Task StartPimPalSweep(string connectionId, CharacterisationConfiguration configuration, Sweep sweep, SweepType type)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => StartPimPalSweep(connectionId, configuration, sweep, type));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // SetMode makes PimPal current and changes the use first, so the cast on the next line
            // finds the PimPal mode.
            await SetMode(connectionId, ModeId.PimPal);

            await (m_modes[m_mode] as MeasurementModes.PimPalMode)?.StartPimPalSweep(configuration, sweep, type, true);
        }

        public async Task StopPimPalSweep(string connectionId)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => StopPimPalSweep(connectionId));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Outside PimPal mode the cast is null, and the call completes at once.
            await ((m_modes[m_mode] as MeasurementModes.PimPalMode)?.StopPimPalSweep() ?? Task.CompletedTask);
        }

        public async Task StartPimPalStep(string connectionId, FrontPort port, CalStepId calStep)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => StartPimPalStep(connectionId, port, calStep));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await SetMode(connectionId, ModeId.PimPal);

            await (m_modes[m_mode] as MeasurementModes.PimPalMode)?.StartPimPalStep(port, calStep);
        }

        public string GetPimPalFieldResultCollection()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetPimPalFieldResultCollection);
            }

            // Reads the current mode, so outside PimPal mode it returns null.
            return (m_modes[m_mode] as MeasurementModes.PimPalMode)?.GetPimPalFieldResultCollection();
        }

        public void ClearPimPalFieldResultCollection(string connectionId)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => ClearPimPalFieldResultCollection(connectionId));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            (m_modes[m_mode] as MeasurementModes.PimPalMode)?.ClearPimPalFieldResultCollection();
        }

        public bool UpdateVerificationResult(string connectionId, Verification verification)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => UpdateVerificationResult(connectionId, verification));
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // A result code maps to instruction steps, whose text becomes the stored message.
            // Without a code, the message is cleared.
            if(verification.ResultCode.HasValue)
            {
                var instructionSteps = Verification.GetInstructionSteps(verification.ResultCode.Value);
                LastVerificationMessage = (m_modes[m_mode] as MeasurementModes.PimPalMode)?.GetInstructions(instructionSteps);
            }
            else
            {
                LastVerificationMessage = "";
            }
            // Outside PimPal mode nothing is updated and false is returned.
            return (m_modes[m_mode] as MeasurementModes.PimPalMode)?.UpdateVerificationResult(verification) ?? false;
        }

        public string GetLastPimPalVerificationResultMessage(string connectionId)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetLastPimPalVerificationResultMessage(connectionId));
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            return LastVerificationMessage;
        }

        private bool CopyCalibrationFileToIbaUsb(string connectionId)
        {
            if (InvokeRequired)
                return RunOnInstrumentThread(() => CopyCalibrationFileToIbaUsb(connectionId));
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // The iBA USB drive is found by its volume label, which must equal the transceiver
            // serial without its first two characters. Only the first matching drive is tried.
            var serialNo = m_bpim.Transceiver.SerialNumber.Substring(2);
            // Every drive is checked in turn. Errors reading one drive are logged, and the next
            // drive is tried.
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                try
                {
                    // e.g. a transceiver serial "AB1234" needs a removable, ready drive labelled
                    // "1234".
                    if ((drive.DriveType == DriveType.Removable) &&
                        drive.IsReady &&
                        (drive.VolumeLabel == serialNo))
                    {
                        try
                        {
                            var path = Path.Combine(drive.RootDirectory.ToString(), "Calibration.xml");
                            if (File.Exists(path))
                            {
                                // An existing Calibration.xml is kept as a timestamped .bak next
                                // to the copy before being overwritten.
                                var oldpath = path.Contains(".") ? path.Substring(0, path.LastIndexOf('.')) : path;
                                // "Calibration.xml" becomes
                                // "Calibration.<yyyy-MM-dd_hh-mm-sstt>.bak", using local time on a
                                // 12-hour clock with an AM/PM marker.
                                oldpath += "." + DateTime.Now.ToString("yyyy-MM-dd_hh-mm-sstt") + ".bak";
                                File.Move(path, oldpath);
                                m_instrumentLogger?.LogInfo("Updated Calibration file copied to iBA USB drive");
                            }

                            // The transceiver's calibration file then overwrites the copy on the
                            // drive.
                            File.Copy(m_bpim.Transceiver.Calibration.CalFile,path,true);
                            return true;
                        }
                        catch (Exception e)
                        {
                            // A copy failure becomes a notification, and the loop then ends
                            // without trying other drives.
                            var notification = new Notification(NotificationType.Error,"Failed to copy calibration file to instrument",e.Message,e.ToString());
                            NotificationManager.AddNotification(notification);
                        }
                        break;
                    }
                }
                catch (Exception e)
                {m_instrumentLogger?.LogError("[IBATransceiverManager] Error reading drive.", e);
                    continue;
                }
            }
            return false;
        }

        public bool SetCalibrationInfo(string connectionId, DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId)
        {
            if (InvokeRequired)
                return RunOnInstrumentThread(() => SetCalibrationInfo(connectionId, calDate, calDueDate, signature, calibrationEventId));
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            bool copied = false;
            // The signature string is either "tc" or "fe,tc". With one signature the front end
            // gets an empty signature.
            var signatures = signature.Split(',');
            string tcSig;
            string feSig="";
            // e.g. "s1" updates the transceiver only, and "s1,s2" gives s1 to the front end and s2
            // to the transceiver. Three or more parts raise an error notification and return false
            // before anything changes.
            switch(signatures.Length)
            {
                case 1:
                    //only one signature received, only update TC
                    tcSig = signatures[0];
                    break;
                case 2:
                    feSig = signatures[0];
                    tcSig = signatures[1];
                    break;
                default:
                    NotificationManager.AddNotification(
                        new Notification(NotificationType.Error,
                         "Invalid signatures received",
                         $"Invalid number of calibration signatures received: {signatures.Length}",
                         ""));
                    return false;
            }

            try
            {
                // The transceiver is updated first. A failure here stops before any copy or
                // front-end update.
                m_bpim.Transceiver.Calibration.SetCalibrationInfo(calDate, calDueDate, tcSig, calibrationEventId);
                m_instrumentLogger?.LogInfo($"Updated calibration dates. Cal: {calDate}, Due: {calDueDate}");
            }
            catch (Exception e)
            {
                m_instrumentLogger?.LogError("Error updating calibration dates.",e);
                NotificationManager.AddNotification(
                    new Notification(NotificationType.Error,
                        "Error updating Calibration file",
                        e.Message,
                        ""));
                return false;
            }

            // The transceiver file has already been updated at this point. A failed copy to the
            // iBA or iQA only produces a warning, and the call still succeeds.
            if (InstrumentType == InstrumentType.Iba)
            {
                copied = CopyCalibrationFileToIbaUsb(connectionId);
                if (!copied)
                {
                    m_instrumentLogger?.LogWarning("Calibration files have been updated in PIM Server, but were not successfully copied to the iBA");
                    NotificationManager.AddNotification(
                        new Notification(NotificationType.Error, "Error copying new Calibration file to iBA",
                            "The calibration file for this instrument has been updated in PIM Server, but could not be copied to the iBA", ""));
                }
            }
            if (InstrumentType == InstrumentType.Iqa)
            {
                // The server uploads the transceiver's calibration file to the iQA, matched by
                // serial number.
                copied = m_bpimServer.UploadCalibrationFileToIqa(m_bpim.Transceiver.SerialNumber, m_bpim.Transceiver.Calibration.CalFile);
                if (!copied)
                {
                    m_instrumentLogger?.LogWarning("Calibration files have been updated in PIM Server, but were not successfully copied to the iQA");
                    NotificationManager.AddNotification(
                        new Notification(NotificationType.Error, "Error copying new Calibration file to iQA",
                            "The calibration file for this instrument has been updated in PIM Server, but could not be copied to the iQA", ""));
                }
            }
            if (InstrumentType == InstrumentType.Bpim)
            {
                try
                {
                   // For BPIM, the front end gets the same dates and its own signature, which is
                   // empty when only one was supplied.
                   m_bpim.FrontEnd.Calibration.SetCalibrationInfo(calDate, calDueDate, feSig, calibrationEventId, m_bpim.FrontEnd); //also calculate bandwidth
                }
                catch (Exception e)
                {
                    m_instrumentLogger?.LogError("Error updating FE calibration dates.", e);
                    NotificationManager.AddNotification(
                        new Notification(NotificationType.Error,
                            "Error updating FrontEnd Calibration file",
                            e.Message,
                            ""));
                    // A front-end failure returns false, although the transceiver calibration was
                    // already updated.
                    return false;
                }
            }
            // The system configuration refresh runs in the background and is not awaited.
            _ = Task.Run(() => m_bpimServer.UpdateSystemConfiguration(false));

            //necessary because if calibration was updated with cal signature chain disabled, the bpim server file wasn't updated
            if (!copied)
            {
                // copied is set only for iBA and iQA, so BPIM and simulated instruments always log
                // this warning.
                m_instrumentLogger?.LogWarning("Calibration files have been updated in PIM Server, but were not successfully copied to the instrument");
            }

            // The event is raised only when a calibration event id was supplied.
            if (calibrationEventId != null)
                CalibrationInfoUpdated?.Invoke(this, new EventArgs<int>(calibrationEventId.Value));

            return true;
        }

        public string GetTransceiverCalibration()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetTransceiverCalibration);
            }
            using (var ms = new MemoryStream())
            {
                // The calibration is written in its own version.
                m_bpim.Transceiver.Calibration.Write(ms, m_bpim.Transceiver.Calibration.Version);
                // Writing leaves the stream position at the end, so the stream is rewound before
                // being read back as text.
                ms.Seek(0, SeekOrigin.Begin);
                return new StreamReader(ms).ReadToEnd();
            }
        }

        public string GetFrontEndCalibration()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => GetFrontEndCalibration());
            }

            if (InstrumentType != InstrumentType.Bpim)
            {
                throw new InvalidOperationException($"This instrument ({InstrumentType}) does not have a FrontEnd calibration file");
            }

            using (var ms = new MemoryStream())
            {
                m_bpim.FrontEnd.Calibration.Write(ms);
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(ms))
                    return sr.ReadToEnd();
            }
        }

        public bool SetRtfCalibrationDate(string connectionId, DateTime calDate, DateTime calDueDate, string rtfSerialNumber)
        {
            if (InvokeRequired)
                return RunOnInstrumentThread(() => SetRtfCalibrationDate(connectionId, calDate, calDueDate, rtfSerialNumber));
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Instruments without a ranger reject the call with an exception.
            if(m_bpim.Transceiver.Ranger == null)
            {
                throw new InvalidOperationException("This instrument does not support RTF");
            }

            return m_bpim.Transceiver.Ranger.SetRtfCalibrationDate(calDate, calDueDate, rtfSerialNumber);
        }

        public ProductionState GetProductionState()
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(GetProductionState);
            }

            // The results are copied into a new dictionary, while Name and Test are the runner's
            // own objects.
            return new ProductionState
            {
                Name = m_runner.Name,
                Test = m_runner.Test,
                Results = m_runner.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
            };
        }

        /// <summary>
        /// The runner-editing members from here on share one pattern: hop, check control, then make
        /// a single runner call.
        /// </summary>
        public void NewTest(string connectionId, string name)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => NewTest(connectionId, name));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.NewTest(name);
        }

        public async Task DeleteTest(string connectionId, string name)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => DeleteTest(connectionId, name));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.DeleteTest(name);
        }

        public async Task SelectTest(string connectionId, string name)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SelectTest(connectionId, name));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            // Passes true, unlike the false used by Start and RemoveClient when they reselect the
            // remembered test.
            await m_runner.SelectTest(name, true);

            // An empty name still goes to the runner, but the remembered test name is kept.
            if (!string.IsNullOrEmpty(name))
            {
                m_state.ProductionTestName = name;
            }

        }

        public void SetTestMetadata(string connectionId, Metadata metadata, bool triggerEvent)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => SetTestMetadata(connectionId, metadata, triggerEvent));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.SetTestMetadata(metadata, triggerEvent);
        }

        public void SetTestPimUnits(string connectionId, string pimUnits)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => SetTestPimUnits(connectionId, pimUnits));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.SetTestPimUnits(pimUnits);
        }

        public async Task NewTestStep(string connectionId, int position, StepConfiguration configuration)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => NewTestStep(connectionId, position, configuration));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.NewTestStep(position, configuration);
        }

        public async Task NewStep(string connectionId, int testStepId, int position, StepConfiguration configuration)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => NewStep(connectionId, testStepId, position, configuration));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.NewStep(testStepId, position, configuration);
        }

        public async Task DeleteTestStep(string connectionId, int id)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => DeleteTestStep(connectionId, id));
                return;
            }


            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.DeleteTestStep(id);
        }

        public async Task DeleteStep(string connectionId, int id)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => DeleteStep(connectionId, id));
                return;
            }


            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.DeleteStep(id);
        }

        public async Task MoveTestStep(string connectionId, int id, int position)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => MoveTestStep(connectionId, id, position));
                return;
            }


            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            await m_runner.MoveTestStep(id, position);
        }

 
        public void ConfigureTestStep(string connectionId, int id, StepConfiguration configuration)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => ConfigureTestStep(connectionId, id, configuration));
                return;
            }


            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.ConfigureTestStep(id, configuration);
        }
        public void ConfigureStep(string connectionId, int id, StepConfiguration configuration)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => ConfigureStep(connectionId, id, configuration));
                return;
            }


            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.ConfigureStep(id, configuration);
        }


        public async Task SetTesting(string connectionId, bool enabled, bool autoConfigureForNextTest)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetTesting(connectionId, enabled, autoConfigureForNextTest));
                return;
            }

            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_instrumentLogger?.LogDebug($"[Instrument] Production Mode SetTesting - {enabled}");
            if (enabled)
            {
                try
                {
                    // Start and stop failures are reported as notifications and logged, not
                    // thrown.
                    await m_runner.StartTesting(autoConfigureForNextTest);
                }
                catch (Exception e)
                {
                   
                    NotificationManager.AddNotification(
                            new Notification(NotificationType.Error,
                                             "Could not start Production Test",
                                             e.Message,
                                             ""));
                    m_instrumentLogger?.LogError("[Instrument] Could not start Production Test.",e);
                }
            }
            else
            {
                try
                {
                    await m_runner.StopTesting();
                }
                catch (Exception e)
                {
                    
                    NotificationManager.AddNotification( new Notification(
                            NotificationType.Error,
                            "Error while stopping Production Test",
                            e.Message,
                            ""));
                    
                    m_instrumentLogger?.LogError("[Instrument] Could not stop Production Test.", e);
                }
            }
        }

        /// <summary>
        /// No thread hop here. The runner is called on the caller's thread.
        /// </summary>
        public void NextTestStep(string connectionId)
        {
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.NextStep();
        }

        public void ContinueStepMeasurement(string connectionId)
        {
            // Dispose and Pause also call this with a null id, which always passes the control
            // check.
            if (!HasControl(connectionId))
                throw new Exception(CONTROL_ERROR);

            m_runner.ContinueStepMeasurement();
        }
        public ModeConfigurationResult ValidateConfiguration(ModeId mode, ModeConfiguration configuration)
        {
            // No hop and no control check. An unsupported mode makes the dictionary indexer throw
            // KeyNotFoundException.
            return m_modes[mode].ValidateConfiguration(configuration);
        }

        public void PrintTestReport(string connectionId, string pimUnits, string language,  bool detailedFilename, bool generateZipFile)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => PrintTestReport(connectionId, pimUnits, language, detailedFilename, generateZipFile));
                return;
            }

            // Without control, the report request is dropped without any error.
            if (!HasControl(connectionId))
                return;

            // Whether reports go into per-instrument folders comes from the system configuration
            // at call time.
            m_runner.PrintTestReport(pimUnits, language, m_softwareVersion, detailedFilename, generateZipFile,m_bpimServer.SystemConfigurationManager.ReportsUseInstrumentFolders);
        }

        /// <summary>
        /// Each result is copied into every client's pending results. A later result for the same
        /// step id overwrites the earlier one.
        /// </summary>
        void OnRunnerResultChanged(object sender, ResultEventArgs e)
        {
            lock (m_testResultLock)
            {
                foreach (var clientResults in m_testResults.Values)
                {
                    // Results reach every connected client, master or not.
                    clientResults[e.Id] = e.Result;
                }
            }
        }

        /// <summary>
        /// Delegates for the AISG events forwarded above. The modem delegate carries no argument.
        /// </summary>
        public delegate void AisgDeviceDelegate(string id);

        public delegate void AisgModemDelegate();

        public delegate void AisgNodeDelegate(string id);

        public delegate void AisgScanDelegate(DateTime dt);

        public delegate void ModemOverCurrentDelegate(bool overCurrent);

    }
}
