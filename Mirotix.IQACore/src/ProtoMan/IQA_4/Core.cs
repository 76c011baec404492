/*
 * Frames IQA 4 messages over a Link and runs the connection handshake. Open enters
 * VERSION_INFO_WAIT, opens the link and blocks until the first incoming message is parsed as the
 * peer's version string or the link closes; Accept is the answering side and sends its own version
 * string. Once ESTABLISHED, each incoming message becomes the read buffer, MessageReceived fires,
 * and callers take fields in order with the Read methods. Outgoing messages are built in a
 * 255-byte buffer by WriteMessageBegin, Write calls and WriteMessageEnd. Integers travel
 * big-endian, while floats and doubles use BitConverter's machine byte order.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Mirotix.Platform.ProtoMan;
namespace ProtoMan.IQA_4 {
	internal class Core {
		private enum State {
			VERSION_INFO_WAIT,
			ESTABLISHED,
			CLOSED
		};
		private Link m_link;
		private State m_state;
		/// <summary>
		/// Releases Open when the version message arrives or the link closes, whichever comes
		/// first.
		/// </summary>
		private AutoResetEvent m_openResetEvent;
		/// <summary>
		/// Reused for every outgoing message; writing more than MAX_LENGTH bytes fails with
		/// IndexOutOfRangeException from the array.
		/// </summary>
		private byte[] m_write;
		private int m_writePos;
		/// <summary>
		/// The latest message received while ESTABLISHED; the next message replaces it rather than
		/// queueing behind it.
		/// </summary>
		private byte[] m_read;
		private int m_readPos;
		private const int MAX_LENGTH = 255;
		/// <summary>
		/// Holds either the parsed VersionInfo or the Exception from a bad version string, so Open
		/// knows whether to return or throw.
		/// </summary>
		private object m_versionInfo;
		public Core(Link link) {
			m_link = link;
			// Subscribed here, before any handler added later through the Closed event, which
			// attaches straight to the link; multicast order therefore runs OnLinkClosed first.
			m_link.Closed += new EventHandler<ClosedEventArgs>(OnLinkClosed);
			m_link.MessageReceived += new Link.MessageReceivedEventhandler(OnLinkMessageReceived);
			m_state = State.CLOSED;
			m_openResetEvent = new AutoResetEvent(false);
			m_write = new byte[MAX_LENGTH];
			m_writePos = 0;
			m_read = null;
			m_readPos = 0;
			m_versionInfo = null;
		}
		/// <summary>
		/// Forwards subscriptions to the link's own Closed event instead of wrapping it.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed {
			add { m_link.Closed += value; }
			remove { m_link.Closed -= value; }
		}
		public event MessageReceivedEventhandler MessageReceived;

		private void OnLinkClosed(object sender, ClosedEventArgs e) {
			// Releases Open if the link closes before the version message; m_versionInfo then
			// stays null.
			m_state = State.CLOSED;
			m_openResetEvent.Set();
		}
		private void OnLinkMessageReceived(byte[] message) {
			switch (m_state) {
			case State.VERSION_INFO_WAIT: {
					string msg_str = null;
					try {
						msg_str = Encoding.ASCII.GetString(message);
						// "2;" is prepended before parsing, and the state becomes ESTABLISHED only
						// if parsing succeeds.
						m_versionInfo = new VersionInfo("2;" + msg_str);
						m_state = State.ESTABLISHED;
					}
					catch (Exception e) {
						// On a parse failure the state stays VERSION_INFO_WAIT and Open throws
						// this exception.
						m_versionInfo = new Exception(string.Format("Invalid version info '{0}'.", msg_str), e);
					}
					m_openResetEvent.Set();
					break;
				}
			case State.ESTABLISHED:
				// Handled synchronously: MessageReceived handlers read from position 0 before this
				// returns.
				m_read = message;
				m_readPos = 0;
				OnMessageReceived();
				break;
			case State.CLOSED:
				break;
			}
		}
		public void Accept(VersionInfo versionInfo) {
			m_link.Accept();
			if (m_link.IsOpen()) {
				// The three fields are joined with ';'; the receiving side's OnLinkMessageReceived
				// prepends "2;" before parsing.
				string msg = string.Format("{0};{1};{2}", versionInfo.ProtocolName, versionInfo.ProtocolVersion, versionInfo.SoftwareVersion);
				m_link.SendMessage(Encoding.ASCII.GetBytes(msg));
				m_state = State.ESTABLISHED;
			}
		}
		public VersionInfo Open() {
			// The state is set before the link opens, so a message that arrives at once is taken
			// as the version string.
			m_state = State.VERSION_INFO_WAIT;
			m_versionInfo = null;
			m_openResetEvent.Reset();
			m_link.Open();
			// Waits only if the link opened; otherwise m_versionInfo stays null and Open returns
			// null.
			if (m_link.IsOpen()) {
				m_openResetEvent.WaitOne();
			}
			if (m_versionInfo is Exception) {
				// The link is closed before a bad version string is thrown.
				Close();
				throw m_versionInfo as Exception;
			}
			return m_versionInfo as VersionInfo;
		}
		public bool CheckPower() {
			return m_link.CheckPower();
		}
		public bool IsOpen() {
			// Both the link and the handshake must be up.
			return m_link.IsOpen() && State.ESTABLISHED == m_state;
		}
		public void Close() {
			m_link.Close();
		}
		public void Terminate(string message) {
			m_link.Terminate(message);
		}
		public void WriteMessageBegin(byte id) {
			m_writePos = 0;
			// Byte 0 of every message is its id; starting a message discards anything written but
			// not sent.
			m_write[m_writePos++] = id;
		}
		public void WriteMessageEnd() {
			// Only the m_writePos bytes used are sent. WriteMessageBegin(9), WriteByte(d) and
			// WriteUInt16(0x1234) send 4 bytes: 9, d, 0x12, 0x34.
			byte[] message = new byte[m_writePos];
			Array.Copy(m_write, message, m_writePos);
			m_link.SendMessage(message);
		}
		public void WriteBool(bool b) {
			m_write[m_writePos++] = (byte)(b ? 1 : 0);
		}
		public void WriteByte(byte b) {
			m_write[m_writePos++] = b;
		}
		public void WriteSByte(sbyte sb) {
			m_write[m_writePos++] = (byte)sb;
		}
		public void WriteInt16(short i16) {
			// High byte first.
			m_write[m_writePos++] = (byte)(0xff & (i16 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (i16));
		}
		public void WriteUInt16(ushort ui16) {
			m_write[m_writePos++] = (byte)(0xff & (ui16 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (ui16));
		}
		public void WriteInt32(int i32) {
			m_write[m_writePos++] = (byte)(0xff & (i32 >> 24));
			m_write[m_writePos++] = (byte)(0xff & (i32 >> 16));
			m_write[m_writePos++] = (byte)(0xff & (i32 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (i32));
		}
		public void WriteUInt32(uint ui32) {
			m_write[m_writePos++] = (byte)(0xff & (ui32 >> 24));
			m_write[m_writePos++] = (byte)(0xff & (ui32 >> 16));
			m_write[m_writePos++] = (byte)(0xff & (ui32 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (ui32));
		}
		public void WriteInt64(long i64) {
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 56));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 48));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 40));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 32));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 24));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 16));
			m_write[m_writePos++] = (byte)(0xff & (i64 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (i64));
		}
		public void WriteUInt64(ulong ui64) {
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 56));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 48));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 40));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 32));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 24));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 16));
			m_write[m_writePos++] = (byte)(0xff & (ui64 >> 8));
			m_write[m_writePos++] = (byte)(0xff & (ui64));
		}
		public void WriteSingle(float f) {
			// Bytes come in BitConverter's machine order, unlike the integer writers; ReadSingle
			// decodes them the same way.
			byte[] bFloat = BitConverter.GetBytes(f);
			m_write[m_writePos++] = bFloat[0];
			m_write[m_writePos++] = bFloat[1];
			m_write[m_writePos++] = bFloat[2];
			m_write[m_writePos++] = bFloat[3];
		}
		public void WriteDouble(double d) {
			byte[] bDouble = BitConverter.GetBytes(d);
			m_write[m_writePos++] = bDouble[0];
			m_write[m_writePos++] = bDouble[1];
			m_write[m_writePos++] = bDouble[2];
			m_write[m_writePos++] = bDouble[3];
			m_write[m_writePos++] = bDouble[4];
			m_write[m_writePos++] = bDouble[5];
			m_write[m_writePos++] = bDouble[6];
			m_write[m_writePos++] = bDouble[7];
		}
		public byte ReadMessageBegin() {
			// The Client reads the id inside its MessageReceived handler, so its later reads start
			// at position 1.
			return m_read[m_readPos++];
		}
		public void ReadMessageEnd() {
		}
		public bool ReadBool() {
			return m_read[m_readPos++] != 0;
		}
		public byte ReadByte() {
			return m_read[m_readPos++];
		}
		public sbyte ReadSByte() {
			return (sbyte)m_read[m_readPos++];
		}
		public short ReadInt16() {
			// Bytes 0xFF, 0xFE combine to 0xFFFE, which the cast to short turns into -2.
			short i16 = (short)(m_read[m_readPos++] << 8 |
								m_read[m_readPos++]);
			return i16;
		}
		public ushort ReadUInt16() {
			ushort ui16 = (ushort)(m_read[m_readPos++] << 8 |
									m_read[m_readPos++]);
			return ui16;
		}
		public int ReadInt32() {
			int i32 = (m_read[m_readPos++] << 24 |
							m_read[m_readPos++] << 16 |
							m_read[m_readPos++] << 8 |
							m_read[m_readPos++]);
			return i32;
		}
		public uint ReadUInt32() {
			uint ui32 = (uint)(m_read[m_readPos++] << 24 |
								m_read[m_readPos++] << 16 |
								m_read[m_readPos++] << 8 |
								m_read[m_readPos++]);
			return ui32;
		}
		public long ReadInt64() {
			// Each byte is widened to ulong first, since shifting an int by 32 or more uses only
			// the low 5 bits of the count.
			long i64 = (long)((ulong)m_read[m_readPos++] << 56 |
								(ulong)m_read[m_readPos++] << 48 |
								(ulong)m_read[m_readPos++] << 40 |
								(ulong)m_read[m_readPos++] << 32 |
								(ulong)m_read[m_readPos++] << 24 |
								(ulong)m_read[m_readPos++] << 16 |
								(ulong)m_read[m_readPos++] << 8 |
								m_read[m_readPos++]);
			return i64;
		}
		public ulong ReadUInt64() {
			ulong ui64 = (ulong)m_read[m_readPos++] << 56 |
								(ulong)m_read[m_readPos++] << 48 |
								(ulong)m_read[m_readPos++] << 40 |
								(ulong)m_read[m_readPos++] << 32 |
								(ulong)m_read[m_readPos++] << 24 |
								(ulong)m_read[m_readPos++] << 16 |
								(ulong)m_read[m_readPos++] << 8 |
								m_read[m_readPos++];
			return ui64;
		}
		public float ReadSingle() {
			// Reads 4 bytes in machine order at the current position, matching WriteSingle.
			var f = BitConverter.ToSingle(m_read, m_readPos);
			m_readPos += 4;
			return f;
		}
		public double ReadDouble() {
			var d = BitConverter.ToDouble(m_read, m_readPos);
			m_readPos += 8;
			return d;
		}
		/// <summary>
		/// Calls are compiled only in DEBUG builds; it throws with the buffer contents when count
		/// more bytes would not fit.
		/// </summary>
		[Conditional("DEBUG")]
		[DebuggerStepThrough ()]
		private void VerifyWriteLength(int count) {
			if (m_writePos + count > m_write.Length) {
				throw new IndexOutOfRangeException(string.Format("Write exceeded packet size. Write buffer data = {0}, length = {1}, position = {2}, count = {3}",
					BitConverter.ToString(m_write, 0, m_writePos), m_write.Length, m_writePos, count));
			}
		}
		[Conditional("DEBUG")]
		[DebuggerStepThrough ()]
		private void VerifyReadLength(int count) {
			if (m_readPos + count > m_read.Length) {
				throw new IndexOutOfRangeException(string.Format("Read exceeded packet size. Read buffer data = {0}, length = {1}, position = {2}, count = {3}",
					BitConverter.ToString(m_read), m_read.Length, m_readPos, count));
			}
		}
		private void OnMessageReceived() {
			// Copied to a local so an unsubscribe between the check and the call cannot leave it
			// null.
			MessageReceivedEventhandler handler = MessageReceived;
			if (null != handler) {
				handler();
			}
		}
		internal delegate void MessageReceivedEventhandler();

	}
}
