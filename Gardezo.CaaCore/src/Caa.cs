using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva;
using Gardezo.CaaCore.Iwa;

namespace Gardezo.CaaCore;

using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml;
using Platform;
using Platform.Collections;
using Platform.ProtoMan;
using Platform.Resources;
using Stream = System.IO.Stream;

/// <summary>
/// Base for an analyzer connection. Subclasses supply the transport and device protocol. This class
/// owns the configuration, reference plane, battery alarms and the ordered event queue that every
/// public event except StateChanged is raised through.
/// </summary>
public abstract class Caa
{
    #region Properties

    /// <summary>
    /// Used automatically on connect. Value represents whether not+914 MHz corrections are read from configuration
    /// or set by configuration file.
    /// </summary>
    public bool ConfigOverride { get; private set; } = false;

    /// <summary>
    /// Minimum frequency step used for all calculations
    /// </summary>
    public double MinimumStepSize_kHz => Configuration.InputFrequencyStep_kHz;

    /// <summary>
    /// Intermediate Frequency used for mixing
    /// </summary>
    public double IntermediateFrequency_kHz => Configuration.Rx.IntermediateFrequency_kHz;

    #endregion

    #region Fields

    protected ChargingMode m_chargingMode = ChargingMode.Off;

    #region CAA State

    /// <summary>
    /// Starts Disconnected; IsConnected compares against this value by enum order, so states past
    /// Connecting count as connected.
    /// </summary>
    private CaaState m_state = CaaState.Disconnected;

    #endregion // CAA State

    #region Identification

    /// <summary>
    /// Get the string uniquely identifying this instance/class from all others.
    /// </summary>
    public String Identifier { get; private set; }

    /// <summary>
    /// Get the device type this instance represents.
    /// </summary>
    public DeviceType DeviceType { get; private set; }

    #endregion // Identification

    #region CaaState

    /// <summary>
    /// Get the current state of the CAA. This is accessed by a thread no matter
    /// what and simultaneously changed by other threads.
    /// </summary>
    public CaaState State
    {
        get => m_state;

        protected set
        {
            // Setting the same state again is a no-op, so StateChanged only fires on a real
            // transition.
            if (value == m_state) { return; }

            CaaState oldState = m_state;
            m_state = value;

            // StateChanged is raised directly on the setting thread, not through Events, so it can
            // run before queued events that were added earlier.
            StateChanged?.Invoke(this, oldState, m_state);
        }
    }

    #endregion // CaaState

    #region Events

    /// <summary>
    /// Event queue for firing events sequentially. This is used to fire events sequentially
    /// on another thread. See also: <see cref="Caa.FireConnected"/>
    /// </summary>
    public ActionQueue Events { get; private set; }

    #endregion // Events

    #region IDeviceInformation

    public Task<uint> GetTimerCountAsync() => SyncGetTimerAsync();

    #endregion // IDeviceInformation

    #region Model and Config Version

    /// <summary>
    /// Only gets the model number that we use as the config identifier (first nn-nnn).
    /// </summary>
    public async Task<string> GetConfigModelNumberAsync()
        => string.Join("-", (await GetModelNumberAsync()).Split('-').Take(2));

    #endregion // Model and Config Version

    #region Firmware

    /// <summary>
    /// Release version used to create the distributed firmware image in binary format.
    /// Information is always available from the object, whether the image is connected to or not.
    /// </summary>
    public VersionInfo FirmwareVersionInfo { get; protected set; }


    #region Logging

    protected Logger m_logger;

    #endregion

    public class ImageSection
    {
        public string Name;
        public ulong Location;
        public ulong InstructionLength;
        public byte BytesPerInstruction;
        public byte[] Data;
    }

    #endregion // Firmware

    protected CaaInfo m_info;
    protected RawAdcValues m_adcValues;
    protected CaaSweeper m_sweeper;
    protected CaaTransmitter m_transmitter;
    protected CaaReceiver m_receiver;
    protected Dictionary<SynthType, CaaSynth> m_synths;
    protected CaaReflectometer m_reflectometer;
    protected CaaTransometer m_transometer;

