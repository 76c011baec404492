/*
 * Runs a reliable, ordered link over a byte stream: a version probe, a SYN/FIN handshake, framed
 * and checksummed packets, single-bit sequence and acknowledgement numbers, and timed
 * retransmission with one packet outstanding at a time. Callers open, send and close from their
 * own threads, while a dedicated link thread (Main) reads the stream and feeds the bytes through
 * the ProcessRx frame parser into ProcessPacket and its per-state handlers. ProcessTx then sends
 * retransmissions, FINs, queued messages or bare ACKs. Protocol state, the "ready to send" flags
 * and the buffers are shared between threads under _Lock. _MainResetEvent wakes the link thread,
 * and _OpenCloseResetEvent releases callers blocked in Open or Close. Received payloads are copied
 * out and raised through MessageReceived.
 */
using Gardezo.Platform;
using System;
using System.Threading;
using System.Reflection;


//-------------------------------------------------------------------------------
// This class implements the Reliable Transfer Framing (RTF) protocol over the base 
// stream class.  
//
// It is a generalized version of the TCP protocol running on top of a stream
// capable of transfering bytes.  There are a number of definitions where the 
// only distinction between TCP and RTF is that the RTF protocol has been 
// renamed.  In the context of this class, the only keyword that you must 
// understand to fully work with this class is SO (stream open), which is 
// similar to TCP's PUSH flag.
//--------------------------------------------------------------------------------
namespace Gardezo.Platform.Protoman
{
    /// <summary>
    /// Packet parsing and most sending run on one link thread per connection, started by Open(bool)
    /// and stopped through _Stop; SendMessage and Close hand work to it by setting fields and
    /// signalling _MainResetEvent.
    /// </summary>
    public class Link
    {
        /// <summary>
        /// Probe byte sent before the handshake; a peer in LISTEN answers it with its version byte
        /// instead of treating it as frame data.
        /// </summary>
        private const byte PRE_CONNECT = 0xA5;
        /// <summary>
        /// Top bit of the peer's version reply; when it is set the peer uses large packets, which
        /// Open rejects.
        /// </summary>
        private const byte LARGE_PACKETS = 0x80;
        /// <summary>
        /// Full probe used by Open: up to 10 probes, each waiting up to 500 ms, stopping once the
        /// same reply has arrived 3 times in a row.
        /// </summary>
        private const int PRE_CONNECT_RETRIES = 10;
        private const int PRE_CONNECT_MATCHES = 3;
        private const int PRE_CONNECT_TIMEOUT = 500;
        /// <summary>
        /// Quick probe used by CheckPower: up to 5 probes of 100 ms each, stopping after 2 equal
        /// replies.
        /// </summary>
        private const int QUICK_CHECK_RETRIES = 5;
        private const int QUICK_CHECK_MATCHES = 2;
        private const int QUICK_CHECK_TIMEOUT = 100;

        /// <summary>
        /// Frame delimiter, sent raw only as byte 0 of a packet; later 0x7E or 0x7D bytes go out as
        /// ESCAPE followed by the byte XOR ESCAPE_MASK, so 0x7E becomes 0x7D 0x5E and 0x7D becomes
        /// 0x7D 0x5D.
        /// </summary>
        private const byte SYNCH = 0x7E;
        private const byte ESCAPE = 0x7D;
        private const byte ESCAPE_MASK = 0x20;

        /// <summary>
        /// One-byte keepalive payload: it travels inline as an SO packet without ACK, and F2 on the
        /// peer acknowledges it without delivering it.
        /// </summary>
        private const byte PING = 0x7;
        /// <summary>
        /// Idle time in ms after which Main sends a ping while connected and nothing is
        /// outstanding.
        /// </summary>
        private const int PING_INTERVAL = 250;

        /// <summary>
        /// Bits of the flags byte at index 1. SN carries the sender's single-bit sequence number
        /// and AN the bit it expects next, so both alternate 0/1 rather than counting bytes. SO
        /// marks a packet whose single payload byte sits in the length slot.
        /// </summary>
        [ Flags ] private enum Flags : byte {
            NONE = 0x00,
            SO = 0x01,  // stream open
            EOR = 0x02,  // end of record
            AN = 0x04,  // acknowledgement number
            SN = 0x08,  // sequence number
            RST = 0x10,  // reset flag
            FIN = 0x20,  // finish flag
            ACK = 0x40,  // acknowledgement flag
            SYN = 0x80 };  // synch flag

        /// <summary>
        /// Retransmissions allowed per packet; the timeout after the ninth resend closes the
        /// connection with "Connection aborted".
        /// </summary>
        private const int MAX_RETRANSMISSION_COUNT = 9;
        /// <summary>
        /// Weight of the previous estimate in the round-trip average; F2 works an example.
        /// </summary>
        private const double SRTT_SMOOTHING_FACTOR = 0.85;
        private const double RTO_DELAY_VARIANCE_FACTOR = 1.65;
        /// <summary>
        /// The timeout is clamped to 50..1000 ms by F2, and the doubling backoff in ProcessTx stops
        /// at the same upper bound.
        /// </summary>
        private const int RTO_LOWER_BOUND = 50;
        private const int RTO_UPPER_BOUND = 1000;
        private const int HALF_DUPLEX_TIMEOUT = 0;
        private const int LENGTH_BYTES = 1;
        /// <summary>
        /// The length travels in one byte, so a data section holds at most 255 bytes.
        /// </summary>
        private const int MAX_LENGTH = 255;

        /// <summary>
        /// Largest frame before escaping: SYNCH, flags, length and header checksum (3 +
        /// LENGTH_BYTES = 4), up to 255 data bytes and a 2-byte data checksum, 261 bytes in all.
        /// </summary>
        private const int MAX_PKT_SIZE = 3 + LENGTH_BYTES + MAX_LENGTH + 2;

        // Envelope wrapping for messages
        private Gardezo.Platform.Protoman.Stream _Stream;
        private ILogger _Logger;

        private enum ProtocolState { LISTEN, SYN_SENT, SYN_RECEIVED,
            ESTABLISHED, FIN_WAIT, LAST_ACK, CLOSING, TIME_WAIT, CLOSED };
        /// <summary>
        /// TCP-style connection state; it starts CLOSED and CloseConnection sets it back to CLOSED.
        /// </summary>
        private ProtocolState _ProtocolState = ProtocolState.CLOSED;

        /// <summary>
        /// Frame parser state: hunting for SYNCH, collecting the 4-byte header, or collecting data
        /// plus the data checksum.
        /// </summary>
        private enum RxState { DetectSynch, ReceiveHeader, ReceiveData };
        private RxState _RxState = RxState.DetectSynch;

        /// <summary>
        /// Released once per Open or Close call, either on reaching ESTABLISHED (B, H1) or by
        /// CloseConnection.
        /// </summary>
        private AutoResetEvent _OpenCloseResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// True when this side sent the first SYN; it decides whether a reset during SYN_RECEIVED
        /// closes the link or returns it to LISTEN (D1, F1).
        /// </summary>
        private bool _ActiveOpen = false;
        /// <summary>
        /// Ends Main's loop and also makes CloseConnection act only once per connection.
        /// </summary>
        private bool _Stop = false;
        private Thread _MainThread = null;
        private AutoResetEvent _MainResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Guards protocol state, flags and buffers against concurrent use by the link thread,
        /// caller threads and the wait timer.
        /// </summary>
        private object _Lock = new object();

