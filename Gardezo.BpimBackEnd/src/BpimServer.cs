/*
 * Hosts the back end that watches BPIM, iBA and iQA instruments. The constructor sets up the
 * app-data paths, the connection tables, the notification manager and the system configuration.
 * Initialize then builds the FTDI monitor, the transceiver and front-end managers, AISG, ACE and
 * the servers, and wires up device and timer events. Three power-check handlers, one per
 * transceiver family, poll transceivers on each timer tick. They move each transceiver's
 * configured status, and for iBA and iQA also its front end's status, among NoPower, Available,
 * Idle and NotConnected, and call InstrumentStatusChanged after each change. Initialize must run
 * before any handler or UploadCalibrationFileToIqa, because they dereference managers that only
 * Initialize assigns.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Gardezo.BpimCommon;
using static Gardezo.BpimCommon.SystemConfiguration;
using Gardezo.BpimCore;
using Gardezo.BpimCore.Dtp;
using Gardezo.BpimCore.Transceiver;
using Gardezo.FtdiSharp;
using Wellebex.Bpim;
using Gardezo.Platform;
using Gardezo.BpimCore.Aisg;
using Gardezo.BpimCore.FrontEnd;
using System.Timers;
namespace Gardezo.BpimBackEnd;

/// <summary>
/// BPIM server for monitoring connected BPIM instruments.
/// </summary>
public partial class BpimServer : Server, INotifyPropertyChanged
{
    private readonly ILevelledLogger? m_logger;
    private readonly string m_appDataPath;
    private readonly string m_signedFeaturesPath;
    private readonly string m_configurationFileName;
    private readonly ConcurrentDictionary<string, Instrument> m_instrumentConnections;
    private readonly ConcurrentDictionary<string, InstrumentGroup> m_instrumentGroupConnections;
    private readonly ConcurrentDictionary<string, ModuleStatus> m_systemTransceiversStatus;
    private readonly ConcurrentDictionary<string,PortalClient> m_portalConnections;
    /// <summary>
    /// Running instruments keyed by the integer instrument ID. The power handlers look an
    /// instrument up here by its configured ID and read ClientsCount to decide whether an open
    /// transceiver is still in use.
    /// </summary>
    internal ConcurrentDictionary<int, Instrument> Instruments { get; } = new ();
    internal ConcurrentDictionary<int, InstrumentGroup> InstrumentGroups { get; } = new ();
    /// <summary>
    /// The six manager fields are not assigned by the constructor, so they stay null until
    /// Initialize runs.
    /// </summary>
    public BpimTransceiverManager BpimTransceiverManager;
    public BpimFrontEndManager BpimFrontEndManager;
    public IqaTransceiverManager IqaTransceiverManager;
    public IqaFrontEndManager IqaFrontEndManager;
    public IbaTransceiverManager IbaTransceiverManager;
    public IbaFrontEndManager IbaFrontEndManager;
    private RtfManager m_rtfManager;
    private readonly object m_rtfLinkLock = new ();
    private readonly object m_ibaDetectionLock = new ();
    
    private AisgManager m_aisgManager;
    
    
    private FastCgi.FastCgiServer m_cgiServer;
    private ApiServer m_apiServer;
    private WebServer m_webServer;
    
    private FTDIMonitor m_ftdiMonitor;
    
    private Gardezo.AceDriver.Ace m_ace;
    private readonly NotificationManager m_notificationManager;
    
    /// <summary>
    /// Starts as Starting. The three power handlers below act only when ServerStatus reads Running.
    /// </summary>
    private ServerStatus m_serverStatus = ServerStatus.Starting;

    private readonly object m_connectionLock = new();

    /// <summary>
    /// Fixed table of seven simulated iBA devices, all with no calibration file. The dictionary key
    /// is not always equal to SerialNumber: "SIM_0703A" has serial "SIM_0703A", but "SIM_1800C" has
    /// serial "SIM1800C". A lookup must therefore use the key, not the serial number, for the last
    /// five entries.
    /// </summary>
    private readonly Dictionary<string, SimulatedDevice> m_simDevices = new Dictionary<string, SimulatedDevice>
    {
        {
            "SIM_0703A",
            new SimulatedDevice
            {
                Name = "SIM iBA-0703A",
                Model = "iBA-0703A",
                SerialNumber = "SIM_0703A",
                ConfigurationFile = "iBA-0703A-1.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_0901B",
            new SimulatedDevice
            {
                Name = "SIM iBA-0901B",
                Model = "iBA-0901B",
                SerialNumber = "SIM_0901B",
                ConfigurationFile = "iBA-0901B-1.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_1800A",
            new SimulatedDevice
            {
                Name = "SIM iBA-1800A",
                Model = "iBA-1800A",
                SerialNumber = "SIM_1800A",
                ConfigurationFile = "iBA-1800A-1.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_1800C",
            new SimulatedDevice
            {
                Name = "SIM iBA-1800C",
                Model = "iBA-1800C-1",
                SerialNumber = "SIM1800C",
                ConfigurationFile = "iBA-1800C-1.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_1800F",
            new SimulatedDevice
            {
                Name = "SIM iBA-1800F",
                Model = "iBA-1800F",
                SerialNumber = "SIM1800F",
                ConfigurationFile = "iBA-1800F.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_1921B",
            new SimulatedDevice
            {
                Name = "SIM iBA-1921B",
                Model = "iBA-1921B-1",
                SerialNumber = "SIM1921B",
                ConfigurationFile = "iBA-1921B-1.xml",
                CalibrationFile = null
            }
        },
        {
            "SIM_3501D",
            new SimulatedDevice
            {
                Name = "SIM iBA-3501D",
                Model = "iBA-3501D-1",
                SerialNumber = "SIM3501D",
                ConfigurationFile = "iBA-3501D-1.xml",
                CalibrationFile = null
            }
        }
    };
    
    private readonly object m_systemConfigLock = new();
    
    /// <summary>
    /// Instantiates a BPIM server instance.
    /// </summary>
    /// <param name="appDataPath">Application data folder.</param>
    /// <param name="logger">Optional logger object.</param>
    public BpimServer(string appDataPath, ILevelledLogger? logger = null) 
        : base(logger!)
    {


        // The base constructor receives the same logger. The ! only silences the nullable warning,
        // so null is passed on when no logger is given, and this class guards every use of it with
        // ?.
        m_appDataPath = appDataPath;
        // Only the Features path is composed here. Of the folders, only m_appDataPath is created,
        // just below.
        m_signedFeaturesPath  = Path.Combine(appDataPath,"Features");
        m_logger = logger;
        m_instrumentConnections = new ConcurrentDictionary<string, Instrument>();
        m_instrumentGroupConnections = new ConcurrentDictionary<string, InstrumentGroup>();
        m_portalConnections = new ConcurrentDictionary<string, PortalClient>();
        m_systemTransceiversStatus = new ConcurrentDictionary<string, ModuleStatus>();
        // Created before the folder creation below so that a failure there can already be recorded
        // as a notification.
        m_notificationManager = new NotificationManager(logger);

        SoftwareVersion = SoftwareInfo.Version;

        try
        {
            // A folder that already exists is not an error for CreateDirectory. Any exception is
            // turned into an Error notification, and construction carries on with the same path.
            Directory.CreateDirectory(m_appDataPath);
        }
        catch (Exception exception)
        {
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, $"Failed to create folder {m_appDataPath}", "", exception.Message));
        }
        
        // Assigned before CreateSystemConfiguration runs, as the last step of construction.
        m_configurationFileName = Path.Combine(m_appDataPath,"SystemConfiguration.xml");
    
        CreateSystemConfiguration();
    }

    public void Initialize()
    {
        // The order below matters. The FTDI monitor must exist first because the RTF, transceiver,
        // iBA front-end and AISG managers are all handed it. UpdateSystemConfiguration runs only
        // after every manager exists. The servers are created before any device event is
        // subscribed.
        m_logger?.LogDebug($"[BpimServer] Initialize.");
        // Get the FTDI monitor instance and scan comms ports for connected devices
        
        m_ftdiMonitor = new FTDIMonitor();
        try
        {
            // A failed USB scan is only recorded. The same monitor instance is still passed to
            // every manager and subscribed to afterwards.
            m_ftdiMonitor.ScanConnectedDevices();
        }
        catch (Exception exception)
        {
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, $"Failed to scan USB devices", "", exception.Message));
        }

        // Create the BPIM core manager and load the default configuration file.
        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating RTF Manager.");
        // Reads its configuration from the Configuration/RTF subfolder, and also gets the app-data
        // folder and the FTDI monitor.
        m_rtfManager = new RtfManager(
            Path.Combine("Configuration", "RTF"),
            m_appDataPath,
            m_ftdiMonitor,
            m_logger);
        
        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating BPIM Transceiver Manager.");
        // NLog's Debug level is chosen when SystemConfigurationManager.EnableLogging is set, and
        // Info otherwise. The iBA and iQA transceiver managers below use the same rule.
        BpimTransceiverManager = new BpimTransceiverManager(
            Path.Combine("Configuration", "Core"), 
            m_appDataPath, 
            m_ftdiMonitor,
            SystemConfigurationManager.EnableLogging ? NLog.LogLevel.Debug : NLog.LogLevel.Info,
            m_logger);
        // Each transceiver manager raises its own power-check timer event. OnBpimPowerOnCheckTime
        // handles this one and re-arms the timer through EnableCheckPowerTimer when it finishes.
        BpimTransceiverManager.BpimCheckPowerTimerExpired += OnBpimPowerOnCheckTime;

        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating BPIM FrontEnd Manager.");
        BpimFrontEndManager = new BpimFrontEndManager(
            Path.Combine("Configuration", "FrontEnd"), 
            m_appDataPath, 
            m_logger);
        
        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating iBA Transceiver Manager.");
        // Uses the Configuration/Core subfolder, as do all managers below except the BPIM front
        // end, which uses Configuration/FrontEnd.
        IbaTransceiverManager = new IbaTransceiverManager(
            Path.Combine("Configuration", "Core"), 
            m_appDataPath,
            m_ftdiMonitor,
            SystemConfigurationManager.EnableLogging ? NLog.LogLevel.Debug : NLog.LogLevel.Info,
            m_logger);
        IbaTransceiverManager.IbaCheckPowerTimerExpired += OnIbaPowerOnCheckTime;

        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating iBA FrontEnd Manager.");
        // Unlike the BPIM and iQA front-end managers, this one is also handed the FTDI monitor.
        IbaFrontEndManager = new IbaFrontEndManager(
            Path.Combine("Configuration", "Core"), 
            m_appDataPath, 
            m_ftdiMonitor,
            m_logger);

        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating iQA Transceiver Manager.");
        IqaTransceiverManager = new IqaTransceiverManager(
            Path.Combine("Configuration", "Core"), 
            m_appDataPath,
            m_ftdiMonitor,
            SystemConfigurationManager.EnableLogging ? NLog.LogLevel.Debug : NLog.LogLevel.Info,
            m_logger);
        // Event data from iQA transceivers goes to ProcessIqaEvents. The power timer goes to
        // OnIqaPowerOnCheckTime, which sends the IQAPowerStatus request over the same event
        // client.
        IqaTransceiverManager.IqaTransceiverManagerEventDataReceived += ProcessIqaEvents;
        IqaTransceiverManager.IqaCheckPowerTimerExpired += OnIqaPowerOnCheckTime;

        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating iQA FrontEnd Manager.");
        IqaFrontEndManager = new IqaFrontEndManager(
            Path.Combine("Configuration", "Core"), 
            m_appDataPath, 
            m_logger);
        
        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating AISG Manager.");
        m_aisgManager = new AisgManager(m_appDataPath, m_ftdiMonitor, m_logger);

        // Create the ACE interface
        m_ace = new Gardezo.AceDriver.Ace();
        
        m_logger?.LogDebug($"[BPIMServer.Initialize] Updating SystemConfiguration.");
        // Called with true once every manager exists, so the configuration can be updated from all
        // of them before the servers are built.
        UpdateSystemConfiguration(true);
        
        m_logger?.LogDebug($"[BPIMServer.Initialize] Creating Servers.");
        CreateAndConfigureServers();
        // Subscribed only after the initial ScanConnectedDevices call and after server creation,
        // so these handlers react to later plug and unplug events.
        m_ftdiMonitor.UsbDeviceAdded += OnUsbDeviceAdded;
        m_ftdiMonitor.UsbDeviceRemoved += OnUsbDeviceRemoved;
        m_ace.DeviceAdded += OnAceConnected;
        m_ace.DeviceRemoved += OnAceDisconnected;   
        // The scan runs after the ACE handlers are subscribed, so devices it finds raise
        // DeviceAdded. Like the USB scan above, a failed scan (no WMI off Windows) is recorded as a
        // notification and startup continues.
        try
        {
            m_ace.Scan();
        }
        catch (Exception exception)
        {
            m_notificationManager.AddNotification(new Notification(NotificationType.Error, $"Failed to scan ACE devices", "", exception.Message));
        }

        m_logger?.LogDebug($"[BPIMServer.Initialize] AutoDetect iBAs.");
        // Runs after both scans, so iBA auto-detection and the RTF link check see whatever USB and
        // ACE devices were found. Neither call is wrapped in a try here.
        AutoDetectIba();
        m_logger?.LogDebug($"[BPIMServer.Initialize] Checking RTF Links.");
        CheckRtfAutoLink();
        m_logger?.LogDebug($"[BPIMServer.Initialize] Connecting to iQA Event Servers.");
        // Only transceivers already known to support events connect their event client here. Those
        // still marked UNKNOWN are probed later by OnIqaPowerOnCheckTime.
        foreach (var iqa in IqaTransceiverManager.Transceivers.Values)
        {
            if (iqa.IqaEventSupport == IqaTransceiver.EventSupport.TRUE)
            {
                iqa.EventClient.ConnectToServer();  
            }
        }
        m_logger?.LogDebug($"[BPIMServer.Initialize] Done.");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) {
        // The null-conditional call means nothing happens when no one has subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public bool UploadCalibrationFileToIqa(string serialNumber, string calFile)
    {
        Boolean retval = false;
        // Returns false when the serial number is not a known iQA transceiver. Otherwise the
        // upload goes to that transceiver's IP address, and the manager's result is returned as
        // is.
        if (IqaTransceiverManager.Transceivers.TryGetValue(serialNumber, out var value))
        {
            retval = IqaTransceiverManager.UploadCalibrationFile(value.IpAddress, calFile);
        }
        return retval;
    }

    public void OnIbaPowerOnCheckTime(object? sender, EventArgs<ElapsedEventArgs>? e)
    {
        // This return comes before the try, so the finally that calls EnableCheckPowerTimer does
        // not run for a tick that arrives while the server is not Running.
        if (ServerStatus != ServerStatus.Running)
        {
            return;
        }

        try
        {
            // Walks every iBA transceiver that also has a configuration entry under the same
            // serial-number key. It acts on the configured status: NoPower, Available, Idle, or
            // otherwise. Only NotConnected is handled in that last branch, and any other status is
            // left untouched.
            foreach (var (key, bpimCoreIbaTransceiver) in IbaTransceiverManager.Transceivers)
            {
                if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration))
                {
                    // If this transceiver is supposed to be connected and it is not yet online
                    if (transceiverConfiguration.Status == ModuleStatus.NoPower)
                    {
                        try
                        {
                            // The front end is looked up under the transceiver's own key. If power
                            // is present but no front end is configured under that key, the
                            // statuses do not change. Example: a transceiver in NoPower whose
                            // power check now returns true, with a front end under the same key,
                            // moves to Available and so does its front end.
                            if (bpimCoreIbaTransceiver.CheckTransceiverPower() && SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                            {
                                transceiverConfiguration.Status = ModuleStatus.Available;
                                frontEnd.Status = ModuleStatus.Available;

                                InstrumentStatusChanged();
                            }
                        }
                        catch (ConnectionException ex)
                        {
                            // A ConnectionException marks both transceiver and front end
                            // NotConnected, but only when a front end exists under the key. The
                            // NotConnected branch below can later bring them back if the device is
                            // seen on USB.
                            if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                            {
                                m_logger?.LogDebug($"Check Power Exception: {ex.Message}");
                                transceiverConfiguration.Status = ModuleStatus.NotConnected;
                                frontEnd.Status = ModuleStatus.NotConnected;
                                InstrumentStatusChanged();
                            }
                        }
                    }
                    // This transceiver is online so we must check if the user has powered down the INST24V (and have not powere it up yet)...
                    else if (transceiverConfiguration.Status == ModuleStatus.Available)
                    {
                        // If the transceiver is CLOSED then we want to try communicating with the transceiver
                        if (!bpimCoreIbaTransceiver.IsOpen)
                        {
                            // Power is probed only while the transceiver is closed. An open
                            // transceiver in Available is left alone on this tick.
                            m_logger?.LogDebug($"IBA Test start at {e.Value.SignalTime}");
                            try
                            {
                                // When power is gone, only the transceiver drops to NoPower and
                                // the front end stays Available. On a later tick, the NoPower
                                // branch above returns the transceiver to Available once
                                // CheckTransceiverPower succeeds again.
                                if (!bpimCoreIbaTransceiver.CheckTransceiverPower() && SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                {
                                    //We want to update Instrument to indicate that its ok to connect to them....
                                    // That is we set the status to Connected and not Online...
                                    transceiverConfiguration.Status = ModuleStatus.NoPower;
                                    frontEnd.Status = ModuleStatus.Available;

                                    InstrumentStatusChanged();
                                }
                            }
                            catch (ConnectionException ex)
                            {
                                if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                {
                                    m_logger?.LogDebug($"Check Power Exception: {ex.Message}");
                                    //for the transceiver XML
                                    transceiverConfiguration.Status = ModuleStatus.NotConnected;
                                    //for front end XML
                                    frontEnd.Status = ModuleStatus.NotConnected;
                                    InstrumentStatusChanged();
                                }
                            }
                            m_logger?.LogDebug($"IBA Test Ends at {e.Value.SignalTime}");
                        }
                    }
                    // We must check if the user has re-powered up the INST24V (and have not powered it down yet)...
                    else if (transceiverConfiguration.Status == ModuleStatus.Idle)
                    {
                        // A closed transceiver in Idle is set straight back to Available without a
                        // power check.
                        if (!bpimCoreIbaTransceiver.IsOpen)
                        {
                            if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd)) 
                            {
                                transceiverConfiguration.Status = ModuleStatus.Available;
                                frontEnd.Status = ModuleStatus.Available;
                                InstrumentStatusChanged();
                            }
                        }
                        else
                        {
                            // we need to check if this transceiver has an instrument currently using it, if not, then tell
                            // the system that it is okay to connect, if it is, do nothing because the transceiver will be
                            // disconnected when that instrument stops
                            foreach (var (ID, Instrument) in SystemConfiguration.Instruments)
                            {
                                // Here the front end comes from the instrument's FrontEndDeviceId
                                // rather than the transceiver key. An instrument counts only if it
                                // is configured on this transceiver, is present in Instruments,
                                // and has no clients. Several matching instruments each trigger
                                // their own status update.
                                if (Instrument.TransceiverSerialNumber == key && 
                                    Instruments.TryGetValue(ID, out var activeInstrument) &&
                                    activeInstrument.ClientsCount < 1    ) 
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(Instrument.FrontEndDeviceId, out var frontEnd))
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.Available;
                                        frontEnd.Status = ModuleStatus.Available;
                                        InstrumentStatusChanged();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Recovery from NotConnected is tried only when the FTDI monitor lists a
                        // USB instrument under this serial number. Otherwise the transceiver stays
                        // NotConnected on this tick.
                        if (transceiverConfiguration.Status == ModuleStatus.NotConnected && m_ftdiMonitor.UsbInstruments.ContainsKey(key))
                        {
                            try
                            {
                                if (bpimCoreIbaTransceiver.CheckTransceiverPower())
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.Available;
                                        frontEnd.Status = ModuleStatus.Available;

                                        InstrumentStatusChanged();
                                    }

                                }
                                else
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.NoPower;
                                        frontEnd.Status = ModuleStatus.Available;
                                        InstrumentStatusChanged();
                                    }

                                }
                            }
                            catch (ConnectionException ex)
                            {
                                // A failed probe here only logs, so the status stays NotConnected
                                // and the next tick tries again.
                                m_logger?.LogDebug($"IBA Power check fail {ex}");
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other exception ends the walk for this tick, so transceivers later in the
            // enumeration are not checked until the next tick.
            m_logger?.LogDebug($"Error checking iBA Power status: {ex}");
        }
        finally
        {
            // Re-arms the iBA power timer whether the walk finished or threw.
            IbaTransceiverManager.EnableCheckPowerTimer();
        }
    }

    public void OnIqaPowerOnCheckTime(object? sender, EventArgs<ElapsedEventArgs>? e)
    {
        // As in the iBA handler, this early return skips the finally below, so
        // EnableCheckPowerTimer is not called for this tick.
        if (ServerStatus != ServerStatus.Running)
        {
            return;
        }

        try
        {
            // This flag is set once a transceiver's status changes and is cleared after the change
            // is reported, so each transceiver in the tick is judged on its own.
            var receivedProtoManBattery = false;
            
            // Branches on each transceiver's IqaEventSupport. TRUE uses the event client, UNKNOWN
            // probes once to decide TRUE or FALSE, and FALSE only lifts NotConnected to Available.
            // Only NotConnected and Available are ever written here.
            foreach (var (key, bpimCoreIqaTransceiver) in IqaTransceiverManager.Transceivers)
            {
                if (bpimCoreIqaTransceiver.IqaEventSupport == IqaTransceiver.EventSupport.TRUE)
                {
                    if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration))
                    {
                        // The cast of Configuration to the iQA configuration type runs while the
                        // log message is built. If it fails, the outer catch ends this tick's
                        // walk.
                        m_logger?.LogDebug($"IQA Test start at {e.Value.SignalTime} (M:{((Gardezo.IqaCore.Configuration)bpimCoreIqaTransceiver.Configuration).Model}, S:{bpimCoreIqaTransceiver.SerialNumber})");
                        // With the event client closed, a closed transceiver is marked
                        // NotConnected along with its front end. A reconnect is then attempted
                        // whether or not the transceiver is open.
                        if (bpimCoreIqaTransceiver.EventClient.ClientStatus == IqaEventClient.ProtoManClientState.CLOSED)
                        {
                            if (!bpimCoreIqaTransceiver.IsOpen)
                            {
                                m_logger?.LogDebug("IQA Not Connected");
                                if (SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                {
                                    transceiverConfiguration.Status = ModuleStatus.NotConnected;
                                    frontEnd.Status = ModuleStatus.NotConnected;
                                    receivedProtoManBattery = true;
                                }
                            }
                            
                            bpimCoreIqaTransceiver.EventClient.ConnectToServer();
                        }
                        else 
                        {
                            m_logger?.LogDebug($" Send IQAPowerStatus");
                            // With the client connected, this only sends the ASCII request and
                            // changes no status on this tick.
                            string strIQACmd = $"IQAPowerStatus|#";
                            var buf = System.Text.Encoding.ASCII.GetBytes(strIQACmd);
                            bpimCoreIqaTransceiver.EventClient.SendMessage(buf); 
                        }
                        m_logger?.LogDebug($"IQA Test Ends at {e.Value.SignalTime}");
                    }
                }
                else if (bpimCoreIqaTransceiver.IqaEventSupport == IqaTransceiver.EventSupport.UNKNOWN)
                {
                    try
                    {
                        // When the power check returns false, the support flag stays UNKNOWN and
                        // the probe is repeated on the next tick.
                        if (bpimCoreIqaTransceiver.CheckTransceiverPower())
                        {
                            if (bpimCoreIqaTransceiver.EventClient.IsEventServerEnabled())
                            {
                                m_logger?.LogInfo(
                                    $" IQA ({((Gardezo.IqaCore.Configuration)bpimCoreIqaTransceiver.Configuration).Model}, {bpimCoreIqaTransceiver.SerialNumber}) Supports events");
                                bpimCoreIqaTransceiver.IqaEventSupport = IqaTransceiver.EventSupport.TRUE;
                            }
                            else
                            {
                                m_logger?.LogDebug(
                                    $" IQA ({((Gardezo.IqaCore.Configuration)bpimCoreIqaTransceiver.Configuration).Model}, {bpimCoreIqaTransceiver.SerialNumber}) does not support events");
                                // Once marked FALSE, this transceiver takes the last branch on
                                // later ticks and is never probed for events again.
                                bpimCoreIqaTransceiver.IqaEventSupport = IqaTransceiver.EventSupport.FALSE;
                                if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration) &&
                                    SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                                {
                                    transceiverConfiguration.Status = ModuleStatus.Available;
                                    frontEnd.Status = ModuleStatus.Available;
                                    receivedProtoManBattery = true;
                                }
                            }
                        }
                    }
                    catch (ConnectionException ex)
                    {
                        m_logger?.LogDebug($"iQA Check Power Exception: {ex.Message}");
                    }

                    // This runs after the probe for every UNKNOWN transceiver that was not just
                    // set Available. Example: power is present and the event server is enabled, so
                    // support becomes TRUE but the flag stays false. If the configured status was
                    // Available, it is now set to NotConnected, and later ticks take the TRUE
                    // branch.
                    if (!receivedProtoManBattery)
                    {
                        if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration) &&
                            transceiverConfiguration.Status == ModuleStatus.Available &&
                            SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                        {
                            // IqaEventSupport is still Notsure, this must mean that we could not communicate with it
                            m_logger?.LogDebug($" IQA Not detected");
                            transceiverConfiguration.Status = ModuleStatus.NotConnected;
                            frontEnd.Status = ModuleStatus.NotConnected;
                            receivedProtoManBattery = true;
                        }
                    }

                }
                // This device does not support events and not open and has not been openned before; so show all connect indicators...
                else
                {
                    // A NotConnected transceiver without event support is set Available with its
                    // front end, with no power check.
                    if (bpimCoreIqaTransceiver.IqaEventSupport == IqaTransceiver.EventSupport.FALSE)
                    {
                        if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration) &&
                            transceiverConfiguration.Status == ModuleStatus.NotConnected &&
                            SystemConfiguration.FrontEnds.TryGetValue(key, out var frontEnd))
                        {
                            transceiverConfiguration.Status = ModuleStatus.Available;
                            frontEnd.Status = ModuleStatus.Available;
                            receivedProtoManBattery = true;
                        }
                    }
                }
                
                if (receivedProtoManBattery)
                {
                    InstrumentStatusChanged();
                    receivedProtoManBattery = false;
                }
            }
        }
        catch (Exception ex)
        {
            // Any other exception ends the walk for this tick and is only logged.
            m_logger?.LogDebug($"iQA CheckPower Exception {ex}");
        }
        finally
        {
            // Re-arms the iQA power timer whether the walk finished or threw.
            IqaTransceiverManager.EnableCheckPowerTimer();
        }
    }

    public void OnBpimPowerOnCheckTime(object? sender, EventArgs<ElapsedEventArgs>? e)
    {
        // This early return also skips the finally, so EnableCheckPowerTimer is not called while
        // the server is not Running.
        if (ServerStatus != ServerStatus.Running)
        {
            return;
        }

        try
        {
            // Same state walk as the iBA handler, but front ends are changed only in the Idle
            // branch. The NoPower, Available and NotConnected branches change just the
            // transceiver's status.
            foreach (var (key, bpimCoreBpimTransceiver) in BpimTransceiverManager.Transceivers)
            {
                if (SystemConfiguration.Transceivers.TryGetValue(key, out var transceiverConfiguration))
                {
                    // If this transceiver is supposed to be connected and it is not yet online
                    if (transceiverConfiguration.Status == ModuleStatus.NoPower)
                    {
                        try
                        {
                            // When power is still absent, the status stays NoPower with no update.
                            // A ConnectionException sets NotConnected instead.
                            if (bpimCoreBpimTransceiver.CheckTransceiverPower())
                            {
                                transceiverConfiguration.Status = ModuleStatus.Available;

                                InstrumentStatusChanged();
                            }
                        }
                        catch (ConnectionException ex)
                        {
                            m_logger?.LogDebug($"BPIM Check Power Exception: {ex.Message}");
                            transceiverConfiguration.Status = ModuleStatus.NotConnected;
                            InstrumentStatusChanged();
                            
                        }

                    }
                    // This transceiver is online so we must check if the user has powered down the INST24V (and have not powere it up yet)...
                    else if (transceiverConfiguration.Status == ModuleStatus.Available)
                    {
                        // As for iBA, power is probed only for a closed transceiver. An open one
                        // in Available gets just the two log lines.
                        m_logger?.LogDebug($"BPIM Power Test start at {e.Value.SignalTime}");
                        // If the transceiver is CLOSED then we want to try communicating with the transceiver
                        if (!bpimCoreBpimTransceiver.IsOpen)
                        {
                            try
                            {
                                m_logger?.LogDebug($"Check BPIM Power");
                                // Example: a closed transceiver in Available whose check now
                                // returns false moves to NoPower, and the NoPower branch moves it
                                // back once power returns.
                                if (!bpimCoreBpimTransceiver.CheckTransceiverPower())
                                {
                                    //We want to update Instrument to indicate that its ok to connect to them....
                                    // That is we set the status to Connected and not Online...
                                    transceiverConfiguration.Status = ModuleStatus.NoPower;

                                    InstrumentStatusChanged();
                                }

                            }
                            catch (ConnectionException ex)
                            {
                                m_logger?.LogDebug($"BPIM Check Power Exception: {ex.Message}");
                                transceiverConfiguration.Status = ModuleStatus.NotConnected;
                                InstrumentStatusChanged();

                            }

                        }
                        m_logger?.LogDebug($"Test Ends at {e.Value.SignalTime}");
                    }
                    // We must check if the user has re-powered up the INST24V (and have not powered it down yet)...
                    else if (transceiverConfiguration.Status == ModuleStatus.Idle)
                    {
                        if (!bpimCoreBpimTransceiver.IsOpen)
                        {
                            // A closed Idle transceiver is set Available once for each configured
                            // instrument on it whose front end exists. No active-instrument check
                            // is made, so each match triggers its own status update.
                            foreach (var (ID, Instrument) in SystemConfiguration.Instruments)
                            {
                                if (Instrument.TransceiverSerialNumber == key && 
                                    SystemConfiguration.FrontEnds.TryGetValue(Instrument.FrontEndDeviceId, out var frontEnd))
                                {
                                    transceiverConfiguration.Status = ModuleStatus.Available;
                                    frontEnd.Status = ModuleStatus.Available;
                                    InstrumentStatusChanged();
                                }
                            }
                        }
                        else
                        {
                            // we need to check if this transceiver has an instrument currently using it, if not, then tell
                            // the system that it is okay to connect, if it is, do nothing because the transceiver will be
                            // disconnected when that instrument stops
                            foreach (var (ID, Instrument) in SystemConfiguration.Instruments)
                            {
                                // An open Idle transceiver becomes Available only for instruments
                                // that are running in Instruments with no clients. Otherwise it
                                // stays Idle.
                                if (Instrument.TransceiverSerialNumber == key && 
                                    Instruments.TryGetValue(ID, out var activeInstrument) &&
                                    activeInstrument.ClientsCount < 1    ) 
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(Instrument.FrontEndDeviceId, out var frontEnd))
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.Available;
                                        frontEnd.Status = ModuleStatus.Available;
                                        InstrumentStatusChanged();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (transceiverConfiguration.Status == ModuleStatus.NotConnected)
                        {
                            // When the FTDI monitor knows the device, its power decides between
                            // Available and NoPower. A ConnectionException only logs and leaves
                            // the status NotConnected.
                            if (m_ftdiMonitor.UsbInstruments.TryGetValue(key, out var deviceInfo))
                            {
                                try
                                {
                                    if (bpimCoreBpimTransceiver.CheckTransceiverPower())
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.Available;

                                        InstrumentStatusChanged();

                                    }
                                    else
                                    {
                                        transceiverConfiguration.Status = ModuleStatus.NoPower;
                                        InstrumentStatusChanged();

                                    }
                                }
                                catch (ConnectionException ex)
                                {                                    
                                    m_logger?.LogDebug($"BPIM CheckPower Exception {ex}");
                                }                            
                            }
                            else
                            {
                                // Otherwise the live FTDI device list is searched for this serial
                                // number. Only an entry whose description starts with "SI-" in any
                                // letter case is probed.
                                var bpimDevices = FTDIUtil.GetDeviceList();
                                int i = 0;
                                for (i = 0; i < bpimDevices.Count; i++)
                                {
                                    if (bpimDevices[i].SerialNumber == key)
                                    {
                                        if (bpimDevices[i].Description.ToUpper().StartsWith("SI-"))
                                        {
                                            try
                                            { 
                                                if (bpimCoreBpimTransceiver.CheckTransceiverPower())
                                                {
                                                    transceiverConfiguration.Status = ModuleStatus.Available;
                                                    InstrumentStatusChanged();

                                                }
                                                else
                                                {
                                                    transceiverConfiguration.Status = ModuleStatus.NoPower;
                                                    InstrumentStatusChanged();
                                                }
                                                // The scan stops only after a successful probe. A
                                                // ConnectionException logs and lets the loop go on
                                                // to any later entry with the same serial number.
                                                break;
                                            }
                                            catch (ConnectionException ex)
                                            {
                                                m_logger?.LogDebug($"BPIM CheckPower Exception {ex}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other exception ends the walk for this tick and is only logged.
            m_logger?.LogDebug($"BPIM CheckPower Exception {ex}");
        }
        finally
        {
            // Re-arms the BPIM power timer whether the walk finished or threw.
            BpimTransceiverManager.EnableCheckPowerTimer();
        }
    }
}
