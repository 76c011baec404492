/*
 * Drives an RTF unit through a ProtoMan client reached either by USB serial number or by IP host
 * and port. Open builds the client and checks the unit's protocol version. It then creates one
 * Synth per synth type, forces the Default switch mode and takes a first poll before starting a
 * thread that polls every 80 ms and raises InfoUpdate, which OnInfoUpdate turns into PowerChanged
 * events. When the client reports it has closed, polling stops and the cached identity strings are
 * cleared. USB insertion and removal notices drive DeviceScan and DeviceDetection, and calibration
 * data is copied between the unit and a local file in blocks.
 */
namespace Gardezo.RTFCore
{
    using Gardezo.FTDISharp;
    using Gardezo.Communication;
    using ProtoMan.RTF;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Mirotix.Platform;
    using Mirotix.Platform.ProtoMan;

    public class RTF
    {
        /// <summary>
        /// Read only by the constructor, so it must be set before an RTF is built; when false, no
        /// USB insertion or removal handlers are attached.
        /// </summary>
        public static bool USBDetectionEnabled = true;

        /// <summary>
        /// Power state seen at the last info update, seeded by Open; it is compared with each new
        /// reading so that PowerChanged fires only on a change, and is guarded by m_powerLock.
        /// </summary>
        PowerState m_prevPower;
        /// <summary>
        /// Frequency last passed to SetSweepPoint, stored before any offset or correction is
        /// applied.
        /// </summary>
        internal double m_lastSweepFreq;
        Calibration m_calibration;
        Configuration m_configuration;
        internal Client m_client;
        Reflectometer m_reflectometer;
        FilterAlignment m_filterAlignment;
        string m_fwVersion;
        string m_serialNumber;
        /// <summary>
        /// Host and port of the last successful IP open; only the host is compared when deciding
        /// whether the requested unit is already open.
        /// </summary>
        public string m_ipAddress;
        public string m_port;
        string m_model;
        string m_build;
        /// <summary>
        /// Latest poll result, replaced by InfoPoll; InfoPoll and the Info getter both lock on the
        /// object this field holds.
        /// </summary>
        RTFInfo m_info;
        /// <summary>
        /// Exception from the most recent failed poll, rethrown by Info until a later poll succeeds
        /// and clears it.
        /// </summary>
        Exception m_infoException;
        Logger m_logger;
        /// <summary>
        /// Tick count of the latest scan request while a DeviceScan loop is running, null
        /// otherwise; a request arriving during a scan only refreshes it, which keeps the running
        /// loop going.
        /// </summary>
        int? m_deviceScanTimer;
        object m_deviceScanLock = new object();
        /// <summary>
        /// Serialises Open and Close so a connection is never being built and torn down at the same
        /// time.
        /// </summary>
        object m_openLock = new object();
        object m_powerLock = new object();
        /// <summary>
        /// Set last in a successful Open and cleared when the client reports it closed; InfoPoll
        /// skips polling while it is false.
        /// </summary>
        bool m_opened;
        /// <summary>
        /// Stop request checked by InfoPoll once per loop.
        /// </summary>
        bool m_pollThreadStop;
        /// <summary>
        /// One Synth per Synth.Type value, rebuilt on each successful open and set to null by
        /// Close; null before the first open.
        /// </summary>
        ReadOnlyDictionary<Synth.Type, Synth> m_synths;
        Receiver m_receiver;
        Thread m_pollThread;
        FTDIMonitor m_ftdiMonitor;

        /// <summary>
        /// Fixed switch positions for each named mode except Custom. The Mode setter sends the
        /// matching entry, and GetMode maps a read-back switch state to the first entry equal to
        /// it.
        /// </summary>
        static Dictionary<RTFMode, SwitchState> m_modes = new Dictionary<RTFMode, SwitchState>
        {
            {RTFMode.Default,   new SwitchState(false,  true,       true,       true,           false,  false,  true,   false,  false,  false)},
            {RTFMode.PIM_1,     new SwitchState(true,   false,      true,       false,          false,  false,  true,   true,   false,  false)},
            {RTFMode.PIM_2,     new SwitchState(true,   true,       false,      false,          false,  false,  true,   true,   false,  false)},
            {RTFMode.RL_1,      new SwitchState(false,  true,       false,      true,           true,   false,  false,  false,  true,   true )},
            {RTFMode.RL_2,      new SwitchState(false,  true,       false,      true,           true,   true,   false,  false,  true,   true )},
            {RTFMode.PCAL_1,    new SwitchState(true,   false,      true,       false,          false,  false,  false,  false,  false,  false)},
            {RTFMode.PCAL_2,    new SwitchState(true,   true,       false,      false,          false,  false,  false,  false,  false,  false)},
        };

        public enum PowerState
        {
            On,
            Off,
            Floating
        }