        /// <summary>
        /// Tick count of the last send or resend of the packet in _ReTxBuffer; Main and ProcessTx
        /// compare the elapsed time with _RetransmissionTimeout.
        /// </summary>
        private int _RetransmissionTimer;
        private bool _RetransmissionTimerEnabled = false;
        private int _RetransmissionCount = 0;

        /// <summary>
        /// True only when the connection is up and no packet awaits acknowledgement. SendPacket
        /// clears it for every tracked packet, and F2, B or H1 set it again, which makes the link
        /// stop-and-wait.
        /// </summary>
        private bool _ReadyToSendData = false;
        /// <summary>
        /// Asks ProcessTx for a bare ACK; sending any packet with ACK set also satisfies it,
        /// because the acknowledgement rides along.
        /// </summary>
        private bool _ReadyToSendAck = false;
        private bool _ReadyToSendFin = false;
        /// <summary>
        /// Set by Close so the Closed event can tell a caller-requested close from a dropped link.
        /// </summary>
        private bool _UserClose = false;

        /// <summary>
        /// One-shot TIME_WAIT timer, created unscheduled; it is armed to 2 × RTO and closes the
        /// connection when it fires.
        /// </summary>
        private Timer _WaitTimer;

        /// <summary>
        /// Both start at the 1000 ms ceiling and CloseConnection resets them to it, so each
        /// connection starts with the slowest timing.
        /// </summary>
        private int _SmoothedRoundTripTime = RTO_UPPER_BOUND;
        private int _RetransmissionTimeout = RTO_UPPER_BOUND;

        /// <summary>
        /// Sleep before each pass of Main; it is also the polling period while sends are pending.
        /// </summary>
        private int _MainLoopSleepTime_ms;

        public readonly Gardezo.Platform.Protoman.VersionInfo VersionInfo = new Gardezo.Platform.Protoman.VersionInfo("2;RTF;1;" +
            Assembly.GetExecutingAssembly().GetName().Version.ToString());

        // _TxBuffer stores the flags, length, data, and checksum of the packet
        // being sent.  This buffer does not include the packet seqence position.
        // One spare byte holds the checksum padding of odd data lengths.
        private byte[] _MsgQueue = null;
        /// <summary>
        /// A one-element payload, so SendPacket sends pings as SO packets tracked for
        /// retransmission like data.
        /// </summary>
        private byte[] _PingBuffer = new byte[] { PING };
        /// <summary>
        /// Index 0 holds SYNCH, set once in the constructor; then flags at 1, length or inline byte
        /// at 2, header checksum at 3, data from 4, and the 2 checksum bytes.
        /// </summary>
        private byte[] _TxBuffer = new byte[MAX_PKT_SIZE + 1];
        /// <summary>
        /// Copy of the last packet that needs acknowledging; ProcessTx resends it with a refreshed
        /// AN bit and header checksum.
        /// </summary>
        private byte[] _ReTxBuffer = new byte[MAX_PKT_SIZE];
        /// <summary>
        /// Sized for the worst case, in which every byte after the first is escaped and so doubled.
        /// </summary>
        private byte[] _EscapedTxBuffer = new byte[MAX_PKT_SIZE * 2];
        /// <summary>
        /// Chunk size of each stream read in ProcessRx.
        /// </summary>
        private byte[] _StreamBuffer = new byte[ 512 ];
        /// <summary>
        /// Kept between reads so an ESCAPE at the end of one chunk still unescapes the first byte
        /// of the next.
        /// </summary>
        private bool _EscapePending = false;

        // _RxBuffer stores the flags, length, data, and checksum of the packet
        // being received.  This buffer does not include the packet seqence position.
        private byte[] _RxBuffer = new byte[MAX_PKT_SIZE + 1];
        /// <summary>
        /// Next write position in _RxBuffer; 0 while hunting for SYNCH.
        /// </summary>
        private int _RxPos = 0;

        // TCP segment parameters for trivial PROTOCOLs
        private bool _SeqNumber = false;
        /// <summary>
        /// _AckNumber is the sequence bit expected next from the peer and is sent as AN; _SeqNumber
        /// is the bit stamped as SN on outgoing packets and advances when the peer's AN differs
        /// from it.
        /// </summary>
        private bool _AckNumber = false;

        /// <summary>
        /// Receives a newly allocated copy of each delivered payload.
        /// </summary>
        public delegate void MessageReceivedEventhandler( byte[] message );

        public event EventHandler<Gardezo.Platform.Protoman.ClosedEventArgs> Closed;
        /// <summary>
        /// Raised on the link thread while _Lock is held; a handler that calls Open, Accept or
        /// Close gets InvalidOperationException, because those methods refuse the link thread.
        /// </summary>
        public event MessageReceivedEventhandler MessageReceived;

        /// <summary>
        /// Subscribes to the stream so incoming data wakes Main and a lost connection closes the
        /// link; the TIME_WAIT timer starts unscheduled and SYNCH is written once into both
        /// transmit buffers.
        /// </summary>
        public Link( Gardezo.Platform.Protoman.Stream stream, int mainLoopSleepTime_ms, ILogger logger )
        {
            _Stream = stream;
            _Stream.DataReceived += new EventHandler( _Stream_DataReceived );
            _Stream.ConnectionLost += new EventHandler( _StreamConnectionLost );
            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;

            _Logger = logger;

            _WaitTimer = new Timer( OnWaitTimeout );
            _TxBuffer[ 0 ] = SYNCH;
            _ReTxBuffer[ 0 ] = SYNCH;
        }

        private void _Stream_DataReceived( object sender, EventArgs e )
        {
            _MainResetEvent.Set();
        }

        private void _StreamConnectionLost( object sender, EventArgs e )
        {
            CloseConnection( "Connection aborted" );
        }

        /// <summary>
        /// Passive open: the stream accepts, then the link waits in LISTEN for a peer SYN until it
        /// is established or closed. No version check is made here; the link thread answers the
        /// peer's probe bytes instead.
        /// </summary>
        public void Accept()
        {
            if( _MainThread == Thread.CurrentThread )
                throw new InvalidOperationException( "Do not call Accept() from the ProtoMan thread" );
            _Stream.Accept();
            Open( false );
        }
        
