/*
 * Drives one instrument. The constructor builds the configuration and calibration, one Transmitter
 * per TransmitterID, a Receiver, a Sweeper and, when an RTF configuration is given, a Ranger, and
 * all of them share this object. Open powers the transceiver through an optional serial power
 * port, starts the MessageQueue and opens a PollingClient, and Close undoes these steps. Queue
 * messages reach two handlers: OnL0CoreMessage keeps the latest IqaInfo and any Iqa firmware fault
 * in m_info and m_exception, which the status getters read or throw, and OnApplicationMessage
 * passes each message type to its public event. Port and RTF power settings go to the interface
 * board over FTDI USB.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using Gardezo.FtdiSharp;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.IqaCore.ProtoMan.Iqa;
using Gardezo.IqaCore.Sweeping;
using Gardezo.RtfCore;
using NLog;

#pragma warning disable CA1031 // Do not catch general exception types

namespace Gardezo.IqaCore
{
    public class Iqa
    {
        public delegate void OpenedEventHandler(Iqa iqa);
        public delegate void ClosedEventHandler(Iqa iqa, ClosedInfo info);

        public delegate void InfoEventHandler(Iqa iqa, IqaInfo info);
        public delegate void MeasurementCompleteEventHandler(Iqa iqa, MeasurementInfo info);
        public delegate void ExceptionEventHandler(Iqa iqa, Exception exception);
        public delegate void CommandInfoEventHandler(Iqa iqa, CommandInfo info);

        /// <summary>
        /// The shorter constructors pass no FTDI monitor, no log file and LogLevel.Info.
        /// </summary>
        public Iqa(string configuration, string calibration, string rtfConfiguration): this(configuration, calibration, rtfConfiguration, null, null)
        {
            
        }

        public Iqa(string configuration, string calibration, string rtfConfiguration, FTDIMonitor? ftdiMonitor) : this(configuration, calibration, rtfConfiguration, ftdiMonitor, null)
        {

        }

        public Iqa(string configuration, string calibration, string rtfConfiguration, FTDIMonitor? ftdiMonitor, string? logFile) : this(configuration, calibration, rtfConfiguration, ftdiMonitor, logFile, LogLevel.Info)
        {

        }

        /// <summary>
        /// If logFile is null or empty, or the file logger cannot be created, Logger keeps the
        /// default LevelledLogger from its field initializer. Logger is chosen first so that the
        /// creation message below goes to it.
        /// </summary>
        public Iqa(string configuration, string calibration, string rtfConfiguration, FTDIMonitor? ftdiMonitor, string? logFile,LogLevel logLevel)
        {
            if (!string.IsNullOrEmpty(logFile))
            {
                try
                {
                    Logger = new LevelledLogger(logFile, logFile, logLevel, true);
                }
                catch
                {
                    Logger = new LevelledLogger();
                }
            }

            Logger.LogInfo($"[IQA] Creating IQA: Config - {configuration}, Cal - {calibration}, RTFConfig - {rtfConfiguration}");

            // Configuration must be set before Calibration because the Calibration is built from
            // it. Empty strings give default-constructed objects.
            Configuration = !string.IsNullOrEmpty(configuration) ? new Configuration(configuration) : new Configuration();
            Calibration = !string.IsNullOrEmpty(calibration) ? new Calibration(calibration, Configuration) : new Calibration(null, Configuration);

            // Until the first IqaInfo arrives, every status getter that checks m_exception throws
            // this ConnectionException.
            m_info = null;
            m_exception = new Platform.ConnectionException("[IQA] Connection closed");

            // Both handlers are attached here, before Open starts the queue.
            m_messageQueue = new MessageQueue(this);
            m_messageQueue.L0CoreMessage += OnL0CoreMessage;
            m_messageQueue.ApplicationMessage += OnApplicationMessage;

            m_client = null;
            m_rxPort = FrontPort.Port1;
            m_txPort = FrontPort.Port1;

            var transmitters = new Dictionary<TransmitterID, Transmitter>();
            // Each TransmitterID enum value gets one Transmitter, so m_transmitters has an entry
            // for every id.
            foreach(TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
            {
                transmitters.Add(id, new Transmitter(this, id));
            }
            m_transmitters = new ReadOnlyDictionary<TransmitterID, Transmitter>(transmitters);

            m_receiver = new Receiver(this);

            // A Ranger exists only with an RTF configuration. The Sweeper receives the RTF, or
            // null when there is none.
            RTF? rtf = null;
            if (!string.IsNullOrEmpty(rtfConfiguration))
            {
                rtf = new RTF(rtfConfiguration, Logger, ftdiMonitor);
                m_ranger = new Ranger(this, rtf);
            }
            m_sweeper = new Sweeper(this, rtf);

            // m_client is still null here, so OnClosed is only stored in m_closed. Open attaches
            // it to each PollingClient it creates.
            Closed += OnClosed;
        }

        /// <summary>
        /// Reads "Unknown" until Open returns the version reported by the client.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                return m_firmwareVersion;
            }
        }

        /// <summary>
        /// Reads false while no client exists, and writes are ignored then.
        /// </summary>
        public bool EnableFastRxPoll
        {
            get
            {
                return (m_client != null) && m_client.FastRxPollEnable;
            }
            set
            {
                if (m_client != null)
                {
                    m_client.FastRxPollEnable = value;
                }
            }
        }

        /// <summary>
        /// Reads an empty string while no client exists, and writes are dropped then.
        /// </summary>
        public string PartNumber
        {
            get
            {
                if(m_client == null)
                {
                    return "";
                }

                return m_client.GetPartNumber();
            }
            set
            {
                if(m_client != null)
                {
                    m_client.SetPartNumber(value);
                }
            }
        }

        public Configuration Configuration
        {
            get
            {
                return m_configuration!;
            }
            // During construction the first assignment runs before m_calibration is set, so the
            // Calibration getter returns null and the check skips it. On later assignments the
            // check keeps the Calibration pointed at the current Configuration.
            set
            {
                m_configuration = value ?? throw new ArgumentNullException(nameof(value), "[IQA] Configuration can not be null");

                if(Calibration != null)
                {
                    Calibration.Configuration = Configuration;
                }
            }
        }

        public Calibration Calibration
        {
            get
            {
                return m_calibration!;
            }
            set
            {
                m_calibration = value ?? throw new ArgumentNullException(nameof(value), "[IQA] Calibration can not be null");
            }
        }

        /// <summary>
        /// Setting TxPort or RxPort only stores the value. SetPorts or RtfPowerEnabled is what
        /// writes it to the board.
        /// </summary>
        public FrontPort TxPort
        {
            get
            {
                return m_txPort;
            }
            set
            {
                m_txPort = value;
            }
        }

        public FrontPort RxPort
        {
            get
            {
                return m_rxPort;
            }
            set
            {
                m_rxPort = value;
            }
        }

        public bool RtfPowerEnabled
        {
            get
            {
                return m_rtfPowerEnabled;
            }
            // Writes to the board at once. While the instrument is not open,
            // SetInterfaceBoardSwitches returns false and the stored value is applied only by a
            // later successful call.
            set
            {
                m_rtfPowerEnabled = value;
                SetInterfaceBoardSwitches();
            }
        }

        /// <summary>
        /// Returns false without touching hardware when there is no open client or the client has
        /// no USB serial number. Otherwise it builds a switch byte and writes it in CBUS bit-bang
        /// mode, trying up to three times with a 100 ms pause after each FTDIException. After the
        /// third failure it throws FTDIException with the last message. Exceptions of other types,
        /// such as the port checks below, leave the method at once.
        /// </summary>
        public bool SetInterfaceBoardSwitches()
        {
            if(Client == null || !Client.IsOpen() || string.IsNullOrEmpty(Client.UsbSerialNumber))
            {
                return false;
            }

            int tryCount = 0;
            bool success = false;
            var exceptionMessage = "";
            while((!success) && (tryCount < 3))
            {
                try
                {
                    // m_usbLock makes callers on different threads take turns opening and writing
                    // the FTDI device.
                    lock(m_usbLock)
                    {
                        var ftusb = FTUSB.CreateBySerialNumber(Client.UsbSerialNumber);

                        // The upper four bits are always set, and the lower bits come from the
                        // port and power settings.
                        byte switchBits = 0xf0;
                        // On a version 1 board, the Tx port, the Rx port and RTF power each set
                        // their own bit. For example, Tx Port2, Rx Port1 with RTF power on gives
                        // 0xf0 | 0x01 | 0x08 = 0xf9.
                        if (Configuration.IbaInterfaceboardVersion == 1)
                        {
                            if(TxPort == FrontPort.Port2)
                            {
                                switchBits |= 0x01;
                            }

                            if(RxPort == FrontPort.Port2)
                            {
                                switchBits |= 0x02;
                            }

                            if(RtfPowerEnabled)
                            {
                                switchBits |= 0x08;
                            }
                        }
                        else
                        {
                            // Any other board version is handled as the four-port board. There a
                            // single port choice drives both directions and also picks the
                            // receiver band: Port1 and Port2 use low band, Port3 and Port4 use
                            // high band.
                            if(TxPort != RxPort)
                            {
                                throw new InvalidOperationException($"[IQA] For 4 port iBA, Tx and Rx ports must be the same for reflected measurements.");
                            }
                
                            switch(TxPort)
                            {
                                case FrontPort.Port1:
                                switchBits |= 0x00;
                                m_receiver.HighBand = false;
                                break;

                                case FrontPort.Port2:
                                switchBits |= 0x02;
                                m_receiver.HighBand = false;
                                break;

                                case FrontPort.Port3:
                                switchBits |= 0x01;
                                m_receiver.HighBand = true;
                                break;

                                case FrontPort.Port4:
                                switchBits |= 0x03;
                                m_receiver.HighBand = true;
                                break;
                            
                                default:
                                throw new InvalidOperationException("[IQA] Invalid port selection for 4 port iBA.");
                            }
                        }

                        Logger.LogInfo($"[IQA] Setting Interface board switches: TxPort - {TxPort}, RxPort - {RxPort}, RTF Power - {RtfPowerEnabled}. USB State - {ftusb.IsOpen()}");
                        // If the device handle is already open, the bits are written directly.
                        // Otherwise the device is opened with a 1000 timeout, written and closed
                        // again, so it is not left open.
                        if(ftusb.IsOpen())
                        {
                            ftusb.SetBitMode(switchBits, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                        }
                        else
                        {
                            ftusb.Open(1000);
                            ftusb.SetBitMode(switchBits, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
                            ftusb.Close();
                        }

                        success = true;
                        // Returning inside the lock ends the retry loop on the first success.
                        return true;   
                    }
                }
                catch(FTDIException ex)
                {
                    success = false;
                    exceptionMessage = ex.Message;
                    Logger.LogError($"Error setting IBA Interface board switches. Retry count: {tryCount}.", ex);
                    tryCount++;
                    Thread.Sleep(100);
                } 
            }

            // Reached only when all three tries threw FTDIException.
            if(!success)
            {
                Logger.LogWarning($"[IQA] Failed to set IBA Interface board FTDI switches.");
                throw new FTDIException(exceptionMessage);
            }

            return true;
        }

        /// <summary>
        /// Arguments come in rx, tx order. Before a Tx port change, tones on every transmitter are
        /// switched off. Instruments without forward PIM support reject different Rx and Tx ports;
        /// this check runs after the tones are switched off but before either port is stored.
        /// </summary>
        public bool SetPorts(FrontPort rxPort, FrontPort txPort)
        {
            if (txPort != TxPort)
            {
                foreach(var tx in m_transmitters.Values)
                {
                    tx.ToneOn = false;
                }

                //Allow the ToneOn value to be propagated to IQA core
                //to actually turn of tones before switching the port
                Thread.Sleep(10);
            }

            if (!Configuration.ForwardPimSupported && (rxPort != txPort))
            {
                throw new InvalidOperationException("[IQA] This instrument only supports reflected PIM measurements. Tx and Rx ports must be the same.");
            }

            RxPort = rxPort;
            TxPort = txPort;

            //If instrument is not opened yet, do not set switches
            //It will be done when instrument is opened
            return SetInterfaceBoardSwitches();
        }

        /// <summary>
        /// Single-port form for reflected measurements, so it needs no forward PIM check. It
        /// otherwise behaves like the two-port overload.
        /// </summary>
        public bool SetPorts(FrontPort port)
        {           
            if (port != TxPort)
            {
                foreach(var tx in m_transmitters.Values)
                {
                    tx.ToneOn = false;
                }

                //Allow the ToneOn value to be propagated to IQA core
                //to actually turn of tones before switching the port
                Thread.Sleep(10);
            }

            RxPort = port;
            TxPort = port;

            //If instrument is not opened yet, do not set switches
            //It will be done when instrument is opened
            return SetInterfaceBoardSwitches();
        }

        public Sweeper Sweeper
        {
            get
            {
                return m_sweeper;
            }
        }

        /// <summary>
        /// Throws when the instrument was built without an RTF configuration.
        /// </summary>
        public Ranger Ranger
        {
            get
            {
                if (m_ranger == null)
                {
                    throw new InvalidOperationException($"[IQA] This instrument is not configured for use with an RTF module.");
                }
                return m_ranger;
            }
        }

        public ReadOnlyDictionary<TransmitterID, Transmitter> Transmitter
        {
            get
            {
                return m_transmitters;
            }
        }

        public Receiver Receiver
        {
            get
            {
                return m_receiver;
            }
        }

        /// <summary>
        /// This getter and the ones below it throw the stored m_exception when one is set: the
        /// ConnectionException from before the first update or after a close, or an Iqa
        /// FirmwareException. Otherwise they read the latest IqaInfo.
        /// </summary>
        public byte CacheNumber
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.CacheNumber;
            }
        }

        public ushort VoltPIC_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.VoltPIC_mV;
            }
        }

        public ushort Volt10MHzDetect_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.Volt10MHzDetect_mV;
            }
        }

        public ushort Volt5VA_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.Volt5VA_mV;
            }
        }

        public ushort Volt26VA_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.Volt26VA_mV;
            }
        }

        /// <summary>
        /// Set from the InterlockModuleFitted alarm bit in ProcessAlarms. Unlike the other status
        /// getters, it does not throw while closed.
        /// </summary>
        public bool InterlockModuleFitted
        {
            get
            {
                return m_interlockModuleFitted;
            }
        }

        internal IqaAlarmId AlarmFlags
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.AlarmFlags;
            }
        }

        public ReadOnlyDictionary<IqaAlarmId, Alarm> Alarms
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.Alarms;
            }
        }

        internal bool AlarmsChanged
        {
            get
            {
                if(m_exception != null)
                {
                    throw m_exception;
                }
                return m_info!.AlarmsChanged;
            }
        }

        /// <summary>
        /// Replaced in the constructor when a log file is given.
        /// </summary>
        public readonly LevelledLogger Logger = new LevelledLogger();

        /// <summary>
        /// Does nothing while no client exists. Otherwise it sends the clear command and blocks on
        /// a PollingResetEvent wait before returning.
        /// </summary>
        public void ClearAlarms()
        {
            if(m_client != null)
            {
                Logger.LogInfo("[IQA] Clear Alarms");

                m_client.ClearAlarms();

                //Just wait for one core update
                using(var reset = new PollingResetEvent(this))
                {
                    reset.Reset(2);
                    reset.Wait();
                }
            }
        }

        internal PollingClient? Client
        {
            get
            {
                return m_client;
            }
        }

        internal MessageQueue MessageQueue
        {
            get
            {
                return m_messageQueue;
            }
        }

        /// <summary>
        /// Handlers are kept in m_opened and m_closed as well as on the current client. Handlers
        /// added before Open are therefore attached to each new PollingClient that Open creates.
        /// </summary>
        public event OpenedEventHandler? Opened
        {
            add
            {
                m_opened += value;
                if (m_client != null)
                {
                    m_client.Opened += value;
                }
            }
            remove
            {
                m_opened -= value;
                if (m_client != null)
                {
                    m_client.Opened -= value;
                }
            }
        }

        public event ClosedEventHandler? Closed
        {
            add
            {
                m_closed += value;
                if (m_client != null)
                {
                    m_client.Closed += value;
                }
            }
            remove
            {
                m_closed -= value;
                if (m_client != null)
                {
                    m_client.Closed -= value;
                }
            }
        }

        public event InfoEventHandler? Info;

        public event MeasurementCompleteEventHandler? MeasurementComplete;

        public event ExceptionEventHandler? Exception;

        public event CommandInfoEventHandler? CommandInfo;

        /// <summary>
        /// Returns true when the 8-bit cache counter has advanced by at least count since
        /// oldCacheNumber. A smaller new value is taken as a wrap: old 250, new 3 and count 8 give
        /// (255 + 3) - 250 = 8, so the result is true. Equal numbers always give false.
        /// </summary>
        public static bool CacheUpdated(byte oldCacheNumber, byte newCacheNumber, int count)
        {
            if (newCacheNumber == oldCacheNumber)
            {
                return false;
            }

            if (newCacheNumber > oldCacheNumber)
            {
                return (newCacheNumber - oldCacheNumber) >= count;
            }
            else
            {
                return ((255 + newCacheNumber) - oldCacheNumber) >= count;
            }
        }

        public string Open(string connectionString)
        {
            return Open(connectionString, null);
        }

        private readonly object m_iqacommunicationLock = new object();
        private string m_firmwareVersion = "Unknown";

        /// <summary>
        /// m_iqacommunicationLock makes Open and CheckPower take turns. The power port is opened
        /// only when none is held, so after a Close(false) the existing port is reused. The queue
        /// starts before the client opens so that its messages have handlers. Any failure while
        /// creating or opening the client runs a full Close, which also powers the transceiver
        /// down, and the exception is then rethrown.
        /// </summary>
        public string Open(string connectionString, string? powerPort)
        {
            Logger.LogInfo($"[IQA] Open (Power port - {powerPort})");

            lock(m_iqacommunicationLock)
            { 
                //Check if the iQA already have been turned on  
                //This will prevent BPIM to open COMPort and send incorrect DIP/Cal IDs to IQA Core before HPAs power is sequenced on and IQA moves Out of DispenseIdle state    
                if(m_powerPort == null && !string.IsNullOrEmpty(powerPort))
                {
                    Logger.LogDebug("[IQA] Turning on transceiver power");
                    // Opened at 2400 baud. DTR and RTS are raised here to turn power on, and Close
                    // lowers them to turn it off.
                    var powerSerialPort = new SerialPort(powerPort, 2400);
                    powerSerialPort.Open();
                    m_powerPort = powerSerialPort;
                    m_powerPort.DtrEnable = true;
                    m_powerPort.RtsEnable = true;
                }

                Logger.LogDebug("[IQA] Queue starting");
                m_messageQueue.Start();
                try
                {
                    m_client = new PollingClient(this, connectionString);
                    // The stored handlers, including OnClosed from the constructor, are attached
                    // before the client opens, so its Opened and Closed events reach them.
                    m_client.Opened += m_opened;
                    m_client.Closed += m_closed;
                    m_firmwareVersion = m_client.Open();
                }
                catch(Exception)
                {
                    Close(true);
                    throw;
                }

                Logger.LogInfo($"[IQA] Open() Complete - Firmware version: {m_firmwareVersion}");

                if(m_ranger != null)
                {
                    //First, the RTF needs some time to start up,
                    //and it may be on an alternative connection
                    //requiring power from the IQA.

                    Logger.LogInfo("[IQA] Activating ranger");
                    // Activation runs on the thread pool, so Open returns without waiting for the
                    // RTF. The ranger receives the power port, which is null when none was given.
                    ThreadPool.QueueUserWorkItem((object? state) => 
                        {
                            m_ranger.Activate(m_powerPort);
                        }
                    );
                }

                return m_firmwareVersion;
            }
        }

        private readonly object m_usbLock = new object();
        /// <summary>
        /// Builds a new PollingClient on each call just to query power, and logs only when the
        /// result changes. ConnectionException and FTDIException are both rethrown as a new
        /// ConnectionException that carries only the original message.
        /// </summary>
        public bool CheckPower(string connectionString)
        {
            lock(m_iqacommunicationLock)
            {
                try
                {
                    var client = new PollingClient(this, connectionString);

                    var iqaPoweredUp = client.CheckPower();
                    if (iqaPoweredUp != m_iqaPoweredUp)
                    {
                        m_iqaPoweredUp = iqaPoweredUp;
                        if (m_iqaPoweredUp)
                        {
                            Logger.LogInfo("[IQA] IQA powered up");
                        }
                        else
                        {
                            Logger.LogInfo("[IQA] IQA powered down");
                        }
                    }
                    return iqaPoweredUp;
                }
                catch(Platform.ConnectionException ex)
                {
                    Logger.LogError("[IQA] CheckPower Failed - " + connectionString + ":", ex);
                    throw new Platform.ConnectionException(ex.Message);
                }
                catch(FTDIException ex)
                {
                    Logger.LogError("[IQA] CheckPower Failed - " + connectionString + ":", ex);
                    throw new Platform.ConnectionException(ex.Message);
                }
            }            
        }

        public bool IsOpen
        {
            get
            {
                if(m_client == null)
                {
                    return false;
                }
                return m_client.IsOpen();
            }
        }

        public void Close()
        {
            Close(true);
        }

        /// <summary>
        /// The steps run in order: stop sweeps, close the client and wait 500 ms, stop the message
        /// queue, deactivate the ranger, then, when closePowerPort is true, lower DTR and RTS and
        /// close the power port. An exception in any step is logged and not rethrown, so the steps
        /// after it, including clearing m_client, are skipped.
        /// </summary>
        void Close(bool closePowerPort)
        {
            Logger.LogInfo($"[IQA] Close (Close PowerPort - {closePowerPort})");

            try
            {
                Logger.LogDebug("[IQA] Stopping any sweeps");
                m_sweeper.StopSweep();

                Logger.LogDebug("[IQA] Close client");
                if(m_client != null)
                {
                    m_client.Close();

                    //Give some time for last transactions to do
                    Thread.Sleep(500);
                }

                Logger.LogDebug("[IQA] Stop messages");
                m_messageQueue.Stop();

                if(m_ranger != null)
                {
                    Logger.LogDebug("[IQA] Deactivating ranger");
                    m_ranger.Deactivate();
                }

                if((m_powerPort != null) && m_powerPort.IsOpen && closePowerPort)
                {
                    Logger.LogDebug("[IQA] Turning off transceiver power");
                    m_powerPort.DtrEnable = false;
                    m_powerPort.RtsEnable = false;
                    m_powerPort.Close();
                    m_powerPort = null;
                }
            
                m_client = null;

                Logger.LogInfo($"[IQA] Closed");
            }
            catch(Exception ex)
            {
                Logger.LogError($"[IQA] Close - Exception:", ex);
            }
        }

        /// <summary>
        /// Asks the client for an HPA shutdown; does nothing while closed.
        /// </summary>
        public void Shutdown()
        {
            Logger.LogInfo($"[IQA] Shutdown");

            if(m_client != null)
            {
                m_client.HPAShutdown();
            }
        }

        /// <summary>
        /// Call this only after Open, because Client is null before then.
        /// </summary>
        public void SetBeeper(bool on, ushort interval_ms)
        {
            Client!.SetBeeper(on, interval_ms);
            
            //Do not wait for a core update because Set Beeper does not 
            //change anything in the application DB that we can wait for.
        }

        public void PowerAndBiasTransmitters()
        {
            PowerAndBiasTransmitters(10000, 3);
        }

        /// <summary>
        /// Each try sets HPAOn on every transmitter, waits for an update and reads the values back.
        /// If any HPA did not switch on, all are turned off and CoreException is thrown at once,
        /// without another try. Otherwise it polls Biased once per update until all transmitters
        /// are biased or waitTimeout_ms passes. On success it returns; on timeout it turns the HPAs
        /// off and starts the next try. With the defaults, bias waiting can take about 3 × 10 s
        /// before the final CoreException. A tries value of zero or less throws straight away.
        /// </summary>
        public void PowerAndBiasTransmitters(int waitTimeout_ms, int tries)
        {         
            Logger.LogInfo($"[IQA] Power and Bias transmitters (Timeout: {waitTimeout_ms}, retries: {tries})");

            var stopwatch = new System.Diagnostics.Stopwatch();
            using(var reset = new PollingResetEvent(this))
            {
                for(int i = 0; i < tries; i++)
                {
                    foreach(var transmitter in m_transmitters.Values)
                    {
                        transmitter.HPAOn = true;
                    }

                    //Just wait for one core update
                    reset.Reset(2);
                    reset.Wait();

                    var HPAOnStatus = true;
                    foreach(var transmitter in m_transmitters.Values)
                    {
                        HPAOnStatus = HPAOnStatus && transmitter.HPAOn;
                    }

                    if(!HPAOnStatus)
                    {
                        foreach(var transmitter in m_transmitters.Values)
                        {
                            transmitter.HPAOn = false;
                        }
                        throw new CoreException("Failed to turn on HPAs.");
                    }

                    // The timeout applies to each try, measured from the moment all HPAs reported
                    // on.
                    stopwatch.Restart();
                    bool allBiased;
                    do
                    {
                        reset.Reset(1);
                        reset.Wait();

                        allBiased = true;
                        foreach(var transmitter in m_transmitters.Values)
                        {
                            allBiased = allBiased && transmitter.Biased;
                        }
                    }
                    while(!allBiased && (stopwatch.ElapsedMilliseconds < waitTimeout_ms));

                    if (allBiased)
                    {
                        Logger.LogInfo($"[IQA] Transmitters biased in {stopwatch.ElapsedMilliseconds}ms. Tries: {i + 1}");
                        return;
                    }

                    foreach(var transmitter in m_transmitters.Values)
                    {
                        transmitter.HPAOn = false;
                    }
                }
            }

            throw new CoreException("Transceiver error. Failed to bias HPAs.");
        }

        /// <summary>
        /// Polls once per update until every transmitter reports both ToneOn and PowerOk. The
        /// do-while always waits for at least one update, even with a zero timeout.
        /// </summary>
        public void WaitForTransmittersPowerOK(int waitTimeout_ms)
        {
            var stopwatch = new System.Diagnostics.Stopwatch();
            using(var reset = new PollingResetEvent(this))
            {
                stopwatch.Restart();

                bool powerOk;
                do
                {
                    reset.Reset(1);
                    reset.Wait();

                    powerOk = true;
                    foreach(var transmitter in m_transmitters.Values)
                    {
                        powerOk = powerOk && transmitter.ToneOn && transmitter.PowerOk;
                    }
                }
                while(!powerOk && (stopwatch.ElapsedMilliseconds < waitTimeout_ms));

                if(!powerOk)
                {
                    throw new CoreException($"Failed to reach target power in {waitTimeout_ms}ms");
                }
            }
        }

        /// <summary>
        /// An IqaInfo becomes the current snapshot and clears m_exception, so the status getters
        /// work again; ProcessAlarms then compares it with the previous snapshot. A
        /// FirmwareException for the Iqa component that Equals the stored one, meaning the same
        /// Protoman error type, is only marked Handled, while a different one replaces m_exception.
        /// All other messages are ignored here.
        /// </summary>
        void OnL0CoreMessage(IMessage o)
        {
            var info = o as IqaInfo;
            if(info != null)
            {
                var previousInfo = m_info;
                m_info = info;
                m_exception = null;
                ProcessAlarms(previousInfo);
            }
            else
            {
                var firmwareException = o as FirmwareException;
                if((firmwareException != null) && (firmwareException.Component == Component.Iqa))
                {
                    if(firmwareException.Equals(m_exception))
                    {
                        firmwareException.Handled = true;
                    }
                    else
                    {
                        m_exception = firmwareException;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the new snapshot's AlarmFlags, Alarms and AlarmsChanged from its difference to
        /// the previous snapshot. When there is no previous snapshot, an empty IqaInfo with zero
        /// flags is used, so every set bit counts as new.
        /// </summary>
        void ProcessAlarms(IqaInfo? oldInfo)
        {
            if(oldInfo == null)
            {
                oldInfo = new IqaInfo(cacheNumber: 0);
            }

            // Reads the snapshot just stored in m_info. m_exception was cleared first, so this
            // read does not throw.
            var alarmFlags = AlarmFlags;

            // The interlock bit reports a fitted module rather than an alarm, so it moves into
            // m_interlockModuleFitted and is stripped. Stored flags therefore never contain it,
            // and toggling it never marks alarms changed.
            m_interlockModuleFitted = (alarmFlags & IqaAlarmId.InterlockModuleFitted) != 0;
            alarmFlags &= ~IqaAlarmId.InterlockModuleFitted;

            // When nothing changed, the previous Alarm entries carry over as they are.
            if(alarmFlags == oldInfo!.AlarmFlags)
            {
                m_info!.AlarmFlags = oldInfo.AlarmFlags;
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
            }
            else
            {
                // XOR leaves only the bits that flipped: old 0b0101 and new 0b0110 give 0b0011,
                // one alarm cleared and one raised. Raised ids enter with Alarm.Null, cleared ids
                // are removed, and unchanged entries keep their values.
                var changedFlags = oldInfo.AlarmFlags ^ alarmFlags;
                var alarms = new Dictionary<IqaAlarmId, Alarm>(oldInfo.Alarms);
                var alarmsChanged = false;
                foreach(IqaAlarmId id in Enum.GetValues(typeof(IqaAlarmId)))
                {
                    if((changedFlags & id) != 0)
                    {
                        alarmsChanged = true;

                        if((alarmFlags & id) != 0)
                        {
                            alarms.Add(id, Alarm.Null);
                        }
                        else
                        {
                            alarms.Remove(id);
                        }
                    }
                }

                m_info!.AlarmFlags = alarmFlags;
                m_info.Alarms = new ReadOnlyDictionary<IqaAlarmId, Alarm>(alarms);
                m_info.AlarmsChanged = alarmsChanged;
            }
        }

        /// <summary>
        /// Types are checked in the order IqaInfo, MeasurementInfo, Exception, CommandInfo. The
        /// first match goes to its event, and messages of any other type are dropped.
        /// </summary>
        void OnApplicationMessage(IMessage o)
        {
            var info = o as IqaInfo;
            if(info != null)
            {
                Info?.Invoke(this, info);
            }
            else
            {
                var measurementInfo = o as MeasurementInfo;
                if(measurementInfo != null)
                {
                    MeasurementComplete?.Invoke(this, measurementInfo);
                }
                else
                {
                    var ex = o as Exception;
                    if(ex != null)
                    {
                        Exception?.Invoke(this, ex);
                    }
                    else
                    {
                        var cmdInfo = o as CommandInfo;
                        if(cmdInfo != null)
                        {
                            CommandInfo?.Invoke(this, cmdInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A close with an error tears down with Close(false), which keeps the transceiver powered.
        /// In every case m_exception becomes a ConnectionException with the close message, so the
        /// status getters throw until the next IqaInfo.
        /// </summary>
        void OnClosed(Iqa iqa, ClosedInfo info)
        {
            Logger.LogInfo($"[IQA] OnClosed Event. Error: {info.Error}, {info.Message}");

            if(info.Error)
            {
                Close(false);
            }

            m_exception = new Platform.ConnectionException(info.Message);
        }

        readonly Sweeper m_sweeper;
        readonly Ranger m_ranger;
        readonly ReadOnlyDictionary<TransmitterID, Transmitter> m_transmitters;
        readonly Receiver m_receiver;
        bool m_interlockModuleFitted;
        /// <summary>
        /// Latest IqaInfo, with its alarm fields rewritten by ProcessAlarms; null before the first
        /// update.
        /// </summary>
        IqaInfo? m_info;
        /// <summary>
        /// While this is set, the status getters throw it instead of reading m_info.
        /// </summary>
        Exception? m_exception;
        readonly MessageQueue m_messageQueue;
        PollingClient? m_client;
        /// <summary>
        /// Serial port that switches transceiver power. It is null before Open gives a power port
        /// and after a Close that powers down.
        /// </summary>
        SerialPort? m_powerPort;
        bool m_iqaPoweredUp;
        /// <summary>
        /// Opened and Closed handlers kept across clients, as described at the event accessors.
        /// </summary>
        OpenedEventHandler? m_opened;
        ClosedEventHandler? m_closed;
        Configuration? m_configuration;
        Calibration? m_calibration;
        FrontPort m_txPort;
        FrontPort m_rxPort;
        bool m_rtfPowerEnabled;
    }
}
