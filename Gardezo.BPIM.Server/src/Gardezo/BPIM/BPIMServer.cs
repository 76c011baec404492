/*
 * Runs a server that finds BPIM, iQA and iBA front-end and transceiver modules, RTF modules and
 * AISG modems. It keeps their status in one shared SystemConfiguration and turns configured
 * front-end/transceiver pairs into live Instrument objects that remote clients attach to. The
 * constructor loads or creates the configuration. Initialize must then build the module managers,
 * reconcile the configuration, create the web-socket, FastCGI and web servers and hook USB events,
 * and only after that may Start launch them. Power-check timer handlers, USB add/remove events and
 * iQA event messages all change module statuses, then call UpdateSystemConfiguration or raise
 * OnSystemConfigurationChanged. Client calls are routed by connection id: m_portalConnections
 * holds clients not attached to an instrument, m_instrumentConnections holds attached ones, and
 * Attach and Detach move a connection between the two under m_lock.
 */
using Wellebex.BPIM_1;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using FastCgi;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Derives from Server and overrides its lifecycle, instrument-management and per-connection
    /// methods; it also raises PropertyChanged for ServerStatus and ServerConnectedClients so a
    /// host can bind to them.
    /// </summary>
    public class BPIMServer : Server, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Only Attach and Detach lock on this object, so creating, starting, pausing and moving a
        /// connection between the two connection dictionaries happen one at a time.
        /// </summary>
        object m_lock = new object();
        /// <summary>
        /// May be null; Log checks it before use, and the same reference is passed to every
        /// manager, server and instrument created here.
        /// </summary>
        private ILogger m_logger = null;
        private ExceptionManager m_exceptionManager;
        /// <summary>
        /// Root folder for SystemConfiguration.xml, the Production and State folders, transceiver
        /// logs and the temporary iQA download file; the constructor creates it if missing.
        /// </summary>
        private string m_appDataPath;
        /// <summary>
        /// Full path of SystemConfiguration.xml under m_appDataPath; CreateSystemConfiguration
        /// reads it if it exists and SaveSystemConfiguration writes it.
        /// </summary>
        private string m_configurationFileName;

        /// <summary>
        /// Connection id to the live Instrument that connection is attached to; Attach adds an
        /// entry and Detach removes it, and almost every per-instrument call below looks the caller
        /// up here.
        /// </summary>
        private Dictionary<string, Instrument> m_instrumentConnections;
        /// <summary>
        /// Snapshot of each configured transceiver's status keyed by serial number, taken at the
        /// start of UpdateSystemConfiguration before all statuses are reset, and read again at its
        /// end to copy a saved status back.
        /// </summary>
        private Dictionary<string, ModuleStatus> m_systemTransceiversStatus;
        /// <summary>
        /// Connection id to PortalClient for connections that are not attached to any instrument;
        /// OnConnected and Detach add entries, Attach and OnDisconnected remove them.
        /// </summary>
        private Dictionary<string, PortalClient> m_portalConnections;
        /// <summary>
        /// Each manager discovers and holds one kind of module in a dictionary keyed by serial
        /// number or device id; the BPIM, iQA and iBA transceiver managers also own a power-check
        /// timer whose events run the matching On...PowerOnCheckTime handler.
        /// </summary>
        private Transceiver.BPIMTransceiverManager m_bpimTransceiverManager;
        private FrontEnd.BPIMFrontEndManager m_bpimFrontEndManager;
        private Transceiver.IQATransceiverManager m_iqaTransceiverManager;
        private FrontEnd.IQAFrontEndManager m_iqaFrontEndManager;
        private Transceiver.IBATransceiverManager m_ibaTransceiverManager;
        private FrontEnd.IBAFrontEndManager m_ibaFrontEndManager;
        private DTP.RTFManager m_rtfManager;
        private AISGManager m_aisgManager;

        /// <summary>
        /// FastCGI server on Ports.FastCgiServer; it serves the "port" handler and is handed to
        /// APIServer, and the web server is given the same port number.
        /// </summary>
        private FastCgi.FastCGIServer m_cgiServer;
        private APIServer m_apiServer;
        private WebServer m_webServer;


        #endregion Fields

        /// <summary>
        /// USB device monitor created in Initialize and shared with the RTF, iBA, iQA and AISG
        /// managers; its UsbInstruments dictionary, keyed by serial number, is what the power
        /// checks and OnUsbDeviceAdded consult first.
        /// </summary>
        private FtdiSharp.FTDIMonitor m_ftdiMonitor;
        /// <summary>
        /// Server-wide notifications, separate from each PortalClient's and each Instrument's own
        /// notification manager.
        /// </summary>
        private NotificationManager m_notificationManager;

        /// <summary>
        /// Only loads configuration and prepares empty collections; managers, servers and the USB
        /// monitor stay null until Initialize runs, so Initialize must be called before Start or
        /// any module operation.
        /// </summary>
        public BPIMServer(string appDataPath, ExceptionManager exceptionManager, ILogger logger = null) : base(logger)
        {
            m_appDataPath = appDataPath;
            m_exceptionManager = exceptionManager;
            m_logger = logger;

            m_notificationManager = new NotificationManager(logger);

            SoftwareVersion = SoftwareInfo.Version;

            // The folder must exist before the configuration path is used and before later writes
            // to SystemConfiguration.xml and the Production folder.
            if (!Directory.Exists(m_appDataPath))
            {
                Directory.CreateDirectory(m_appDataPath);
            }

            m_configurationFileName = System.IO.Path.Combine(m_appDataPath, "SystemConfiguration.xml");

            // Runs before any module manager exists, so the configuration holds only what the file
            // contained; UpdateSystemConfiguration in Initialize later adds the modules actually
            // found.
            CreateSystemConfiguration();

            m_instrumentConnections = new Dictionary<string, Instrument>();
            m_portalConnections = new Dictionary<string, PortalClient>();
            m_systemTransceiversStatus = new Dictionary<string, ModuleStatus>();

            // Live Instrument objects keyed by instrument ID, distinct from
            // SystemConfiguration.Instruments, which holds the persisted definitions; an ID can be
            // configured without having a live instrument until a client attaches.
            Instruments = new Dictionary<int, Instrument>();
        }
        /// <summary>
        /// Builds everything in a fixed order: USB scan, managers, configuration update, servers,
        /// USB event hooks, iBA auto-detection, RTF linking, iQA event connections. The USB
        /// add/remove handlers are attached only after UpdateSystemConfiguration and
        /// CreateAndConfigureServers, so a device event cannot run against managers or servers that
        /// do not exist yet.
        /// </summary>
        public void Initialize()
        {
            Console.WriteLine("[BPIMServer] Initialize. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // Created and scanned before any manager, because the RTF, iBA, iQA and AISG managers
            // receive this monitor in their constructors.
            m_ftdiMonitor = new FtdiSharp.FTDIMonitor();

            try
            {
                // A failed scan is recorded as an error notification and initialization continues;
                // the managers then work with whatever the monitor holds.
                m_ftdiMonitor.ScanConnectedDevices();
            }
            catch (Exception ex)
            {
                m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Failed to scan USB devices", "", ex.Message));
            }
            Console.WriteLine("[BPIMServer.Initialize] Creating RTF Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_rtfManager = new DTP.RTFManager(System.IO.Path.Combine("Configuration", "RTF"), m_appDataPath, m_ftdiMonitor, m_logger);

            Console.WriteLine("[BPIMServer.Initialize] Creating BPIM Transceiver Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_bpimTransceiverManager = new Transceiver.BPIMTransceiverManager(System.IO.Path.Combine("Configuration", "Core"), m_appDataPath, m_logger);
            // Each transceiver manager's power-timer event is subscribed right after the manager
            // is created, before UpdateSystemConfiguration enables the timers.
            m_bpimTransceiverManager.BPIMCheckPowerTimerExpired += OnBPIMPowerOnCheckTime;

            Console.WriteLine("[BPIMServer.Initialize] Creating BPIM FrontEnd Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // The BPIM front-end manager reads from Configuration/FrontEnd, while the iBA and iQA
            // front-end managers below read from Configuration/Core like the transceiver managers.
            m_bpimFrontEndManager = new FrontEnd.BPIMFrontEndManager(System.IO.Path.Combine("Configuration", "FrontEnd"), m_appDataPath, m_logger);

            Console.WriteLine("[BPIMServer.Initialize] Creating iBA Transceiver Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_ibaTransceiverManager = new Transceiver.IBATransceiverManager(System.IO.Path.Combine("Configuration", "Core"), m_appDataPath, m_ftdiMonitor,  m_logger);
            m_ibaTransceiverManager.IBACheckPowerTimerExpired += OnIBAPowerOnCheckTime;

            Console.WriteLine("[BPIMServer.Initialize] Creating iBA FrontEnd Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_ibaFrontEndManager = new FrontEnd.IBAFrontEndManager(System.IO.Path.Combine("Configuration", "Core"), m_appDataPath, m_logger);

            Console.WriteLine("[BPIMServer.Initialize] Creating iQA Transceiver Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_iqaTransceiverManager = new Transceiver.IQATransceiverManager(System.IO.Path.Combine("Configuration", "Core"), m_appDataPath, m_ftdiMonitor, m_logger);
            // Incoming iQA event messages (RTF connect/disconnect and power status) reach the
            // server through ProcessIQAEvents.
            m_iqaTransceiverManager.IQATransceiverManagerEventDataReceived += ProcessIQAEvents;
            m_iqaTransceiverManager.IQACheckPowerTimerExpired += OnIQAPowerOnCheckTime;

            Console.WriteLine("[BPIMServer.Initialize] Creating iQA FrontEnd Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_iqaFrontEndManager = new FrontEnd.IQAFrontEndManager(System.IO.Path.Combine("Configuration", "Core"), m_appDataPath, m_logger);

            Console.WriteLine("[BPIMServer.Initialize] Creating AISG Manager. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_aisgManager = new AISGManager(m_appDataPath, m_ftdiMonitor, m_logger);

            Console.WriteLine("[BPIMServer.Initialize] Updating SystemConfiguration. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // true allows UpdateSystemConfiguration to create one default BPIM instrument when the
            // configuration has none; all later calls pass false except after an RTF disconnect or
            // a USB insert.
            UpdateSystemConfiguration(true);

            Console.WriteLine("[BPIMServer.Initialize] Creating Servers. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // The servers read SystemConfiguration.Ports, so they can only be created once the
            // configuration exists.
            CreateAndConfigureServers();

            m_ftdiMonitor.UsbDeviceAdded += OnUsbDeviceAdded;
            m_ftdiMonitor.UsbDeviceRemoved += OnUsbDeviceRemoved;

            Console.WriteLine("[BPIMServer.Initialize] AutoDetect iBAs. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // Auto-created iBA instruments must exist before CheckRTFAutoLink, which only links
            // RTFs to instruments whose transceiver matches.
            AutoDetectiBA();

            Console.WriteLine("[BPIMServer.Initialize] Checking RTF Links. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            CheckRTFAutoLink();

            Console.WriteLine("[BPIMServer.Initialize] Connecting to iQA Event Servers. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // Only transceivers already marked as event-capable connect here; those still UNKNOWN
            // are probed by OnIQAPowerOnCheckTime, which sets the flag to TRUE or FALSE.
            foreach (KeyValuePair<string, Transceiver.IQATransceiver> pair in m_iqaTransceiverManager.Transceivers)
            {
                if (pair.Value.IQAEventSupport == Transceiver.IQATransceiver.EventSupport.TRUE)
                {
                    pair.Value.EventClient.ConnectToServer();
                }

            }
            Console.WriteLine("[BPIMServer.Initialize] Done. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with "ServerStatus" by the ServerStatus setter and with "ServerConnectedClients"
        /// by OnConnected and OnDisconnected.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Timer expired check power on
        /// </summary>
        public void OnIBAPowerOnCheckTime(object sender, EventArgs<ElapsedEventArgs> e)
        {
            // Runs one pass over every iBA transceiver that has a configuration entry, as a status
            // machine. NoPower goes to Available when power is seen. Available goes to NoPower
            // when power is lost, but only while the transceiver is not open. NotConnected goes to
            // Available or NoPower once the USB monitor lists the serial again. A power-check
            // exception sets NotConnected. A change is applied only when a FrontEnd entry with the
            // same key exists. One change notification is raised after the loop, and the finally
            // re-enables the check timer even if the pass throws.
            try
            {
                bool stateChanged = false;

                // The dictionary key is the transceiver serial; for iBA, AddInstrument requires
                // the front end and transceiver to share that serial, so the same key is used to
                // look up the FrontEnd entry.
                foreach (KeyValuePair<string, global::Gardezo.BPIM.Transceiver.IBATransceiver> pair in m_ibaTransceiverManager.Transceivers)
                {
                    if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                    {
                        if (tran.Status == ModuleStatus.NoPower)
                        {
                            try
                            {
                                if (pair.Value.CheckTransceiverPower())
                                {
                                    // With power restored, both the transceiver and its front end
                                    // become Available; without a matching FrontEnd entry nothing
                                    // changes and stateChanged stays false.
                                    if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {
                                        {
                                            tran.Status = ModuleStatus.Available;
                                            fe.Status = ModuleStatus.Available;

                                            stateChanged = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed power query means the device could not be reached, so
                                // both modules become NotConnected; the next pass then waits for
                                // the USB monitor to list the serial again.
                                if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                {
                                   
                                    Console.WriteLine("Check Power Exception: {0}", ex.Message);
                                    tran.Status = ModuleStatus.NotConnected;
                                    fe.Status = ModuleStatus.NotConnected;
                                    stateChanged = true;
                                    
                                }
                                
                            }
                        }
                        else if (tran.Status == ModuleStatus.Available)
                        {
                            // Power is probed only while the transceiver is not open; an open one
                            // keeps its status untouched.
                            if (!pair.Value.IsOpen)//check status
                            {
                                Console.WriteLine("IBA Test start at {0}", e.Value.SignalTime);
                                try
                                {
                                    if (!pair.Value.CheckTransceiverPower())
                                    {
                                        if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                        {
                                            // Losing power marks only the transceiver NoPower; the
                                            // front end is set Available so it still shows as
                                            // present.
                                            tran.Status = ModuleStatus.NoPower;
                                            fe.Status = ModuleStatus.Available;
                                            stateChanged = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {
                                        Console.WriteLine("Check Power Exception: {0}", ex.Message);
                                        tran.Status = ModuleStatus.NotConnected;
                                        fe.Status = ModuleStatus.NotConnected;
                                        stateChanged = true;

                                    }
                                }


                                Console.WriteLine("IBA Test Ends at {0}", e.Value.SignalTime);

                            }

                        }
                        else if (tran.Status == ModuleStatus.NotConnected)
                        {

                            // A NotConnected transceiver is probed only once the USB monitor lists
                            // its serial. This branch has no try/catch, so an exception from
                            // CheckTransceiverPower leaves the handler through the finally.
                            if (m_ftdiMonitor.UsbInstruments.TryGetValue(pair.Key, out FtdiSharp.FTDIDeviceInfo dev))
                            {
                                if (pair.Value.CheckTransceiverPower())
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {

                                        tran.Status = ModuleStatus.Available;
                                        fe.Status = ModuleStatus.Available;
                                        stateChanged = true;

                                    }
                                   

                                }
                                else
                                {
                                    if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {

                                        tran.Status = ModuleStatus.NoPower;
                                        fe.Status = ModuleStatus.Available;
                                        stateChanged = true;
                                    }
                 
                                }
                            }


                        }
                    }
                }

                // Raised once per pass rather than per transceiver, so several transitions in one
                // tick produce a single change event.
                if (stateChanged)
                {
                    OnSystemConfigurationChanged(this.SystemConfiguration, null);
                }
            }
            finally
            {
                m_ibaTransceiverManager.EnableCheckPowerTimer();
            }

            
        }

        /// <summary>
        /// Handles iQA transceivers in three ways, chosen by IQAEventSupport. TRUE: if the event
        /// client is CLOSED, the modules are marked NotConnected when the transceiver is not open,
        /// and a reconnect is attempted; otherwise an "IQAPowerStatus|#" request is sent. UNKNOWN:
        /// a powered transceiver is asked whether its event server is enabled and is flagged TRUE
        /// or FALSE. FALSE: a NotConnected transceiver is set back to Available. The finally
        /// re-enables the manager's timer whatever happens.
        /// </summary>
        public void OnIQAPowerOnCheckTime(object sender, EventArgs<ElapsedEventArgs> e)
        {
            try
            {
                bool stateChanged = false;

                foreach (KeyValuePair<string, Transceiver.IQATransceiver> pair in m_iqaTransceiverManager.Transceivers)
                {
                    // For event-capable iQAs, this handler does not change power status itself;
                    // the IQAPowerStatus branch of ProcessIQAEvents does that when a message
                    // arrives.
                    if (pair.Value.IQAEventSupport == Transceiver.IQATransceiver.EventSupport.TRUE)
                    {


                        if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                        {
                            Console.WriteLine("IQA Test start at {0} (M:{1}, S:{2})", e.Value.SignalTime, pair.Value.Configuration.Model, pair.Value.SerialNumber);
                            // CLOSED means the event connection is down. The status changes only
                            // when the transceiver is also not open, but the reconnect is tried in
                            // either case.
                            if (pair.Value.EventClient.ClientStatus == global::Gardezo.BPIM.Transceiver.IQAEventClient.ProtoManClientState.CLOSED)
                            {
                                if (!pair.Value.IsOpen)
                                {
                                    Console.WriteLine("IQA Not Connected", e.Value.SignalTime);

                                    if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {
                                        tran.Status = ModuleStatus.NotConnected;
                                        fe.Status = ModuleStatus.NotConnected;
                                        stateChanged = true;
                                    }
                                }
                                pair.Value.EventClient.ConnectToServer();

                            }
                            else
                            {
                                Console.WriteLine(" Send IQAPowerStatus");
                                // Plain ASCII request sent over the event connection;
                                // ProcessIQAEvents handles incoming messages that contain
                                // IQAPowerStatus.
                                string message = "IQAPowerStatus|#";
                                byte[] messageData = Encoding.ASCII.GetBytes(message);

                                pair.Value.EventClient.SendMessage(messageData);
                            }
                            

                            Console.WriteLine("IQA Test Ends at {0}", e.Value.SignalTime);

                        }

                    }
                    else if (pair.Value.IQAEventSupport == Transceiver.IQATransceiver.EventSupport.UNKNOWN)
                    {
                        try
                        {
                            // Event support can only be learned from a powered device, so an
                            // unpowered or unreachable UNKNOWN iQA stays UNKNOWN and is probed
                            // again on the next tick.
                            if (pair.Value.CheckTransceiverPower()) //if powered on
                            {
                                if (pair.Value.EventClient.IsEventServerEnabled()) //if supports events
                                {
                                    Console.WriteLine(" IQA ({0}, {1}) Supports events", pair.Value.Configuration.Model, pair.Value.SerialNumber);
                                    Log(" IQA ({0}, {1}) Supports events", pair.Value.Configuration.Model, pair.Value.SerialNumber);

                                    // Once TRUE, later passes take the event branch above. This
                                    // pass does not change the status for it, so the fallback
                                    // check below can still mark it NotConnected.
                                    pair.Value.IQAEventSupport = Transceiver.IQATransceiver.EventSupport.TRUE;

                                }
                                else
                                {
                                    Console.WriteLine(" IQA ({0}, {1}) does not Supports events", pair.Value.Configuration.Model, pair.Value.SerialNumber);
                                    Log(" IQA ({0}, {1}) does not Supports events", pair.Value.Configuration.Model, pair.Value.SerialNumber);

                                    // An iQA without event support is treated as present and
                                    // powered at once, since it has just answered the power check;
                                    // later passes then take the FALSE branch.
                                    pair.Value.IQAEventSupport = Transceiver.IQATransceiver.EventSupport.FALSE;
                                    if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran) &&
                                         SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {

                                        tran.Status = ModuleStatus.Available;
                                        fe.Status = ModuleStatus.Available;
                                        stateChanged = true;
                                    }


                                }

                            }

                        }
                        catch (Exception ex)
                        {
                            // Any exception from the power or event-server probe is only logged;
                            // the flag stays UNKNOWN and the fallback check below still runs.
                            Console.WriteLine("Check Power Exception: {0}", ex.Message);
                        }

                        // stateChanged covers the whole pass, so a change made earlier in this
                        // pass, for this or an earlier transceiver, skips the check. Otherwise an
                        // UNKNOWN iQA whose transceiver is still Available is set NotConnected.
                        if (!stateChanged)
                        {
                            if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran) &&
                                  tran.Status == ModuleStatus.Available &&
                                SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                            {
                                Console.WriteLine(" IQA Not detected");
                                tran.Status = ModuleStatus.NotConnected;
                                fe.Status = ModuleStatus.NotConnected;
                                stateChanged = true;
                            }

                        }

                    }
                    else
                    {
                        // For iQAs known to lack event support, the only transition made here is
                        // NotConnected back to Available; nothing in this handler sets them to
                        // NoPower.
                        if (pair.Value.IQAEventSupport == Transceiver.IQATransceiver.EventSupport.FALSE &&
                            SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran) &&
                            tran.Status == ModuleStatus.NotConnected &&
                            SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                        {
                            tran.Status = ModuleStatus.Available;
                            fe.Status = ModuleStatus.Available;
                            stateChanged = true;
                        }

                    }

                    // This check sits inside the foreach and stateChanged is never reset, so once
                    // set it raises the change event on that iteration and on every later one in
                    // the same pass.
                    if (stateChanged)
                    {
                        OnSystemConfigurationChanged(this.SystemConfiguration, null);

                    }
                }
            }
            finally
            {
                m_iqaTransceiverManager.EnableCheckPowerTimer();
            }

        }

        /// <summary>
        /// Same status machine as the iBA handler, but only the transceiver status changes because
        /// BPIM front ends are keyed by device id rather than by the transceiver serial. A
        /// NotConnected transceiver the USB monitor does not list is also looked for in a fresh
        /// device list, matched by serial number and an "SI-" description prefix. The finally
        /// re-enables the timer even when the pass throws.
        /// </summary>
        public void OnBPIMPowerOnCheckTime(object sender, EventArgs<ElapsedEventArgs> e)
        {
            try
            {
                bool stateChanged = false;

                foreach (KeyValuePair<string, global::Gardezo.BPIM.Transceiver.BPIMTransceiver> pair in m_bpimTransceiverManager.Transceivers)
                {
                    if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                    {
                        if (tran.Status == ModuleStatus.NoPower)
                        {
                            try
                            {
                                if (pair.Value.CheckTransceiverPower())
                                {
                                    tran.Status = ModuleStatus.Available;
                                    stateChanged = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Check Power Exception: {0}", ex.Message);
                                tran.Status = ModuleStatus.NotConnected;
                                stateChanged = true;

                            }
                        }
                        else if (tran.Status == ModuleStatus.Available)
                        {

                            Console.WriteLine("BPIM Power Test start at {0}", e.Value.SignalTime);
                            // As for iBA, power is probed only while the transceiver is not open.
                            if (!pair.Value.IsOpen)//check status
                            {
                                try
                                {
                                    Console.WriteLine("Check BPIM Power");

                                    if (!pair.Value.CheckTransceiverPower())
                                    {
                                        tran.Status = ModuleStatus.NoPower;
                                        stateChanged = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Check Power Exception: {0}", ex.Message);
                                    tran.Status = ModuleStatus.NotConnected;
                                    stateChanged = true;

                                }
                            }
                            Console.WriteLine("Test Ends at {0}", e.Value.SignalTime);

                        }
                        else if (tran.Status == ModuleStatus.NotConnected)
                        {
                            // Fast path through the monitor's cached UsbInstruments; the fresh
                            // device list below is queried only when the serial is missing from
                            // that cache.
                            if (m_ftdiMonitor.UsbInstruments.TryGetValue(pair.Key, out FtdiSharp.FTDIDeviceInfo dev))
                            {
                                if (pair.Value.CheckTransceiverPower())
                                {
                                    tran.Status = ModuleStatus.Available;
                                    stateChanged = true;
                                }
                                else
                                {
                                    tran.Status = ModuleStatus.NoPower;
                                    stateChanged = true;
                                }
                            }
                            else
                            {
                                // Queries the driver's current device list directly. ToUpper makes
                                // the "SI-" prefix test case-insensitive, and the break stops at
                                // the first device with the matching serial.
                                var devList = FTDISharp.FTDIUtil.GetDeviceList();
                                foreach (var device in devList)
                                {
                                    if (device.SerialNumber == pair.Key &&
                                        device.Description.ToUpper().StartsWith("SI-"))
                                    {
                                        if (pair.Value.CheckTransceiverPower())
                                        {
                                            tran.Status = ModuleStatus.Available;
                                            stateChanged = true;
                                        }
                                        else
                                        {
                                            tran.Status = ModuleStatus.NoPower;
                                            stateChanged = true;
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (stateChanged)
                {
                    OnSystemConfigurationChanged(this.SystemConfiguration, null);

                }
            }
            finally
            {
                m_bpimTransceiverManager.EnableCheckPowerTimer();
            }

        }

        /// <summary>
        /// Sets up the base web-socket transport, the FastCGI server with its "port" handler, the
        /// API server registered on that FastCGI server, and the web server that uses both ports.
        /// All ports come from SystemConfiguration.Ports, so the configuration must already be
        /// loaded. None of these servers are started here; Start does that.
        /// </summary>
        public void CreateAndConfigureServers()
        {
            Log("Configuring Server");
            Configure(new WebSocketServerTransport(SystemConfiguration.Ports.WebSocketServer, 65535));

            m_cgiServer = new FastCGIServer(null, SystemConfiguration.Ports.FastCgiServer);
            // Registers PortRequestHandler for every host, so a web client can ask for the
            // web-socket port through FastCGI.
            m_cgiServer.AddHandler(FastCGIServer.Visibility.AllHosts, "port", PortRequestHandler);

            m_apiServer = new APIServer(this, m_cgiServer, m_logger);

            m_webServer = new WebServer(m_logger as ILevelledLogger, m_appDataPath, 
                      SystemConfiguration.Ports.WebServer, SystemConfiguration.Ports.FastCgiServer);

            // The web server is stopped right after creation (with a 10000 argument, as in Stop),
            // so it stays idle until Start calls m_webServer.Start(false).
            m_webServer.Stop(10000);
            LogLevel = LogLevel.Error;
        }

        /// <summary>
        /// Routes an iQA event message by the keyword it contains and splits it on '|', with field
        /// 1 as the payload. For RTFConnected and RTFDisconnected the payload describes an RTF
        /// attached to the iQA that sent the message. For IQAPowerStatus it is "0" or "1" for power
        /// off or on, so "IQAPowerStatus|1" moves a NoPower or NotConnected iQA to Available.
        /// Contains is used, so the keyword may appear anywhere in the message.
        /// </summary>
        public void ProcessIQAEvents(object sender, EventArgs<Transceiver.IQAEventArgs> e)
        {
            string iqaIP = e.Value.IPaddress.ToString();
            string ipAddress = e.Value.IPaddress.ToString();
            // Port and device type passed to the RTF manager for network-attached RTFs reported by
            // an iQA.
            string ipPort = "9997";
            string deviceType = "RTF";

            if (e.Value.Message.Contains("RTFConnected"))
            {
                string[] message = e.Value.Message.Split('|');

                if (message[1] != null)
                {
                    // The sending iQA's IP address is passed as the device's parent identifier.
                    // CheckRTFAutoLink compares RTFParentPnpID with iQA IP addresses, which is how
                    // such an RTF can be linked to that iQA.
                    var rtf = new FtdiSharp.FTDIDeviceInfo(message[1], deviceType, deviceType, iqaIP);

                    if (rtf.SerialNumber != null)
                    {
                        // The RTF manager must know the RTF before UpdateSystemConfiguration adds
                        // it to SystemConfiguration.RTFs, and LinkRTF, called from
                        // CheckRTFAutoLink, requires that entry, so this order matters.
                        m_rtfManager.Refresh(ipAddress, ipPort, rtf.SerialNumber, rtf.DeviceId, rtf.ParentPnpID);
                        UpdateSystemConfiguration(false);
                        CheckRTFAutoLink();
                    }

                }

            }
            else if (e.Value.Message.Contains("RTFDisconnected"))
            {
                string[] message = e.Value.Message.Split('|');

                if (message[1] != null)
                {
                    var rtf = new FtdiSharp.FTDIDeviceInfo(message[1], deviceType, deviceType, iqaIP);

                    if (rtf.SerialNumber != null)
                    {
                        // The RTF is dropped from the manager by serial before the refresh and
                        // before the configuration update; the discard ignores whether it was
                        // present.
                        _ = m_rtfManager.RTFs.Remove(rtf.SerialNumber);
                        Console.WriteLine("Gardezo {0}, (SN: {1}) removed", rtf.Description, rtf.SerialNumber);

                        m_rtfManager.Refresh();

                        // Passing true here allows a default BPIM instrument to be created if the
                        // configuration has none.
                        UpdateSystemConfiguration(true);
                    }

                }
            }
            else if (e.Value.Message.Contains("IQAPowerStatus"))
            {
                string[] message = e.Value.Message.Split('|');

                if (message[1] != null)
                {
                    foreach (var pair in m_iqaTransceiverManager.Transceivers)
                    {
                        // The sender is identified by IP address, so every configured iQA
                        // transceiver with that IP is updated.
                        if (pair.Value.IPAddress == ipAddress)
                        {
                            Console.WriteLine("IQA: {0}  Received IP: {1}", pair.Value.IPAddress, ipAddress);
                            if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                            {
                                if (message[1] == "0")
                                {
                                    Console.WriteLine("IQA: {0} Powered OFF", pair.Value.IPAddress); ;

                                    // Only a change to NoPower is acted on, so repeated "0"
                                    // messages raise the change event once. The front end is set
                                    // Available so it still shows as present.
                                    if (tran.Status != ModuleStatus.NoPower && SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                    {
                                        Console.WriteLine("IQA: {0} No Power", pair.Value.IPAddress); ;

                                        tran.Status = ModuleStatus.NoPower;
                                        fe.Status = ModuleStatus.Available;
                                        
                                        OnSystemConfigurationChanged(this.SystemConfiguration, null);
                                    }

                                }
                                else if (message[1] == "1")
                                {
                                    Console.WriteLine("IQA: {0} Powered ON", pair.Value.IPAddress); ;

                                    // An iQA that is already Available or InUse is left alone. Any
                                    // payload other than "0" or "1" is ignored.
                                    if (tran.Status == ModuleStatus.NoPower || tran.Status == ModuleStatus.NotConnected)
                                    {
                                        if (SystemConfiguration.FrontEnds.TryGetValue(pair.Key, out SystemConfiguration.FrontEnd fe))
                                        {
                                            tran.Status = ModuleStatus.Available;
                                            fe.Status = ModuleStatus.Available;
                                            
                                            Console.WriteLine("IQA: {0} Available", pair.Value.IPAddress); ;
                                            OnSystemConfigurationChanged(this.SystemConfiguration, null);
                                        }

                                    }
                                }

                            }

                        }
                    }
                }

            }

        }

        public string AppDataPath
        {
            get
            {
                return m_appDataPath;
            }
        }
        public NotificationManager NotificationManager
        {
            get
            {
                return m_notificationManager;
            }
        }

        /// <summary>
        /// The removed serial is only logged; every manager is refreshed, because the event does
        /// not say which kind of module left.
        /// </summary>
        private void OnUsbDeviceRemoved(object sender, EventArgs<string> e)
        {
            Log("USB Device removed. SN: {0}", e.Value);
            RefreshModules();
        }

        /// <summary>
        /// Finds the inserted device, first in the monitor's UsbInstruments cache and then in a
        /// fresh device list (matched by serial and an "SI-" description prefix). It refreshes only
        /// the managers for that device type, then updates the configuration, auto-detects iBAs and
        /// re-links RTFs. Unknown devices and unhandled device types return before any
        /// configuration update.
        /// </summary>
        private void OnUsbDeviceAdded(object sender, EventArgs<string> e)
        {
            Log("USB Device inserted. SN: {0}", e.Value);

            if (!m_ftdiMonitor.UsbInstruments.TryGetValue(e.Value, out FtdiSharp.FTDIDeviceInfo dev))
            {
                var devList = FTDISharp.FTDIUtil.GetDeviceList();
                foreach (var device in devList)
                {
                    if (device.SerialNumber == e.Value &&
                        device.Description.ToUpper().StartsWith("SI-"))
                    {
                        // The fresh device list only confirms the device; the FTDIDeviceInfo used
                        // below is taken from the monitor's UsbDevices list, and if that list does
                        // not have the serial, dev stays null.
                        foreach (FtdiSharp.FTDIDeviceInfo usbDevice in m_ftdiMonitor.UsbDevices)
                        {
                            if (usbDevice.SerialNumber == e.Value)
                            {
                                dev = usbDevice;
                                break;
                            }
                        }

                        break;
                    }
                }
            }

            if (dev == null) return;
            else
            {
                switch (dev.DeviceType)
                {
                    // Front end and transceiver managers are refreshed together for a module pair.
                    // Refresh failures are swallowed so that the configuration update after the
                    // switch still runs.
                    case FtdiSharp.FTDIDevices.DEVICE_TYPE.BPIM_F_TR:
                    case FtdiSharp.FTDIDevices.DEVICE_TYPE.BPIM_E_TR:
                        {
                            try
                            {

                                m_bpimFrontEndManager.Refresh();
                                m_bpimTransceiverManager.Refresh();
                            }
                            catch
                            {

                            }
                            break;
                        }


                    case FtdiSharp.FTDIDevices.DEVICE_TYPE.IBA:
                        {
                            try
                            {
                                m_ibaFrontEndManager.Refresh();
                                m_ibaTransceiverManager.Refresh();
                            }
                            catch
                            {

                            }

                            break;
                        }

                    case FtdiSharp.FTDIDevices.DEVICE_TYPE.RTF:
                        {
                            try
                            {
                                m_rtfManager.Refresh();
                            }
                            catch
                            {

                            }

                            break;
                        }

                    case FtdiSharp.FTDIDevices.DEVICE_TYPE.AISG_MODEM:
                        {
                            try
                            {
                                m_aisgManager.Refresh();
                            }
                            catch
                            {

                            }

                            break;
                        }
                    // An unhandled device type returns without touching the configuration.
                    default:
                        return;
                }

                // true allows a default BPIM instrument to be created. AutoDetectiBA then pairs
                // any new iBA modules, and CheckRTFAutoLink links RTFs to instruments that now
                // exist.
                UpdateSystemConfiguration(true);
                AutoDetectiBA();
                CheckRTFAutoLink();
            }
        }

        /// <summary>
        /// Writes a minimal CGI response: a Content-Type header, the blank line that ends the
        /// headers, then a JSON body. With Ports.WebSocketServer equal to 8080 the body is
        /// {"port":8080}; the doubled braces in the format string produce the literal braces.
        /// Disposing the writer flushes it, and 0 is returned.
        /// </summary>
        private int PortRequestHandler(FastCGIServer server, FastCGIRequest request)
        {
            using (var writer = new StreamWriter(request.OutputStream))
            {
                writer.Write("Content-Type: application/json; charset=UTF-8\r\n\r\n");
                writer.Write("{{\"port\":{0}}}", SystemConfiguration.Ports.WebSocketServer);
            }

            return 0;
        }

        #region Properties (1)

        /// <summary>
        /// Gets the server settings.
        /// </summary>
        public SystemConfiguration SystemConfiguration
        {
            // Set only by CreateSystemConfiguration. UpdateSystemConfiguration, the power checks,
            // Attach and Detach all change this same object in place, and GetSystemConfiguration
            // returns it directly.
            get; private set;
        }

        /// <summary>
        /// Keyed by instrument ID. An entry exists only while an instrument is live;
        /// CreateInstrument's callers add entries, and CreateInstrument, RemoveInstrument and
        /// RemoveIQA remove them.
        /// </summary>
        internal Dictionary<int, Instrument> Instruments { get; private set; }

        /// <summary>
        /// Transceiver serial numbers of the live instruments, one per entry in Instruments, in the
        /// dictionary's enumeration order; a new list is built on each read.
        /// </summary>
        public List<string> ActiveInstruments
        {
            get
            {
                List<string> activeInstruments = new List<string>();
                foreach (var instrument in Instruments)
                {
                    activeInstruments.Add(instrument.Value.BPIM.Transceiver.SerialNumber);
                }
                return activeInstruments;
            }
        }

        #endregion Properties
        /// <summary>
        /// Forwards to the logger when one was supplied; otherwise the message is dropped.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
                m_logger.Log(format, args);
        }
        /// <summary>
        /// Refreshes the BPIM, iQA and iBA module pairs in separate try blocks, so a failure in one
        /// does not stop the others. RTF and AISG share one block, so an RTF refresh failure also
        /// skips the AISG refresh and the per-model calls. The configuration is updated and saved
        /// afterwards in every case.
        /// </summary>
        private void RefreshModules()
        {
            try
            {

                m_bpimFrontEndManager.Refresh();
                m_bpimTransceiverManager.Refresh();
            }
            catch
            {

            }

            try
            {

                m_iqaFrontEndManager.Refresh();
                m_iqaTransceiverManager.Refresh();
            }
            catch
            {

            }

            try
            {

                m_ibaFrontEndManager.Refresh();
                m_ibaTransceiverManager.Refresh();
            }
            catch
            {

            }
            try
            {

                m_rtfManager.Refresh();
                m_aisgManager.Refresh();

                foreach (KeyValuePair<string, DTP.RTFModule> pair in m_rtfManager.RTFs)
                {
                    CheckLinkableRTFModel(pair.Value.Model);
                }
            }
            catch
            {

            }

            UpdateSystemConfiguration(false);
        }

        public bool CheckLinkableRTFModel(string rtfModel)
        {
            return true;
        }


        /// <summary>
        /// Returns false only when there is no configuration. Otherwise it writes the XML file and
        /// then raises the change event, so listeners see the state that was just written.
        /// </summary>
        public bool SaveSystemConfiguration()
        {
            if (this.SystemConfiguration == null)
            {
                return false;
            }
            this.SystemConfiguration.Write(m_configurationFileName);

            OnSystemConfigurationChanged(this.SystemConfiguration, null);

            return true;
        }

        /// <summary>
        /// Loads SystemConfiguration.xml when it exists; otherwise it passes null as the file name
        /// to the SystemConfiguration constructor. It then logs which optional configuration flags
        /// are enabled.
        /// </summary>
        private void CreateSystemConfiguration()
        {
            Console.WriteLine("[BPIMServer] Creating System Configuration. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            if (System.IO.File.Exists(m_configurationFileName))
            {
                SystemConfiguration = new SystemConfiguration(m_appDataPath, m_configurationFileName, m_logger);
            }
            else
            {
                SystemConfiguration = new SystemConfiguration(m_appDataPath, null, m_logger);
            }


            // Only logs that the custom-feature flag is set; nothing else here depends on it.
            if (SystemConfiguration.CustomFeatures.GalvorioPimFinder)
            {
                Log("Custom features available: Galvorio Pim Finder");
            }

            if (SystemConfiguration.EnableLogging)
            {
                // Only reports where transceiver logs are written when the flag is on; nothing in
                // this method writes them.
                Log("Transceiver debug logging is enabled. Log files can be found at {0}", Path.Combine(m_appDataPath, "Logs", "Transceiver"));
            }
        }

        

        /// <summary>
        /// Rebuilds the configuration's module statuses from the managers in stages. It snapshots
        /// the old transceiver statuses, resets every module to NotConnected, reloads each
        /// instrument's test list from the Production folder, and adds or refreshes entries for
        /// every discovered module. It then marks modules used by running instruments as InUse,
        /// optionally creates a default BPIM instrument, refreshes supported RTF models, copies
        /// saved statuses back, re-enables the power timers, and saves. Callers rely on the final
        /// save to persist changes such as names, RTF links and new instruments.
        /// </summary>
        private void UpdateSystemConfiguration(bool createDefaultInstrument)
        {
            Console.WriteLine("[BPIMServer] Updating System Configuration. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));
            if (this.SystemConfiguration == null)
            {
                m_notificationManager.AddNotification(new Notification(NotificationType.Error, "Unable to update SystemConfiguration", "The SystemConfiguration has not yet been created", ""));
                return;
            }
            #region Update State

            // Taken before the reset below so the status reached by power checks and attachments
            // can be copied back later.
            foreach (var pair in this.SystemConfiguration.Transceivers)
            {
                if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                {
                    m_systemTransceiversStatus[pair.Key] = pair.Value.Status;
                }
                else
                {
                    m_systemTransceiversStatus.Add(pair.Key, pair.Value.Status);
                }

            }

            // Options is cleared because the discovery loops below append option letters to it;
            // without clearing, each call would repeat them, for example "D" would become "DD".
            foreach (SystemConfiguration.FrontEnd fe in this.SystemConfiguration.FrontEnds.Values)
            {
                fe.Status = ModuleStatus.NotConnected;
                fe.Options = "";
            }

            // All statuses start from NotConnected, so a module missing from every manager stays
            // NotConnected, and any InUse seen later was set during this same call.
            foreach (SystemConfiguration.Transceiver tr in this.SystemConfiguration.Transceivers.Values)
            {
                tr.Status = ModuleStatus.NotConnected;
            }

            foreach (SystemConfiguration.RTF rtf in this.SystemConfiguration.RTFs.Values)
            {
                rtf.Status = ModuleStatus.NotConnected;
            }

            // Production/<id>-<model> folders hold per-instrument test definitions, and the folder
            // is created so the scan below never fails on a missing root.
            string productionFolder = Path.Combine(m_appDataPath, "Production");

            //Prod folders
            Directory.CreateDirectory(productionFolder);

            foreach (string modelFolder in Directory.GetDirectories(productionFolder))
            {
                try
                {
                    string dirName = Path.GetFileName(modelFolder);
                    // The ID is the text before the first '-': a folder named "3-ABC" maps to
                    // instrument 3. A name that does not parse throws and is skipped by the empty
                    // catch.
                    int instrumentId = int.Parse(dirName.Split('-')[0]);

                    if (this.SystemConfiguration.Instruments.TryGetValue(instrumentId, out SystemConfiguration.Instrument instrument))
                    {
                        // The folder name must also contain the instrument's trimmed model, so a
                        // folder left over from a different model with the same ID is ignored.
                        if (!dirName.Contains(instrument.Model.Trim()))
                        {
                            Console.WriteLine($"Production folder {dirName} model type does not match instrument model {instrument.Model}");
                            continue;
                        }
                        // Test names are the XML file names in the folder's Tests subfolder
                        // without extension. A missing Tests folder throws and is skipped, and
                        // that instrument's previous Tests list is kept.
                        string[] tests = Directory.GetFiles(Path.Combine(productionFolder, modelFolder, "Tests"), "*.xml");
                        List<string> trimmedtests = new List<string>();

                        foreach (string testFile in tests)
                        {
                            trimmedtests.Add(Path.GetFileNameWithoutExtension(testFile));
                        }

                        instrument.Tests = trimmedtests;
                    }



                }
                catch (Exception)
                {

                }

            }

            #endregion

            #region Add Missing Device
            #region BPIM
            foreach (KeyValuePair<string, FrontEnd.BPIMFrontEnd> pair in this.m_bpimFrontEndManager.FrontEnds)
            {
                // BPIM front ends are keyed by DeviceID, while iQA and iBA front ends below are
                // keyed by SerialNumber; CreateInstrument and the in-use check use the same keys.
                if (!this.SystemConfiguration.FrontEnds.TryGetValue(pair.Value.DeviceID,
                   out SystemConfiguration.FrontEnd feConfig))
                {
                    feConfig = new SystemConfiguration.FrontEnd();
                    this.SystemConfiguration.FrontEnds.Add(pair.Value.DeviceID, feConfig);
                }
                // A front end without calibration data gets an empty serial and Uncalibrated,
                // which the default-instrument step and CreateInstrument both treat as not
                // Available.
                if (pair.Value.Calibration == null)
                {
                    feConfig.SerialNumber = "";
                    feConfig.Status = ModuleStatus.Uncalibrated;
                }
                else
                {
                    feConfig.SerialNumber = pair.Value.Calibration.SerialNumber;
                    feConfig.Status = ModuleStatus.Available;
                }
                feConfig.Model = pair.Value.Configuration.Model;
                feConfig.InstrumentType = InstrumentType.BPIM;

                // Options are appended in a fixed order D, B, F, then the custom option number
                // when it is positive; OptionD and OptionF with CustomOption 2 give "DF2".
                if (pair.Value.OptionD) { feConfig.Options += "D"; }
                if (pair.Value.OptionB) { feConfig.Options += "B"; }
                if (pair.Value.OptionF) { feConfig.Options += "F"; }
                if (pair.Value.CustomOption > 0) { feConfig.Options += pair.Value.CustomOption.ToString(); }
            }

            foreach (KeyValuePair<string, Transceiver.BPIMTransceiver> pair in this.m_bpimTransceiverManager.Transceivers)
            {
                if (!this.SystemConfiguration.Transceivers.TryGetValue(pair.Key,
                   out SystemConfiguration.Transceiver trConfig))
                {
                    trConfig = new SystemConfiguration.Transceiver();
                    this.SystemConfiguration.Transceivers.Add(pair.Key, trConfig);
                }

                // A transceiver counts as calibrated only when it has both calibration data and a
                // calibration file; CreateInstrument checks CalFile again before building an
                // instrument.
                if (pair.Value.Calibration == null ||
                    pair.Value.Calibration.CalFile == null)
                {
                    trConfig.Status = ModuleStatus.Uncalibrated;
                }
                else
                {
                    trConfig.Status = ModuleStatus.Available;
                }

                trConfig.Model = pair.Value.Configuration.Model;
                trConfig.InstrumentType = InstrumentType.BPIM;

            }
            #endregion
            #region iQA
            foreach (KeyValuePair<string, FrontEnd.IQAFrontEnd> pair in this.m_iqaFrontEndManager.FrontEnds)
            {
                if (!this.SystemConfiguration.FrontEnds.TryGetValue(pair.Value.SerialNumber,
                   out SystemConfiguration.FrontEnd feConfig))
                {
                    feConfig = new SystemConfiguration.FrontEnd();
                    this.SystemConfiguration.FrontEnds.Add(pair.Value.SerialNumber, feConfig);
                }

                feConfig.SerialNumber = pair.Value.SerialNumber;
                // iQA and iBA front ends are always set Available here; unlike BPIM front ends, no
                // calibration test is made at this step.
                feConfig.Status = ModuleStatus.Available;
                feConfig.Model = pair.Value.Configuration.Model;
                feConfig.InstrumentType = InstrumentType.IQA;

                if (pair.Value.OptionD) { feConfig.Options += "D"; }
                if (pair.Value.OptionB) { feConfig.Options += "B"; }
                if (pair.Value.OptionF) { feConfig.Options += "F"; }
                if (pair.Value.CustomOption > 0) { feConfig.Options += pair.Value.CustomOption.ToString(); }
            }

            foreach (KeyValuePair<string, Transceiver.IQATransceiver> pair in this.m_iqaTransceiverManager.Transceivers)
            {
                if (!this.SystemConfiguration.Transceivers.TryGetValue(pair.Key,
                   out SystemConfiguration.Transceiver trConfig))
                {
                    trConfig = new SystemConfiguration.Transceiver();
                    this.SystemConfiguration.Transceivers.Add(pair.Key, trConfig);
                }

                if (pair.Value.Calibration == null ||
                    pair.Value.Calibration.CalFile == null)
                {
                    trConfig.Status = ModuleStatus.Uncalibrated;
                }
                else
                {
                    trConfig.Status = ModuleStatus.Available;
                }

                trConfig.Model = pair.Value.Configuration.Model;
                trConfig.InstrumentType = InstrumentType.IQA;

            }
            #endregion
            #region  iBA
            foreach (KeyValuePair<string, FrontEnd.IBAFrontEnd> pair in this.m_ibaFrontEndManager.FrontEnds)
            {
                if (!this.SystemConfiguration.FrontEnds.TryGetValue(pair.Value.SerialNumber,
                   out SystemConfiguration.FrontEnd feConfig))
                {
                    feConfig = new SystemConfiguration.FrontEnd();
                    this.SystemConfiguration.FrontEnds.Add(pair.Value.SerialNumber, feConfig);
                }

                feConfig.SerialNumber = pair.Value.SerialNumber;
                feConfig.Status = ModuleStatus.Available;
                feConfig.Model = pair.Value.Configuration.Model;
                feConfig.InstrumentType = InstrumentType.IBA;

                if (pair.Value.OptionD) { feConfig.Options += "D"; }
                if (pair.Value.OptionB) { feConfig.Options += "B"; }
                if (pair.Value.OptionF) { feConfig.Options += "F"; }
                if (pair.Value.CustomOption > 0) { feConfig.Options += pair.Value.CustomOption.ToString(); }
            }

            foreach (KeyValuePair<string, Transceiver.IBATransceiver> pair in this.m_ibaTransceiverManager.Transceivers)
            {
                if (!this.SystemConfiguration.Transceivers.TryGetValue(pair.Key,
                   out SystemConfiguration.Transceiver trConfig))
                {
                    trConfig = new SystemConfiguration.Transceiver();
                    this.SystemConfiguration.Transceivers.Add(pair.Key, trConfig);
                }

                if (pair.Value.Calibration == null ||
                    pair.Value.Calibration.CalFile == null)
                {
                    trConfig.Status = ModuleStatus.Uncalibrated;
                }
                else
                {
                    trConfig.Status = ModuleStatus.Available;
                }

                trConfig.Model = pair.Value.Configuration.Model;
                trConfig.InstrumentType = InstrumentType.IBA;

            }
            #endregion
            #region RTF
            // Every RTF the manager currently holds becomes Available; RTFs only in the
            // configuration keep the NotConnected set above and are not removed.
            foreach (KeyValuePair<string, DTP.RTFModule> pair in this.m_rtfManager.RTFs)
            {
                if (!this.SystemConfiguration.RTFs.TryGetValue(pair.Key,
                       out SystemConfiguration.RTF rtfConfig))
                {
                    rtfConfig = new SystemConfiguration.RTF();
                    this.SystemConfiguration.RTFs.Add(pair.Key, rtfConfig);
                }

                rtfConfig.Status = ModuleStatus.Available;
                rtfConfig.Model = pair.Value.Model;
            }
            #endregion
            #region Update State of Profiles

            Console.WriteLine("[BPIMServer.UpdateSystemConfiguration] Checking instruments in use. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));
            // Running instruments claim their modules as InUse. Meeting a module that is already
            // InUse means a second running instrument uses it, which throws. An uncalibrated iQA or
            // iBA front end also throws; the other uncalibrated modules are only logged.
            foreach (Instrument instrument in Instruments.Values)
            {
                // Filled per instrument type; BPIM uses the front end's DeviceID, and iQA and iBA
                // use front-end serial numbers.
                string fe_devID = "";
                string tran_SN = "";

                switch (instrument.InstrumentType)
                {
                    case InstrumentType.BPIM:
                        {
                            fe_devID = ((FrontEnd.BPIMFrontEnd)instrument.BPIM.FrontEnd).DeviceID;

                            if (this.SystemConfiguration.FrontEnds.TryGetValue(fe_devID, out SystemConfiguration.FrontEnd fe_config))
                            {
                                if (fe_config.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException(string.Format("Two instruments are using the same front end module ({0}) at the same time.", fe_devID));
                                }
                                else if (fe_config.Status == ModuleStatus.Uncalibrated)
                                {
                                    Log(string.Format("The front end module for instrument {0} is not calibrated.", instrument.ID));
                                }
                                else if (fe_config.Status == ModuleStatus.NotConnected &&
                                    instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("The front end module for instrument {0} ({1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                }

                                // Only a Running instrument claims its modules; a Paused or
                                // Stopped instrument leaves them with the discovery status.
                                if (instrument.Status == InstrumentStatus.Running)
                                {
                                    fe_config.Status = ModuleStatus.InUse;
                                }
                            }

                            tran_SN = instrument.BPIM.Transceiver.SerialNumber;

                            if (this.SystemConfiguration.Transceivers.TryGetValue(tran_SN, out SystemConfiguration.Transceiver tran_config))
                            {
                                if (tran_config.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException(string.Format("Two instruments are using the same transceiver module ({0}) at the same time.", tran_SN));
                                }
                                else if (tran_config.Status == ModuleStatus.Uncalibrated)
                                {
                                    Log(string.Format("The transceiver module for instrument {0} is not calibrated.", instrument.ID));

                                }
                                else if (tran_config.Status == ModuleStatus.NotConnected &&
                                    instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("The transceiver module for instrument {0} ({1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                }
                                if (instrument.Status == InstrumentStatus.Running)
                                {
                                    tran_config.Status = ModuleStatus.InUse;
                                }
                            }

                            break;
                        }
                    case InstrumentType.IQA:
                        {
                            fe_devID = ((FrontEnd.IQAFrontEnd)instrument.BPIM.FrontEnd).SerialNumber;
                            if (this.SystemConfiguration.FrontEnds.TryGetValue(fe_devID, out SystemConfiguration.FrontEnd feConfig))
                            {
                                if (feConfig.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException("Two instruments are using the same front end module at the same time.");
                                }
                                else if (feConfig.Status == ModuleStatus.Uncalibrated)
                                {
                                    // Unlike BPIM, an uncalibrated iQA or iBA front end throws out
                                    // of UpdateSystemConfiguration, so the file is not saved and
                                    // the statuses stay partly rebuilt.
                                    throw new SystemException(string.Format("The front end module for instrument {0} is not calibrated.", instrument.ID));

                                }
                                else if (feConfig.Status == ModuleStatus.NotConnected &&
                                    instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("iQA ({0}, {1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                    // This break leaves the switch, so the transceiver of an iQA
                                    // whose front end is NotConnected is not checked or claimed.
                                    break;
                                }
                                if (instrument.Status == InstrumentStatus.Running)
                                {
                                    feConfig.Status = ModuleStatus.InUse;
                                }
                            }
                            tran_SN = ((Transceiver.IQATransceiver)instrument.BPIM.Transceiver).SerialNumber;
                            if (this.SystemConfiguration.Transceivers.TryGetValue(tran_SN, out SystemConfiguration.Transceiver tran_config))
                            {
                                if (tran_config.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException("Two instruments are using the same transceiver module at the same time.");
                                }
                                else if (tran_config.Status == ModuleStatus.Uncalibrated)
                                {
                                    Log(string.Format("The transceiver module for instrument {0} is not calibrated.", instrument.ID));

                                }
                                else if (tran_config.Status == ModuleStatus.NotConnected &&
                                         instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("iQA ({0}, {1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                }
                                else if (instrument.Status == InstrumentStatus.Running)
                                {
                                    tran_config.Status = ModuleStatus.InUse;
                                }
                            }
                            break;
                        }
                    case InstrumentType.IBA:
                        {
                            fe_devID = ((FrontEnd.IBAFrontEnd)instrument.BPIM.FrontEnd).SerialNumber;
                            if (this.SystemConfiguration.FrontEnds.TryGetValue(fe_devID, out SystemConfiguration.FrontEnd feConfig))
                            {
                                if (feConfig.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException("Two instruments are using the same front end module at the same time.");
                                }
                                else if (feConfig.Status == ModuleStatus.Uncalibrated)
                                {
                                    throw new SystemException(string.Format("The front end module for instrument {0} is not calibrated.", instrument.ID));
                                }
                                else if (feConfig.Status == ModuleStatus.NotConnected &&
                                    instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("iBA ({0}, {1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                    break;

                                }
                                if (instrument.Status == InstrumentStatus.Running)
                                {
                                    feConfig.Status = ModuleStatus.InUse;
                                }
                            }
                            tran_SN = ((Transceiver.IBATransceiver)instrument.BPIM.Transceiver).SerialNumber;
                            if (this.SystemConfiguration.Transceivers.TryGetValue(tran_SN, out SystemConfiguration.Transceiver tran_config))
                            {
                                if (tran_config.Status == ModuleStatus.InUse)
                                {
                                    throw new SystemException("Two instruments are using the same transceiver module at the same time.");
                                }
                                else if (tran_config.Status == ModuleStatus.Uncalibrated)
                                {
                                    Log(string.Format("The transceiver module for instrument {0} is not calibrated.", instrument.ID));

                                }
                                else if (tran_config.Status == ModuleStatus.NotConnected &&
                                         instrument.Status != InstrumentStatus.Stopped)
                                {
                                    Log(string.Format("iBA ({0}, {1}) is not connected.", instrument.ID, instrument.BPIM.Model));
                                    break;
                                }
                                if (instrument.Status == InstrumentStatus.Running)
                                {
                                    tran_config.Status = ModuleStatus.InUse;
                                }
                            }
                            break;
                        }

                }
            }
            #endregion

            #region Add missing instruments

            // A default instrument is created only when asked for, when no instrument is
            // configured yet, and when at least one front end and one transceiver are known.
            if (createDefaultInstrument && this.SystemConfiguration.Instruments.Count == 0 && this.SystemConfiguration.FrontEnds.Count > 0 && this.SystemConfiguration.Transceivers.Count > 0)
            {
                Console.WriteLine("[BPIMServer.UpdateSystemConfiguration] Creating default instrument. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

                bool addInst = false;
                foreach (KeyValuePair<string, SystemConfiguration.FrontEnd> fepair in this.SystemConfiguration.FrontEnds)
                {
                    string modName = fepair.Value.Model;
                    // Strips everything from "-FE" on, so a model "ABC-FE" becomes "ABC"; IndexOf
                    // must be greater than 0, so a model that starts with "-FE" is kept whole.
                    if (modName.IndexOf("-FE") > 0)
                    {
                        modName = modName.Remove(modName.IndexOf("-FE"));
                    }
                    if (fepair.Value.InstrumentType == InstrumentType.BPIM)
                    {
                        foreach (KeyValuePair<string, SystemConfiguration.Transceiver> trPair in this.SystemConfiguration.Transceivers)
                        {
                            if (trPair.Value.InstrumentType == InstrumentType.BPIM &&
                                fepair.Value.Status == ModuleStatus.Available &&
                                trPair.Value.Status == ModuleStatus.Available)
                            {
                                string model = modName;
                                // The instrument's model and name are the stem plus the option
                                // letters, for example "ABC" with options "DF" gives "ABC DF".
                                if (!String.IsNullOrWhiteSpace(fepair.Value.Options)) { model = modName + " " + fepair.Value.Options; }
                                string name = model;

                                // AddInstrument calls UpdateSystemConfiguration(false) itself, so
                                // this nested update runs inside the current one; the flag set
                                // next ends both loops after the first pair.
                                AddInstrument(null, name, model, fepair.Key, trPair.Key);
                                addInst = true;
                                break;
                            }
                        }
                    }
                    if (addInst) { break; }
                }
            }

            

            #endregion

            Console.WriteLine("[BPIMServer.UpdateSystemConfiguration] Checking RTFs. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            foreach (KeyValuePair<int, SystemConfiguration.Instrument> instPair in this.SystemConfiguration.Instruments)
            {
                // Each configured instrument's list is rebuilt from its transceiver, so BPIM
                // instruments and instruments whose transceiver is not found end up with an empty
                // list, and LinkRTF then refuses them.
                instPair.Value.SupportedRTFModels = new List<string>();

                if (instPair.Value.InstrumentType == InstrumentType.IBA)
                {
                    if (m_ibaTransceiverManager.Transceivers.TryGetValue(instPair.Value.TransceiverSerialNumber, out Transceiver.IBATransceiver tran))
                    {
                        instPair.Value.SupportedRTFModels = tran.SupportedRTFs;
                    }
                }
                else
                {
                    if (instPair.Value.InstrumentType == InstrumentType.IQA &&
                        m_iqaTransceiverManager.Transceivers.TryGetValue(instPair.Value.TransceiverSerialNumber, out Transceiver.IQATransceiver tran))
                    {
                        instPair.Value.SupportedRTFModels = tran.SupportedRTFs;
                    }
                }
            }


            Console.WriteLine("[BPIMServer.UpdateSystemConfiguration] Updating instrument status. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            foreach (KeyValuePair<string, Transceiver.BPIMTransceiver> pair in m_bpimTransceiverManager.Transceivers)
            {
                if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                {
                    // The loop copies the saved status of the first BPIM transceiver found with
                    // both a configuration entry and a snapshot, then stops at the break.
                    if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                    {
                        tran.Status = stat; break;

                    }
                }
            }

            // Re-enabled after the status copy, so the next power check starts from the copied
            // status.
            m_bpimTransceiverManager.EnableCheckPowerTimer();

            foreach (KeyValuePair<string, Transceiver.IQATransceiver> pair in m_iqaTransceiverManager.Transceivers)
            {
                if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                {
                    if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                    {
                        tran.Status = stat; break;

                    }
                }
            }

            foreach (KeyValuePair<string, FrontEnd.IQAFrontEnd> pair in m_iqaFrontEndManager.FrontEnds)
            {
                if (SystemConfiguration.FrontEnds.TryGetValue(pair.Value.SerialNumber, out SystemConfiguration.FrontEnd fe))
                {
                    if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                    {
                        // A front end takes the saved status of the transceiver with the same key,
                        // except that NoPower becomes Available, matching how the power checks
                        // leave front ends of unpowered transceivers.
                        if (stat != ModuleStatus.NoPower)
                        {
                            fe.Status = stat;
                            break;
                        }
                        else
                        {
                          fe.Status = ModuleStatus.Available;
                            break;
                        }
                    }
                }
            }
            m_iqaTransceiverManager.EnableCheckPowerTimer();

            foreach (KeyValuePair<string, Transceiver.IBATransceiver> pair in m_ibaTransceiverManager.Transceivers)
            {
                if (SystemConfiguration.Transceivers.TryGetValue(pair.Key, out SystemConfiguration.Transceiver tran))
                {
                    if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                    {
                        tran.Status = stat; break;

                    }
                }
            }
            foreach (KeyValuePair<string, FrontEnd.IBAFrontEnd> pair in m_ibaFrontEndManager.FrontEnds)
            {
                if (SystemConfiguration.FrontEnds.TryGetValue(pair.Value.SerialNumber, out SystemConfiguration.FrontEnd fe))
                {
                    if (m_systemTransceiversStatus.TryGetValue(pair.Key, out ModuleStatus stat))
                    {
                        if (stat != ModuleStatus.NoPower)
                        {
                            fe.Status = stat;
                            break;
                        }
                        else
                        {
                            fe.Status = ModuleStatus.Available;
                            break;
                        }

                    }
                }
            }

            m_ibaTransceiverManager.EnableCheckPowerTimer();

            Console.WriteLine("[BPIMServer.UpdateSystemConfiguration] Saving SystemConfiguration file. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            // Writes the file and raises the change event, so every caller of this method also
            // persists and broadcasts the rebuilt state.
            SaveSystemConfiguration();
            #endregion

        }

        /// <summary>
        /// Checks that both modules are configured and of the same instrument type. For iQA and iBA
        /// both must share one serial and be present in their managers. Adding an existing iBA
        /// transceiver, or an existing BPIM front-end/transceiver pair, sends an error notification
        /// to the calling portal client and returns without adding. It then creates the definition
        /// with a fresh ID, saves through UpdateSystemConfiguration and runs AutoDetectiBA again.
        /// </summary>
        public override void AddInstrument(string connectionId, string name, string model, string frontEndDeviceID, string transceiverSerialNumber)
        {
            if (!SystemConfiguration.FrontEnds.ContainsKey(frontEndDeviceID))
            {
                throw new InvalidOperationException("FrontEnd does not exist.");
            }

            if (!SystemConfiguration.Transceivers.ContainsKey(transceiverSerialNumber))
            {
                throw new InvalidOperationException("Transceiver does not exist.");
            }
            // The front end's type decides the instrument type; the transceiver must match it.
            InstrumentType model_instType = SystemConfiguration.FrontEnds[frontEndDeviceID].InstrumentType;

            if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType != model_instType)
            {
                throw new InvalidOperationException("FrontEnd and transceiver must be of the same instrument type");
            }

            if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType
                                == InstrumentType.IQA)
            {
                if (frontEndDeviceID != transceiverSerialNumber)
                {
                    throw new InvalidOperationException("For iQA, the FrontEnd and Transceiver must have the same serial number.");

                }

                if (!m_iqaFrontEndManager.FrontEnds.ContainsKey(frontEndDeviceID))
                {
                    throw new InvalidOperationException("iQA frontend not found in the iQA FrontEnd Manager.");
                }
                if (!m_iqaTransceiverManager.Transceivers.ContainsKey(transceiverSerialNumber))
                {
                    throw new InvalidOperationException("iQA transceiver not found in the iQA Transceiver Manager.");
                }
            }


            if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType
                                == InstrumentType.IBA)
            {
                if (frontEndDeviceID != transceiverSerialNumber)
                {
                    throw new InvalidOperationException("For iBA, the FrontEnd and Transceiver must have the same serial number.");

                }

                if (!m_ibaFrontEndManager.FrontEnds.ContainsKey(frontEndDeviceID))
                {
                    throw new InvalidOperationException("iBA frontend not found in the iBA FrontEnd Manager.");
                }
                if (!m_ibaTransceiverManager.Transceivers.ContainsKey(transceiverSerialNumber))
                {
                    throw new InvalidOperationException("iBA transceiver not found in the iBA Transceiver Manager.");
                }
                // The iBA duplicate check uses only the transceiver serial. When AutoDetectiBA
                // calls back in with a list it built earlier, this check is what stops a second
                // instrument for the same iBA.
                foreach (KeyValuePair<int, SystemConfiguration.Instrument> pair in SystemConfiguration.Instruments)
                {
                    if (pair.Value.TransceiverSerialNumber == transceiverSerialNumber)
                    {
                        // Only a connected portal client gets the error notification; otherwise
                        // the add is silently skipped.
                        if (m_portalConnections.TryGetValue(connectionId, out PortalClient client))
                        {
                            client.AddNotification(new Notification(NotificationType.Error, "Add iBA", "Unable to add iBA to the PIM Server", "This instrument has already been added"));

                        }
                        return;
                    }
                }
            }

            if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType
                                == InstrumentType.BPIM)
            {
                foreach (KeyValuePair<int, SystemConfiguration.Instrument> pair in SystemConfiguration.Instruments)
                {
                    // A BPIM pair counts as a duplicate only when both the transceiver and the
                    // front end match; the same transceiver with another front end is allowed.
                    if (pair.Value.TransceiverSerialNumber == transceiverSerialNumber &&
                        pair.Value.FrontEndDeviceID == frontEndDeviceID)
                    {
                        if (m_portalConnections.TryGetValue(connectionId, out PortalClient client))
                        {
                            client.AddNotification(new Notification(NotificationType.Error, "Add BPIM", "Unable to add BPIM to the PIM Server", "This instrument has already been added"));

                        }
                        return;
                    }

                }
            }
            // BPIM instruments get an empty list, so LinkRTF and CheckRTFAutoLink never link an
            // RTF to them.
            List<string> supportedRTFS = new List<string>();

            if (model_instType == InstrumentType.IBA)
            {
                if (m_ibaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber,
                    out Transceiver.IBATransceiver Transceiver))
                {
                    supportedRTFS = Transceiver.SupportedRTFs;

                }
            }
            else if (model_instType == InstrumentType.IQA)
            {
                if (m_iqaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber,
                    out Transceiver.IQATransceiver Transceiver))
                {
                    supportedRTFS = Transceiver.SupportedRTFs;

                }
            }
            SystemConfiguration.Instrument newInstrument = new SystemConfiguration.Instrument
            {
                Name = name,
                Model = model,
                InstrumentType = model_instType,
                FrontEndDeviceID = frontEndDeviceID,
                TransceiverSerialNumber = transceiverSerialNumber,
                SupportedRTFModels = supportedRTFS,
                RTFSerialNumber = ""
            };

            int ident = 0;

            // IDs are drawn from the configuration until one is neither configured nor has a
            // State/<id>.xml file, so a new instrument never reuses an ID that still has a state
            // file.
            do
            {
                ident = SystemConfiguration.NextInstrumentId();
            }
            while (SystemConfiguration.Instruments.TryGetValue(ident, out SystemConfiguration.Instrument inst) || File.Exists(Path.Combine(m_appDataPath, "State", ident.ToString() + ".xml")));


            Console.WriteLine("[BPIMServer] Adding Instrument ({0}). ID: {1}", newInstrument.Model, ident);
            m_notificationManager.AddNotification(new Notification(NotificationType.Message, "New instrument added", string.Format("{0} ({1}) has been added to the server", newInstrument.Model, newInstrument.TransceiverSerialNumber), ""));

            SystemConfiguration.Instruments.Add(ident, newInstrument);
            // Saves and broadcasts the new definition. AutoDetectiBA then runs again, which can
            // recurse through AddInstrument until no unmatched available iBA pair is left.
            UpdateSystemConfiguration(false);
            AutoDetectiBA();
        }

        /// <summary>
        /// Links each RTF to at most one instrument. It first looks for an iBA transceiver whose
        /// ParentPnpId equals the RTF's RTFParentPnpID, then for an iQA transceiver whose IPAddress
        /// equals it, and chooses the first configured instrument on that transceiver that supports
        /// the RTF model and is not already linked to this RTF. Already-linked pairs are skipped,
        /// so calling it again makes no change.
        /// </summary>
        public void CheckRTFAutoLink()
        {
            foreach (KeyValuePair<string, DTP.RTFModule> rtfpair in m_rtfManager.RTFs)
            {

                bool linked = false;
                foreach (KeyValuePair<string, Transceiver.IBATransceiver> tranpair in m_ibaTransceiverManager.Transceivers)
                {

                    // A blank ParentPnpId never matches, so an iBA without a known parent cannot
                    // pick up an RTF that also has a blank parent id.
                    if (!String.IsNullOrWhiteSpace(tranpair.Value.ParentPnpId)
                        && tranpair.Value.ParentPnpId == rtfpair.Value.RTFParentPnpID)
                    {

                        foreach (KeyValuePair<int, SystemConfiguration.Instrument> instPair in this.SystemConfiguration.Instruments)
                        {
                            if (instPair.Value.TransceiverSerialNumber == tranpair.Value.SerialNumber
                                && instPair.Value.SupportedRTFModels.Contains(rtfpair.Value.Model)
                                && instPair.Value.RTFSerialNumber != rtfpair.Value.SerialNumber)
                            {
                                Console.WriteLine("[BPIMServer] LinkRTF - Instrument: {0}, RTF: {1}", instPair.Value.TransceiverSerialNumber, rtfpair.Value.SerialNumber);
                                Log("Linking RTF {0} to iBA {1}", rtfpair.Value.SerialNumber, instPair.Value.TransceiverSerialNumber);

                                // LinkRTF saves the configuration and may unlink the RTF from
                                // another instrument, so this loop can change
                                // SystemConfiguration.Instruments values while it reads them.
                                LinkRTF(null, instPair.Key, rtfpair.Value.SerialNumber);
                                linked = true;
                                break;
                            }
                        }
                    }
                    if (linked)
                    {
                        break;
                    }
                }
                // iQA transceivers are tried only when no iBA link was made for this RTF.
                if (!linked)
                {
                    foreach (KeyValuePair<string, Transceiver.IQATransceiver> tranpair in m_iqaTransceiverManager.Transceivers)
                    {
                        if (!String.IsNullOrWhiteSpace(tranpair.Value.IPAddress) && tranpair.Value.IPAddress == rtfpair.Value.RTFParentPnpID)
                        {
                            foreach (KeyValuePair<int, SystemConfiguration.Instrument> instPair in this.SystemConfiguration.Instruments)
                            {
                                if (instPair.Value.TransceiverSerialNumber == tranpair.Value.SerialNumber
                                    && instPair.Value.SupportedRTFModels.Contains(rtfpair.Value.Model)
                                    && instPair.Value.RTFSerialNumber != rtfpair.Value.SerialNumber)
                                {
                                    Console.WriteLine("[BPIMServer] LinkRTF - Instrument: {0}, RTF: {1}", instPair.Value.TransceiverSerialNumber, rtfpair.Value.SerialNumber);
                                    Log("Linking RTF {0} to iQA {1}", rtfpair.Value.SerialNumber, instPair.Value.TransceiverSerialNumber);

                                    LinkRTF(null, instPair.Key, rtfpair.Value.SerialNumber);
                                    linked = true;

                                    break;
                                }
                            }
                        }
                        if (linked)
                        {
                            break;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Pairs each Available iBA front end with an Available transceiver whose model has the
        /// same stem: "X1-FE" and "X1-TR" both give "X1". Transceivers already used by a configured
        /// instrument are skipped. The list of used serials is built once at the start, so later
        /// duplicates in the same pass are caught by AddInstrument's iBA duplicate check.
        /// </summary>
        public void AutoDetectiBA()
        {
            List<string> serNums = new List<string>();

            foreach (KeyValuePair<int, SystemConfiguration.Instrument> inst in this.SystemConfiguration.Instruments)
            {
                serNums.Add(inst.Value.TransceiverSerialNumber);
            }
            foreach (KeyValuePair<string, SystemConfiguration.FrontEnd> fepair in this.SystemConfiguration.FrontEnds)
            {
                if (fepair.Value.InstrumentType == InstrumentType.IBA)
                {
                    string modName = fepair.Value.Model;
                    if (modName.IndexOf("-FE") > 0)
                    {
                        modName = modName.Remove(modName.IndexOf("-FE"));
                    }

                    foreach (KeyValuePair<string, SystemConfiguration.Transceiver> trPair in this.SystemConfiguration.Transceivers)
                    {
                        string trModName = trPair.Value.Model;
                        if (trModName.IndexOf("-TR") > 0)
                        {
                            trModName = trModName.Remove(trModName.IndexOf("-TR"));
                        }

                        // A transceiver with the same stem but a different serial from the front
                        // end makes AddInstrument throw, because it requires iBA modules to share
                        // a serial.
                        if (!serNums.Contains(trPair.Key) && modName == trModName &&
                            fepair.Value.Status == ModuleStatus.Available &&
                            trPair.Value.Status == ModuleStatus.Available)
                        {
                            string model = modName;
                            if (!String.IsNullOrWhiteSpace(fepair.Value.Options)) { model = modName + " " + fepair.Value.Options; }
                            string name = model;

                            AddInstrument(null, name, model, fepair.Key, trPair.Key);
                            // Stops at the first matching transceiver for this front end, so each
                            // front end creates at most one instrument per pass.
                            break;                           
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Renames the configured definition and saves it through UpdateSystemConfiguration; an
        /// unknown ID throws KeyNotFoundException.
        /// </summary>
        public override void ChangeInstrumentName(string connectionId, int instrumentID, string newName)
        {
            if (!SystemConfiguration.Instruments.TryGetValue(instrumentID, out SystemConfiguration.Instrument instrument))
            {
                throw new KeyNotFoundException(string.Format("Unable to rename instrument. Instrument ID {0} was not found in the system configuration.", instrumentID));
            }

            instrument.Name = newName;

            UpdateSystemConfiguration(false);
        }

        /// <summary>
        /// Links an RTF to one iQA or iBA instrument whose supported models include the RTF's
        /// model. Any other instrument holding the same RTF serial is unlinked first: its link is
        /// cleared and, when live, its LinkedRTFSerial is cleared and an iBA front end's RTF power
        /// is switched off. The new link is then saved, and a live target instrument is updated and
        /// powered on to match.
        /// </summary>
        public override void LinkRTF(string connectionId, int instrumentID, string rtfSerialNumber)
        {
            if (!SystemConfiguration.RTFs.TryGetValue(rtfSerialNumber, out SystemConfiguration.RTF rtf))
            {
                throw new KeyNotFoundException(string.Format("Unable to link RTF. The RTF with SN {0} was not found in the system configuration.", rtfSerialNumber));
            }

            if (!SystemConfiguration.Instruments.TryGetValue(instrumentID, out SystemConfiguration.Instrument instrument))
            {
                throw new KeyNotFoundException(string.Format("Unable to link RTF. The instrument with ID {0} was not found in the system configuration.", instrumentID));
            }
            // BPIM instruments have no supported RTF models, and this check refuses them before
            // the model test.
            if (instrument.InstrumentType == InstrumentType.BPIM)
            {
                throw new InvalidOperationException(string.Format("Unable to link RTF. The instrument with ID {0} does not support RTFs.", instrumentID));
            }
            if (!instrument.SupportedRTFModels.Contains(rtf.Model))
            {
                throw new InvalidOperationException(string.Format("Unable to link RTF. The selected instrument ({0}) does not support this RTF ({1}).", instrument.Model, rtf.Model));
            }
            // Each RTF can be linked to only one instrument, so the same serial is removed from
            // every other instrument before it is assigned here.
            foreach (KeyValuePair<int, SystemConfiguration.Instrument> instPair in SystemConfiguration.Instruments)
            {
                if (instPair.Value.RTFSerialNumber == rtfSerialNumber && instPair.Key != instrumentID)
                {
                    Console.WriteLine("Unlinking RTF SN {0} from Instrument: {1}", rtfSerialNumber, instPair.Value.TransceiverSerialNumber);

                    instPair.Value.RTFSerialNumber = "";

                    if (Instruments.TryGetValue(instPair.Key, out Instrument inst))
                    {
                        if (inst.InstrumentType == InstrumentType.IBA)
                        {
                            ((FrontEnd.IBAFrontEnd)inst.BPIM.FrontEnd).RTFPowerOn = false;
                        }
                        inst.BPIM.Transceiver.LinkedRTFSerial = "";
                    }
                }
            }
            instrument.RTFSerialNumber = rtfSerialNumber;

            // The configuration is saved before the live instrument is changed, so a failure in
            // the live update leaves the link persisted.
            UpdateSystemConfiguration(false);

            // A configured but not live instrument only gets the saved link; CreateInstrument
            // applies it when the instrument is next created.
            if (Instruments.TryGetValue(instrumentID, out Instrument instr))
            {
                if (instrument.InstrumentType == InstrumentType.IBA)
                {
                    ((FrontEnd.IBAFrontEnd)instr.BPIM.FrontEnd).RTFPowerOn = true;
                }
                instr.BPIM.Transceiver.LinkedRTFSerial = rtfSerialNumber;

                m_notificationManager.AddNotification(new Notification(NotificationType.Message, "RTF Linked", string.Format("RTF {0} linked to Instrument {1}", rtfSerialNumber, instr.BPIM.Transceiver.SerialNumber),""));
             }
        }

        /// <summary>
        /// Refuses to remove a live instrument that still has clients; otherwise it stops the
        /// instrument and drops it from Instruments. An iQA instrument is handed to RemoveIQA,
        /// which removes every instrument on that iQA and the iQA modules themselves, and then
        /// returns without this method's notification. Other types lose only their definition,
        /// which is then saved.
        /// </summary>
        public override void RemoveInstrument(string connectionId, int id)
        {
            string transceiverSerialNumber = "";
            Log(string.Format("Remove Instrument: {0}", id));
            if (Instruments.TryGetValue(id, out Instrument instrument))
            {
                if (instrument.ClientsCount > 0)
                {
                    throw new InvalidOperationException(string.Format("Cannot remove instrument {0} ({1}) while it is in use.", id, instrument.BPIM.Model));
                }

                instrument.Stop();

                Instruments.Remove(id);
            }

            if (SystemConfiguration.Instruments.TryGetValue(id, out SystemConfiguration.Instrument extInstrument))
            {
                transceiverSerialNumber = extInstrument.TransceiverSerialNumber;
                if (extInstrument.InstrumentType == InstrumentType.IQA)
                {
                    // The iQA is found by the IP address its transceiver manager holds for the
                    // serial, since RemoveIQA works by address.
                    string ipAddress = m_iqaTransceiverManager.GetIQAIPAddress(extInstrument.TransceiverSerialNumber);
                    RemoveIQA(connectionId, ipAddress);
                    return;
                }
            }
            SystemConfiguration.Instruments.Remove(id);

            UpdateSystemConfiguration(false);

            m_notificationManager.AddNotification(new Notification(NotificationType.Message, "Instrument removed", string.Format("Instrument {0} ({1}) has been removed from the server", id, transceiverSerialNumber), ""));
        }

        /// <summary>
        /// Builds a live Instrument for a configured ID. Both modules must exist, share a type, be
        /// Available and have a calibration file. Any live instrument using the same modules is
        /// stopped and dropped first. Then the modules are marked InUse, and the linked RTF is
        /// applied when the transceiver supports its model. Failures throw; callers add the result
        /// to Instruments and start it.
        /// </summary>
        private Instrument CreateInstrument(int instrumentID)
        {
            Console.WriteLine(string.Format("[BPIMServer] CreateInstrument: {0}", instrumentID));

            if (!SystemConfiguration.Instruments.TryGetValue(instrumentID, out SystemConfiguration.Instrument instrument))
            {
                throw new KeyNotFoundException(string.Format("The Instrument with ID {0} was not found in the system configuration.", instrumentID));
            }

            if (!SystemConfiguration.FrontEnds.TryGetValue(instrument.FrontEndDeviceID, out SystemConfiguration.FrontEnd feConfig))
            {
                throw new KeyNotFoundException(string.Format("The FrontEnd ({0}) was not found in the system configuration.", instrument.FrontEndDeviceID));
            }

            if (!SystemConfiguration.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out SystemConfiguration.Transceiver transceiver))
            {
                throw new KeyNotFoundException(string.Format("The Transceiver ({0}) was not found in the system configuration.", instrument.TransceiverSerialNumber));
            }
            SystemConfiguration.RTF rtf;
            // The RTF link is optional: an empty or unknown RTFSerialNumber leaves rtf null and
            // the RTF step at the end is skipped.
            SystemConfiguration.RTFs.TryGetValue(instrument.RTFSerialNumber, out rtf);

            if (feConfig.InstrumentType != transceiver.InstrumentType)
            {
                throw new InvalidOperationException(string.Format("The FrontEnd and Transceiver need to be the same instrument type. FE: {0}, TR: {1}", feConfig.InstrumentType, transceiver.InstrumentType));
            }

            string name = instrument.Name;

            // Attach calls this method, so an InUse, NoPower or Uncalibrated module makes the
            // attach fail with this message.
            if (feConfig.Status != ModuleStatus.Available)
            {
                throw new InvalidOperationException(string.Format("FrontEnd module not available. Module status: \"{0}\".", feConfig.Status));
            }

            if (transceiver.Status != ModuleStatus.Available)
            {
                throw new InvalidOperationException(string.Format("Transceiver module not available. Module status: \"{0}\".", transceiver.Status));
            }

            // Collects live instruments that share a module with the one being built. BPIM
            // compares both front-end DeviceID and transceiver serial; iQA and iBA compare only
            // the front-end serial, which equals their transceiver serial.
            List<int> running = new List<int>();
            foreach (Instrument inst in Instruments.Values)
            {
                switch (inst.InstrumentType)
                {
                    case InstrumentType.BPIM:
                        if (((FrontEnd.BPIMFrontEnd)inst.BPIM.FrontEnd).DeviceID == (instrument.FrontEndDeviceID) ||
                            (inst.BPIM.Transceiver).SerialNumber == (instrument.TransceiverSerialNumber))
                        {
                            running.Add(inst.ID);
                        }
                        break;
                    case InstrumentType.IQA:
                        if (((FrontEnd.IQAFrontEnd)inst.BPIM.FrontEnd).SerialNumber == (instrument.FrontEndDeviceID))
                        {
                            running.Add(inst.ID);
                        }
                        break;
                    case InstrumentType.IBA:
                        if (((FrontEnd.IBAFrontEnd)inst.BPIM.FrontEnd).SerialNumber == (instrument.FrontEndDeviceID))
                        {
                            running.Add(inst.ID);
                        }
                        break;

                }
            }
            // Stopped and dropped in a separate pass, because removing entries from Instruments
            // while enumerating it would throw.
            foreach (int id in running)
            {
                Instruments[id].Stop();
                Instruments.Remove(id);
            }

            InstrumentType modelType = feConfig.InstrumentType;
            Instrument newInstrument = null;

            switch (modelType)
            {
                case InstrumentType.BPIM:
                    #region Create BPIM                   

                    FrontEnd.BPIMFrontEnd bpimFrontEnd = null;
                    // BPIM front ends are found by scanning DeviceID values rather than by
                    // dictionary key.
                    foreach (KeyValuePair<string, FrontEnd.BPIMFrontEnd> pair in m_bpimFrontEndManager.FrontEnds)
                    {
                        if (pair.Value.DeviceID == (instrument.FrontEndDeviceID))
                        {
                            bpimFrontEnd = pair.Value;
                            break;
                        }
                    }

                    if (bpimFrontEnd == null)
                    {
                        throw new InvalidOperationException(string.Format("Unable to create the BPIM instrument. The FrontEnd module ({0}) was not found.", instrument.FrontEndDeviceID));
                    }

                    if (!m_bpimTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                            out global::Gardezo.BPIM.Transceiver.BPIMTransceiver Transceiver))
                    {
                        throw new InvalidOperationException(string.Format("Unable to create the BPIM instrument. The Transceiver module ({0}) was not found.", instrument.TransceiverSerialNumber));
                    }
                    // Calibration is read directly, so a transceiver without calibration data
                    // fails here with an exception other than the message below.
                    if (string.IsNullOrEmpty(Transceiver.Calibration.CalFile))
                    {
                        throw new InvalidOperationException(string.Format("BPIM Transceiver module ({0}) calibration file was not found.", instrument.TransceiverSerialNumber));
                    }

                    var bpim = new BPIM(Transceiver, bpimFrontEnd);
                    newInstrument = new Instrument(instrumentID, name, bpim, this, m_logger, InstrumentType.BPIM);
                    break;
                #endregion
                case InstrumentType.IBA:
                    #region Create IBA                   

                    if (!m_ibaFrontEndManager.FrontEnds.TryGetValue(instrument.FrontEndDeviceID,
                            out FrontEnd.IBAFrontEnd ibaFrontEnd))
                    {
                        throw new InvalidOperationException("[CreateInstrument] The FrontEnd module was not found.");
                    }
                    if (!m_ibaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                            out Transceiver.IBATransceiver ibaTransceiver))
                    {
                        throw new InvalidOperationException("[CreateInstrument] The Transceiver module was not found.");
                    }

                    if (string.IsNullOrEmpty(ibaTransceiver.Calibration.CalFile))
                    {
                        throw new InvalidOperationException(string.Format("iBA Transceiver ({0}) calibration file was not found.", instrument.TransceiverSerialNumber));
                    }

                    var iba = new BPIM(ibaTransceiver, ibaFrontEnd);

                    newInstrument = new Instrument(instrumentID, name, iba, this, m_logger, InstrumentType.IBA);

                    break;
                #endregion
                case InstrumentType.IQA:
                    #region Create IQA                   

                    if (!m_iqaFrontEndManager.FrontEnds.TryGetValue(instrument.FrontEndDeviceID,
                            out FrontEnd.IQAFrontEnd iqaFrontEnd))
                    {
                        throw new InvalidOperationException("[CreateInstrument] The FrontEnd module was not found.");
                    }
                    if (!m_iqaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                            out Transceiver.IQATransceiver iqaTransceiver))
                    {
                        throw new InvalidOperationException("[CreateInstrument] The Transceiver module was not found.");
                    }

                    if (string.IsNullOrEmpty(iqaTransceiver.Calibration.CalFile))
                    {
                        throw new InvalidOperationException(string.Format("iQA Transceiver ({0}) calibration file was not found.", instrument.TransceiverSerialNumber));
                    }

                    var iqa = new BPIM(iqaTransceiver, iqaFrontEnd);

                    newInstrument = new Instrument(instrumentID, name, iqa, this, m_logger, InstrumentType.IQA);

                    break;
                    #endregion
            }

            if (newInstrument == null)
            {
                throw new InvalidOperationException("Unable to create instrument.");
            }
            // Each lambda reads newInstrument.Clients when the event fires, so notifications and
            // test and AISG events go to whichever connections are attached at that time.
            newInstrument.NotificationManager.NotificationAdded += (s, e) => { OnNotificationAdded(e.Notification, newInstrument.Clients); };
            newInstrument.NotificationManager.NotificationRemoved += (s, e) => { OnNotificationRemoved(e.ID, newInstrument.Clients); };
            newInstrument.NotificationManager.NotificationsCleared += (s, e) => { OnNotificationsCleared(newInstrument.Clients); };

            newInstrument.Runner.TestChanged += (s, e) => { OnTestChanged(e.Value, newInstrument.Clients); };
            newInstrument.Runner.TestStepEvent += (s, e) => { OnTestStepEvent(e.Value, newInstrument.Clients); };
            newInstrument.Runner.TestMetadataChanged += (s, e) => { OnTestMetadataChanged(e.Value, newInstrument.Clients); };
            newInstrument.Runner.TestComplete += (s, e) => { OnTestComplete(e.Value, newInstrument.Clients); };
            newInstrument.Runner.TestStepComplete += (s, e) => { OnTestStepComplete(e.Value, newInstrument.Clients); };

            newInstrument.AISGModemConnected += (id) => { OnAISGModemConnectionChanged(id, true, newInstrument.Clients); };
            newInstrument.AISGModemDisconnected += (id) => { OnAISGModemConnectionChanged(id, false, newInstrument.Clients); };
            newInstrument.AISGNodeDiscovered += (id) => { OnAISGNodeDiscovered(id, newInstrument.Clients); };
            newInstrument.AISGNodeConnected += (id) => { OnAISGNodeConnected(id, newInstrument.Clients); };
            newInstrument.AISGNodeConnectTimeout += (id) => { OnAISGNodeConnectTimeout(newInstrument.Clients); };
            newInstrument.AISGNodeTimeout += (id) => { OnAISGNodeTimeout(newInstrument.Clients); };
            newInstrument.AISGNodeDisconnected += (id) => { OnAISGNodeDisconnected(id, newInstrument.Clients); };
            newInstrument.AISGModemPowerStateChanged += () => { OnAISGModemPowerStateChanged(newInstrument.Clients); };
            newInstrument.AISGModemOverCurrentStateChanged += (oc) => { OnAISGModemOverCurrentStateChanged(oc, newInstrument.Clients); };
            newInstrument.AISGScanStarted += (dt) => { OnAISGScanStarted(newInstrument.Clients); };
            newInstrument.AISGScanComplete += (dt) => { OnAISGScanComplete(newInstrument.Clients); };

            // Mark front end and transceiver modules as 'in user'
            feConfig.Status = ModuleStatus.InUse;
            // Marked InUse before any client attaches, so a second CreateInstrument for these
            // modules fails the Available check above.
            transceiver.Status = ModuleStatus.InUse;

            // The RTF is applied only when the transceiver lists the linked RTF's model among its
            // supported RTFs.
            if (rtf!=null && newInstrument.BPIM.Transceiver.SupportedRTFs.Contains(rtf.Model))
            {
                

                if (newInstrument.InstrumentType == InstrumentType.IBA)
                {
                    // Polls every 10 ms until the transceiver's power check has finished, giving
                    // up after about 1000 ms of Environment.TickCount, and only then switches the
                    // iBA front end's RTF power on.
                    int iTickStart = Environment.TickCount + 0;  
                    while (newInstrument.BPIM.Transceiver.CheckingPower && (Environment.TickCount - iTickStart < 1000))
                    {    
                        System.Threading.Thread.Sleep(10);

                    }
                    ((FrontEnd.IBAFrontEnd)newInstrument.BPIM.FrontEnd).RTFPowerOn = true;
                }
                // Only an RTF in CABLE_FROM_RTF mode gives the transceiver its IP address; the
                // linked serial below is set in either mode.
                foreach(KeyValuePair<string, DTP.RTFModule> rtfpair in m_rtfManager.RTFs)
                {
                    if(instrument.RTFSerialNumber == rtfpair.Value.SerialNumber &&
                        rtfpair.Value.Mode == DTP.RTFModule.RTFMode.CABLE_FROM_RTF)
                    {
                        newInstrument.BPIM.Transceiver.LinkedRTFIPaddress = rtfpair.Value.IPaddress;
                    }
                }
     
                newInstrument.BPIM.Transceiver.LinkedRTFSerial = instrument.RTFSerialNumber;


            }

            // Broadcasts the InUse statuses set above without saving them to the file.
            OnSystemConfigurationChanged(SystemConfiguration, null);
            return newInstrument;
        }

        /// <summary>
        /// Refreshes every manager and saves before returning, so each call can rescan hardware;
        /// the live configuration object is returned, not a copy.
        /// </summary>
        public override SystemConfiguration GetSystemConfiguration(string connectionId)
        {
            RefreshModules();
            return SystemConfiguration;
        }

        /// <summary>
        /// Fetches /Instrument.xml from the given iQA over HTTP into a temporary file in the app
        /// data folder, reads its Model value, deletes the file and returns the model. Any failure,
        /// including invalid input, is logged and returns an empty string.
        /// </summary>
        public override string GetIQAModel(string connectionId, string ipAddress)
        {
            string model;

            WebClient client = new WebClient();
            try
            {
                // Rejects blank input and anything Uri.CheckHostName cannot classify as a host
                // name or address before it reaches a URL or a file name.
                if (String.IsNullOrWhiteSpace(ipAddress) ||
                    Uri.CheckHostName(ipAddress) == UriHostNameType.Unknown)
                {
                    throw new ArgumentException(string.Format("Invalid iQA address: {0}", ipAddress));
                }

                string fileName = "Instrument_" + ipAddress + ".xml";
                // The address becomes part of the file name, so any invalid file-name character or
                // directory part is rejected to keep the download directly in m_appDataPath.
                if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 ||
                    System.IO.Path.GetFileName(fileName) != fileName)
                {
                    throw new ArgumentException(string.Format("Invalid iQA address: {0}", ipAddress));
                }

                string filePath = System.IO.Path.Combine(m_appDataPath, fileName);

                UriBuilder uriBuilder = new UriBuilder(Uri.UriSchemeHttp, ipAddress);
                uriBuilder.Path = "/Instrument.xml";

                client.DownloadFile(uriBuilder.Uri, filePath);

                PropertyBag bag = new PropertyBag(filePath);
                // PropertyBag reads the downloaded file; a missing Model key gives an empty
                // string.
                model = bag.Get("Model", "");

                System.IO.File.Delete(filePath);
            }
            catch (Exception ex)
            {
                Log("[IQATransceiverManager.AddDevice] Failed to download Instrument.xml from {0} - {1}",ipAddress, ex);
                model = "";
            }

            return model;
        }

        /// <summary>
        /// Registers an iQA by address through both managers, which must report the same serial. It
        /// then updates the configuration so FrontEnds and Transceivers have entries under that
        /// serial, and adds an instrument that uses the serial for both modules. A failure at
        /// either manager is only logged, and nothing is added.
        /// </summary>
        public override void AddIQA(string connectionId, string ipAddress, string model, string name)
        {
            string serialNumber = m_iqaTransceiverManager.AddDevice(ipAddress);

            if (String.IsNullOrWhiteSpace(serialNumber))
            {
                Log("Failed to add iQA with IP Address {0}", ipAddress);
                return;
            }

            if (m_iqaFrontEndManager.AddDevice(ipAddress) != serialNumber)
            {
                Log("Failed to add iQA with IP Address {0}. Frontend and transceiver serials don't match", ipAddress);
                return;
            }

            // Needed before AddInstrument, which throws unless both configuration entries already
            // exist.
            UpdateSystemConfiguration(false);

            SystemConfiguration.FrontEnd fe = SystemConfiguration.FrontEnds[serialNumber];

            Log("[AddIQA] IP Address: {0}, Model: {1}", ipAddress, model);
            AddInstrument(connectionId, name, model, serialNumber, serialNumber);
        }

        /// <summary>
        /// Removes an iQA by address. It stops and removes every live instrument on its transceiver
        /// and throws if one still has clients. It then closes a connected event client, removes
        /// both modules from their managers and from the configuration, deletes the instrument
        /// definitions and saves. Live instruments stopped before the throw stay stopped.
        /// </summary>
        public override void RemoveIQA(string connectionId, string ipAddress)
        {
            string serialNumber = m_iqaTransceiverManager.GetIQASerial(ipAddress);

            Console.WriteLine("[RemoveIQA] IP Address: {0}, serial number: {1}", ipAddress, serialNumber);
            List<int> instrumentsToRemove = new List<int>();

            foreach (KeyValuePair<int, SystemConfiguration.Instrument> pair in this.SystemConfiguration.Instruments)
            {
                if (pair.Value.TransceiverSerialNumber == serialNumber)
                {
                    if (Instruments.TryGetValue(pair.Key, out Instrument instrument))
                    {
                        if (instrument.ClientsCount > 0)
                        {
                            throw new InvalidOperationException("Tried to remove instrument while it is in use.");
                        }

                        instrument.Stop();

                        Instruments.Remove(pair.Key);
                    }

                    // IDs are collected and removed after the loop, because changing
                    // SystemConfiguration.Instruments while enumerating it would throw.
                    instrumentsToRemove.Add(pair.Key);
                }
            }

            foreach (KeyValuePair<string, Transceiver.IQATransceiver> pair in m_iqaTransceiverManager.Transceivers)
            {
                // Only a CONNECTED event client is closed, and only the first transceiver with
                // this address.
                if (ipAddress == pair.Value.IPAddress && pair.Value.EventClient.ClientStatus == Transceiver.IQAEventClient.ProtoManClientState.CONNECTED)
                {
                    pair.Value.EventClient.CloseConnection();
                    break;
                }
            }

            m_iqaTransceiverManager.RemoveDevice(ipAddress);
            m_iqaFrontEndManager.RemoveDevice(ipAddress);
            // The iQA front end and transceiver share the serial, so one serial removes both
            // configuration entries.
            this.SystemConfiguration.FrontEnds.Remove(serialNumber);
            this.SystemConfiguration.Transceivers.Remove(serialNumber);

            foreach (int instrumentToRemove in instrumentsToRemove)
            {
                Console.WriteLine("[RemoveIQA] Instrument ID: {0}", instrumentToRemove);

                SystemConfiguration.Instruments.Remove(instrumentToRemove);
            }

            UpdateSystemConfiguration(false);
        }

        ServerStatus m_serverStatus = ServerStatus.Starting;
        /// <summary>
        /// Setting it raises PropertyChanged("ServerStatus"); Start and Stop move it
        /// Starting→Running and Stopping→Stopped.
        /// </summary>
        public ServerStatus ServerStatus
        {
            get
            {
                return m_serverStatus;
            }
            set
            {
                m_serverStatus = value;
                OnPropertyChanged("ServerStatus");
            }
        }
        /// <summary>
        /// Starts the base server, then the FastCGI server, the web server and the USB monitor. If
        /// any of them throws, ServerStatus stays Starting. USB add/remove events can begin only
        /// after all servers are up.
        /// </summary>
        public override void Start()
        {
            ServerStatus = ServerStatus.Starting;

            Log("Starting Server");

            Console.WriteLine("Starting Wellebex Server. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            base.Start();

            Console.WriteLine("Starting CGI Server. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_cgiServer.Start();

            Console.WriteLine("Starting WebServer. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            m_webServer.Start(false);

            Console.WriteLine("Starting USB Monitor. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));
            m_ftdiMonitor.StartUSBMonitor();

            Console.WriteLine("Started all servers. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            Log("Server started");
            ServerStatus = ServerStatus.Running;

        }

        /// <summary>
        /// Stops live instruments first, then the web and FastCGI servers, the USB monitor and the
        /// three power-check timers, and finally the base server. Live instruments stay in
        /// Instruments after this.
        /// </summary>
        public override void Stop()
        {
            ServerStatus = ServerStatus.Stopping;

            Console.WriteLine("Stopping servers. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            foreach (Instrument instrument in Instruments.Values)
            {
                instrument.Stop();
            }

            m_webServer.Stop(10000);
            m_cgiServer.Stop();

            m_ftdiMonitor.StopUSBMonitor();
            m_iqaTransceiverManager.DisposeCheckPowerTimer();
            m_ibaTransceiverManager.DisposeCheckPowerTimer();
            m_bpimTransceiverManager.DisposeCheckPowerTimer();
            base.Stop();
            Log("Server stopped");

            Console.WriteLine("Servers Stopped. {0}", DateTime.Now.ToString("HH:mm:ss.fff"));

            ServerStatus = ServerStatus.Stopped;
        }

        /// <summary>
        /// Every new connection starts as a portal client. Dictionary.Add throws if the id is
        /// already present.
        /// </summary>
        protected override void OnConnected(string connectionId)
        {
            Log("Client connected: {0}", connectionId);

            m_portalConnections.Add(connectionId, new PortalClient(m_logger));

            // A one-element list so the portal client's notification events go only to this
            // connection.
            List<string> clients = new List<string>();
            clients.Add(connectionId);

            m_portalConnections[connectionId].NotificationManager.NotificationAdded += (s, e) => { OnNotificationAdded(e.Notification, clients); };
            m_portalConnections[connectionId].NotificationManager.NotificationRemoved += (s, e) => { OnNotificationRemoved(e.ID, clients); };
            m_portalConnections[connectionId].NotificationManager.NotificationsCleared += (s, e) => { OnNotificationsCleared(clients); };

            OnPropertyChanged("ServerConnectedClients");
        }

        protected override void OnDisconnected(string connectionId)
        {
            Log("Client disconnected: {0}", connectionId);

            // Detach moves an attached connection back into m_portalConnections, so the removal
            // below covers both attached and portal connections.
            Detach(connectionId);
            if (m_portalConnections.ContainsKey(connectionId))
            {
                m_portalConnections.Remove(connectionId);
            }

            OnPropertyChanged("ServerConnectedClients");
        }

        /// <summary>
        /// Counts both dictionaries; Attach and Detach move a connection between them, so an
        /// attached client is not counted twice.
        /// </summary>
        public int ServerConnectedClients
        {
            get
            {
                int count = 0;
                if (m_portalConnections != null)
                {
                    count += m_portalConnections.Count;
                }
                if (m_instrumentConnections != null)
                {
                    count += m_instrumentConnections.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Gets the instrument running and attaches the connection under m_lock. An instrument that
        /// is not live is created and started, a Paused one is resumed, a Stopped one is started,
        /// and a Running one is used as it is. On success the connection moves from the portal
        /// dictionary to m_instrumentConnections and both modules are marked InUse. On failure the
        /// modules are set Available again, the error goes to the portal client or the log, and
        /// false is returned.
        /// </summary>
        public override bool Attach(string connectionId, int instrumentID)
        {
            Console.WriteLine("[BPIMServer] Attach - {0}, {1} {2}", 
                connectionId, instrumentID, 
                DateTime.Now.ToString("HH:mm:ss.fff"));
            lock (m_lock)
            {
                try
                {
                    bool result = false;
                    Instrument instrument;
                    if (!Instruments.TryGetValue(instrumentID, out instrument))
                    {
                        // CreateInstrument throws rather than returning null, so its errors go to
                        // the catch below; the instrument is added to Instruments before Start, so
                        // it stays live even if Start fails.
                        instrument = CreateInstrument(instrumentID);
                        if (instrument == null)
                        {
                            throw new Exception(string.Format("Unable to create instrument: {0}", SystemConfiguration.Instruments[instrumentID].Name));
                        }
                        Instruments.Add(instrument.ID, instrument);

                        Log(string.Format("Starting instrument: {0} (Client ConnectionID: {1})", SystemConfiguration.Instruments[instrument.ID].Name, connectionId));

                        result = instrument.Start();
                    }
                    else if (instrument.Status == InstrumentStatus.Paused)
                    {
                        Log(string.Format("Resuming instrument: {0}", SystemConfiguration.Instruments[instrument.ID].Name));
                        result = instrument.Resume();
                    }
                    else if (instrument.Status == InstrumentStatus.Stopped)
                    {
                        Log(string.Format("Starting instrument: {0} (Client ConnectionID: {1})", SystemConfiguration.Instruments[instrument.ID].Name, connectionId));

                        result = instrument.Start();

                        var config = SystemConfiguration.Instruments[instrument.ID];
                        SystemConfiguration.FrontEnds[config.FrontEndDeviceID].Status = ModuleStatus.InUse;
                        SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.InUse;
                    }

                    // result is false for an instrument that was already Running, so the status
                    // test is what lets further clients join it.
                    if (result || instrument.Status == InstrumentStatus.Running)
                    {
                        var config = SystemConfiguration.Instruments[instrument.ID];
                        instrument.AddClient(connectionId);
                        // Dictionary.Add throws if this connection is already attached, which the
                        // catch turns into a false return after AddClient has run.
                        m_instrumentConnections.Add(connectionId, instrument);

                        if (m_portalConnections.ContainsKey(connectionId))
                        {
                            m_portalConnections.Remove(connectionId);
                        }

                        SystemConfiguration.FrontEnds[config.FrontEndDeviceID].Status = ModuleStatus.InUse;
                        SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.InUse;
                        OnSystemConfigurationChanged(SystemConfiguration, null);
                        return true;
                    }
                    else
                    {
                        var config = SystemConfiguration.Instruments[instrument.ID];
                        SystemConfiguration.FrontEnds[config.FrontEndDeviceID].Status = ModuleStatus.Available;
                        SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.Available;
                        throw new Exception(string.Format("Failed to start instrument: {0}", SystemConfiguration.Instruments[instrument.ID].Name));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[BPIMServer.Attach] Failed to attach to instrument. Exception: {0}", ex);
                    if (m_portalConnections.TryGetValue(connectionId, out PortalClient client))
                    {
                        client.AddNotification(new Notification(NotificationType.Error, string.Format("Failed to connect to instrument {0}", instrumentID), "", ex.Message));
                    }
                    else
                    {
                        Log("Failed to attach to the instrument. {0}", ex.Message);
                    }
                    return false;
                }
            }

        }
        /// <summary>
        /// Removes the connection's client from its instrument. When the last client leaves, a
        /// Running instrument is paused, not stopped, and both modules go back to Available. The
        /// connection then returns to m_portalConnections. A connection that is not attached is
        /// left unchanged, and exceptions are only logged.
        /// </summary>
        public override void Detach(string connectionId)
        {
            Console.WriteLine("Detach - {0}",connectionId);
            lock (m_lock)
            {
                try
                {
                    if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
                    {
                        instrument.RemoveClient(connectionId);
                        if (instrument.ClientsCount == 0)
                        {
                            if (instrument.Status == InstrumentStatus.Running)
                            {
                                Log("Pausing instrument: {0}", SystemConfiguration.Instruments[instrument.ID].Name);

                                instrument.Pause();
                            }

                            var config = SystemConfiguration.Instruments[instrument.ID];
                            SystemConfiguration.FrontEnds[config.FrontEndDeviceID].Status = ModuleStatus.Available;
                            SystemConfiguration.Transceivers[config.TransceiverSerialNumber].Status = ModuleStatus.Available;
                            OnSystemConfigurationChanged(SystemConfiguration, null);
                        }

                        m_instrumentConnections.Remove(connectionId);
                        // Re-registered as a fresh portal client, so the notifications of its
                        // earlier portal client are not kept.
                        m_portalConnections.Add(connectionId, new PortalClient(m_logger));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[BPIMServer.Detach] Failed to detach. Exception: {0}", ex);
                }
            }

        }

        /// <summary>
        /// Like the other per-instrument methods below, this looks up the instrument the connection
        /// is attached to and forwards the call. A connection that is not attached gets
        /// InvalidOperationException; the production test methods further down throw a plain
        /// Exception instead.
        /// </summary>
        public override PollData Poll(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.Poll(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetTxOn(string connectionId, TransmitterID id, bool on)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetTxOn(connectionId, id, on);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override Dictionary<ModeID, MeasurementData> GetMeasurements(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetMeasurements(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void Reset(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.Reset(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void ResetPeaks(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ResetPeaks(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void Trigger(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.Trigger(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void ResetState(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ResetState(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetMaster(string connectionId, bool master)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetMaster(connectionId, master);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetLocked(string connectionId, bool locked)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetLocked(connectionId, locked);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetLowNoiseSpectrumMode(string connectionId, bool lowNoiseMode)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetLowNoiseSpectrumMode(connectionId, lowNoiseMode);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetMode(string connectionId, ModeID mode)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetMode(connectionId, mode);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override ModeID GetMode(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetMode(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// When the instrument reports the mode configuration as not applied, both transmitters are
        /// switched off through SetTxOn, which repeats the connection lookup, before the result is
        /// returned.
        /// </summary>
        public override ModeConfigurationResult Configure(string connectionId, ModeConfiguration m)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                var result = instrument.Configure(connectionId, m);
                if (!result.Configured)
                {
                    // Disable both TXs
                    SetTxOn(connectionId, TransmitterID.Tx1, false);
                    SetTxOn(connectionId, TransmitterID.Tx2, false);
                }
                return result;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override List<Product> GetProducts(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetProducts(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }
        public override void ExportPlotData(string connectionId, string pimUnits)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ExportPlotData(connectionId, pimUnits);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool CalibrateDTP(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.CalibrateDTP(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void CancelRTFSweep(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.CancelRTFSweep(connectionId);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// Reads the instrument's modem state and also writes it to the console.
        /// </summary>
        public override bool AISGModemOpened(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                bool open = instrument.AISGModemOpened;
                Console.WriteLine(String.Format("[BPIMServer] AISGModemOpened: {0}", open));
                return open;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// The chosen power channel is assigned to the instrument's property; GetAISGModemPower
        /// reads the same property back.
        /// </summary>
        public override void SetAISGModemPower(string connectionId, Gardezo.AisgLibrary.ModemPowerChannel channel)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.AISGModemPowerChannel = channel;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override Gardezo.AisgLibrary.ModemPowerChannel GetAISGModemPower(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.AISGModemPowerChannel;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void ScanAISG(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ScanAISG();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool GetScanningAISG(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.ScanningAISG;
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override List<string> GetAISGDevices(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetAISGDevices();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool ConnectAISGNode(string connectionId, string serialNumber)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.ConnectAISGNode(serialNumber);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool DisconnectAISGNode(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.DisconnectAISGNode();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override uint GetNumberAntennas(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetNumberAntennas();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool SetAntennaTilt(string connectionId, byte antenna, double tilt_deg)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.SetAntennaTilt(antenna, tilt_deg);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override double GetAntennaTilt(string connectionId, byte antenna)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetAntennaTilt(antenna);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override Range GetAntennaTiltRange(string connectionId, byte antenna)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetAntennaTiltRange(antenna);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool SetTMAGain(string connectionId, byte subunit, double gain_dB)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.SetTMAGain(subunit, gain_dB);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override double GetTMAGain(string connectionId, byte subunit)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetTMAGain(subunit);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override Gardezo.AisgLibrary.AISGInfo GetAISGInfo(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetAISGInfo();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// The instrument's AISG device type is cast to int for the caller.
        /// </summary>
        public override int GetAISGDeviceType(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return ((int)instrument.GetAISGDeviceType());
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override string GetConnectedAISGNode(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetConnectedAISGNode();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override bool ResetAISGNode(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.ResetAISGNode();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetPaused(string connectionId, bool paused)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetPaused(connectionId, paused);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// Passes true as the second argument of the instrument's GetConfiguration.
        /// </summary>
        public override InstrumentConfiguration GetInstrumentConfiguration(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetConfiguration(connectionId, true);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// Notification calls work for both kinds of connection: an attached one uses its
        /// instrument's notifications, a portal one its PortalClient's. Only an unknown connection
        /// throws.
        /// </summary>
        public override List<Notification> GetNotifications(string connectionId)
        {
            Instrument instrument;
            PortalClient portal;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetNotifications(connectionId);
            }
            else if (m_portalConnections.TryGetValue(connectionId, out portal))
            {
                return portal.GetNotifications();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not connected", connectionId));
            }
        }

        public override void AddNotification(string connectionId, Notification n)
        {
            Instrument instrument;
            PortalClient portal;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.AddNotification(connectionId, n);
            }
            else if (m_portalConnections.TryGetValue(connectionId, out portal))
            {
                portal.AddNotification(n);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not connected", connectionId));
            }
        }

        public override void RemoveNotification(string connectionId, int id)
        {
            Instrument instrument;
            PortalClient portal;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.RemoveNotification(connectionId, id);
            }
            else if (m_portalConnections.TryGetValue(connectionId, out portal))
            {
                portal.RemoveNotification(id);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not connected", connectionId));
            }
        }

        public override void ClearNotifications(string connectionId)
        {
            Instrument instrument;
            PortalClient portal;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ClearNotifications(connectionId);
            }
            else if (m_portalConnections.TryGetValue(connectionId, out portal))
            {
                portal.ClearNotifications();
            }
            else
            {
                throw new InvalidOperationException(string.Format("Client {0} is not connected", connectionId));
            }
        }

        /// <summary>
        /// Production test methods from here on throw a plain Exception rather than
        /// InvalidOperationException for a connection that is not attached.
        /// </summary>
        public override Production.ProductionState GetProductionState(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                return instrument.GetProductionState(connectionId);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// UpdateSystemConfiguration between creating and selecting the test rescans the Production
        /// folders and refreshes each configured instrument's Tests list before the new test is
        /// selected.
        /// </summary>
        public override void NewTest(string connectionId, string name, string duplicate)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.NewTest(connectionId, name, duplicate);
                UpdateSystemConfiguration(false);
                instrument.SelectTest(connectionId, name);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// The configuration update after deletion rescans the Production folders so the
        /// instrument's Tests list no longer shows the deleted test once it is gone from the Tests
        /// folder.
        /// </summary>
        public override void DeleteTest(string connectionId, string name)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.DeleteTest(connectionId, name);
                UpdateSystemConfiguration(false);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SelectTest(string connectionId, string test)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SelectTest(connectionId, test);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetTestMetadata(string connectionId, Production.Metadata m)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetTestMetadata(connectionId, m);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void NewStep(string connectionId, int position, Production.StepConfiguration c)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.NewStep(connectionId, position, c);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void DeleteStep(string connectionId, int id)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.DeleteStep(connectionId, id);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void MoveStep(string connectionId, int id, int position)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.MoveStep(connectionId, id, position);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void ConfigureStep(string connectionId, int id, Production.StepConfiguration c)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ConfigureStep(connectionId, id, c);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void SetTesting(string connectionId, bool enabled)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.SetTesting(connectionId, enabled);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void NextTestStep(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.NextTestStep(connectionId);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        public override void ContinueStepMeasurement(string connectionId)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.ContinueStepMeasurement(connectionId);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }

        /// <summary>
        /// Forwards the report options unchanged to the attached instrument.
        /// </summary>
        public override void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename)
        {
            Instrument instrument;
            if (m_instrumentConnections.TryGetValue(connectionId, out instrument))
            {
                instrument.PrintTestReport(connectionId, pimUnits, language, detailedFilename);
            }
            else
            {
                throw new Exception(string.Format("Client {0} is not associated with an instrument", connectionId));
            }
        }
    }
}
