using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.IO.Ports;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.IQACore.Sweeping;
using Gardezo.FTDISharp;
using Gardezo.RtfCore;

namespace Mirotix.IQACore
{
    /// <summary>
    /// Provides Measurement and Control of iQA VOrtex withinin a Core Application
    /// context.
    /// </summary>
    public class IQA
    {
        #region Data Members

        private IQAInfo m_info;

        private Exception m_exception;

        private MessageQueue m_messageQueue;

        private PollingClient m_client;

        private SerialPort m_powerPort;

        private OpenedEventHandler m_opened;

        private ClosedEventHandler m_closed;

        private Configuration m_configuration;

        private Calibration m_calibration;

        private FrontPort m_txPort;

        private FrontPort m_rxPort;

        private bool m_rtfPowerEnabled;

        private Sweeper m_sweeper;

        private Ranger m_ranger;

        private ReadOnlyDictionary<TransmitterID, Transmitter> m_transmitters;

        private Receiver m_receiver;

        #endregion

        #region Constructor Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="IQA" /> class.
        /// </summary>
        /// <param name="configuration">
        /// A string specifying an xml file. If null or empty, a default iQA Configuration is used.
        /// </param>
        /// <param name="calibration">
        /// A string specifying an xml file. If null or empty, a default iQA Calibration is used.
        /// </param>
        /// <param name="rtfConfiguration">
        /// A string specifying the RTF configuration. If null or empty, no ranger is available.
        /// </param>
        public IQA(string configuration, string calibration, string rtfConfiguration)
            : this(configuration, calibration, rtfConfiguration, null, null)
        {
        }

        public IQA(string configuration, string calibration, string rtfConfiguration, FTDIMonitor ftdiMonitor)
			: this(configuration, calibration, rtfConfiguration, ftdiMonitor, null)
		{
		}

        public readonly Gardezo.Platform.Logger Logger = new Logger();
		private object m_iqacommunicationLock = new object();
		private string m_firmwareVersion = "Unknown";

		public IQA(string configuration, string calibration, string rtfConfiguration, FTDIMonitor ftdiMonitor, string logFile)
        {
			if (!string.IsNullOrEmpty(logFile))
			{
				try
				{
					Console.WriteLine($"Creating iQA. Enabling iQA logging - {logFile}");
					// This throws for a bare file name with no directory. That failure falls back
					// to console-only logging.
					Directory.CreateDirectory(Path.GetDirectoryName(logFile));
					Logger.Stream = new StreamWriter(logFile);
					Logger.Enabled = true;
				}
				catch (Exception e)
				{
					Console.WriteLine($"Unable to create log file {logFile}. Using Console instead. Exception: {e}");
					Logger.Enabled = false;
				}
			}
			Logger.Log("[IQA] Creating IQA: Config - {0}, Cal - {1}, RTFConfig - {2}", configuration, calibration, rtfConfiguration);
			// The Configuration is assigned before the Calibration. The Configuration setter skips
			// syncing while Calibration is still null.
			Configuration = !string.IsNullOrEmpty(configuration) ? new Configuration(configuration) : new Configuration();
            Calibration = !string.IsNullOrEmpty(calibration) ? new Calibration(calibration, Configuration) : new Calibration(null, Configuration);

            // data
            m_info = null;
            // A new instance starts with a pending connection exception, so the guarded properties
            // throw until the first info arrives.
            m_exception = new Mirotix.Platform.ConnectionException("[IQA] Connection closed");
            m_messageQueue = new MessageQueue(this);
            m_messageQueue.L0CoreMessage += new MessageQueue.MessageEventHandler(OnL0CoreMessage);
            m_messageQueue.ApplicationMessage += new MessageQueue.MessageEventHandler(OnApplicationMessage);
            m_client = null;
            m_rxPort = FrontPort.Port1;
            m_txPort = FrontPort.Port1;
            Dictionary<TransmitterID, Transmitter> Transmitters = new Dictionary<TransmitterID, Transmitter>();
            // One Transmitter is created for every TransmitterID value, so the dictionary always
            // covers the whole enum.
            foreach (TransmitterID channel in Enum.GetValues(typeof(TransmitterID)))
            {
			    Transmitters.Add(channel, new Transmitter(this, channel));
		    }
            m_transmitters = new ReadOnlyDictionary<TransmitterID, Transmitter>(Transmitters);
            m_receiver = new Receiver(this);
            // With no RTF configuration, the ranger stays null and the sweeper gets a null RTF.
            // Ranger then throws.
            RTF _rtf = null;
            if (!string.IsNullOrEmpty(rtfConfiguration))
            {
                _rtf = new RTF(rtfConfiguration, Logger, ftdiMonitor);
                _rtf.AddStreamFactory(new Gardezo.FtdiSharp.FtUsbStreamFactory("ftusb", Gardezo.Platform.Protoman.DeviceType.Rtf, -1, -1, 0));
                _rtf.AddStreamFactory(new Gardezo.Pdp.PdpStreamFactory("pdp"));
                m_ranger = new Ranger(this, _rtf);
            }
            m_sweeper = new Sweeper(this, _rtf);

            // events
			Closed += new ClosedEventHandler(OnClosed);
		}