        /// <summary>
        /// Active open: probes the peer's version, closes the stream and throws VersionException if
        /// the probe fails, and otherwise runs the SYN handshake.
        /// </summary>
        public void Open()
        {
            string failureDetails = null;
            byte protomanVersion = 0;

            if( _MainThread == Thread.CurrentThread )
                throw new InvalidOperationException( "Do not call Open() from the ProtoMan thread" );

            // Gives an earlier close up to RTO_UPPER_BOUND ms to finish closing the stream; if it
            // is still open afterwards, the open fails.
            int tick = Environment.TickCount;
            while( _Stream.IsOpen() && unchecked( Environment.TickCount - tick ) < RTO_UPPER_BOUND )
                Thread.Sleep( 1 );

            if( !_Stream.IsOpen() ) {
                _Stream.Open();
                // A reply of 0x83, for instance, splits into major version 3 with the large-packet
                // bit set; 0 means no nonzero reply came at all.
                protomanVersion = GetProtomanVersion();
                byte protomanVersionMajor = (byte)(protomanVersion & 0x7F);
                bool protomanSupportsLargePackets = ((protomanVersion & LARGE_PACKETS) == LARGE_PACKETS);
                // Checks run in order: no reply, major version mismatch, then large packets, and
                // the first failure found is reported.
                if( protomanVersion == 0 )
                    failureDetails = "ProtoMan version could not be verified. Please check that the device is connected and powered up";
                else if( protomanVersionMajor != (byte)VersionInfo.CoreVersion )
                    failureDetails = $"ProtoMan version on server ({protomanVersionMajor}) does not match client ({VersionInfo.CoreVersion}).";
                else if( protomanSupportsLargePackets )
                    failureDetails = "Packet size on server (large) does not match client (small).";
            }
            else
                failureDetails = "Cannot open the device. Stream already open";


            if( failureDetails != null) {

                // the ProtoMan version could not be resolved or was invalid
                // this happens when the device is not powered, the device is bricked, or the implemented ProtoMan version is incompatible
                _Stream.Close();
                throw new Gardezo.Platform.Protoman.VersionException( failureDetails, protomanVersion );
            }

            Open(true);
        }

        /// <summary>
        /// Resets the per-connection flags, starts a fresh link thread and then blocks on
        /// _OpenCloseResetEvent. It returns when the connection is established or when
        /// CloseConnection gives up, so callers must check IsOpen to tell which happened.
        /// </summary>
        private void Open(bool activeOpen)
        {
            _UserClose = false;
            _ActiveOpen = activeOpen;
            _Stop = false;
            _MainThread = new Thread( Main );
            _MainThread.Name = "LinkThread";
            _MainThread.Start();
            // SYN and the move to SYN_SENT happen under _Lock, so the link thread cannot process
            // the peer's reply before the state is set.
            if( activeOpen )
                lock( _Lock ) {
                    SendPacket( Flags.SYN, null );
                    _ProtocolState = ProtocolState.SYN_SENT;
                    _MainResetEvent.Set();
                }
            else
                _ProtocolState = ProtocolState.LISTEN;

            _OpenCloseResetEvent.WaitOne();
        }

        /// <summary>
        /// Returns true at once if the stream is already open. Otherwise it opens the stream, runs
        /// the quick probe and closes the stream again; any nonzero reply counts as powered.
        /// </summary>
        public bool CheckPower()
        {
            if( _Stream.IsOpen() )
                return true;

            _Stream.Open();
            byte protomanVersion = GetQuickProtomanVersion();
            _Stream.Close();

            if( protomanVersion == 0 )
                return false;

            return true;
        }

        /// <summary>
        /// Sends PRE_CONNECT and waits up to PRE_CONNECT_TIMEOUT ms for one byte, repeating the
        /// probe. A different nonzero reply restarts the match count, while no reply or 0x00 leaves
        /// it unchanged. Replies 5,5,7,7,7 give counts 1,2,1,2,3 and stop after five probes
        /// returning 7. The result is the last nonzero reply, or 0 if none came.
        /// </summary>
        private byte GetProtomanVersion()
        {
            int matches = 0;
            int trialCount = 0;
            byte lastValue = 0x00;
            byte[] rxBuffer = new byte[1];

            while( trialCount < PRE_CONNECT_RETRIES && matches < PRE_CONNECT_MATCHES ) {

                rxBuffer[ 0 ] = 0x00;

                _Stream.Write( new byte[] { PRE_CONNECT }, 0, 1 );

                int timeOut = Environment.TickCount;
                while( _Stream.Read( rxBuffer, 0, 1 ) == 0 && unchecked( Environment.TickCount - timeOut ) < PRE_CONNECT_TIMEOUT )
                { }

                if( rxBuffer[ 0 ] != 0x00 ) {
                    if( lastValue != rxBuffer[ 0 ] ) {
                        lastValue = rxBuffer[ 0 ];
                        matches = 1;
                    }
                    else 
                        ++matches;
                }
                ++trialCount;
            }

            return lastValue;
        }

        /// <summary>
        /// Same probe with the quick limits, polling the stream every millisecond while waiting.
        /// </summary>
        private byte GetQuickProtomanVersion()
        {
            int matches = 0;
            int trialCount = 0;
            byte lastValue = 0x00;
            byte[] rxBuffer = new byte[ 1 ];

            while( trialCount < QUICK_CHECK_RETRIES && matches < QUICK_CHECK_MATCHES ) {

                rxBuffer[ 0 ] = 0x00;

                _Stream.Write( new byte[] { PRE_CONNECT }, 0, 1 );

                int timeOut = Environment.TickCount;
                while( _Stream.Read( rxBuffer, 0, 1 ) == 0 && unchecked( Environment.TickCount - timeOut ) < QUICK_CHECK_TIMEOUT )
                    Thread.Sleep( 1 );

                if( rxBuffer[ 0 ] != 0x00 ) {
                    if( lastValue != rxBuffer[ 0 ] ) {
                        lastValue = rxBuffer[ 0 ];
                        matches = 1;
                    }
                    else
                        ++matches;
                }
                ++trialCount;
            }

            return lastValue;
        }

        /// <summary>
        /// Only ESTABLISHED counts; the closing states report false.
        /// </summary>
        public bool IsOpen()
        {
            lock( _Lock )
                return ( ProtocolState.ESTABLISHED == _ProtocolState );
        }

        /// <summary>
        /// When established, sets the FIN request and blocks until the FIN exchange or an abort
        /// ends in CloseConnection; otherwise closes at once. It then joins the link thread.
        /// Calling it from the link thread is refused because that thread would wait on and join
        /// itself.
        /// </summary>
        public void Close()
        {
            if( _MainThread == Thread.CurrentThread )
                throw new InvalidOperationException( "Do not call Close() from the ProtoMan thread" );
            
            // Set before closing, so the Closed event receives !_UserClose as false for this
            // close.
            _UserClose = true;

            if( IsOpen() ) {
                lock( _Lock ) {
                    _ReadyToSendFin = true;
                    _MainResetEvent.Set();
                }
                _OpenCloseResetEvent.WaitOne();
            }
            else
                CloseConnection( "Connection aborted" );

            Log( "Joining Main Thread" );
            _MainThread?.Join();

            _MainThread = null;
        }

        /// <summary>
        /// Closes immediately without a FIN exchange, from whatever thread calls it.
        /// </summary>
        public void Terminate( string message )
        {
            CloseConnection( message );
        }