        public delegate void OpenedHandler(RTF sender, string remoteVersion);
        public event OpenedHandler Opened;

        /// <summary>
        /// The exception argument is a ConnectionException only when the client flagged its close
        /// as an error, and null otherwise.
        /// </summary>
        public delegate void ClosedHandler(RTF sender, string message, Exception e);
        public event ClosedHandler Closed;

        public delegate void ErrorHandler(RTF sender, string message, Exception e);
        public event ErrorHandler Error;

        /// <summary>
        /// Progress runs from 0 to 100 during calibration transfers; an empty description with
        /// progress 0 marks the end of a transfer.
        /// </summary>
        public delegate void StatusUpdateHandler(RTF sender, string description, int progress);
        public event StatusUpdateHandler StatusUpdate;

        public delegate void InfoUpdateHandler(RTF sender, RTFInfo inf);
        /// <summary>
        /// Raised on a thread-pool thread once per successful poll, so handlers must not assume the
        /// caller's thread.
        /// </summary>
        public event InfoUpdateHandler InfoUpdate;

        public delegate void PowerChangeHandler(RTF sender, PowerState powerState);
        public event PowerChangeHandler PowerChanged;

        public delegate void DeviceDetectionHandler(RTF sender, List<string> devices);
        /// <summary>
        /// The list holds either the single RTF just inserted or every serial number found by a
        /// full DeviceScan.
        /// </summary>
        public event DeviceDetectionHandler DeviceDetection;


        /// <summary>
        /// Registers the "ftusb" and "pdp" stream factories, the names the Open overloads put in
        /// the Stream= key of their parameter strings; as a static constructor it runs before any
        /// instance can call CreateClient.
        /// </summary>
        static RTF()
        {
            //
            // Add custom transport stream factories here. 
            //
            ProtoManFactory.AddStreamFactory(new FTUSBStreamFactory(-1, "ftusb", -1, 0));
            ProtoManFactory.AddStreamFactory(new PDPStreamFactory("pdp"));
        }


        public RTF(string configurationFileName) 
            : this(configurationFileName, null, null) 
        {
        }
        public RTF(string configurationFileName, Logger logger) 
            : this(configurationFileName, logger, null) 
        {
        }

        /// <summary>
        /// Logging is switched on even for a supplied logger, and a null logger is replaced by a
        /// new one. OnInfoUpdate is subscribed first so that power tracking runs for every poll,
        /// and each helper object is given this RTF. With USB detection on, a supplied FTDI
        /// monitor's add and remove events are used; without a monitor, a USBDetector's change
        /// notice triggers a full DeviceScan.
        /// </summary>
        public RTF(String configurationFileName, Logger logger, FTDIMonitor ftdiMonitor)
        {
            m_logger = logger ?? new Logger();
            m_logger.Enabled = true;
            m_logger.Log(string.Format("[RTF] Creating new RTF - {0}", configurationFileName));
            m_ftdiMonitor = ftdiMonitor;
            this.InfoUpdate += OnInfoUpdate;
            m_configuration = new Configuration(configurationFileName);

            m_calibration = new Calibration(this);
            m_receiver = new Receiver(this);
            m_reflectometer = new Reflectometer(this);
            m_filterAlignment = new FilterAlignment(this);

            if (USBDetectionEnabled)
            {
                if (m_ftdiMonitor != null)
                {
                    m_logger.Log("[RTF] Connecting to FTDI Monitor");
                    m_ftdiMonitor.UsbDeviceAdded += new EventHandler<EventArgs<string>>(USBDeviceAdded);
                    m_ftdiMonitor.UsbDeviceRemoved += new EventHandler<EventArgs<string>>(USBDeviceRemoved);
                }
                else
                {
                    m_logger.Log("[RTF] Starting USB Detector");
                    USBDetector usbDetector = new USBDetector();
                    usbDetector.DevicesChanged += new EventHandler(USBDevicesChanged);
                }
            }
        }


        public bool IsOpened { get { return m_opened; } }

        /// <summary>
        /// Accessor for the Receiver object containing functionality for commanding
        /// the RTF's internal receiver.
        /// </summary>
        public Receiver Receiver { get { return m_receiver; } }

        /// <summary>
        /// Null until the first successful open and again after Close.
        /// </summary>
        public ReadOnlyDictionary<Synth.Type, Synth> Synth { get { return m_synths; } }

