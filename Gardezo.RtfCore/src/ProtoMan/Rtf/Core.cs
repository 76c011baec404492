/*
 * Frames small binary messages over a Link and tracks whether the session is waiting for version
 * info, established or closed. Open puts the session in the waiting state and blocks until the
 * link either delivers the remote's version text or closes. Accept sends the local version text
 * instead. Once the session is established, a sender calls WriteMessageBegin, then Write calls,
 * then WriteMessageEnd. Each incoming message replaces the read buffer, and then MessageReceived
 * fires so handlers can consume it with Read calls in the same order the fields were written.
 */
using System;
using System.Diagnostics;
using System.Threading;


namespace Gardezo.RtfCore.ProtoMan.Rtf
{
	/// <summary>A simple binary message protocol on top of a <see cref="Link"/>. Integer values
	/// are written and read big-endian; opening the link exchanges version info first.</summary>
	internal class Core
	{
		internal delegate void MessageReceivedEventhandler();


		/// <summary>
		/// Transport; Core subscribes to its Closed and MessageReceived events and forwards Close,
		/// Terminate and CheckPower to it.
		/// </summary>
		private Link					m_link;
		/// <summary>
		/// Decides how OnLinkMessageReceived treats an incoming message; messages arriving while
		/// CLOSED are dropped.
		/// </summary>
		private State					m_state;
		/// <summary>
		/// Released by the first version message or by link closure, so a blocked Open can return.
		/// </summary>
		private AutoResetEvent			m_openResetEvent;
		/// <summary>
		/// Fixed 255-byte staging buffer reused for every outgoing message; writing past it throws
		/// IndexOutOfRangeException from the array index.
		/// </summary>
		private byte[]					m_write;
		private int						m_writePos;
		/// <summary>
		/// The last received message; Read calls index it directly, so reading past its end throws.
		/// </summary>
		private byte[]					m_read;
		private int						m_readPos;
		/// <summary>
		/// Holds a VersionInfo on success or an Exception on a bad version message; Open tells them
		/// apart by type.
		/// </summary>
		private object					m_versionInfo;
		private const int				MAX_LENGTH	= 255;


