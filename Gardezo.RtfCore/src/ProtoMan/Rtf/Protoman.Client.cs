/*
 * Presents a blocking request/response API over a Core. Each request method takes _Lock, throws
 * any pending error, records the reply id it expects in _ResponseID, writes the id and its
 * arguments, sends, then blocks on _Event. _Core_MessageReceived or _Core_Closed, which run on
 * whichever thread raises the Core events, release that wait. Those handlers report failures only
 * by storing _Exception, which CheckForErrors rethrows on the caller's thread. Open must succeed
 * before any request, and replies are decoded straight from the Core's read buffer after the wait.
 */
using Gardezo.Platform.Protoman;
using Stream = Gardezo.Platform.Protoman.Stream;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Gardezo.RtfCore.Protoman.Rtf
{
	public class Client
	{
		/// <summary>
		/// Serialises Open, CheckPower and every request, so only one reply is awaited at a time
		/// and _ResponseID, _Event and the Core's shared buffers serve one caller.
		/// </summary>
		private readonly object _Lock = new object();
		/// <summary>
		/// Auto-reset, so each Set from a reply or a close releases exactly one WaitOne.
		/// </summary>
		private readonly AutoResetEvent _Event = new AutoResetEvent(false);
		private Core _Core;
		/// <summary>
		/// Id of the reply the pending request expects; -1 means nothing is outstanding, and both
		/// handlers put it back to -1.
		/// </summary>
		private int _ResponseID;
		/// <summary>
		/// Starts true, so a request made before a successful Open fails in CheckForErrors with
		/// ConnectionException before it touches the null _Core.
		/// </summary>
		private bool _Closed;
		/// <summary>
		/// Error captured on the event thread and handed to the caller by CheckForErrors.
		/// </summary>
		private Exception _Exception;
		private readonly Stream _Stream;
		private bool _Debug;
		private int _MainLoopSleepTime_ms;
		/// <summary>
		/// Handed to the Link only when debug is on; otherwise the Link gets null.
		/// </summary>
		private Gardezo.Platform.ILogger _Logger = new Gardezo.Platform.Logger((StreamWriter)null, true);

		public event EventHandler<ClosedEventArgs> Closed;

		/// <summary>
		/// Identifies this side by a fixed prefix plus the executing assembly's version.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;RTF;1;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

		/// <summary>
		/// Leaves the client closed until Open. A null logger keeps the default one.
		/// </summary>
		internal Client(Stream stream, bool debug, int mainLoopSleepTime_ms, Gardezo.Platform.ILogger logger)
		{
			_ResponseID = -1;
			_Closed = true;
			_Exception = null;
			_Stream = stream ?? throw new ArgumentNullException("stream");
			_Debug = debug;
			_MainLoopSleepTime_ms = mainLoopSleepTime_ms;
			if (logger != null) {
				_Logger = logger;
			}
		}

		/// <summary>
		/// Builds a fresh Core and Link on the stream on each call, and wires their events before
		/// opening so a reply or close during the handshake is seen. _Closed is recomputed in
		/// finally, so it is right even when Core.Open throws. If the link never opened, Core.Open
		/// returns null and CheckForErrors throws ConnectionException instead of returning it.
		/// </summary>
		public VersionInfo Open()
		{
			_Core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));

			_Core.Closed += _Core_Closed;
			_Core.MessageReceived += _Core_MessageReceived;

			lock (_Lock)
			{
				_Event.Reset();
				_Closed = false;
				_Exception = null;
				VersionInfo info;
				try {
					info = _Core.Open();
				} finally {
					_Closed = !_Core.IsOpen();
				}
				CheckForErrors();
				return info;
			}
		}

		public bool CheckPower()
		{
			// Uses a Core of its own, so _Core and the request methods that rely on it are left
			// untouched.
			Core core = new Core(new Link(_Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null));
			// Takes _Lock so the check cannot run while a request is waiting for its reply.
			lock (_Lock) {
				return core.CheckPower();
			}
		}

		/// <summary>
		/// False before the first Open and while the handshake is still pending, since Core.IsOpen
		/// also requires the ESTABLISHED state.
		/// </summary>
		public bool IsOpen()
		{
			return _Core != null && _Core.IsOpen();
		}

		public void Close()
		{
			// Does nothing before Open has created a Core.
			if (_Core != null) {
				_Core.Close();
			}
		}

		public void Terminate(string message)
		{
			if (_Core != null) {
				_Core.Terminate(message);
			}
		}

		public Info Poll()
		{
			lock (_Lock)
			{
				// Throws any error left by an earlier reply or close now, so it is not taken as
				// this request's outcome.
				CheckForErrors();
				// Set before sending, since the reply may arrive on the event thread before
				// WriteMessageEnd returns.
				_ResponseID = 11;
				_Core.WriteMessageBegin(11);
				_Core.WriteMessageEnd();
				// Waits with no time limit; only a reply or a close releases it.
				_Event.WaitOne();
				// A mismatched or error reply leaves _Exception set, and it is thrown here before
				// any payload is decoded.
				CheckForErrors();
				// The read cursor already sits just past the id byte, so decoding starts at the
				// payload.
				return new Info().Read(_Core);
			}
		}

		public void SetPartNumber(string partNumber)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 20;
				_Core.WriteMessageBegin(20);
				// Sends the ASCII bytes and then a 0 terminator, so "AB" goes out as 0x41 0x42
				// 0x00 and the payload is at most 16 bytes. The check below runs after
				// WriteMessageBegin, but nothing is sent until WriteMessageEnd.
				byte[] b = System.Text.Encoding.ASCII.GetBytes(partNumber);
				if (b.Length > 15) {
					throw new Exception(string.Format("Sent string length of {0} for partNumber exceeds maximum size of 15", b.Length));
				}
				for (int i = 0; i < b.Length; ++i) {
					_Core.WriteByte(b[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetPartNumber()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 7;
				_Core.WriteMessageBegin(7);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// Reads into a 16-byte buffer until the 0 terminator. For A, B, C, 0 the loop
				// stops with len 3 and returns "ABC". Sixteen non-zero bytes leave len at 16 and
				// throw, so a valid reply holds at most 15 characters.
				byte[] str = new byte[16];
				int len = 0;
				while (len < str.Length && (str[len] = _Core.ReadByte()) != 0) {
					len++;
				}
				if (len == str.Length) {
					throw new Exception("Received string length for retVal exceeds maximum size of 15");
				}
				return System.Text.Encoding.ASCII.GetString(str, 0, len);
			}
		}

		public void SetBuildStandard(string buildStandard)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 14;
				_Core.WriteMessageBegin(14);
				// Same encoding as SetPartNumber with a 5-byte limit, so at most 6 bytes follow
				// the id.
				byte[] b = System.Text.Encoding.ASCII.GetBytes(buildStandard);
				if (b.Length > 5) {
					throw new Exception(String.Format("Sent string length of {0} for buildStandard exceeds maximum size of 5", b.Length));
				}
				for (int i = 0; i < b.Length; ++i) {
					_Core.WriteByte(b[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetBuildStandard()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 3;
				_Core.WriteMessageBegin(3);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// Same decoding as GetPartNumber with a 6-byte buffer, so at most 5 characters.
				byte[] str = new byte[6];
				int len = 0;
				while (len < str.Length && (str[len] = _Core.ReadByte()) != 0) {
					len++;
				}
				if (len == str.Length) {
					throw new Exception("Received string length for retVal exceeds maximum size of 5");
				}
				return System.Text.Encoding.ASCII.GetString(str, 0, len);
			}
		}

		public void SetSerialNumber(string serialNumber)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 22;
				_Core.WriteMessageBegin(22);
				// Same encoding as SetPartNumber with a 12-byte limit.
				byte[] b = System.Text.Encoding.ASCII.GetBytes(serialNumber);
				if (b.Length > 12) {
					throw new Exception(string.Format("Sent string length of {0} for serialNumber exceeds maximum size of 12", b.Length));
				}
				for (int i = 0; i < b.Length; ++i) {
					_Core.WriteByte(b[i]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetSerialNumber()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 9;
				_Core.WriteMessageBegin(9);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// Same decoding as GetPartNumber with a 13-byte buffer, so at most 12 characters.
				byte[] str = new byte[13];
				int len = 0;
				while (len < str.Length && (str[len] = _Core.ReadByte()) != 0) {
					len++;
				}
				if (len == str.Length) {
					throw new Exception("Received string length for retVal exceeds maximum size of 12");
				}
				return System.Text.Encoding.ASCII.GetString(str, 0, len);
			}
		}

		public void SetCalData(CalData calData)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 15;
				_Core.WriteMessageBegin(15);
				// CalData writes its own fields into the Core buffer between begin and end.
				calData.Write(_Core);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public CalData GetCalData()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 4;
				_Core.WriteMessageBegin(4);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new CalData().Read(_Core);
			}
		}

		public void ClearAlarms()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 2;
				_Core.WriteMessageBegin(2);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public bool SendData(FileData data)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 13;
				_Core.WriteMessageBegin(13);
				data.Write(_Core);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// The result is the bool the reply carries right after its id.
				return _Core.ReadBool();
			}
		}

		public uint GetCalStorageSize()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 5;
				_Core.WriteMessageBegin(5);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return _Core.ReadUInt32();
			}
		}

		public FileData GetData(uint offset)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 6;
				_Core.WriteMessageBegin(6);
				// The offset goes out as four big-endian bytes.
				_Core.WriteUInt32(offset);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new FileData().Read(_Core);
			}
		}

		public void SetRfIndicator(bool on)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 21;
				_Core.WriteMessageBegin(21);
				_Core.WriteBool(on);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public bool GetRfIndicator()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 8;
				_Core.WriteMessageBegin(8);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return _Core.ReadBool();

			}
		}

		public SynthInfo SynthPoll(Synth device)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 25;
				_Core.WriteMessageBegin(25);
				// Only the low 8 bits of the device value reach the wire.
				_Core.WriteByte((byte)device);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new SynthInfo().Read(_Core);
			}
		}

		public void SetFrequency(Synth device, uint freq_kHz)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 16;
				_Core.WriteMessageBegin(16);
				_Core.WriteByte((byte)device);
				_Core.WriteUInt32(freq_kHz);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetOutputPower(Synth device, OutputPower power)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 19;
				_Core.WriteMessageBegin(19);
				_Core.WriteByte((byte)device);
				_Core.WriteByte((byte)power);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetMode(Synth device, SynthMode mode)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 17;
				_Core.WriteMessageBegin(17);
				_Core.WriteByte((byte)device);
				_Core.WriteByte((byte)mode);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSweepPoint(uint rxFreq_kHz, uint rlFreq_kHz, ushort samples)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 23;
				_Core.WriteMessageBegin(23);
				// The payload is two big-endian uint32 frequencies then a uint16 sample count, 10
				// bytes after the id.
				_Core.WriteUInt32(rxFreq_kHz);
				_Core.WriteUInt32(rlFreq_kHz);
				_Core.WriteUInt16(samples);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetNumberSamples(ushort samples)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 18;
				_Core.WriteMessageBegin(18);
				_Core.WriteUInt16(samples);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public RxInfo RxPoll(ushort timeout)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 12;
				_Core.WriteMessageBegin(12);
				// The timeout is only forwarded in the payload; this call still waits on _Event
				// without a limit of its own.
				_Core.WriteUInt16(timeout);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new RxInfo().Read(_Core);
			}
		}

		public SwitchState GetSwitchState()
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 10;
				_Core.WriteMessageBegin(10);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new SwitchState().Read(_Core);
			}
		}


		public void SetSwitchState(SwitchState state)
		{
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 24;
				_Core.WriteMessageBegin(24);
				state.Write(_Core);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void IssueReset()
		{
			lock (_Lock)
			{
				CheckForErrors();
				_ResponseID = 1;
				_Core.WriteMessageBegin(1);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Stores a ConnectionException and sets _Event so a request blocked in WaitOne wakes and
		/// throws it from CheckForErrors. It then clears the expectation and passes the original
		/// args on to Closed.
		/// </summary>
		private void _Core_Closed(object sender, ClosedEventArgs e)
		{
			_Closed = true;
			_Exception = new Gardezo.Platform.ConnectionException(e.Message);
			_ResponseID = -1;
			_Event.Set();
			if (Closed != null) {
				Closed(this, e);
			}
		}

		/// <summary>
		/// Runs for each message the Core receives once established, after the Core has pointed its
		/// read buffer at it. Only the id byte is consumed here; the payload is left for the
		/// waiting request method.
		/// </summary>
		private void _Core_MessageReceived()
		{

			try {
				byte id = _Core.ReadMessageBegin();

				// Id 0 while a request is pending is an error reply whose next byte is the
				// exception type. Awaiting 7, a reply with id 7 passes, id 0 becomes
				// ProtomanException and id 9 becomes a mismatch. With nothing pending (-1), every
				// message, id 0 included, is a mismatch.
				if (_ResponseID != -1 && id == 0) {
					_Exception = new ProtomanException((ProtomanException.ExceptionType)_Core.ReadByte());
				}
				else if (_ResponseID != id) {
					_Exception = new Exception(String.Format("Received message id {0}, expecting {1}", id, _ResponseID));
				}
			}
			catch (Exception ex) {
				_Exception = ex;
			}

			// Runs after an error as well, so the request thread is always woken.
			_ResponseID = -1;
			_Event.Set();
		}

		/// <summary>
		/// Hands each stored error over once. The event is reset before throwing so a Set left by
		/// the failing message cannot release the next request's WaitOne ahead of its own reply. A
		/// closed connection is reported only when no stored error is pending, so the more specific
		/// error wins.
		/// </summary>
		private void CheckForErrors()
		{

			if (_Exception != null) {
				Exception tempException = _Exception;
				_Exception = null;
				_Event.Reset();
				throw tempException;
			}

			if (_Closed) {
				throw new Gardezo.Platform.ConnectionException("Connection closed");
			}
		}
	}
}