        /// <summary>
        /// Accessor for the reflectometer controller object
        /// </summary>
        public Reflectometer Reflectometer { get { return m_reflectometer; } }
        public FilterAlignment FilterAlignment { get { return m_filterAlignment; } }
        public string FWVersion { get { return m_fwVersion; } }
        /// <summary>
        /// The setter only changes the stored value, which removal handling and DeviceScan compare
        /// against; nothing is sent to the unit.
        /// </summary>
        public string SerialNumber { get { return m_serialNumber; } set { m_serialNumber = value; } }
        /// <summary>
        /// Read from the unit the first time it is requested while open, then cached. Setting
        /// writes to the unit and drops the cache so that the next read fetches the stored value
        /// back, and a closed connection also clears the cache. Setting requires a client to exist.
        /// </summary>
        public string Model
        {
            get
            {
                if (m_model == null && IsOpened)
                {
                    m_model = m_client.GetPartNumber();
                }

                return m_model;
            }
            set
            {
                m_model = null;
                m_client.SetPartNumber(value);
            }
        }

        /// <summary>
        /// Cached and refreshed in the same way as Model, using the unit's build standard.
        /// </summary>
        public string Build 
        {
            get
            {
                if (m_build == null && IsOpened)
                {
                    m_build = m_client.GetBuildStandard();
                }

                return m_build;
            }
            set
            {
                m_build = null;
                m_client.SetBuildStandard(value);
            }
        }

        public Configuration Configuration { get { return m_configuration; } }
        public Calibration Calibration { get { return m_calibration; } }

        /// <summary>
        /// Handler for the client's Closed event, attached by both Open overloads. It stops polling
        /// before clearing m_opened, then forgets the identity strings so they are fetched again
        /// after the next open.
        /// </summary>
        void OnProtomanClosed(object sender, Mirotix.Platform.ProtoMan.ClosedEventArgs e)
        {
            StopPollThread();
            m_opened = false;
            if (e.Error)
            {
                m_logger.Log("[RTF] ERROR: Connection closed: {0}", e.Message);
            }

            m_fwVersion = null;
            m_serialNumber = null;
            m_model = null;
            m_build = null;
            this.Closed?.Invoke(this, e.Message, (e.Error) ? new ConnectionException(e.Message) : null);
            m_logger.Log("[RTF] Protoman Connection closed.");
        }
        void USBDevicesChanged(object sender, EventArgs e)
        {
            DeviceScan();
        }