    #region Configuration

    protected CaaConfiguration m_configuration;

    public async Task LoadConfigurationAsync(IResourceProvider provider, string coreConfigDir)
    {
        // The file name is built as <dir>/<model>-<core version>.xml; for model "12-345" with core
        // version 3 that is "12-345-3.xml".
        string configModelNumber = await GetConfigModelNumberAsync();
        ConfigurationVersions configVersions = await GetConfigurationVersionsAsync();
        string coreConfigFile = coreConfigDir
            + Path.DirectorySeparatorChar + configModelNumber
            + "-" + configVersions.Core + ".xml";

        // ConfigOverride is reset to false right before the check, so the configuration file is
        // always read here.
        ConfigOverride = false;
        // Skip check if config override is enabled. Don't use configuration file to
        // get correction. 
        if (!ConfigOverride)
        {
            // When no file exists for the reported core version, "<model>-0.xml" is used instead.
            // It is opened without an existence check, so a missing fallback surfaces as whatever
            // GetStream throws.
            if (!provider.FileExists(coreConfigFile))
            {
                // Default to using nn-nnn-0.xml if no latest configuration file is available
                coreConfigFile = coreConfigDir
                    + Path.DirectorySeparatorChar + configModelNumber
                    + "-0.xml";
            }

            using (Stream configStream = provider.GetStream(coreConfigFile, FileMode.Open, FileAccess.Read))
                m_configuration.ReadXml(configStream, (String includePath) =>
                {
                    // Include paths inside the configuration are resolved relative to the same
                    // config directory, not relative to the including file.
                    using (Stream stream = provider.GetStream(coreConfigDir + Path.DirectorySeparatorChar + includePath, FileMode.Open, FileAccess.Read))
                    using (XmlReader reader = XmlReader.Create(stream))
                        return XDocument.Load(reader);
                });
        }

        // Alarms are reset before their range changes so state from a previous configuration does
        // not carry over. Each range runs from the configured percentage up to 100.
        m_batteryWarningAlarm.Reset();
        m_batteryWarningAlarm.Range = new Platform.Range(
            m_configuration.Battery.Warning_percent, 100);

        m_batteryShutdownAlarm.Reset();
        m_batteryShutdownAlarm.Range = new Platform.Range(
            m_configuration.Battery.Shutdown_percent, 100);
    }

    public CaaConfiguration Configuration => m_configuration;

    #endregion

    #region Reference Plane Calibration

    /// <summary>
    /// Reference plane.  Setting a new instance will detach and un-subscribe to events of the old instance
    /// Assumes it raises the status changed event upon creation so all clients are notified.
    /// </summary>
    public CaaReferencePlaneData ReferencePlane
    {
        get => m_referencePlane;
        set
        {
            // Reassigning the same instance keeps the existing subscription and raises nothing.
            if (m_referencePlane == value)
            {
                return;
            }

            // The old instance is unsubscribed so its later status changes no longer reach
            // clients.
            if (m_referencePlane != null)
            {
                m_referencePlane.StatusChanged -= OnReferencePlaneStatusChanged;
            }

            m_referencePlane = value;
            if (m_referencePlane != null)
            {
                m_referencePlane.StatusChanged += OnReferencePlaneStatusChanged;
            }
            else
            {
                // Clearing the plane (null) leaves no instance to raise its status, so an
                // Empty-to-Empty change is raised here and clients refresh.
                OnReferencePlaneStatusChanged(this, new ChangeEventArgs<CalStatus>(CalStatus.Empty, CalStatus.Empty));
            }
        }
    }

    public event EventHandler<ChangeEventArgs<CalStatus>> ReferencePlaneStatusChanged;
    private void OnReferencePlaneStatusChanged(object sender, ChangeEventArgs<CalStatus> e)
    {
        // Re-raised with this Caa as sender, so subscribers see the analyzer rather than the data
        // object.
        ReferencePlaneStatusChanged?.Invoke(this, e);
    }

    private CaaReferencePlaneData m_referencePlane = new CaaReferencePlaneData();

