/*
 * Sends commands to a device over a Core session and waits for each reply, one at a time. Each
 * public command takes _Lock, throws any error left by the previous exchange, records the reply id
 * it expects, writes the request through Core, blocks on _Event until _Core_MessageReceived or
 * _Core_Closed signals, then throws any new error and decodes the reply from Core's current read
 * position. The handlers reach the waiting command only through _ResponseID, _Exception, _Closed
 * and _Event. Open must succeed before commands are issued; until then _Closed is true and each
 * command throws ConnectionException.
 */
using Gardezo.Platform;
using Gardezo.Platform.Protoman;
using Stream = Gardezo.Platform.Protoman.Stream;

namespace Gardezo.IqaCore.ProtoMan.Iqa;

public class Client
{
    /// <summary>
    /// Built from the executing assembly's version. Open returns the version parsed from the peer's
    /// first message, not this value.
    /// </summary>
    public readonly VersionInfo VersionInfo = new($"2;IQA;4;{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString()}");
    private Core? _Core;
    private readonly object _Lock = new();
    /// <summary>
    /// Set by either handler to release the one command blocked in WaitOne. Because it resets
    /// automatically, each signal releases a single wait.
    /// </summary>
    private readonly AutoResetEvent _Event = new(false);
    /// <summary>
    /// Id of the reply the current command waits for. While it is -1 no reply is expected, and any
    /// incoming id counts as a mismatch, because a byte id can never equal -1.
    /// </summary>
    private int _ResponseID;
    /// <summary>
    /// Starts true so every command before a successful Open fails in CheckForErrors. Open's
    /// finally block and _Core_Closed update it.
    /// </summary>
    private bool _Closed;
    /// <summary>
    /// Error recorded by the handlers for the waiting command, or for the next one if none is
    /// waiting. CheckForErrors throws it once and clears it.
    /// </summary>
    private Exception? _Exception;
    private readonly Stream? _Stream;
    private readonly bool _Debug;
    private readonly int _MainLoopSleepTime_ms;

    public event EventHandler<ClosedEventArgs>? Closed;

    /// <summary>
    /// Default logger, replaced when the constructor receives one. Link gets a logger only when
    /// debug is true.
    /// </summary>
    private readonly ILogger _Logger = new Logger(null, logTimestamps:true);    
            
    /// <summary>
    /// Throws ArgumentNullException for a null stream even though the parameter is nullable.
    /// Nothing is opened here.
    /// </summary>
    internal Client(Stream? stream, bool debug, int mainLoopSleepTime_ms, ILogger? logger)
    {
        this._ResponseID = -1;
        this._Closed = true;
        this._Exception = null;

        this._Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        this._Debug = debug;
        this._MainLoopSleepTime_ms = mainLoopSleepTime_ms;

        if (logger != null)
        {
            this._Logger = logger;
        }
    }

    public VersionInfo Open()
    {
        // Each call builds a fresh Link and Core on the same stream and subscribes this Client's
        // handlers to the new Core.
        this._Core = new Core(new Link(this._Stream!, this._MainLoopSleepTime_ms, this._Debug ? this._Logger : null));

        this._Core.Closed += this._Core_Closed;
        this._Core.MessageReceived += this._Core_MessageReceived;
        
        lock (this._Lock)
        {
            // Clears a signal or error left by an earlier session before the handshake, so the
            // first command after Open waits for its own reply.
            this._Event.Reset();
            this._Closed = false;
            this._Exception = null;

            VersionInfo versionInfo;
            try
            {
                versionInfo = this._Core.Open();
            }
            finally
            {
                // Runs even when Core.Open throws, so _Closed reflects the link whether or not the
                // handshake succeeded.
                this._Closed = !this._Core.IsOpen();
            }
            // Core.Open returns null when the link did not open or closed during the handshake. In
            // that case _Closed is true, and this throws either the error _Core_Closed recorded or
            // ConnectionException.
            CheckForErrors();
            return versionInfo;
        }
    }

    public bool CheckPower()
    {
        // An open Core is kept, so commands go on being answered on it. Any other Core is replaced
        // without the Closed and MessageReceived handlers; Open has to be called afterwards.
        lock (this._Lock)
        {
            if (this._Core == null || !this._Core.IsOpen())
            {
                this._Core = new Core(new Link(this._Stream!, this._MainLoopSleepTime_ms, this._Debug ? this._Logger : null));
            }
            // Answered by Link.CheckPower directly, without a message exchange, so _ResponseID and
            // _Event are untouched.
            return this._Core.CheckPower();
        }
    }

    public bool IsOpen()
    {
        // Not under _Lock, so it can be called while a command is blocked waiting.
        return this._Core != null && this._Core.IsOpen();
    }

    public void Close()
    {
        // Does nothing while _Core is null, that is, before the first Open or CheckPower.
        this._Core?.Close();
    }