        /// <summary>
        /// Acts only on the first call after an open, because it sets _Stop: it marks the link
        /// CLOSED, resets timing, wakes Main so its loop ends, closes the stream, releases any Open
        /// or Close waiter, then raises Closed. Callers include the link thread, caller threads,
        /// the stream's lost-connection event and the wait timer.
        /// </summary>
        private void CloseConnection( string message )
        {
            if( !_Stop ) {
                Log( "CloseConnection()" );

                _ProtocolState = ProtocolState.CLOSED;
                _SmoothedRoundTripTime = RTO_UPPER_BOUND;
                _RetransmissionTimeout = RTO_UPPER_BOUND;
                _ReadyToSendFin = false;
                _Stop = true;
                _MainResetEvent.Set();
                _Stream.Close();
                _OpenCloseResetEvent.Set();

                if( Closed != null )
                    Closed( this, new Gardezo.Platform.Protoman.ClosedEventArgs( message, !_UserClose ) );
            }
        }

        /// <summary>
        /// Single-slot queue that throws while an earlier message has not yet been taken by the
        /// link thread. ProcessMsgQueue sends the message as one EOR|ACK packet once nothing is
        /// outstanding: an empty array is dropped and a single byte goes inline with SO. Messages
        /// longer than MAX_LENGTH do not fit one frame.
        /// </summary>
        public void SendMessage( byte[] message ) 
        {
            lock( _Lock ) {
                if( _MsgQueue != null )
                    throw new Exception( "Not ready to send message" );
                _MsgQueue = message;
                _MainResetEvent.Set();
            }
        }

        private void Main()
        {
            Log( "Main()" );

            // Tick of the last pass that read bytes; transmit work waits until the tick has moved
            // on since then, so received bytes are parsed before anything is sent.
            int lastReceivedTime = Environment.TickCount;
            while (!_Stop) {
                Thread.Sleep( _MainLoopSleepTime_ms );

                lock( _Lock ) {

                    // True when nothing was read.
                    bool processedRx = ProcessRx();
                    if( !processedRx )
                        lastReceivedTime = Environment.TickCount;

                    bool processedTx = false;
                    if( unchecked( Environment.TickCount - lastReceivedTime ) > 0 )
                        processedTx = ProcessTx();

                    // ProcessTx returns true only when it had nothing to do. If either side did
                    // work or a send is pending, the event is set, so the wait below returns at
                    // once and Main polls again after its sleep.
                    if( !processedTx || !processedRx )
                        _MainResetEvent.Set();
                }

                // Waits until the retransmission deadline when a packet is outstanding, up to
                // PING_INTERVAL before a keepalive when connected and idle, or indefinitely until
                // data arrives or a caller signals.
                if( _RetransmissionTimerEnabled ) {
                    int remainingTimeout = _RetransmissionTimeout -
                        unchecked( Environment.TickCount - _RetransmissionTimer );
                    if( remainingTimeout > 0 )
                        _MainResetEvent.WaitOne( remainingTimeout, true );
                }
                else if( _ReadyToSendData ) {
                    // The ping is tracked for retransmission, so a silent peer eventually causes
                    // the link to abort.
                    if( !_MainResetEvent.WaitOne( PING_INTERVAL, true ) ) {
                        lock( _Lock )
                            SendPacket( Flags.NONE, _PingBuffer );
                    }

                }
                else
                    _MainResetEvent.WaitOne();
            }
        }

        /// <summary>
        /// Does at most one action per call, in priority order: a due retransmission (or abort
        /// after MAX_RETRANSMISSION_COUNT), a requested FIN, the queued message, then a bare ACK.
        /// FIN and message both wait until nothing is outstanding.
        /// </summary>
        private bool ProcessTx()
        {
            if( _RetransmissionTimerEnabled && unchecked( Environment.TickCount - _RetransmissionTimer > _RetransmissionTimeout ) ) {
                if( _RetransmissionCount < MAX_RETRANSMISSION_COUNT ) {
                    Log( "MAIN _RetransmissionCount = {0}", _RetransmissionCount );

                    // The resent copy carries the current AN, so it also acknowledges anything
                    // received since. Only the header checksum is recomputed because only the
                    // flags byte changed; the data checksum covers data alone.
                    if( _AckNumber )
                        _ReTxBuffer[ 1 ] |= (byte)Flags.AN;
                    else
                        _ReTxBuffer[ 1 ] &= (byte)~Flags.AN;
                    _ReTxBuffer[ 3 ] = 0x00;
                    _ReTxBuffer[ 3 ] = (byte)~GetHeaderChecksum( _ReTxBuffer );

                    int dataLength = GetLength( _ReTxBuffer );

                    // SO and empty packets are header-only; otherwise 4 header bytes, the data and
                    // 2 checksum bytes are sent, so 10 data bytes resend 16.
                    int length = IsReTxSet( Flags.SO ) || ( dataLength == 0 ) ? 3 + LENGTH_BYTES : dataLength + 3 + LENGTH_BYTES + 2;

                    EscapeAndWrite( _ReTxBuffer, length );
                    LogReSent( length );
                    // Backoff doubles the timeout, for example 200, 400, 800, then 1000 ms, capped
                    // at RTO_UPPER_BOUND.
                    _RetransmissionTimeout = Math.Min( RTO_UPPER_BOUND, 2 * _RetransmissionTimeout );
                    _RetransmissionTimer = Environment.TickCount;
                    _RetransmissionCount++;
                }
                else {
                    _RetransmissionTimerEnabled = false;
                    CloseConnection( "Connection aborted" );
                }
            }
            else if( _ReadyToSendFin && _ReadyToSendData ) {
                Log( "MAIN SendFin" );

                _ReadyToSendFin = false;
                SendPacket( Flags.FIN | Flags.ACK, null );
                _ProtocolState = ProtocolState.FIN_WAIT;
            }
            else if( _MsgQueue != null && _ReadyToSendData ) {
                Log( "MAIN ProcessMsgQueue" );
                ProcessMsgQueue();
            }
            else if( _ReadyToSendAck ) {
                Log( "MAIN SendAck" );
                SendPacket( Flags.ACK, null );
            }
            else
                return _ReadyToSendFin || _MsgQueue != null ? false : true;

            return false;

        }

