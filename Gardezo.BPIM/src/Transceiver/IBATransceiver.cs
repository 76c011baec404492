/*
 * Wraps one IQA instrument, reached over FTDI USB, as a transceiver, and also drives an AISG modem
 * link on the same unit. The constructor loads the configuration and the calibration if it can be
 * read. It routes IQA, sweeper and ranger events into the base-class handlers and subscribes to
 * every AISG interface event. Start opens the AISG modem named by LinkedAISGSerial and Stop closes
 * it. AISG callbacks are passed on as public events, with nodes named by vendor code plus serial
 * number, and discovered nodes are kept in m_aisgNodeList. The public node operations act on
 * AISGInterface.ConnectedNode, and each returns false, 0, empty, null or None when the interface
 * is closed, no node is connected or the node is of the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using Gardezo.FTDISharp;
using Mirotix.AISG.Library;
using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg20;
using Mirotix.IQACore;
using Mirotix.IQACore.Sweeping;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Transceiver
{
    public class IBATransceiver : AbstractTransceiver
    {
        /// <summary>
        /// Per-unit AISG log writer: opened by ConnectLinkedAISG, handed to AISGInterface.Open, and
        /// closed on Stop or on a reconnect to another modem; null when the file could not be
        /// created.
        /// </summary>
        private StreamWriter m_aisgLogStream = null;
        /// <summary>
        /// Serial of the modem port ConnectLinkedAISG opens; when null or whitespace, Start opens
        /// no AISG link.
        /// </summary>
        private string m_linkedAISGSerial = null;
        /// <summary>
        /// Nodes reported by NodeDiscovered, held once each (checked with Contains); GetAISGDevices
        /// builds its ID list from here.
        /// </summary>
        private List<IBaseNode> m_aisgNodeList = new List<IBaseNode>();

        public IBATransceiver(string serialNumber, string configuration, string calibration, string rtfConfiguration, string rtfCalPath, FTDIMonitor ftdiMonitor, string logFolder, bool rtfSupported, bool aisgSupported, string aisgSerial)
        {
            SerialNumber = serialNumber;
            // The FTDI stream is selected by fixed USB vendor and product IDs plus this unit's
            // serial, at 115200 baud.
            m_connectionString = String.Format("Stream=ftusb;VID={0};PID={1};SerialNumber={2};BaudRate=115200;Debug=False", 8537, 6, serialNumber);
            m_configPath = Path.GetDirectoryName(configuration);
            m_logPath = Path.Combine(logFolder, SerialNumber);
            // A failure to create the log folder is only printed, so the Core, DLog, sweep and
            // AISG log paths below still point into that folder.
            try
            {
                Directory.CreateDirectory(m_logPath);
            }
            catch
            {
                System.Console.WriteLine(String.Format("Unable to create folder ({0})", m_logPath));
            }
            CoreLogFileName = Path.Combine(m_logPath, String.Format("{0}_Core.txt", SerialNumber));
            DLogFileName = Path.Combine(m_logPath, String.Format("{0}_DLog.db", SerialNumber));

            Configuration = new TransceiverConfiguration(configuration);
            IQA = new IQA(null, null, rtfConfiguration, ftdiMonitor, CoreLogFileName);

            // An unreadable calibration leaves Calibration null, and the check below then skips
            // handing it to the IQA, so the instrument still opens without one.
            try
            {
                Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
            }
            catch (Exception ex)
            {
                Calibration = null;
                Logger.Log(String.Format("Unable to read Transceiver Calibration ({0}). {1}", calibration, ex.ToString()));
            }
            Alarms = new Dictionary<string, Alarm>();
            IQA.Ranger.Mode = Ranger.OperatingMode.Sweeper;
            IQA.Configuration = Configuration;
            if (Calibration != null)
                IQA.Calibration = Calibration;
            IQA.MeasurementComplete += OnMeasurementComplete;
            // Every sweeper info update re-evaluates the RF-on state, which keeps it in step with
            // the running sweep.
            IQA.Sweeper.Info += delegate (Sweeper sweeper, SweepInfo info)
            {
                UpdateRFOn();
            };
            IQA.Exception += delegate (IQA iqa, Exception e)
            {
                OnException(new EventArgs<Exception>(e));
            };
            IQA.Closed += delegate (IQA iqa, ClosedInfo info)
            {
                Console.WriteLine("IBA Connection Closed: {0}", info.Message);
                OnClosed(new EventArgs<ClosedInfo>(info));
            };
            // Each IQA transmitter is wrapped once under its own TransmitterID, so Tx has the same
            // keys as IQA.Transmitter.
            Tx = new Dictionary<TransmitterID, ITransmitter>();
            foreach (KeyValuePair<TransmitterID, Transmitter> kvp in IQA.Transmitter)
                Tx.Add(kvp.Key, new IQATransmitter(kvp.Value));
            Sweeper = new IQASweeper(IQA.Sweeper);
            Sweeper.DTPCalibrationResult += OnDTPCalibrationResult;
            IQA.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");
            // The DTP calibration folder sits beside the RTF calibration folder, e.g. rtfCalPath
            // "C:\App\Calibration\RTF" gives "C:\App\Calibration\DTP\<serial>".
            System.IO.DirectoryInfo appdatapath = Directory.GetParent(rtfCalPath);
            m_dtpCalibrationDir = Path.Combine(appdatapath.ToString(), "DTP", SerialNumber);
            if (!Directory.Exists(m_dtpCalibrationDir ))
                Directory.CreateDirectory(m_dtpCalibrationDir);
            // SupportedRTFs stays empty unless rtfSupported is set; otherwise it gets every RTF
            // key from the configuration.
            SupportedRTFs = new List<string>();
            if (rtfSupported)
            {
                foreach (KeyValuePair<string, Configuration.RTFData> kvp in Configuration.RTF)
                    SupportedRTFs.Add(kvp.Key);
            }

            // The interface is only created and wired here; it is opened later by
            // ConnectLinkedAISG, and ResetBeforeScan is set before any scan can start.
            AISGInterface = new AISGInterface(false, false);
            AISGInterface.ResetBeforeScan = true;
            AISGInterface.DevicePortAdded                 += OnAISGPortsChanged;
            AISGInterface.DevicePortRemoved               += OnAISGPortsChanged;
            AISGInterface.DevicePortConencted             += OnAISGModemConnected;
            AISGInterface.DevicePortDisconencted          += OnAISGModemDisconnected;
            AISGInterface.ModemOverCurrentStateChanged    += OnAISGModemOverCurrentStateChanged;
            AISGInterface.ModemPowerStateChanged          += OnAISGModemPowerStateChanged;
            AISGInterface.AISGDeviceScanStarted           += OnAISGDeviceScanStarted;
            AISGInterface.AISGDeviceScanComplete          += OnAISGDeviceScanComplete;
            AISGInterface.NodeDiscovered                  += OnAISGNodeDiscovered;
            AISGInterface.NodeConnectTimeout              += OnAISGNodeConnectTimeout;
            AISGInterface.NodeTimeout                     += OnAISGNodeTimeout;
            AISGInterface.NodeConnected                   += OnAISGNodeConnected;
            AISGInterface.NodeDisconnected                += OnAISGNodeDisconnected;
            AISGInterface.ControllerLogEvent              += OnAISGLogEvent;

            // The serial is only stored here; the link is opened when Start runs.
            if (!string.IsNullOrWhiteSpace(aisgSerial))
            {
                LinkedAISGSerial = aisgSerial;
            }

            // Ranger is the IQA's own ranger object. RangerStatus is seeded from its current
            // status before StatusUpdate is subscribed, so it has a value before the first update
            // arrives.
            Ranger = IQA.Ranger;
            Ranger.Calibration.AppDataPath = rtfCalPath;
            Ranger.Opened += OnRangerOpened;
            Ranger.Error += OnRangerError;
            Ranger.StatusChanged += OnRangerStatusChanged;
            Ranger.Calibration.TransferComplete += OnRangerCalibrationTransferComplete;
            RangerStatus = Ranger.Status;
            Ranger.StatusUpdate += OnRangerStatusUpdate;
            Ranger.Reflectometer.LogFileName = Path.Combine(m_logPath, "RLSweepLog.txt");
            RLLogFileName = Ranger.Reflectometer.LogFileName;

            // DeviceId and ParentPnpId come from the monitor entry whose serial matches. If
            // several entries match, the last one wins; if none does, both are left unset.
            foreach (KeyValuePair<string, FTDIDeviceInfo> kvp in ftdiMonitor.UsbInstruments)
            {
                if (serialNumber == kvp.Value.SerialNumber)
                {
                    DeviceId = kvp.Value.DeviceId;
                    ParentPnpId = kvp.Value.ParentPnpID;
                }
            }
        }

        /// <summary>
        /// Base startup runs first, then the AISG link is opened only when a linked serial is set.
        /// </summary>
        public override void Start()
        {
            Logger.Log("[IBATransceiver] Start");
            base.Start();

            if (!String.IsNullOrWhiteSpace(m_linkedAISGSerial))
                ConnectLinkedAISG();
        }

        /// <summary>
        /// The AISG interface and its log writer are closed before the base stop runs.
        /// </summary>
        public override void Stop()
        {
            Logger.Log("[IBATransceiver] Stop");
            if (AISGInterface != null && AISGInterface.Opened) 
                AISGInterface.Close();
            if (m_aisgLogStream != null)
            {
                m_aisgLogStream.Close();
            }
            base.Stop();
        }

        /// <summary>
        /// Opens AISGInterface to m_linkedAISGSerial. If it is already open to that ID, nothing
        /// changes. If it is open to another ID, the interface and its log are closed first, then a
        /// fresh log and the new port are opened. Open failures are logged and not thrown, and the
        /// method returns true on every path, so callers learn the outcome from AISGModemOpened.
        /// </summary>
        private bool ConnectLinkedAISG()
        {
            if (AISGInterface != null)
            {
                if (AISGInterface.Opened)
                {
                    if (this.AISGInterface.ID == m_linkedAISGSerial)
                        return true;
                    Logger.Log(String.Format("[IBATransceiver] Closing AISGInterface to {0}", AISGInterface.ID));
                    AISGInterface.Close();
                    if (m_aisgLogStream != null)
                    {
                        m_aisgLogStream.Close();
                    }
                }

                if (!String.IsNullOrWhiteSpace(m_linkedAISGSerial))
                {
                    Logger.Log(String.Format("[IBATransceiver] Opening AISGInterface to {0}", m_linkedAISGSerial));
                    try
                    {
                        // StreamWriter(path) overwrites any existing file, so each connection
                        // starts a new "<serial>_AISG.txt"; if it cannot be created, Open receives
                        // a null writer.
                        m_aisgLogStream = new StreamWriter(Path.Combine(m_logPath, String.Format("{0}_AISG.txt", SerialNumber)));
                    }
                    catch
                    {
                        m_aisgLogStream = null;
                    }

                    try
                    {
                        // The port is opened as a modem device identified by the linked serial;
                        // any exception is only logged.
                        AISGInterface.Open(new DevicePort(m_linkedAISGSerial, DevicePortType.Modem), m_aisgLogStream);
                    }
                    catch
                    {
                        Logger.Log(String.Format("[IBATransceiver] Unable to open AISGInterface to {0}", m_linkedAISGSerial));
                    }

                }
            }

            return true;
        }
        protected AISGInterface AISGInterface { get; set; }
        /// <summary>
        /// The public events below pass on AISGInterface callbacks; device and node events carry an
        /// ID string, scan events carry the time the interface supplied.
        /// </summary>
        public delegate void AISGDeviceDelegate(string id);
        public event AISGDeviceDelegate AISGModemConnected;
        public event AISGDeviceDelegate AISGModemDisconnected;
        public delegate void AISGNodeDelegate(string id);
        public event AISGNodeDelegate AISGNodeDiscovered;
        public event AISGNodeDelegate AISGNodeConnectTimeout;
        public event AISGNodeDelegate AISGNodeTimeout;
        public event AISGNodeDelegate AISGNodeConnected;
        public event AISGNodeDelegate AISGNodeDisconnected;
        public delegate void AISGScanDelegate(DateTime dt);
        public event AISGScanDelegate AISGScanStarted;
        public event AISGScanDelegate AISGScanComplete;
        public delegate void AISGModemDelegate();
        public event AISGModemDelegate AISGModemPowerStateChanged;
        public delegate void ModemOverCurrentDelegate(bool overCurrent);
        public event ModemOverCurrentDelegate AISGModemOverCurrentStateChanged;

        protected void OnAISGPortsChanged(DevicePort device)
        {
            Logger.Log("[IBATransceiver] OnAISGPortsChanged - {0}", device);
        }

        protected void OnAISGModemConnected(DevicePort device)
        {
            AISGModemConnected?.Invoke(device.ID);
            Logger.Log("[IBATransceiver] OnAISGModemConnected - {0}", device);
        }

        protected void OnAISGModemDisconnected(DevicePort device)
        {
            // A null device still raises the event, with an empty ID.
            AISGModemDisconnected?.Invoke(device?.ID ?? "");
            Logger.Log("[IBATransceiver] OnAISGModemDisconnected - {0}", device);
        }

        protected void OnAISGModemOverCurrentStateChanged(bool overCurrent)
        {
            AISGModemOverCurrentStateChanged?.Invoke(overCurrent);
            Logger.Log("[IBATransceiver] OnAISGModemOverCurrentStateChanged - {0}", overCurrent);
        }

        protected void OnAISGModemPowerStateChanged()
        {
            AISGModemPowerStateChanged?.Invoke();
            Logger.Log("[IBATransceiver] OnAISGModemPowerStateChanged");
        }

        protected void OnAISGDeviceScanStarted(DateTime dt)
        {
            AISGScanStarted?.Invoke(dt);
            Logger.Log("[IBATransceiver] OnAISGDeviceScanStarted");
        }

        protected void OnAISGDeviceScanComplete(DateTime dt)
        {
            AISGScanComplete?.Invoke(dt);
            Logger.Log("[IBATransceiver] OnAISGDeviceScanComplete");
        }

        protected void OnAISGNodeDiscovered(IBaseNode node)
        {
            // Node IDs are vendor code followed by serial number, e.g. vendor "AB" and serial
            // "1234" give "AB1234"; GetAISGDevices and GetConnectedAISGNode return the same form.
            AISGNodeDiscovered?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.Log(String.Format("[IBATransceiver] OnAISGNodeDiscovered: {0}", node.VendorCode + node.SerialNumber));

            // A node rediscovered by a later scan is not added twice.
            if (!m_aisgNodeList.Contains(node))
            {
                m_aisgNodeList.Add(node);
            }
        }

        protected void OnAISGNodeConnectTimeout(IBaseNode node)
        {
            // Timeout events carry an empty ID rather than the node's.
            AISGNodeConnectTimeout?.Invoke("");
            Logger.Log("[IBATransceiver] OnAISGNodeConnectTimeout");
        }
        protected void OnAISGNodeTimeout(IBaseNode node)
        {
            AISGNodeTimeout?.Invoke("");
            Logger.Log("[IBATransceiver] OnAISGNodeTimeout");
        }
        protected void OnAISGNodeConnected(IBaseNode node)
        {
            AISGNodeConnected?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.Log(String.Format("[IBATransceiver] OnAISGNodeConnected: {0}", node.VendorCode + node.SerialNumber));
        }

        protected void OnAISGNodeDisconnected(IBaseNode node)
        {
            AISGNodeDisconnected?.Invoke(node.VendorCode + node.SerialNumber);
            Logger.Log(String.Format("[IBATransceiver] OnAISGNodeDisconnected: {0}", node.VendorCode + node.SerialNumber));
        }

        /// <summary>
        /// Controller protocol log events are accepted and dropped here; the AISG log file is
        /// written through the writer passed to Open.
        /// </summary>
        protected void OnAISGLogEvent(DateTime time, LogEventType type, AISGProtocolVersion protocol,
                                    CommunicationDirection direction, string eventName, string eventDescription, byte[] data)
        {
        }

        /// <summary>
        /// Setting this only stores the serial; it takes effect the next time Start calls
        /// ConnectLinkedAISG.
        /// </summary>
        public string LinkedAISGSerial
        {
            get => m_linkedAISGSerial;
            set => m_linkedAISGSerial = value;
        }
        public bool AISGModemOpened => AISGInterface?.Opened ?? false;
        /// <summary>
        /// Reads Off while the interface is closed; a value set while it is closed is ignored and
        /// not remembered.
        /// </summary>
        public ModemPowerChannel AISGModemPower
        {
            get
            {
                if (AISGInterface == null || !AISGInterface.Opened)
                    return ModemPowerChannel.Off;
                return AISGInterface.ModemChannelPower;
            }
            set
            {
                if (AISGInterface != null && AISGInterface.Opened)
                {
                    AISGInterface.ModemChannelPower = value;
                    Logger.Log(String.Format("[IBATransceiver] Setting AISG Modem Power Channel to {0}", value));
                }
            }
        }
        /// <summary>
        /// Does nothing unless the interface is open; progress and results come back through the
        /// scan-started, scan-complete and node-discovered events.
        /// </summary>
        public void ScanAISG()
        {
            if (AISGInterface != null && AISGInterface.Opened)
            {
                Logger.Log("[IBATransceiver] Starting AISG Scan");
                AISGInterface.StartScan(false);
            }
        }
        public bool ScanningAISG => AISGInterface != null && AISGInterface.Opened && AISGInterface.Scanning;
        /// <summary>
        /// Returns IDs of every node discovered so far, or a new empty list while the interface is
        /// closed.
        /// </summary>
        public List<string> GetAISGDevices()
        {
            if (AISGInterface != null && AISGInterface.Opened)
            {
                return m_aisgNodeList.Select(n => n.VendorCode + n.SerialNumber).ToList();
            }
            return new List<string>();
        }
        /// <summary>
        /// Connects only when no node is already connected, so callers must disconnect first;
        /// returns the interface's Connect result, or false otherwise.
        /// </summary>
        public bool ConnectAISGNode(string serialNumber)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode == null)
            {
                Logger.Log(String.Format("[IBATransceiver] Connecting to AISG Node {0}", serialNumber));
                return AISGInterface.Connect(serialNumber);
            }
            return false;
        }

        /// <summary>
        /// True means Disconnect was called on the connected node; false means the interface was
        /// closed or no node was connected.
        /// </summary>
        public bool DisconnectedAISGNode()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                Logger.Log("[IBATransceiver] Disconnecting AISG Node");
                AISGInterface.ConnectedNode.Disconnect();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The multi-antenna type is tested first, so a node that is both IRETMANode and IRETNode
        /// reports its own antenna count. A single RET reports 1, and any other node type, or no
        /// node at all, gives 0.
        /// </summary>
        public uint GetNumberAntennas()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if (AISGInterface.ConnectedNode is IRETMANode)
                    return (AISGInterface.ConnectedNode as IRETMANode).GetNumberOfAntennas();
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The antenna index is used only for multi-antenna nodes and ignored for a single RET;
        /// returns false when no node is connected or the node is neither RET type.
        /// </summary>
        public bool SetAISGTilt(byte antenna, double tilt_deg)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                Logger.Log(String.Format("[IBATransceiver] Setting AISG Tilt. Antenna: {0} - Tilt: {1}", antenna, tilt_deg));
                if (AISGInterface.ConnectedNode is IRETMANode)
                {
                    (AISGInterface.ConnectedNode as IRETMANode).SetTilt(antenna, tilt_deg);
                    return true;
                }
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    var ret = (AISGInterface.ConnectedNode as IRETNode);
                    ret.SetTilt(tilt_deg);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when nothing is connected or the node is not a RET, which callers cannot tell
        /// from a real tilt of 0 degrees.
        /// </summary>
        public double GetAISGTilt(byte antenna = 0)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if (AISGInterface.ConnectedNode is IRETMANode)
                    return (AISGInterface.ConnectedNode as IRETMANode).GetTilt(antenna);

                if (AISGInterface.ConnectedNode is IRETNode)
                    return (AISGInterface.ConnectedNode as IRETNode).GetTilt();
            }
            return 0;
        }

        /// <summary>
        /// Reads the minimum and maximum electrical tilt fields of the connected RET node and
        /// converts them to degrees; returns a default Range when no RET node is available.
        /// </summary>
        public Range GetAISGTiltRange(byte antenna = 0)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                if (AISGInterface.ConnectedNode is IRETMANode)
                {
                    var anIRETMANode = AISGInterface.ConnectedNode as IRETMANode;
                    double max;
                    double min;
                    var rawValue = anIRETMANode.GetDeviceData(antenna, AISGDeviceDataField.MinimumElectricalTilt);
                    // The raw field is a little-endian signed 16-bit value in tenths of a degree,
                    // e.g. bytes 0x2C,0x01 give 300, which is 30.0, and 0x38,0xFF give -200, which
                    // is -20.0.
                    min = (short)(rawValue[0] | rawValue[1] << 8) / 10.0;
                    rawValue = anIRETMANode.GetDeviceData(antenna, AISGDeviceDataField.MaximumElectricalTilt);
                    // Same decoding as the minimum, e.g. bytes 0x58,0x02 give 600, i.e. 60.0.
                    max = (short)(rawValue[0] | rawValue[1] << 8) / 10.0;
                    return new Range(min, max);
                }
                else if (AISGInterface.ConnectedNode is IRETNode)
                {
                    var anIRETNode = AISGInterface.ConnectedNode as IRETNode;
                    double max;
                    double min;
                    // A single RET has no antenna index, so its data fields are read without one.
                    var rawValue = anIRETNode.GetDeviceData(AISGDeviceDataField.MinimumElectricalTilt);
                    min = (short)(rawValue[0] | rawValue[1] << 8) / 10.0;
                    rawValue = anIRETNode.GetDeviceData(AISGDeviceDataField.MaximumElectricalTilt);
                    max = (short)(rawValue[0] | rawValue[1] << 8) / 10.0;
                    return new Range(min, max);
                }
            }
            return new Range();
        }

        /// <summary>
        /// Only TMA nodes accept gain; returns false for every other node type or when nothing is
        /// connected.
        /// </summary>
        public bool SetTMAGain(byte subunit, double gain_dB)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null &&
               AISGInterface.ConnectedNode is ITMANode)
            {
                Logger.Log(String.Format("[IBATransceiver] Setting TMA Gain. Subunit: {0} - Gain: {1}", subunit, gain_dB));
                (AISGInterface.ConnectedNode as ITMANode).SetGain(subunit, gain_dB);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 dB when no TMA node is connected.
        /// </summary>
        public double GetTMAGain(byte subunit)
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null &&
                AISGInterface.ConnectedNode is ITMANode)
            {
                return (AISGInterface.ConnectedNode as ITMANode).GetGain(subunit);
            }
            return 0;
        }

        /// <summary>
        /// Null signals that the interface is closed or no node is connected.
        /// </summary>
        public AISGInfo GetAISGInfo()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                return AISGInterface.ConnectedNode.GetInfo();
            }
            return null;
        }

        public AISGDeviceType GetAISGDeviceType()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                return AISGInterface.ConnectedNode.DeviceType;
            }
            return AISGDeviceType.None;
        }

        /// <summary>
        /// Returns the connected node's vendor-code-plus-serial ID, or an empty string when none is
        /// connected.
        /// </summary>
        public string GetConnectedAISGNode()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null)
            {
                IBaseNode node = AISGInterface.ConnectedNode;
                return node.VendorCode + node.SerialNumber;
            }
            return "";
        }

        /// <summary>
        /// Only AISG 2.0 nodes can be reset; true means XID_Reset was issued.
        /// </summary>
        public bool ResetAISGNode()
        {
            if (AISGInterface != null && AISGInterface.Opened && AISGInterface.ConnectedNode != null &&
              AISGInterface.ConnectedNode is AISG20Node)
            {
                Logger.Log(String.Format("[IBATransceiver] Resetting AISG Node"));
                (AISGInterface.ConnectedNode as AISG20Node).XID_Reset();
                return true;
            }
            return false;
        }

    }
}