    #endregion

    #region TransometerCalibration

    /// <summary>
    /// Calibration from TX power to expected RX power in transometer
    /// </summary>
    public TransometerData TransometerCalibration { get; set; } = new TransometerData();

    #endregion

    #region Modules

    public CaaReflectometer Reflectometer => m_reflectometer;
    public CaaTransometer Transometer => m_transometer;
    public Spectrometer Spectrometer => m_spectrometer;

    #endregion

    protected Spectrometer m_spectrometer;

    #endregion // Fields

    #region Constructors

    /// <summary>
    /// Alarms and the event queue exist from construction, before any connect or configuration
    /// load; alarm ranges are only set by LoadConfigurationAsync.
    /// </summary>
    public Caa(string identifier, DeviceType deviceType)
    {
        // Set properties.
        Identifier = identifier;
        DeviceType = deviceType;

        // Instantiate newables.
        Events = new ActionQueue();
        m_logger = new Logger(null, true);

        m_batteryWarningAlarm = new(this);
        m_batteryShutdownAlarm = new(this);

        // Exceptions thrown by queued handlers are reported through Error rather than lost on the
        // queue thread.
        Events.UnhandledException += OnUnhandledException;
    }

    #endregion // Constructors

    #region Connections

    /// <summary>
    /// Contains information about known connection options and is
    /// populated by comm library extensions.
    /// </summary>
    public ConcurrentDictionary<ConnectionType, ConnectionInfo> ConnectionOptions { get; } = new();

    public CommunicationMode CommsMode { get; protected set; } = CommunicationMode.Standard;

    #endregion // Connections

    #region Events

    #region StateChanged

    public delegate void StateChangedHandler(Caa caa, CaaState from, CaaState to);
    public event StateChangedHandler StateChanged;

    #endregion // StateChanged

    #region StatusUpdate

    public delegate void StatusUpdateHandler(Caa sender, string description, int progress);
    public event StatusUpdateHandler StatusUpdate;

    #endregion // StatusUpdate

    #region Connected

    /// <summary>
    /// Fires when the device is connected. Does not fire automatically when firing reconnect.
    /// </summary>
    public event EventHandler Connected;

    #endregion // Connected

    #region Disconnected

    /// <summary>
    /// Fires when the current connection is closed either manually or in response to an error.
    /// </summary>
    public event EventHandler<ExceptionEventArgs> Disconnected;

    #endregion // Disconnected

    #region Error

    /// <summary>
    /// Fires when an error is encountered. Multiple messages may fire.
    /// </summary>
    public event EventHandler<ExceptionEventArgs> Error;

    #endregion // Error

    #region OnPollDataReceived

    /// <summary>
    /// Indirectly (via polling) informs the background polling thread that all
    /// waiting I/O operations have completed. This triggers an update to the UI at
    /// which point we can mark the poll data as ready for other consumers to
    /// consume.
    /// </summary>
    public event EventHandler PollDataReceived;

    #endregion // OnPollDataReceived

    #region FirmwareUploaded

    /// <summary>
    /// Triggered when the firmware has been completely uploaded.
    /// </summary>
    public event EventHandler FirmwareUploaded;

    #endregion // FirmwareUploaded

    #region ThroughputDataReceived

    // A firmware version of this event existed. To prevent confusion we're using the IC method here.
    public delegate void ThroughputDataHandler(Caa sender, double kBps);

    /// <summary>
    /// Triggered when a new throughput data result comes in. This replaces
    /// an old invalid message.
    /// </summary>
    public event ThroughputDataHandler ThroughputDataReceived;

    #endregion ThroughputDataReceived

    #endregion

    #region Reflectometer

    /// <summary>
    /// Bluetooth RSSI.
    /// Even though this is BT only, it must be in CAA and not CaaBluetooth so it can be used in the UI
    /// with a nullable like other CAACore values.  There is no good way for a client to handle changing
    /// communication types at runtime without branching to know which to query from.
    /// </summary>
    public int BluetoothRssi { get; set; }

    #endregion Reflectometer

