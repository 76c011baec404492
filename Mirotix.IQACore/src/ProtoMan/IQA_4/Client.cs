/*
 * Client side of the IQA 4 request/reply protocol. Each public command takes _Lock, writes one
 * message through Core whose first byte is its command id, and blocks on _Event until a reply or a
 * link closure wakes it. It then reads any reply fields from the same Core. Replies go through
 * _Core_MessageReceived, which checks the reply id against _ResponseID. Any error, whether a
 * device error, an id mismatch or a closure, is stored in _Exception and rethrown by
 * CheckForErrors on the request thread. Open has to succeed first, because commands use the Core
 * it builds and fail with "Connection closed" until then.
 */
using System;
using System.Text;
using System.Reflection;
using System.Threading;
using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;
namespace ProtoMan.IQA_4 {
	public class Client {
		/// <summary>
		/// Version string this side reports; Core parses the peer's reply with the same leading
		/// "2;" field.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;IQA;4;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
		private object _Lock = new object();
		/// <summary>
		/// Set once per reply or closure. The request thread waits on it while holding _Lock, so at
		/// most one request is outstanding.
		/// </summary>
		private AutoResetEvent _Event = new AutoResetEvent(false);
		private Core _Core;
		/// <summary>
		/// Reply id the pending request expects; -1 means nothing is pending, and then an id 0
		/// message counts as a plain mismatch rather than a device error.
		/// </summary>
		private int _ResponseID;
		/// <summary>
		/// Starts true, so a command sent before Open throws "Connection closed" from
		/// CheckForErrors.
		/// </summary>
		private bool _Closed;
		/// <summary>
		/// Carries a failure from the event handlers to the request thread; CheckForErrors clears
		/// it when it throws it.
		/// </summary>
		private Exception _Exception;
		private Stream _Stream;
		private bool _Debug;
		public event EventHandler<ClosedEventArgs> Closed;
		public delegate void CommandEventHandler(string name, int count, int idleTime_ms, int waitTime_ms, int runTime_ms, string exception);
		public event CommandEventHandler Command;
		readonly private Logger _Logger = new Logger(null, true);
		/// <summary>
		/// A null logger keeps the default Logger. A null stream is accepted here, but Open and
		/// CheckPower then throw ConnectionException.
		/// </summary>
		internal Client(Mirotix.Platform.ProtoMan.Stream aStream, bool debug, Logger logger) {
			_ResponseID = -1;
			_Closed = true;
			_Exception = null;
			_Stream = aStream;
			_Debug = debug;
			if (null != logger) {
				_Logger = logger;
			}
		}
		public virtual VersionInfo Open() {
			if (null == _Stream) {
				throw new ConnectionException("No communications layer provided");
			}
			// Each Open builds a fresh Core and Link; the logger reaches the Link only when debug
			// is set.
			_Core = new Core(new Link(_Stream, _Debug ? _Logger : null));
			_Core.Closed += new EventHandler<ClosedEventArgs>(_Core_Closed);
			_Core.MessageReceived += new Core.MessageReceivedEventhandler(_Core_MessageReceived);
			lock (_Lock) {
				// Drops any signal or error left from an earlier connection, so the first command
				// neither wakes early nor rethrows an old failure.
				_Event.Reset();
				_Closed = false;
				_Exception = null;
				VersionInfo versionInfo;
				try {
					versionInfo = _Core.Open();
				}
				finally {
					// Runs even when the handshake throws, so _Closed matches the real link state
					// and later commands fail fast.
					_Closed = !_Core.IsOpen();
				}
				// A closure during the handshake leaves a ConnectionException in _Exception, and
				// it is thrown here even though Core.Open returned.
				CheckForErrors();
				return versionInfo;
			}
		}
		public virtual bool CheckPower() {
			if (null == _Stream) {
				throw new ConnectionException("No communications layer provided");
			}
			// An open Core is kept, so commands go on being answered on it. Any other Core is
			// replaced without subscribing to its events; Open has to be called afterwards.
			lock (_Lock) {
				if (!IsOpen()) {
					_Core = new Core(new Link(_Stream, _Debug ? _Logger : null));
				}
				return _Core.CheckPower();
			}
		}
		public bool IsOpen() {
			return null != _Core && _Core.IsOpen();
		}
		public virtual void Close() {
			if (_Core != null) {
				_Core.Close();
			}
		}
		public virtual void Terminate(string message) {
			if (_Core != null) {
				_Core.Terminate(message);
			}
		}
		public virtual Info Poll() {
			lock (_Lock) {
				CheckForErrors();
				// Every command follows this order. The expected id is set before writing, because
				// the reply handler can run as soon as the message is sent. After waking, errors
				// are checked before reading reply fields, which continue from where the handler's
				// ReadMessageBegin stopped.
				_ResponseID = 7;
				_Core.WriteMessageBegin((byte)7);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new Info().Read(_Core);
			}
		}
		public virtual void SetPartNumber(string pnum) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 14;
				_Core.WriteMessageBegin((byte)14);
				byte[] pnume = Encoding.ASCII.GetBytes(pnum);
				// At most 16 ASCII bytes, plus the zero terminator written below; a longer string
				// throws before WriteMessageEnd, so nothing is sent.
				if (pnume.Length > 16) {
					throw new Exception(string.Format("Sent string length of {0} for pnum exceeds maximum size of 16", pnume.Length));
				}
				for (int aa = 0; aa < pnume.Length; ++aa) {
					_Core.WriteByte(pnume[aa]);
				}
				_Core.WriteByte(0);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual string GetPartNumber() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 4;
				_Core.WriteMessageBegin((byte)4);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// Seventeen slots hold 16 characters plus the terminator. Reply bytes 'A','B',0
				// stop the loop at bytes_i = 2 and return "AB"; 17 non-zero bytes leave bytes_i =
				// 17 and throw.
				byte[] bytes = new byte[17];
				int bytes_i = 0;
				while (bytes_i < bytes.Length && (bytes[bytes_i] = _Core.ReadByte()) != 0) {
					++bytes_i;
				}
				if (bytes_i == bytes.Length) {
					throw new Exception("Received string length for retVal exceeds maximum size of 16");
				}
				return Encoding.ASCII.GetString(bytes, 0, bytes_i);
			}
		}
		public virtual void SetBeeper(bool on, ushort interval) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 10;
				_Core.WriteMessageBegin((byte)10);
				_Core.WriteBool(on);
				// The interval follows the one-byte flag as two big-endian bytes.
				_Core.WriteUInt16(interval);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void ClearAlarms() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 2;
				_Core.WriteMessageBegin((byte)2);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void Shutdown() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 19;
				_Core.WriteMessageBegin((byte)19);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual TxInfo TxPoll(Tx device) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 25;
				_Core.WriteMessageBegin((byte)25);
				// The Tx value is sent as a single byte.
				_Core.WriteByte((byte)device);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new TxInfo().Read(_Core);
			}
		}
		public virtual void HPAEnable(Tx device, bool on) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 6;
				_Core.WriteMessageBegin((byte)6);
				_Core.WriteByte((byte)device);
				_Core.WriteBool(on);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SetFETBiasFactor(Tx device, float[] factor) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 11;
				_Core.WriteMessageBegin((byte)11);
				_Core.WriteByte((byte)device);
				// Sent as a one-byte count followed by 4 bytes per float. The limit of 5 entries
				// makes 21 bytes after the device byte.
				if (factor.Length > 5) {
					throw new Exception(string.Format("Sent array length of {0} for factor exceeds maximum size of 5", factor.Length));
				}
				_Core.WriteByte((byte)factor.Length);
				for (int aa = 0; aa < factor.Length; ++aa) {
					_Core.WriteSingle(factor[aa]);
				}
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual float[] GetFETBiasFactor(Tx device) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 3;
				_Core.WriteMessageBegin((byte)3);
				_Core.WriteByte((byte)device);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// Reply layout mirrors SetFETBiasFactor: a count byte, then that many floats.
				float[] vals = new float[(int)_Core.ReadByte()];
				if (vals.Length > 5) {
					throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 5", vals.Length));
				}
				for (int vals_i = 0; vals_i < vals.Length; ++vals_i) {
					vals[vals_i] = _Core.ReadSingle();
				}
				return vals;
			}
		}
		public virtual void SetToneSwitchState(Tx device, bool on) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 18;
				_Core.WriteMessageBegin((byte)18);
				_Core.WriteByte((byte)device);
				_Core.WriteBool(on);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SetAttenuatorValue(Tx device, ushort value) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 9;
				_Core.WriteMessageBegin((byte)9);
				_Core.WriteByte((byte)device);
				_Core.WriteUInt16(value);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual IQA_4.SynthInfo SynthPoll(Synth device) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 24;
				_Core.WriteMessageBegin((byte)24);
				_Core.WriteByte((byte)device);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new SynthInfo().Read(_Core);
			}
		}
		public virtual void SetFrequency(IQA_4.Synth device, ulong freq) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 12;
				_Core.WriteMessageBegin((byte)12);
				_Core.WriteByte((byte)device);
				// The frequency goes out as 8 big-endian bytes after the device byte.
				_Core.WriteUInt64(freq);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SetFrequencyStep(Synth device, uint fstep) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 13;
				_Core.WriteMessageBegin((byte)13);
				_Core.WriteByte((byte)device);
				_Core.WriteUInt32(fstep);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SynthEnable(IQA_4.Synth device, bool on) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 23;
				_Core.WriteMessageBegin((byte)23);
				_Core.WriteByte((byte)device);
				_Core.WriteBool(on);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual uint GetSynthRegVal(Synth device, byte reg) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 5;
				_Core.WriteMessageBegin((byte)5);
				_Core.WriteByte((byte)device);
				_Core.WriteByte(reg);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				// The register value is the four big-endian bytes after the reply id.
				return _Core.ReadUInt32();
			}
		}
		public virtual RxInfo RxPoll() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 8;
				_Core.WriteMessageBegin((byte)8);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new RxInfo().Read(_Core);
			}
		}
		public virtual void SetReceiverAttenuation(byte att) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 15;
				_Core.WriteMessageBegin((byte)15);
				_Core.WriteByte(att);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SetReceiverBand(bool high) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 16;
				_Core.WriteMessageBegin((byte)16);
				_Core.WriteBool(high);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void SetSweepPoint(SweepPoint point) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 17;
				_Core.WriteMessageBegin((byte)17);
				// SweepPoint serialises its own fields into the message opened above.
				point.Write(_Core);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void StopSweep() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 20;
				_Core.WriteMessageBegin((byte)20);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual SweepInfo SweepPoll() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 21;
				_Core.WriteMessageBegin((byte)21);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
				return new SweepInfo().Read(_Core);
			}
		}
		public virtual void Switch10MHz(bool on) {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 22;
				_Core.WriteMessageBegin((byte)22);
				_Core.WriteBool(on);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		public virtual void IssueReset() {
			lock (_Lock) {
				CheckForErrors();
				_ResponseID = 1;
				_Core.WriteMessageBegin((byte)1);
				_Core.WriteMessageEnd();
				_Event.WaitOne();
				CheckForErrors();
			}
		}
		/// <summary>
		/// Marks the connection closed and stores a ConnectionException carrying the closure
		/// message. It then wakes any waiting request, so the request throws instead of blocking,
		/// and only then raises Closed.
		/// </summary>
		private void _Core_Closed(object sender, ClosedEventArgs e) {
			_Closed = true;
			_Exception = new ConnectionException(e.Message);
			_ResponseID = -1;
			_Event.Set();
			OnClosed(e);
		}
		private void _Core_MessageReceived() {
			try {
				byte responseID = _Core.ReadMessageBegin();
				// While a request is pending, reply id 0 is the device's error reply and its next
				// byte is the ProtoManException type. Any other id that differs from the expected
				// one becomes a mismatch error.
				if (_ResponseID != -1 && responseID == 0) {
					_Exception = new ProtoManException((ProtoManException.ExceptionType)_Core.ReadByte());
				}
				else if (_ResponseID != responseID) {
					_Exception = new Exception(String.Format("Received message id {0}, expecting {1}", responseID, _ResponseID));
				}
			}
			catch (Exception e) {
				// Read failures are stored, not thrown, so the waiting request still wakes and
				// rethrows them.
				_Exception = e;
			}
			// Back to "nothing pending", so a late or unsolicited message is reported as a
			// mismatch.
			_ResponseID = -1;
			_Event.Set();
		}
		private void CheckForErrors() {
			if (null != _Exception) {
				Exception e = _Exception;
				_Exception = null;
				// Clears a signal left from the same failure, such as a closure after an error
				// reply, so the next request waits for its own reply.
				_Event.Reset();
				throw e;
			}
			if (_Closed) {
				throw new ConnectionException("Connection closed");
			}
		}
		private void OnClosed(ClosedEventArgs e) {
			// Copied to a local so an unsubscribe between the null check and the call cannot leave
			// it null.
			EventHandler<ClosedEventArgs> handler = Closed;
			if (handler != null)
				handler(this, e);
		}
	}
}
