/*
 * Frames messages over an IProtoManLink and runs a version handshake before passing traffic on. A
 * sender calls WriteMessageBegin, the Write methods and then WriteMessageEnd, which packs an id
 * byte and integers high byte first into one reused buffer and sends a copy. A receiver reads the
 * same layout from m_read with ReadMessageBegin and the Read methods inside a MessageReceived
 * handler. Open sets VERSION_INFO_WAIT, opens the link and blocks on m_openResetEvent until
 * OnLinkMessageReceived has handled the peer's version text or OnLinkClosed fires. Accept instead
 * sends its own version text, and messages arriving while CLOSED are dropped.
 */
using Gardezo.Platform.ProtoMan;

namespace Gardezo.CaaCore;

/// <summary>
/// Frames messages over a link and tracks the handshake state, for the iVA and iWA protocols alike.
/// Outgoing fields are assembled in a fixed buffer of the link's largest message; incoming fields
/// are read from the last received message. Each protocol's Core hands in its own Link and passes
/// that link's received messages to OnLinkMessageReceived.
/// </summary>
internal class ProtoManCore
{
    internal delegate void MessageReceivedEventhandler();
    private IProtoManLink m_link;
    private State m_state;
    /// <summary>
    /// Set by OnLinkMessageReceived after the version message, or by OnLinkClosed, to release the
    /// wait in Open.
    /// </summary>
    private AutoResetEvent m_openResetEvent;

    /// <summary>
    /// Sized to the constructor's maxLength, which bounds every message including its id byte;
    /// reused for each outgoing message.
    /// </summary>
    private byte[] m_write;
    private int m_writePos;
    /// <summary>
    /// The last message received while ESTABLISHED, replaced together with a zeroed m_readPos on
    /// each new one.
    /// </summary>
    private byte[] m_read;
    private int m_readPos;
    /// <summary>
    /// Holds a VersionInfo after a good handshake, an Exception after a bad one, or null, so Open
    /// can tell the three outcomes apart.
    /// </summary>
    private object m_versionInfo;

    private enum State
    {
        VERSION_INFO_WAIT,
        ESTABLISHED,
        CLOSED
    }

    protected ProtoManCore(IProtoManLink link, int maxLength)
    {
        this.m_link = link;
        this.m_link.Closed += this.OnLinkClosed;
        this.m_state = State.CLOSED;
        this.m_openResetEvent = new AutoResetEvent(false);
        this.m_write = new byte[maxLength];
        this.m_writePos = 0;
        this.m_read = null;
        this.m_readPos = 0;
        this.m_versionInfo = null;
    }

    public event EventHandler<ClosedEventArgs> Closed
    {
        add
        {
            this.m_link.Closed += value;
        }
        remove
        {
            this.m_link.Closed -= value;
        }
    }

    public event MessageReceivedEventhandler MessageReceived;

    /// <summary>
    /// If no version message has come yet, m_versionInfo stays null and the waiting Open returns
    /// null.
    /// </summary>
    private void OnLinkClosed(object sender, ClosedEventArgs e)
    {
        this.m_state = State.CLOSED;
        this.m_openResetEvent.Set();
    }