    protected bool m_polling = false;
    public bool Polling => m_polling;

    #region CaaState Helpers

    /// <summary>
    /// Determine if the connection has been established.
    /// </summary>
    public bool IsConnected => m_state > CaaState.Connecting;

    #endregion // CaaState Helpers

    #region Information

    public virtual CaaInfo Info => m_info;
    public RawAdcValues RawAdcValues => m_adcValues;

    #endregion // Information

    #region Measurements

    public CaaSweeper Sweeper => m_sweeper;
    public CaaTransmitter Transmitter => m_transmitter;
    public CaaReceiver Receiver => m_receiver;
    public IReadOnlyDictionary<SynthType, CaaSynth> Synth => m_synths;

    #endregion // Measurements

    #region Alarms

    protected readonly Alarm m_batteryWarningAlarm;
    protected readonly Alarm m_batteryShutdownAlarm;

    public Alarm BatteryWarningAlarm => m_batteryWarningAlarm;
    public Alarm BatteryShutdownAlarm => m_batteryShutdownAlarm;

    #endregion // Alarms

    #region Operations

    #region Logging

    protected void Log(string message, params object[] args)
    {
        // Prefixes the concrete type name; the message is then also a format string for args, so
        // literal braces in it must be doubled.
        m_logger.Log(String.Format("[{0}] {1}", GetType().Name, message),
            args);
    }

    #endregion // Logging

    #region Calibration

    internal abstract List<double[]> Calibrate(SweepData sweepData,
        SerializableSortedList<double, double> temperatureCoefficients = null);

    #endregion // Calibration

    #region Connections

    /// <summary>
    /// Connection data of the device if we're connected.
    /// </summary>
    public ConnectionInfo Connection { get; private set; }

    /// <summary>
    /// Opens a connection to the analyzer. This is shorthand for the following:
    /// <code>
    /// var manager = Caa.GetManager();
    /// manager.GetConnections();
    /// manager.ConnectAsync(connection, version, updateIfNewer);
    /// </code>
    /// </summary>
    /// <param name="connection">An available connection</param>
    /// <param name="coreFirmwareVersion">See: CaaManager.ConnectAsync</param>
    /// <param name="updateIfNewer">See: CaaManager.ConnectAsync</param>
    /// <returns>Pass-through of the return value of CaaManager.ConnectAsync</returns>
    public Task ConnectAsync(ConnectionInfo connection, Version coreFirmwareVersion = null, bool updateIfNewer = false)
    {
        Connection = connection;
        return DoConnectAsync(coreFirmwareVersion, updateIfNewer);
    }