    public void Terminate(string message)
    {
        this._Core?.Terminate(message);
    }
    
    public Info Poll()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            // Set before sending, so a reply that arrives before WaitOne is compared with this id
            // rather than with -1.
            this._ResponseID = 7;
            this._Core!.WriteMessageBegin(7);
            this._Core.WriteMessageEnd();
            // No timeout. Only a reply or a Closed notification from the Core releases this wait.
            this._Event.WaitOne();
            CheckForErrors();

            // The id byte has already been consumed by _Core_MessageReceived, so Info.Read starts
            // at the first payload byte.
            return new Info().Read(this._Core);
        }
    }

    public void SetPartNumber(string pnum)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 14;
            this._Core!.WriteMessageBegin(14);
            // Encoding.ASCII replaces characters outside ASCII with '?'. For example, "AB" goes
            // out as id 14 followed by 0x41, 0x42 and the 0x00 terminator added below.
            var pnumResults = System.Text.Encoding.ASCII.GetBytes(pnum);
            // Nothing has been sent when this throws. The next WriteMessageBegin rewinds the
            // partly filled buffer.
            if (pnumResults.Length > 16)
            {
                throw new Exception(string.Format("Sent string length of {0} for pnum exceeds maximum size of 16", (pnumResults.Length)));
            }
            for (int i = 0; i < pnumResults.Length; ++i)
            {
                this._Core.WriteByte(pnumResults[i]);
            }
            this._Core.WriteByte(0);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public string GetPartNumber()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 4;
            this._Core!.WriteMessageBegin(4);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
            // Seventeen slots let a 16-character name be read together with its zero terminator.
            byte[]? retVal = new byte[17];
            int index = 0;
            while (index < retVal.Length && (retVal[index] = this._Core.ReadByte()) != 0)
            {
                ++index;
            }
            // Reached only when 17 non-zero bytes arrive without a terminator. A 16-character name
            // stops at index 16 on its zero byte and is returned whole.
            if (index == retVal.Length)
            {
                throw new Exception("Received string length for retVal exceeds maximum size of 16");
            }
            return System.Text.Encoding.ASCII.GetString(retVal, 0, index);
        }
    }

    public void SetBeeper(bool on, ushort interval)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 10;
            this._Core!.WriteMessageBegin(10);
            this._Core.WriteBool(on);
            // The interval follows the one-byte flag as two big-endian bytes. For example, true
            // with 500 is sent as 0x01, 0x01, 0xF4.
            this._Core.WriteUInt16(interval);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void ClearAlarms()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 2;
            this._Core!.WriteMessageBegin(2);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void Shutdown()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 19;
            this._Core!.WriteMessageBegin(19);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public TxInfo TxPoll(Tx device)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 25;
            this._Core!.WriteMessageBegin(25);
            // The enum is cast to a byte, so only its low byte is sent.
            this._Core.WriteByte((byte)device);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();

            return new TxInfo().Read(this._Core);
        }
    }

    public void HPAEnable(Tx device, bool on)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 6;
            this._Core!.WriteMessageBegin(6);
            this._Core.WriteByte((byte)device);
            this._Core.WriteBool(on);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void SetFETBiasFactor(Tx device, float[] factor)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 11;
            this._Core!.WriteMessageBegin(11);
            this._Core.WriteByte((byte)device);
            // More than 5 entries is rejected before any float is written. An empty array sends a
            // count of 0 and no floats.
            if (factor.Length > 5)
            {
                throw new Exception(string.Format("Sent array length of {0} for factor exceeds maximum size of 5", (factor.Length)));
            }
            // Payload is the device byte, the count byte, then 4 bytes per float. With two factors
            // the message is 1 + 1 + 1 + 8 = 11 bytes, including the id.
            this._Core.WriteByte((byte)factor.Length);
            for (int i = 0; i < factor.Length; ++i)
            {
                this._Core.WriteSingle(factor[i]);
            }
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public float[] GetFETBiasFactor(Tx device)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 3;
            this._Core!.WriteMessageBegin(3);
            this._Core.WriteByte((byte)device);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
            // The reply starts with a count byte. A count of 0 yields an empty array, and a count
            // above 5 throws before any float is read.
            float[]? retVal = new float[this._Core.ReadByte()];
            if (retVal.Length > 5)
            {
                throw new Exception(string.Format("Received array length of {0} for retVal exceeds maximum size of 5", (retVal.Length)));
            }
            for (int i = 0; i < retVal.Length; ++i)
            {
                retVal[i] = this._Core.ReadSingle();
            }
            return retVal;
        }
    }

    public void SetToneSwitchState(Tx device, bool on)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 18;
            this._Core!.WriteMessageBegin(18);
            this._Core.WriteByte((byte)device);
            this._Core.WriteBool(on);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void SetAttenuatorValue(Tx device, ushort value)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 9;
            this._Core!.WriteMessageBegin(9);
            this._Core.WriteByte((byte)device);
            this._Core.WriteUInt16(value);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public SynthInfo SynthPoll(Synth device)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 24;
            this._Core!.WriteMessageBegin(24);
            this._Core.WriteByte((byte)device);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();

            return new SynthInfo().Read(this._Core);
        }
    }

    public void SetFrequency(Synth device, ulong freq)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 12;
            this._Core!.WriteMessageBegin(12);
            this._Core.WriteByte((byte)device);
            // Sent as eight big-endian bytes, most significant first.
            this._Core.WriteUInt64(freq);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void SetFrequencyStep(Synth device, uint fstep)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 13;
            this._Core!.WriteMessageBegin(13);
            this._Core.WriteByte((byte)device);
            this._Core.WriteUInt32(fstep);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void SynthEnable(Synth device, bool on)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 23;
            this._Core!.WriteMessageBegin(23);
            this._Core.WriteByte((byte)device);
            this._Core.WriteBool(on);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public uint GetSynthRegVal(Synth device, byte reg)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 5;
            this._Core!.WriteMessageBegin(5);
            this._Core.WriteByte((byte)device);
            this._Core.WriteByte(reg);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();

            // The register value is the four big-endian reply bytes after the id.
            return this._Core.ReadUInt32();
        }
    }
    
    public RxInfo RxPoll()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 8;
            this._Core!.WriteMessageBegin(8);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();

            return new RxInfo().Read(this._Core);
        }
    }

    public void SetReceiverAttenuation(byte att)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 15;
            this._Core!.WriteMessageBegin(15);
            this._Core.WriteByte(att);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();            
        }
    }

    public void SetReceiverBand(bool high)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 16;
            this._Core!.WriteMessageBegin(16);
            this._Core.WriteBool(high);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void SetSweepPoint(SweepPoint point)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 17;
            this._Core!.WriteMessageBegin(17);
            // SweepPoint writes its own fields into Core's buffer between the begin and end calls.
            point.Write(this._Core);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void StopSweep()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 20;
            this._Core!.WriteMessageBegin(20);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public SweepInfo SweepPoll()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 21;
            this._Core!.WriteMessageBegin(21);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();

            return new SweepInfo().Read(this._Core);
        }
    }

    public void Switch10MHz(bool on)
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 22;
            this._Core!.WriteMessageBegin(22);
            this._Core.WriteBool(on);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    public void IssueReset()
    {
        lock (this._Lock)
        {
            CheckForErrors();
            this._ResponseID = 1;
            this._Core!.WriteMessageBegin(1);
            this._Core.WriteMessageEnd();
            this._Event.WaitOne();
            CheckForErrors();
        }
    }

    private void _Core_Closed(object? sender, ClosedEventArgs e)
    {
        // Records the closure as the error for the blocked command or the next one. It also clears
        // the expected id and wakes the waiter before forwarding the same arguments to this
        // Client's subscribers.
        this._Closed = true;
        this._Exception = new ConnectionException(e.Message);
        this._ResponseID = -1;
        this._Event.Set();

        this.Closed?.Invoke(this, e);
    }

    private void _Core_MessageReceived()
    {
        try
        {
            byte id = _Core!.ReadMessageBegin();
            // Id 0 while a reply is expected is an error reply, and its next byte gives the
            // ProtomanException type. Any other id must equal the expected one.
            if (this._ResponseID != -1 && id == 0)
            {
                this._Exception = new ProtomanException((ProtomanException.ExceptionType)_Core.ReadByte());
            }
            else if(this._ResponseID != id)
            {
                this._Exception = new Exception($"Received message id {id}, expecting {this._ResponseID}");
            }
        }
        catch (Exception ex)
        {
            // A read past the end of the message, or any other failure, becomes the error for the
            // waiting command instead of propagating into Core's message callback.
            this._Exception = ex;
        }
        // Cleared so that a second, unsolicited reply is flagged as a mismatch.
        this._ResponseID = -1;
        // Wakes the waiting command whatever the outcome. A reply with no waiter leaves the event
        // set until CheckForErrors clears it along with the recorded error.
        this._Event.Set();
    }

    private void CheckForErrors()
    {
        if (this._Exception != null)
        {
            Exception ex = this._Exception;
            this._Exception = null;
            // Dropping a signal left by a late or unexpected reply makes the next command's
            // WaitOne wait for that command's own reply.
            this._Event.Reset();
            throw ex;
        }

        // Checked after the recorded error, so the more specific message from _Core_Closed or from
        // a reply is the one thrown.
        if (this._Closed)
        {
            throw new ConnectionException("Connection closed");
        }
    }
}