    protected void OnLinkMessageReceived(byte[] message)
    {
        switch (this.m_state)
        {
            // The first message after Open is the peer's version text; it gets "2;" in front
            // before VersionInfo parses it, so a received "a;b;c" is parsed as "2;a;b;c".
            case State.VERSION_INFO_WAIT:
                string? versionInfo = null;
                try
                {
                    versionInfo = System.Text.Encoding.ASCII.GetString(message);
                    this.m_versionInfo = new VersionInfo("2;" + versionInfo);
                    this.m_state = State.ESTABLISHED;
                }
                catch (Exception ex)
                {
                    // Open closes the link and throws this exception; the raw text is kept in its
                    // message.
                    this.m_versionInfo = new Exception("Invalid version info '" + versionInfo + "'.", ex);
                }
                this.m_openResetEvent.Set();
                break;
            // m_read holds this message only until the next call replaces it, so handlers should
            // read it inside the invocation.
            case State.ESTABLISHED:
                this.m_read = message;
                this.m_readPos = 0;
                this.MessageReceived?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Listening side of the handshake: sends "ProtocolName;ProtocolVersion;SoftwareVersion" in
    /// ASCII as the first message and goes ESTABLISHED at once, without waiting for a reply. If the
    /// link is not open after Accept, nothing is sent and the state is left as it was.
    /// </summary>
    public void Accept(VersionInfo versionInfo)
    {
        this.m_link.Accept();
        if (this.m_link.IsOpen())
        {
            string versionInfoString = string.Format("{0};{1};{2}", versionInfo.ProtocolName, versionInfo.ProtocolVersion, versionInfo.SoftwareVersion);
            this.m_link.SendMessage(System.Text.Encoding.ASCII.GetBytes(versionInfoString));
            this.m_state = State.ESTABLISHED;
        }
    }

    /// <summary>
    /// Connecting side: state and event are reset before the link opens, so the first message
    /// counts as version text and a signal left from an earlier close cannot end the wait early.
    /// The wait has no timeout; if the link is not open after Open, no wait happens and null is
    /// returned.
    /// </summary>
    public VersionInfo Open()
    {
        this.m_state = State.VERSION_INFO_WAIT;
        this.m_versionInfo = null;
        this.m_openResetEvent.Reset();
        this.m_link.Open();
        if (this.m_link.IsOpen())
        {
            this.m_openResetEvent.WaitOne();
        }

        if (this.m_versionInfo is Exception)
        {
            // The link is closed before throwing, so a failed handshake does not leave it open.
            this.Close();
            throw this.m_versionInfo as Exception;
        }

        return this.m_versionInfo as VersionInfo;
    }

    public bool CheckPower()
    {
        return this.m_link.CheckPower();
    }

    /// <summary>
    /// False during the handshake even when the link itself is open.
    /// </summary>
    public bool IsOpen()
    {
        return this.m_link.IsOpen() && State.ESTABLISHED == this.m_state;
    }

    public void Close()
    {
        this.m_link.Close();
    }

    public void Terminate(string message)
    {
        this.m_link.Terminate(message);
    }

    /// <summary>
    /// Restarts at position 0, dropping any unfinished message; the id keeps only its low byte, so
    /// 0x0105 writes 0x05.
    /// </summary>
    public void WriteMessageBegin(short id)
    {
        this.m_writePos = 0;
        this.m_write[this.m_writePos++] = (byte)id;
    }

    /// <summary>
    /// Sends a new array of exactly m_writePos bytes, so the link gets its own copy while m_write
    /// is reused; a message with only an id is one byte long.
    /// </summary>
    public void WriteMessageEnd()
    {
        byte[] buffer = new byte[this.m_writePos];
        Array.Copy(this.m_write, buffer, this.m_writePos);
        this.m_link.SendMessage(buffer);
    }

    public void WriteBool(bool b)
    {
        this.VerifyWriteLength(1);
        this.m_write[this.m_writePos++] = b ? (byte)1 : (byte)0;
    }

    public void WriteByte(byte b)
    {
        this.VerifyWriteLength(1);
        this.m_write[this.m_writePos++] = b;
    }

    public void WriteSByte(sbyte sb)
    {
        this.VerifyWriteLength(1);
        this.m_write[this.m_writePos++] = (byte)sb;
    }

    /// <summary>
    /// Integers go high byte first: 0x1234 writes 12 34, and -2 writes FF FE.
    /// </summary>
    public void WriteInt16(short i16)
    {
        this.VerifyWriteLength(2);
        this.m_write[this.m_writePos++] = (byte)((i16 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i16) & 0xff);
    }

    public void WriteUInt16(ushort ui16)
    {
        this.VerifyWriteLength(2);
        this.m_write[this.m_writePos++] = (byte)((ui16 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui16) & 0xff);
    }

    public void WriteInt32(int i32)
    {
        this.VerifyWriteLength(4);
        this.m_write[this.m_writePos++] = (byte)((i32 >> 24) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i32 >> 16) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i32 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i32) & 0xff);
    }