        /// <summary>
        /// Reads one chunk and runs each byte through the frame parser, calling ProcessPacket for
        /// each complete packet with valid checksums. Returns true when nothing was read and false
        /// otherwise.
        /// </summary>
        private bool ProcessRx()
        {
            int count = _Stream.Read( _StreamBuffer, 0, _StreamBuffer.Length );

            if( count == 0 )
                return true;

            for( int i = 0; i < count; i++ ) {
                _RxBuffer[ _RxPos ] = _StreamBuffer[ i ];

                // In LISTEN, probe bytes between frames are answered with this side's core
                // version, the byte Open checks on the other end; _RxPos is not advanced, so the
                // probe byte is not kept.
                if( RxState.DetectSynch == _RxState && ProtocolState.LISTEN == _ProtocolState && PRE_CONNECT == _RxBuffer[ _RxPos ] ) {
                    _Stream.Write( new byte[] { (byte)VersionInfo.CoreVersion }, 0, 1 );
                    continue;
                }

                // Escapes are undone only after SYNCH: ESCAPE is dropped and the following byte is
                // XORed with 0x20, so 0x7D 0x5E yields 0x7E.
                if( _RxState != RxState.DetectSynch ) {
                    if( _EscapePending ) {
                        _RxBuffer[ _RxPos ] ^= ESCAPE_MASK;
                        _EscapePending = false;
                    }
                    else if( ESCAPE == _RxBuffer[ _RxPos ] ) {
                        _EscapePending = true;
                        continue;
                    }
                }
                ++_RxPos;

                switch( _RxState ) {
                    case RxState.DetectSynch:
                        // Bytes before a SYNCH are discarded.
                        if( SYNCH == _RxBuffer[ 0 ] ) {
                            _RxState = RxState.ReceiveHeader;
                        }
                        else {
                            _RxPos = 0;
                        }
                        break;

                    case RxState.ReceiveHeader:
                        // The header is complete once SYNCH, flags, length and checksum (4 bytes)
                        // are in.
                        if( 3 + LENGTH_BYTES != _RxPos )
                            break;

                        int checksum = GetHeaderChecksum( _RxBuffer );
                        // Flags, length and checksum bytes sum to 0xFF with end-around carry when
                        // intact.
                        if( 0xff == checksum ) {
                            int dataLength = GetLength( _RxBuffer );
                            // Control packets and packets whose length byte is 0 carry no data
                            // section; for SO packets the length slot holds the payload byte
                            // itself.
                            if( IsRxSet( Flags.SO | Flags.RST | Flags.FIN | Flags.SYN ) || ( 0 == dataLength ) ) {
                                Log( "MAIN ProcessPacket" );
                                ProcessPacket();

                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                            else {
                                _RxState = RxState.ReceiveData;
                            }
                        }
                        else {
                            // A bad header discards the bytes read so far, and parsing restarts in
                            // DetectSynch.
                            LogReceivedInvalid( 3 + LENGTH_BYTES );

                            for( int j = 1 ; j < 3 + LENGTH_BYTES ; ++j ) {
                                if( SYNCH == _RxBuffer[ j ] ) {
                                    for( int k = j ; k < 3 + LENGTH_BYTES ; ++k ) {
                                        _RxBuffer[ k - j ] = _RxBuffer[ k ];
                                    }
                                    _RxPos = 3 + LENGTH_BYTES - j;
                                    break;
                                }
                            }
                            _RxPos = 0;
                            _RxState = RxState.DetectSynch;
                        }
                        break;

                    case RxState.ReceiveData:
                        int length = GetLength( _RxBuffer );
                        // The packet is complete after 4 header bytes, the data and 2 checksum
                        // bytes.
                        if( length + 3 + LENGTH_BYTES + 2 == _RxPos ) {
                            int dataChecksum = GetDataChecksum( _RxBuffer );
                            // A one's-complement total of 0xFFFF means data and checksum are
                            // intact. A failing packet is dropped unacknowledged, and the sender's
                            // retransmission supplies it again.
                            if( 0xffff == dataChecksum ) {
                                Log( "MAIN ProcessPacket" );
                                 ProcessPacket();

                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                            else {
                                LogReceivedInvalid( length + 3 + LENGTH_BYTES + 2 );
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                        }
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Frames and writes one packet stamped with the current SN and AN bits. A 0-byte payload
        /// gives a header only, 1 byte sets SO with the byte in the length slot, and longer
        /// payloads get a length byte, the data and a 16-bit checksum. Packets with SO, FIN, SYN or
        /// data are copied to _ReTxBuffer and start the retransmission timer.
        /// </summary>
        private void SendPacket( Flags flags, byte[] data )
        {
            UInt16 length = (UInt16)( data != null ? data.Length : 0 );

            Log( "SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}, length = {2}",
                _ReadyToSendData, _ReadyToSendAck, length );

            _TxBuffer[ 1 ] = (byte)flags;

            if( _SeqNumber )
                _TxBuffer[ 1 ] |= (byte)Flags.SN;
            if( _AckNumber )
                _TxBuffer[ 1 ] |= (byte)Flags.AN;

            // The checksum byte is zeroed so the sum covers only flags and length; storing its
            // complement makes the receiver's sum 0xFF. For a bare SYN the sum is 0x80, the
            // checksum 0x7F, and 0x80 + 0x00 + 0x7F = 0xFF.
            _TxBuffer[ 3 ] = 0x00;

            int txLength;
            if( 0 == length ) {
                _TxBuffer[ 2 ] = 0x00;
                _TxBuffer[ 3 ] = (byte)~GetHeaderChecksum( _TxBuffer );
                txLength = 3 + LENGTH_BYTES;
            }
            else if( 1 == length ) {
                _TxBuffer[ 1 ] |= (byte)Flags.SO;
                _TxBuffer[ 2 ] = data[ 0 ];
                _TxBuffer[ 3 ] = (byte)~GetHeaderChecksum( _TxBuffer );
                txLength = 3 + LENGTH_BYTES;
            }
            else {
                _TxBuffer[ 2 ] = (byte)length;
                _TxBuffer[ 3 ] = (byte)~GetHeaderChecksum( _TxBuffer );
                Array.Copy( data, 0, _TxBuffer, 3 + LENGTH_BYTES, length );
                // The checksum bytes are zeroed before summing, and the complement stored there
                // makes the receiver's total 0xFFFF. Data 01 02 03 sums 0x0102 + 0x0300 = 0x0402,
                // so FB FD is stored.
                _TxBuffer[ length + 3 + LENGTH_BYTES + 0 ] = 0x00;
                _TxBuffer[ length + 3 + LENGTH_BYTES + 1 ] = 0x00;
                UInt16 checksum = (UInt16)~GetDataChecksum( _TxBuffer );
                _TxBuffer[ length + 3 + LENGTH_BYTES + 0 ] = (byte)( checksum >> 8 & 0xFF );
                _TxBuffer[ length + 3 + LENGTH_BYTES + 1 ] = (byte)( checksum & 0xFF );
                txLength = length + 3 + LENGTH_BYTES + 2;
            }
            LogSent( txLength );

            EscapeAndWrite( _TxBuffer, txLength );

            // Anything that uses sequence space must be acknowledged, so it blocks further data
            // and is saved for retransmission with a fresh count.
            if( IsTxSet( Flags.SO | Flags.FIN | Flags.SYN ) || length > 0 ) {
                _ReadyToSendData = false;
                Array.Copy(_TxBuffer, _ReTxBuffer, txLength );
                _RetransmissionTimer = Environment.TickCount;
                _RetransmissionTimerEnabled = true;
                _RetransmissionCount = 0;
            }
            if( IsTxSet( Flags.ACK ) )
                _ReadyToSendAck = false;
        }

        /// <summary>
        /// Byte 0 is the SYNCH and stays raw; every later SYNCH or ESCAPE byte becomes ESCAPE plus
        /// the byte XOR 0x20, so 7E 41 7E is written as 7E 41 7D 5E.
        /// </summary>
        private void EscapeAndWrite( byte[] buffer, int length )
        {
            int count = 0;

            for( int i = 0 ; i < length ; ++i ) {
                byte value = buffer[ i ];
                if( ( i > 0 && value == SYNCH ) || value == ESCAPE ) {
                    _EscapedTxBuffer[ count++ ] = ESCAPE;
                    value ^= ESCAPE_MASK;
                }
                _EscapedTxBuffer[ count++ ] = value;
            }

            _Stream.Write( _EscapedTxBuffer, 0, count );
        }

        /// <summary>
        /// Only called when nothing is outstanding; the slot is cleared even for an empty message,
        /// so SendMessage can queue again.
        /// </summary>
        private void ProcessMsgQueue()
        {
            Log( "ProcessMsgQueue" );

            if( _MsgQueue.Length > 0 )
                SendPacket( Flags.EOR | Flags.ACK, _MsgQueue );

            _MsgQueue = null;
        }

        /// <summary>
        /// Reads the length slot; for SO packets this holds the payload byte, so callers check SO
        /// before treating it as a length.
        /// </summary>
        private int GetLength( byte[] buffer )
        {
            return buffer[ 2 ];
        }

        /// <summary>
        /// Sums flags, length and checksum bytes and folds the carry once. The largest sum, 0x2FD,
        /// folds to 0xFF, so a single fold always fits a byte.
        /// </summary>
        private byte GetHeaderChecksum( byte[] buffer )
        {
            UInt16 sum = (UInt16)( buffer[ 1 ] + buffer[ 2 ] + buffer[ 3 ] );
            sum = (UInt16)( ( sum & 0xFF ) + ( sum >> 8 & 0xFF ) );
            return (byte)sum;
        }

        /// <summary>
        /// 16-bit one's-complement sum over the data and the two checksum bytes read as big-endian
        /// words. For an odd length it moves the checksum one byte right into the spare byte,
        /// inserts a zero pad after the data, sums, then moves the checksum back, leaving the
        /// buffer as it was.
        /// </summary>
        private UInt16 GetDataChecksum( byte[] buffer )
        {
            UInt16 sum = 0;
            UInt32 longSum = 0;

            int length = GetLength( buffer );
            bool odd = 1 == ( length % 2 );
            if( odd ) {
                buffer[ length + 3 + LENGTH_BYTES + 2 ] = buffer[ length + 3 + LENGTH_BYTES + 1 ];
                buffer[ length + 3 + LENGTH_BYTES + 1 ] = buffer[ length + 3 + LENGTH_BYTES + 0 ];
                buffer[ length + 3 + LENGTH_BYTES + 0 ] = 0;
                length++;
            }

            for( int i = 3 + LENGTH_BYTES ; i < length + 3 + LENGTH_BYTES + 2 ; i += 2 ) {
                sum = (UInt16)( ( buffer[ i ] << 8 & 0xFF00 ) + buffer[ i + 1 ] );
                longSum += sum;
            }

            // Folds carries back in until the sum fits 16 bits, for example 0x1FFFE becomes
            // 0xFFFF.
            while( longSum >> 16 != 0 ) {
                longSum = ( longSum & 0xFFFF ) + ( longSum >> 16 );
            }

            if( odd ) {
                length--;
                buffer[ length + 3 + LENGTH_BYTES + 0 ] = buffer[ length + 3 + LENGTH_BYTES + 1 ];
                buffer[ length + 3 + LENGTH_BYTES + 1 ] = buffer[ length + 3 + LENGTH_BYTES + 2 ];
            }

            return (UInt16)longSum;
        }

        /// <summary>
        /// Dispatches a valid packet by protocol state in TCP's segment-arrival order: sequence
        /// check (C), reset (D), unexpected SYN (E), acknowledgement (F), FIN and state changes
        /// (H), then data delivery (I). A check that returns true has fully handled the packet and
        /// skips the rest.
        /// </summary>
        private void ProcessPacket()
        {
            int length = GetLength( _RxBuffer );
            LogReceived( IsRxSet( Flags.SO ) || ( length == 0 ) ? 3 + LENGTH_BYTES : length + 3 + LENGTH_BYTES + 2 );

            switch( _ProtocolState ) {
                case ProtocolState.LISTEN:
                    A();
                    break;
                case ProtocolState.SYN_SENT:
                    B();
                    break;
                case ProtocolState.SYN_RECEIVED:
                    if( C1() ) break;
                    if( D1() ) break;
                    if( E() ) break;
                    if( F1() ) break;
                    H1();
                    I1();
                    break;
                case ProtocolState.ESTABLISHED:
                    if( C2() ) break;
                    if( D2() ) break;
                    if( E() ) break;
                    if( F2() ) break;
                    if( H2() ) break;
                    I1();
                    break;
                case ProtocolState.FIN_WAIT:
                    if( C2() ) break;
                    if( D2() ) break;
                    if( E() ) break;
                    if( F3() ) break;
                    H3();
                    break;
                case ProtocolState.LAST_ACK:
                    if( C2() ) break;
                    if( D3() ) break;
                    if( E() ) break;
                    if( F3() ) break;
                    H4();
                    break;
                case ProtocolState.CLOSING:
                    if( C2() ) break;
                    if( D3() ) break;
                    if( E() ) break;
                    if( F3() ) break;
                    H5();
                    break;
                case ProtocolState.TIME_WAIT:
                    if( D3() ) break;
                    if( E() ) break;
                    if( F3() ) break;
                    H6();
                    break;
                case ProtocolState.CLOSED:
                    G();
                    break;
            }
        }

        /// <summary>
        /// LISTEN ignores RST, answers a stray ACK with RST using the peer's AN as its SN, and
        /// answers SYN with SYN|ACK, starting its own sequence at 0 and expecting the bit after the
        /// peer's SN.
        /// </summary>
        private void A()
        {
            Log( "A()" );

            if( !IsRxSet( Flags.RST ) ) {
                if( IsRxSet( Flags.ACK ) ) {
                    _SeqNumber = IsRxSet( Flags.AN );
                    SendPacket( Flags.RST, null );
                }
                else if( IsRxSet( Flags.SYN ) ) {
                    _SeqNumber = false;
                    _AckNumber = !IsRxSet( Flags.SN );
                    SendPacket( Flags.ACK | Flags.SYN, null );
                    _ProtocolState = ProtocolState.SYN_RECEIVED;
                }
            }
        }

        private void B()
        {
            Log( "B()" );

            // An ACK whose AN equals our SN does not acknowledge our SYN, so it is answered with
            // RST unless it is itself a reset.
            if( IsRxSet( Flags.ACK ) && _SeqNumber == IsRxSet( Flags.AN ) ) {
                if( !IsRxSet( Flags.RST ) ) {
                    _SeqNumber = IsRxSet( Flags.AN );
                    SendPacket( Flags.RST, null );
                }
            }
            else if( IsRxSet( Flags.RST ) ) {
                if( IsRxSet( Flags.ACK ) ) {
                    _RetransmissionTimerEnabled = false;
                    CloseConnection( "Connection refused" );
                }
            }
            else if( IsRxSet( Flags.SYN ) ) {
                if( IsRxSet( Flags.ACK ) ) {
                    _SeqNumber = IsRxSet( Flags.AN );
                    _AckNumber = !IsRxSet( Flags.SN );
                    _ReadyToSendData = true;
                    _ReadyToSendAck = true;
                    _RetransmissionTimerEnabled = false;
                    _ProtocolState = ProtocolState.ESTABLISHED;
                    _OpenCloseResetEvent.Set();
                }
                else {
                    _SeqNumber = false;
                    _AckNumber = !IsRxSet( Flags.SN );
                    SendPacket( Flags.ACK | Flags.SYN, null );
                    _ProtocolState = ProtocolState.SYN_RECEIVED;
                }
            }
        }

        /// <summary>
        /// An expected SN passes on to the next check. Otherwise, unless the packet is RST or FIN,
        /// sequence bits are taken from the packet and it is acknowledged, and processing stops.
        /// </summary>
        private bool C1()
        {
            Log( "C1()" );

            if( _AckNumber == IsRxSet( Flags.SN ) )
                return false;
            if( !IsRxSet( Flags.RST | Flags.FIN ) ) {
                _SeqNumber = IsRxSet( Flags.AN );
                _AckNumber = !IsRxSet( Flags.SN );
                SendPacket( Flags.ACK, null );
            }
            return true;
        }

        /// <summary>
        /// Only packets that use sequence space (control or data) are checked. One whose SN is not
        /// the expected _AckNumber is a duplicate: RST or FIN is ignored, a SYN without ACK resets
        /// the link, and anything else is re-acknowledged and dropped.
        /// </summary>
        private bool C2()
        {
            Log( "C2()" );

            if( !IsRxSet( Flags.SO | Flags.RST | Flags.FIN | Flags.SYN ) && GetLength( _RxBuffer ) <= 0 )
                return false;

            if( _AckNumber == IsRxSet( Flags.SN ) )
                return false;

            if( IsRxSet( Flags.RST | Flags.FIN ) )
                return true;

            if( IsRxSet( Flags.SYN ) && !IsRxSet( Flags.ACK ) ) {
                _SeqNumber = IsRxSet( Flags.AN );
                _AckNumber = !IsRxSet( Flags.SN );
                SendPacket( Flags.RST | Flags.ACK, null );
                _RetransmissionTimerEnabled = false;
                CloseConnection( "Connection reset" );
            }
            else {
                _ReadyToSendAck = true;
            }
            return true;
        }

        /// <summary>
        /// On RST during SYN_RECEIVED, an active open closes as refused, while a passive open
        /// returns to LISTEN for another SYN.
        /// </summary>
        private bool D1()
        {
            Log( "D1()" );

            if( !IsRxSet( Flags.RST ) )
                return false;

            if( _ActiveOpen ) {
                _RetransmissionTimerEnabled = false;
                CloseConnection( "Connection refused" );
            }
            else {
                _RetransmissionTimerEnabled = false;
                _ProtocolState = ProtocolState.LISTEN;
            }
            return true;
        }

        /// <summary>
        /// Any RST in ESTABLISHED or FIN_WAIT closes the link as reset.
        /// </summary>
        private bool D2()
        {
            Log( "D2()" );

            if( !IsRxSet( Flags.RST ) )
                return false;

            _RetransmissionTimerEnabled = false;
            CloseConnection( "Connection reset" );
            return true;
        }

        /// <summary>
        /// RST during the final closing states just closes the link.
        /// </summary>
        private bool D3()
        {
            Log( "D3()" );

            if( !IsRxSet( Flags.RST ) )
                return false;

            CloseConnection( "Connection closed" );
            return true;
        }

        /// <summary>
        /// A SYN on an open connection is answered with RST, and the link closes.
        /// </summary>
        private bool E()
        {
            Log( "E()" );

            if( !IsRxSet( Flags.SYN ) )
                return false;

            if( IsRxSet( Flags.ACK ) )
                _SeqNumber = IsRxSet( Flags.AN );
            else {
                _SeqNumber = false;
            }
            SendPacket( Flags.RST, null );
            CloseConnection( "Connection reset" );
            return true;
        }

        /// <summary>
        /// A packet without ACK is dropped. An ACK whose AN differs from our SN acknowledges the
        /// SYN|ACK and falls through to H1. One with AN equal to our SN gets an RST, then the link
        /// closes on an active open or returns to LISTEN on a passive one.
        /// </summary>
        private bool F1()
        {
            Log( "F1()" );

            if( !IsRxSet( Flags.ACK ) )
                return true;
            if( _SeqNumber != IsRxSet( Flags.AN ) )
                return false;

            if( _ActiveOpen ) {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet( Flags.AN );
                SendPacket( Flags.RST, null );
                CloseConnection( "Connection refused" );
            }
            else {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet( Flags.AN );
                SendPacket( Flags.RST, null );
                _ProtocolState = ProtocolState.LISTEN;
            }
            return true;
        }

        /// <summary>
        /// Non-ACK packets stop here: a ping is acknowledged but not delivered, and anything else
        /// is dropped. An ACK whose AN differs from our SN acknowledges the outstanding packet: the
        /// timer stops, SN advances and data may flow again.
        /// </summary>
        private bool F2()
        {
            Log( "F2()" );

            if( !IsRxSet( Flags.ACK ) ) {
                if( IsRxSet( Flags.SO ) && PING == _RxBuffer[ 2 ] ) {
                    _AckNumber = !IsRxSet( Flags.SN );
                    _ReadyToSendAck = true;
                }
                return true;
            }

            if( _SeqNumber != IsRxSet( Flags.AN ) ) {
                _RetransmissionTimerEnabled = false;

                // Round-trip time is sampled only for packets never resent, whose acknowledgement
                // timing is unambiguous. With SRTT 1000 and a 40 ms sample, SRTT = 0.85·1000 +
                // 0.15·40 = 856 and RTO = min(1000, max(50, 1412)) = 1000; with SRTT 100 and a 20
                // ms sample, SRTT = 88 and RTO = 145.
                if( 0 == _RetransmissionCount ) {
                    int roundTripTime = unchecked( Environment.TickCount - _RetransmissionTimer );
                    _SmoothedRoundTripTime = (int)( SRTT_SMOOTHING_FACTOR * _SmoothedRoundTripTime +
                        ( 1 - SRTT_SMOOTHING_FACTOR ) * roundTripTime );
                    _RetransmissionTimeout = (int)Math.Min( RTO_UPPER_BOUND,
                        Math.Max( RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * _SmoothedRoundTripTime ) );
                }

                _SeqNumber = IsRxSet( Flags.AN );
                _ReadyToSendData = true;
            }
            return false;
        }

        /// <summary>
        /// In closing states, packets without ACK are dropped.
        /// </summary>
        private bool F3()
        {
            Log( "F3()" );
            if( !IsRxSet( Flags.ACK ) )
                return true;
            return false;
        }

        /// <summary>
        /// CLOSED answers every packet with a reset: RST using the packet's AN as its SN when it
        /// carries ACK, otherwise RST|ACK acknowledging its SN.
        /// </summary>
        private void G()
        {
            Log( "G()" );

            if( IsRxSet( Flags.ACK ) ) {
                _SeqNumber = IsRxSet( Flags.AN );
                SendPacket( Flags.RST, null );
            }
            else {
                _SeqNumber = false;
                _AckNumber = !IsRxSet( Flags.SN );
                SendPacket( Flags.RST | Flags.ACK, null );
            }
        }

        /// <summary>
        /// The handshake ACK moves SYN_RECEIVED to ESTABLISHED, enables data and releases the
        /// caller blocked in Open; I1 then delivers any data in the same packet.
        /// </summary>
        private void H1()
        {
            Log( "H1()" );

            _SeqNumber = IsRxSet( Flags.AN );
            _ReadyToSendData = true;
            _ProtocolState = ProtocolState.ESTABLISHED;
            _OpenCloseResetEvent.Set();
        }

        /// <summary>
        /// A peer FIN in ESTABLISHED is answered at once with FIN|ACK, moving to LAST_ACK; FIN
        /// packets are parsed header-only, so skipping I1 loses no data.
        /// </summary>
        private bool H2()
        {
            Log( "H2()" );

            if( !IsRxSet( Flags.FIN ) )
                return false;

            _RetransmissionTimerEnabled = false;
            _SeqNumber = IsRxSet( Flags.AN );
            _AckNumber = !IsRxSet( Flags.SN );
            SendPacket( Flags.FIN | Flags.ACK, null );
            _ProtocolState = ProtocolState.LAST_ACK;
            return true;
        }

        private bool H3()
        {
            Log( "H3()" );

            // In FIN_WAIT, packets other than FIN are ignored.
            if( !IsRxSet( Flags.FIN ) )
                return true; ;

            _RetransmissionTimerEnabled = false;
            // A FIN whose length byte is nonzero resets the link.
            if( GetLength( _RxBuffer ) > 0 ) {
                _SeqNumber = IsRxSet( Flags.AN );
                _AckNumber = !IsRxSet( Flags.SN );
                SendPacket( Flags.RST | Flags.ACK, null );
                CloseConnection( "Connection reset" );
                return true;
            }
            else if( _SeqNumber != IsRxSet( Flags.AN ) ) {
                Log( "    Got the expected AN, starting WaitTimer" );
                _WaitTimer.Change( 2 * _RetransmissionTimeout, Timeout.Infinite );
                _ProtocolState = ProtocolState.TIME_WAIT;
            }
            else {
                Log( "    Got the wrong AN, entering CLOSING state" );
                _ProtocolState = ProtocolState.CLOSING;
            }

            _SeqNumber = IsRxSet( Flags.AN );
            _AckNumber = !IsRxSet( Flags.SN );
            SendPacket( Flags.ACK, null );
            return true;
        }

        /// <summary>
        /// In LAST_ACK, the acknowledgement of our FIN closes the link; other packets are ignored.
        /// </summary>
        private bool H4()
        {
            Log( "H4()" );

            if( _SeqNumber != IsRxSet( Flags.AN ) ) {
                _RetransmissionTimerEnabled = false;
                CloseConnection( "Connection closed" );
            }
            return true;
        }

        /// <summary>
        /// In CLOSING, the acknowledgement of our FIN starts TIME_WAIT; other packets are ignored.
        /// </summary>
        private bool H5()
        {
            Log( "H5()" );

            if( _SeqNumber != IsRxSet( Flags.AN ) ) {
                _WaitTimer.Change( 2 * _RetransmissionTimeout, Timeout.Infinite );
                _ProtocolState = ProtocolState.TIME_WAIT;
            }
            return true;
        }

        /// <summary>
        /// A repeated FIN|ACK in TIME_WAIT means our ACK was lost, so it is acknowledged again and
        /// the timer restarts.
        /// </summary>
        private bool H6()
        {
            Log( "H6()" );

            if( !IsRxSet( Flags.ACK ) )
                return true;
            if( !IsRxSet( Flags.FIN ) )
                return true;

            _SeqNumber = IsRxSet( Flags.AN );
            _AckNumber = !IsRxSet( Flags.SN );
            SendPacket( Flags.ACK, null );
            _WaitTimer.Change( 2 * _RetransmissionTimeout, Timeout.Infinite );
            return true;
        }

        /// <summary>
        /// Delivers new data. An SO payload is the single byte at index 2; otherwise length bytes
        /// are taken from index 4. Either way the expected SN flips and an ACK is queued, while
        /// empty non-SO packets deliver nothing.
        /// </summary>
        private void I1()
        {
            Log( "I1()" );

            if( IsRxSet( Flags.SO ) ) {
                _AckNumber = !IsRxSet( Flags.SN );
                _ReadyToSendAck = true;
                OnMessageReceived(_RxBuffer, 2, 1 );
            }
            else {
                int count = GetLength( _RxBuffer );
                if( count > 0 ) {
                    _AckNumber = !IsRxSet( Flags.SN );
                    _ReadyToSendAck = true;
                    OnMessageReceived(_RxBuffer, 3 + LENGTH_BYTES, count );
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread, so it takes _Lock before closing.
        /// </summary>
        private void OnWaitTimeout( object state )
        {
            Log( "WaitTimeout()" );

            lock( _Lock )
                CloseConnection( "Connection closed" );
        }

        /// <summary>
        /// True if any of the given bits is set, not only when all of them are.
        /// </summary>
        private bool IsTxSet( Flags flags )
        {
            return ( _TxBuffer[ 1 ] & (byte)flags ) > 0;
        }

        private bool IsReTxSet( Flags flags )
        {
            return ( _ReTxBuffer[ 1 ] & (byte)flags ) > 0;
        }

        private bool IsRxSet( Flags flags )
        {
            return ( _RxBuffer[ 1 ] & (byte)flags ) > 0;
        }

        private void LogSent( int count )
        {
            LogValid( "SENT", _TxBuffer, count );
        }

        private void LogReSent( int count )
        {
            LogValid( "RE-SENT", _ReTxBuffer, count );
        }

        private void LogReceived( int count )
        {
            LogValid( "RECEIVED", _RxBuffer, count );
        }

        /// <summary>
        /// Logs the flags by name, the raw bytes in hex and the current protocol state.
        /// </summary>
        private void LogValid( string direction, byte[] buffer, int count )
        {
            var flags = (Flags)buffer[ 1 ];
            Log( "{0} <CTL={1}> {2}, {3}", direction, flags.ToString(), BitConverter.ToString( buffer, 0, count ), _ProtocolState.ToString() );
        }

        private void LogReceivedInvalid( int count )
        {
            Log( "INVALID {0}", BitConverter.ToString( _RxBuffer, 0, count ) );
        }

        /// <summary>
        /// Prefixes every line with "Link:" and does nothing when no logger was given.
        /// </summary>
        private void Log( string format, params object[] args )
        {
            _Logger?.Log( "Link:" + format, args );
        }

        /// <summary>
        /// Copies the payload because _RxBuffer is reused for the next packet.
        /// </summary>
        private void OnMessageReceived( byte[] buffer, int offset, int count )
        {
            byte[] data = new byte[ count ];
            Array.Copy( buffer, offset, data, 0, count );
            MessageReceived?.Invoke( data );
        }
    }
}
