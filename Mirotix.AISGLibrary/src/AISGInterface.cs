/*
 * Tracks the serial and USB ports that can act as an AISG modem, opens one of them, scans for AISG
 * 1.1 or 2.0 nodes, and reports node connections and log traffic to subscribers. The constructor
 * starts port discovery, and AddDevice and RemoveDevice keep DevicePortList in step with it,
 * raising the port events. Open builds an AISGController and a modem, and StartScan needs that
 * controller. A scan registers a scanner with the controller, and each discovered device becomes a
 * node object that is also registered, takes the next address from a counter shared by both
 * protocols, and reports connect and disconnect through handlers that keep a single connected-node
 * slot. All controller log messages funnel into LogEvent, which raises ControllerLogEvent and
 * writes to the optional log file.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;

using Gardezo.AisgModem;
using Gardezo.Communication;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

using Gardezo.AisgLibrary;
using Gardezo.AisgLibrary.Aisg11;
using Gardezo.AisgLibrary.Aisg20;
using Gardezo.UtilityCommon;

using Gardezo.AisgLibrary.Aisg20.Scanner;
using Gardezo.AisgLibrary.Aisg11.Scanner;

namespace Mirotix.AISG.Library
{

    /// <summary>
    /// One port that can be opened as a modem: a serial port name or a USB device identifier,
    /// together with its kind. Equality and hashing use only ID, so List.Contains and Remove treat
    /// two ports with the same ID as one port whatever their Type.
    /// </summary>
    public class DevicePort
    {
        public DevicePort(string id, DevicePortType type)
        {
            ID = id;
            Type = type;
        }

        public DevicePortType Type { get; set; }
        public string ID { get; set; }

        public override string ToString()
        {
            return ID.ToString();
        }

        /// <summary>
        /// Two DevicePorts are equal when their IDs match and Type is ignored; for example ("COM3",
        /// Serial) equals ("COM3", USB). Any other object falls back to the reference equality
        /// inherited from object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DevicePort)
            {
                return ID.Equals((obj as DevicePort).ID);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override int GetHashCode()
        {
            // Hashes the ID alone so that it agrees with Equals; a null ID hashes to 0.
            return ID?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// Holds at most one open modem, at most one scanner per protocol version and one connected
    /// node at a time. Every outward signal goes through the events below, which are raised
    /// synchronously from the handler that saw the change.
    /// </summary>
    public class AISGInterface
    {
        #region Types

        public delegate void DevicePortsChangedDelegate(DevicePort device);

        public delegate void DevicePortConnectionDelegate(DevicePort device);

        public delegate void AISGDeviceScanCompleteDelegate(DateTime dt);

        // Node Events =====
        public delegate void NodeDelegate(IBaseNode node);

        public delegate void ModemDelegate(); //callback to inform a value has changed
        public delegate void ModemOverCurrentDelegate(bool overCurrent); //callback to inform a value has changed

        public delegate void ControllerLogDelegate(
            DateTime time,
            LogEventType type,
            AISGProtocolVersion protocol,
            CommunicationDirection direction,
            string eventName,
            string eventDescription,
            byte[] data);

        #endregion

        #region Events
        //Device Port Events
        public event DevicePortsChangedDelegate DevicePortAdded;

        public event DevicePortsChangedDelegate DevicePortRemoved;

        public event DevicePortConnectionDelegate DevicePortConencted;
        public event DevicePortConnectionDelegate DevicePortDisconencted;

        // Node Actions ------
        public event AISGDeviceScanCompleteDelegate AISGDeviceScanStarted;

        public event AISGDeviceScanCompleteDelegate AISGDeviceScanComplete;

        public event NodeDelegate NodeDiscovered;

        public event NodeDelegate NodeConnected;

        public event NodeDelegate NodeConnectTimeout;

        public event NodeDelegate NodeTimeout;

        public event NodeDelegate NodeDisconnected;

        // Crontroller Events ------
        public event ModemDelegate ModemPowerStateChanged;
        public event ModemOverCurrentDelegate ModemOverCurrentStateChanged;

        public event ControllerLogDelegate ControllerLogEvent;
        #endregion

        #region Private Members
        //Modem Class
        private AISGModem m_modem;
        private AISGController m_aisgController;

        //AISG 1.1 Scanner
        private AISG11Scanner m_aisg11Scanner;

        //AISG 2.0 Scanner
        private AISG20Scanner m_aisg20Scanner;

        //Address selection
        private byte m_nextAddress = 1; //based on request and scanning this will increment.

        //Discovered Nodes
        private Dictionary<string, AISG20Node> _aisg20Nodes = new Dictionary<string, AISG20Node>(1);
        /// <summary>
        /// Discovered nodes keyed by UniqueIDString, which Connect(id) looks up. Each dictionary is
        /// cleared only when a scan of its own protocol starts, and a later discovery with the same
        /// ID replaces the entry.
        /// </summary>
        private Dictionary<string, AISG11Node> _aisg11Nodes = new Dictionary<string, AISG11Node>(2);

        //Log File
        private StreamWriter m_logFile;

        private USBDetector m_usbDetector;
        private FTUSBStreamFactory m_usbStreamFactory;

        /// <summary>
        /// Combined port list handed out by DevicePortList. The two string lists below hold raw IDs
        /// per port kind so the discovery handlers can tell which ports are new and which have
        /// gone.
        /// </summary>
        private List<DevicePort> m_deviceList = new List<DevicePort>();

        private List<string> m_ftdiDeviceList = new List<string>();
        private List<string> m_comDeviceList = new List<string>();

        /// <summary>
        /// Set by Open and cleared by Close; ModemType and ID read from it.
        /// </summary>
        private DevicePort m_openedDevice;

        /// <summary>
        /// The node most recently reported as connected. AISGNodeConnected sets it, and
        /// AISGNodeDisconnected and the 2.0 timeout handlers clear it.
        /// </summary>
        private IBaseNode m_connectedNode;

        private State m_state = State.NotConnected;

        #endregion

        /// <summary>
        /// Either discovery source can be left off. With initUSB, the change handler is called once
        /// directly so ports already present are listed before any DevicesChanged event arrives.
        /// </summary>
        public AISGInterface(bool initUSB = true, bool initFTDI = true)
        {
            if (initUSB)
            {
                StartUSBDetector();
                OnUSBDevicesChanged(this, null);
            }

            if (initFTDI)
            {

                // Handlers are attached before StartDiscovery so that devices reported as soon as
                // discovery starts still reach OnFTDIDeviceAdded.
                m_usbStreamFactory = new FTUSBStreamFactory(0x21590007, "usb", -1, 1000);
                m_usbStreamFactory.DeviceDiscovered += OnFTDIDeviceAdded;
                m_usbStreamFactory.DeviceUndiscovered += OnFTDIDeviceRemoved;
                m_usbStreamFactory.StartDiscovery();
            }
        }

        /// <summary>
        /// USBDetector is a Windows Forms window. Made in its own method so that building an
        /// AISGInterface without initUSB never loads Windows Forms.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void StartUSBDetector()
        {
            m_usbDetector = new USBDetector();
            m_usbDetector.DevicesChanged += OnUSBDevicesChanged;
        }

    

        public State Status { get { return m_state; } }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and removals.
        /// </summary>
        public List<DevicePort> DevicePortList { get { return m_deviceList; } }

        /**--- Scanner Configuration ---------------------------------------------------------------*/
        public bool ResetBeforeScan { get; set; }
        public string ScanVendorID { get; set; }

        #region Borrowed From Old Library

        //-----------------------------------------
        //******* Communication methods ***********
        public bool Opened { get { return (m_aisgController != null) ? m_aisgController.Opened : false; } }
        /// <summary>
        /// None when no device is open, otherwise the kind of the port passed to Open.
        /// </summary>
        public DevicePortType ModemType { get { return m_openedDevice == null ? DevicePortType.None : m_openedDevice.Type; } }

        /// <summary>
        /// Empty string while the controller does not report Opened, even if m_openedDevice is
        /// still set.
        /// </summary>
        public string ID { get { return !Opened ? "" : m_openedDevice.ID; } }

        /// <summary>
        /// Open the modem using the provided device information
        /// </summary>
        /// <param name="device">Modem to open when receving RF</param>
        public void Open(DevicePort device, StreamWriter logFile = null)
        {
            // Init AISG modem controller
            m_aisgController = new AISGController();
            // The log handlers are attached before Start so messages raised during startup are
            // forwarded. m_logFile is assigned only after Start, so those early messages reach
            // ControllerLogEvent but are not written to the file.
            m_aisgController.Log.ErrorMessage += LogInformationEvent;
            m_aisgController.Log.ControllerMessage += LogInformationEvent;
            m_aisgController.Log.HDLCFrameReceived += LogHDLCRxCommunicationEvent;
            m_aisgController.Log.HDLCFrameTransmitted += LogHDLCTxCommunicationEvent;
            m_aisgController.Log.AISGFrameReceived += LogAISGRxCommunicationEvent;
            m_aisgController.Log.AISGFrameTransmitted += LogAISGTxCommunicationEvent;

            m_aisgController.Log.RAWFrameReceived += LogRawRxCommunicationEvent;

            // A serial port is opened by name at 9600 baud. Every other Type, None included, takes
            // the USB branch and uses ID as the IBA modem identifier, whose power and over-current
            // events are forwarded through this class.
            if (device.Type == DevicePortType.Serial)
            {
                m_modem = new Gardezo.AisgModem.SerialModem(device.ID, 9600);
                m_aisgController.Start(m_modem);
            }
            else //DevicePortType.USB
            {
                m_modem = new Gardezo.AisgModem.IBAModem(device.ID);
                (m_modem as IBAModem).OverCurrentStateChanged += OnIBAModemOverCurrentStateChanged;
                (m_modem as IBAModem).PowerStateChanged += OnIBAModemPowerStateChanged;
                m_aisgController.Start(m_modem);
            }

            m_openedDevice = device;

            m_logFile = logFile;

            // Raised after the fields are set, so handlers already see Opened, ModemType and ID
            // for the new device.
            if (DevicePortConencted != null)
            {
                DevicePortConencted(m_openedDevice);
            }
        }

        /// <summary>
        /// Close the serial port
        /// </summary>
        public void Close()
        {
            //Make sure to disconnected all the connected device
            foreach (AISG11Node anode in _aisg11Nodes.Values)
            {
                // Each connected node gets the disconnect handler before Disconnect is called, so
                // its disconnection goes through AISGNodeDisconnected and raises NodeDisconnected.
                if (anode.IsConnected)
                {
                    anode.Disconnected += OnNodeDisconnectedAISG11;
                    anode.Disconnect();
                }
            }
            foreach (AISG20Node anode in _aisg20Nodes.Values)
            {
                if (anode.IsConnected)
                {
                    anode.Disconnected += OnNodeDisconnectedAISG20;
                    anode.Disconnect();
                }
            }

            // The IBA modem handlers are detached so later power or over-current changes from the
            // released modem no longer raise events here.
            if (m_modem != null)
            {
                if (m_modem is IBAModem)
                {
                    (m_modem as IBAModem).OverCurrentStateChanged -= OnIBAModemOverCurrentStateChanged;
                    (m_modem as IBAModem).PowerStateChanged -= OnIBAModemPowerStateChanged;
                }
            }

            // turn off power to port
            ModemChannelPower = ModemPowerChannel.Off;
            // The power-off just above has to run while m_modem is still set, because the
            // ModemChannelPower setter does nothing once m_modem is null; it also reports a
            // connected node as disconnected. StopScan then removes any scanner from the
            // controller before the controller is stopped.
            this.StopScan(DateTime.Now);


            //Stop the device and discard all pending message.
            m_aisgController.Stop();

            // Once m_aisgController is null, Opened reads false and ID reads empty.
            m_openedDevice = null;
            m_modem = null;
            m_aisgController = null;

            //close the log file
            if (m_logFile != null)
            {
                m_logFile.Close();
                m_logFile = null;
            }

            // Subscribers receive null rather than the closed port, since m_openedDevice has
            // already been cleared.
            if (DevicePortDisconencted != null)
            {
                DevicePortDisconencted(null);
            }
        }

        /// <summary>
        /// Maps the IBA modem's two DC flags to one channel. RF wins if both flags are set, and
        /// with no modem or a serial modem the channel reads Off.
        /// </summary>
        public ModemPowerChannel ModemChannelPower
        {
            get
            {
                var v = m_modem as IBAModem;
                if (v == null)
                {
                    return ModemPowerChannel.Off;
                }

                if (v.DCActive_RF)
                {
                    return ModemPowerChannel.RF;
                }

                return v.DCActive_RS485 ? ModemPowerChannel.RS485 : ModemPowerChannel.Off;
            }

            set
            {
                var v = m_modem as IBAModem;
                if (v == null)
                {
                    return;
                }

                // The current channel is worked out the same way as in the getter. Setting the
                // channel that is already active returns here, so power is not dropped and no
                // disconnect is reported.
                var m = v.DCActive_RF ? ModemPowerChannel.RF : v.DCActive_RS485 ? ModemPowerChannel.RS485 : ModemPowerChannel.Off;
                if (m == value)
                {
                    return;
                }

                //first turn everything off
                v.DCActive_RF = false;
                v.DCActive_RS485 = false;

                //tell event conusmers to disconnect connected nodes
                if (m_connectedNode != null)
                {
                    // Cutting DC power ends the link to the node, so NodeDisconnected is raised
                    // and m_connectedNode is cleared before the new channel is powered.
                    AISGNodeDisconnected(m_connectedNode);
                }

                // Example: with RS485 active, setting RF clears both flags, reports the connected
                // node as disconnected, then sets RF. Setting Off matches no case and leaves both
                // flags off.
                switch (value)
                {
                    case ModemPowerChannel.RF:
                        v.DCActive_RF = true;
                        break;

                    case ModemPowerChannel.RS485:
                        v.DCActive_RS485 = true;
                        break;
                }
            }
        }

        public bool ModemOverCurrentState
        {
            // False with no modem or a serial modem; only an IBA modem reports over-current.
            get { return (m_modem != null) && (m_modem is IBAModem) && (m_modem as IBAModem).OverCurrent; }
        }

        private void OnIBAModemOverCurrentStateChanged(object sender, EventArgs e)
        {
            if (ModemOverCurrentStateChanged != null)
            {
                // Reads OverCurrent when the event fires and passes that value on, so subscribers
                // need not query ModemOverCurrentState.
                ModemOverCurrentStateChanged((m_modem as IBAModem).OverCurrent);
            }
        }

        private void OnIBAModemPowerStateChanged(object sender, EventArgs e)
        {
            if (ModemPowerStateChanged != null)
            {
                ModemPowerStateChanged();
            }
        }

        #endregion

        /// <summary>
        /// start a connection to a node identified by its unique id
        /// </summary>
        /// <param name="id">TMA / RET idnetified by the Unique Node Serial Number</param>
        public bool Connect(string id)
        {
            //aisg 1.1 node
            if (string.IsNullOrEmpty(id) == false && _aisg11Nodes.ContainsKey(id))
            {
                // The 1.1 dictionary is checked first, so an ID present in both opens the 1.1
                // node. A true result only means Connect was issued: the outcome arrives later
                // through NodeConnected or, for 2.0 nodes, NodeConnectTimeout. A null or empty id
                // returns false.
                _aisg11Nodes[id].Connect();
                return true;
            }

            //aisg 2.0 node
            if (string.IsNullOrEmpty(id) == false && _aisg20Nodes.ContainsKey(id))
            {
                _aisg20Nodes[id].Connect();
                return true;
            }

            //unknown device
            return false;
        }

        /// <summary>
        /// Start scan on the version 1.1 or 2.0 network
        /// </summary>
        public void StartScan(bool aisg11 = false)
        {
            if (aisg11)
            {
                // Does nothing while a 1.1 scan is already running, or when no modem is open. The
                // scanner field is set back to null when its scan completes, in StopScan and Close.
                if (m_aisg11Scanner == null && m_aisgController != null)
                {
                    //Clear the previous list of node values
                    _aisg11Nodes.Clear();

                    //Start build a new network
                    if (AISGDeviceScanStarted != null)
                    {
                        AISGDeviceScanStarted(DateTime.Now);
                    }

                    // AISGDeviceScanStarted has already fired before the scanner exists. The
                    // scanner joins the controller as a communication consumer, and its callbacks
                    // lead to OnNodeDiscoveredAISG11 and OnScanCompleteAISG11.
                    m_aisg11Scanner = new AISG11Scanner(3, m_aisgController.Log);
                    m_aisg11Scanner.ScanComplete += OnScanCompleteAISG11;
                    m_aisg11Scanner.NodeDiscovered += OnNodeDiscoveredAISG11;
                    m_aisgController.AddCommunicationConsumer(m_aisg11Scanner);
                }
            }
            else
            {
                // Same guard as for 1.1: a 2.0 scan starts only when none is running and a modem
                // is open.
                if (m_aisg20Scanner == null && m_aisgController != null)
                {
                    //Clear the previous list of node values
                    _aisg20Nodes.Clear();

                    //Start build a new network
                    if (AISGDeviceScanStarted != null)
                    {
                        AISGDeviceScanStarted(DateTime.Now);
                    }

                    // ResetBeforeScan and ScanVendorID are read only here, so changing them during
                    // a scan takes effect from the next scan. A null, empty or whitespace vendor
                    // ID passes null; anything else passes its ASCII bytes.
                    m_aisg20Scanner = new AISG20Scanner(3, m_aisgController.Log,
                        ResetBeforeScan,
                        string.IsNullOrWhiteSpace(ScanVendorID) ? null : Encoding.ASCII.GetBytes(ScanVendorID));
                    m_aisg20Scanner.ScanComplete += OnScanCompleteAISG20;
                    m_aisg20Scanner.NodeDiscovered += OnNodeDiscoveredAISG20;
                    m_aisgController.AddCommunicationConsumer(m_aisg20Scanner);
                }
            }
        }
        /// <summary>
        /// Reflects only the 2.0 scanner; a running 1.1 scan leaves this false.
        /// </summary>
        public bool Scanning { get { return m_aisg20Scanner != null; } }

        public IBaseNode ConnectedNode { get { return m_connectedNode; } }

        /// <summary>
        /// AISGDeviceScanComplete fires once for each scanner that was running: twice if both were
        /// running, not at all if neither was.
        /// </summary>
        public void StopScan(DateTime dt)
        {
            StopAisg11Scan(dt);
            StopAisg20Scan(dt);
        }

        private void StopAisg11Scan(DateTime dt)
        {
            // Handlers are detached and the scanner is removed from the controller before the
            // field is cleared, so no further callbacks from it arrive here and StartScan can
            // create a new one. The completion event is raised only when a scanner was actually
            // stopped.
            if (m_aisg11Scanner != null)
            {
                m_aisg11Scanner.ScanComplete -= OnScanCompleteAISG11;
                m_aisg11Scanner.NodeDiscovered -= OnNodeDiscoveredAISG11;
                if (m_aisgController != null)
                {
                    m_aisgController.RemoveCommunicationConsumer(m_aisg11Scanner);
                }
                m_aisg11Scanner = null;

                if (AISGDeviceScanComplete != null)
                {
                    AISGDeviceScanComplete(dt);
                }
            }
        }

        private void StopAisg20Scan(DateTime dt)
        {
            if (m_aisg20Scanner != null)
            {
                m_aisg20Scanner.ScanComplete -= OnScanCompleteAISG20;
                m_aisg20Scanner.NodeDiscovered -= OnNodeDiscoveredAISG20;
                if (m_aisgController != null)
                {
                    m_aisgController.RemoveCommunicationConsumer(m_aisg20Scanner);
                }
                m_aisg20Scanner = null;

                if (AISGDeviceScanComplete != null)
                {
                    AISGDeviceScanComplete(dt);
                }
            }
        }

        #region AISG 1.1 Methods

        /// <summary>
        /// A finished scan takes the same teardown path as a manual stop, so AISGDeviceScanComplete
        /// fires for it as well.
        /// </summary>
        private void OnScanCompleteAISG11(DateTime scanCompleted)
        {
            LogEvent(scanCompleted, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown, "Scan Complete", "AISG 1.1 Device Scan complete.", null);
            //finished with 1.1 scanner
            StopAisg11Scan(scanCompleted);
        }

        /// <summary>
        /// The address argument from the scanner is not used; each node takes m_nextAddress, which
        /// starts at 1 and is never reset. Example: a scan finding a TMA and a RET gives addresses
        /// 1 and 2, and a rescan finding both again gives 3 and 4, with the byte wrapping from 255
        /// to 0. Device types other than TMA and RET produce no node and no log entry.
        /// </summary>
        private void OnNodeDiscoveredAISG11(
            DateTime deviceDiscovered,
            byte[] uniqueIdentifier,
            byte address,
            AISGDeviceType type)
        {
            if (type == AISGDeviceType.TowerMountedAmplifier)
            {
                AISG11TMA device = new AISG11TMA(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);

                //store the node
                _aisg11Nodes[device.UniqueIDString] = device;
                LogEvent(
                    deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown,
                    "Discovered Node",
                    string.Format("Adr: {0}, ID: {1}, Type: {2}",
                        device.Address,
                        AISGUtil.UniqueIdentifierToString(uniqueIdentifier),
                        type.ToString()),
                    uniqueIdentifier);


                //device discovered events
                device.Connected += OnTMANodeConnectedAISG11;
                // The Connected handler depends on the node type, while Disconnected is shared.
                // Adding the node as a communication consumer lets it exchange frames through the
                // controller.
                device.Disconnected += OnNodeDisconnectedAISG11;

                //give the network access to this device
                m_aisgController.AddCommunicationConsumer(device);
            }
            else if (type == AISGDeviceType.RemoteElecticalTiltUnit)
            {
                AISG11RET device = new AISG11RET(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);

                //store the node
                _aisg11Nodes[device.UniqueIDString] = device;
                LogEvent(
                    deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG11, CommunicationDirection.Unknown,
                    "Discovered Node",
                    string.Format("Adr: {0}, ID: {1}, Type: {2}",
                        device.Address,
                        AISGUtil.UniqueIdentifierToString(uniqueIdentifier),
                        type.ToString()),
                    uniqueIdentifier);


                //device discovered events
                device.Connected += OnRETNodeConnectedAISG11;
                device.Disconnected += OnNodeDisconnectedAISG11;

                //give the network access to this device
                m_aisgController.AddCommunicationConsumer(device);
            }
        }

        private void OnTMANodeConnectedAISG11(
            object sender,
            EventArgs e)
        {
            AISGNodeConnected(sender as AISG11TMA);
        }

        private void OnRETNodeConnectedAISG11(
            object sender,
            EventArgs e)
        {
            AISGNodeConnected(sender as AISG11RET);
        }

        private void OnNodeDisconnectedAISG11(
            object sender,
            EventArgs e)
        {
            AISGNodeDisconnected(sender as AISG11Node);
        }

        #endregion

        #region AISG 2.0 Methods

        private void OnScanCompleteAISG20(DateTime scanCompleted)
        {
            LogEvent(scanCompleted, LogEventType.Info, AISGProtocolVersion.AISG20, CommunicationDirection.Unknown, "Scan Complete", "AISG 2.0 Device Scan complete.", null);
            //finished with 2.0 scanner
            StopAisg20Scan(scanCompleted);
        }


        /// <summary>
        /// Creates a node for each discovered 2.0 device using the same address counter as 1.1, so
        /// a 2.0 scan after a 1.1 scan continues the numbering. TMA, RET and multi-antenna RET
        /// nodes are stored in _aisg20Nodes; any other type gets a plain AISG20Node that is not
        /// stored. NodeDiscovered fires before any node handlers are attached and before the node
        /// is connected.
        /// </summary>
        private void OnNodeDiscoveredAISG20(
            DateTime deviceDiscovered,
            byte[] uniqueIdentifier,
            AISGDeviceType type,
            byte[] vendorCode)
        {
            AISG20Node NewNode;

            if (type == AISGDeviceType.TowerMountedAmplifier)
            {
                AISG20TMA device = new AISG20TMA(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);

                //store the node
                _aisg20Nodes[device.UniqueIDString] = device;
                NewNode = device;
            }
            else if (type == AISGDeviceType.RemoteElecticalTiltUnit)
            {
                AISG20RET device = new AISG20RET(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);

                //store the node
                _aisg20Nodes[device.UniqueIDString] = device;
                NewNode = device;

            }

            //MA_RET type devices
            else if (type == AISGDeviceType.MultiAntennaRemoteElecticalTiltUnit)
            {
                AISG20RET_MA device = new AISG20RET_MA(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);

                //store the node
                _aisg20Nodes[device.UniqueIDString] = device;
                NewNode = device;
            }
            else
            {
                // Unrecognised 2.0 device types still get a node so they are reported, logged and
                // connected once below.
                var device = new AISG20Node(
                    m_aisgController.Log,
                    uniqueIdentifier,
                    m_nextAddress++);
                NewNode = device;
            }

            if (NodeDiscovered != null)
            {
                NodeDiscovered(NewNode);
            }


            LogEvent(
                deviceDiscovered, LogEventType.Info, AISGProtocolVersion.AISG20, CommunicationDirection.Unknown,
                "Discovered Node",
                string.Format("VendorCode: {0}, ID: {1}, Type: {2}",
                        AISGUtil.UniqueIdentifierToString(vendorCode),
                        AISGUtil.UniqueIdentifierToString(uniqueIdentifier),
                        type.ToString()),
                uniqueIdentifier);


            //device discovered events
            NewNode.Connected += OnScanConnectedAISG20;
            // Scan-time handlers come first. When Connect succeeds, OnScanConnectedAISG20
            // disconnects at once, and the resulting Disconnected makes OnScanDisconnectedAISG20
            // switch to the type-specific handlers, so this first connection never reaches
            // NodeConnected. The ConnectTimeout and Timeout handlers stay attached for the node's
            // life.
            NewNode.Disconnected += OnScanDisconnectedAISG20;
            NewNode.ConnectTimeout += OnNodeConnectTimeoutAISG20;
            NewNode.Timeout += OnNodeTimeoutAISG20;

            //give the network access to this device
            m_aisgController.AddCommunicationConsumer(NewNode);

            //A temporary connect command to establish a failed node
            NewNode.Connect();
        }

        /// <summary>
        /// Part of the scan-time round trip: a node that connects during the scan is disconnected
        /// straight away.
        /// </summary>
        private void OnScanConnectedAISG20(object sender, EventArgs e)
        {
            AISG20Node anode = sender as AISG20Node;
            Console.WriteLine("[AISGInterface] OnScanConnectedAISG20 {0}", anode.UniqueIDString);

            //disconnect from the node
            anode.Disconnect();
        }

        /// <summary>
        /// After the scan-time disconnect, the temporary handlers are swapped for the type-specific
        /// ones. A plain AISG20Node matches no branch and gets no connect or disconnect handlers
        /// afterwards. A node that never connected during the scan keeps the temporary handlers, so
        /// its next successful connect is again followed by an immediate disconnect.
        /// </summary>
        private void OnScanDisconnectedAISG20(object sender, EventArgs e)
        {
            AISG20Node anode = sender as AISG20Node;
            Console.WriteLine("[AISGInterface] OnScanDisconnectedAISG20 {0}", anode.UniqueIDString);

            //remove the temp connect event handlers
            anode.Connected -= OnScanConnectedAISG20;
            anode.Disconnected -= OnScanDisconnectedAISG20;

            //hook the real node event handlers
            Console.WriteLine("{0} = {1}", anode.UniqueIDString, anode.Address);
            if (anode is AISG20TMA)
            {
                anode.Connected += OnTMANodeConnectedAISG20;
                anode.Disconnected += OnNodeDisconnectedAISG20;
            }
            else if (anode is AISG20RET)
            {
                anode.Connected += OnRETNodeConnectedAISG20;
                anode.Disconnected += OnNodeDisconnectedAISG20;
            }
            else if (anode is AISG20RET_MA)
            {
                anode.Connected += OnRET_MANodeConnectedAISG20;
                anode.Disconnected += OnNodeDisconnectedAISG20;
            }
        }

        /// <summary>
        /// Subscribers are told first, then the connected-node slot is cleared whichever node timed
        /// out.
        /// </summary>
        private void OnNodeConnectTimeoutAISG20(object sender, EventArgs e)
        {
            AISG20Node anode = sender as AISG20Node;
            Console.WriteLine("[AISGInterface] OnNodeConnectTimeoutAISG20");

            //signal
            if (NodeConnectTimeout != null)
            {
                NodeConnectTimeout(anode);
            }

            m_connectedNode = null;
        }


        /// <summary>
        /// Same pattern for a timeout on an established link: raise NodeTimeout, then clear
        /// m_connectedNode.
        /// </summary>
        private void OnNodeTimeoutAISG20(object sender, EventArgs e)
        {
            AISG20Node anode = sender as AISG20Node;
            Console.WriteLine("[AISGInterface] OnNodeConnectTimeoutAISG20");

            //signal
            if (NodeTimeout != null)
            {
                NodeTimeout(anode);
            }

            m_connectedNode = null;
        }

        private void OnTMANodeConnectedAISG20(object sender, EventArgs e)
        {
            AISG20TMA anode = sender as AISG20TMA;
            Console.WriteLine("[AISGInterface] OnTMANodeConnectedAISG20 {0}", anode.UniqueIDString);
            AISGNodeConnected(anode);
        }

        private void OnRETNodeConnectedAISG20(object sender, EventArgs e)
        {
            AISG20RET anode = sender as AISG20RET;
            Console.WriteLine("[AISGInterface] OnRETNodeConnectedAISG20 {0}", anode.UniqueIDString);
            AISGNodeConnected(anode);
        }

        private void OnRET_MANodeConnectedAISG20(object sender, EventArgs e)
        {
            AISG20RET_MA anode = sender as AISG20RET_MA;
            Console.WriteLine("[AISGInterface] OnRET_MANodeConnectedAISG20 {0}", anode.UniqueIDString);
            AISGNodeConnected(anode);
        }

        private void OnNodeDisconnectedAISG20(
            object sender,
            EventArgs e)
        {
            AISGNodeDisconnected(sender as AISG20Node);
        }


        #endregion

        #region AISG Event Handling

        /// <summary>
        /// One slot only. A later connection replaces the stored node without any disconnect event
        /// for the previous one.
        /// </summary>
        private void AISGNodeConnected(IBaseNode node)
        {
            Console.WriteLine("[AISGInterface] AISGNodeConnected {0}", node.UniqueIDString);
            this.m_connectedNode = node;

            if (NodeConnected != null)
            {
                NodeConnected(node);
            }

        }

        /// <summary>
        /// Clears the slot even if the node passed in is not the one stored there.
        /// </summary>
        private void AISGNodeDisconnected(IBaseNode node)
        {
            Console.WriteLine("[AISGInterface] AISGNodeDisconnected {0}", node.UniqueIDString);
            this.m_connectedNode = null;

            if (NodeDisconnected != null)
            {
                NodeDisconnected(node);
            }
        }

        #endregion

        #region Log Event Handlers

        /// <summary>
        /// Every log message passes through here: subscribers get it first, then it becomes one
        /// tab-separated line in the log file if one was given to Open.
        /// </summary>
        private void LogEvent(
            DateTime time,
            LogEventType type,
            AISGProtocolVersion protocol,
            CommunicationDirection direction,
            string eventName,
            string eventDescription,
            byte[] data)
        {
            //send the event out
            if (ControllerLogEvent != null)
            {
                ControllerLogEvent(time, type, protocol, direction, eventName, eventDescription, data);
            }

            // Unknown leaves dir null, and string.Join writes null as an empty string, so the
            // columns stay aligned. Example: an AISG20 transmit event named Frame writes the time,
            // "AISG20", "TX", "Frame", the description and the hex data, separated by tabs.
            string dir = null;
            switch (direction)
            {
                case CommunicationDirection.Unknown:
                    dir = null;
                    break;

                case CommunicationDirection.Transmit:
                    dir = "TX";
                    break;

                case CommunicationDirection.Receive:
                    dir = "RX";
                    break;

            }

            string[] arr = new string[] {
                time.ToString("HH:mm:ss.fff"),
                protocol == AISGProtocolVersion.NotDefined ? "" : protocol.ToString(),
                dir,
                eventName,
                eventDescription,
                AISGUtil.FormatDataAsHex(data)
            };

            //write the event to the log file
            if (m_logFile != null)
            {
                m_logFile.WriteLine(string.Join("\t", arr));
                // Flushed after each line so the file is up to date even if Close is never
                // reached.
                m_logFile.Flush();
            }
        }

        private void LogInformationEvent(
            DateTime occured,
            string title,
            string description,
            byte[] data)
        {
            // Controller messages carry no protocol or direction, so they are logged as Info with
            // NotDefined and the protocol column comes out empty.
            LogEvent(occured, LogEventType.Info, AISGProtocolVersion.NotDefined,
                CommunicationDirection.Unknown,
                title, description, data);
        }

        private void LogHDLCRxCommunicationEvent(
            DateTime occured,
            AISGProtocolVersion protocol,
            string title,
            string description,
            byte[] data)
        {
            // Each frame handler only fixes the log type and direction: HDLC and AISG frames are
            // logged as Rx or Tx, and raw frames only as received.
            LogEvent(occured, LogEventType.HDLCRx, protocol, CommunicationDirection.Receive, title, description, data);
        }

        private void LogHDLCTxCommunicationEvent(
            DateTime occured,
            AISGProtocolVersion protocol,
            string title,
            string description,
            byte[] data)
        {
            LogEvent(occured, LogEventType.HDLCTx, protocol, CommunicationDirection.Transmit, title, description, data);
        }

        private void LogAISGRxCommunicationEvent(
            DateTime occured,
            AISGProtocolVersion protocol,
            string title,
            string description,
            byte[] data)
        {
            LogEvent(occured, LogEventType.AISGRx, protocol, CommunicationDirection.Receive, title, description, data);
        }

        private void LogAISGTxCommunicationEvent(
            DateTime occured,
            AISGProtocolVersion protocol,
            string title,
            string description,
            byte[] data)
        {
            LogEvent(occured, LogEventType.AISGTx, protocol, CommunicationDirection.Transmit, title, description, data);
        }

        private void LogRawRxCommunicationEvent(
            DateTime occured,
            AISGProtocolVersion protocol,
            string title,
            string description,
            byte[] data)
        {
            LogEvent(occured, LogEventType.RawRx, protocol, CommunicationDirection.Receive, title, description, data);
        }

        #endregion

        #region USB Communication

        /// <summary>
        /// Skips IDs that are already catalogued, so a repeated discovery report does not add a
        /// second entry.
        /// </summary>
        private void OnFTDIDeviceAdded(object sender, string identifier, ConnectionType type, string connectionString)
        {
            if (!m_ftdiDeviceList.Contains(identifier))
            {
                AddDevice(new DevicePort(identifier, DevicePortType.USB));
            }
        }

        private void OnFTDIDeviceRemoved(object sender, string identifier, ConnectionType type, string connectionString)
        {
            // Only catalogued IDs are removed. A new DevicePort is built for the removal, and it
            // matches the listed one through the ID-based Equals.
            if (m_ftdiDeviceList.Contains(identifier))
            {
                RemoveDevice(new DevicePort(identifier, DevicePortType.USB));
            }

        }

        /// <summary>
        /// Compares the current port names with the catalogue. Example: catalogue COM1, COM3 and
        /// current ports COM3, COM4 means COM4 is added and COM1 removed.
        /// </summary>
        private void OnUSBDevicesChanged(object sender, EventArgs e)
        {
            //reset the com port list
            List<string> currentSerialPorts = GetUpdatedSerialPorts();
            List<string> ports2Remove = new List<string>();

            //add new devices
            foreach (string port in currentSerialPorts)
            {
                if (!m_comDeviceList.Contains(port))
                {
                    // adding device
                    AddDevice(new DevicePort(port, DevicePortType.Serial));
                }
            }

            //remove old devices
            foreach (string port in m_comDeviceList)
            {
                if (!currentSerialPorts.Contains(port))
                {
                    // Removals are collected first because RemoveDevice edits m_comDeviceList, and
                    // changing a List while a foreach walks it throws InvalidOperationException.
                    ports2Remove.Add(port);
                }
            }

            if (ports2Remove.Count > 0)
            {
                //removing device
                foreach (string port in ports2Remove)
                {
                    RemoveDevice(new DevicePort(port, DevicePortType.Serial));
                }
            }
        }

        /// <summary>
        /// The per-kind list always gets the ID. The shared list checks for duplicates by ID only,
        /// so a USB device and a serial port with the same ID appear once, and only the first one
        /// raises DevicePortAdded.
        /// </summary>
        private void AddDevice(DevicePort device)
        {
            //cataloge the device
            switch (device.Type)
            {
                case DevicePortType.Serial:
                    m_comDeviceList.Add(device.ID);
                    break;

                case DevicePortType.USB:
                    m_ftdiDeviceList.Add(device.ID);
                    break;
            }

            //for the UI - inc redundancy check
            if (!m_deviceList.Contains(device))
            {
                m_deviceList.Add(device);

                if (DevicePortAdded != null)
                {
                    DevicePortAdded(device);
                }
            }
        }

        /// <summary>
        /// Mirrors AddDevice. Because the match is by ID, removing either kind of port removes the
        /// shared entry even if it was added as the other kind.
        /// </summary>
        private void RemoveDevice(DevicePort device)
        {
            //cataloge the device
            switch (device.Type)
            {
                case DevicePortType.Serial:
                    m_comDeviceList.Remove(device.ID);
                    break;

                case DevicePortType.USB:
                    m_ftdiDeviceList.Remove(device.ID);
                    break;
            }

            //for the UI - inc redundancy check
            if (m_deviceList.Contains(device))
            {
                m_deviceList.Remove(device);

                if (DevicePortRemoved != null)
                {
                    DevicePortRemoved(device);
                }
            }
        }

        private List<string> GetUpdatedSerialPorts()
        {
            //get com port names
            List<string> arrPorts = new List<string>(SerialPort.GetPortNames());
            // Sorted with the default string comparer, so new ports are added in name order; for
            // example "COM10" comes before "COM3".
            arrPorts.Sort();
            return arrPorts;
        }

        #endregion

    }
}