        /// <summary>
        /// The added key is looked up in the monitor's instrument table, and DeviceDetection
        /// reports a one-item list only when the device type is RTF; unknown keys and other device
        /// types are ignored.
        /// </summary>
        void USBDeviceAdded(object sender, EventArgs<string> e)
        {
            List<string> list = new List<string>();

            FTDIDeviceInfo deviceInfo;
            if (!m_ftdiMonitor.UsbInstruments.TryGetValue(e.Value, out deviceInfo)) return;

            if (deviceInfo.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
            {
                m_logger.Log("[RTF] New RTF inserted: {0}", deviceInfo.SerialNumber);
                list.Add(deviceInfo.SerialNumber);
                this.DeviceDetection?.Invoke(this, list);
            }
        }

        /// <summary>
        /// Only a removal whose key equals the open serial number terminates the client connection;
        /// other removals are ignored.
        /// </summary>
        void USBDeviceRemoved(object sender, EventArgs<string> e)
        {
            if (e.Value == m_serialNumber)
            {
                m_logger.Log("[RTF] RTF removed: {0}", m_serialNumber);
                m_client.Terminate(string.Format("Device removed - {0}", m_serialNumber));
            }
        }

        /// <summary>
        /// Lists the connected devices and repeats the listing until 500 ticks pass with no new
        /// scan request, then raises DeviceDetection with the last list. Only one loop runs at a
        /// time, and a call made during a scan just restarts the 500-tick window and returns. For
        /// example, change notices at 0 ms and 300 ms keep the loop scanning until about 800 ms,
        /// and then one event reports the devices.
        /// </summary>
        public void DeviceScan()
        {
            m_logger.Log("[RTF] DeviceScan started");
            List<string> DeviceList;
            lock (m_deviceScanLock)
            {
                // Read before overwriting: a value that is already present means another call owns
                // the loop.
                bool flag = m_deviceScanTimer.HasValue;
                m_deviceScanTimer = Environment.TickCount;
                if (flag)
                {
                    return;
                }
            }

            while (true)
            {
                try
                {
                    DeviceList = new List<string>();
                    foreach (Gardezo.FTDISharp.FTDIUtil.DeviceInfo deviceInfo in Gardezo.FTDISharp.FTDIUtil.GetDeviceList(0x21590002))
                    {
                        // Entries with no serial number are skipped.
                        if (!string.IsNullOrEmpty(deviceInfo.SerialNumber))
                        {
                            m_logger.Log("[RTF] DeviceScan. Detected RTF: {0}", deviceInfo.SerialNumber);
                            DeviceList.Add(deviceInfo.SerialNumber);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A listing failure ends the scan without raising DeviceDetection, but the
                    // timer is still cleared so that a later call can start a new loop.
                    m_logger.Log("[RTF] DeviceScan failed. {0}", ex);
                    lock (m_deviceScanLock)
                    {
                        m_deviceScanTimer = null;
                    }

                    return;
                }

                // If the known serial number has dropped out of the list, the client is terminated
                // and scanning stops at once; DeviceDetection still reports the list.
                if (!string.IsNullOrEmpty(m_serialNumber) && !DeviceList.Contains(m_serialNumber))
                {
                    m_client.Terminate(string.Format("Device removed - {0}", m_serialNumber));
                    break;
                }

                lock (m_deviceScanLock)
                {
                    // Measured from the most recent request, so each new request extends the
                    // scanning.
                    if (Environment.TickCount - m_deviceScanTimer.Value > 500)
                    {
                        break;
                    }
                }
            }

            lock (m_deviceScanLock)
            {
                m_deviceScanTimer = null;
            }

            this.DeviceDetection?.Invoke(this, DeviceList);
        }

        /// <summary>
        /// Closes the connection, then detaches the monitor handlers. The new delegate instances
        /// match the attached ones because they wrap the same method on the same object.
        /// </summary>
        public void Dispose()
        {
            m_logger.Log("[RTF] Dispose");
            Close();

            if (m_ftdiMonitor != null)
            {
                m_ftdiMonitor.UsbDeviceAdded -= new EventHandler<EventArgs<string>>(USBDeviceAdded);
                m_ftdiMonitor.UsbDeviceRemoved -= new EventHandler<EventArgs<string>>(USBDeviceRemoved);
            }
        }


        /// <summary>
        /// Under the open lock, stops polling and closes the client if it is still open. Any
        /// exception is swallowed, so the client and synth references are dropped in every case.
        /// Without a client, nothing happens.
        /// </summary>
        public void Close()
        {
            lock (m_openLock)
            {
                m_logger.Log("[RTF] Close requested.");
                if (m_client != null)
                {
                    try
                    {
                        StopPollThread();
                        if (m_client.IsOpen())
                        {
                            m_client.Close();
                        }
                    }
                    catch
                    {
                    }

                    m_client = null;
                    m_synths = null;
                }
            }
        }

        /// <summary>
        /// Sets the stop flag and waits up to 500 ms for InfoPoll to notice it; the thread
        /// reference is dropped whether or not the thread has finished.
        /// </summary>
        void StopPollThread()
        {
            // Take some time to wind the thread down
            if (m_pollThread != null)
            {
                m_pollThreadStop = true;
                m_pollThread.Join(500);
                m_pollThread = null;
                m_logger.Log("[RTF] Poll thread stopped.");
            }
        }

        /// <summary>
        /// Opens a unit over USB by serial number. A client that is already open on the same serial
        /// number is kept, and one open on a different unit is closed first. ConnectionException
        /// and VersionException are rethrown wrapped in a new ConnectionException, and other
        /// exception types pass through unchanged.
        /// </summary>
        public void Open(String serialNumber)
        {
            lock (m_openLock)
            {
                m_logger.Log("[RTF] USB Open requested: {0}.", serialNumber);

                if (m_client == null)
                {
                    m_logger.Log("[RTF] No client established, proceeding.");
                }
                else if (m_client.IsOpen())
                {
                    // Only the serial number decides whether the open unit is the one being
                    // requested.
                    if (m_serialNumber == serialNumber)
                    {
                        m_logger.Log("[RTF] Unit already open.");
                        return;
                    }

                    m_logger.Log("[RTF] Closing prev unit: {0}.", m_serialNumber);
                    Close();
                    m_client = null;
                    m_synths = null;
                }

                try
                {
                    // The ftusb stream name selects the USB factory registered in the static
                    // constructor.
                    string openParams = string.Format("Stream=ftusb;VID={0};PID={1};SerialNumber={2};BaudRate=115200;Debug=False", 8537, 2, serialNumber);
                    m_client = ProtoManFactory.CreateClient(openParams, m_logger);
                    // Subscribed before the handshake, so any close the client reports from then
                    // on runs OnProtomanClosed.
                    m_client.Closed += new EventHandler<ClosedEventArgs>(OnProtomanClosed);

                    var versionInfo = m_client.Open();

                    if (versionInfo == null || !versionInfo.IsCompatibleWith(m_client.VersionInfo))
                    {
                        // Failures are classified in this order: a null reply, a different
                        // protocol name, a newer core or protocol version on the device, and
                        // otherwise an older incompatible device.
                        string error = (versionInfo == null)
                                           ? "Invalid response from unit: 'null'"
                                           : (versionInfo.ProtocolName != m_client.VersionInfo.ProtocolName)
                                                 ? "Invalid protocol name returned by unit."
                                                 : (versionInfo.CoreVersion > m_client.VersionInfo.CoreVersion || versionInfo.ProtocolVersion > m_client.VersionInfo.ProtocolVersion)
                                                       ? "Device is using a newer communications protocol. Please update software"
                                                       : "Device uses an older, incompatible communications protocol.\r\nPlease use the older supplied software or discuss upgrading your unit with your local service center";

                        if (!String.IsNullOrEmpty(error))
                        {
                            m_client.Close();
                            // The message carries both the device's and the software's version
                            // descriptions.
                            string message = string.Format("{0}\r\nDevice: {1}\r\nSoftware: {2}", error, versionInfo, m_client.VersionInfo);
                            m_client = null;
                            throw new ConnectionException(message);
                        }
                    }

                    m_logger.Log("[RTF] Protoman connected, starting poll thread.");
                    var synths = new Dictionary<Synth.Type, Synth>();
                    // One Synth per value of Synth.Type, each sharing this client.
                    foreach (Synth.Type type in (Synth.Type[])Enum.GetValues(typeof(Synth.Type)))
                        synths.Add(type, new Synth(this, m_client, type));
                    m_synths = new ReadOnlyDictionary<Synth.Type, Synth>(synths);

                    m_fwVersion = versionInfo.SoftwareVersion;
                    m_serialNumber = serialNumber;
                    // Every open forces the unit's switches into the Default positions from
                    // m_modes.
                    Mode = RTFMode.Default;

                    m_infoException = null;
                    // The first poll runs on the caller's thread, so Info and PowerStatus have
                    // data as soon as Open returns, and m_info must be set before PowerStatus
                    // locks on it. It also seeds m_prevPower, so the first InfoUpdate raises
                    // PowerChanged only if power changed after the open.
                    m_info = new RTFInfo(m_client.Poll());
                    m_prevPower = PowerStatus;
                    m_pollThreadStop = false;
                    m_pollThread = new Thread(InfoPoll);
                    m_pollThread.Name = "RTF_PollThread";
                    m_pollThread.Start();
                    // Set only after setup has finished, because InfoPoll skips polling until this
                    // flag is true.
                    m_opened = true;

                    this.Opened?.Invoke(this, versionInfo.ToString());
                    m_logger.Log("[RTF] Device opened.");
                }
                catch (ConnectionException tce)
                {
                    // Both handled exception kinds are wrapped with the original as the inner
                    // exception.
                    m_logger.Log("[RTF] ERROR: Connection exception: {0}.\r\n{1}", tce.Message, tce.StackTrace);
                    throw new ConnectionException("Failed to connect to RTF unit.", tce);
                }
                catch (VersionException tre)
                {
                    m_logger.Log("[RTF] ERROR: Protoman version mismatch: {0}.\r\n{1}", tre.Message, tre.StackTrace);
                    throw new ConnectionException("Failed to connect to RTF unit.", tre);
                }
            }
        }


        /// <summary>
        /// Follows the same sequence as the USB open but uses the pdp stream with host and port.
        /// The open unit is matched on host only, and m_serialNumber is left unchanged.
        /// </summary>
        public void Open(String ipAddress, String port)
        {
            lock (m_openLock)
            {
                m_logger.Log("[RTF] IP Open requested: {0}.", ipAddress);

                if (m_client == null)
                {
                    m_logger.Log("[RTF] No client established, proceeding.");
                }
                else if (m_client.IsOpen())
                {
                    if (m_ipAddress == ipAddress)
                    {
                        m_logger.Log("[RTF] Unit already open.");
                        return;
                    }

                    m_logger.Log("[RTF] Closing prev unit: {0}.", m_ipAddress);
                    Close();
                    m_client = null;
                    m_synths = null;
                }

                try
                {
                    string openParams = null;
                    openParams = string.Format("Stream=pdp;Host={0};Port={1};Debug=False", ipAddress, port);
                    m_client = ProtoManFactory.CreateClient(openParams, m_logger);
                    m_client.Closed += new EventHandler<ClosedEventArgs>(OnProtomanClosed);

                    var versionInfo = m_client.Open();
                    if (versionInfo == null || !versionInfo.IsCompatibleWith(m_client.VersionInfo))
                    {
                        string message = null;
                        // Unlike the USB check, a device with the same protocol name, no newer
                        // core or protocol version, and a lower protocol version produces no
                        // error, and the open continues. For example, a device reporting protocol
                        // 3 to software at protocol 4 passes here although IsCompatibleWith
                        // returned false, while an equal protocol with an older core is rejected.
                        string error = (versionInfo == null)
                                           ? "Invalid response from unit: 'null'"
                                           : (versionInfo.ProtocolName != m_client.VersionInfo.ProtocolName)
                                                 ? "Invalid protocol name returned by unit."
                                                 : (   versionInfo.CoreVersion > m_client.VersionInfo.CoreVersion 
                                                    || versionInfo.ProtocolVersion > m_client.VersionInfo.ProtocolVersion)
                                                    ? "Device is using a newer communications protocol. Please update software"
                                                    : (versionInfo.ProtocolVersion < m_client.VersionInfo.ProtocolVersion)
                                                    ? null
                                                    : "Device uses an older, incompatible communications protocol.\r\nPlease use the older supplied software or discuss upgrading your unit with your local service center";

                        if (!String.IsNullOrEmpty(error))
                        {
                            m_client.Close();
                            message = string.Format("{0}\r\nDevice: {1}\r\nSoftware: {2}", error, versionInfo, m_client.VersionInfo);
                            m_client = null;
                            throw new ConnectionException(message);
                        }
                    }

                    m_logger.Log("[RTF] Protoman connected, starting poll thread.");
                    var synths = new Dictionary<Synth.Type, Synth>();
                    foreach (Synth.Type type in (Synth.Type[])Enum.GetValues(typeof(Synth.Type)))
                        synths.Add(type, new Synth(this, m_client, type));
                    m_synths = new ReadOnlyDictionary<Synth.Type, Synth>(synths);

                    m_fwVersion = versionInfo.SoftwareVersion;
                    m_ipAddress = ipAddress;
                    m_port = port;
                    Mode = RTFMode.Default;

                    m_infoException = null;
                    m_info = new RTFInfo(m_client.Poll());
                    m_prevPower = PowerStatus;
                    m_pollThreadStop = false;
                    m_pollThread = new Thread(InfoPoll);
                    m_pollThread.Name = "RTF_PollThread";
                    m_pollThread.Start();
                    m_opened = true;

                    this.Opened?.Invoke(this, versionInfo.ToString());
                    m_logger.Log("[RTF] Device opened.");
                }
                catch (ConnectionException tce)
                {
                    m_logger.Log("[RTF] ERROR: Connection exception: {0}.\r\n{1}", tce.Message, tce.StackTrace);
                    throw new ConnectionException("Failed to connect to RTF unit.", tce);
                }
                catch (VersionException tre)
                {
                    m_logger.Log("[RTF] ERROR: Protoman version mismatch: {0}.\r\n{1}", tre.Message, tre.StackTrace);
                    throw new ConnectionException("Failed to connect to RTF unit.", tre);
                }
            }
        }

        /// <summary>
        /// Poll-thread body. Every 80 ms while the unit is open, it replaces m_info with a fresh
        /// poll and clears the stored exception, then raises InfoUpdate on a thread-pool thread so
        /// that handlers do not delay polling. A failed poll is stored for Info to rethrow, and the
        /// loop ends only when m_pollThreadStop is set.
        /// </summary>
        void InfoPoll()
        {
            while (!m_pollThreadStop)
            {
                try
                {
                    Thread.Sleep(80);

                    if (!this.IsOpened)
                        continue;

                    RTFInfo inf = new RTFInfo(m_client.Poll());
                    RTFInfo lastinfo = m_info;
                    // Locks the info object being replaced, which is the object Info locks on
                    // while reading both fields.
                    lock (lastinfo)
                    {
                        m_infoException = null;
                        m_info = inf;
                    }

                    // inf is a local, so each queued callback reports its own poll rather than a
                    // later m_info.
                    ThreadPool.QueueUserWorkItem(o => this.InfoUpdate?.Invoke(this, inf));
                }
                catch (Exception e)
                {
                    RTFInfo lastinfo = m_info;
                    lock (lastinfo)
                    {
                        m_infoException = e;
                    }
                }
            }
        }

        /// <summary>
        /// Reports a failure: logs the message and, when an exception is given, its message and
        /// stack trace, then raises Error with both.
        /// </summary>
        internal void OnError(string message, Exception e)
        {
            m_logger.Log("[RTF] ERROR: {0}.", message);

            if (e != null)
            {
                m_logger.Log("[RTF] ERROR: {0}.\r\n{1}", e.Message, e.StackTrace);
            }

            this.Error?.Invoke(this, message, e);
        }

        /// <summary>
        /// Runs on the thread-pool thread raising InfoUpdate, and m_powerLock keeps the compare and
        /// the update together when callbacks overlap. A 12V reading at or below 8000 counts as Off
        /// and anything higher as On, matching PowerStatus. For example, 7900 after 12000 raises
        /// PowerChanged with Off once, and further low readings raise nothing.
        /// </summary>
        void OnInfoUpdate(RTF sender, RTFInfo inf)
        {
            lock (m_powerLock)
            {
                PowerState currentPower = inf.Voltage12V <= 8000 ? PowerState.Off : PowerState.On;
                if (m_prevPower != currentPower)
                {
                    PowerChanged?.Invoke(this, currentPower);
                }

                m_prevPower = currentPower;
            }
        }

        void OnStatusUpdate(string description, int progress)
        {
            StatusUpdate?.Invoke(this, description, progress);
        }

        /// <summary>
        /// Accessor for the current RTF Info object which contains Telemetry and Status
        /// members.
        /// </summary>
        public RTFInfo Info
        {
            // Returns the latest poll result, or rethrows the exception from the most recent
            // failed poll. It needs a completed open, because it locks on m_info.
            get
            {
                RTFInfo inf;

                lock ( m_info )
                {
                    if ( m_infoException != null )
                    {
                        throw m_infoException;
                    }

                    inf = m_info;
                }
                return inf;
            }
        }

        public PowerState PowerStatus
        {
            get
            {
                // Uses the same threshold as OnInfoUpdate but reads through Info, so it throws
                // whatever Info throws.
                if (this.Info.Voltage12V <= 8000)
                    return PowerState.Off;
                else
                    return PowerState.On;
            }
        }

        public bool RFIndicatorOn
        {
            get
            {
                // Reads false and ignores writes when there is no open client, instead of
                // throwing.
                if (m_client == null || !this.IsOpened)
                    return false;

                return m_client.GetRfIndicator();
            }
            set
            {
                if (m_client != null && this.IsOpened)
                    m_client.SetRfIndicator(value);
            }
        }

        /// <summary>
        /// Compares the state with SwitchState's == against each named mode and returns Custom when
        /// none matches, so any manual switch combination reads back as Custom.
        /// </summary>
        internal static RTFMode GetMode(SwitchState ss)
        {
            foreach (var kvp in m_modes)
            {
                if (ss == kvp.Value)
                    return kvp.Key;
            }

            return RTFMode.Custom;
        }

        /// <summary>
        /// Reading asks the unit for its switches every time. Setting Custom throws because it has
        /// no entry in m_modes, and any other value sends that entry's switch state.
        /// </summary>
        public RTFMode Mode
        {
            get
            {
                return GetMode(this.SwitchState);
            }
            set
            {
                m_logger.Log("[RTF] Setting RTF Mode: {0}", value);
                if (value == RTFMode.Custom)
                    throw new ArgumentException("Custom mode cannot be set explicitly.");

                this.SwitchState = m_modes[value];
            }
        }

        public SwitchState SwitchState
        {
            get
            {
                // Reads and writes go straight to the client with no caching, converting between
                // the protocol form and SwitchState.
                return new SwitchState(m_client.GetSwitchState());
            }
            set
            {
                m_client.SetSwitchState(value.ToProtoman());
            }
        }

        public void ClearAlarms()
        {
            // Does nothing when no client exists.
            if (m_client != null)
            {
                m_logger.Log("[RTF] Clearing Alarms");
                m_client.ClearAlarms();
            }
        }

        /// <summary>
        /// Tunes both synthesizers for one sweep point. Each adds its configured offset to freq and
        /// rounds, then adds its own correction looked up at the offset frequency truncated to an
        /// int. For example, freq 1000.6 with an Rx offset of 10 rounds to 1011, the correction is
        /// looked up at 1010, and a correction of 2 sends 1013. Requires an open unit, since
        /// m_synths must exist.
        /// </summary>
        public void SetSweepPoint(double freq, UInt16 samples)
        {
            m_lastSweepFreq = freq;

            uint rxFreq = (uint)(Math.Round(freq + this.Configuration.Rx.LOFrequencyOffset_kHz) + m_synths[RTFCore.Synth.Type.Rx].GetFrequencyCorrection_kHz((int)(freq + this.Configuration.Rx.LOFrequencyOffset_kHz)));
            uint rlFreq = (uint)(Math.Round(freq + this.Configuration.Rx.RLFrequencyOffset_kHz) + m_synths[RTFCore.Synth.Type.RL].GetFrequencyCorrection_kHz((int)(freq + this.Configuration.Rx.RLFrequencyOffset_kHz)));

            m_client.SetSweepPoint(rxFreq, rlFreq, samples);
        }

        public DateTime GetCalibrationStoredDate()
        {
            CalData calData = m_client.GetCalData();

            // A stored size of zero means the unit holds no calibration.
            if (calData.Size == 0)
            {
                throw new InvalidOperationException("No calibration loaded on the unit.");
            }

            var dateTime = calData.Date;
            // Only the whole-second date fields are kept, and they are read as UTC.
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Utc);
        }


        /// <summary>
        /// Returns the local file untouched when its length equals the unit's calibration size and
        /// it was last written after the unit's stored date. Otherwise, the whole calibration is
        /// downloaded, the file is written, and its creation time is set to the unit's date. The
        /// fresh write gives the file a later write time, so the next call reuses it.
        /// </summary>
        internal FileInfo ReadCalFile(string fileName)
        {
            string message;
            byte[] buffer;
            FileData fileData;
            uint offset;
            FileInfo calFile = new FileInfo(fileName);
            CalData calData = m_client.GetCalData();

            if (calData.Size == 0)
            {
                throw new InvalidOperationException("No calibration loaded on the unit.");
            }

            DateTime calDateTime;
            try
            {
                var dateTimeT = calData.Date;
                calDateTime = new DateTime(dateTimeT.Year, dateTimeT.Month, dateTimeT.Day, dateTimeT.Hour, dateTimeT.Minute, dateTimeT.Second, DateTimeKind.Utc);

                if (calFile.Exists && calFile.Length == calData.Size && calDateTime < calFile.LastWriteTimeUtc)
                    return calFile;
            }
            catch
            {
                // Failing to build a date from the unit's fields, or to read the file's
                // attributes, is reported as an invalid calibration.
                throw new InvalidOperationException("The calibration on the unit is not valid."); 
            }

            message = "Loading calibration from unit.";
            this.OnStatusUpdate(message, 0);
            buffer = new byte[calData.Size];
            fileData = new FileData();
            offset = 0;
            while (offset < buffer.Length)
            {
                // Each request asks for the block at the current offset; the inner loop's bound
                // drops any bytes in the last block that lie past the calibration size.
                fileData = m_client.GetData(offset);
                for (int index = 0; index < fileData.Data.Length && offset < buffer.Length; index++)
                {
                    buffer[offset++] = fileData.Data[index];
                }
                // Progress goes from 0 up to 100 as the buffer fills.
                this.OnStatusUpdate(message, (int)((100 * offset) / buffer.Length));
            }
            this.OnStatusUpdate("", 0);
            // Ensures the target folder exists before writing.
            Directory.CreateDirectory(calFile.DirectoryName);
            File.WriteAllBytes(calFile.FullName, buffer);
            File.SetCreationTimeUtc(calFile.FullName, calDateTime);
            return calFile;
        }

        /// <summary>
        /// Checks that the file fits the unit's storage, then marks the stored calibration empty
        /// with size zero and a default date. It then streams the file in blocks and only
        /// afterwards records the real size and the file's write time. Until the upload finishes,
        /// the unit reports no calibration, so GetCalibrationStoredDate and ReadCalFile refuse it.
        /// </summary>
        internal void WriteCalFile(FileInfo calFile)
        {
            CalData calData = new CalData();
            byte[] buffer = File.ReadAllBytes(calFile.FullName);

            if (m_client.GetCalStorageSize() < calFile.Length)
            {
                throw new InvalidOperationException("Calibration file is too large.");
            }

            string message = "Writing calibration to unit.";
            this.OnStatusUpdate(message, 0);
            calData.Size = 0;
            calData.Date = new DateTimeT();
            m_client.SetCalData(calData);

            var fileData = new FileData();
            var count = 0;
            // Each full block is sent and the offset advances by its length, and a final partial
            // block is zero-padded to full length and sent with EndBlock set. For example, with
            // 256-byte blocks a 600-byte file sends blocks at 0 and 256, then one at 512 holding
            // 88 data bytes and 168 zeros. A full block that ends the file also carries EndBlock.
            for (int i = 0; i < buffer.Length; i++)
            {
                fileData.Data[count] = buffer[i];
                count++;
                if (count >= fileData.Data.Length)
                {
                    fileData.EndBlock = i == (buffer.Length - 1);
                    m_client.SendData(fileData);
                    fileData.Offset += (uint)count;
                    count = 0;
                }
                else if (i == (buffer.Length - 1))
                {
                    for (; count < fileData.Data.Length; count++)
                    {
                        fileData.Data[count] = 0;
                    }
                    fileData.EndBlock = true;
                    m_client.SendData(fileData);
                }
                // Progress is based on the index, so it stays below 100 until the final empty
                // update clears it.
                this.OnStatusUpdate(message, ((100 * i) / buffer.Length));
            }
            calData.Size = (uint)calFile.Length;
            var calWriteTimeUtc = calFile.LastWriteTimeUtc;
            // Only year through second are stored, so fractions of a second in the write time are
            // dropped.
            calData.Date = new DateTimeT() { Year = (UInt16)calWriteTimeUtc.Year, Month = (byte)calWriteTimeUtc.Month, Day = (byte)calWriteTimeUtc.Day, Hour = (byte)calWriteTimeUtc.Hour, Minute = (byte)calWriteTimeUtc.Minute, Second = (byte)calWriteTimeUtc.Second };
            m_client.SetCalData(calData);
            this.OnStatusUpdate("", 0);
        }
    }
}
