/*
 * Frames messages over a Link. Each outgoing message is an id byte plus fields packed into a
 * reused 255-byte buffer. Each incoming message becomes the current read buffer, which the Read
 * methods walk with a cursor. A small state machine gates input: after Open, the first message is
 * taken as the peer's version string, and only once ESTABLISHED are messages passed on through
 * MessageReceived. Integers are big-endian, while floats and doubles use BitConverter's byte
 * order. The cursors are not locked, so callers serialise access, as Client does with its lock.
 */
using Gardezo.Platform.Protoman;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Gardezo.RtfCore.Protoman.Rtf
{
	/**
	 * MessageBegin/MessageEnd bookend a read or write sequence,
	 *    thereby indicating synchronization between server
	 *    and client
	 *    
	 * Read/write the primitive types
	 *    bool, byte, short, int, long, float, double
	 */
	internal class Core
	{
		private Link m_link;
		private State m_state;
		/// <summary>
		/// Released by the version reply or by a link close, so Open never waits past either.
		/// </summary>
		private AutoResetEvent m_openResetEvent;
		/// <summary>
		/// Reused for every outgoing message; m_writePos is both cursor and length.
		/// </summary>
		private byte[] m_write;
		private int m_writePos;
		/// <summary>
		/// The last message received while established. It is replaced on each new message, so it
		/// has to be decoded before the next one arrives.
		/// </summary>
		private byte[] m_read;
		private int m_readPos;
		/// <summary>
		/// Holds a VersionInfo after a good handshake, an Exception for an unparsable one, or null
		/// if none arrived.
		/// </summary>
		private object m_versionInfo;

		/// <summary>
		/// A message longer than this, id included, throws IndexOutOfRangeException from the array
		/// write.
		/// </summary>
		private const int MAX_LENGTH = 255;

		internal delegate void MessageReceivedEventhandler();

		private enum State
        {
			VERSION_INFO_WAIT,
			ESTABLISHED,
			CLOSED
        }

		public Core(Link link)
		{
			m_link = link;
			// Subscribed before anything added later through Closed, so state is already CLOSED
			// when those handlers run.
			m_link.Closed += OnLinkClosed;
			m_link.MessageReceived += OnLinkMessageReceived;
			m_state = State.CLOSED;
			m_openResetEvent = new AutoResetEvent(false);
			m_write = new byte[MAX_LENGTH];
			m_writePos = 0;
			m_read = null;
			m_readPos = 0;
			m_versionInfo = null;
		}

		public event EventHandler<ClosedEventArgs> Closed {
			// Subscriptions go straight to the Link, so handlers receive the Link's own
			// ClosedEventArgs.
			add { m_link.Closed += value; }
			remove { m_link.Closed -= value; }
		}
		public event MessageReceivedEventhandler MessageReceived;

		#region link events

		private void OnLinkClosed(object sender, ClosedEventArgs e)
		{
			m_state = State.CLOSED;
			m_openResetEvent.Set();
		}

		private void OnLinkMessageReceived(byte[] message)
		{
			switch (m_state) {
				case State.VERSION_INFO_WAIT: {
					string s = null;
					try {
						s = System.Text.Encoding.ASCII.GetString(message);
						// The peer's text is parsed with "2;" in front. A parse failure is stored
						// rather than thrown, so it reaches the thread in Open instead of the
						// link's thread, and the state stays VERSION_INFO_WAIT.
						m_versionInfo = new VersionInfo("2;" + s);
						m_state = State.ESTABLISHED;
					}
					catch (Exception e1) {
						m_versionInfo = new Exception("Invalid version info '" + s + "'.", e1);
					}
					m_openResetEvent.Set();
					break;
				}
				case State.ESTABLISHED: {
					// The cursor restarts at 0, so the handler's first read is the id byte.
					m_read = message;
					m_readPos = 0;

					MessageReceivedEventhandler handler = MessageReceived;
					if (handler != null) {
						handler();
					}
					break;
				}
				case State.CLOSED: {
					break;
				}
			}
		}

		#endregion link events

		#region connection

		/// <summary>
		/// Counterpart of Open for the accepting side. This side sends its version as name;protocol
		/// version;software version and becomes established without waiting for a reply. The state
		/// is unchanged if the link did not open.
		/// </summary>
		public void Accept(VersionInfo versionInfo)
		{
			m_link.Accept();
			if (m_link.IsOpen()) {
				string value = versionInfo.ProtocolName + ";" +
					versionInfo.ProtocolVersion + ";" +
					versionInfo.SoftwareVersion;
				m_link.SendMessage(System.Text.Encoding.ASCII.GetBytes(value));
				m_state = State.ESTABLISHED;
			}
		}

		#endregion connection

		#region client service

		/// <summary>
		/// State and event are reset before the link opens, so a version reply arriving during
		/// m_link.Open is handled. The wait is skipped if the link failed to open, and the result
		/// is then null. An invalid version string closes the link and is rethrown here.
		/// </summary>
		public VersionInfo Open()
		{
			m_state = State.VERSION_INFO_WAIT;
			m_versionInfo = null;
			m_openResetEvent.Reset();
			m_link.Open();
			if (m_link.IsOpen()) {
				m_openResetEvent.WaitOne();
			}

			if (m_versionInfo is Exception) {
				Close();
				throw (m_versionInfo as Exception);
			}

			return m_versionInfo as VersionInfo;
		}

		public bool CheckPower()
		{
			return m_link.CheckPower();
		}

		public bool IsOpen()
		{
			// A link that is open but still waiting for the version counts as not open.
			return (m_link.IsOpen() && State.ESTABLISHED == m_state);
		}

		public void Close()
		{
			m_link.Close();
		}

		public void Terminate(string message)
		{
			m_link.Terminate(message);
		}

		#endregion client service

		#region write

		public void WriteMessageBegin(byte id)
		{
			// Resetting the cursor discards any unsent bytes and puts the id first.
			m_writePos = 0;
			m_write[m_writePos++] = id;
		}

		public void WriteMessageEnd()
		{
			// Only the m_writePos bytes written are copied, so the buffer can be reused for the
			// next message at once.
			var wrData = new byte[m_writePos];
			System.Array.Copy(m_write, wrData, m_writePos);
			m_link.SendMessage(wrData);
		}

		#region primitive

		public void WriteBool(bool b) { m_write[m_writePos++] = (byte)(b ? 1 : 0); }

		public void WriteByte(byte b) { m_write[m_writePos++] = b; }

		public void WriteSByte(sbyte sb) { m_write[m_writePos++] = (byte)sb; }

		public void WriteInt16(short i16)
		{
			// Most significant byte first: 0x1234 goes out as 0x12 0x34.
			m_write[m_writePos++] = (byte)((i16 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((i16 >> 0) & 0xFF);
		}

		public void WriteUInt16(ushort ui16)
		{
			m_write[m_writePos++] = (byte)((ui16 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((ui16 >> 0) & 0xFF);
		}

		public void WriteInt32(int i32)
		{
			// The shift is arithmetic, but masking each byte makes -2 go out as FF FF FF FE.
			m_write[m_writePos++] = (byte)((i32 >> 24) & 0xFF);
			m_write[m_writePos++] = (byte)((i32 >> 16) & 0xFF);
			m_write[m_writePos++] = (byte)((i32 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((i32 >> 0) & 0xFF);
		}

		public void WriteUInt32(uint ui32)
		{
			m_write[m_writePos++] = (byte)((ui32 >> 24) & 0xFF);
			m_write[m_writePos++] = (byte)((ui32 >> 16) & 0xFF);
			m_write[m_writePos++] = (byte)((ui32 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((ui32 >> 0) & 0xFF);
		}

		public void WriteInt64(long i64)
		{
			m_write[m_writePos++] = (byte)((i64 >> 56) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 48) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 40) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 32) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 24) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 16) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((i64 >> 0) & 0xFF);
		}

		public void WriteUInt64(ulong ui64)
		{
			m_write[m_writePos++] = (byte)((ui64 >> 56) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 48) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 40) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 32) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 24) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 16) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 8) & 0xFF);
			m_write[m_writePos++] = (byte)((ui64 >> 0) & 0xFF);
		}

		public void WriteSingle(Single f) 
		{
			// Byte order follows the machine through BitConverter rather than being forced
			// big-endian like the integers; ReadSingle reads it back the same way.
			byte[] byteArray = BitConverter.GetBytes(f);
			m_write[m_writePos++] = byteArray[0];
			m_write[m_writePos++] = byteArray[1];
			m_write[m_writePos++] = byteArray[2];
			m_write[m_writePos++] = byteArray[3];
		}

		public void WriteDouble(double d) 
		{ 
			byte[] byteArray = BitConverter.GetBytes(d);
			m_write[m_writePos++] = byteArray[0];
			m_write[m_writePos++] = byteArray[1];
			m_write[m_writePos++] = byteArray[2];
			m_write[m_writePos++] = byteArray[3];
			m_write[m_writePos++] = byteArray[4];
			m_write[m_writePos++] = byteArray[5];
			m_write[m_writePos++] = byteArray[6];
			m_write[m_writePos++] = byteArray[7];
		}
		#endregion primitive

		#endregion write

		#region read

		/// <summary>
		/// Consumes the id byte at the start of the current message.
		/// </summary>
		public byte ReadMessageBegin() { return m_read[m_readPos++]; }

		public void ReadMessageEnd() { }

		#region primitive

		public bool ReadBool() { return (m_read[m_readPos++] != 0); }

		public byte ReadByte() { return m_read[m_readPos++]; }

		public sbyte ReadSByte() { return (sbyte)m_read[m_readPos++]; }

		/// <summary>
		/// C# evaluates operands left to right, so the first byte is the high one: 0x01 0x02 reads
		/// as 258, and 0xFF 0xFE as -2.
		/// </summary>
		public short ReadInt16() { return (short)((m_read[m_readPos++] << 8) | (m_read[m_readPos++] << 0)); }

		public ushort ReadUInt16() { return (ushort)((m_read[m_readPos++] << 8) | (m_read[m_readPos++] << 0)); }

		public int ReadInt32() { return (m_read[m_readPos++] << 24) | (m_read[m_readPos++] << 16) | (m_read[m_readPos++] << 8) | (m_read[m_readPos++] << 0); }

		public uint ReadUInt32() { return (uint)((m_read[m_readPos++] << 24) | (m_read[m_readPos++] << 16) | (m_read[m_readPos++] << 8) | (m_read[m_readPos++] << 0)); }

		/// <summary>
		/// Each byte is widened to ulong before shifting, since an int shift count of 32 or more
		/// wraps.
		/// </summary>
		public long ReadInt64() { return (long)(((ulong)m_read[m_readPos++] << 56) | ((ulong)m_read[m_readPos++] << 48) | ((ulong)m_read[m_readPos++] << 40) | ((ulong)m_read[m_readPos++] << 32) | ((ulong)m_read[m_readPos++] << 24) | ((ulong)m_read[m_readPos++] << 16) | ((ulong)m_read[m_readPos++] << 8) | ((ulong)m_read[m_readPos++] << 0)); }

		public ulong ReadUInt64() { return (((ulong)m_read[m_readPos++] << 56) | ((ulong)m_read[m_readPos++] << 48) | ((ulong)m_read[m_readPos++] << 40) | ((ulong)m_read[m_readPos++] << 32) | ((ulong)m_read[m_readPos++] << 24) | ((ulong)m_read[m_readPos++] << 16) | ((ulong)m_read[m_readPos++] << 8) | ((ulong)m_read[m_readPos++] << 0)); }

		public Single ReadSingle() 
		{
			// Reads four bytes in BitConverter's order, matching WriteSingle.
			Single result = BitConverter.ToSingle(m_read, m_readPos);
			m_readPos += 4;
			return result;
		}

		public double ReadDouble() 
		{
			double result = BitConverter.ToDouble(m_read, m_readPos);
			m_readPos += 8;
			return result;
		}

		#endregion primitive

		#endregion read

		#region array access

		[Conditional("DEBUG"), DebuggerStepThrough]
		private void VerifyWriteLength(int count)
		{
			if (m_writePos + count > m_write.Length) {
				string data = BitConverter.ToString(m_write, 0, m_writePos);
				throw new System.IndexOutOfRangeException($"Write exceeded packet size. Write buffer data = {data}, length = {m_write.Length}, position = {m_writePos}, count = {count}");
			}
		}

		[Conditional("DEBUG"), DebuggerStepThrough]
		private void VerifyReadLength(int count)
		{
			if (m_readPos + count > m_read.Length) {
				string data = BitConverter.ToString(m_read);
				throw new System.IndexOutOfRangeException($"Read exceeded packet size. Read buffer data = {data}, length = {m_read.Length}, position = {m_readPos}, count = {count}");
			}
		}

		#endregion array access
	}
}
