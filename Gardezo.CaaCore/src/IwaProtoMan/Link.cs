/*
 * Runs a reliable, connection-based message link over a byte stream. It uses a TCP-like open and
 * close handshake, one-bit sequence and acknowledgement numbers, and holds at most one
 * unacknowledged data packet at a time. Open first checks the peer's version with a one-byte
 * query. Accept waits in LISTEN and answers that query itself. Both then start a link thread
 * running Main and block until the handshake completes or the link closes. Main reads and unframes
 * incoming bytes, passes each whole packet through ProcessPacket to the per-state handlers, and
 * then sends retransmissions, FIN, a queued message or an ACK, all under _Lock. Caller threads
 * only set flags or the one-slot message queue and signal _MainResetEvent, while CloseConnection
 * stops the thread, closes the stream and raises Closed.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Platform = Gardezo.Platform;

namespace Gardezo.CaaCore.IwaProtoMan
{
    /// <summary>
    /// Frame layout: SYNCH, a flags byte, two big-endian length bytes, a header checksum byte, then
    /// (for a non-zero length without SO, RST, FIN or SYN) the payload and a two-byte data
    /// checksum. A one-byte message travels in the first length byte with SO set and has no body.
    /// </summary>
    class Link : IProtoManLink
    {
        /// <summary>
        /// Handlers get a fresh array copied out of the receive buffer, and they run on the link
        /// thread while _Lock is held.
        /// </summary>
        internal delegate void MessageReceivedEventhandler(byte[] message);

        /// <summary>
        /// Open compares its CoreVersion with the peer's reply to PRE_CONNECT, and the LISTEN side
        /// sends the same value back when it is probed.
        /// </summary>
        public readonly Platform.ProtoMan.VersionInfo VersionInfo = new Platform.ProtoMan.VersionInfo("2;Iwa;29;"+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

        /************************************************************************************************
         * 
         * Constants
         * 
         ***********************************************************************************************/

        const byte PRE_CONNECT = 0xa5;
        /// <summary>
        /// High bit of the version reply; the low seven bits hold the version, so the reply byte is
        /// the version ORed with this bit.
        /// </summary>
        const byte LARGE_PACKETS = 0x80;
        /// <summary>
        /// Open's probe stops after 10 queries or once 3 equal non-zero replies are counted,
        /// waiting up to 500 ms per reply.
        /// </summary>
        const int PRE_CONNECT_RETRIES = 10;
        const int PRE_CONNECT_MATCHES = 3;
        const int PRE_CONNECT_TIMEOUT = 500;

        /// <summary>
        /// CheckPower uses a lighter probe: at most 5 queries, 2 equal replies and 100 ms per
        /// reply.
        /// </summary>
        const int QUICK_CHECK_RETRIES = 5;
        const int QUICK_CHECK_MATCHES = 2;
        const int QUICK_CHECK_TIMEOUT = 100;
        
        /// <summary>
        /// Start-of-frame marker; any later SYNCH or ESCAPE byte in a frame is sent as ESCAPE
        /// followed by the byte XOR ESCAPE_MASK.
        /// </summary>
        const byte SYNCH = 0x7e;
        const byte ESCAPE = 0x7d;
        const byte ESCAPE_MASK = 0x20;

        /// <summary>
        /// Payload of a keep-alive single-octet packet, sent after PING_INTERVAL ms of idle time in
        /// the established state.
        /// </summary>
        const byte PING = 0x07;

        const int PING_INTERVAL = 250;      // in msec

        /// <summary>
        /// Resends of one packet allowed before the connection is dropped as aborted.
        /// </summary>
        const int MAX_RETRANSMISSION_COUNT = 10;

        /// <summary>
        /// Smoothed RTT keeps 85% of its old value and takes 15% from each new sample; RTO is 1.65
        /// times the smoothed value.
        /// </summary>
        const double SRTT_SMOOTHING_FACTOR = 0.85;
        const double RTO_DELAY_VARIANCE_FACTOR = 1.65;

        /// <summary>
        /// RTO from measurement is clamped to 300..1000 ms; doubling on retransmission is capped at
        /// the upper bound.
        /// </summary>
        const int RTO_LOWER_BOUND = 300;
        const int RTO_UPPER_BOUND = 1000;

        /// <summary>
        /// With 0, Main sends only once the tick count has moved past the last loop pass that read
        /// bytes.
        /// </summary>
        const int HALF_DUPLEX_TIMEOUT = 0;
        
        const int LENGTH_BYTES = 2;
        const int MAX_LENGTH = 255;
        /// <summary>
        /// 262 bytes = 1 SYNCH + 4 header + 255 payload + 2 data checksum.
        /// </summary>
        const int MAX_PKT_SIZE = LENGTH_BYTES + MAX_LENGTH + 5;

        /************************************************************************************************
         * 
         * Types
         * 
         ***********************************************************************************************/

        [Flags]
        enum Flags : byte {NONE = 0,
                           /// <summary>
                           /// SO marks a single octet carried in header byte 2; SN and AN are the
                           /// one-bit sequence and acknowledgement numbers.
                           /// </summary>
                           SO = 0x01,
                           EOR = 0x02,
                           AN = 0x04,
                           SN = 0x08,
                           RST = 0x10,
                           FIN = 0x20,
                           ACK = 0x40,
                           SYN = 0x80
                          };

        /// <summary>
        /// States follow TCP's names; ProcessPacket chooses the handler chain by this value.
        /// </summary>
        enum ProtocolState  {LISTEN,
                             SYN_SENT,
                             SYN_RECEIVED,
                             ESTABLISHED,
                             FIN_WAIT,
                             LAST_ACK,
                             CLOSING,
                             TIME_WAIT,
                             CLOSED
                            };

        /// <summary>
        /// Receive framing state: hunting for SYNCH, collecting the 5 header bytes, or collecting
        /// payload and checksum.
        /// </summary>
        enum RxState        {DetectSynch,
                             ReceiveHeader,
                             ReceiveData
                            };

        /************************************************************************************************
         * 
         * Variables
         * 
         ***********************************************************************************************/

        Platform.ProtoMan.Stream _Stream;
        Platform.ILogger _Logger;
        ProtocolState _ProtocolState;
        RxState _RxState;

        /// <summary>
        /// Released when the handshake reaches ESTABLISHED or when CloseConnection runs, waking
        /// Open, Accept or Close.
        /// </summary>
        AutoResetEvent _OpenCloseResetEvent;
        bool _ActiveOpen = false;
        /// <summary>
        /// Set once by CloseConnection; it ends Main and makes later CloseConnection calls do
        /// nothing.
        /// </summary>
        bool _Stop = false;
        Thread _MainThread = null;
        /// <summary>
        /// Wakes Main early: stream data, a queued message, a close request or unfinished work.
        /// </summary>
        AutoResetEvent _MainResetEvent;
        /// <summary>
        /// Guards the protocol state and buffers shared by Main, caller threads and the wait-timer
        /// callback.
        /// </summary>
        object _Lock;

        /// <summary>
        /// Tick count when the packet in _ReTxBuffer was last sent.
        /// </summary>
        int _RetransmissionTimer;
        bool _RetransmissionTimerEnabled = false;
        int _RetransmissionCount = 0;

        /// <summary>
        /// True when no sent packet awaits acknowledgement, so new data, FIN or a ping may go out.
        /// </summary>
        bool _ReadyToSendData = false;
        /// <summary>
        /// An ACK is owed to the peer; cleared by any sent packet that carries the ACK flag.
        /// </summary>
        bool _ReadyToSendAck = false;
        bool _ReadyToSendFin = false;

        /// <summary>
        /// Set by Close so that Closed reports whether the close was requested locally.
        /// </summary>
        bool _UserClose = false;

        /// <summary>
        /// Ends TIME_WAIT: armed for twice the RTO, and on expiry it closes the connection.
        /// </summary>
        Timer _WaitTimer;
        
        /// <summary>
        /// Both start at RTO_UPPER_BOUND and are reset to it on every close.
        /// </summary>
        int _SmoothedRoundTripTime;
        int _RetransmissionTimeout;

        int _MainLoopSleepTime_ms;

        /// <summary>
        /// One-slot outgoing message; SendMessage refuses a new one until ProcessMsgQueue has sent
        /// and cleared this.
        /// </summary>
        byte[] _MsgQueue = null;
        byte[] _PingBuffer;

        /// <summary>
        /// Frame being built; the extra byte lets GetDataChecksum pad an odd-length payload at
        /// index 262.
        /// </summary>
        byte[] _TxBuffer;
        /// <summary>
        /// Copy of the last packet that needs acknowledgement, resent by ProcessTx.
        /// </summary>
        byte[] _ReTxBuffer;
        /// <summary>
        /// Worst case escapes every byte after SYNCH, so twice the frame size always fits.
        /// </summary>
        byte[] _EscapedTxBuffer;
        byte[] _StreamBuffer;

        /// <summary>
        /// An ESCAPE byte arrived and the next byte must be XORed with ESCAPE_MASK.
        /// </summary>
        bool _EscapePending = false;
        /// <summary>
        /// Also has the extra byte, since GetDataChecksum pads received odd-length frames the same
        /// way.
        /// </summary>
        byte[] _RxBuffer;
        int _RxPos = 0;

        /// <summary>
        /// SN bit of the packet sent next or still unacknowledged; a peer AN different from it
        /// acknowledges that packet.
        /// </summary>
        bool _SeqNumber = false;
        /// <summary>
        /// SN value expected next from the peer, sent as AN; set to the inverse of each accepted
        /// packet's SN.
        /// </summary>
        bool _AckNumber = false;


        /************************************************************************************************
         * 
         * Constructors/destructors
         * 
         ***********************************************************************************************/

        public Link(Platform.ProtoMan.Stream stream, int mainLoopSleepTime_ms, Platform.ILogger logger)
        {
            _Stream = stream;
            // Incoming data only wakes Main, so all reading happens on the link thread.
            _Stream.DataReceived += _Stream_DataReceived;
            _Stream.ConnectionLost += _StreamConnectionLost;

            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;

            _Logger                   = logger;
            _ProtocolState            = ProtocolState.CLOSED;
            _RxState                  = RxState.DetectSynch;
            _OpenCloseResetEvent      = new AutoResetEvent(false);
            _ActiveOpen               = false;
            _Stop                     = false;
            _MainThread               = null;
            _MainResetEvent           = new AutoResetEvent(false);
            _Lock                     = new object();
            _RetransmissionTimerEnabled = false;
            _RetransmissionCount      = 0;
            _ReadyToSendData          = false;
            _ReadyToSendAck           = false;
            _ReadyToSendFin           = false;
            _UserClose                = false;
            // No due time is given, so the timer stays idle until Change arms it.
            _WaitTimer                = new Timer(new TimerCallback(OnWaitTimeout));
            _SmoothedRoundTripTime    = RTO_UPPER_BOUND;
            _RetransmissionTimeout    = RTO_UPPER_BOUND;
            _MsgQueue                 = null;
            _PingBuffer               = new byte[] {PING};
            // Byte 0 is fixed to SYNCH here and never rewritten.
            _TxBuffer                 = new byte[MAX_PKT_SIZE + 1];
            _TxBuffer[0]              = SYNCH;
            _ReTxBuffer               = new byte[MAX_PKT_SIZE];
            _ReTxBuffer[0]            = SYNCH;
            _EscapedTxBuffer          = new byte[2 * MAX_PKT_SIZE];
            // Chunk size for one stream read; ProcessRx consumes it byte by byte.
            _StreamBuffer             = new byte[512];
            _EscapePending            = false;
            _RxBuffer                 = new byte[MAX_PKT_SIZE + 1];
            _RxPos                    = 0;
            _SeqNumber                = false;
            _AckNumber                = false;
        }


        /************************************************************************************************
         * 
         * Events
         * 
         ***********************************************************************************************/
        public event EventHandler<Platform.ProtoMan.ClosedEventArgs> Closed;
        public event MessageReceivedEventhandler MessageReceived;


        /************************************************************************************************
         *
         * Private methods
         *
         ***********************************************************************************************/

        void _Stream_DataReceived(object sender, EventArgs e)
        {
            // Wakes the link thread to read the new bytes.
            _MainResetEvent.Set();
        }

        void _StreamConnectionLost(object sender, EventArgs e)
        {
            // Losing the stream ends the link right away, without a handshake.
            CloseConnection("Connection aborted");
        }

        /************************************************************************************************
         *
         * Public methods
         *
         ***********************************************************************************************/

        /**
         * Try to open a stream. Throws an exception if the operation fails.
         */
        public void Accept()
        {
            // Accept blocks on _OpenCloseResetEvent, which only the link thread's handshake or a
            // close releases, so it must not run on that thread.
            if (_MainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Accept() from the ProtoMan thread");

            // Waits for a peer at stream level, then runs the passive handshake; Accept returns
            // without an exception even if the link closes before it is established.
            _Stream.Accept();

            Open(false);
        }

        /**
         * Try to open a stream. Throws an exception if the operation fails.
         */
        public void Open()
        {
            string msg = null;
            byte coreVer = 0;

            if (_MainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Open() from the ProtoMan thread");

            int startTime = Environment.TickCount;
            // Gives a stream still open from an earlier session up to 1000 ms to close before
            // opening fails.
            while (_Stream.IsOpen() && Environment.TickCount - startTime < PING_INTERVAL*4)
                Thread.Sleep(1);

            if (!_Stream.IsOpen())
            {
                _Stream.Open();

                // A reply of 0 means no non-zero byte came back within the probe.
                coreVer = GetProtomanVersion();

                // For example, a reply of 0x85 gives version 5 with the large-packet bit set.
                byte serverVersion = (byte)(coreVer & 0x7f);
                bool largePackets = (coreVer & LARGE_PACKETS) == LARGE_PACKETS;

                if (coreVer == 0)
                    msg = "ProtoMan version could not be verified. Please check that the device is connected and powered up";
                else if (serverVersion != (byte)VersionInfo.CoreVersion)
                    msg = $"ProtoMan version on server ({serverVersion}) does not match client ({VersionInfo.CoreVersion}).";
                else if (largePackets == false)
                    msg = "Packet size on server (small) does not match client (large).";
            }
            else
                msg = "Cannot open the device. Stream already open";

            if (msg != null)
            {
                // Every failed check closes the stream and reports the raw reply byte in the
                // exception.
                _Stream.Close();
                throw new Platform.ProtoMan.VersionException(msg, coreVer);
            }

            // Version checks passed; start the active handshake by sending SYN.
            Open(true);
        }

        
        private void Open(bool activeOpen)
        {
            // Clears all receive and send state left by a previous connection before the new link
            // thread starts.
            _UserClose = false;
            _ActiveOpen = activeOpen;
            _RxState = RxState.DetectSynch;
            _RxPos = 0;
            _EscapePending = false;
            _MsgQueue = null;
            _ReadyToSendData = false;
            _ReadyToSendAck = false;
            _RetransmissionTimerEnabled = false;
            _OpenCloseResetEvent.Reset();
            _Stop = false;
            // Each open gets a new link thread; Close joins it.
            _MainThread = new Thread(new ThreadStart(Main));
            _MainThread.Name = "LinkThread";
            _MainThread.Start();

            if (activeOpen)
            {
                // The link thread is already running, so the SYN and state change are made under
                // _Lock.
                lock (_Lock)
                {
                    // SYN starts the retransmission timer, so an unanswered SYN is resent until
                    // MAX_RETRANSMISSION_COUNT and then aborts the link.
                    SendPacket(Flags.SYN, null);
                    _ProtocolState = ProtocolState.SYN_SENT;
                    _MainResetEvent.Set();
                }
            }
            else
                _ProtocolState = ProtocolState.LISTEN;

            // Returns once B or H1 reaches ESTABLISHED or CloseConnection runs.
            _OpenCloseResetEvent.WaitOne();

            // Only an active open reports failure; a passive open just returns.
            if (activeOpen && !IsOpen())
                throw new Exception("Connection could not be opened");
        }


       /**
         * Check if the device is powered.
         * 
         * @retval true If the stream is open or the device responds.
         * @retval false If the device does not respond.
         */
        public bool CheckPower()
        {
            // If the stream is already open, it is not probed and the device counts as powered.
            if (_Stream.IsOpen())
                return true;    // IWA report that core stream is already open. This means
                                // it is powered for sure.

            _Stream.Open();
            // Any non-zero reply counts as powered; version and packet size are not checked.
            byte coreVer = GetQuickProtomanVersion();
            _Stream.Close();

            return coreVer != 0;
        }


        /// <summary>
        /// Sends PRE_CONNECT and waits for a non-zero reply byte, repeating until a reply is
        /// counted PRE_CONNECT_MATCHES times or the retries run out. A changed reply restarts the
        /// count at 1, while a timeout leaves the count unchanged. Returns the last non-zero reply,
        /// or 0 if none came.
        /// </summary>
        byte GetProtomanVersion()
        {
            int matches = 0;
            int retries = 0;
            byte prevRSP = 0;
            byte[] data = new byte[1];

            // For example, replies 0x85, timeout, 0x85, 0x85 stop after 4 queries with 0x85.
            while (retries < PRE_CONNECT_RETRIES && matches < PRE_CONNECT_MATCHES)
            {
                data[0] = 0; 

                _Stream.Write(new byte[] { PRE_CONNECT }, 0, 1);

                int startTime = Environment.TickCount;
                
                // Response has arrived when first non-zero byte arrives.
                while (_Stream.Read(data, 0, 1) == 0 && Environment.TickCount - startTime < PRE_CONNECT_TIMEOUT)
                {
                }

                // Count the number of sequential matches of responses
                if (data[0] != 0)
                {
                    // A reply that differs from the previous one becomes the new candidate.
                    if (prevRSP != data[0])
                    {
                        prevRSP = data[0];
                        matches = 1;
                    }
                    else
                    {
                        ++matches;
                    }
                }

                ++retries;
            }

            // This may be a reply seen fewer times than required when the retries run out.
            return prevRSP;
        }

 
        /// <summary>
        /// Same counting as GetProtomanVersion, with shorter limits, and it sleeps between reads
        /// instead of spinning.
        /// </summary>
        byte GetQuickProtomanVersion()
        {
            int matches = 0;
            int retries = 0;
            byte prevRSP = 0;
            byte[] data = new byte[1];

            while (retries < QUICK_CHECK_RETRIES && matches < QUICK_CHECK_MATCHES)
            {
                data[0] = 0;

                _Stream.Write(new byte[] { PRE_CONNECT }, 0, 1);

                int startTime = Environment.TickCount;

                // Response has arrived when first non-zero byte arrives.
                while (_Stream.Read(data, 0, 1) == 0 && Environment.TickCount - startTime < QUICK_CHECK_TIMEOUT)
                {
                    Thread.Sleep(1);
                }
              
                // Count the number of sequential matches of responses
                if (data[0] != 0)
                {
                    if (prevRSP != data[0])
                    {
                        prevRSP = data[0];
                        matches = 1;
                    }
                    else
                    {
                        ++matches;
                    }
                }

                ++retries;
            }

            return prevRSP;
        }

        /// <summary>
        /// Only ESTABLISHED counts as open; the handshake and closing states do not.
        /// </summary>
        public bool IsOpen()
        {
            lock (_Lock)
            {
                return (ProtocolState.ESTABLISHED == _ProtocolState);
            }
        }

        /// <summary>
        /// For an established link, Close asks Main to send FIN and waits for CloseConnection,
        /// which comes from the close handshake, the TIME_WAIT timer or an abort. Otherwise it
        /// closes at once. In both cases it then joins the link thread.
        /// </summary>
        public void Close()
        {
            if (_MainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Close() from the ProtoMan thread");

            // Set before closing so that Closed reports this as a local close.
            _UserClose = true;

            if (IsOpen())
            {
                lock (_Lock)
                {
                    // ProcessTx sends the FIN only when no packet awaits acknowledgement.
                    _ReadyToSendFin = true;
                    _MainResetEvent.Set();
                }

                _OpenCloseResetEvent.WaitOne();
            }
            else
                CloseConnection("Connection aborted");

            Log("Joining Main Thread");
            // The link thread exits after _Stop is set; the null check covers a link that was
            // never opened.
            _MainThread?.Join();
            _MainThread = null;
        }

        /// <summary>
        /// Ends the link at once with the caller's message, without a FIN exchange.
        /// </summary>
        public void Terminate(string message)
        {
            CloseConnection(message);
        }

        /// <summary>
        /// Shared teardown for every close path; _Stop makes it run once per open. It may run on
        /// the link thread, the timer thread, a stream event or a caller thread.
        /// </summary>
        void CloseConnection(string message)
        {
            if (!_Stop)
            {
                Log("CloseConnection()");
                _ProtocolState            = ProtocolState.CLOSED;
                // The next connection starts from the most cautious timeout again.
                _SmoothedRoundTripTime    = RTO_UPPER_BOUND;
                _RetransmissionTimeout    = RTO_UPPER_BOUND;
                _ReadyToSendFin           = false;
                _Stop                     = true;
                // Wakes Main so it sees _Stop and leaves its loop.
                _MainResetEvent.Set();
                _Stream.Close();
                // Releases a caller blocked in Open, Accept or Close.
                _OpenCloseResetEvent.Set();
                // The flag is true when Close was not called, i.e. when the peer, a timeout or an
                // error ended the link.
                Closed?.Invoke(this, new Platform.ProtoMan.ClosedEventArgs(message, !_UserClose));
            }
        }

        /// <summary>
        /// Queues one message of up to MAX_LENGTH bytes for the link thread. A one-byte message
        /// goes as a single-octet packet; an empty array is dropped without sending; null leaves
        /// the slot empty.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            lock (_Lock)
            {
                // Only one message can wait; the link thread clears the slot after sending it.
                if (_MsgQueue != null)
                    throw new Exception("Not ready to send message");

                if (message != null && message.Length > MAX_LENGTH)
                    throw new ArgumentException("Message too long", nameof(message));

                _MsgQueue = message;
                _MainResetEvent.Set();
            }
        }


        /************************************************************************************************
         * 
         * Link threads
         * 
         ***********************************************************************************************/

        void Main()
        {
            // Link thread loop: sleep, process receive then send under _Lock, then block until
            // woken, until the retransmission deadline, or for one ping interval.
            Log("Main()");

            // Tick count of the last loop pass that read bytes.
            int lastProtomanTime = Environment.TickCount;

            while (!_Stop)
            {
                // The fixed sleep batches incoming bytes and paces the loop.
                Thread.Sleep(_MainLoopSleepTime_ms);

                lock (_Lock)
                {
                    // The wait timer can close the connection (and its stream) while this thread
                    // sleeps; the stream is not read again once it is closed.
                    if (_Stop) break;

                    // Returns true when the stream had no bytes.
                    bool rxDone = ProcessRx();

                    if (!rxDone)
                        lastProtomanTime = Environment.TickCount;

                    bool txDone = false;

                    // Sending is held back on any pass that just read bytes, so the link sends
                    // only in a quiet moment.
                    if (Environment.TickCount - lastProtomanTime > HALF_DUPLEX_TIMEOUT)
                        txDone = ProcessTx();

                    // Leftover work signals the event so the wait below returns at once and the
                    // loop runs again.
                    if (!txDone || !rxDone)
                        _MainResetEvent.Set();
                }

                if (_RetransmissionTimerEnabled)
                {
                    // Remaining time until the outstanding packet is due for resending; if none
                    // remains, the loop goes round again at once.
                    int timeout = _RetransmissionTimeout - (Environment.TickCount - _RetransmissionTimer);

                    if (timeout > 0)
                        _MainResetEvent.WaitOne(timeout, true);
                }
                else if (_ReadyToSendData)
                {
                    // Idle and established: if nothing wakes the thread for 250 ms, a ping is
                    // sent, which also needs acknowledgement.
                    bool timeout = !_MainResetEvent.WaitOne(PING_INTERVAL, true);

                    if (timeout)
                    {
                        lock (_Lock)
                        {
                            // Flags 0 give a single-octet packet without ACK, which the peer's F2
                            // recognises as a ping.
                            SendPacket(0, _PingBuffer);
                        }
                    }
                }
                else
                    _MainResetEvent.WaitOne();
            }
        }


        /// <summary>
        /// Does at most one send per call, in priority order: a due retransmission, then FIN, then
        /// the queued message, then a pending ACK. Returns true only when nothing is left waiting.
        /// </summary>
        bool ProcessTx()
        {
            // The retransmission check comes first so a lost packet is resent before any new work.
            if (_RetransmissionTimerEnabled && Environment.TickCount - _RetransmissionTimer > _RetransmissionTimeout)
            {
                if (_RetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    Log("MAIN _RetransmissionCount = {0}", _RetransmissionCount);

                    // The stored frame carries the AN from when it was first sent, so it is
                    // updated to the current _AckNumber.
                    if (_AckNumber)
                        _ReTxBuffer[1] |= (byte)Flags.AN;
                    else
                        _ReTxBuffer[1] &= (byte)~Flags.AN;

                    // Zeroing the checksum byte before summing gives the same checksum the sender
                    // would compute.
                    _ReTxBuffer[4] = 0x00;
                    _ReTxBuffer[4] = (byte)~GetHeaderChecksum(_ReTxBuffer);
                    int length = GetLength(_ReTxBuffer);
                    // Header-only frames are 5 bytes; the SO check is needed because an SO frame's
                    // length field holds the data byte.
                    int count = (IsReTxSet(Flags.SO) || length == 0) ? 5 : length + 5 + 2;

                    EscapeAndWrite(_ReTxBuffer, count);

                    LogReSent(count);
                    // Backoff: for example, 300 becomes 600 and then 1000, where it stays.
                    _RetransmissionTimeout = Math.Min(RTO_UPPER_BOUND, 2*_RetransmissionTimeout);
                    _RetransmissionTimer = Environment.TickCount;
                    // The count resets to 0 whenever SendPacket stores a new packet.
                    _RetransmissionCount++;
                }
                else
                {
                    // After ten unanswered resends the link is dropped.
                    _RetransmissionTimerEnabled = false;
                    CloseConnection("Connection aborted");
                }
            }
            else if (_ReadyToSendFin && _ReadyToSendData)
            {
                // FIN waits for _ReadyToSendData, so it never overtakes an unacknowledged packet,
                // and it goes ahead of a queued message.
                Log("MAIN SendFin");
                _ReadyToSendFin = false;
                SendPacket((Flags.FIN | Flags.ACK), null);

                _ProtocolState = ProtocolState.FIN_WAIT;
            }
            else if (_MsgQueue != null && _ReadyToSendData)
            {
                // Data also waits for the previous packet's acknowledgement.
                Log("MAIN ProcessMsgQueue");
                ProcessMsgQueue();
            }
            else if (_ReadyToSendAck)
            {
                // A standalone ACK is sent only when no other packet went out to carry it.
                Log("MAIN SendAck");
                SendPacket((Flags.ACK), null);
            }
            else if (!_ReadyToSendFin && _MsgQueue == null)
                return true;

            // Work was done or is still waiting; Main runs another pass.
            return false;
        }


        /// <summary>
        /// Reads one chunk and feeds it byte by byte through unescaping and the framing state
        /// machine. Each whole packet goes to ProcessPacket and the framer returns to hunting for
        /// SYNCH. A partial frame stays in _RxBuffer between calls. Returns true only when nothing
        /// was read.
        /// </summary>
        bool ProcessRx()
        {
            int numBytes = _Stream.Read(_StreamBuffer, 0, _StreamBuffer.Length);

            if (numBytes == 0)
                return true;

            for (int i = 0; i < numBytes; i++)
            {
                _RxBuffer[_RxPos] = _StreamBuffer[i];

                // In LISTEN, between frames, a PRE_CONNECT byte is answered with the version byte
                // and not stored.
                if (RxState.DetectSynch == _RxState && ProtocolState.LISTEN == _ProtocolState && PRE_CONNECT == _RxBuffer[_RxPos])
                {
                    _Stream.Write(new byte[] { (byte)(VersionInfo.CoreVersion | LARGE_PACKETS)}, 0, 1);
                    continue;
                }    

                // Unescaping applies only inside a frame; the SYNCH byte itself is never escaped.
                if (RxState.DetectSynch != _RxState)
                {
                    if (_EscapePending)
                    {
                        // The escaped byte is restored, e.g. 0x5e becomes 0x7e.
                        _RxBuffer[_RxPos] ^= ESCAPE_MASK;
                        _EscapePending = false;
                    }
                    else
                    {
                        if (ESCAPE == _RxBuffer[_RxPos])
                        {
                            // _RxPos is not advanced, so the next byte overwrites the ESCAPE byte.
                            _EscapePending = true;
                            continue;
                        }
                    }
                }

                _RxPos++;

                int length;

                switch (_RxState)
                {
                    case RxState.DetectSynch:
                        // Bytes before a SYNCH are thrown away one at a time.
                        if (SYNCH == _RxBuffer[0])
                            _RxState = RxState.ReceiveHeader;
                        else
                            _RxPos = 0;

                        break;

                    case RxState.ReceiveHeader:
                        // Nothing is checked until all 5 header bytes are in.
                        if (5 == _RxPos)
                        {
                            // A valid header, including its stored complement, sums to 0xff.
                            if (0xff == GetHeaderChecksum(_RxBuffer))
                            {
                                length = GetLength(_RxBuffer);

                                // Control packets and single-octet packets have no body, so they
                                // are complete after the header.
                                if (IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || length == 0)
                                {
                                    Log("MAIN ProcessPacket");
                                    ProcessPacket();
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else if (length > MAX_LENGTH)
                                {
                                    // The length field can reach 65535 but the buffers hold only
                                    // 255 payload bytes.
                                    LogReceivedInvalid(5);
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else
                                    _RxState = RxState.ReceiveData;
                            }
                            else
                            {
                                // The bad header is dropped and hunting for SYNCH restarts.
                                LogReceivedInvalid(5);

                                for (int j = 1; j < 5; j++)
                                {
                                    if (SYNCH == _RxBuffer[j])
                                    {
                                        for (int k = j; k < 5; k++)
                                            _RxBuffer[k - j] = _RxBuffer[k];

                                        _RxPos = 5 - j;
                                        break;
                                    }
                                }

                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                        }

                        break;

                    case RxState.ReceiveData:
                        length = GetLength(_RxBuffer);

                        // The frame is complete at 5 header bytes, length payload bytes and 2
                        // checksum bytes, e.g. 207 bytes for length 200.
                        if (length + 5 + 2 == _RxPos)
                        {
                            // A valid body, including its stored complement, sums to 0xffff.
                            if (0xffff == GetDataChecksum(_RxBuffer))
                            {
                                Log("MAIN ProcessPacket");
                                ProcessPacket();
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                            else
                            {
                                LogReceivedInvalid(length + 5 + 2);
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                        }
                        break;
                }
            }
            return false;
        }


        /************************************************************************************************
         * 
         * Tx methods
         * 
         ***********************************************************************************************/

        void SendPacket(Flags flags, byte[] data)
        {
            // Builds the frame in _TxBuffer, escapes and writes it, and for packets that need
            // acknowledgement saves a copy and starts the retransmission timer. Callers must hold
            // _Lock or be the only thread running.
            ushort length = (ushort)((data != null) ? data.Length : 0);
            Log("SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}, length = {2}", _ReadyToSendData, _ReadyToSendAck, length);

            // The current SN and AN are added to every packet, including RST and plain ACK.
            _TxBuffer[1] = (byte)flags;

            if (_SeqNumber)
                _TxBuffer[1] |= (byte)Flags.SN;

            if (_AckNumber)
                _TxBuffer[1] |= (byte)Flags.AN;

            // The checksum byte must be zero while the header checksum is computed.
            _TxBuffer[4] = 0x00;

            int count;

            if (length == 0)
            {
                _TxBuffer[2] = 0x00;
                _TxBuffer[3] = 0x00;
                _TxBuffer[4] = (byte)~GetHeaderChecksum(_TxBuffer);
                count = 5;
            }
            else if (1 == length)
            {
                // One byte rides in the length field with SO set, so no body or data checksum is
                // sent.
                _TxBuffer[1] |= (byte)Flags.SO;
                _TxBuffer[2] = data[0];
                _TxBuffer[3] = 0x00;
                _TxBuffer[4] = (byte)~GetHeaderChecksum(_TxBuffer);
                count = 5;
            }
            else
            {
                // Two or more bytes use a big-endian length and a body with a 16-bit checksum.
                _TxBuffer[2] = (byte)(length >> 8);
                _TxBuffer[3] = (byte)(length);
                _TxBuffer[4] = (byte)~GetHeaderChecksum(_TxBuffer);
                Array.Copy(data, 0, _TxBuffer, 5, length);
                // The checksum bytes are zeroed first so that the sum covers only the payload.
                _TxBuffer[length + 3 + 2] = 0x00;
                _TxBuffer[length + 4 + 2] = 0x00;
                ushort datachecksum = (ushort)~GetDataChecksum(_TxBuffer);
                _TxBuffer[length + 3 + 2] = (byte)(datachecksum >> 8);
                _TxBuffer[length + 4 + 2] = (byte)datachecksum;
                count = length + 5 + 2;
            }

            LogSent(count);
            EscapeAndWrite(_TxBuffer, count);

            // SO, FIN, SYN and any payload must be acknowledged; until then no new data is sent
            // and the frame can be resent.
            if (IsTxSet(Flags.SO | Flags.FIN | Flags.SYN) || length > 0)
            {
                _ReadyToSendData = false;
                Array.Copy(_TxBuffer, _ReTxBuffer, count);
                _RetransmissionTimer = Environment.TickCount;
                _RetransmissionTimerEnabled = true;
                _RetransmissionCount = 0;
            }

            // Any ACK-flagged packet settles the pending acknowledgement.
            if (IsTxSet(Flags.ACK))
            {
                _ReadyToSendAck = false;
            }
        }


        /// <summary>
        /// Copies the frame into _EscapedTxBuffer with byte stuffing and writes it in one call. For
        /// example, a payload byte 0x7d is sent as 0x7d 0x5d.
        /// </summary>
        void EscapeAndWrite(byte[] buffer, int length)
        {
            int k = 0;

            for (int i = 0; i < length; i++)
            {
                byte c = buffer[i];

                // Index 0 is the frame's own SYNCH and is left unescaped so the receiver can find
                // it.
                if ((i > 0 && c == SYNCH) || c == ESCAPE)
                {
                    _EscapedTxBuffer[k++] = ESCAPE;
                    c ^= ESCAPE_MASK;
                }

                _EscapedTxBuffer[k++] = c;
            }

            _Stream.Write(_EscapedTxBuffer, 0, k);
        }


        /// <summary>
        /// Sends the queued message as EOR|ACK and empties the slot, so SendMessage can accept
        /// another.
        /// </summary>
        void ProcessMsgQueue()
        {
            Log("ProcessMsgQueue");

            if (_MsgQueue.Length != 0)
                SendPacket(Flags.EOR | Flags.ACK, _MsgQueue);

            _MsgQueue = null;
        }


        /************************************************************************************************
         * 
         * Rx methods
         * 
         ***********************************************************************************************/

        int GetLength(byte[] buffer)
        {
            // Big-endian length from header bytes 2 and 3, e.g. 0x00 0xC8 gives 200.
            return ((buffer[2] << 8) & 0xff00) + buffer[3];
        }


        /// <summary>
        /// Sums header bytes 1 to 4, folds the high byte back in once and keeps the low 8 bits.
        /// </summary>
        byte GetHeaderChecksum(byte[] buffer)
        {
            // For example, flags 0x40 with zero length sum to 0x40, so the sender stores ~0x40 =
            // 0xbf, and the receiver gets 0x40 + 0xbf = 0xff.
            ushort sum = (ushort)(buffer[1] + buffer[2] + buffer[3] + buffer[4]);
            sum = (ushort)((sum & 0xff) + (sum >> 8)); 
            return (byte)sum;
        }


        /// <summary>
        /// 16-bit one's-complement sum of the body as big-endian words, running from offset 5
        /// through the two checksum bytes.
        /// </summary>
        ushort GetDataChecksum(byte[] buffer)
        {
            ushort word = 0;
            uint sum = 0;
            int length = GetLength(buffer);
            // An odd payload needs a zero pad byte so the checksum bytes stay word-aligned.
            bool odd = (1 == (length % 2));

            if (odd)
            {
                // For length 3, the checksum bytes at 8 and 9 move to 9 and 10 and byte 8 becomes
                // 0. The words are then (5,6), (7,pad) and (9,10).
                buffer[length + 5+2] = buffer[length + 4+2];
                buffer[length + 4+2] = buffer[length + 3+2];
                buffer[length + 3+2] = 0x00;
                ++length;
            }

            for (int i = 5; i < length+5+2; i += 2)
            {
                word = (ushort)(((buffer[i] << 8) & 0xff00) + buffer[i + 1]);
                sum += word;
            }

            // End-around carry until the sum fits in 16 bits.
            while ((sum >> 16) != 0)
                sum = (sum & 0xffff) + (sum >> 16);

            // Puts the checksum bytes back in place so the buffer is left as it was.
            if (odd)
            {
                --length;
                buffer[length + 3+2] = buffer[length + 4+2];
                buffer[length + 4+2] = buffer[length + 5+2];
            }

            return (ushort)sum;
        }


        /// <summary>
        /// Sends a received packet through the check chain for the current state, in the order:
        /// sequence, RST, SYN, ACK, then FIN or data. Any step that returns true ends processing of
        /// that packet.
        /// </summary>
        void ProcessPacket()
        {
            int length = GetLength(_RxBuffer);
            LogReceived((IsRxSet(Flags.SO) || length == 0) ? 5 : length + 5 + 2);

            switch (_ProtocolState)
            {
                case ProtocolState.LISTEN:
                    A();
                    break;
                case ProtocolState.SYN_SENT:
                    B();
                    break;
                case ProtocolState.SYN_RECEIVED:
                    // H1 establishes the link and I1 then delivers any data the accepting ACK
                    // carried.
                    if (C1()) return;
                    if (D1()) return;
                    if (E()) return;
                    if (F1()) return;
                    H1();
                    I1();
                    break;
                // F2 handles acknowledgement, H2 a FIN; data reaches I1 only if neither ended
                // processing.
                case ProtocolState.ESTABLISHED:
                    if (C2()) return;
                    if (D2()) return;
                    if (E()) return;
                    if (F2()) return;
                    if (H2()) return;
                    I1();
                    break;
                case ProtocolState.FIN_WAIT:
                    if (C2()) return;
                    if (D2()) return;
                    if (E()) return;
                    if (F3()) return;
                    H3();
                    break;
                case ProtocolState.LAST_ACK:
                    if (C2()) return;
                    if (D3()) return;
                    if (E()) return;
                    if (F3()) return;
                    H4();
                    break;
                case ProtocolState.CLOSING:
                    if (C2()) return;
                    if (D3()) return;
                    if (E()) return;
                    if (F3()) return;
                    H5();
                    break;
                case ProtocolState.TIME_WAIT:
                    if (D3()) return;
                    if (E()) return;
                    if (F3()) return;
                    H6();
                    break;
                // Packets can still arrive in this state while ProcessRx works through the rest of
                // a chunk after a close.
                case ProtocolState.CLOSED:
                    G();
                    break;
            }
        }


        // LISTEN

        void A()
        {
            // LISTEN: RST is ignored, a stray ACK gets an RST, and a SYN is answered with SYN|ACK.
            Log("A()");

            if(IsRxSet(Flags.RST))
            {
            }
            else if (IsRxSet(Flags.ACK))
            {
                // The RST takes the peer's AN as its SN so the peer accepts it.
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
            }
            else if (IsRxSet(Flags.SYN))
            {
                // A new connection starts our sequence bit at 0 and expects the inverse of the
                // SYN's SN next.
                _SeqNumber = false;
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.ACK | Flags.SYN, null);
                _ProtocolState = ProtocolState.SYN_RECEIVED;
            }
        }


        // SYN_SENT

        void B()
        {
            // SYN_SENT, waiting for the answer to our SYN.
            Log("B()");

            // An ACK whose AN still equals our SN does not acknowledge our SYN, so it is rejected
            // with RST unless it is an RST itself.
            if (IsRxSet(Flags.ACK) && _SeqNumber == IsRxSet(Flags.AN))
            {
                if (!IsRxSet(Flags.RST))
                {
                    _SeqNumber = IsRxSet(Flags.AN);
                    SendPacket(Flags.RST, null);
                }
                return;
            }

            // An RST counts only if it acknowledges our SYN; that means the peer refused.
            if (IsRxSet(Flags.RST))
            {
                if (IsRxSet(Flags.ACK))
                {
                    _RetransmissionTimerEnabled = false;
                    CloseConnection("Connection refused");
                }
            }
            else if (IsRxSet(Flags.SYN))
            {
                // SYN|ACK completes the active open: the ACK is sent by ProcessTx, and Open is
                // released.
                if (IsRxSet(Flags.ACK))
                {
                    _SeqNumber = IsRxSet(Flags.AN);
                    _AckNumber = !IsRxSet(Flags.SN);
                    _ReadyToSendData = true;
                    _ReadyToSendAck = true;
                    _RetransmissionTimerEnabled = false;
                    _ProtocolState = ProtocolState.ESTABLISHED;
                    _OpenCloseResetEvent.Set();
                }
                else
                {
                    // A bare SYN means both sides opened at once; answer SYN|ACK and wait in
                    // SYN_RECEIVED.
                    _SeqNumber = false;
                    _AckNumber = !IsRxSet(Flags.SN);
                    SendPacket(Flags.ACK | Flags.SYN, null);
                    _ProtocolState = ProtocolState.SYN_RECEIVED;
                }
            }
        }


        // SYN_RECEIVED, _SeqNumber match
        bool C1()
        {
            // SYN_RECEIVED: a packet whose SN is not the expected one is re-acknowledged (unless
            // it is RST or FIN) and dropped.
            Log("C1()");

            if (_AckNumber == IsRxSet(Flags.SN))
                return false;

            // The numbers are resynchronised from the packet before the ACK goes out.
            if (!IsRxSet(Flags.RST | Flags.FIN))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.ACK, null);
            }
            return true;
        }
        

        // ESTABLISHED, FIN_WAIT, CLOSING, _SeqNumber match
        bool C2()
        {
            // Sequence check after the handshake. Returns false to keep processing; returns true
            // when the packet was a duplicate and was handled here.
            Log("C2()");

            // A pure ACK carries no sequence-numbered content, so it skips the check.
            if (!IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) && !(GetLength(_RxBuffer) > 0))
                return false;

            if (_AckNumber == IsRxSet(Flags.SN))
                return false;

            // Duplicate RST or FIN packets are dropped silently.
            if (IsRxSet(Flags.RST | Flags.FIN))
                return true;

            // A new SYN here means the peer restarted; the link is reset and closed.
            if (IsRxSet(Flags.SYN) && !IsRxSet(Flags.ACK))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK, null);
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection reset");
            }
            else
                _ReadyToSendAck = true;

            return true;
        }


        // SYN_SENT, SYN_RECEIVED
        bool D1()
        {
            // RST during the handshake: an active open fails; a passive open returns to LISTEN and
            // waits again.
            Log("D1()");

            if (!IsRxSet(Flags.RST))
                return false;

            if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _ProtocolState = ProtocolState.LISTEN;
            }
            return true;
        }


        //  ESTABLISHED, FIN_WAIT, CLOSING
        bool D2()
        {
            // RST on an open or closing link ends it as reset.
            Log("D2()");

            if (!IsRxSet(Flags.RST))
                return false;

            _RetransmissionTimerEnabled = false;
            CloseConnection("Connection reset");
            return true;
        }


        // LAST_ACK, TIME_WAIT
        bool D3()
        {
            // RST after our side finished its close just ends the link.
            Log("D3()");

            if (!IsRxSet(Flags.RST))
                return false;

            CloseConnection("Connection closed");
            return true;
        }


        // SYN in window
        bool E()
        {
            // A SYN on a synchronised link is answered with RST and the link is closed.
            Log("E()");

            if (!IsRxSet(Flags.SYN))
                return false;

            // SN follows the peer's AN when there is one, otherwise it starts at 0.
            if (IsRxSet(Flags.ACK))
                _SeqNumber = IsRxSet(Flags.AN);
            else
                _SeqNumber = false;

            SendPacket(Flags.RST, null);
            CloseConnection("Connection reset");
            return true;
        }


        // SYN_RECEIVED
        bool F1()
        {
            // SYN_RECEIVED acknowledgement check: packets without ACK are dropped, and an ACK that
            // does not acknowledge our SYN|ACK is reset.
            Log("F1()");

            if (!IsRxSet(Flags.ACK))
                return true;

            // AN different from our SN means our SYN|ACK was acknowledged, so H1 runs next.
            if (_SeqNumber != IsRxSet(Flags.AN))
                return false;

            if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
                CloseConnection("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
                _ProtocolState = ProtocolState.LISTEN;
            }
            return true;
        }


        // ESTABLISHED 
        bool F2()
        {
            // ESTABLISHED acknowledgement handling. Packets without ACK are dropped, except that a
            // ping is acknowledged. An ACK that covers our outstanding packet frees the link for
            // the next send.
            Log("F2()");

            if (!IsRxSet(Flags.ACK))
            {
                // The ping check looks only at SO and the byte; other unacknowledged single octets
                // are discarded.
                if (IsRxSet(Flags.SO) && PING == _RxBuffer[2])   // only ping from Xscale
                {
                    _AckNumber = !IsRxSet(Flags.SN);
                    _ReadyToSendAck = true;
                }
                return true;
            }

            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _RetransmissionTimerEnabled = false;

                // Only packets acknowledged on their first send are timed, since the ACK of a
                // resent packet cannot be matched to one send.
                if (_RetransmissionCount == 0)
                {
                    int roundTripTime = Environment.TickCount - _RetransmissionTimer;
                    // For example, smoothed RTT 200 and a sample of 100 give 185, and RTO becomes
                    // max(300, 305) = 305 ms.
                    _SmoothedRoundTripTime = (int)(SRTT_SMOOTHING_FACTOR * _SmoothedRoundTripTime + (1.0 - SRTT_SMOOTHING_FACTOR) * roundTripTime);
                    _RetransmissionTimeout = (int)(Math.Min(RTO_UPPER_BOUND, Math.Max(RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * _SmoothedRoundTripTime)));
                }

                _SeqNumber = IsRxSet(Flags.AN);
                _ReadyToSendData = true;
            }

            // Processing goes on so that H2 and I1 still see FIN or data in the same packet.
            return false;
        }


        // FIN_WAIT, CLOSING, _SeqNumber match
        bool F3()
        {
            // Closing states: packets without ACK are dropped.
            Log("F3()");

            if (!IsRxSet(Flags.ACK))
                return true;

            return false;
        }


        // CLOSED
        void G()
        {
            // CLOSED: every packet is answered with RST, and the RST acknowledges the packet when
            // that packet carried no ACK.
            Log("G()");

            if (IsRxSet(Flags.ACK))
            {
                _SeqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST, null);
            }
            else
            {
                _SeqNumber = false;
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK, null);
            }
        }


        /// <summary>
        /// Handshake complete after F1 confirmed the acknowledgement; releases the blocked Open or
        /// Accept.
        /// </summary>
        void H1()
        {
            Log("H1()");

            _SeqNumber = IsRxSet(Flags.AN);
            _ReadyToSendData = true;
            _ProtocolState = ProtocolState.ESTABLISHED;
            _OpenCloseResetEvent.Set();
        }


        bool H2()
        {
            // Peer's FIN: our FIN|ACK is sent, and the link waits for its acknowledgement in
            // LAST_ACK.
            Log("H2()");

            if (!IsRxSet(Flags.FIN))
                return false;

            // Any unacknowledged packet is dropped, and the new FIN starts its own retransmission
            // timer.
            _RetransmissionTimerEnabled = false;
            _SeqNumber = IsRxSet(Flags.AN);
            _AckNumber = !IsRxSet(Flags.SN); 
            SendPacket(Flags.FIN | Flags.ACK, null);
            _ProtocolState = ProtocolState.LAST_ACK;
            // Returning true means I1 does not run; a FIN packet has no body anyway.
            return true;
        }


        bool H3()
        {
            // FIN_WAIT after our FIN: only a FIN from the peer is acted on; other packets are
            // dropped.
            Log("H3()");

            // A plain ACK of our FIN is not acted on, so our FIN keeps being resent until a FIN
            // arrives.
            if (!IsRxSet(Flags.FIN))
                return true;

            _RetransmissionTimerEnabled = false;
            
            // A non-zero length field on a FIN is treated as an error and resets the link.
            if (GetLength(_RxBuffer) > 0)
            {
                _SeqNumber = IsRxSet(Flags.AN);
                _AckNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK, null);
                CloseConnection("Connection reset");
                return true;
            }

            // If the peer's FIN also acknowledges ours, go to TIME_WAIT; otherwise both FINs
            // crossed and the link waits in CLOSING.
            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                Log("    Got the expected AN, starting WaitTimer");
                // The wait timer closes the link after twice the current RTO unless H6 restarts
                // it.
                _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
                _ProtocolState = ProtocolState.TIME_WAIT;
            }
            else
            {
                Log("    Got the wrong AN, entering CLOSING state");
                _ProtocolState = ProtocolState.CLOSING;
            }
            // The peer's FIN is acknowledged in both cases.
            _SeqNumber = IsRxSet(Flags.AN);
            _AckNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.ACK, null);
            return true;
        }


        bool H4()
        {
            // LAST_ACK: once our FIN|ACK is acknowledged the link closes; other packets are
            // dropped.
            Log("H4()");

            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection("Connection closed");
            }
            return true;
        }


        // CLOSING
        bool H5()
        {
            // CLOSING: the acknowledgement of our FIN starts the TIME_WAIT countdown.
            Log("H5()");

            if (_SeqNumber != IsRxSet(Flags.AN))
            {
                _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
                _ProtocolState = ProtocolState.TIME_WAIT;
            }
            return true;
        }


        // TIME_WAIT
        bool H6()
        {
            // TIME_WAIT: a resent FIN|ACK means our last ACK was lost, so it is acknowledged again
            // and the wait restarts.
            Log("H6()");

            if (!IsRxSet(Flags.ACK))
                return true;

            if (!IsRxSet(Flags.FIN))
                return true;

            _SeqNumber = IsRxSet(Flags.AN);
            _AckNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.ACK, null);
            _WaitTimer.Change(2 * _RetransmissionTimeout, Timeout.Infinite);
            return true;
        }


        void I1()
        {
            // Delivers accepted data and marks an ACK as owed. A single octet comes from header
            // byte 2 and longer payloads from offset 5.
            Log("I1()");

            if (IsRxSet(Flags.SO))
            {
                _AckNumber = !IsRxSet(Flags.SN);
                _ReadyToSendAck = true;
                // MessageReceived runs here on the link thread with _Lock held, so a handler that
                // calls Close from this thread gets an exception.
                OnMessageReceived(_RxBuffer, 2, 1);
            }
            else
            {
                int length = GetLength(_RxBuffer);

                if (length > 0)
                {
                    _AckNumber = !IsRxSet(Flags.SN);
                    _ReadyToSendAck = true;
                    OnMessageReceived(_RxBuffer, 5, length);
                }
            }
        }


        void OnWaitTimeout(object state)
        {
            // Runs on a timer thread; it takes _Lock so the close does not interleave with Main's
            // processing.
            Log("WaitTimeout()");

            lock (_Lock)
            {
                CloseConnection("Connection closed");
            }
        }


        //
        //  Access methods
        //

        bool IsTxSet(Flags flags)
        {
            // True if any of the given flags is set, so a combined mask tests for at least one.
            return (_TxBuffer[1] & (byte)flags) > 0;
        }


        bool IsReTxSet(Flags flags)
        {
            return (_ReTxBuffer[1] & (byte)flags) > 0;
        }


        bool IsRxSet(Flags flags)
        {
            return (_RxBuffer[1] & (byte)flags) > 0;
        }


        //
        //  Debug methods
        //
        void LogSent(int count)
        {
            LogValid("SENT", _TxBuffer, count);
        }


        void LogReSent(int count)
        {
            LogValid("RE-SENT", _ReTxBuffer, count);
        }


        void LogReceived(int count)
        {
            LogValid("RECEIVED", _RxBuffer, count);
        }


        void LogValid(string direction, byte [] buffer, int count)
        {
            // Flags print by their enum names, followed by a hex dump of the frame bytes and the
            // protocol state.
            Flags flags = (Flags)buffer[1];
            Log("{0} <CTL={1}> {2}, {3}", direction, flags.ToString(), BitConverter.ToString(buffer, 0, count), _ProtocolState.ToString());
        }
        

        void LogReceivedInvalid(int count)
        {
            Log("INVALID {0}", BitConverter.ToString(_RxBuffer, 0, count));
        }

        
        void Log(string format, params object[] args)
        {
            // The "Link:" prefix is added to the format string, so the arguments are not changed.
            _Logger?.Log("Link:" + format, args);
        }


        void OnMessageReceived(byte[] buffer, int offset, int count)
        {
            // The copy keeps handlers separate from _RxBuffer, which the next packet overwrites.
            byte[] message = new byte[count];
            Array.Copy(buffer, offset, message, 0, count);
            MessageReceived?.Invoke(message);
        }
    }
}