        #endregion

        #region Delegates

        public delegate void ClosedEventHandler(IQA iqa, ClosedInfo info);

        public delegate void CommandInfoEventHandler(IQA iqa, CommandInfo info);

        public delegate void ExceptionEventHandler(IQA iqa, Exception exception);

        public delegate void InfoEventHandler(IQA iqa, IQAInfo info);

        public delegate void MeasurementCompleteEventHandler(IQA iqa, MeasurementInfo info);

        public delegate void OpenedEventHandler(IQA iqa);

        #endregion

        #region Events

        public event OpenedEventHandler Opened
        {
            add
            {
                m_opened += value;
                // Handlers are kept locally and also forwarded to a live client. A client created
                // later in Open receives the stored list, so subscribers survive reconnects.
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
        public event ClosedEventHandler Closed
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

        /// <summary>
        /// Occurs when new <see cref="IQAInfo" /> is available.
        /// </summary>
        public event InfoEventHandler Info;

        /// <summary>
        /// Occurs a Measurement completes.
        /// </summary>
        public event MeasurementCompleteEventHandler MeasurementComplete;

        /// <summary>
        /// Occurs when there is an exception.
        /// </summary>
        public event ExceptionEventHandler Exception;

        /// <summary>
        /// Occurs when there is a command info message from the HPA.
        /// </summary>
        public event CommandInfoEventHandler CommandInfo;

        #endregion

        #region Event Methods

        /// <summary>
        /// Occurs when low-level messages are received from the firmware
        /// </summary>
        /// <param name="o">The received message.</param>
        /// <remarks>
        /// Called from a worker thread. Must handle IQAInfo and FirmwareException
        /// messages and ensure that the proper values are available from the
        /// info and exception state.
        /// </remarks>
        void OnL0CoreMessage(IMessage o)
        {
            if (o is IQAInfo)
            {
                // save the new info
                IQAInfo oldInfo = m_info;
                m_info = (IQAInfo)o;
                // A fresh info message clears any pending exception, so the guarded properties
                // work again after the device reports in.
                m_exception = null;

                // handle the alarms
                ProcessAlarms(oldInfo);
            }
            else if (o is FirmwareException)
            {
                // save the exception
                FirmwareException firmwareException = (FirmwareException)o;
                // Only HPA firmware exceptions become the pending exception. Exceptions from other
                // components leave the state unchanged.
                if (firmwareException.Component == Component.Transmitter)
                {
                    // A repeat of the held exception is marked handled instead of replacing it.
                    // Replacing it would drop the handled state and re-raise the same fault over
                    // and over.
                    if (firmwareException.Equals(m_exception))
					{
						// mark this exception as handled and do not resave in order to retain
						// the handle/unhandle flags and avoid spurious repeated exceptions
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
        /// Occurs to filter any alarm flag changes.
        /// </summary>
        /// <param name="oldInfo">The last <seealso cref="IQAInfo" /> the application or the
        /// UI.</param>
        /// <remarks>
        /// Called from a worker thread. Must ensure that the proper values
        /// are available from the <see cref="IQAInfo" />.
        /// </remarks>
        void ProcessAlarms(IQAInfo oldInfo)
        {
            // The first info has nothing to compare against, so an all-clear info stands in as the
            // previous state. Every set flag then counts as newly raised.
            if (oldInfo == null)
            {
                oldInfo = new IQAInfo(0);
            }

            // flags
            IQAAlarmID oldAlarmFlags = oldInfo.AlarmFlags;
            // This reads through AlarmFlags, which throws if an exception is pending. It works
            // here only because m_exception was just cleared.
            IQAAlarmID newAlarmFlags = AlarmFlags;

            // quick escape - if no flag changes: no event
            if (newAlarmFlags.Equals(oldAlarmFlags))
            {
                // When nothing has changed, the previous alarm dictionary is carried forward. This
                // way an info that arrived without alarm data still exposes the current alarms.
                m_info.AlarmFlags = oldInfo.AlarmFlags;
                m_info.Alarms = oldInfo.Alarms;
                m_info.AlarmsChanged = false;
                return;
            }

            // determine flag changes to determine if alarm set/clear event
            // determine the changed flags
            IQAAlarmID changedAlarmFlags = oldAlarmFlags ^ newAlarmFlags;

            // generate new dictionary
            Dictionary<IQAAlarmID, Alarm> alarms = new Dictionary<IQAAlarmID, Alarm>(oldInfo.Alarms);
            bool alarmChanged = false;

            // set/clear alarms
            foreach (IQAAlarmID iAlarmID in Enum.GetValues(typeof(IQAAlarmID)))
            {
                // if the bit has changed, set or clear the alarm
                if ((changedAlarmFlags & iAlarmID) != 0)
                {
                    // note so later can determine if need to raise event
                    alarmChanged = true;

                    // is the alarm already set?
                    if ((newAlarmFlags & iAlarmID) != 0)
                    {
                        // create an alarm
                        alarms.Add(iAlarmID, Alarm.Null);
                    }
                    else
                    {
                        // delete the alarm
                        alarms.Remove(iAlarmID);
                    }
                }
            }

            // update the info members
            m_info.AlarmFlags = newAlarmFlags;
            m_info.Alarms = new ReadOnlyDictionary<IQAAlarmID, Alarm>(alarms);
            m_info.AlarmsChanged = alarmChanged;
        }

        /// <summary>
        /// Occurs to route application-level messages to proper events.
        /// </summary>
        /// <remarks>
        /// Called from a worker thread. Must ensure that the proper values
        /// are available from accessors on the posted object.
        /// </remarks>
        void OnApplicationMessage(IMessage o)
        {
            if (o is IQAInfo)
            {
                Info?.Invoke(this, (IQAInfo)o);
            }
            else if (o is MeasurementInfo)
            {
                var handler = MeasurementComplete;
                if (handler != null)
                {
                    handler(this, (MeasurementInfo)o);
                }
            }
            else if (o is Exception)
            {
                Exception?.Invoke(this, (Exception)o);
            }
            else if (o is CommandInfo)
			{
				CommandInfoEventHandler handler = CommandInfo;
				if (handler != null)
				{
					handler(this, (CommandInfo)o);
				}
			}
        }

        void OnClosed(IQA iqa, ClosedInfo info)
		{
            Logger.Log("[IQA] OnClosed Event. {0}", info.Message);
            if (info.Error)
            {
                // After an error close, the instrument is shut down but the power port is kept on.
                // Only an explicit Close switches the transceiver power off.
                Close(false);
            }
            // This is set after Close, so the guarded properties throw this exception until fresh
            // info arrives.
            m_exception = new Mirotix.Platform.ConnectionException(info.Message);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get the firmware version.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                return m_firmwareVersion;
            }
        }

        /// <summary>
        /// Gets and sets the iQA Part number..
        /// </summary>
        /// <value>The iQA client part number.</value>
        public string PartNumber
        {
            get
            {
                if (m_client == null)
                {
                    return "";
                }

                return m_client.GetPartNumber();
            }
            set
            {
                if (m_client != null)
                {
                    m_client.SetPartNumber(value);
                }
            }
        }

        /// <summary>
        /// Gets and sets the iQA iQA.Configuration.
        /// </summary>
        /// <value>The iQA iQA.Configuration.</value>
        /// <exception cref="System.ArgumentNullException">value is null</exception>
        public Configuration Configuration
        {
            get { return m_configuration; }
            set
            {
                m_configuration =
                    value ?? throw new ArgumentNullException("value", "[IQA] Configuration can not be null");

                if (Calibration != null)
                {
                    // The calibration is kept pointing at the current configuration.
                    Calibration.Configuration = Configuration;
                }
            }
        }

        /// <summary>
        /// Gets and sets the iQA iQA.Calibration.
        /// </summary>
        /// <value>The iQA iQA.Calibration.</value>
        /// <exception cref="System.ArgumentNullException">value is null</exception>
        public Calibration Calibration
        {
            get { return m_calibration; }
            set
            {
                m_calibration =
                    value ?? throw new ArgumentNullException("value", "[IQA] Calibration can not be null");
            }
        }

        /// <summary>
        /// Gets and sets the iQA TX port.
        /// </summary>
        /// <value>The iQA TX port.</value>
        public FrontPort TxPort
        {
            get { return m_txPort; }
            set
            {
                m_txPort = value;
            }
        }

        /// <summary>
        /// Gets and sets the iQA RX port.
        /// </summary>
        /// <value>The iQA RX port.</value>
        public FrontPort RxPort
        {
            get { return m_rxPort; }
            set
            {
                m_rxPort = value;
            }
        }

         /// <summary>
        /// Gets and sets the status of the RTF power.
        /// </summary>
        public bool RtfPowerEnabled
        {
            get { return m_rtfPowerEnabled; }
            set
            {
                m_rtfPowerEnabled = value;
                SetInterfaceBoardSwitches();
            }
        }

        public bool SetInterfaceBoardSwitches()
		{
			// This returns false without touching the board when there is no open client or no USB
			// serial number. Callers such as RtfPowerEnabled then leave the stored value out of
			// step with the hardware.
			if (!Client.IsOpen() || string.IsNullOrEmpty(Client.UsbSerialNumber)) { return false; }
			try
			{
				FTUSB ftusb = FTUSB.CreateBySerialNumber(Client.UsbSerialNumber);

				// The upper nibble is always driven high. Bit 0 selects TX Port2, bit 1 selects RX
				// Port2, and bit 3 enables RTF power. For example, TX Port2 with RTF power on
				// gives 0xF9.
				byte bitmask = 0xF0;
				if (TxPort == FrontPort.Port2)
				{
					bitmask |= 1;
				}
				if (RxPort == FrontPort.Port2)
				{
					bitmask |= 2;
				}
                if (RtfPowerEnabled)
				{
					bitmask |= 8;
				}
                Logger.Log("[IQA] Setting Interface board switches: TxPort - {0}, RxPort - {1}, RTF Power - {2}. USB State - {3}", TxPort, RxPort, RtfPowerEnabled, ftusb.IsOpen());

                // When the device handle is already open, only the bit mode is written and the
                // handle is left as it was. Otherwise the handle is opened for this write only and
                // closed again.
                if (ftusb.IsOpen())
				{
					ftusb.SetBitMode(bitmask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
				}
				else
				{
					ftusb.Open(1000);
					ftusb.SetBitMode(bitmask, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
					ftusb.Close();
				}
				return true;
			}
			catch (Exception e)
			{
                // Failures are logged and reported only through the false return value. The stored
                // TxPort, RxPort and RtfPowerEnabled values stay as they were set.
                Logger.Log("[IQA] Error writing IBA Interface board FTDI switches. Exception: {0}", e.Message);
			}
			return false;
		}

        public bool SetPorts(FrontPort rxPort, FrontPort txPort)
        {
            // Tones are only forced off when the TX port actually changes. A change to RX only
            // switches the board without touching the transmitters.
            if (txPort != TxPort)
            {
                // Turn off tones in case changing ports leaving a tone on a Port2-RTF.
                foreach (Transmitter txCore in m_transmitters.Values)
                {
                    txCore.ToneOn = false;
                }
                // Allow some time for the tones to actually turn off
                System.Threading.Thread.Sleep(10);
            }
            // The ports are stored before the board is written. If the write fails, the properties
            // report the new ports anyway.
            RxPort = rxPort;
            TxPort = txPort;
            return SetInterfaceBoardSwitches();
        }

        /// <summary>
        /// Gets the iQA sweeper.
        /// </summary>
        public Sweeper Sweeper
        {
            get { return m_sweeper; }
        }

        /// <summary>
        /// Gets the iQA ranger.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Not configured with Ranger</exception>
        public Ranger Ranger
        {
            get
            {
                if (m_ranger == null)
                {
                    throw new InvalidOperationException("[IQA] This instrument is not configured for use with an RTF module.");
                }

                return m_ranger;
            }
        }

        /// <summary>
        /// Gets the iQA Transmitter.
        /// </summary>
        public ReadOnlyDictionary<TransmitterID, Transmitter> Transmitter
        {
            get { return m_transmitters; }
        }

        /// <summary>
        /// Gets the iQA Receiver.
        /// </summary>
        public Receiver Receiver
        {
            get { return m_receiver; }
        }

        /// <summary>
        /// Gets the iQA cache number.
        /// </summary>
        /// <value>The iQA cache number.</value>
        /// <remarks>
        /// This value represents the number of communication packets received from the iQA. It will
        /// change when and if new communication is received from the iQA.
        /// </remarks>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public byte CacheNumber
        {
            get
            {
                if (m_exception != null)
                {
                    // Every guarded property throws the pending exception, whether it is a
                    // connection exception or a firmware exception.
                    throw m_exception;
                }

                return m_info.CacheNumber;
            }
        }

        /// <summary>
        /// Gets the iQA PIC voltage.
        /// </summary>
        /// <value>The iQA PIC voltage.</value>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public ushort VoltPIC_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.VoltPIC_mV;
            }
        }

        /// <summary>
        /// Gets the iQA 10 MHz detect voltage.
        /// </summary>
        /// <value>The iQA 10 MHz detect voltage.</value>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public ushort Volt10MHzDetect_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.Volt10MHzDetect_mV;
            }
        }

        /// <summary>
        /// Gets the iQA -5 VA voltage.
        /// </summary>
        /// <value>The iQA -5 VA voltage.</value>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public ushort Volt5VA_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.Volt5VA_mV;
            }
        }

        /// <summary>
        /// Gets the iQA 26 VA voltage.
        /// </summary>
        /// <value>The iQA 26 VA voltage.</value>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public ushort Volt26VA_mV
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.Volt26VA_mV;
            }
        }

