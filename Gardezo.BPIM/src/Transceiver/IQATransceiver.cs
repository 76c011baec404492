/*
 * Keeps a set of networked transceivers keyed by serial number and relays their text event
 * messages. IQATransceiverManager downloads each instrument's description and calibration files
 * over HTTP into app-data folders, and Refresh rebuilds its dictionary from the saved
 * Instrument_<ip>.xml files, reusing transceivers it already holds. Each IQATransceiver wraps an
 * IQA core object reached on port 9999 and owns an IQAEventClient. Once Start connects that
 * client, it reads the event stream on its own background thread and raises one event per packet,
 * which the manager re-raises. BPIMTransceiver drives a USB-attached unit instead and sets its
 * output pins from band and alarm state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Mirotix.Platform.PIM;
using Gardezo.FTDISharp;
using Mirotix.Platform;

namespace Gardezo.BPIM.Transceiver
{
    /// <summary>
    /// Holds one stream to an instrument's event port and a background thread that reads it. The
    /// stream's DataReceived callback only wakes that thread, so all buffer work happens on the
    /// reader thread.
    /// </summary>
    public class IQAEventClient
	{
		/// <summary>
		/// Raised on the reader thread once per accepted packet, carrying the text with trailing
		/// '#' and NUL characters trimmed and the instrument address. Handlers therefore run on
		/// that thread.
		/// </summary>
		public event EventHandler<EventArgs<IQAEventArgs>> OnEventDataReceived;
		private System.Net.IPAddress m_ipAddress;
		private uint m_port;

		private Mirotix.Platform.ProtoMan.Stream m_clientStream;
		byte[] m_sendBuffer = new byte[1024];
		/// <summary>
		/// Fixed 1024-byte receive buffer. A packet is the run of bytes gathered until a Read
		/// returns nothing, or a full buffer; m_rxPos is the next free index.
		/// </summary>
		byte[] m_receiveBuffer = new byte[1024];
		/// <summary>
		/// Running count of bytes read since the last CloseConnection; ConnectToServer does not
		/// reset it.
		/// </summary>
		int m_clientBytesReceived;

		/// <summary>
		/// CLOSED is the first member and so the default, which makes a client that never connected
		/// report CLOSED to IQATransceiver.Start.
		/// </summary>
		public enum ProtoManClientState
		{
			CLOSED, WAITING, RESTARTING, CONNECTED
		}

		private ProtoManClientState m_clientStatus;
		/// <summary>
		/// Event port used when none is given; the main instrument connection in IQATransceiver
		/// uses 9999 on the same host.
		/// </summary>
		const uint m_defaultPort = 9998;
		/// <summary>
		/// Loop flag for the reader thread. It is checked only after each wake-up, so setting it
		/// must be followed by signalling m_mainResetEvent, as CloseConnection and ConnectToServer
		/// do.
		/// </summary>
		private bool m_stop;

		private System.Threading.Thread m_mainThread;
		/// <summary>
		/// Auto-reset signal the reader thread waits on. It is set by incoming data, by a Read that
		/// returned bytes, and by shutdown; one Set releases one wait.
		/// </summary>
		private System.Threading.AutoResetEvent m_mainResetEvent;
		private Logger m_logger;

		public IQAEventClient(string ipAddress, Logger logger = null) : this(ipAddress, m_defaultPort, logger) { }

		public IQAEventClient(string ipAddress, uint ipPort, Logger logger = null)
		{
			// Enabled is forced on, also for a logger the caller passed in.
			m_logger = logger ?? new Logger();
			m_logger.Enabled = true;
			// IPAddress.Parse throws on a malformed address, so a bad address fails construction.
			// IQATransceiver passes its own address here, so its constructor fails with it.
			m_ipAddress = System.Net.IPAddress.Parse(ipAddress);
			m_port = ipPort;

			Log("[IQAEventClient] ProtoManEventClient Created. IP - {0}, Port - {1}", m_ipAddress, m_port);
			m_mainResetEvent = new System.Threading.AutoResetEvent(false);
		}

		public System.Net.IPAddress IpAddress
		{
			set { m_ipAddress = value; }
			get { return m_ipAddress; }
		}

		public uint IpPort
		{
			set { m_port = value; }
			get { return m_port; }
		}

		public ProtoManClientState ClientStatus
		{
			get { return m_clientStatus; }
		}

		public int ClientBytesReceived
		{
			get { return m_clientBytesReceived; }
		}

		/// <summary>
		/// Opens a new stream to the event port and starts a reader thread on it; status becomes
		/// CONNECTED only if the stream reports open. Any exception is logged and leaves the status
		/// as it was, so callers learn of a failure only through ClientStatus.
		/// </summary>
		public void ConnectToServer()
		{
			try
			{
				// A reader thread left from an earlier connection is stopped first, so that two
				// threads never share the receive buffer and position.
				if (m_mainThread != null && m_mainThread.IsAlive)
				{
					m_stop = true;
					m_mainResetEvent.Set();
					m_mainThread.Join();
				}
				Gardezo.Platform.ProtoMan.ConnectionParameters parms = new Gardezo.Platform.ProtoMan.ConnectionParameters(string.Format("Host={0};Port={1}",
					m_ipAddress, m_port));
				m_clientStream = new Communication.PDPStream(parms);
				// Handlers are attached before Open so that a close or data arriving during Open
				// is not missed.
				m_clientStream.Logger = m_logger;
				m_clientStream.Closed += OnServerClosed;
				m_clientStream.DataReceived += OnServerDataReceived;

				// Reset before the new thread starts, so it begins with an empty buffer and does
				// not exit at once because of a stop set earlier.
				m_stop = false;
				m_rxPos = 0;

				m_clientStream.Open();

				if (m_clientStream.IsOpen())
				{
					// Background thread, so a reader still blocked in WaitOne does not keep the
					// process alive.
					m_mainThread = new System.Threading.Thread(MainThread);
					m_mainThread.Name = "IQAEventClientMainThread";
					m_mainThread.IsBackground = true;
					m_mainThread.Start();
					Log("[IQAEventClient] ProtoManEventClient Started");

					if (m_clientStream.IsOpen())
					{
						Log("[IQAEventClient] ProtoManEventClient connection established");
						Console.WriteLine("ProtoManEventClient connection established");
						m_clientStatus = ProtoManClientState.CONNECTED;
					}
				}
			}
			catch (Exception e)
			{
				Log("[IQAEventClient] Error starting event client: " + e.ToString());
			}
		}

		/// <summary>
		/// Probes the event port with a throwaway stream and closes it at once. m_clientStream and
		/// the reader thread are untouched, so this can be called while connected. Returns false on
		/// a failed open or any exception.
		/// </summary>
		public bool IsEventServerEnabled()
		{
			try
			{
				Gardezo.Platform.ProtoMan.ConnectionParameters parms = new Gardezo.Platform.ProtoMan.ConnectionParameters(string.Format("Host={0};Port={1}",
					m_ipAddress, m_port));
				Mirotix.Platform.ProtoMan.Stream clientStream = new Communication.PDPStream(parms);
				clientStream.Open();
				if (clientStream.IsOpen())
				{
					clientStream.Close();
					return true;
				}
			}
			catch (Exception e)
			{
				Log("[IQAEventClient] Event client connection exception: " + e.ToString());
			}
			return false;
		}

		/// <summary>
		/// Only the status changes here. m_stop is not set, so the reader thread stays in its loop.
		/// </summary>
		void OnServerClosed(object sender, EventArgs e)
		{
			Log("[IQAEventClient] ProtoManEventClient connection CLOSED");
			m_clientStatus = ProtoManClientState.CLOSED;
		}

		/// <summary>
		/// Sets m_stop and then signals, in that order, so the woken thread sees the flag and
		/// leaves its loop; it does not wait for the thread to finish. The byte counter is cleared
		/// and the status forced to CLOSED even if the stream was not open.
		/// </summary>
		public void CloseConnection()
		{
			Log("[IQAEventClient] Closing ProtoManEventClient");
			m_stop = true;
			m_mainResetEvent.Set();
			if (m_clientStream != null && m_clientStream.IsOpen())
			{
				m_clientStream.Close();
			}
			m_clientBytesReceived = 0;
			m_clientStatus = ProtoManClientState.CLOSED;
		}

		/// <summary>
		/// Only wakes the reader thread, so the receive buffer and m_rxPos are touched by that one
		/// thread alone.
		/// </summary>
		void OnServerDataReceived(object sender, EventArgs e)
		{
			m_mainResetEvent.Set();
		}

		/// <summary>
		/// Loops process-then-wait. When ProcessClient returns false (bytes were read and more may
		/// follow), the event is set, so the following WaitOne returns at once and Read runs again.
		/// When it returns true, the thread sleeps until data arrives or shutdown is signalled.
		/// Exceptions are logged and the loop continues.
		/// </summary>
		private void MainThread()
		{
			Log("[IQAEventClient] Entering Main thread");
			while (!m_stop)
			{
				try
				{
					if (!ProcessClient())
					{
						m_mainResetEvent.Set();
					}
				}
				catch (Exception e)
				{
					Log("Error in IQA Event Client. {0}", e);
				}
				m_mainResetEvent.WaitOne();
			}
			Log("[IQAEventClient] Exiting Main thread");
		}

		/// <summary>
		/// Next free index in m_receiveBuffer, from 0 to 1024; also the length of the bytes
		/// gathered so far.
		/// </summary>
		int m_rxPos = 0;
		/// <summary>
		/// Reads into the free tail of the buffer. When bytes arrive it advances m_rxPos and
		/// returns false so the caller reads again; a buffer that reaches 1024 bytes is handed on
		/// at once. When no bytes arrive, anything gathered is one packet: it is processed, then
		/// the buffer is cleared and rewound, and the method returns true. Example: reads of 20,
		/// then 15, then 0 bytes give m_rxPos 20, then 35, then one 35-byte packet.
		/// </summary>
		private bool ProcessClient()
		{
			int bytesReceived = m_clientStream.Read(m_receiveBuffer, m_rxPos, m_receiveBuffer.Length - m_rxPos);

			if (bytesReceived > 0)
			{
				m_clientBytesReceived += bytesReceived;
				m_rxPos += bytesReceived;

				if (m_rxPos == m_receiveBuffer.Length)
				{
					ProcessPacket();
					// Cleared so that the zero bytes after the next packet mark its end and
					// TrimEnd can strip them.
					Array.Clear(m_receiveBuffer, 0, m_receiveBuffer.Length);
					m_rxPos = 0;
				}
				return false;
			}

			if (m_rxPos > 0)
			{
				ProcessPacket();
				Array.Clear(m_receiveBuffer, 0, m_receiveBuffer.Length);
				m_rxPos = 0;
			}
			return true;
		}

		/// <summary>
		/// The byte at m_rxPos, just after the gathered data, must be zero for the packet to be
		/// accepted; otherwise the raw text is only logged. An accepted buffer is decoded as ASCII
		/// in full and its trailing '#' and NUL characters are removed, so "STATUS=1#" followed by
		/// zeros yields "STATUS=1".
		/// </summary>
		private void ProcessPacket()
		{
			if (m_receiveBuffer[m_rxPos] != 0)
			{
				Log("[IQAEventClient] Incomplete packet received. {0}", System.Text.Encoding.ASCII.GetString(m_receiveBuffer));
			}
			else
			{
				string buffer = System.Text.Encoding.ASCII.GetString(m_receiveBuffer).TrimEnd(new char[] { '#', '\0' });
				Log("[IQAEventClient] Packet received: {0}", buffer);
				OnEventDataReceived?.Invoke(this, new EventArgs<IQAEventArgs>(new IQAEventArgs(buffer, m_ipAddress)));
			}
		}

		/// <summary>
		/// Writes the whole array to the event stream if it is open. Exceptions are logged, not
		/// thrown, including the one from a client that never connected and so has no stream.
		/// </summary>
		public void SendMessage(byte[] message )
		{
			try
			{
				if (m_clientStream.IsOpen())
				{
					m_clientStream.Write(message,0, message.Length);
				}
			}
			catch (Exception e)
			{
				Log("[IQAEventClient] SendMessage Exception: {0}", e.Message);
			}
		}

		private void Log(string format, params object[] args)
		{
			if (m_logger != null)
			{
				m_logger.Log(format, args);
			}
		}

	}

	/// <summary>
	/// Immutable payload for one event packet: the trimmed message text and the address of the
	/// instrument that sent it.
	/// </summary>
	public class IQAEventArgs : EventArgs
	{
		public IQAEventArgs(string message, System.Net.IPAddress ipaddress)
		{
			Message = message;
			IPaddress = ipaddress;
		}

		public string Message { get; private set; }
		public System.Net.IPAddress IPaddress { get; private set; }
	}

	/// <summary>
	/// Owns the app-data folder layout, a map from model to configuration file, and the live
	/// transceivers keyed by serial number. Transceivers it creates in AddDevice or keeps through
	/// Refresh have their event clients wired to IQATransceiver_OnEventDataReceived.
	/// </summary>
	public class IQATransceiverManager
	{
		private ILogger m_logger;
		private string m_instrumentsPath;
		private string m_configPath;
		/// <summary>
		/// Maps a model name to its configuration file path. It is filled once in the constructor
		/// from XML files whose name contains "IQA-" in any case.
		/// </summary>
		public Dictionary<string, string> Configurations { get; private set; }
		private string m_calibrationPath;
		private string m_rtfCalibrationPath;
		private string m_logPath;

		public Dictionary<string, IQATransceiver> Transceivers { get; private set; }

		private FtdiSharp.FTDIMonitor m_ftdiMonitor;
		public event EventHandler<EventArgs<IQAEventArgs>> IQATransceiverManagerEventDataReceived;

		/// <summary>
		/// One-shot 5-second timer. OnIQAPowerCheckTime re-enables it after each run, so the next
		/// count starts only after the handler returns.
		/// </summary>
		private System.Timers.Timer m_checkIQAPowerTimer;

		public event EventHandler<EventArgs<System.Timers.ElapsedEventArgs>> IQACheckPowerTimerExpired;

		/// <summary>
		/// Creates the instrument and calibration folders before Refresh, because Refresh lists the
		/// instrument folder. A Refresh failure is written to the console and leaves Transceivers
		/// empty.
		/// </summary>
		public IQATransceiverManager(string configurationDirectory, string appDataPath, FTDIMonitor ftdiMonitor, ILogger logger = null)
		{
			m_configPath = configurationDirectory;
			m_instrumentsPath = Path.Combine(appDataPath, "iQA", "Instruments");
			m_calibrationPath = Path.Combine(appDataPath, "Calibration", "Transceiver");
			m_rtfCalibrationPath = Path.Combine(appDataPath, "Calibration", "RTF");
			m_logPath = Path.Combine(appDataPath, "Logs", "Transceiver");
			m_logger = logger;
			m_ftdiMonitor = ftdiMonitor;

			Configurations = new Dictionary<string, string>();

			m_checkIQAPowerTimer = new System.Timers.Timer();
			m_checkIQAPowerTimer.Interval = 5000;
			m_checkIQAPowerTimer.AutoReset = false;
			m_checkIQAPowerTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnIQAPowerCheckTime);
			m_checkIQAPowerTimer.Enabled = false;

			foreach (string file in Directory.GetFiles(configurationDirectory, "*.xml"))
			{
				if (file.ToUpper().Contains("IQA-"))
				{
					TransceiverConfiguration config = new TransceiverConfiguration(file);
					// Files without a Model are skipped. A second file with the same Model makes
					// Add throw, and that escapes the constructor, since only Refresh is guarded.
					if (!string.IsNullOrEmpty(config.Model))
						Configurations.Add(config.Model, file);
				}
			}

			if (!Directory.Exists(m_instrumentsPath)) Directory.CreateDirectory(m_instrumentsPath);
			if (!Directory.Exists(m_calibrationPath)) Directory.CreateDirectory(m_calibrationPath);
			if (!Directory.Exists(m_rtfCalibrationPath)) Directory.CreateDirectory(m_rtfCalibrationPath);
			Transceivers = new Dictionary<string, IQATransceiver>();
			try
			{
				Refresh();
			}
			catch (Exception e)
			{
				Console.WriteLine($"IQATransceiverManager.Refresh exception: {e}");
			}
		}


		/// <summary>
		/// Disables, raises, then re-enables. The event is raised on every elapse without this
		/// class checking any transceiver; because AutoReset is false, the next 5-second count
		/// starts after subscribers return. If DisposeCheckPowerTimer runs meanwhile,
		/// EnableCheckPowerTimer finds null and does nothing.
		/// </summary>
		private void OnIQAPowerCheckTime(Object state, System.Timers.ElapsedEventArgs e)
		{
			DisableCheckPowerTimer();
			IQACheckPowerTimerExpired?.Invoke(this, new EventArgs<System.Timers.ElapsedEventArgs>(e));
			EnableCheckPowerTimer();
		}

		/// <summary>
		/// Enables the timer - fires event if an IQA IsPresent=false
		/// </summary>
		public void EnableCheckPowerTimer()
		{
			if (m_checkIQAPowerTimer != null)
			{
				m_checkIQAPowerTimer.Enabled = true;
			}
		}

		/// <summary>
		/// Disables the timer 
		/// </summary>
		public void DisableCheckPowerTimer()
		{
			if (m_checkIQAPowerTimer != null)
			{
				m_checkIQAPowerTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Disposes and kills the timer
		/// </summary>
		public void DisposeCheckPowerTimer()
		{
			// Nulled so that later Enable and Disable calls do nothing instead of touching a
			// disposed timer.
			if (m_checkIQAPowerTimer != null)
			{
				m_checkIQAPowerTimer.Dispose();
				m_checkIQAPowerTimer = null;
			}
		}

		private void Log(string format, params object[] args)
		{
			if (m_logger != null)
			{
				m_logger.Log(format, args);
			}
		}

		/// <summary>
		/// Prefers a build-specific configuration and falls back to the model file without checking
		/// that the fallback exists: model "M1" with build "B" tries M1-B.xml, then M1.xml. The RTF
		/// configuration is always RTF/Default.xml beside the configuration folder. The result is
		/// not added to Transceivers here.
		/// </summary>
		public IQATransceiver CreateTransceiver(string serialNumber, string model, string build, string calFile, string ipaddress)
		{
			string configuration = Path.Combine(m_configPath, model + "-" + build + ".xml");
			if (!File.Exists(configuration)) configuration = Path.Combine(m_configPath, model + ".xml");

			string rtfConfiguration = Path.Combine(Directory.GetParent(m_configPath).ToString(), "RTF", "Default.xml");

			return new IQATransceiver(serialNumber, configuration, calFile, rtfConfiguration, m_rtfCalibrationPath, ipaddress, m_ftdiMonitor, m_logPath);
        }

		/// <summary>
		/// Downloads Instrument.xml from the given address into Instrument_&lt;ip&gt;.xml, reads
		/// SerialNumber, Model and Build (Build defaults to "A"), then fetches Calibration.xml into
		/// &lt;serial&gt;.xml. Returns the serial number. It returns "" if the description download
		/// fails, if the serial would place the calibration file outside its folder, or if the
		/// transceiver cannot be created. A failed calibration download is only logged, and the
		/// transceiver is still created with that path.
		/// </summary>
		public string AddDevice(string ipaddress)
		{
			System.Net.WebClient request = new System.Net.WebClient();
			string serialNumber, model, build;
			try
			{
				request.DownloadFile(string.Format(@"http://{0}/Instrument.xml", ipaddress), Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml"));
				PropertyBag props = new PropertyBag(Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml"));

				serialNumber = props.Get<string>("SerialNumber", "");
				model = props.Get<string>("Model", "");
				build = props.Get<string>("Build", "A");

				// The serial number becomes part of a file path, so one such as "..\x" that
				// resolves outside the calibration folder is refused before any file is written
				// under it.
				if (!IsWithinFolder(m_calibrationPath, Path.Combine(m_calibrationPath, serialNumber + ".xml")))
				{
					Log("[IQATransceiverManager.AddDevice] Invalid serial number '{0}' in Instrument.xml from {1}", serialNumber, ipaddress);
					return "";
				}
			}
			catch (Exception e)
			{
				Log("[IQATransceiverManager.AddDevice] Failed to download Instrument.xml from {0} - {1}", ipaddress, e);
				return "";
			}

			try
			{ 
				request.DownloadFile(string.Format(@"http://{0}/Calibration.xml", ipaddress), Path.Combine(m_calibrationPath,  serialNumber + ".xml"));
			}
			catch (Exception e)
			{
				Log("[IQATransceiverManager.AddDevice] Failed to download Calibration.xml from {0} - {1}", ipaddress, e);
			}

			string calFile = Path.GetFullPath(Path.Combine(m_calibrationPath, serialNumber + ".xml"));

			IQATransceiver transceiver;
			try
			{
				transceiver = CreateTransceiver(serialNumber, model, build, calFile, ipaddress);

				if (transceiver != null) 
					transceiver.EventClient.OnEventDataReceived += IQATransceiver_OnEventDataReceived; 
			}
			catch (Exception e)
			{
				Log("IQATransceiverManager: Unable to create IQATransceiver '{0}'\r\n{1}", serialNumber, e);
				return "";
			}

			// An entry with the same serial is replaced, so adding an instrument again, even from
			// a new address, swaps in the new transceiver.
			if (Transceivers.ContainsKey(serialNumber)) Transceivers.Remove(serialNumber);
			Transceivers.Add(serialNumber, transceiver);

			Log("IQATransceiverManager: Added IQA Transceiver {0} ", serialNumber);

			return serialNumber;
		}

        /// <summary>
        /// Deletes the saved description and, if its serial stays inside the calibration folder,
        /// the calibration file. It then calls Refresh, which no longer finds the description and
        /// so leaves the device out. An address with no saved file still triggers Refresh.
        /// </summary>
        public void RemoveDevice(string ipaddress)
        {
            string InstrumentFile = Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml");
            if (File.Exists(InstrumentFile))
            {
                PropertyBag props = new PropertyBag(InstrumentFile);
                string serialNumber = props.Get<string>("SerialNumber", "");

                string calFile = Path.Combine(m_calibrationPath, serialNumber + ".xml");
                if (IsWithinFolder(m_calibrationPath, calFile))
                {
                    File.Delete(Path.GetFullPath(calFile));
                }
                File.Delete(InstrumentFile);
            }
            Refresh();
        }

		/// <summary>
		/// Reads the serial from the saved description file only, not from Transceivers. Returns ""
		/// if the file is missing or has no SerialNumber.
		/// </summary>
		public string GetIQASerial(string ipaddress)
		{
			string InstrumentFile = Path.Combine(m_instrumentsPath, "Instrument_" + ipaddress + ".xml");
			if (File.Exists(InstrumentFile))
			{
				PropertyBag props = new PropertyBag(InstrumentFile);
				return props.Get<string>("SerialNumber", "");
            }
            else 
            {
                return "";
            }
		}

		public string GetIQAIPAddress( string serialNumber )
		{
			IQATransceiver transceiver;
			if (Transceivers.TryGetValue(serialNumber, out transceiver))
			{
				return transceiver.IPAddress;
			}
			else
			{
				foreach (string s in System.IO.Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml"))
				{
					FileInfo info = new FileInfo(s);
					string replacer = info.Name;
					string ip = replacer.Remove(replacer.IndexOf("Instrument_"), "Instrument_".Length);
					ip = ip.Remove(ip.IndexOf(".xml"));

					PropertyBag props = new PropertyBag(s);
					if (props.Get<string>("SerialNumber", "") == serialNumber) return ip;
				}
				return "";
			}
		}

		/// <summary>
		/// Rebuilds the transceivers from the saved description files into a new dictionary and
		/// swaps it in at the end. A transceiver whose file is gone drops out, and one already held
		/// for a serial is reused rather than rebuilt. Files whose serial escapes the calibration
		/// folder are skipped, and a transceiver that fails to construct is logged and left out.
		/// </summary>
		public void Refresh()
		{
			Dictionary<string, IQATransceiver> transceivers = new Dictionary<string, IQATransceiver>();

			foreach (string s in Directory.GetFiles(m_instrumentsPath, "Instrument_*.xml"))
            {
				FileInfo info = new FileInfo(s);
				string replacer = info.Name;
				string ip = replacer.Remove(replacer.IndexOf("Instrument_"), "Instrument_".Length);
				ip = ip.Remove(ip.IndexOf(".xml"));

				PropertyBag props = new PropertyBag(s);
				string serialNumber = props.Get<string>("SerialNumber", "");
				if (!IsWithinFolder(m_calibrationPath, Path.Combine(m_calibrationPath, serialNumber + ".xml")))
				{
					Log("IQATransceiverManager: Invalid serial number '{0}' in {1}", serialNumber, s);
					continue;
				}
				string model = props.Get<string>("Model", "");
				string build = props.Get<string>("Build", "A");
				string configuration = Path.Combine(m_configPath, model + "-" + build + ".xml");

				if (!File.Exists(configuration)) configuration = Path.Combine(m_configPath, model + ".xml");
				string rtfConfiguration = Path.Combine(Directory.GetParent(m_configPath).ToString(), "RTF", "Default.xml");
				string calFile = Path.GetFullPath(Path.Combine(m_calibrationPath, serialNumber + ".xml"));

				
				IQATransceiver transceiver;

				// Reuse keeps an already-connected transceiver and its event client intact. Its
				// IPAddress is not updated even if the file name now gives a different one.
				if (!Transceivers.TryGetValue(serialNumber, out transceiver))
				{
					try
					{
						transceiver = new IQATransceiver(serialNumber, configuration, calFile, rtfConfiguration, m_rtfCalibrationPath, ip, m_ftdiMonitor, m_logPath);
					}
					catch (Exception e)
					{
						Log("IQATransceiverManager: Unable to create IQATransceiver '{0}'\r\n{1}", serialNumber, e);
					}
				}
				if (transceiver != null)
				{
					// Unsubscribing first means a reused transceiver, already subscribed by
					// AddDevice or an earlier Refresh, does not end up with two handlers and raise
					// each event twice.
					transceiver.EventClient.OnEventDataReceived -= IQATransceiver_OnEventDataReceived;
					transceiver.EventClient.OnEventDataReceived += IQATransceiver_OnEventDataReceived;
					// Of two instrument files with the same serial the last one read is kept, as
					// in IQAFrontEndManager.Refresh.
					transceivers[serialNumber] = transceiver;
				}
				// Only FALSE is probed again; UNKNOWN and TRUE are left alone. The probe opens and
				// closes a separate stream, so the event client's own connection is unaffected.
				if (transceiver != null && transceiver.IQAEventSupport == IQATransceiver.EventSupport.FALSE && transceiver.EventClient.IsEventServerEnabled())
				{ Transceivers[serialNumber].IQAEventSupport = IQATransceiver.EventSupport.TRUE; }                                          // try connecting to event server again
			}
			Transceivers = transceivers;
		}

		/// <summary>
		/// Appends one separator to the normalised root so that a sibling folder sharing a prefix
		/// does not match. With root C:\Cal\, the path C:\Cal\x.xml passes, while C:\Calib\x.xml
		/// and C:\Cal\..\x.xml fail. Case is ignored, and an empty serial gives C:\Cal\.xml, which
		/// passes.
		/// </summary>
		private static bool IsWithinFolder(string folder, string path)
		{
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Re-wraps each packet in new arguments with this manager as sender. Messages containing
		/// "VID" are also echoed to the console.
		/// </summary>
		private void IQATransceiver_OnEventDataReceived(object sender, EventArgs<IQAEventArgs> e)
		{
			if (e.Value.Message.Contains("VID"))
			{
				Console.Write("{0}", e.Value);
			}
			IQATransceiverManagerEventDataReceived?.Invoke(this, new EventArgs<IQAEventArgs>(new IQAEventArgs(e.Value.Message, e.Value.IPaddress)));
		}
	}

	/// <summary>
	/// Wrapper class over IQACore.IQA
	/// </summary>
	public class IQATransceiver : AbstractTransceiver
    {
        /// <summary>
        /// UNKNOWN is the default until Start finds the event server reachable and sets TRUE;
        /// Refresh re-probes only FALSE.
        /// </summary>
        public enum EventSupport { UNKNOWN, TRUE, FALSE };
		public string IPAddress { get; private set; }
		public IQAEventClient EventClient;
		public EventSupport IQAEventSupport;

		/// <summary>
		/// Constructor
		/// </summary>
		public IQATransceiver(string serialNumber, string configuration, string calibration, string rtfConfiguration, string rtfCalPath, string ipAddress, Gardezo.FtdiSharp.FTDIMonitor ftdiMonitor, string logFolder)
		{
			Console.WriteLine("[BPIMCore.IQATransceiver] Creating IQA Transceiver: Config - {0}, Cal - {1}, RTFConfig - {2} - {3}", configuration, calibration, rtfConfiguration, System.DateTime.Now.ToString("HH:mm:ss.fff"));

            SerialNumber = serialNumber;
            // Main instrument connection on the fixed port 9999; the event client uses its own
            // default port 9998 on the same host.
            m_connectionString = string.Format("Stream=pdp;Host={0};Port=9999;Debug=False", ipAddress);
            IPAddress = ipAddress;
			m_configPath = Path.GetDirectoryName(configuration);
			m_logPath = Path.Combine(logFolder, SerialNumber);
			try
			{
				System.IO.Directory.CreateDirectory(m_logPath);
			}
			catch
            {
				Console.WriteLine(string.Format("Unable to create folder {0}", m_logPath));
			}

			CoreLogFileName = Path.Combine(m_logPath, string.Format("{0}_Core.txt", SerialNumber));
			DLogFileName = Path.Combine(m_logPath, string.Format("{0}_DLog.db", SerialNumber));

			Configuration = new TransceiverConfiguration(configuration);
			Alarms = new Dictionary<string, Gardezo.Platform.Pim.Alarm>();
			// The IQA object must exist before its configuration and calibration are set, and
			// before the event client, transmitters, sweeper and Ranger are taken from it. A
			// calibration that cannot be read leaves Calibration null and the IQA without one, but
			// construction goes on.
			IQA = new Mirotix.IQACore.IQA(null, null, rtfConfiguration, ftdiMonitor, CoreLogFileName);

			try
			{
				Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
			}
			catch (Exception e)
			{
				Calibration = null;
				Logger.Log(string.Format("Unable to read Transceiver Calibration ({0}). {1}", calibration, e.ToString()));
			}

			IQA.Ranger.Mode = Mirotix.IQACore.Ranger.OperatingMode.Dual; //maintian backwards compatibility
			IQA.Configuration = Configuration;
			if (Calibration != null) IQA.Calibration = Calibration;

			IQA.MeasurementComplete += new Mirotix.IQACore.IQA.MeasurementCompleteEventHandler(OnMeasurementComplete);
			IQA.Sweeper.Info += new Mirotix.IQACore.Sweeping.Sweeper.InfoEventHandler((sweeper, info) =>
			{
				UpdateRFOn();
			});

			IQA.Exception += new Mirotix.IQACore.IQA.ExceptionEventHandler((iqa, e) =>
			{
				OnException(new Gardezo.Platform.EventArgs<Exception>(e));
			});

			IQA.Closed += new Mirotix.IQACore.IQA.ClosedEventHandler((iqa, info) =>
			{
				Console.WriteLine("IQA Connection Closed: {0}", info.Message);
				OnClosed(new Gardezo.Platform.EventArgs<ClosedInfo>(info));
			});

			// Created unconnected; Start connects it. Its constructor parses ipAddress, so a host
			// name that is not an IP address makes this constructor throw, which Refresh and
			// AddDevice catch and log.
			EventClient = new IQAEventClient(ipAddress,IQA.Logger);

			Tx = new Dictionary<TransmitterID, ITransmitter>();
			foreach (KeyValuePair<TransmitterID, Mirotix.IQACore.Transmitter> kvp in IQA.Transmitter)
			{
				Tx.Add(kvp.Key, new IQATransmitter(kvp.Value));
			}

			Sweeper = new IQASweeper(IQA.Sweeper);
			Sweeper.DTPCalibrationResult += OnDTPCalibrationResult;
			IQA.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");
			
			// DTP calibration sits beside the RTF folder: a rtfCalPath of ...\Calibration\RTF
			// gives ...\Calibration\DTP\<serial>.
			DirectoryInfo di = System.IO.Directory.GetParent(rtfCalPath);

			m_dtpCalibrationDir = Path.Combine(di.ToString(), "DTP", SerialNumber);
			if (!Directory.Exists(m_dtpCalibrationDir)) Directory.CreateDirectory(m_dtpCalibrationDir);
			
			SupportedRTFs = new List<string>();			                      //get supported rtfs
			foreach (KeyValuePair<string, Gardezo.IqaCore.Configuration.RTFData> kvp in Configuration.RTF)
			{
				SupportedRTFs.Add(kvp.Key);
			}

			Ranger = IQA.Ranger;
			Ranger.Calibration.AppDataPath = rtfCalPath;
			Ranger.Opened += new EventHandler(OnRangerOpened);              
			Ranger.Error += new Mirotix.IQACore.Ranger.ErrorHandler(OnRangerError);
			Ranger.StatusChanged += new Mirotix.IQACore.Ranger.StatusChangedEventHandler(OnRangerStatusChanged);
			Ranger.Calibration.TransferComplete += new Gardezo.RtfCore.Calibration.TransferCompleteEventHandler(OnRangerCalibrationTransferComplete);

			// RangerStatus starts from the Ranger's state at construction, before the update
			// handler is attached.
			RangerStatus = Ranger.Status;
			Ranger.StatusUpdate += new Gardezo.RtfCore.RTF.StatusUpdateHandler(OnRangerStatusUpdate);
			Ranger.Reflectometer.LogFileName = Path.Combine(m_logPath, "RLSweepLog.txt");
			RLLogFileName = Ranger.Reflectometer.LogFileName;
			Console.WriteLine("[BPIMCore.IQATransceiver] Finished Creating IQA Transceiver: {0}", System.DateTime.Now.ToString("HH:mm:ss.fff"));
		}

		/// <summary>
		/// After the base start, connects the event client only if it is CLOSED and a probe reaches
		/// the event server, and then marks support TRUE. A failed probe leaves support as it was
		/// and raises no error.
		/// </summary>
		public override void Start()
		{
			base.Start();

			if (EventClient.ClientStatus == IQAEventClient.ProtoManClientState.CLOSED)
			{
				if (EventClient.IsEventServerEnabled())
				{
					IQAEventSupport = EventSupport.TRUE;        
					EventClient.ConnectToServer(); }
			}
		}

		/// <summary>
		/// Closes the event client before the base stop, and only when it is CONNECTED; a client
		/// that the server already closed is not touched.
		/// </summary>
		public override void Stop()
		{
			Logger.Log("[IQATransceiver] Stop");

			if (EventClient.ClientStatus == IQAEventClient.ProtoManClientState.CONNECTED)
			{
				EventClient.CloseConnection();
			}
			
			base.Stop();
		}
	}

	/// <summary>
	/// Wrapper class over IQACore.IQA
	/// </summary>
	public class BPIMTransceiver : AbstractTransceiver
	{
		/// <summary>
		/// USB serial of the adapter, used both in the connection string and to open the FTUSB
		/// handle for pin control in Start.
		/// </summary>
		string m_deviceSerialNumber;

		/// <summary>
		/// Constructor
		/// </summary>
		public BPIMTransceiver(string serialNumber, string deviceSerialNumber, string configuration, string calibration, string logFolder)
		{
			SerialNumber = serialNumber;
			m_deviceSerialNumber = deviceSerialNumber;
			// USB stream addressed by vendor ID, product ID and adapter serial, at 115200 baud.
			m_connectionString = string.Format("Stream=ftusb;VID={0};PID={1};SerialNumber={2};BaudRate=115200;Debug=False", 8537, 4, deviceSerialNumber);
			m_configPath = Path.GetDirectoryName(configuration);
			m_logPath = Path.Combine(logFolder, SerialNumber);
			
			try
			{
				System.IO.Directory.CreateDirectory(m_logPath);
			}
			catch
			{
				Console.WriteLine(string.Format("Unable to create folder ({0})", m_logPath));
			}

			CoreLogFileName = Path.Combine(m_logPath, string.Format("{0}_Core.txt", SerialNumber));
			DLogFileName = Path.Combine(m_logPath, string.Format("{0}_DLog.db", SerialNumber));

			Configuration = new TransceiverConfiguration(configuration);
			// No RTF configuration or FTDI monitor is given. Ranger stays null, RangerStatus is
			// fixed at Disconnected, and SupportedRTFs is empty.
			IQA = new Mirotix.IQACore.IQA(null, null, null, null, CoreLogFileName);

			try
			{
				Calibration = new TransceiverCalibration(serialNumber, calibration, Configuration);
			}
			catch (Exception e)
			{
				Calibration = null;
				Logger.Log(string.Format("Unable to read Transceiver Calibration ({0}). {1}", calibration, e.ToString()));
			}

			Alarms = new Dictionary<string, Gardezo.Platform.Pim.Alarm>();
			IQA.Configuration = Configuration;
			if (Calibration != null) IQA.Calibration = Calibration;

			// Band changes re-drive the pins; before Start, m_ftusb is null and BitBang does
			// nothing.
			IQA.Receiver.HighBandChanged += new EventHandler((s, e) => { BitBang(); });
			IQA.MeasurementComplete += new Mirotix.IQACore.IQA.MeasurementCompleteEventHandler(OnMeasurementComplete);
			IQA.Sweeper.Info += new Mirotix.IQACore.Sweeping.Sweeper.InfoEventHandler((sweeper, info) =>
			{
				UpdateRFOn();
			});

			IQA.Exception += new Mirotix.IQACore.IQA.ExceptionEventHandler((iqa, e) =>
			{
				OnException(new Gardezo.Platform.EventArgs<Exception>(e));
			});

			IQA.Closed += new Mirotix.IQACore.IQA.ClosedEventHandler((iqa, info) =>
			{
				Console.WriteLine("BPIM Transceiver Connection Closed: {0}", info.Message);
				OnClosed(new Gardezo.Platform.EventArgs<ClosedInfo>(info));
			});

			Tx = new Dictionary<TransmitterID, ITransmitter>();
			foreach (KeyValuePair<TransmitterID, Mirotix.IQACore.Transmitter> kvp in IQA.Transmitter)
			{
				Tx.Add(kvp.Key, new IQATransmitter(kvp.Value));
			}

			Sweeper = new IQASweeper(IQA.Sweeper);
			IQA.Sweeper.LogFileName = Path.Combine(m_logPath, "PIMSweepLog.txt");
			
			SupportedRTFs = new List<string>();
			Ranger = null;
			RangerStatus = Mirotix.IQACore.Ranger.State.Disconnected;
		}

		/// <summary>
		/// Opened in Start and null until then, which BitBang treats as nothing to do.
		/// </summary>
		FTUSB m_ftusb;
		public override void Start()
		{
			base.Start();
			// Pins are set right after opening, so they reflect the current band and alarm state
			// without waiting for a change.
			m_ftusb = FTUSB.CreateBySerialNumber(m_deviceSerialNumber);
			BitBang();

		}

		/// <summary>
		/// Packs eight flags into one byte, first flag in the top bit, and writes it in CBUS
		/// bit-bang mode. With band switching off (d0 true) and no alarm, the bits are
		/// 1,0,0,1,1,0,0,1, giving 0x99. With band switching on, high band selected and an alarm,
		/// they are 1,0,0,1,0,0,0,0, giving 0x90. Errors from SetBitMode are ignored.
		/// </summary>
		private void BitBang()
		{
			if (m_ftusb != null)
			{
				bool d0 = (Configuration.BandSwitchEnabled) ? !IQA.Receiver.HighBand : true;
				bool[] bits = { true, false, false, true, d0, false, false, !m_alarmOn };

				byte result = 0;
				for (int i = 0; i < 8; ++i)
				{
					result <<= 1;

					if (bits[i]) result |= (byte)1;
				}
				try
				{
					m_ftusb.SetBitMode(result, FTUSB.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
				}
				catch { }
			}
		}
	}
}
