/*
 * Connects an application to AISG tower equipment through a serial or IBA modem. It tracks the COM
 * and FTDI USB ports that can be opened, and opening one builds a modem and an AISGController.
 * AISG 1.1 or 2.0 scanners then create node objects as devices answer. Scanners, the broadcaster
 * and nodes are added to the controller as communication consumers and removed when they finish.
 * Node, modem and controller callbacks are re-raised as the public events, and log traffic can
 * also be written to a tab-separated file. Open must come before scanning, connecting or
 * broadcasting, and Close tears these down in reverse order.
 */
using Gardezo.AisgLibrary.Aisg11;
using Gardezo.AisgLibrary.Aisg11.Scanner;
using Gardezo.AisgLibrary.Aisg20;
using Gardezo.AisgLibrary.Aisg20.FrameBuilders;
using Gardezo.AisgLibrary.Aisg20.Scanner;
using Gardezo.AisgModem;
using Gardezo.FtdiSharp;
using Gardezo.Platform.Protoman;
using Gardezo.UtilityCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// All state lives in instance fields: the port lists are refreshed by detector callbacks, and
    /// each node dictionary is cleared and refilled whenever a scan of its protocol starts.
    /// </summary>
    public class AISGInterface
    {
        public delegate void DevicePortConnectionDelegate(DevicePort device);
        public delegate void DevicePortsChangedDelegate(DevicePort device);
        public delegate void AISGDeviceScanCompleteDelegate(DateTime dt);
        public delegate void NodeDelegate(IBaseNode node);
        public delegate void ModemDelegate();
        public delegate void ModemOverCurrentDelegate(bool overCurrent);
        /// <summary>
        /// The data argument may be null; the scan-complete entries pass null.
        /// </summary>
        public delegate void ControllerLogDelegate(DateTime time, LogEventType type, AISGProtocolVersion protocol, CommunicationDirection direction, string eventName, string eventDescription, byte[] data);

        public event DevicePortsChangedDelegate DevicePortAdded;

        public event DevicePortsChangedDelegate DevicePortRemoved;
        public event DevicePortConnectionDelegate DevicePortConencted;
        public event DevicePortConnectionDelegate DevicePortDisconencted;
        public event AISGDeviceScanCompleteDelegate AISGDeviceScanStarted;
        public event AISGDeviceScanCompleteDelegate AISGDeviceScanComplete;
        public event NodeDelegate NodeDiscovered;
        public event NodeDelegate NodeConnected;
        public event NodeDelegate NodeConnectTimeout;
        public event NodeDelegate NodeTimeout;
        public event NodeDelegate NodeDisconnected;
        public event ModemDelegate ModemPowerStateChanged;
        public event ModemOverCurrentDelegate ModemOverCurrentStateChanged;
        public event ControllerLogDelegate ControllerLogEvent;

        /// <summary>
        /// Bus address for the next discovered node, shared by both protocols and post-incremented
        /// per node, so the first node gets 1 and the second gets 2. Neither a new scan nor Close
        /// resets it.
        /// </summary>
        private byte m_nextAddress = 1;

        private AISGModem m_modem= null;
        private AISGController m_aisgController = null;

        private AISG11Scanner m_aisg11Scanner = null;
        private AISG20Scanner m_aisg20Scanner = null;
        private AISG20Broadcaster m_aisg20Broadcaster = null;

        private StreamWriter m_logFile = null;

        private USBDetector m_usbDetector; // no initializer: storing to it in the constructor would load Windows Forms
        private FtUsbStreamFactory m_usbStreamFactory = null;
        private DevicePort m_openedDevice = null;
        /// <summary>
        /// AISG 2.0 nodes keyed by UniqueIDString, so a device reporting the same identifier
        /// replaces its earlier entry. Nodes of an unrecognised type are never stored here.
        /// </summary>
        private Dictionary<String, AISG20Node> _aisg20Nodes = new Dictionary<string, AISG20Node>(1);
        private Dictionary<String, AISG11Node> _aisg11Nodes = new Dictionary<string, AISG11Node>(2);
        /// <summary>
        /// Only one connected node is tracked: the most recent Connected sets it, and any
        /// disconnect or timeout clears it regardless of which node caused it.
        /// </summary>
        private IBaseNode m_connectedNode = null;

        /// <summary>
        /// Combined list exposed to callers; the two string lists below record only IDs per port
        /// type, so a removal can be matched against what was added.
        /// </summary>
        private List<DevicePort> m_deviceList = new List<DevicePort>();
        private List<String> m_ftdiDeviceList = new List<String>();
        private List<String> m_comDeviceList = new List<String>();
        private State m_state = State.NotConnected;

        /// <summary>
        /// With initUSB, COM ports are enumerated immediately and again on every detector change.
        /// With initFTDI, FTDI devices arrive through OnFTDIDeviceAdded and OnFTDIDeviceRemoved
        /// once discovery is started.
        /// </summary>
        public AISGInterface(bool initUSB=true, bool initFTDI = true)
        {
            if (initUSB)
            {
                StartUSBDetector();
                // Initial pass so ports already present before any change notification are
                // reported; the handler does not use its arguments, so null is acceptable.
                OnUSBDevicesChanged(this, null);
            }
            if (initFTDI)
            {
                m_usbStreamFactory = new FtUsbStreamFactory("AisgUsb", DeviceType.AisgModem, 559480839, -1, 1000);
                m_usbStreamFactory.DeviceDiscovered += OnFTDIDeviceAdded;
                m_usbStreamFactory.DeviceUndiscovered += OnFTDIDeviceRemoved;
                m_usbStreamFactory.StartDiscovery();
            }
        }
        /// <summary>
        /// USBDetector is a Windows Forms window. Made in its own method so that building an
        /// AISGInterface without initUSB never loads Windows Forms (the back end runs without it).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartUSBDetector()
        {
            m_usbDetector = new USBDetector();
            m_usbDetector.DevicesChanged += OnUSBDevicesChanged;
        }

        #region Properties
        public State Status
        {
            get
            {
                return m_state;
            }
        }

        /// <summary>
        /// Returns the live field rather than a copy, so callers see later additions and removals,
        /// and any edits they make change what AddDevice and RemoveDevice compare against.
        /// </summary>
        public List<DevicePort> DevicePortList
        {
            get
            {
                return m_deviceList;
            }
        }


        /// <summary>
        /// Read only when an AISG 2.0 scan starts and passed to the AISG20Scanner; changing it
        /// during a scan has no effect on that scan.
        /// </summary>
        public bool ResetBeforeScan
        {
            get;set;

        }
        /// <summary>
        /// Null, empty or whitespace means no vendor filter; otherwise the text is passed to the
        /// AISG 2.0 scanner as ASCII bytes, e.g. "AB" becomes 0x41, 0x42.
        /// </summary>
        public string ScanVendorID
        {
            get; set;

        }

        /// <summary>
        /// False before Open and after Close, because Close sets the controller to null.
        /// </summary>
        public bool Opened
        {
            get
            {
                return m_aisgController?.Opened ?? false;
            }
        }

        public AISGLog Log
        {
            get
            {
                return m_aisgController?.Log;
            }
        }

        public DevicePortType ModemType
        {
            get
            {
                if (m_openedDevice == null)
                {
                    return DevicePortType.None;
                }
                return m_openedDevice.Type;
            }
        }

        /// <summary>
        /// Returns an empty string unless the controller reports opened; otherwise it returns the
        /// ID of the device passed to Open.
        /// </summary>
        public string ID
        {
            get
            {
                if (!Opened)
                {
                    return "";
                }
                return m_openedDevice.ID;
            }
        }

        /// <summary>
        /// Reflects only the AISG 2.0 scanner; a running AISG 1.1 scan leaves this false.
        /// </summary>
        public bool Scanning
        {
            get
            {
                return m_aisg20Scanner != null;
            }
        }

        public IBaseNode ConnectedNode
        {
            get
            {
                return m_connectedNode;
            }

        }
        #endregion



        #region AISGController

        /// <summary>
        /// Each call builds a fresh controller and modem and overwrites the previous references, so
        /// callers should Close before opening another device. The log file, if given, is closed by
        /// Close.
        /// </summary>
        public void Open(DevicePort device, StreamWriter logFile=null)
        {
            m_aisgController = new AISGController();
            // Every controller log stream is routed through LogEvent, which re-raises it as
            // ControllerLogEvent and writes it to the log file.
            m_aisgController.Log.ErrorMessage += LogInformationEvent;
            m_aisgController.Log.ControllerMessage += LogInformationEvent;
            m_aisgController.Log.HDLCFrameReceived += LogHDLCRxCommunicationEvent;
            m_aisgController.Log.HDLCFrameTransmitted += LogHDLCTxCommunicationEvent;
            m_aisgController.Log.AISGFrameReceived += LogAISGRxCommunicationEvent;
            m_aisgController.Log.AISGFrameTransmitted += LogAISGTxCommunicationEvent;
            m_aisgController.Log.RAWFrameReceived += LogRawRxCommunicationEvent;

            // Serial ports are opened at a fixed 9600 baud; every other port type, including USB,
            // is treated as an IBA modem.
            if (device.Type == DevicePortType.Serial)
            {

                m_modem = new SerialModem(device.ID, 9600);
                
                m_aisgController.Start(m_modem);
            }
            else
            {
                // Only the IBA modem reports power and over-current changes, so those handlers are
                // attached here and detached again in Close.
                m_modem = new IBAModem(device.ID);
                (m_modem as IBAModem).OverCurrentStateChanged += OnIBAModemOverCurrentStateChanged;
                (m_modem as IBAModem).PowerStateChanged += OnIBAModemPowerStateChanged;
                m_aisgController.Start(m_modem);
            }
            
            
            m_openedDevice = device;
            m_logFile = logFile;

            // Raised after the device and log file are stored, so handlers can read ModemType and
            // ID.
            DevicePortConencted?.Invoke(m_openedDevice);
        }

        /// <summary>
        /// Order matters: nodes are told to disconnect and modem handlers are detached, then
        /// channel power is switched off, scans are stopped and the controller is stopped while
        /// references still exist. Only after that are the references and node dictionaries
        /// cleared.
        /// </summary>
        public void Close()
        {

            // Attaching the disconnect handler before Disconnect routes the resulting Disconnected
            // into NodeDisconnected and clears ConnectedNode.
            foreach(var node in _aisg11Nodes.Values)
            {
                if(node.IsConnected)
                {
                    node.Disconnected += OnNodeDisconnectedAISG11;
                    node.Disconnect();

                }
            }
            foreach(var node in _aisg20Nodes.Values)
            {
                if(node.IsConnected)
                {
                    node.Disconnected += OnNodeDisconnectedAISG20;
                    node.Disconnect();
                }
            }
            if (m_modem != null) 
            {
                var ibaModem = m_modem as IBAModem;
                if (ibaModem != null)
                {
                    ibaModem.OverCurrentStateChanged -= OnIBAModemOverCurrentStateChanged;
                    ibaModem.PowerStateChanged -= OnIBAModemPowerStateChanged;
                }
            }

            // Turns off IBA DC power while m_modem is still set; for a serial modem or no modem
            // the setter returns at once.
            ModemChannelPower = ModemPowerChannel.Off;
            // Raises AISGDeviceScanComplete once for each scanner that was still running and
            // removes it from the controller.
            StopScan(DateTime.Now);
            m_aisgController?.Stop();
            m_openedDevice = null;

            m_modem = null;
            m_aisgController = null;
            _aisg11Nodes.Clear();
            _aisg20Nodes.Clear();

            if (m_logFile != null)
            {
                m_logFile.Close();
                m_logFile = null;
            }

            // Passes null because m_openedDevice has already been cleared.
            DevicePortDisconencted?.Invoke(null);
        }


        #region IBA
        /// <summary>
        /// Maps the two IBA DC flags onto one value; with no modem or a serial modem it reports
        /// Off.
        /// </summary>
        public ModemPowerChannel ModemChannelPower
        {
            get
            {
                var ibaModem = m_modem as IBAModem;
                if(ibaModem == null)
                {
                    return ModemPowerChannel.Off;
                }
                // RF is checked first, so if both flags were set the getter would report RF.
                if(ibaModem.DCActive_RF)
                {
                    return ModemPowerChannel.RF;
                }
                else if (ibaModem.DCActive_RS485)
                {
                    return ModemPowerChannel.RS485;
                }
                return ModemPowerChannel.Off;
            }
            set
            {
                var ibaModem = m_modem as IBAModem;
                if (ibaModem == null)
                {
                    return;
                }
                // Derived with the same RF-first rule as the getter, so setting the value already
                // reported is a no-op.
                var currState = ibaModem.DCActive_RF ? ModemPowerChannel.RF : ibaModem.DCActive_RS485 ? ModemPowerChannel.RS485 : ModemPowerChannel.Off;
                if(currState == value)
                {
                    return;
                }
                // Both outputs are cleared before either is set, so switching from RF to RS485
                // passes through a state with neither active.
                ibaModem.DCActive_RF = false;
                ibaModem.DCActive_RS485 = false;

                // Cutting power drops the link to the connected node, so it is reported as
                // disconnected before the new channel is powered.
                if(m_connectedNode != null)
                {
                    AISGNodeDisconnected(m_connectedNode);
                }
                switch (value)
                {
                    case ModemPowerChannel.Off:
                        break;
                    case ModemPowerChannel.RS485:
                        ibaModem.DCActive_RS485 = true;
                        break;
                    case ModemPowerChannel.RF:
                        ibaModem.DCActive_RF = true;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// False when no modem is open or the modem is serial.
        /// </summary>
        public bool ModemOverCurrentState
        {
            get
            {
                return m_modem != null && m_modem is IBAModem && (m_modem as IBAModem).OverCurrent;
            }
        }



        #endregion


        private void OnIBAModemOverCurrentStateChanged(object sender, EventArgs e)
        {
            // Reads the current flag from the modem rather than from the event arguments.
            ModemOverCurrentStateChanged?.Invoke((m_modem as IBAModem).OverCurrent);
        }

        private void OnIBAModemPowerStateChanged(object sender, EventArgs e)
        {
            ModemPowerStateChanged?.Invoke();
        }

        #endregion

        #region AISGNode
        /// <summary>
        /// AISG 1.1 nodes are looked up first, then AISG 2.0. It returns false for a null or empty
        /// ID or one not found by the last scan. True only means Connect was requested; the outcome
        /// arrives via NodeConnected or NodeConnectTimeout.
        /// </summary>
        public bool Connect(String id)
        {
            if (!string.IsNullOrEmpty(id) && _aisg11Nodes.ContainsKey(id))
            {
                _aisg11Nodes[id].Connect();
                return true;
            }
            else if (!string.IsNullOrEmpty(id) && _aisg20Nodes.ContainsKey(id))
            {
                _aisg20Nodes[id].Connect();
                return true;
            }
            return false;
        }
        #endregion
        #region AISGScanner

        /// <summary>
        /// Does nothing before Open. Each call creates a new broadcaster and replaces the field;
        /// OnBroadcastComplete removes it from the controller once the XID reset frame has been
        /// sent.
        /// </summary>
        public void BroadcastReset()
        {
            if(m_aisgController != null)
            {
                m_aisg20Broadcaster = new AISG20Broadcaster(m_aisgController.Log, XidResetBuilder.Build(true));
                m_aisg20Broadcaster.BroadcastComplete += OnBroadcastComplete;
                m_aisgController.AddCommunicationConsumer(m_aisg20Broadcaster);
            }
        }

        /// <summary>
        /// Unsubscribes, logs and removes the broadcaster so the controller stops driving it; the
        /// field itself is left set.
        /// </summary>
        private void OnBroadcastComplete()
        {
            if(m_aisg20Broadcaster != null)
            {
                m_aisg20Broadcaster.BroadcastComplete -= OnBroadcastComplete;
                m_aisgController?.Log.LogControllerMessage(DateTime.Now, "Broadcast message sent", "XID reset");
                m_aisgController?.RemoveCommunicationConsumer(m_aisg20Broadcaster);
            }
        }

        /// <summary>
        /// The flag selects one protocol per call. A scan of that protocol already running, or no
        /// open controller, makes the call a no-op, so repeated calls start no second scanner.
        /// </summary>
        public void StartScan(bool aisg11 = false)
        {
            if(aisg11)
            {
                if(m_aisg11Scanner == null && m_aisgController != null)
                {
                    // Clears only this protocol's nodes; nodes found by the other protocol stay
                    // connectable.
                    _aisg11Nodes.Clear();
                    AISGDeviceScanStarted?.Invoke(DateTime.Now);
                    m_aisg11Scanner = new AISG11Scanner(3, m_aisgController.Log);
                    m_aisg11Scanner.ScanComplete += OnScanCompleteAISG11;
                    m_aisg11Scanner.NodeDiscovered += OnNodeDiscoveredAISG11;
                    m_aisgController.AddCommunicationConsumer(m_aisg11Scanner);
                }
            }
            else
            {
                if (m_aisg20Scanner == null && m_aisgController != null)
                {
                    _aisg20Nodes.Clear();
                    AISGDeviceScanStarted?.Invoke(DateTime.Now);
                    // The scanner is built with the current ResetBeforeScan and ScanVendorID
                    // values.
                    m_aisg20Scanner = new AISG20Scanner(3, m_aisgController.Log, ResetBeforeScan, String.IsNullOrWhiteSpace(ScanVendorID) ? null : Encoding.ASCII.GetBytes(ScanVendorID));
                    
                    m_aisg20Scanner.ScanComplete += OnScanCompleteAISG20;
                    m_aisg20Scanner.NodeDiscovered += OnNodeDiscoveredAISG20;
                    m_aisgController.AddCommunicationConsumer(m_aisg20Scanner);
                }

            }
        }

        /// <summary>
        /// Safe to call when nothing is scanning; each half checks its own scanner, so
        /// AISGDeviceScanComplete fires once per scan that was actually running.
        /// </summary>
        public void StopScan(DateTime dt)
        {
            StopAisg11Scan(dt);
            StopAisg20Scan(dt);
        }

        /// <summary>
        /// Handlers are detached before the scanner is dropped, so a late callback from it cannot
        /// reach this object. Nulling the field lets StartScan create a new scanner.
        /// </summary>
        private void StopAisg11Scan(DateTime dt)
        {
            if(m_aisg11Scanner != null)
            {
                m_aisg11Scanner.ScanComplete -= OnScanCompleteAISG11;
                m_aisg11Scanner.NodeDiscovered -= OnNodeDiscoveredAISG11;
                if (m_aisgController != null)
                    m_aisgController.RemoveCommunicationConsumer(m_aisg11Scanner);
                m_aisg11Scanner = null;
                AISGDeviceScanComplete?.Invoke(dt);
            }
        }

        private void StopAisg20Scan(DateTime dt)
        {
            if(m_aisg20Scanner != null)
            {

                m_aisg20Scanner.ScanComplete -= OnScanCompleteAISG20;
                m_aisg20Scanner.NodeDiscovered -= OnNodeDiscoveredAISG20;
                if (m_aisgController != null)
                    m_aisgController.RemoveCommunicationConsumer(m_aisg20Scanner);
                m_aisg20Scanner = null;
                AISGDeviceScanComplete?.Invoke(dt);
            }
        }

        /// <summary>
        /// Logs completion, then stops the scan, which raises AISGDeviceScanComplete with the
        /// scanner's completion time.
        /// </summary>
        private void OnScanCompleteAISG11(DateTime scanCompleted)
        {
            LogEvent(scanCompleted, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown, "Scan Complete", "AISG 1.1 Device Scan complete.", null);
            StopAisg11Scan(scanCompleted);
        }

        /// <summary>
        /// Only TMA and RET devices become nodes; other AISG 1.1 types are ignored. Unlike AISG
        /// 2.0, nodes are neither announced through NodeDiscovered nor connected automatically, so
        /// the caller must call Connect.
        /// </summary>
        private void OnNodeDiscoveredAISG11(DateTime deviceDiscovered, byte[] uniqueIdentifier, byte address, AISGDeviceType type)
        {
            if(type == AISGDeviceType.TowerMountedAmplifier)
            {
                AISG11TMA node = new AISG11TMA(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
                // Keyed by the node's ID string, so rediscovering the same device replaces the
                // entry and consumes a new address.
                _aisg11Nodes[node.UniqueIDString] = node; 
                LogEvent(deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown, "Discovered Node", $"Adr: {node.Address}, ID: {AISGUtil.UniqueIdentifierToString(uniqueIdentifier)}, Type: {type.ToString()}", uniqueIdentifier);
                node.Connected += OnTMANodeConnectedAISG11;
                node.Disconnected += OnNodeDisconnectedAISG11;
                m_aisgController.AddCommunicationConsumer(node);
                
            }
            else if (type == AISGDeviceType.RemoteElecticalTiltUnit)
            {
                AISG11RET node = new AISG11RET(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
                _aisg11Nodes[node.UniqueIDString] = node;
                LogEvent(deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown, "Discovered Node", $"Adr: {node.Address}, ID: {AISGUtil.UniqueIdentifierToString(uniqueIdentifier)}, Type: {type.ToString()}", uniqueIdentifier);
                node.Connected += OnRETNodeConnectedAISG11;
                node.Disconnected += OnNodeDisconnectedAISG11;
                m_aisgController.AddCommunicationConsumer(node);
                
            }
        }

        private void OnTMANodeConnectedAISG11(object? sender, EventArgs e)
        {
            AISGNodeConnected(sender as AISG11TMA);
        }
        private void OnRETNodeConnectedAISG11(object? sender, EventArgs e)
        {
            AISGNodeConnected(sender as AISG11RET);
        }
        private void OnNodeDisconnectedAISG11(object? sender, EventArgs e)
        {
            AISGNodeDisconnected(sender as AISG11Node);
        }

        private void OnScanCompleteAISG20(DateTime scanCompleted)
        {
            LogEvent(scanCompleted, LogEventType.Info, AISGProtocolVersion.AISG20, CommunicationDirection.Unknown, "Scan Complete", "AISG 2.0 Device Scan complete.", null);
            StopAisg20Scan(scanCompleted);
        }

        /// <summary>
        /// Each AISG 2.0 device is announced, registered with the controller and then connected
        /// once straight away. The scan-phase handlers below disconnect it and then attach the
        /// regular handlers, so later Connect calls raise NodeConnected.
        /// </summary>
        private void OnNodeDiscoveredAISG20(DateTime deviceDiscovered, byte[] uniqueIdentifier, AISGDeviceType type, byte[] vendorCode)
        {
            AISG20Node node;
            if (type == AISGDeviceType.TowerMountedAmplifier)
            {
                var tma = new AISG20TMA(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
                _aisg20Nodes[tma.UniqueIDString] = tma;
                node = tma;
                
            }
            else if (type == AISGDeviceType.RemoteElecticalTiltUnit)
            {
                var ret = new AISG20RET(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
                _aisg20Nodes[ret.UniqueIDString] = ret;
                node  = ret;
                
            }
            else if (type == AISGDeviceType.MultiAntennaRemoteElecticalTiltUnit)
            {
                var retMA = new AISG20RET_MA(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
                _aisg20Nodes[retMA.UniqueIDString] = retMA;
                node = retMA;

            }
            else
            {
                // An unrecognised type still gets an address and a probe connection but is not
                // stored, so Connect cannot reach it by ID.
                node = new AISG20Node(m_aisgController.Log, uniqueIdentifier, m_nextAddress++);
            }
            NodeDiscovered?.Invoke(node);
            
            LogEvent(deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG20, CommunicationDirection.Unknown, "Discovered Node", $"VendorCode: {AISGUtil.UniqueIdentifierToString(vendorCode)}, ID: {AISGUtil.UniqueIdentifierToString(uniqueIdentifier)}, Type: {type.ToString()}", uniqueIdentifier);
            // Timeout handlers stay attached for the node's lifetime; the Connected and
            // Disconnected handlers are swapped after the first probe cycle.
            node.Connected += OnScanConnectedAISG20;
            node.Disconnected += OnScanDisconnectedAISG20;
            node.ConnectTimeout += OnNodeConnectTimeoutAISG20;
            node.Timeout += OnNodeTimeoutAISG20;
            m_aisgController.AddCommunicationConsumer(node);
            node.Connect();
        }

        /// <summary>
        /// Completes the probe connection made at discovery by disconnecting immediately;
        /// NodeConnected is not raised for this connection.
        /// </summary>
        private void OnScanConnectedAISG20(object? sender, EventArgs e)
        {
            AISG20Node node = sender as AISG20Node;
            Console.WriteLine($"[AISGInterface] OnScanConnectedAISG20 {node.UniqueIDString}");
            
            node.Disconnect();
        }
        /// <summary>
        /// Runs after the probe disconnect: it detaches the scan-phase handlers and attaches the
        /// handler for the node's concrete type. A node of none of these types ends up with no
        /// Connected or Disconnected handler.
        /// </summary>
        private void OnScanDisconnectedAISG20(object? sender, EventArgs e)
        {
            AISG20Node node = sender as AISG20Node;
            Console.WriteLine($"[AISGInterface] OnScanDisconnectedAISG20 {node.UniqueIDString}");
            
            node.Connected-= OnScanConnectedAISG20;
            node.Disconnected-= OnScanDisconnectedAISG20;
            Console.WriteLine($"{node.UniqueIDString} = {node.Address}");
            
            if(node is AISG20TMA)
            {
                node.Connected += OnTMANodeConnectedAISG20;
                node.Disconnected += OnNodeDisconnectedAISG20;
            }
            else if(node is AISG20RET)
            {
                node.Connected += OnRETNodeConnectedAISG20;
                node.Disconnected += OnNodeDisconnectedAISG20;
            }
            else if (node is AISG20RET_MA)
            {
                node.Connected += OnRET_MANodeConnectedAISG20;
                node.Disconnected += OnNodeDisconnectedAISG20;
            }
            
        }

        /// <summary>
        /// Raised when a Connect attempt gets no answer; the tracked connected node is cleared
        /// whichever node it was.
        /// </summary>
        private void OnNodeConnectTimeoutAISG20(object? sender, EventArgs e)
        {
            AISG20Node node = sender as AISG20Node;
            Console.WriteLine($"[AISGInterface] OnNodeConnectTimeoutAISG20");
            
            NodeConnectTimeout?.Invoke(node);
            m_connectedNode = null;
        }

        /// <summary>
        /// Same handling as a connect timeout, but for a node that stops answering after
        /// connecting.
        /// </summary>
        private void OnNodeTimeoutAISG20(object? sender, EventArgs e)
        {
            AISG20Node node = sender as AISG20Node;
            Console.WriteLine($"[AISGInterface] OnNodeConnectTimeoutAISG20");

            NodeTimeout?.Invoke(node);
            m_connectedNode = null;
        }

        private void OnTMANodeConnectedAISG20(object? sender, EventArgs e)
        {

            AISG20TMA node = sender as AISG20TMA;
            Console.WriteLine($"[AISGInterface] OnTMANodeConnectedAISG20 {node.UniqueIDString}");
            AISGNodeConnected(node);
        }

        private void OnRETNodeConnectedAISG20(object? sender, EventArgs e)
        {

            AISG20RET node = sender as AISG20RET;
            Console.WriteLine($"[AISGInterface] OnRETNodeConnectedAISG20 {node.UniqueIDString}");
            AISGNodeConnected(node);
        }
        private void OnRET_MANodeConnectedAISG20(object? sender, EventArgs e)
        {

            AISG20RET_MA node = sender as AISG20RET_MA;
            Console.WriteLine($"[AISGInterface] OnRET_MANodeConnectedAISG20 {node.UniqueIDString}");
            AISGNodeConnected(node);
        }


        private void OnNodeDisconnectedAISG20(object? sender, EventArgs e)
        {
            AISGNodeDisconnected(sender as AISG20Node);
        }

        /// <summary>
        /// Sets the tracked node before raising NodeConnected, so handlers see it in ConnectedNode.
        /// </summary>
        private void AISGNodeConnected(IBaseNode node)
        {
            Console.WriteLine($"[AISGInterface] AISGNodeConnected {node.UniqueIDString}");
            m_connectedNode = node;
            NodeConnected?.Invoke(node);
        }
        /// <summary>
        /// Clears the tracked node before raising NodeDisconnected, so handlers already see
        /// ConnectedNode as null.
        /// </summary>
        private void AISGNodeDisconnected(IBaseNode node)
        {
            Console.WriteLine($"[AISGInterface] AISGNodeDisconnected {node.UniqueIDString}");
            m_connectedNode = null;
            NodeDisconnected?.Invoke(node);
        }


        #endregion
        #region LogFile

        /// <summary>
        /// Handlers are notified first; the file line is written only when Open received a log
        /// file.
        /// </summary>
        void LogEvent(DateTime time, LogEventType type, AISGProtocolVersion protocol, CommunicationDirection direction, string eventName, string eventDescription, byte[] data)
        {
            ControllerLogEvent?.Invoke(time, type, protocol, direction, eventName, eventDescription, data);

            string? dirStr = null;
            switch(direction)
            {
                case CommunicationDirection.Unknown:
                    dirStr = null;
                    break;
                case CommunicationDirection.Transmit:
                    dirStr = "TX";
                    break;
                case CommunicationDirection.Receive:
                    dirStr = "RX";
                    break;
            }
            // Always six tab-separated columns: time, protocol, direction, name, description and
            // hex data. A NotDefined protocol gives an empty column, and an Unknown direction
            // gives null, which String.Join writes as empty. E.g. an AISG 2.0 transmit at
            // 14:03:07.250 starts "14:03:07.250", then the protocol name, then "TX".
            string[] str = new string[] {time.ToString("HH:mm:ss.fff"), protocol == AISGProtocolVersion.NotDefined ? "" : protocol.ToString(), dirStr, eventName, eventDescription, AISGUtil.FormatDataAsHex(data) };
            if (m_logFile != null)
            {
                m_logFile.WriteLine(String.Join("\t", str));
                // Flushed after every line so the file is current even if the process stops before
                // Close.
                m_logFile.Flush();
            }

        }
        /// <summary>
        /// Controller error and status messages carry no protocol or direction, so they are logged
        /// as NotDefined and Unknown.
        /// </summary>
        private void LogInformationEvent(DateTime occured, string title, string description, byte[] data)
        {
            LogEvent(occured, LogEventType.Info, AISGProtocolVersion.NotDefined, CommunicationDirection.Unknown, title, description, data);
        }

        private void LogHDLCRxCommunicationEvent(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[]data)
        {
            LogEvent(occured, LogEventType.HDLCRx, protocol, CommunicationDirection.Receive, title, description, data);
        }

        private void LogHDLCTxCommunicationEvent(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            LogEvent(occured, LogEventType.HDLCTx, protocol, CommunicationDirection.Transmit, title, description, data);
        }
        private void LogAISGRxCommunicationEvent(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            LogEvent(occured, LogEventType.AISGRx, protocol, CommunicationDirection.Receive, title, description, data);
        }
        private void LogAISGTxCommunicationEvent(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            LogEvent(occured, LogEventType.AISGTx, protocol, CommunicationDirection.Transmit, title, description, data);
        }
        private void LogRawRxCommunicationEvent(DateTime occured, AISGProtocolVersion protocol, string title, string description, byte[] data)
        {
            LogEvent(occured, LogEventType.RawRx, protocol, CommunicationDirection.Receive, title, description, data);
        }

        #endregion

        #region USB Serial Detection Logic

        /// <summary>
        /// FTDI IDs already known are ignored, so repeated discovery reports do not raise
        /// DevicePortAdded twice.
        /// </summary>
        private void OnFTDIDeviceAdded(object? sender, string identifier, DeviceType deviceType, ConnectionType type, string connectionString)
        {
            if(!m_ftdiDeviceList.Contains(identifier))
            {
                
                AddDevice(new DevicePort(identifier, DevicePortType.USB));
            }
        }

        /// <summary>
        /// Only IDs that were added are removed, so unknown removals raise no event.
        /// </summary>
        private void OnFTDIDeviceRemoved(object? sender, string identifier, ConnectionType type) 
        {
            if(m_ftdiDeviceList.Contains(identifier))
            {
                RemoveDevice(new DevicePort(identifier, DevicePortType.USB));
            }
        }

        //COM Ports
        private void OnUSBDevicesChanged(object? sender, EventArgs e)
        {
            // Diffs the current COM port names against those seen last time: new names are added,
            // vanished ones removed.
            List<String> updatedDeviceList = GetUpdatedSerialPorts();
            List<String> removedDevices = new List<String>();
            foreach(var port in updatedDeviceList)
            {
                if (!m_comDeviceList.Contains(port))
                {
                    AddDevice(new DevicePort(port, DevicePortType.Serial));
                }
            }
            // Removals are collected first because RemoveDevice modifies m_comDeviceList, and
            // changing a List while enumerating it with foreach throws InvalidOperationException.
            foreach(var port in m_comDeviceList)
            {
                if (!updatedDeviceList.Contains(port))
                {
                    removedDevices.Add(port);
                }
            }
            if(removedDevices.Count > 0)
            {
                foreach(var port in removedDevices)
                {
                    RemoveDevice(new DevicePort (port, DevicePortType.Serial));
                }
            }
        }

        /// <summary>
        /// The per-type ID list is always appended. The shared list and event are guarded by
        /// DevicePort.Equals, which compares IDs only, so a serial and a USB port with the same ID
        /// produce one DevicePortAdded.
        /// </summary>
        private void AddDevice(DevicePort device)
        {
            switch(device.Type)
            {
                case DevicePortType.Serial:
                    m_comDeviceList.Add(device.ID);
                    break;
                case DevicePortType.USB:
                    m_ftdiDeviceList.Add(device.ID);
                    break;
                case DevicePortType.None:
                    break;
            }
            if (!m_deviceList.Contains(device))
            {
                m_deviceList.Add(device);
                DevicePortAdded?.Invoke(device);
            }
        }

        /// <summary>
        /// Mirrors AddDevice: it removes the ID from its per-type list and raises DevicePortRemoved
        /// only if an entry with an equal ID was listed.
        /// </summary>
        private void RemoveDevice(DevicePort device)
        {
            switch (device.Type)
            {
                case DevicePortType.Serial:
                    m_comDeviceList.Remove(device.ID);
                    break;
                case DevicePortType.USB:
                    m_ftdiDeviceList.Remove(device.ID);
                    break;
                case DevicePortType.None:
                    break;
            }
            if (m_deviceList.Contains(device))
            {
                m_deviceList.Remove(device);
                DevicePortRemoved?.Invoke(device);
            }
        }

        private List<String> GetUpdatedSerialPorts()
        {
            // Sorted so ports are added in name order, e.g. COM1 before COM3.
            List<String> updatedDeviceList = new List<string>(SerialPort.GetPortNames());
            updatedDeviceList.Sort();
            return updatedDeviceList;
        }

        #endregion
    }
}
