/*
 * Manages one connection to an RTF unit over a Protoman client, along with the collaborators built
 * around it. Connect builds a stream from a registered IStreamFactory, opens the client and checks
 * version compatibility. It then creates one Synth per Synth.Type, applies the Default switch mode
 * and starts a poll thread, which refreshes Info and raises InfoUpdate; the instance's own
 * OnInfoUpdate handler turns those updates into PowerChanged transitions. USB add and remove
 * notifications, plus DeviceScan, report RTF serial numbers and terminate the client when the
 * connected unit disappears, after which OnProtomanClosed clears cached identity. Calibration data
 * moves block by block between the unit and local .rcf files while polling is paused.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Gardezo.FtdiSharp;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Protoman;
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
	public class RTF
	{
		#region Delegates

		public delegate void ClosedHandler(RTF sender, string message, Exception? e);
		public delegate void DeviceDetectionHandler(RTF sender, List<string> devices);
		public delegate void ErrorHandler(RTF sender, string message, Exception? e);
		public delegate void InfoUpdateHandler(RTF sender, RTFInfo inf);
		public delegate void OpenedHandler(RTF sender, string remoteVersion);
		public delegate void StatusUpdateHandler(RTF sender, string description, int progress);

		/// <summary>
		/// PowerOf in this class only ever yields On or Off.
		/// </summary>
		public enum PowerState
		{
			On,
			Off,
			Floating,
			OFF, FAIL, BYPASS
		}
		public delegate void PowerChangeHandler(RTF sender, PowerState powerState);

		#endregion Delegates

		#region Events
		public event DeviceDetectionHandler? DeviceDetection;
		public event StatusUpdateHandler? StatusUpdate;
		public event OpenedHandler? Opened;
		public event ClosedHandler? Closed;
		public event ErrorHandler? Error;
		public event InfoUpdateHandler? InfoUpdate;
		public event PowerChangeHandler? PowerChanged;
		#endregion Events

		/// <summary>
		/// InfoPoll reads UpdateInterval_ms on every pass, so a change takes effect from the next
		/// sleep.
		/// </summary>
		public const int DEFAULT_UPDATE_INTERVAL_ms = 80;
		public int UpdateInterval_ms { get; set; } = DEFAULT_UPDATE_INTERVAL_ms;

		#region Stream Management

		public IReadOnlyDictionary<string, IStreamFactory> StreamFactories => m_streamFactories;
		/// <summary>
		/// Keyed by factory Name, so Dictionary.Add throws ArgumentException when a second factory
		/// with the same name is added.
		/// </summary>
		private readonly Dictionary<string, IStreamFactory> m_streamFactories = new Dictionary<string, IStreamFactory>();
		public void AddStreamFactory(IStreamFactory factory)
			=> m_streamFactories.Add(factory.Name, factory);
		/// <summary>
		/// Connect looks the factory up by the connection string's Stream value; this returns null
		/// when no factory has that name.
		/// </summary>
		public IStreamFactory? GetStreamFactory(string stream)
			=> m_streamFactories.TryGetValue(stream, out var factory) ? factory : null;

		#endregion Stream Management

		/// <summary>
		/// Null before the first Connect and after Close, and replaced on every Connect; many
		/// members call it without a null check.
		/// </summary>
		internal global::Gardezo.RtfCore.Protoman.Rtf.Client m_client;

		private readonly Receiver m_receiver;
		/// <summary>
		/// Built in Connect and set to null by Close, so SetSweepPoint only works while connected.
		/// </summary>
		private ReadOnlyDictionary<Synth.Type, Synth> m_synths;
		private readonly Reflectometer m_reflectometer;
		private readonly FilterAlignment m_filterAlignment;
		private readonly Configuration m_configuration;
		private readonly Calibration m_calibration;
		private readonly object m_deviceScanLock = new object();

		private readonly object m_openLock = new object();
		private readonly object m_powerLock = new object();
		private readonly object m_infoLock = new object();
		/// <summary>
		/// Set by StopPollThread and read by the InfoPoll loop; Connect resets it before starting a
		/// new thread.
		/// </summary>
		private bool m_pollThreadStop;
		/// <summary>
		/// While true, InfoPoll skips polling so that poll traffic does not interleave with
		/// calibration block transfers.
		/// </summary>
		private bool m_isTransferringCalData;
		private Thread? m_pollThread;
		/// <summary>
		/// Last power state seen, seeded in Connect and compared under m_powerLock in OnInfoUpdate.
		/// </summary>
		private PowerState m_prevPower;
		private readonly ILogger m_logger;
		private RTFInfo m_info;
		/// <summary>
		/// Last poll failure; Info rethrows it until a later successful poll clears it.
		/// </summary>
		private Exception? m_infoException;
		/// <summary>
		/// Read only in the constructor, so it must be set before an instance is created to take
		/// effect.
		/// </summary>
		public static bool UsbDetectionEnabled = true;

		/// <summary>
		/// Holds the tick count at which the current scan window started, and is null outside a
		/// scan.
		/// </summary>
		private int? m_deviceScanTimer;

		private bool m_opened;
		/// <summary>
		/// Tick count of the last error close; DeviceScan refuses to run within 5000 ms of it.
		/// </summary>
		private int? m_deviceRemovedTime;

		private string? m_fwVersion;
		private string? m_serialNumber;
		private string? m_model;
		private string? m_build;
		private bool m_scanningUsb;

		private readonly FTDIMonitor? m_ftdiMonitor;

		/// <summary>
		/// Each collaborator receives this instance. When UsbDetectionEnabled is true the monitor
		/// is mandatory and its add and remove events are hooked; Dispose unhooks them again.
		/// </summary>
		public RTF(string configurationFileName, ILogger? logger, FTDIMonitor ftdiMonitor)
		{
			m_logger = logger ?? new Logger();
			m_logger.Log($"[RTF] Creating new RTF - {configurationFileName}");
			m_ftdiMonitor = ftdiMonitor;
			// Subscribing its own handler makes every InfoUpdate raised by the poll thread also
			// drive PowerChanged detection.
			this.InfoUpdate += this.OnInfoUpdate;
			
			m_configuration = new Configuration(configurationFileName);
			m_calibration = new Calibration(this);
			m_receiver = new Receiver(this);
			m_reflectometer = new Reflectometer(this);
			m_filterAlignment = new FilterAlignment(this);
			
			
			if (UsbDetectionEnabled)
			{
				if (ftdiMonitor == null)
				{
					throw new ArgumentException("FTDIMonitor must be provided to RtfCore for non-Android platforms");
				}
				m_logger.Log("[RTF] Connecting to FTDI Monitor");
				ftdiMonitor.UsbDeviceAdded += this.USBDeviceAdded;
				ftdiMonitor.UsbDeviceRemoved += this.USBDeviceRemoved;
			}
		}
		#region Info
		/// <summary>
		/// Reads Model, which may query the unit, and picks between m_ixaModes and m_modes wherever
		/// a mode is applied or recognised.
		/// </summary>
		public bool IsRtx => Model?.StartsWith("RTX") ?? false;
		public bool IsOpened => m_opened;
		public bool IsTransferringCalData => m_isTransferringCalData;

		public Receiver Receiver => m_receiver;
		/// <summary>
		/// Readonly dictionary of Synthesizers
		/// </summary>
		public ReadOnlyDictionary<Synth.Type, Synth> Synth => m_synths;
		public Reflectometer Reflectometer => m_reflectometer;
		public FilterAlignment FilterAlignment => m_filterAlignment;
		public string? FWVersion => m_fwVersion;
		public string? SerialNumber
		{
			get => m_serialNumber;
			set => m_serialNumber = value;
		}

		/// <summary>
		/// Fetched from the unit on the first get while opened and cached until a set or a close
		/// clears it; returns null when closed and nothing is cached.
		/// </summary>
		public string? Model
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
				// The cache was cleared above, so the next get re-reads the value the unit now
				// holds.
				m_client.SetPartNumber(value);
			}
		}
		/// <summary>
		/// Uses the same lazy caching as Model, applied to the build standard.
		/// </summary>
		public string? Build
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

		/// <summary>
		/// Unit configuration settings.
		/// </summary>
		public Configuration Configuration => m_configuration;
		/// <summary>
		/// Readonly object that manages the unit's calibration.
		/// </summary>
		public Calibration Calibration => m_calibration;
		#endregion Info

		/// <summary>
		/// The port the unit is currently connected to
		/// </summary>
		public FrontPort Port { get; set; }

		#region RTF Control

		/// <summary>
		/// Cleans up state when the protoman connection is closed.
		/// </summary>
		private void OnProtomanClosed(object? sender, ClosedEventArgs e)
		{
			// Polling is stopped before the state is cleared, so that the loop stops issuing Poll
			// calls against the closed client.
			StopPollThread();
			m_opened = false;
			if (e.Error)
			{
				m_logger.Log("[RTF] ERROR: Connection closed: {0}", e.Message);
				// Recording the time of an error close arms DeviceScan's 5000 ms hold-off against
				// rescanning a unit that has just gone.
				m_deviceRemovedTime = Environment.TickCount;
			}

			// Cleared so that Model and Build are re-read after the next Connect, and so that
			// removal checks stop matching the old serial.
			m_fwVersion = null;
			m_serialNumber = null;
			m_model = null;
			m_build = null;
			// An exception is supplied only when the close was reported as an error; a normal
			// close passes null.
			this.Closed?.Invoke(this, e.Message, e.Error ? new ConnectionException(e.Message) : null);
			m_logger.Log("[RTF] Protoman Connection closed.");
		}


		#region Device Detection
		private void USBDevicesChanged(object? sender, EventArgs? e)
		{
			// Runs the full polling DeviceScan in response to a change notification.
			DeviceScan();
		}

		/// <summary>
		/// The event value is used as a key into the monitor's instrument table. A one-element
		/// DeviceDetection is raised only when that entry is an RTF; unknown keys and other device
		/// types are ignored.
		/// </summary>
		private void USBDeviceAdded(object sender, EventArgs<string> e)
		{
			if (string.IsNullOrEmpty(e.Value))
				return;
			List<string> founddevices = new List<string>();
			if (m_ftdiMonitor.UsbInstruments.TryGetValue(e.Value, out var device))
			{
				if (device.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
				{
					m_logger.Log("[RTF] New RTF inserted: {0}", device.SerialNumber);
					founddevices.Add(device.SerialNumber);
					DeviceDetection?.Invoke(this, founddevices);
				}
			}
		}

		/// <summary>
		/// The event value is compared with the connected unit's serial number, so removals of
		/// other devices do nothing.
		/// </summary>
		private void USBDeviceRemoved(object sender, EventArgs<string> e)
		{
			if (string.IsNullOrEmpty(e.Value))
				return;
			if (e.Value == m_serialNumber)
			{
				m_logger.Log("[RTF] RTF removed: {0}", m_serialNumber);
				// Asks the client to terminate with a reason that names the removed serial.
				m_client.Terminate($"Device removed - {m_serialNumber}");
			}
		}

		public bool ScanningUSB => m_scanningUsb;

		/// <summary>
		/// Re-lists RTF serial numbers roughly every 200 ms for up to 1000 ms, about five passes,
		/// or stops early once the connected unit is missing. DeviceDetection then receives the
		/// list from the last pass.
		/// </summary>
		public void DeviceScan()
		{
			m_logger.Log("[RTF] DeviceScan started");
			// TickCount differences stay correct across wraparound because int subtraction is
			// unchecked by default.
			if (m_deviceRemovedTime != null && (Environment.TickCount - m_deviceRemovedTime.Value < 5000))
			{
				m_logger.Log("[RTF] DeviceScan started too soon after device removed");
				return;
			}

			m_deviceRemovedTime = null;

			// Reentrant scan. Device scan already occurring.
			if (m_scanningUsb)
			{
				m_logger.Log("[RTF] DeviceScan. Already scanning");
				return;
			}

			// The flag is cleared on both the normal exit and the exception exit below.
			m_scanningUsb = true;
			List<string> founddevices = new List<string>();
			lock (m_deviceScanLock)
			{
				m_deviceScanTimer = Environment.TickCount;
				// For example, a scan starting at tick T runs passes near T, T+200, T+400, T+600
				// and T+800, then leaves the loop.
				while (Environment.TickCount - m_deviceScanTimer < 1000)
				{
					try
					{
						// Reset on each pass so that the reported list reflects only the latest
						// pass.
						founddevices = new List<string>();
						List<FTDIUtil.DeviceInfo> deviceList = new List<FTDIUtil.DeviceInfo>();
						// Prefers the monitor's cached instruments once it has scanned, and falls
						// back to a direct device query when none of those entries is an RTF or no
						// scan has run yet.
						if (m_ftdiMonitor != null && m_ftdiMonitor.ScanPerformed)
						{
							foreach (var device in m_ftdiMonitor.UsbInstruments)
							{
								if (device.Value.DeviceType == FTDIDevices.DEVICE_TYPE.RTF)
								{
									FTDIUtil.DeviceInfo devInfo = new FTDIUtil.DeviceInfo
									{
										SerialNumber = device.Value.SerialNumber,
										Description = device.Value.ProductDescription
									};
                                    deviceList.Add(devInfo);
								}
							}
							if (deviceList.Count == 0)
							{
								m_logger.Log("[RTF] DeviceScan. No devices found in USBInstruments. Trying FTDIUtil.GetDeviceList");
								deviceList = FTDIUtil.GetDeviceList(0x21590002);
							}
						}
						else
						{
                            deviceList = FTDIUtil.GetDeviceList(0x21590002);
						}

						foreach (var device in deviceList)
						{
							// Only non-empty serial numbers are reported.
							if (device.SerialNumber != null && !string.IsNullOrEmpty(device.SerialNumber))
							{
								founddevices.Add(device.SerialNumber);
							}
						}
					}
					catch (Exception e)
					{
						// A failed pass ends the scan and returns early, so DeviceDetection is not
						// raised in this case.
						m_logger.Log("[RTF] DeviceScan failed. {0}", e);
						m_deviceScanTimer = null;
						m_scanningUsb = false;
						return;
					}

					// If the connected unit is absent from this pass, the client is terminated and
					// scanning stops; DeviceDetection still fires afterward with a list that lacks
					// it.
					if (!string.IsNullOrEmpty(m_serialNumber) && !founddevices.Contains(m_serialNumber))
					{
						m_logger.Log("[RTF] DeviceScan. RTF removed: " + m_serialNumber);
						m_client.Terminate($"Device removed - {m_serialNumber}");
						break;
					}
					Thread.Sleep(200);
				}

				m_deviceScanTimer = null;
				m_scanningUsb = false;
			}
			m_logger.Log("[RTF] DeviceScan. Completed");
			// Raised outside m_deviceScanLock, so handlers run without holding the scan lock.
			DeviceDetection?.Invoke(this, founddevices);
		}

		#endregion Device Detection


		/// <summary>
		/// Closes RTF client and cleans up resources.
		/// </summary>
		public void Dispose()
		{
			m_logger.Log("[RTF] Dispose");
			// Closes first so that polling stops before the USB handlers are detached.
			Close();
			if (m_ftdiMonitor != null)
			{
				m_ftdiMonitor.UsbDeviceAdded -= this.USBDeviceAdded;
				m_ftdiMonitor.UsbDeviceRemoved -= this.USBDeviceRemoved;
			}
		}

		/// <summary>
		/// Closes and cleans up the connection but doesn't free resources.
		/// </summary>
		public void Close()
		{
			// Uses the same lock as Connect, so a close cannot interleave with an open.
			lock (m_openLock)
			{
				m_logger.Log("[RTF] Close requested.");
				if (m_client != null)
				{
					try
					{
						// Asking the poll loop to stop before closing keeps it from polling a
						// client mid-close.
						StopPollThread();
						if (m_client.IsOpen())
						{
							m_client.Close();
						}
					}
					catch
					{
					}
					// The client and synths are dropped even if closing threw, since the catch
					// swallows the error.
					m_client = null;
					m_synths = null;
				}
			}
		}

		private void StopPollThread()
		{
			if (m_pollThread != null)
			{
				m_pollThreadStop = true;
				// Waits at most 500 ms; the reference is dropped whether or not the thread has
				// exited.
				m_pollThread.Join(500);
				m_pollThread = null;
				m_logger.Log("[RTF] Poll thread stopped.");
			}
		}

        /// <summary>
        /// Attempts to open a connection to the RTF unit.
        /// </summary>
        /// <exception cref="ConnectionException">Thrown if a connection to the RTF unit cannot be established.</exception>
        public void Connect(string connectionString)
		{
			// Close also takes m_openLock, and Monitor locks are reentrant, so calling Close while
			// holding the lock does not deadlock.
			lock(m_openLock)
			{
				m_logger.Log("[RTF] Open requested: " + connectionString);
				// There are three cases: no client; an open client, which is closed first; and a
				// client that exists but is not open, which is simply replaced below.
				if (m_client == null)
				{
					m_logger.Log("[RTF] No client established, proceeding.");
				}
				else if (m_client.IsOpen())
				{
					m_logger.Log("[RTF] Closing existing connection: " + m_serialNumber + ".");
					Close();
					m_client = null;
					m_synths = null;
				}

				try
				{
					Logger? logger = null;
					Gardezo.Platform.ProtoMan.ConnectionParameters connectionParameters =
						new Gardezo.Platform.ProtoMan.ConnectionParameters(connectionString);

					// The serial number is stored before opening so that removal checks can match
					// it against USB events.
					m_serialNumber = connectionParameters.GetString("SerialNumber", true, null);
					string streamName = connectionParameters.GetString("Stream", false, null);
					bool debug = connectionParameters.GetBoolean("Debug", true, false);
					int loopSleep = connectionParameters.GetInt32("MainLoopSleepTime_ms", true, 0);

					// The factory is selected by the Stream key and receives the whole connection
					// string.
					Gardezo.Platform.Protoman.Stream connection = GetStreamFactory(streamName).Create(connectionString);

					m_client = new global::Gardezo.RtfCore.Protoman.Rtf.Client(connection, debug, loopSleep, logger);
					// The close handler is attached before Open.
					m_client.Closed += this.OnProtomanClosed;

					VersionInfo? remoteVersion = m_client.Open(); 
					// The branches below pick the message in this order: no reply, protocol name
					// mismatch, remote core or protocol version newer than local, otherwise older.
					// For example, a remote ProtocolVersion of 3 against a local 2 gives the
					// "newer" message.
					if (remoteVersion == null || !remoteVersion.IsCompatibleWith(m_client.VersionInfo))
					{
						string? message = null;
						if (remoteVersion == null)
						{
							message = "Invalid response from unit: 'null'";
						}
						else if (remoteVersion!.ProtocolName != m_client.VersionInfo.ProtocolName)
						{
							message = "Invalid protocol name returned by unit.";
						}
						else if (remoteVersion.CoreVersion > m_client.VersionInfo.CoreVersion ||
							remoteVersion.ProtocolVersion > m_client.VersionInfo.ProtocolVersion)
						{
							message = "Device is using a newer communications protocol. Please update software";
						}
						else
						{
							message = "Device uses an older, incompatible communications protocol.\r\nPlease use the older supplied software or discuss upgrading your unit with your local service center";
						}
						if (!string.IsNullOrEmpty(message))
						{
							Console.WriteLine("[RTF] Error opening. " + message);
							m_client.Close();
							message = $"{message}\r\nDevice: {remoteVersion}\r\nSoftware: {m_client.VersionInfo}";
							m_client = null;
							// This ConnectionException is caught by the handler below and wrapped
							// as the inner exception of "Failed to connect to RTF unit.".
							throw new ConnectionException(message);
						}
					}
					m_logger.Log("[RTF] Protoman connected, starting poll thread.");
					// Set before Mode is applied because IsRtx reads Model, which only queries the
					// unit while opened.
					m_opened = true;
					// Initialize Synth objects
					var synths = new Dictionary<Synth.Type, Synth>();
					// One Synth is created for every Synth.Type value, each bound to the new
					// client.
					foreach (Synth.Type type in Enum.GetValues(typeof(Synth.Type)))
					{
						synths.Add(type, new Synth(this, m_client, type));
					}
					m_synths = new ReadOnlyDictionary<Synth.Type, Synth>(synths);

					m_fwVersion = remoteVersion.SoftwareVersion;
					// The Mode setter chooses the RTX or the standard switch table via IsRtx.
					Mode = RtfMode.Default;
					m_infoException = null;

					// A synchronous first poll gives Info and PowerStatus data before the thread
					// starts; seeding m_prevPower means the first InfoUpdate only reports a real
					// change.
					m_info = new RTFInfo(m_client.Poll());
					// PowerStatus goes through Info, which would rethrow a stored poll error; that
					// error was cleared just above.
					m_prevPower = PowerStatus;
					m_pollThreadStop = false;
					m_pollThread = new Thread(InfoPoll) { Name = "RTF_PollThread" };
					m_pollThread.Start();
					this.Opened?.Invoke(this, remoteVersion.ToString());
					m_logger.Log("[RTF] Device opened.");
				}
				catch (ConnectionException e)
				{
					// Both handlers reset m_opened and wrap the cause in a new
					// ConnectionException; other exception types propagate unchanged.
					m_opened = false;
					m_logger.Log("[RTF] ERROR: Connection exception: {0}.\r\n{1}", e.Message, e.StackTrace);
					throw new ConnectionException("Failed to connect to RTF unit.", e);
				}
				catch (VersionException e)
				{
					m_opened = false;
					m_logger.Log("[RTF] ERROR: Protoman version mismatch: {0}.\r\n{1}", e.Message, e.StackTrace);
					throw new ConnectionException("Failed to connect to RTF unit.", e);
				}
			}
		}


		/// <summary>
		/// Polling loop. Exits when the poll thread is asked to stop.
		/// </summary>
		private void InfoPoll()
		{

			while (!m_pollThreadStop)
			{
				try
				{
					Thread.Sleep(UpdateInterval_ms);
					// The loop keeps sleeping while closed or transferring calibration, but skips
					// the poll.
					if (!IsOpened || IsTransferringCalData)
					{
						continue;
					}
					var inf = new RTFInfo(m_client.Poll());
					// Value and error are swapped together under m_infoLock so that Info sees a
					// consistent pair.
					lock (m_infoLock)
					{
						m_infoException = null;
						m_info = inf;
					}
                    // Raised on the thread pool so that slow handlers don't delay the next poll.
                    // Handlers can therefore overlap and run out of order, which is why
                    // OnInfoUpdate serialises on m_powerLock.
                    ThreadPool.QueueUserWorkItem((b) => InfoUpdate?.Invoke(this, inf));
				}
				catch (Exception e)
				{
					lock (m_infoLock)
					{
						// The error is stored, not thrown, and polling continues; Info throws it
						// until the next successful poll.
						m_infoException = e;
					}
				}                
			}
		}

		/// <summary>
		/// Logs an error and raises the Error event.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="e">Exception that generated the error.</param>
		internal void OnError(string message, Exception? e)
		{
			// Used by the collaborator classes that receive this instance to report their
			// failures.
			m_logger.Log("[RTF] ERROR: {0}.", message);
			if (e != null)
			{
				m_logger.Log("[RTF] ERROR: {0}.\r\n{1}", e.Message, e.StackTrace);
			}
			this.Error?.Invoke(this, message, e);
		}

		/// <summary>
		/// Raises PowerChanged when the power status changes.
		/// </summary>
		/// <param name="inf">The most recent data from the RTF</param>
		private void OnInfoUpdate(RTF sender, RTFInfo inf)
		{
			lock (m_powerLock)
			{
				// Compared and updated under m_powerLock so that overlapping thread-pool callbacks
				// cannot each see the same previous state and report one transition twice.
				var newPower = PowerOf(inf);
				if (m_prevPower != newPower)
				{
					this.PowerChanged?.Invoke(this, newPower);
				}
				m_prevPower = newPower;
			}
		}

		/// <summary>
		/// Raises the StatusUpdate event with the current status.
		/// </summary>
		/// <param name="description">Current status.</param>
		/// <param name="progress">Percentage complete. Negative numbers don't show progress.</param>
		private void OnStatusUpdate(string description, int progress)
		{
			this.StatusUpdate?.Invoke(this, description, progress);
		}

		/// <summary>
		/// Latest status data polled from the RTF.
		/// </summary>
		public RTFInfo Info
		{
			get
			{
				lock (m_infoLock)
				{
					// Callers of Info, and therefore of PowerStatus, get the last poll error
					// instead of stale data.
					if (m_infoException != null)
						throw m_infoException;
					return m_info;
				}
			}
		}
		/// <summary>
		/// Represents the power status of the RTF unit
		/// </summary>
		public PowerState PowerStatus
		{
			get
			{
				return PowerOf(Info);
			}
		}

		private static PowerState PowerOf(RTFInfo info)
		{
			// The comparison is strict: 12000 gives On, while exactly 8000 gives Off.
			if (info.Voltage12V > 8000)
				return PowerState.On;
			return PowerState.Off;
		}

		/// <summary>
		/// Indicates whether the RF (or optical/laser) safety LED is on.
		/// </summary>
		public bool RFIndicatorOn
		{
			get
			{
				// Returns false when not connected instead of throwing; the setter is likewise
				// ignored while disconnected.
				if (m_client == null || !IsOpened)
					return false;
				return m_client.GetRfIndicator();
			}
			set
			{
				if (m_client != null && IsOpened)
					m_client.SetRfIndicator(value);
			}
		}

		/// <summary>
		/// Maps every RtfMode except Custom to a fixed set of switch positions; GetMode performs
		/// the reverse lookup.
		/// </summary>
		private static readonly Dictionary<RtfMode, SwitchState> m_modes = new Dictionary<RtfMode, SwitchState>
		{
			{ RtfMode.Default, new SwitchState(
				sw1: false, sw2: true, sw3a: true, sw3b: true, sw4: false, sw5: false, 
				sw6: true, sw7: false, swRL: false, swRLBias: false) },
			{ RtfMode.PIM_1, new SwitchState(
				sw1: true, sw2: false, sw3a: true, sw3b: false, sw4: false, sw5: false, 
				sw6: true, sw7: true, swRL: false, swRLBias: false) },
			{ RtfMode.PIM_2, new SwitchState(
				sw1: true, sw2: true, sw3a: false, sw3b: false, sw4: false, sw5: false, 
				sw6: true, sw7: true, swRL: false, swRLBias: false) },
			{ RtfMode.RL_1, new SwitchState(
				sw1: false, sw2: true, sw3a: false, sw3b: true, sw4: true, sw5: false, 
				sw6: false, sw7: false, swRL: true, swRLBias: true) },
			{ RtfMode.RL_2, new SwitchState(
				sw1: false, sw2: true, sw3a: false, sw3b: true, sw4: true, sw5: true, 
				sw6: false, sw7: false, swRL: true, swRLBias: true) },
			{ RtfMode.PCAL_1, new SwitchState(
				sw1: true, sw2: false, sw3a: true, sw3b: false, sw4: false, sw5: false, 
				sw6: false, sw7: false, swRL: false, swRLBias: false) },
			{ RtfMode.PCAL_2, new SwitchState(
				sw1: true, sw2: true, sw3a: false, sw3b: false, sw4: false, sw5: false, 
				sw6: false, sw7: false, swRL: false, swRLBias: false) }
		};
        /// <summary>
        /// Used for RTX units; every entry matches m_modes except that sw4 is inverted.
        /// </summary>
        private static readonly Dictionary<RtfMode, SwitchState> m_ixaModes = new Dictionary<RtfMode, SwitchState>
        {
            { RtfMode.Default, new SwitchState(
                sw1: false, sw2: true, sw3a: true, sw3b: true, sw4: true, sw5: false,
                sw6: true, sw7: false, swRL: false, swRLBias: false) },
            { RtfMode.PIM_1, new SwitchState(
                sw1: true, sw2: false, sw3a: true, sw3b: false, sw4: true, sw5: false,
                sw6: true, sw7: true, swRL: false, swRLBias: false) },
            { RtfMode.PIM_2, new SwitchState(
                sw1: true, sw2: true, sw3a: false, sw3b: false, sw4: true, sw5: false,
                sw6: true, sw7: true, swRL: false, swRLBias: false) },
            { RtfMode.RL_1, new SwitchState(
                sw1: false, sw2: true, sw3a: false, sw3b: true, sw4: false, sw5: false,
                sw6: false, sw7: false, swRL: true, swRLBias: true) },
            { RtfMode.RL_2, new SwitchState(
                sw1: false, sw2: true, sw3a: false, sw3b: true, sw4: false, sw5: true,
                sw6: false, sw7: false, swRL: true, swRLBias: true) },
            { RtfMode.PCAL_1, new SwitchState(
                sw1: true, sw2: false, sw3a: true, sw3b: false, sw4: true, sw5: false,
                sw6: false, sw7: false, swRL: false, swRLBias: false) },
            { RtfMode.PCAL_2, new SwitchState(
                sw1: true, sw2: true, sw3a: false, sw3b: false, sw4: true, sw5: false,
                sw6: false, sw7: false, swRL: false, swRLBias: false) }
        };
        /// <summary>
        /// Performs a linear search using SwitchState's == operator, and returns Custom when no
        /// table entry matches. For example, the Default positions with sw7 set match no entry and
        /// give Custom.
        /// </summary>
        internal RtfMode GetMode(SwitchState switchState)
		{			
			foreach (var mode in (IsRtx ? m_ixaModes : m_modes))
			{
				if (mode.Value == switchState)
				{
					return mode.Key;
				}
			}
			return RtfMode.Custom;
		}

        /// <summary>
        /// Get or set the RtfMode which references a set of states.
        /// </summary>
        public RtfMode Mode
		{
			// Reads the switch positions from the unit on every get; nothing is cached.
			get => GetMode(this.SwitchState);
			set
			{
				m_logger.Log("[RTF] Setting RTF Mode: {0}", value);
				// Custom has no table entry, so setting it is rejected before the lookup.
				if (value == RtfMode.Custom)
					throw new ArgumentException("Custom mode cannot be set explicitly.");
				this.SwitchState = (IsRtx ? m_ixaModes : m_modes)[value];
			}
		}

		public SwitchState SwitchState
		{
			// Every get and set is a round trip to the unit, and both require a client.
			get => new SwitchState(m_client.GetSwitchState());
			set => m_client.SetSwitchState(value.ToProtoman());
		}

		/// <summary>
		/// Clears alarm conditions on the unit.
		/// </summary>
		public void ClearAlarms()
		{
			// Does nothing when no client exists.
			if(m_client != null)
			{ 
				m_logger.Log("[RTF] Clearing Alarms");
				m_client.ClearAlarms();
			}			
		}

		/// <summary>
		/// Sets the receiver and reflectometer synthesizers to the given frequency with the given sample count. Nonblocking.
		/// </summary>
		/// <param name="freq_kHz">Frequency in kHz</param>
		/// <param name="samples">Number of samples</param>
		public void SetSweepPoint(double freq_kHz, ushort samples)
		{
			// The offset is added, then the sum is rounded; for example 1850000.4 kHz with an
			// offset of 70000 gives 1920000.
			uint LOFreq_kHz = (uint)Math.Round(freq_kHz + m_configuration.Rx.LOFrequencyOffset_kHz);
			uint RlFreq_kHz = (uint)Math.Round(freq_kHz + m_configuration.Rx.RLFrequencyOffset_kHz);

			// The synths store the uncorrected frequencies, while the unit receives the corrected
			// ones below.
			m_synths[RtfCore.Synth.Type.LO].StoreFrequency(LOFreq_kHz);
			m_synths[RtfCore.Synth.Type.RL].StoreFrequency(RlFreq_kHz);

			// The int correction is cast to uint and added with unchecked wraparound, so a
			// negative correction subtracts: 1920000 + (uint)(-3) gives 1919997.
			uint RxLoFreq_kHz = LOFreq_kHz + (uint)m_synths[RtfCore.Synth.Type.LO].GetFrequencyCorrection_kHz((int)LOFreq_kHz);
			uint RxRlFreq_kHz = RlFreq_kHz + (uint)m_synths[RtfCore.Synth.Type.RL].GetFrequencyCorrection_kHz((int)RlFreq_kHz);
			m_client.SetSweepPoint(RxLoFreq_kHz, RxRlFreq_kHz, samples);
		}

		/// <summary>
		/// Gets the date of the calibration stored on the unit
		/// </summary>
		/// <returns>DateTime in DateTimeKind.Utc</returns>
		public DateTime GetCalibrationStoredDate()
		{
			var calData = m_client.GetCalData();
			// A Size of 0 is how the unit signals that no calibration is stored.
			if (calData.Size == 0)
			{
				throw new InvalidOperationException("No calibration loaded on the unit.");
			}
			var date = calData.Date;
			// The device's date fields are taken as UTC as they stand.
			return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, DateTimeKind.Utc);
		}
			
		
		/// <summary>
		/// Indicates whether any calibration data is stored the unit.
		/// </summary>
		public bool CheckCalOnDevice()
		{
			return m_client.GetCalData().Size != 0;
		}

		/// <summary>
		/// Clears stored calibration data on the unit.
		/// </summary>
		public void ClearCal()
		{
			// Writing Size 0 with an empty date makes CheckCalOnDevice report false.
			m_client.SetCalData(new CalData { Size = 0, Date = new DateTimeT() });
		}

		/// <summary>
		/// Reads calibration data off the unit and compares it to the local file, then returns the most recent version
		/// and writes it to the supplied filename.
		/// </summary>
		/// <param name="fileName">Full path and filename to yield and write to.</param>
		/// <returns>FileInfo of the written file.</returns>
		internal FileInfo ReadCalFile(string fileName)
		{
			// Local copies sit beside fileName, named as its base name plus
			// "-yyyy-MM-dd_HH-mm-ss.rcf". The unit's data is downloaded only when it is present
			// and differs from or is newer than the first such copy.
			DateTime? devDate = null;
			// Only the first matching file is compared below, but all of them are deleted before a
			// new download is written.
			var existingFiles = Directory.GetFiles(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "-*.rcf");

			//fetch calibration data from the unit
			CalData calData = m_client.GetCalData();
			try
			{
				if (calData.Size > 0)
				{
					var date = calData.Date;
					devDate = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, DateTimeKind.Utc);
				}
				if (existingFiles.Length > 0)
				{
					var existingFileInfo = new FileInfo(existingFiles[0]);
					// The date is recovered by stripping the base path and extension from the
					// name. If parsing fails, existingFileDate stays DateTime.MinValue, so the
					// comparison below fails and the unit's data is downloaded.
					DateTime.TryParseExact(existingFiles[0].Replace(fileName.Replace(".rcf", ""), "").Replace(".rcf", "").TrimStart('-'), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var existingFileDate);
					// When the unit holds no calibration, any local file is returned as it is.
					if(calData.Size == 0)
					{
						Console.WriteLine("No Calibration data on RTF. Using local file.");
						return existingFileInfo;
					}

					// The local file is kept only when its length equals the unit's size and the
					// unit's date is not later than the file's.
					if (calData.Size == existingFileInfo.Length && devDate <= existingFileDate.ToUniversalTime())
					{
						Console.WriteLine($"Local calibration file data is same or newer than Calibration data on RTF ({devDate}). Using local file.");
						return existingFileInfo;
					}
				}
			}
			catch
			{
				// Any failure during the comparison is replaced by this exception, and the
				// original error is not attached.
				throw new InvalidOperationException("The calibration on the unit is not valid.");
			}
			
			// Reached with no data on the unit only when there is no local file to fall back on.
			if (calData.Size == 0 || !devDate.HasValue)
			{
				throw new InvalidOperationException("No calibration loaded on the unit.");
			}

			var buffer = new byte[calData.Size];

			string description = "Loading calibration from unit.";
			this.OnStatusUpdate(description, 0);
			try
			{
				// Pauses the poll thread during the transfer; the finally block clears the flag
				// even when GetData throws.
				m_isTransferringCalData = true;
				uint position = 0;
				while (position < buffer.Length)
				{
					// Each request fetches the block starting at the current offset; bytes beyond
					// the cal size in the last block are dropped by the inner loop's bound.
					var fd = m_client.GetData(position);
					for (int i = 0; i < fd.Data.Length && position < buffer.Length; i++)
						buffer[position++] = fd.Data[i];

					// Computed in long so that 100 * position cannot overflow; for example 2048 of
					// 8192 bytes reports 25.
					this.OnStatusUpdate(description, (int)((long)100 * position / buffer.Length));
				}
			}
			finally
			{
				m_isTransferringCalData = false;
			}

			this.OnStatusUpdate("", 0);
			foreach (var file in existingFiles)
			{
				try
				{
					// A failed delete is logged and skipped, so the new file is written
					// regardless.
					File.Delete(file);
				}
				catch(Exception e)
				{
					Console.WriteLine($"Failed to delete {file}. {e}");
				}
			}
			// Uses the same format that the parse above expects, so the next call can compare
			// dates again.
			var fileDate = devDate.Value.ToUniversalTime().ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
			var targetFile = new FileInfo(Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "-" + fileDate + ".rcf"));
			Console.WriteLine($"[RTF] Writing calibration data to {targetFile.FullName}. Setting date to {devDate.Value}");
			Directory.CreateDirectory(targetFile.DirectoryName);
			File.WriteAllBytes(targetFile.FullName, buffer);
			return targetFile;
        }


		/// <summary>
		/// Writes the supplied calibration file to the device.
		/// </summary>
		/// <param name="calFile">The calibration file.</param>
		/// <param name="calibrationDate">The date of the calibration.</param>
		internal void WriteCalFile(FileInfo calFile, DateTime calibrationDate)
		{
			// Clears the unit's calibration record and sends the file in blocks sized by fd.Data,
			// zero-padding the last block. It then records the real size and date, so the unit
			// reports no calibration until the upload completes.
			CalData calData = new CalData();

            byte[] buffer = File.ReadAllBytes(calFile.FullName);
			// The size check runs before anything on the unit is changed.
			if (m_client.GetCalStorageSize() < calFile.Length)
			{
				throw new InvalidOperationException("Calibration file is too large.");
			}

			string description = "Writing calibration to unit.";
			this.OnStatusUpdate(description, 0);
			try
			{
				m_isTransferringCalData = true;
				calData.Size = 0;
				calData.Date = new DateTimeT();
				// If an exception escapes after this call, the unit is left with this empty
				// record.
				m_client.SetCalData(calData);  //add zero valid date and time while transmitting new calibration

				FileData fd = new FileData();

				uint position = 0;
				int progress = 0;
				for (int i = 0; i < buffer.Length; i++)
				{
					// The FileData instance is reused, so Offset accumulates across blocks and
					// each block overwrites the previous bytes.
					fd.Data[position] = buffer[i];
					position++;
					if (position >= fd.Data.Length)
					{
						// EndBlock is set here only when a full block ends exactly on the last
						// byte.
						fd.EndBlock = i == buffer.Length - 1;
						int retries = 0;
						// A refused block is retried after 100 ms; after the fourth failed
						// attempt, about 400 ms of waiting in all, the upload aborts.
						while (!m_client.SendData(fd))
						{
							retries += 1;
							Console.WriteLine($"RTF not ready to accept more data. Retry {retries} in 100ms");
							Thread.Sleep(100);
							if(retries > 3)
							{
								throw new CoreException("Error writing calibration data to RTF. Retry count exceeded.");
							}
						}
						// For example, with a 256-byte block, Offset goes 0, 256, 512 as blocks
						// are sent.
						fd.Offset += position;
						position = 0;
					}
					else if (i == buffer.Length - 1)
					{
						// The partial final block is zero-padded to full length: a 600-byte file
						// with 256-byte blocks sends 88 data bytes and 168 zeros at offset 512. An
						// empty file sends no block at all.
						for (; position < fd.Data.Length; position++)
						{
							fd.Data[position] = 0;
						}
						fd.EndBlock = true;
						int retries = 0;
						while (!m_client.SendData(fd))
						{
							retries += 1;
							Console.WriteLine($"RTF not ready to accept more data. Retry {retries} in 100ms");
							Thread.Sleep(100);
							if (retries > 3)
							{
								throw new CoreException("Error writing calibration data to RTF. Retry count exceeded.");
							}
						}
					}
					// The percentage is computed from i, so it is reported only when it changes
					// and stays at 99 or below inside the loop; for example i = 6 of 600 gives 1.
					if (progress != 100 * i / buffer.Length)
					{
						progress = 100 * i / buffer.Length;
						this.OnStatusUpdate(description, progress);
					}
				}
				// The recorded size is the true file length, so the zero padding is excluded; the
				// narrowing casts on the date fields keep the calendar values.
				calData.Size = (uint)calFile.Length;
				calData.Date = new DateTimeT
				{
					Year = (ushort)calibrationDate.Year,
					Month = (byte)calibrationDate.Month,
					Day = (byte)calibrationDate.Day,
					Hour = (byte)calibrationDate.Hour,
					Minute = (byte)calibrationDate.Minute,
					Second = (byte)calibrationDate.Second
				};
				m_client.SetCalData(calData);
			}
			finally
			{
				// The finally block resumes polling whether or not the upload succeeded.
				this.m_isTransferringCalData = false;
			}
			this.OnStatusUpdate("", 0);
        }
        #endregion RTF Control
    }
}