    public async Task<string> StoreFactoryCalibrationAsync()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Analyzer connection must be opened to save calibration.");
        }

        // Polling is stopped so poll traffic does not interleave with the file transfer. The
        // finally block restarts it even if save or upload throws.
        try
        {
            StopPolling();

            // Save our calibration locally
            string fileName = Path.Combine(CaaResources.CALIBRATION_PATH, Identifier + ".iva");
            FactoryCalibration.Save(fileName);

            // Send calibration file
            await StoreCalFileAsync(fileName);

            return fileName;
        }
        finally
        {
            StartPolling();
        }
    }

    public async Task<string> LoadFactoryCalibrationAsync()
    {
        if (!IsConnected)
            throw new InvalidOperationException("Analyzer must be connected to load calibration.");

        try
        {
            StopPolling();

            string cacheFileName = Path.Combine(CaaResources.CALIBRATION_PATH, Identifier + ".iva");
            Console.WriteLine($"[Caa] Attempting to load calibration file '{cacheFileName}'");

            // The device file is downloaded only when the cache is missing or stale; otherwise the
            // local copy is opened directly.
            if (!await IsCachedCalFileValidAsync(cacheFileName))
                await LoadCalFileAsync(cacheFileName);

            FactoryCalibration.Open(cacheFileName);

            return cacheFileName;
        }
        finally
        {
            StartPolling();
        }
    }

    /// <summary>
    /// The cache counts as valid only if its UTC last-write time equals the device's
    /// stored-calibration date and its length matches exactly. Any copy or touch that changes the
    /// timestamp forces a reload.
    /// </summary>
    internal async Task<bool> IsCachedCalFileValidAsync(string cacheFileName)
    {
        if (!File.Exists(cacheFileName))
            return false;

        var calInfo = await GetCalibrationInfoAsync();
        var cacheFile = new FileInfo(cacheFileName);

        return calInfo.CalibrationStoredDate == cacheFile.LastWriteTimeUtc && calInfo.Size_bytes == (ulong)cacheFile.Length;
    }

    #endregion // Connections

    public abstract Task<InstrumentState> GetInstrumentStateAsync();

    public abstract Task SetInstrumentStateAsync(InstrumentState value);

    public abstract List<InstrumentState> SupportedInstrumentStates { get; }

    public abstract List<MeasurementType> SupportedMeasurementTypes { get; }

    public abstract Task<uint> StartRFSyncAsync(
        SyncRole role,
        double frequency_kHz,
        bool verify,
        ushort threshold,
        uint sync_ticks = 0);

    public abstract Task<TransometerSyncState> GetTransometerSyncStateAsync();

    public abstract Task<uint> SyncGetRxVerifyCountAsync();

    public abstract Task SyncAdjustTimerAsync(int count);

    public abstract Task SetupCalibrationAsync(
        InstrumentState state,
        AdcParams adcParams);

    public abstract Features GetFeatures();

    public abstract Task SetFeaturesAsync(Features value);

    public abstract Task<MeasurementMode> GetMeasurementModeAsync();

    public abstract Task StartMeasurementAsync(MeasurementMode mode);

    public abstract Task StopMeasurementAsync();

    public abstract Task<CaaPortSweepData> GetSweepDataAsync();

    public abstract Task<CaaSimpleSweepData> GetSimpleSweepDataAsync();

    public abstract Task SetupSweepAsync(
        InstrumentState state, 
        Dictionary<SynthType, SynthOperation> synthOps,
        List<Platform.Range> sweepRanges_kHz,
        uint numberSweeps,
        LoInjectionSide injectionSide,
        double altFreq_kHz,
        bool simpleData);

    public abstract Task SetupRxSwitchingAsync(
        bool rxSwitchingEnabled,
        ushort rxHighFreq_MHz,
        ushort rxHighThreshold,
        float rxHighSlope,
        ushort rxLowFreq_MHz,
        ushort rxLowThreshold,
        float rxLowSlope);

    /// Unit identification
    public abstract Task<string> GetSerialNumberAsync();

    public abstract Task SetSerialNumberAsync(string value);
    public abstract Task<string> GetModelNumberAsync();
    public abstract Task SetModelNumberAsync(string value);
    public abstract Task<string> GetBuildStandardAsync();
    public abstract Task SetBuildStandardAsync(string value);
    public abstract string DefaultDeviceBootVersion { get; }
    public abstract Task<string> GetDeviceBootVersionAsync();
    public abstract Task<ConfigurationVersions> GetConfigurationVersionsAsync();
    public abstract Task SetConfigurationVersionsAsync(ConfigurationVersions value);
    public abstract VersionInfo ClientVersionInfo { get; }

    public abstract void StartThroughputTest(int words = 150, int loops = 20);
    public abstract void StopThroughputTest();

    public abstract Task<CalibrationInfo> GetCalibrationInfoAsync();
    public abstract Task LoadCalFileAsync(string cacheFileName);
    public abstract Task StoreCalFileAsync(string sourceFileName);

    /// Firmware writing
    public abstract Task FirmwareUploadAsync(Stream stream, bool reconnect = false, bool updateBootloader = false);

    /// <summary>
    /// The FileStream opened here is passed on and not disposed by this method, and
    /// updateBootloader is always false on this path.
    /// </summary>
    public Task FirmwareUploadAsync(FileInfo fileInfo, bool reconnect = false)
        => FirmwareUploadAsync(new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read), reconnect);

    // BLE Specific
    public abstract Task BluetoothLeNcpFirmwareUpdateAsync(Stream stream);
    public abstract Task<uint> BluetoothLeInitAsync();
    public abstract Task<uint> BluetoothLeStartAsync();
    public abstract Task<uint> BluetoothLeStopAsync();
    public abstract Task<ushort> BluetoothLeGetStateAsync();
    public abstract Task<uint> BluetoothLeGetStatusAsync();
    public abstract Task<bool> BluetoothLeGetConnectedAsync();
    public abstract Task<BtLeDiagnosticData> BluetoothLeGetDiagDataAsync();
    public abstract Task<BtLeTxPowerData> BluetoothLeGetTxPowerDataAsync();
    public abstract Task<uint> BluetoothLeSetTxPowerAsync(double min_dBm, double max_dBm);
    public abstract Task<BtLeConnectionParams> BluetoothLeGetConnectionParamsAsync();
    public abstract Task<uint> BluetoothLeSayHelloAsync();
    public abstract Task<uint> BluetoothLeSendMsgAsync(string msg);
    public abstract Task<string> BluetoothLeReadMsgAsync();
    public abstract Task<uint> BluetoothLeStartPeriodicAdvertisingAsync();
    public abstract Task<uint> BluetoothLeStopPeriodicAdvertisingAsync();
    public abstract Task<uint> BluetoothLeGetPeriodicAdvertisingStatusAsync();

    // Calibration helpers
    public abstract CaaFactoryCalibration FactoryCalibration { get; }
    public abstract void ClearFactoryCalibration();

    #region Connections
    protected abstract Task DoConnectAsync(Version coreFirmwareVersion, bool updateIfNewer);
    public abstract Task DisconnectAsync(bool turnOff = false);
    #endregion // Connections

    #region Common Operations

    /// <summary>
    /// Control charging.
    /// </summary>
    public abstract ChargingMode GetChargingMode();
    public abstract Task SetChargingModeAsync(ChargingMode value);

    public abstract Task<uint> GetEEPROMWriteCountAsync();

    /// <summary>
    /// Get the ADC parameters.
    /// </summary>
    public abstract Task<AdcParams> GetAdcParamsAsync();

    /// <summary>
    /// Set the ADC parameters.
    /// </summary>
    public abstract Task SetAdcParamsAsync(AdcParams value);

    /// <summary>
    /// Get ADC mode.
    /// </summary>
    public abstract Task<AdcMode> GetAdcModeAsync();

    /// <summary>
    /// Set ADC mode.
    /// </summary>
    public abstract Task SetAdcModeAsync(AdcMode value);

    public abstract List<AdcMode> SupportedAdcModes { get; }

    /// <summary>
    /// Get the clock correction ppm that is current active
    /// </summary>
    public abstract Task<float> GetCorrectionPPMAsync();

    /// <summary>
    /// Update clock correction, effective immediately
    /// </summary>
    public abstract Task SetCorrectionPPMAsync(float value);

    public abstract void StartPolling();
    public abstract void StopPolling();

    /// <summary>
    /// Get the latest polled data.
    /// </summary>
    public abstract Task<CaaInfo> PollAsync();

    /// <summary>
    /// Identify an analyzer to user.
    /// </summary>
    public abstract Task IdentifyAsync(ushort timeout_ms);

    /// <summary>
    /// Perform a reset.
    /// </summary>
    public abstract Task ResetAsync();
    #endregion // Common Operations

    #region Protoman Version

    public abstract VersionInfo ProtomanVersionInfo { get; }

    #endregion // Protoman Version

    #region Sync Timing

    public abstract Task<uint> TicksToMillisecondsAsync(uint ticks);
    public abstract Task SyncSetTimerAsync(uint count);
    public abstract Task<uint> SyncGetTimerAsync();

    #endregion // Sync Timing

    #region USB Settings

    public abstract void SetUSBLatencyTimer(byte timeout_ms = 16);

    #endregion // USB Settings

    #region Comm Mode Settings

    // Set communication mode to BT or USB.
    public abstract Task SetCommunicationModeAsync(CommunicationMode mode);

    // Perform a manual Bluetooth Sync operation.
    public abstract Task BluetoothSyncAsync();

    #endregion // Comm Mode Settings

    #region Sync Guid 

    /// <summary>
    /// Get clock piconet clock value in seconds
    /// </summary>
    public abstract Task GetPiconetClockAsync();

    /// <summary>
    /// Get current Guid sync pulse
    /// </summary>
    public abstract Task<Guid> GetSyncGuidAsync();

    /// <summary>
    /// Set remote guid value for bt piconet detection
    /// </summary>
    public abstract Task SetSyncGuidAsync(Guid value);

    #endregion // Sync Guid 

    #endregion // Operations

    #region Event Support

    /// <summary>
    /// Close the connection, and raise the *Disconnected* event.
    /// </summary>
    protected virtual void FireDisconnected(Exception e = null)
    {
        // Every Fire* method queues its handler on Events, so subscribers run on the queue thread
        // in the order the events were added.
        Events.Add(() =>
        {
            Disconnected?.Invoke(this, new ExceptionEventArgs(e));
        });
    }

    /// <summary>
    /// Raises the error event.
    /// </summary>
    /// <param name="error">The message reported by the device.</param>
    /// <param name="e">Optional. The exception reported.</param>
    protected virtual void FireError(string error, Exception e = null)
    {
        Events.Add(() =>
        {
            Error?.Invoke(this, new ExceptionEventArgs(new CaaException(error, e)));
        });
    }

    /// <summary>
    /// Pushes the CAA class' event for connected to the event queue.
    /// Using the event queue guarantees that the events will be fired in
    /// the order they were pushed, regardless of threads.
    /// </summary>
    protected virtual void FireConnected()
    {
        Events.Add(() =>
        {
            Connected?.Invoke(this, System.EventArgs.Empty);
        });
    }

    /// <summary>
    /// Raises the StatusUpdate event.
    /// </summary>
    /// <param name="description">The user-friendly description.</param>
    protected void FireStatusUpdate(string description, int progress = 0)
    {
        Events.Add(() =>
        {
            StatusUpdate?.Invoke(this, description, progress);
        });
    }

    /// <summary>
    /// Updates alarms.
    /// </summary>
    protected virtual void UpdateAlarms()
    {
        // Update battery alarms.
        if (m_info.BatteryPercentage > 0)
        {
            // Shutdown is updated before warning; keep this order if alarm handlers depend on it.
            m_batteryShutdownAlarm.Update(m_info.BatteryPercentage);
            m_batteryWarningAlarm.Update(m_info.BatteryPercentage);
        }
    }

    /// <summary>
    /// Informs observers that a new data has been received. This fires
    /// asynchronously so it's possible it may fire after other messages.
    /// </summary>
    protected void FirePollDataReceived()
    {
        Events.Add(() =>
        {
            // Runs on the queue thread at dispatch time, so it uses the Info and temperature
            // current then, not those at the time of queuing. The reference plane is validated and
            // alarms updated before subscribers are told.
            ReferencePlane?.Validate(DateTime.UtcNow, Info.ControlBoardTemp_C.Value, Configuration.Reflectometer.LoInjectionSide);
            UpdateAlarms();
            PollDataReceived?.Invoke(this, null);
        });
    }

    /// <summary>
    /// Raise the FirmwareUploaded event.
    /// </summary>
    protected void FireFirmwareUploaded()
    {
        Events.Add(() =>
        {
            FirmwareUploaded?.Invoke(this, System.EventArgs.Empty);
        });
    }

    /// <summary>
    /// Raise the ThroughputDataReceived event.
    /// </summary>
    /// <param name="kBps"></param>
    protected void FireThroughputDataReceived(double kBps)
    {
        Events.Add(() =>
        {
            ThroughputDataReceived?.Invoke(this, kBps);
        });
    }

    /// <summary>
    /// Raised directly, not queued; it is already on the queue's exception path.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Notify user.
        Error?.Invoke(this, new ExceptionEventArgs(new CaaException("Unhandled event exception",
            (Exception)e.ExceptionObject)));
    }

    #endregion // Event Support
}