		/// <summary>Construct a new <see cref="Core"/>.</summary>
		/// <param name="link">The underlying transport.</param>
		public Core(Link link)
		{
			m_link = link;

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


		/// <summary>
		/// Handlers are attached straight to the link's event, so subscribers see the link's own
		/// sender and args rather than Core.
		/// </summary>
		public event EventHandler<Gardezo.Platform.ProtoMan.ClosedEventArgs> Closed
		{
			add
			{
				m_link.Closed += value;
			}
			remove
			{
				m_link.Closed -= value;
			}
		}
		public event MessageReceivedEventhandler	MessageReceived;


		/// <summary>
		/// Releasing the wait here keeps Open from blocking forever when the link closes before any
		/// version info arrives.
		/// </summary>
		private void OnLinkClosed(object sender, Gardezo.Platform.ProtoMan.ClosedEventArgs e)
		{
			m_state = State.CLOSED;
			m_openResetEvent.Set();
		}

		private void OnLinkMessageReceived(byte[] message)
		{
			switch (m_state)
			{
			case State.VERSION_INFO_WAIT:
			{
				// Declared outside the try so the error text can include whatever was decoded
				// before the failure.
				string	msg	= null;
				try
				{
					msg = System.Text.Encoding.ASCII.GetString(message);
					// The received text is prefixed before parsing; if the VersionInfo constructor
					// throws, the state stays VERSION_INFO_WAIT.
					m_versionInfo = new Gardezo.Platform.ProtoMan.VersionInfo("2;" + msg);
					m_state = State.ESTABLISHED;
				}
				catch (Exception ex)
				{
					m_versionInfo = new Exception("Invalid version info '" + msg + "'.", ex);
				}
				// Set in both outcomes so Open always wakes and inspects m_versionInfo.
				m_openResetEvent.Set();
				break;
			}
			case State.ESTABLISHED:
				// The cursor restarts at 0 for every message, so handlers must read the whole
				// message inside the MessageReceived callback before the next one replaces it.
				m_read = message;
				m_readPos = 0;
				if (MessageReceived != null)
					MessageReceived();
				break;
			case State.CLOSED:
				break;
			}
		}


		/// <summary>Must be called by model after setup with link.
		/// Notifies the model that it has setup and has accepted our remote device.
		/// Starts the link processing.
		/// </summary>
		public void Accept(Gardezo.Platform.ProtoMan.VersionInfo versionInfo)
		{
			// Version text is sent only if the link reports open after accepting; otherwise the
			// state is left unchanged.
			m_link.Accept();

			if (m_link.IsOpen())
			{
				string	msg;
				msg		= versionInfo.ProtocolName;
				msg		+= ";";
				msg		+= versionInfo.ProtocolVersion;
				msg		+= ";";
				msg		+= versionInfo.SoftwareVersion;
				// The text is ProtocolName;ProtocolVersion;SoftwareVersion, for example "P;1;3",
				// encoded as ASCII.
				m_link.SendMessage(System.Text.Encoding.ASCII.GetBytes(msg));
				m_state = State.ESTABLISHED;
			}
		}

		/// <summary>Called by the client to call Open in the link (which then calls setup).
		/// Waits for the remote's version info without a timeout.
		/// Returns the remote's version info and starts the link processing.</summary>
		public Gardezo.Platform.ProtoMan.VersionInfo Open()
		{
			// The state and event are reset before opening the link, because the version message
			// can arrive as soon as the link opens.
			m_state = State.VERSION_INFO_WAIT;
			m_versionInfo = null;
			m_openResetEvent.Reset();

			m_link.Open();
			// If the link failed to open there is no wait, m_versionInfo is still null, and Open
			// returns null.
			if (m_link.IsOpen())
				m_openResetEvent.WaitOne();

			// Don't return if there was an error, as it hides lower level messages.
			if (m_versionInfo is Exception)
			{
				// The link is closed before rethrowing so a failed handshake does not leave it
				// open.
				Close();
				throw m_versionInfo as Exception;
			}

			return m_versionInfo as Gardezo.Platform.ProtoMan.VersionInfo;
		}

		public bool CheckPower()
		{
			return m_link.CheckPower();
		}

		public bool IsOpen()
		{
			// Both must hold; an open link still waiting for version info counts as not open.
			return m_link.IsOpen() && State.ESTABLISHED == m_state;
		}

		public void Close()
		{
			m_link.Close();
		}

		/// <summary>Causes the client to do a close/soft-reboot.</summary>
		public void Terminate(string message)
		{
			m_link.Terminate(message);
		}

		public void WriteMessageBegin(byte id)
		{
			// Every message starts at offset 0 with its one-byte id, which discards any unfinished
			// previous write.
			m_writePos = 0;
			m_write[m_writePos++] = id;
		}

		public void WriteMessageEnd()
		{
			// Should this be circular buffer? No, only one 'packet' goes out at a time
			// and all of it has to be dealt with before more comes in or is sent.
			byte[] data = new byte[m_writePos];
			// Only the bytes written so far are copied, so the message sent is exactly m_writePos
			// bytes long.
			Array.Copy(m_write, data, m_writePos);
			m_link.SendMessage(data);
		}

		//======================================================================

		public void WriteBool(bool b)
		{
			m_write[m_writePos++] = (byte)(b ? 1 : 0);
		}

		public void WriteByte(byte b)
		{
			m_write[m_writePos++] = b;
		}

		public void WriteSByte(sbyte sb)
		{
			m_write[m_writePos++] = (byte)sb;
		}

		public void WriteInt16(short i16)
		{
			// MAX_LENGTH is 255, so masking keeps one byte. Example: -2 is written as FF FE, and
			// ReadInt16 turns FF FE back into -2.
			m_write[m_writePos++] = (byte)(MAX_LENGTH & (i16 >> 8));
			m_write[m_writePos++] = (byte)(MAX_LENGTH & i16);
		}

		public void WriteUInt16(ushort ui16)
		{
			m_write[m_writePos++] = (byte)(MAX_LENGTH & (ui16 >> 8));
			m_write[m_writePos++] = (byte)(MAX_LENGTH & ui16);
		}

		public void WriteInt32(int i32)
		{
			// Most significant byte first; 0x01020304 is written as 01 02 03 04.
			m_write[m_writePos++] = (byte)(MAX_LENGTH & (i32 >> 24));
			m_write[m_writePos++] = (byte)(MAX_LENGTH & (i32 >> 16));
			m_write[m_writePos++] = (byte)(MAX_LENGTH & (i32 >> 8));
			m_write[m_writePos++] = (byte)(MAX_LENGTH & i32);
		}

		public void WriteUInt32(uint ui32)
		{
			m_write[m_writePos++] = (byte)(0xFF & (ui32 >> 24));
			m_write[m_writePos++] = (byte)(0xFF & (ui32 >> 16));
			m_write[m_writePos++] = (byte)(0xFF & (ui32 >> 8));
			m_write[m_writePos++] = (byte)(0xFF & ui32);
		}

		public void WriteInt64(long i64)
		{
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 56));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 48));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 40));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 32));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 24));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 16));
			m_write[m_writePos++] = (byte)(0xFF & (i64 >> 8));
			m_write[m_writePos++] = (byte)(0xFF & i64);
		}

		public void WriteUInt64(ulong ui64)
		{
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 56));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 48));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 40));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 32));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 24));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 16));
			m_write[m_writePos++] = (byte)(0xFF & (ui64 >> 8));
			m_write[m_writePos++] = (byte)(0xFF & ui64);
		}

		public void WriteSingle(float f)
		{
			// Unlike the integer writers, floats use BitConverter's byte order, which is the
			// machine's order, not fixed big-endian; ReadSingle reverses this only on a machine
			// with the same order.
			byte[] b = BitConverter.GetBytes(f);
			m_write[m_writePos++] = b[0];
			m_write[m_writePos++] = b[1];
			m_write[m_writePos++] = b[2];
			m_write[m_writePos++] = b[3];
		}

		public void WriteDouble(double d)
		{
			byte[] b = BitConverter.GetBytes(d);
			m_write[m_writePos++] = b[0];
			m_write[m_writePos++] = b[1];
			m_write[m_writePos++] = b[2];
			m_write[m_writePos++] = b[3];
			m_write[m_writePos++] = b[4];
			m_write[m_writePos++] = b[5];
			m_write[m_writePos++] = b[6];
			m_write[m_writePos++] = b[7];
		}

		//======================================================================

		public byte ReadMessageBegin()
		{
			// Returns the id byte written by WriteMessageBegin; it must be called first, since
			// m_readPos is 0 after each new message.
			return m_read[m_readPos++];
		}

		public void ReadMessageEnd()
		{
		}

		public bool ReadBool()
		{
			return m_read[m_readPos++] != 0;
		}

		public byte ReadByte()
		{
			return m_read[m_readPos++];
		}

		public sbyte ReadSByte()
		{
			return (sbyte)m_read[m_readPos++];
		}

		public short ReadInt16()
		{
			// Bytes are combined high byte first; reading 01 02 gives 258.
			return (short)(m_read[m_readPos++] << 8
						 | m_read[m_readPos++]);
		}

		public ushort ReadUInt16()
		{
			return (ushort)(m_read[m_readPos++] << 8
						 | m_read[m_readPos++]);
		}

		public int ReadInt32()
		{
			return (int)(m_read[m_readPos++] << 24
						|m_read[m_readPos++] << 16
						|m_read[m_readPos++] << 8
						|m_read[m_readPos++]);
		}

		public uint ReadUInt32()
		{
			return (uint)(m_read[m_readPos++] << 24
						|m_read[m_readPos++] << 16
						|m_read[m_readPos++] << 8
						|m_read[m_readPos++]);
		}

		public long ReadInt64()
		{
			// Each byte is widened to ulong before shifting, because shifting an int by 32 or more
			// bits would wrap the shift count.
			return (long)(((ulong)m_read[m_readPos++]) << 56
						 |((ulong)m_read[m_readPos++]) << 48
						 |((ulong)m_read[m_readPos++]) << 40
						 |((ulong)m_read[m_readPos++]) << 32
						 |((ulong)m_read[m_readPos++]) << 24
						 |((ulong)m_read[m_readPos++]) << 16
						 |((ulong)m_read[m_readPos++]) << 8
						 | m_read[m_readPos++]);
		}

		public ulong ReadUInt64()
		{
			return (ulong)(((ulong)m_read[m_readPos++]) << 56
						 |((ulong)m_read[m_readPos++]) << 48
						 |((ulong)m_read[m_readPos++]) << 40
						 |((ulong)m_read[m_readPos++]) << 32
						 |((ulong)m_read[m_readPos++]) << 24
						 |((ulong)m_read[m_readPos++]) << 16
						 |((ulong)m_read[m_readPos++]) << 8
						 | m_read[m_readPos++]);
		}

		public float ReadSingle()
		{
			// The cursor is advanced by hand because BitConverter reads at an offset without
			// moving m_readPos.
			float f = BitConverter.ToSingle(m_read, m_readPos);
			m_readPos += 4;
			return f;
		}

		public double ReadDouble()
		{
			double d = BitConverter.ToDouble(m_read, m_readPos);
			m_readPos += 8;
			return d;
		}

		[Conditional("DEBUG"), DebuggerStepThrough]
		private void VerifyWriteLength(int count)
		{
			if (m_writePos + count > m_write.Length)
			{
				string	msg	= BitConverter.ToString(m_write, 0, m_writePos);
				throw new IndexOutOfRangeException("Write exceeded packet size. Write buffer data = " + msg + ", length = " + m_write.Length + ", position = " + m_writePos + ", count = " + count);
			}
		}

		[Conditional("DEBUG"), DebuggerStepThrough]
		private void VerifyReadLength(int count)
		{
			if (m_readPos + count > m_read.Length)
			{
				string	msg	= BitConverter.ToString(m_read);
				throw new IndexOutOfRangeException("Read exceeded packet size. Read buffer data = " + msg + ", length = " + m_read.Length + ", position = " + m_readPos + ", count = " + count);
			}
		}


		/// <summary>
		/// VERSION_INFO_WAIT is set only by Open; ESTABLISHED is reached either through a valid
		/// version message or through Accept.
		/// </summary>
		private enum State
		{
			VERSION_INFO_WAIT,
			ESTABLISHED,
			CLOSED
		}
	}
}