    public void WriteUInt32(uint ui32)
    {
        this.VerifyWriteLength(4);
        this.m_write[this.m_writePos++] = (byte)((ui32 >> 24) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui32 >> 16) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui32 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui32) & 0xff);
    }

    public void WriteInt64(long i64)
    {
        this.VerifyWriteLength(8);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 56) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 48) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 40) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 32) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 24) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 16) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((i64) & 0xff);
    }

    public void WriteUInt64(ulong ui64)
    {
        this.VerifyWriteLength(8);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 56) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 48) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 40) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 32) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 24) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 16) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64 >> 8) & 0xff);
        this.m_write[this.m_writePos++] = (byte)((ui64) & 0xff);
    }

    /// <summary>
    /// Floats use BitConverter's host byte order, unlike the integers; on a little-endian host 1.0f
    /// writes 00 00 80 3F. ReadSingle decodes with the same order.
    /// </summary>
    public void WriteSingle(float f)
    {
        this.VerifyWriteLength(4);
        byte[] buffer = BitConverter.GetBytes(f);
        this.m_write[this.m_writePos++] = buffer[0];
        this.m_write[this.m_writePos++] = buffer[1];
        this.m_write[this.m_writePos++] = buffer[2];
        this.m_write[this.m_writePos++] = buffer[3];
    }

    public void WriteDouble(double d)
    {
        this.VerifyWriteLength(8);
        byte[] buffer = BitConverter.GetBytes(d);
        this.m_write[this.m_writePos++] = buffer[0];
        this.m_write[this.m_writePos++] = buffer[1];
        this.m_write[this.m_writePos++] = buffer[2];
        this.m_write[this.m_writePos++] = buffer[3];
        this.m_write[this.m_writePos++] = buffer[4];
        this.m_write[this.m_writePos++] = buffer[5];
        this.m_write[this.m_writePos++] = buffer[6];
        this.m_write[this.m_writePos++] = buffer[7];
    }

    /// <summary>
    /// Returns the id byte without a length check; before any ESTABLISHED message m_read is null.
    /// </summary>
    public byte ReadMessageBegin()
    {
        return this.m_read[this.m_readPos++];
    }

    public void ReadMessageEnd()
    {
    }

    public bool ReadBool()
    {
        this.VerifyReadLength(1);
        return this.m_read[this.m_readPos++] != 0;
    }

    public byte ReadByte()
    {
        this.VerifyReadLength(1);
        return this.m_read[this.m_readPos++];
    }

    public sbyte ReadSByte()
    {
        this.VerifyReadLength(1);
        return (sbyte)this.m_read[this.m_readPos++];
    }

    /// <summary>
    /// C# evaluates operands left to right, so the first byte becomes the high one; FF FE gives
    /// 0xFFFE, which the cast turns into -2.
    /// </summary>
    public short ReadInt16()
    {
        this.VerifyReadLength(2);
        return (short)(this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    public ushort ReadUInt16()
    {
        this.VerifyReadLength(2);
        return (ushort)(this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    public int ReadInt32()
    {
        this.VerifyReadLength(4);
        return (this.m_read[this.m_readPos++] << 24 | this.m_read[this.m_readPos++] << 16 | this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    public uint ReadUInt32()
    {
        this.VerifyReadLength(4);
        return (uint)(this.m_read[this.m_readPos++] << 24 | this.m_read[this.m_readPos++] << 16 | this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    /// <summary>
    /// Each byte is widened to ulong before shifting, because an int shift by 56 would use only the
    /// low five bits of the count and shift by 24.
    /// </summary>
    public long ReadInt64()
    {
        this.VerifyReadLength(8);
        return (long)((ulong)this.m_read[this.m_readPos++] << 56 | (ulong)this.m_read[this.m_readPos++] << 48 | (ulong)this.m_read[this.m_readPos++] << 40 | (ulong)this.m_read[this.m_readPos++] << 32 | (ulong)this.m_read[this.m_readPos++] << 24 | (ulong)this.m_read[this.m_readPos++] << 16 | (ulong)this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    public ulong ReadUInt64()
    {
        this.VerifyReadLength(8);
        return ((ulong)this.m_read[this.m_readPos++] << 56 | (ulong)this.m_read[this.m_readPos++] << 48 | (ulong)this.m_read[this.m_readPos++] << 40 | (ulong)this.m_read[this.m_readPos++] << 32 | (ulong)this.m_read[this.m_readPos++] << 24 | (ulong)this.m_read[this.m_readPos++] << 16 | (ulong)this.m_read[this.m_readPos++] << 8 | this.m_read[this.m_readPos++]);
    }

    public float ReadSingle()
    {
        this.VerifyReadLength(4);
        float result = BitConverter.ToSingle(this.m_read, this.m_readPos);
        this.m_readPos += 4;
        return result;
    }

    public double ReadDouble()
    {
        this.VerifyReadLength(8);
        double result = BitConverter.ToDouble(this.m_read, this.m_readPos);
        this.m_readPos += 8;
        return result;
    }

    /// <summary>
    /// Conditional("DEBUG") removes every call to this method from builds without DEBUG; there an
    /// overflow shows only as the array's own IndexOutOfRangeException, without this dump.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    [System.Diagnostics.DebuggerStepThrough]
    private void VerifyWriteLength(int count)
    {
        // With an 8-byte buffer and m_writePos 5, WriteInt32 checks 5 + 4 = 9 > 8 and throws,
        // listing the five bytes already written.
        if ((this.m_writePos + count) > this.m_write.Length)
        {
            string? data = BitConverter.ToString(this.m_write, 0, this.m_writePos);
            throw new IndexOutOfRangeException($"Write exceeded packet size. Write buffer data = {data}, length = {this.m_write.Length}, position = {this.m_writePos}, count = {count}");
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    [System.Diagnostics.DebuggerStepThrough]
    private void VerifyReadLength(int count)
    {
        if ((this.m_readPos + count) > this.m_read.Length)
        {
            string? data = BitConverter.ToString(this.m_read);
            throw new IndexOutOfRangeException($"Read exceeded packet size. Read buffer data = {data}, length = {this.m_read.Length}, position = {this.m_readPos}, count = {count}");
        }
    }
}
