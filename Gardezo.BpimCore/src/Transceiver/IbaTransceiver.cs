/*
 * Wraps an IQA instrument reached over USB by its serial number and, when an AISG serial is given,
 * an AISG modem used to reach antenna devices. The constructor builds the log paths,
 * configuration, calibration, transmitter map, sweeper and ranger, and wires their events into the
 * base class handlers. Start runs the base start and then opens the linked AISG port; Stop closes
 * the AISG interface and its log stream before the base stop. Node operations act only when the
 * interface exists, is open and has a connected node, and otherwise return false, 0, null, an
 * empty string or an empty range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg20;
using Gardezo.FtdiSharp;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;
using static Gardezo.RtfCore.Calibration;
using NLog;

namespace Gardezo.BpimCore.Transceiver
{
    /// <summary>
    /// Adds AISG modem and node control to the base transceiver. Each AISG handler below logs the
    /// interface event, and most also re-raise it through this class's own public events.
    /// </summary>
    public class IbaTransceiver : AbstractTransceiver
    {
        #region Private Fields

        /// <summary>
        /// Serial of the AISG modem to open. ConnectLinkedAISG compares it with AISGInterface.ID to
        /// decide whether a reopen is needed.
        /// </summary>
        private string m_linkedAISGSerial;
        /// <summary>
        /// Opened in ConnectLinkedAISG and handed to AISGInterface.Open. It is closed on reconnect
        /// and in Stop, and is not reset to null afterwards.
        /// </summary>
        private StreamWriter m_aisgLogStream;
        /// <summary>
        /// Nodes reported by NodeDiscovered. ScanAISG empties it and GetAISGDevices reads it. The
        /// Contains check keeps a node that is reported twice from being added twice.
        /// </summary>
        private readonly List<IBaseNode> m_aisgNodeList = new List<IBaseNode>();

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// If aisgSerial is null or empty, no AISGInterface is created. Every AISG member then
        /// returns its neutral value, even if LinkedAISGSerial is set later, because
        /// ConnectLinkedAISG does nothing without an interface.
        /// </summary>
        public IbaTransceiver(string serialNumber, string configuration, string calibration,
                              string rtfConfiguration, string rtfCalPath, FTDIMonitor ftdiMonitor,
                              String logFolder, Boolean rtfSupported, Boolean aisgSupported, String aisgSerial, LogLevel logLevel)
        {
            SerialNumber = serialNumber;

            // The connection string is built from the instrument serial at 115200 baud.
            m_connectionString = IqaConnectionStrings.IbaUsb("IqaUsb", serialNumber, 115200, false);

            // Only the folder of the configuration file is kept here. The file path itself goes to
            // TransceiverConfiguration below.
            m_configPath = Path.GetDirectoryName(configuration);
            m_logPath = Path.Combine(logFolder, SerialNumber);

            // A failure to create the log folder is only written to the console and construction
            // continues. Later writers under m_logPath may then fail, and the AISG log stream open
            // catches that case.
            try
            {
                Directory.CreateDirectory(m_logPath);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Unable to create folder ({m_logPath}). {e}");
            }

            // Both file names depend on m_logPath, so they must be set before the Iqa below, which
            // takes CoreLogFileName.
            CoreLogFileName = Path.Combine(m_logPath, SerialNumber + "_Core.txt");
            DLogFileName = Path.Combine(m_logPath, SerialNumber + "_DLog.db");

            Configuration = new TransceiverConfiguration(configuration);
            Iqa = new Iqa(null, null, rtfConfiguration, ftdiMonitor, CoreLogFileName, logLevel);

            // An unreadable calibration file does not stop construction. Calibration is left null,
            // so code that reads it must allow for null.
            try
            {
                Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
            }
            catch (Exception e)
            {
                Calibration = null;
                Logger.LogError("Unable to read Transceiver Calibration (" + calibration + ").", e);
            }

            Alarms = new List<AlarmDefinition>();

            // Ranger mode and configuration are set before any event subscriptions, so the
            // handlers below only see the configured instrument.
            Iqa.Ranger.Mode = Ranger.OperatingMode.Online;
            Iqa.Configuration = Configuration;
            Iqa.MeasurementComplete += OnMeasurementComplete;
            // Every sweep info notification refreshes the RF-on state. The sweep details
            // themselves are ignored here.
            Iqa.Sweeper.Info += delegate (Gardezo.IqaCore.Sweeping.Sweeper sweeper, Gardezo.IqaCore.Sweeping.SweepInfo info) {UpdateRfOn(); };
            // Exceptions and connection closure on the Iqa are forwarded to the base class
            // handlers, wrapped in EventArgs.
            Iqa.Exception += delegate (Iqa iqa, Exception e) {
                OnException(new EventArgs<Exception>(e));
            };
            Iqa.Closed += delegate (Iqa iqa, ClosedInfo info)
            {
                Console.WriteLine("IBA Connection Closed: {0}", info.Message);
                OnClosed(new EventArgs<ClosedInfo>(info));
            };

            // Each Iqa transmitter is wrapped in an IQATransmitter under the same TransmitterID
            // key.
            Tx = new Dictionary<TransmitterID, ITransmitter>();
            foreach (KeyValuePair<TransmitterID, Transmitter> pair in Iqa.Transmitter)
            {
                Tx.Add(pair.Key, new IQATransmitter(pair.Value));
            }

            // Sweeper
            Sweeper = new IqaSweeper(Iqa.Sweeper);
            Sweeper.DtpCalibrationResult += OnDtpCalibrationResult;

            Iqa.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");

            try
            {
                // The DTP calibration folder sits beside the RTF calibration path. For example,
                // rtfCalPath "Cal/RTF" has the parent "Cal" and gives "Cal/DTP/<serial>". If this
                // step throws, the error is only logged and m_dtpCalibrationDir may be left unset.
                DirectoryInfo calDir = Directory.GetParent(rtfCalPath); // calibration folder
                m_dtpCalibrationDir = Path.Combine(calDir.ToString(), "DTP", SerialNumber);
                if (!Directory.Exists(m_dtpCalibrationDir))
                {
                    Directory.CreateDirectory(m_dtpCalibrationDir);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error creating DTP calibration folder.", e);
            }

            // The list stays empty when rtfSupported is false. Otherwise it holds the keys of
            // Configuration.RTF in the dictionary's enumeration order.
            SupportedRtfModels = new List<String>();

            // Ranger
            if (rtfSupported)
            {
                foreach (KeyValuePair<string, IqaCore.Configuration.RTFData> p in Configuration.RTF)
                {
                    SupportedRtfModels.Add(p.Key);
                }
            }

            // RangerStatus is seeded from the current status before StatusUpdate is subscribed, so
            // it has a value before the first update arrives.
            Ranger = Iqa.Ranger;
            Ranger.Calibration.AppDataPath = rtfCalPath;
            Ranger.Opened += OnRangerOpened;
            Ranger.Closed += OnRangerClosed;
            Ranger.Error += OnRangerError;
            Ranger.StatusChanged += OnRangerStatusChanged;
            Ranger.Calibration.TransferComplete += OnRangerCalibrationTransferComplete;
            RangerStatus = Ranger.Status;
            Ranger.StatusUpdate += OnRangerStatusUpdate;

            // The return-loss log file name is exposed through ReturnLossLogFileName, so it is set
            // on the reflectometer first and then read back.
            Ranger.Reflectometer.LogFileName = Path.Combine(m_logPath, "RLSweepLog.txt");
            ReturnLossLogFileName = Ranger.Reflectometer.LogFileName;

            // Get FTDI Device Id
            foreach (KeyValuePair<string, FTDIDeviceInfo> i in ftdiMonitor.UsbInstruments)
            {
                if (serialNumber == i.Value.SerialNumber)
                {
                    DeviceId = i.Value.DeviceId;
                    ParentPnpId = i.Value.ParentPnpID;
                }
            }

            // The serial is stored even when empty. Start only tries to connect when it is not
            // blank.
            LinkedAISGSerial = aisgSerial;
            if (!string.IsNullOrEmpty(aisgSerial))
            {
                // All modem, scan and node events are subscribed here, before Start opens the
                // port, so no early notification is missed.
                AISGInterface = new AISGInterface(false, false);
                AISGInterface.DevicePortAdded += OnAISGPortsChanged;
                AISGInterface.DevicePortRemoved += OnAISGPortsChanged;
                AISGInterface.DevicePortConencted += OnAISGModemConnected;
                AISGInterface.DevicePortDisconencted += OnAISGModemDisconnected;
                AISGInterface.ModemOverCurrentStateChanged += OnAISGModemOverCurrentStateChanged;
                AISGInterface.ModemPowerStateChanged += OnAISGModemPowerStateChanged;
                AISGInterface.AISGDeviceScanStarted += OnAISGDeviceScanStarted;
                AISGInterface.AISGDeviceScanComplete += OnAISGDeviceScanComplete;
                AISGInterface.NodeDiscovered += OnAISGNodeDiscovered;
                AISGInterface.NodeConnectTimeout += OnAISGNodeConnectTimeout;
                AISGInterface.NodeTimeout += OnAISGNodeTimeout;
                AISGInterface.NodeConnected += OnAISGNodeConnected;
                AISGInterface.NodeDisconnected += OnAISGNodeDisconnected;
                AISGInterface.ControllerLogEvent += OnAISGLogEvent;
            }

        }


        #endregion Public Constructors

        #region Public Delegates

        /// <summary>
        /// The string ids in these delegates are node vendor code plus serial number, or the modem
        /// device port ID, as passed by the handlers below.
        /// </summary>
        public delegate void AISGDeviceDelegate(string id);

        public delegate void AISGModemDelegate();

        public delegate void AISGNodeDelegate(string id);

        public delegate void AISGScanDelegate(DateTime dt);
        public delegate void ModemOverCurrentDelegate(bool overCurrent);

        #endregion Public Delegates

        #region Public Events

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

        #endregion Public Events

        #region Public Properties

        /// <summary>
        /// The setter only stores the value. A new serial takes effect the next time Start calls
        /// ConnectLinkedAISG.
        /// </summary>
        public string LinkedAISGSerial
        {
            get { return m_linkedAISGSerial; }
            set { m_linkedAISGSerial = value; }
        }

        /// <summary>
        /// Returns false when no AISG interface was created.
        /// </summary>
        public bool AISGModemOpened
        {
            get { return AISGInterface?.Opened ?? false; }
        }

        #endregion Public Properties

        #region Protected Properties

        protected AISGInterface AISGInterface { get; set; }

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// The base start runs first. The AISG connection is attempted afterwards and only when a
        /// linked serial is set.
        /// </summary>
        public override void Start()
        {
            Logger.LogInfo("[IBATransceiver] Start");
            base.Start();

            // Try to connect to associated AISG REM if one exists
            if (!String.IsNullOrWhiteSpace(m_linkedAISGSerial))
            {
                ConnectLinkedAISG();
            }
        }

        /// <summary>
        /// The AISG interface is closed only if it is open. The log stream is closed after it so
        /// that the interface stops writing before its writer goes away.
        /// </summary>
        public override void Stop()
        {
            Logger.LogInfo("[IBATransceiver] Stop");

            if(AISGInterface != null)
            {
                if (AISGInterface.Opened)
                {
                    AISGInterface.Close();
                }
            }

            if(m_aisgLogStream != null)
            {
                m_aisgLogStream.Close();
            }

            base.Stop();
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Always returns true, including when opening the port fails. If the interface is already
        /// open to the linked serial, it is left as is. If it is open to another ID, it and its log
        /// stream are closed and it is reopened to the linked serial.
        /// </summary>
        private Boolean ConnectLinkedAISG()
        {
            if (AISGInterface != null)
            {
                if (AISGInterface.Opened)
                {
                    if (AISGInterface.ID == m_linkedAISGSerial)
                    {
                        // Already connected to specified REM
                        return true;
                    }

                    Logger.LogDebug("[IBATransceiver] Closing AISGInterface to " + AISGInterface.ID);
                    AISGInterface.Close();

                    if (m_aisgLogStream != null)
                    {
                        m_aisgLogStream.Close();
                    }
                }

                if (!String.IsNullOrWhiteSpace(m_linkedAISGSerial))
                {
                    Logger.LogDebug("[IBATransceiver] Opening AISGInterface to " + m_linkedAISGSerial);
                    try
                    {
                        // This constructor overwrites any existing AISG log file, so each open
                        // starts a fresh log. If the file cannot be created, null is passed to
                        // Open below.
                        m_aisgLogStream = new StreamWriter(Path.Combine(m_logPath, SerialNumber + "_AISG.txt"));
                    }
                    catch
                    {
                        m_aisgLogStream = null;
                    }

                    try
                    {
                        // An open failure is only logged. AISGModemOpened then stays false, and
                        // every node operation returns its neutral value.
                        AISGInterface.Open(new DevicePort(m_linkedAISGSerial, DevicePortType.USB), m_aisgLogStream);
                    }
                    catch
                    {
                        Logger.LogWarning("[IBATransceiver] Unable to open AISGInterface to " + m_linkedAISGSerial);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Port added and removed events are only logged and are not re-raised.
        /// </summary>
        protected void OnAISGPortsChanged(DevicePort device)
        {
            Logger.LogInfo($"[IBATransceiver] OnAISGPortsChanged - {device}");
        }
        protected void OnAISGModemConnected(DevicePort device)
        {
            // The connected device's ID is passed as is. The disconnect handler below passes an
            // empty string when the device is null.
            AISGModemConnected?.Invoke(device.ID);
            Logger.LogInfo($"[IBATransceiver] OnAISGModemConnected - {device}");
        }
        protected void OnAISGModemDisconnected(DevicePort device)
        {
            AISGModemDisconnected?.Invoke(device?.ID ?? "");
            Logger.LogInfo($"[IBATransceiver] OnAISGModemDisconnected - {device}");
        }

        protected void OnAISGModemOverCurrentStateChanged(Boolean overCurrent)
        {
            AISGModemOverCurrentStateChanged?.Invoke(overCurrent);
            Logger.LogInfo($"[IBATransceiver] OnAISGModemOverCurrentStateChanged - {overCurrent}");
        }

        protected void OnAISGModemPowerStateChanged()
        {
            AISGModemPowerStateChanged?.Invoke();
            Logger.LogInfo("[IBATransceiver] OnAISGModemPowerStateChanged");
        }

        protected void OnAISGDeviceScanStarted(DateTime dt)
        {
            AISGScanStarted?.Invoke(dt);
            Logger.LogInfo("[IBATransceiver] OnAISGDeviceScanStarted");
        }
        protected void OnAISGDeviceScanComplete(DateTime dt)
        {
            AISGScanComplete?.Invoke(dt);
            Logger.LogInfo("[IBATransceiver] OnAISGDeviceScanComplete");
        }
        protected void OnAISGNodeDiscovered(IBaseNode node)
        {
            // Nodes are identified to listeners by vendor code followed by serial number.
            // GetAISGDevices and GetConnectedAISGNode use the same form.
            AISGNodeDiscovered?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.LogInfo("[IBATransceiver] OnAISGNodeDiscovered: " + node.VendorCode + node.SerialNumber);

            if(!m_aisgNodeList.Contains(node))
            {
                m_aisgNodeList.Add(node);
            }
        }
        protected void OnAISGNodeConnectTimeout(IBaseNode node)
        {
            // Timeout events carry an empty id rather than the node's id.
            AISGNodeConnectTimeout?.Invoke("");
            Logger.LogInfo("[IBATransceiver] OnAISGNodeConnectTimeout");
        }
        protected void OnAISGNodeTimeout(IBaseNode node)
        {
            AISGNodeTimeout?.Invoke("");
            Logger.LogInfo("[IBATransceiver] OnAISGNodeTimeout");
        }
        protected void OnAISGNodeConnected(IBaseNode node)
        {
            AISGNodeConnected?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.LogInfo("[IBATransceiver] OnAISGNodeConnected: " + node.VendorCode + node.SerialNumber);
        }
        protected void OnAISGNodeDisconnected(IBaseNode node)
        {
            AISGNodeDisconnected?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.LogInfo("[IBATransceiver] OnAISGNodeDisconnected: " + node.VendorCode + node.SerialNumber);
        }
        /// <summary>
        /// Only the event name and description are logged. The raw data bytes and protocol details
        /// are not.
        /// </summary>
        protected void OnAISGLogEvent(DateTime time, LogEventType type, AISGProtocolVersion protocol, CommunicationDirection direction, string eventName, string eventDescription, byte[] data)
        {
            Logger.LogDebug("AISGLogEvent - " + eventName + ", " + eventDescription);
        }

        /// <summary>
        /// Reads as Off when there is no open interface. Writes are silently ignored in that case,
        /// so a set value can read back as Off.
        /// </summary>
        public ModemPowerChannel AISGModemPower
        {
            get
            {
                if (AISGInterface is null || !AISGInterface.Opened)
                {
                    return ModemPowerChannel.Off;
                }
                else
                {
                    return AISGInterface.ModemChannelPower;
                }
            }
            set
            {
                if (AISGInterface != null && AISGInterface.Opened)
                {
                    AISGInterface.ModemChannelPower = value;
                    Logger.LogInfo($"[IBATransceiver] Setting AISG Modem Power Channel to {value}");
                }
            }
        }

        public void AISGBroadcastReset()
        {
            if (AISGInterface != null && AISGInterface.Opened)
            {
                Logger.LogInfo("[IBATransceiver] AISG Broadcast Reset");
                AISGInterface.BroadcastReset();
            }
        }

        /// <summary>
        /// The node list is cleared before the scan starts, so GetAISGDevices returns only nodes
        /// discovered by this scan.
        /// </summary>
        public void ScanAISG()
        {
            if (AISGInterface != null && AISGInterface.Opened)
            {
                m_aisgNodeList.Clear();
                Logger.LogInfo("[IBATransceiver] Starting AISG Scan");
                AISGInterface.StartScan(false);
            }
        }

        public bool ScanningAISG
        {
            get { return AISGInterface != null && AISGInterface.Opened && AISGInterface.Scanning; }
        }
        /// <summary>
        /// Returns an empty list when the interface is closed, even if nodes from an earlier scan
        /// are still held.
        /// </summary>
        public List<String> GetAISGDevices()
        {
            if(AISGInterface != null && AISGInterface.Opened)
            {
                return m_aisgNodeList.Select(n => n.VendorCode + n.SerialNumber).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Connects only when no node is currently connected. To switch nodes, call
        /// DisconnectedAISGNode first. The result is whatever AISGInterface.Connect returns.
        /// </summary>
        public Boolean ConnectAISGNode(String serialNumber)
        {
            if(AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode == null)
            {
                Logger.LogInfo("[IBATransceiver] Connecting to AISG Node " + serialNumber);
                return AISGInterface.Connect(serialNumber);
            }

            return false;
        }

        /// <summary>
        /// Returns true once Disconnect has been called on the connected node. The actual
        /// disconnection is reported through the node disconnected event.
        /// </summary>
        public Boolean DisconnectedAISGNode()
        {
            if(AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                Logger.LogInfo("[IBATransceiver] Disconnecting AISG Node");
                AISGInterface.ConnectedNode.Disconnect();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A multi-antenna RET reports its own antenna count and a single RET counts as 1. Any
        /// other node type, or no connected node, gives 0.
        /// </summary>
        public UInt32 GetNumberAntennas()
        {
            if(AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if(AISGInterface.ConnectedNode is IRETMANode)
                {
                    return (AISGInterface.ConnectedNode as IRETMANode).GetNumberOfAntennas();
                }
                else if(AISGInterface.ConnectedNode is IRETNode)
                {
                    return 1;
                }
            }

            return 0;
        }
        /// <summary>
        /// The multi-antenna type is checked first, so a node that matches both interfaces gets the
        /// antenna index. A single RET ignores the antenna argument.
        /// </summary>
        public bool SetAISGTilt(byte antenna, double tilt_deg)
        {
            if(AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                Logger.LogInfo($"[IBATransceiver] Setting AISG Tilt. Antenna: {antenna} - Tilt: {tilt_deg}");
                if (AISGInterface.ConnectedNode is IRETMANode)
                {
                    (AISGInterface.ConnectedNode as IRETMANode).SetTilt(antenna, tilt_deg);
                    return true;
                }
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    (AISGInterface.ConnectedNode as IRETNode).SetTilt(tilt_deg);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The fallback 0 cannot be told apart from a real tilt of 0 degrees. Check
        /// GetConnectedAISGNode or AISGModemOpened first when that matters.
        /// </summary>
        public double GetAISGTilt(byte antenna=0)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if (AISGInterface.ConnectedNode is IRETMANode)
                {
                    return (AISGInterface.ConnectedNode as IRETMANode).GetTilt(antenna);
                }
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    return (AISGInterface.ConnectedNode as IRETNode).GetTilt();
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads the minimum and maximum electrical tilt from device data and decodes each into
        /// degrees. When nothing usable is connected, a default Range is returned.
        /// </summary>
        public Gardezo.Platform.Range GetAISGTiltRange(byte antenna = 0)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if (AISGInterface.ConnectedNode is IRETMANode)
                {
                    IRETMANode node = (AISGInterface.ConnectedNode as IRETMANode);

                    byte[] data;

                    double max = 0;
                    double min = 0;

                    data = node.GetDeviceData(antenna, AISGDeviceDataField.MinimumElectricalTilt);
                    // Two bytes, low byte first, give a signed count of tenths of a degree. For
                    // example, data[0]=0x2C and data[1]=0x01 give 300, which is 30.0 degrees, and
                    // data[0]=0x38 and data[1]=0xFF give -200, which is -20.0 degrees.
                    min = (((Int16)(data[0] | (UInt16)(data[1] << 8)))) / 10.0;
                    
                    data = node.GetDeviceData(antenna, AISGDeviceDataField.MaximumElectricalTilt);
                    max = (((Int16)(data[0] | (UInt16)(data[1] << 8)))) / 10.0;

                    return new Gardezo.Platform.Range(min, max);
                }
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    IRETNode node = (AISGInterface.ConnectedNode as IRETNode);

                    byte[] data;

                    double max = 0;
                    double min = 0;

                    // The single RET uses the same two-byte decoding as the multi-antenna branch
                    // above, with no antenna index.
                    data = node.GetDeviceData(AISGDeviceDataField.MinimumElectricalTilt);
                    min = (((Int16)(data[0] | (UInt16)(data[1] << 8)))) / 10.0;

                    data = node.GetDeviceData(AISGDeviceDataField.MaximumElectricalTilt);
                    max = (((Int16)(data[0] | (UInt16)(data[1] << 8)))) / 10.0;

                    return new Gardezo.Platform.Range(min, max);
                }
            }

            return new Gardezo.Platform.Range();
        }

        /// <summary>
        /// Acts only when the connected node is a TMA. It returns true once SetGain has been
        /// called, not after any confirmation from the device.
        /// </summary>
        public Boolean SetTMAGain(byte subunit, double gain_dB)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null && AISGInterface.ConnectedNode is ITMANode)
            {
                Logger.LogInfo($"[IBATransceiver] Setting TMA Gain. Subunit: {subunit} - Gain: {gain_dB}");
                (AISGInterface.ConnectedNode as ITMANode).SetGain(subunit, gain_dB);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when no TMA is connected, which is indistinguishable from a real gain of 0 dB.
        /// </summary>
        public double GetTMAGain(byte subunit)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null && AISGInterface.ConnectedNode is ITMANode)
            {
                return (AISGInterface.ConnectedNode as ITMANode).GetGain(subunit);
            }

            return 0;
        }

        /// <summary>
        /// Returns null when nothing is connected, so callers must check for null.
        /// </summary>
        public AISGInfo GetAISGInfo()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                return AISGInterface.ConnectedNode.GetInfo();
            }

            return null;
        }

        /// <summary>
        /// UNKNOWN also covers the cases where there is no interface or no connected node.
        /// </summary>
        public AISGDeviceType GetAISGDeviceType()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                return AISGInterface.ConnectedNode.DeviceType;
            }

            return AISGDeviceType.UNKNOWN;
        }

        /// <summary>
        /// Returns an empty string when no node is connected. Otherwise it uses the same vendor
        /// code plus serial form as the node events.
        /// </summary>
        public String GetConnectedAISGNode()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                IBaseNode node = AISGInterface.ConnectedNode;
                return node.VendorCode + node.SerialNumber;
            }

            return "";
        }

        /// <summary>
        /// Only AISG 2.0 nodes support this XID reset. Any other connected node returns false
        /// without a reset.
        /// </summary>
        public Boolean ResetAISGNode()
        {
            if (AISGInterface != null 
                && AISGInterface.Opened 
                && AISGInterface.ConnectedNode != null 
                && AISGInterface.ConnectedNode is AISG20Node)
            {
                Logger.LogInfo("[IBATransceiver] Resetting AISG Node");
                (AISGInterface.ConnectedNode as AISG20Node).XID_Reset();
                return true;
            }

            return false;
        }
        #endregion Protected Methods

    }
}