        /// <summary>
        /// Gets the iQA alarm flags.
        /// </summary>
        /// <value>The iQA alarm flags.</value>
        /// <remarks>
        /// For the retrieval of alarm flags based upon app-layer messages. Should
        /// not be called from the pixie app! Use Alarms on UI or app thread.
        /// </remarks>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        internal IQAAlarmID AlarmFlags
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.AlarmFlags;
            }
        }

        /// <summary>
        /// Gets the IQA alarm dictionary.
        /// </summary>
        /// <value>The IQA alarm flags.</value>
        /// <remarks>
        /// For the retrieval of alarms based upon app-layer messages.
        /// </remarks>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        public ReadOnlyDictionary<IQAAlarmID, Alarm> Alarms
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.Alarms;
            }
        }

        /// <summary>
        /// Gets whether the iQA alarm flags have changed
        /// </summary>
        /// <value>Whether the iQA alarms have changed</value>
        /// <remarks>
        /// For the retrieval of alarms based upon app-layer messages.
        /// </remarks>
        /// <exception cref="System.Exception">An iQA exception is pending</exception>
        internal bool AlarmsChanged
        {
            get
            {
                if (m_exception != null)
                {
                    throw m_exception;
                }

                return m_info.AlarmsChanged;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clears all the internal iQA Alarms
        /// </summary>
        public void ClearAlarms()
        {
            if (m_client != null)
            {
                Logger.Log("[IQA] Clear Alarms");
                m_client.ClearAlarms();
                using (PollingResetEvent resetEvent = new PollingResetEvent(this))
                {
                    // This waits two cache updates so the cleared alarms show up in the info
                    // before returning.
                    resetEvent.Reset(2);
                    resetEvent.Wait();
                }
            }
        }

        internal PollingClient Client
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

        public static bool CacheUpdated(byte oldCacheNumber, byte newCacheNumber, int count)
        {
            // Detect if the cache number has changed in the desired way for count
            if (newCacheNumber != oldCacheNumber)
            {
                if (newCacheNumber > oldCacheNumber)
                {
                    // Without a wrap, the distance is the plain difference. Old 10 and new 12 give
                    // 2, which satisfies a count of 2.
                    return newCacheNumber - oldCacheNumber >= count;
                }
                else
                {
                    // When the byte has wrapped, the distance is taken as 255 + new - old. For
                    // example, old 250 and new 3 give 8.
                    return (255 + newCacheNumber - oldCacheNumber) >= count;
                }
            }
            // An unchanged cache number never counts as an update, even when count is 0 or less.
            return false;
        }

        /// <summary>
        /// Open the iQA.
        /// </summary>
        public string Open(string connectionString)
        {
            return Open(connectionString, null);
        }

        /// <summary>
        /// Open the iQA with Port override.
        /// </summary>
        /// <param name="connectionString">
        /// A string specifying the connection to use.
        /// </param>
        /// <param name="powerPort">
        /// A string specifying the IQA power port.
        /// </param>
        /// <exception cref="System.Exception">Unable to open the iQA</exception>
        public string Open(string connectionString, string powerPort)
        {
            Logger.Log("[IQA] Open (Power port - {0})", powerPort);
            lock (m_iqacommunicationLock)
            {
                // The power port is opened only once. Later Opens reuse it until a Close with
                // power-off sets it back to null.
                if ((m_powerPort == null) && (!string.IsNullOrEmpty(powerPort)))
                {
                    Logger.Log("[IQA] Turning on transceiver power");
                    var powerSerialPort = new SerialPort(powerPort, 2400);
                    powerSerialPort.Open();
                    m_powerPort = powerSerialPort;
                    // DTR and RTS are raised to switch the transceiver supply on, and they are
                    // dropped again in Close.
                    m_powerPort.DtrEnable = true;
                    m_powerPort.RtsEnable = true;
                }

                // If the iQA has an RTF module (EiQA), then initializing the RTF modules must be done
                // before opening the iQA port, since the iQA PIC will kick off artix programming 
                // as soon as the iQA port opens and there could be contention on the port trying to
                // initialize the RTF at the same time.
                if (m_ranger != null)
                {
                    Logger.Log("[IQA] Activating ranger");
                    // Ranger activation runs on the thread pool, so Open does not wait for it to
                    // finish.
                    ThreadPool.QueueUserWorkItem((o) => { m_ranger.Activate(m_powerPort); });
                }

                // starting dispatch queue
                Logger.Log("[IQA] Queue starting");
                m_messageQueue.Start();

                // create new client and events
                try
                {
                    m_client = new PollingClient(this, connectionString);
                    m_client.Opened += m_opened;
                    m_client.Closed += m_closed;
                    m_firmwareVersion = m_client.Open();
                }
                catch (Exception e)
                {
                    // A failed open tears everything down, including the power port. The exception
                    // is then rethrown with only the original message, and its type and stack are
                    // lost.
                    Close(true);
                    throw new Exception(e.Message);
                }

                Logger.Log("[IQA] Open() Complete");
                return m_firmwareVersion;
            }
        }

        /// <summary>
        /// Check if the iQA has RF power.
        /// </summary>
        /// <param name="connectionString">
        /// A string specifying the connection to use.
        /// </param>
        /// <exception cref="System.Exception">Unable to check the iQA power</exception>
        public bool CheckPower(string connectionString)
        {
            bool detected = false;
            lock (m_iqacommunicationLock)
            {
                // create new client and leave it to check power
                try
                {
                    // This client is separate and temporary. It is never opened or stored, so
                    // m_client and the event wiring are left untouched.
                    PollingClient dummyClient = new PollingClient(this, connectionString);
                    detected = dummyClient.CheckPower();
                    Logger.Log(string.Format("[IQA] CheckPower Done - {0}", detected));
                    return detected;
                }
                catch (Exception e)
                {
                    Logger.Log(string.Format("[IQA] CheckPower Failed - {0}: {1}", connectionString, e.ToString()));
                    throw new Exception(e.Message);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the iQA is open.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen
        {
            get
            {
                if (m_client == null)
                {
                    return false;
                }

                return m_client.IsOpen();
            }
        }

        /// <summary>
        /// Close the iQA.
        /// </summary>
        public void Close()
        {
            Close(true);
        }

        void Close(bool closePowerPort)
        {
            Logger.Log("[IQA] Close (Close PowerPort - {0})", closePowerPort);
            try
            {
                // make sure the sweep has stopped to unblock sweep thread
                Logger.Log("[IQA] Stopping any sweeps");
                // The sweep is stopped first so that a sweep thread blocked on instrument data is
                // released before the connection goes away.
                m_sweeper.StopSweep();

                // close the iQA communication connection
                Logger.Log("[IQA] Close client");
                if (m_client != null)
                {
                    m_client.Close();
                    // There is a fixed pause after closing the client, before the message queue is
                    // stopped.
                    Thread.Sleep(500);
                }

                // stop the queue and its dispatch thread
                Logger.Log("[IQA] Stop messages");
                m_messageQueue.Stop();

                // Deactivate the ranger.
                if (m_ranger != null)
                {
                    Logger.Log("[IQA] Deactivating ranger");
                    m_ranger.Deactivate();
                }

                if ((closePowerPort) && (m_powerPort != null) && (m_powerPort.IsOpen))
                {
                    Logger.Log("[IQA] Turning off transceiver power");
                    m_powerPort.DtrEnable = false;
                    m_powerPort.RtsEnable = false;
                    m_powerPort.Close();
                    m_powerPort = null;
                }

                // reset the client, but not the events
                m_client = null;
                Logger.Log("[IQA] Closed");
            }
            catch (Exception e)
            {
                Logger.Log("[IQA] Close - Exception: {0}", e);
            }
        }

        /// <summary>
        /// Shutdown the amp.
        /// </summary>
        public void Shutdown()
        {
            Logger.Log("[IQA] Shutdown");
            if (m_client != null)
            {
                m_client.HPAShutdown();
            }
        }

        public void SetBeeper(bool on, ushort interval_ms)
        {
            // This throws NullReferenceException when the instrument has never been opened or has
            // been closed.
            Client.SetBeeper(on, interval_ms);
        }

		/// <summary>
		/// Power then bias all transmitters
		/// </summary>
		public void PowerAndBiasTransmitters()
        {
			PowerAndBiasTransmitters(10000, 3);
        }

		public void PowerAndBiasTransmitters(int waitTimeout_ms, int tries)
		{
			Logger.Log("[IQA] Power and Bias transmitters (Timeout: {0}, retries: {1})", waitTimeout_ms, tries);
			Stopwatch sw = new Stopwatch();
			using (PollingResetEvent resetEvent = new PollingResetEvent(this))
			{
				// Each try switches all HPAs on, waits two cache updates, then polls for bias once
				// per update until the timeout. If the bias does not come up, the HPAs are
				// switched off before the next try.
				for (int count = 0; count < tries; count++)
				{
					foreach (Transmitter txCore in m_transmitters.Values)
					{
						txCore.HPAOn = true;
					}

					// Wait for info to come back, then check for PowerOK
					resetEvent.Reset(2);
					resetEvent.Wait();

					bool poweredOn = true;
					foreach (Transmitter txCore in m_transmitters.Values)
					{
						poweredOn = poweredOn && txCore.HPAOn;
					}

					// When an HPA fails to switch on, the method aborts at once without using the
					// remaining tries.
					if (!poweredOn)
					{
						foreach (Transmitter txCore in m_transmitters.Values)
						{
							txCore.HPAOn = false;
						}
						throw new CoreException("[IQA] Failed to turn on HPAs.");
					}

					// start stopwatch
					sw.Restart();

					// Wait for info to come back.
					bool success;
					do
					{
						resetEvent.Reset(1);
						resetEvent.Wait();

						// Determine if all transmitters are biased
						success = true;
						foreach (Transmitter txCore in m_transmitters.Values)
						{
							success = success && txCore.Biased;
						}
					} while (!success && (sw.ElapsedMilliseconds < waitTimeout_ms));


					if (success)
					{
						Logger.Log("[IQA] Transmitters biased in {0}ms. Tries: {1}", sw.ElapsedMilliseconds, count + 1);
						return;
					}

					foreach (Transmitter txCore in m_transmitters.Values)
					{
						txCore.HPAOn = false;
					}
				}
			}

			// This is reached only after every try timed out without all transmitters being
			// biased. When tries is 0 or less, it is reached without powering anything.
			throw new CoreException("[IQA] Failed to bias HPAs.");
		}

		/// <summary>
		/// Wait for all transmitters to have their tone on and reach power OK
		/// </summary>
		public void WaitForTransmittersPowerOK(int waitTimeout_ms)
        {
			Stopwatch sw = new Stopwatch();
			using (PollingResetEvent resetEvent = new PollingResetEvent(this))
			{
				// start stopwatch
				sw.Restart();

				// Wait for info to come back.
				bool success;
				do
				{
					resetEvent.Reset(1);
					resetEvent.Wait();

					// Determine if all transmitters are Power OK
					success = true;
					foreach (Transmitter txCore in m_transmitters.Values)
					{
						success = success && txCore.ToneOn && txCore.PowerOK;
					}
				} while (!success && (sw.ElapsedMilliseconds < waitTimeout_ms));

				if (!success)
				{
					throw new CoreException("[IQA] Failed to reach target power.");
				}
			}
		}
		#endregion
	}

    /// <summary>
    /// Provides a synchronous method for, and completion from, values being updated
    /// in the IQA receive thread.
    /// </summary>
    public class PollingResetEvent : IDisposable
	{
        // Owner
        IQA m_iqa;

        // Synchronization
        ManualResetEvent m_resetEvent = new ManualResetEvent(false);
        int m_ticks;
        byte m_cacheNumber;
        int m_count;

        public PollingResetEvent(IQA iqa)
        {
            // save off parameters
            m_iqa = iqa;

            // watch the messages returning from the in iqa
            m_iqa.MessageQueue.L1CoreMessage += new MessageQueue.MessageEventHandler(OnL1CoreMessage);
        }

        public void Dispose()
        {
            // A new delegate over the same method and target compares equal, so this removes the
            // handler added in the constructor. Without Dispose, the queue keeps this object alive
            // and keeps calling it.
            m_iqa.MessageQueue.L1CoreMessage -= new MessageQueue.MessageEventHandler(OnL1CoreMessage);
        }

        public void Reset(int count)
        {
            // The snapshot and the event reset happen under the same lock that OnL1CoreMessage
            // takes. This keeps a message from being compared against a half-updated baseline.
            lock (m_resetEvent)
            {
                m_ticks = Environment.TickCount;
                // This reads the public CacheNumber, which throws if an exception is pending.
                // Reset therefore fails while the connection is closed or a firmware exception is
                // held.
                m_cacheNumber = m_iqa.CacheNumber;
                m_count = count;
                m_resetEvent.Reset();
            }
        }

        public void Wait()
        {
            Wait(0);
        }

        public void Wait(int time_ms)
        {
            if (m_iqa.IsOpen)
            {
                // This blocks with no timeout until a MeasurementInfo advances the cache by the
                // count given to Reset, or a ClosedInfo arrives. It returns at once when the
                // connection is not open.
                m_resetEvent.WaitOne();

                if (time_ms > 0)
                {
                    // The remaining time is measured from the last Reset, not from this call. With
                    // time_ms 500 and a Reset 300 ms ago, this sleeps about 200 ms. If the signal
                    // already took longer than time_ms, it does not sleep at all.
                    int delta_ms = time_ms - (Environment.TickCount - m_ticks);
                    if (delta_ms > 0)
                    {
                        Thread.Sleep(delta_ms);
                    }
                }
            }
        }

        void OnL1CoreMessage(IMessage o)
        {
            if (o is MeasurementInfo)
            {
                lock (m_resetEvent)
                {
                    // Determine if the cache number has changed in the desired way
                    if (IQA.CacheUpdated(m_cacheNumber, ((MeasurementInfo)o).CacheNumber, m_count))
                    {
                        m_resetEvent.Set();
                    }
                }
            }
            else if (o is ClosedInfo)
            {
                // A close releases any waiter, so Wait cannot hang after the connection drops.
                // Callers must re-check state after it returns.
                m_resetEvent.Set();
            }
        }
    }
}
