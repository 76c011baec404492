 /*
  * Runs a reliable, connection-oriented link over a byte Stream. Each packet starts with a SYNCH
  * byte, is byte-stuffed, and carries a five-byte header (flags, two length bytes, checksum);
  * longer payloads follow it with their data and a 16-bit checksum. Open or Accept start a link
  * thread running Main, which polls the stream through ProcessRx into ProcessPacket. There the
  * current ProtocolState picks a chain of handlers that drive a TCP-like open/close state machine
  * with one-bit sequence and acknowledge numbers, and ProcessTx then sends retransmissions, FIN,
  * the single queued message or a bare ACK. Callers block on _OpenCloseResetEvent until the link
  * is ESTABLISHED or torn down, and much of the shared state is touched under _Lock.
  * CloseConnection is the one teardown path, and its _Stop check lets only the first call after an
  * open do the work.
  */
 using System;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using Stream = Gardezo.Platform.ProtoMan.Stream;

namespace Gardezo.CaaCore.IvaProtoMan
{
    /// <summary>
    /// Open, Accept and Close throw on the link thread, because each blocks on an event or a Join
    /// that only that thread's progress releases. MessageReceived handlers run on the link thread,
    /// while Closed may run on the link thread, the timer thread, the stream's event thread or the
    /// caller of Close or Terminate.
    /// </summary>
    class Link : IProtoManLink
    {
        /// <summary>
        /// Handlers get a fresh array holding one packet's payload, copied out of the receive
        /// buffer by OnMessageReceived.
        /// </summary>
        internal delegate void MessageReceivedEventhandler (byte[] message);

        /// <summary>
        /// CoreVersion from this value is what Open compares with the low seven bits of the peer's
        /// pre-connect reply, and what ProcessRx sends back, with LARGE_PACKETS set, while
        /// listening.
        /// </summary>
        public readonly VersionInfo VersionInfo = new VersionInfo ($"2;iVA;67;{ System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Version.ToString ()}");

        /// <summary>
        /// Only wires the stream events and allocates buffers; no thread runs and nothing is sent
        /// until Open or Accept. The wait timer is created without a due time, so OnWaitTimeout
        /// fires only after H3, H5 or H6 arm it with Change.
        /// </summary>
        public Link (Stream stream, int mainLoopSleepTime_ms, ILogger logger)
        {
            _Stream = stream;
            _Stream.DataReceived += Stream_DataReceived;
            _Stream.ConnectionLost += StreamConnectionLost;

            _MainLoopSleepTime_ms = mainLoopSleepTime_ms;
            _Logger = logger;
            _ProtocolState = ProtocolState.CLOSED;
            _RxState = RxState.DetectSynch;
            _OpenCloseResetEvent = new AutoResetEvent (false);
            _ActiveOpen = false;
            _Stop = false;
            _MainThread = null;
            _MainResetEvent = new AutoResetEvent (false);
            _Lock = new object ();

            _RetransmissionTimerEnabled = false;
            _RetransmissionCount = 0;
            _ReadyToSendData = false;
            _ReadyToSendAck = false;
            _ReadyToSendFin = false;
            _UserClose = false;
            _WaitTimer = new Timer (OnWaitTimeout);
            // Both estimates start at the 1000 ms ceiling, so the first retransmission waits a
            // full second; F2 lowers them from measured round trips and CloseConnection restores
            // them for the next connection.
            _SmoothedRoundTripTime = RTO_UPPER_BOUND;
            _RetransmissionTimeout = RTO_UPPER_BOUND;

            _MsgQueue = null;
            // A one-byte payload makes SendPacket send a header-only short packet with the byte in
            // header position 2, which is where F2 on the far side looks for PING.
            _PingBuffer = new byte[1] { PING };

            _TxBuffer = new byte[MAX_PKT_SIZE];
            // Byte 0 of both transmit buffers stays SYNCH for the object's life; SendPacket and
            // ProcessTx only rewrite bytes 1 onward, and the copy into _ReTxBuffer carries the
            // SYNCH along.
            _TxBuffer[0] = SYNCH;

            _ReTxBuffer = new byte[MAX_PKT_SIZE];
            _ReTxBuffer[0] = SYNCH;

            // Escaping can turn every byte after the first into two, so twice the largest packet
            // fits.
            _EscapedTxBuffer = new byte[2 * MAX_PKT_SIZE];

            _StreamBuffer = new byte[MAX_LENGTH];

            _EscapePending = false;
            _RxBuffer = new byte[MAX_PKT_SIZE];
            _RxPos = 0;
            _SeqNumber = false;
            _AckNumber = false;
        }

        public event EventHandler<ClosedEventArgs> Closed;
        public event MessageReceivedEventhandler MessageReceived;

        /// <summary>
        /// Only wakes the link thread; all reading happens in ProcessRx on that thread.
        /// </summary>
        private void Stream_DataReceived (object sender, EventArgs? e)
        {
            _MainResetEvent.Set ();
        }

        /// <summary>
        /// Runs on whatever thread the stream raises the event on, without taking _Lock, and tears
        /// the link down at once with no FIN exchange.
        /// </summary>
        private void StreamConnectionLost (object? sender, EventArgs? e)
        {
            CloseConnection ("Connection aborted");
        }

        /// <summary>
        /// Passive open: calls the stream's Accept, then starts the link thread in LISTEN and
        /// blocks until a handshake finishes or the link closes.
        /// </summary>
        public void Accept ()
        {
            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException ("Do not call Accept() from the ProtoMan thread");
            }

            _Stream.Accept ();
            Open (false);
        }

        /// <summary>
        /// Active open. It first waits up to RTO_UPPER_BOUND (1000 ms) for the stream to report
        /// closed, then opens it and probes the peer with GetProtomanVersion before any link thread
        /// exists. A zero reply means no answer; otherwise the low seven bits must equal
        /// VersionInfo.CoreVersion and the top bit must be set. For a reply of 0x85, coreVersion is
        /// 5 and largePackets is true. Any failure closes the stream again and throws
        /// VersionException with the raw reply; success starts the handshake through Open(true).
        /// </summary>
        public void Open ()
        {
            string? error = null;
            byte version = 0;

            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException ("Do not call Open() from the ProtoMan thread");
            }

            // Workaround for FTDI open bug. Loop until it's closed or
            // timeout after 1 sec
            var start = Environment.TickCount;
            while (_Stream.IsOpen () && (Environment.TickCount - start) < RTO_UPPER_BOUND)
            {
                Thread.Sleep (1);
            }

            // If the stream is still not closed, connection cannot be established
            if (!_Stream.IsOpen ())
            {
                _Stream.Open ();

                version = GetProtomanVersion ();
                var coreVersion = (byte) (version & 0x7F);
                var largePackets = (version & LARGE_PACKETS) == LARGE_PACKETS;

                if (version == 0)
                {
                    error = "ProtoMan version could not be verified. Please check that the device is connected and powered up";
                }
                else if (coreVersion != (byte) VersionInfo.CoreVersion)
                {
                    error = $"ProtoMan version on server ({coreVersion}) does not match client ({VersionInfo.CoreVersion}).";
                }
                else if (!largePackets)
                {
                    error = "Packet size on server (small) does not match client (large).";
                }
            }
            else
            {
                error = "Cannot open the device. Stream already open";
            }

            if (error != null)
            {
                _Stream.Close ();
                throw new VersionException (error, version);
            }

            // Returns when Open(true) wakes, which also happens when the handshake fails; callers
            // learn the outcome from IsOpen or the Closed event.
            Open (true);
        }

        /// <summary>
        /// Common start for both open paths. It clears parser, queue and send flags left from a
        /// previous connection and starts a new link thread. An active open then sends SYN under
        /// _Lock and enters SYN_SENT, while a passive one just listens. It blocks until B or H1
        /// reach ESTABLISHED or CloseConnection runs, since each of them sets _OpenCloseResetEvent.
        /// </summary>
        private void Open (bool activeOpen)
        {
            _UserClose = false;
            _ActiveOpen = activeOpen;
            _RxState = RxState.DetectSynch;
            _RxPos = 0;
            _EscapePending = false;
            _MsgQueue = null;
            _ReadyToSendData = false;
            _ReadyToSendAck = false;
            _RetransmissionTimerEnabled = false;
            // Without this reset, a Set left by the previous CloseConnection would release the
            // WaitOne below before the new handshake starts.
            _OpenCloseResetEvent.Reset ();
            _Stop = false;
            _MainThread = new Thread (Main);
            _MainThread.Name = "LinkThread";
            _MainThread.Start ();

            if (activeOpen)
            {
                lock (_Lock)
                {
                    // SYN is in the set SendPacket arms for retransmission, so it is repeated with
                    // a doubling timeout until the peer answers or ProcessTx gives up after
                    // MAX_RETRANSMISSION_COUNT resends.
                    SendPacket (Flags.SYN, null);
                    _ProtocolState = ProtocolState.SYN_SENT;
                    // Wakes the link thread from an unbounded wait so it switches to waiting for
                    // the retransmission deadline.
                    _MainResetEvent.Set ();
                }
            }
            else
            {
                _ProtocolState = ProtocolState.LISTEN;
            }

            _OpenCloseResetEvent.WaitOne ();
        }

        /// <summary>
        /// Returns true at once when the stream is already open, without probing. Otherwise it
        /// opens the stream just long enough for the short probe and closes it again; any nonzero
        /// reply counts.
        /// </summary>
        public bool CheckPower ()
        {
            if (_Stream.IsOpen ())
            {
                return true;
            }
            else
            {
                _Stream.Open ();
                var version = GetQuickProtomanVersion ();
                _Stream.Close ();

                return version != 0;
            }
        }

        /// <summary>
        /// Sends one PRE_CONNECT byte per round and polls, without sleeping, up to
        /// PRE_CONNECT_TIMEOUT ms for a reply byte. A nonzero reply equal to the previous one adds
        /// a match, a different one restarts the count at one, and no reply leaves the count
        /// unchanged. It stops after three matches or ten rounds and returns the last nonzero byte
        /// even if it was never repeated, or 0 if none came. Replies 0x85, none, 0x85, 0x85 give
        /// matches 1, 1, 2, 3 and return 0x85 after four rounds; ten silent rounds take about five
        /// seconds.
        /// </summary>
        private byte GetProtomanVersion ()
        {
            var matches = 0;
            var total = 0;
            byte lastValue = 0;
            var data = new byte[1];

            while (total < PRE_CONNECT_RETRIES && matches < PRE_CONNECT_MATCHES)
            {
                // Clearing the byte lets an empty read be told apart from a reply, so zero never
                // counts as a version.
                data[0] = 0;

                _Stream.Write (new byte[1] { PRE_CONNECT }, 0, 1);
                var start = Environment.TickCount;
                while (_Stream.Read (data, 0, 1) == 0
                    && Environment.TickCount - start < PRE_CONNECT_TIMEOUT)
                {
                }

                if (data[0] != 0)
                {
                    if (lastValue != data[0])
                    {
                        lastValue = data[0];
                        matches = 1;
                    }
                    else
                    {
                        ++matches;
                    }
                }

                ++ total;
            }

            return lastValue;
        }

        /// <summary>
        /// Same matching as GetProtomanVersion with smaller limits: five rounds, two matches and
        /// 100 ms per reply, sleeping 1 ms between reads, so a silent peer costs about half a
        /// second.
        /// </summary>
        private byte GetQuickProtomanVersion ()
        {
            var matches = 0;
            var total = 0;
            byte lastValue = 0;
            var data = new byte[1];

            while (total < QUICK_CHECK_RETRIES && matches < QUICK_CHECK_MATCHES)
            {
                data[0] = 0;

                _Stream.Write (new byte[1] { PRE_CONNECT }, 0, 1);
                var start = Environment.TickCount;
                while (_Stream.Read (data, 0, 1) == 0
                    && Environment.TickCount - start < QUICK_CHECK_TIMEOUT)
                {
                    Thread.Sleep (1);
                }

                if (data[0] != 0)
                {
                    if (lastValue != data[0])
                    {
                        lastValue = data[0];
                        matches = 1;
                    }
                    else
                    {
                        ++matches;
                    }
                }

                ++total;
            }

            return lastValue;
        }

        /// <summary>
        /// Only ESTABLISHED counts; a link in FIN_WAIT, LAST_ACK, CLOSING or TIME_WAIT is already
        /// reported as not open.
        /// </summary>
        public bool IsOpen ()
        {
            lock (_Lock)
            {
                return ProtocolState.ESTABLISHED == _ProtocolState;
            }
        }

        /// <summary>
        /// When established, asks the link thread for a FIN and blocks until CloseConnection
        /// signals: after the FIN exchange and the TIME_WAIT timer, on a reset, or when
        /// retransmissions run out. Otherwise it tears down at once. Either way it then joins the
        /// link thread. Setting _UserClose first changes the second argument that Closed reports.
        /// </summary>
        public void Close ()
        {
            if (_MainThread == Thread.CurrentThread)
            {
                throw new InvalidOperationException ("Do not call Close() from the ProtoMan thread");
            }

            _UserClose = true;

            if (IsOpen ())
            {
                lock (_Lock)
                {
                    // ProcessTx sends this FIN only once _ReadyToSendData is true, so an
                    // outstanding data packet is acknowledged first, and it ranks the FIN above a
                    // message still waiting in _MsgQueue.
                    _ReadyToSendFin = true;
                    _MainResetEvent.Set ();
                }

                _OpenCloseResetEvent.WaitOne ();
            }
            else
            {
                CloseConnection ("Connection aborted");
            }

            Log ("Joining Main Thread");
            _MainThread?.Join ();
            _MainThread = null;
        }

        /// <summary>
        /// Abrupt teardown on the caller's thread: the stream is closed without sending FIN or RST.
        /// </summary>
        public void Terminate (string message)
        {
            CloseConnection (message);
        }

        /// <summary>
        /// Only the first call after each open acts, since it sets _Stop and Open(bool) clears it.
        /// It restores the round-trip estimates, drops a pending FIN, stops and wakes the loop so
        /// the link thread can exit, and closes the stream. It then releases whoever is blocked in
        /// Open, Accept or Close and raises Closed, whose second argument is false only when Close
        /// started the shutdown. The link thread and OnWaitTimeout hold _Lock here; Close,
        /// Terminate and the stream event do not.
        /// </summary>
        void CloseConnection (string message)
        {
            if (!_Stop)
            {
                Log ("CloseConnection()");
                _ProtocolState = ProtocolState.CLOSED;
                _SmoothedRoundTripTime = RTO_UPPER_BOUND;
                _RetransmissionTimeout = RTO_UPPER_BOUND;
                _ReadyToSendFin = false;
                _Stop = true;
                _MainResetEvent.Set ();
                _Stream.Close ();
                _OpenCloseResetEvent.Set ();
                // Handlers run synchronously on the calling thread, which may be the link thread
                // holding _Lock; from there Open, Accept and Close throw.
                Closed?.Invoke (this, new ClosedEventArgs (message, !_UserClose));
            }
        }

        /// <summary>
        /// One-message slot. The array is kept by reference and copied into a packet only when
        /// ProcessTx sends it. The slot frees as soon as that packet goes out, not on
        /// acknowledgement, so a second call then succeeds and its message waits until the first
        /// one's ACK sets _ReadyToSendData. A call before the send throws; an empty array is
        /// accepted and later dropped unsent.
        /// </summary>
        public void SendMessage (byte[] message)
        {
            lock (_Lock)
            {
                if (_MsgQueue != null)
                {
                    throw new Exception ("Not ready to send message");
                }

                _MsgQueue = message;
                _MainResetEvent.Set ();
            }
        }

        /// <summary>
        /// Each pass sleeps the configured time, then under _Lock reads and parses incoming bytes
        /// and, unless bytes just arrived, runs one ProcessTx step. If either step did work the
        /// event is set again, so the following wait returns at once and another pass runs. The
        /// thread only really waits once a pass reads nothing and ProcessTx reports idle.
        /// </summary>
        void Main ()
        {
            Log ("Main()");

            var lastTicks = Environment.TickCount;

            while (!_Stop)
            {
                Thread.Sleep (_MainLoopSleepTime_ms);

                lock (_Lock)
                {
                    // The wait timer can close the connection (and its stream) while this thread
                    // sleeps; the stream is not read again once it is closed.
                    if (_Stop) break;

                    var rxProcessed = ProcessRx ();
                    if (!rxProcessed)
                    {
                        lastTicks = Environment.TickCount;
                    }

                    // lastTicks is refreshed whenever bytes arrive and HALF_DUPLEX_TIMEOUT is 0,
                    // so a send needs at least one TickCount millisecond since the last received
                    // bytes; a pass that has just received leaves its reply to a later pass.
                    var txProcessed = false;
                    if ((Environment.TickCount - lastTicks) > HALF_DUPLEX_TIMEOUT)
                    {
                        txProcessed = ProcessTx ();
                    }

                    if (!txProcessed || !rxProcessed)
                    {
                        _MainResetEvent.Set ();
                    }
                }

                // Either there is something to Tx, or a default Ping must
                // do it
                if (_RetransmissionTimerEnabled)
                {
                    // Remaining time before the armed packet is due: with a 1000 ms timeout and
                    // the packet sent 300 ms ago, the wait is at most 700 ms. A non-positive delay
                    // skips the wait so ProcessTx resends on the next pass.
                    var delay = _RetransmissionTimeout -
                        (Environment.TickCount - _RetransmissionTimer);

                    if (delay > 0)
                    {
                        _MainResetEvent.WaitOne (delay, true);
                    }
                }
                else if (_ReadyToSendData)
                {
                    // Connected with nothing in flight: after 250 ms without a wake-up a PING goes
                    // out. Being a short packet it is armed for retransmission, so a silent peer
                    // ends the link through the retry limit.
                    if (!_MainResetEvent.WaitOne (PING_INTERVAL, true))
                    {
                        lock (_Lock)
                        {
                            SendPacket (Flags.NONE, _PingBuffer);
                        }
                    }
                }
                else
                {
                    // Nothing to send and nothing in flight: sleeps until new bytes, SendMessage,
                    // Close, an open or CloseConnection sets the event.
                    _MainResetEvent.WaitOne ();
                }
            }
        }

        /// <summary>
        /// Does at most one send per call, in this order: an overdue retransmission, a requested
        /// FIN, the queued message, a bare ACK. It returns true only when it did nothing and
        /// neither a FIN nor a message is still waiting, so one held back by _ReadyToSendData keeps
        /// Main polling.
        /// </summary>
        private bool ProcessTx ()
        {
            if (_RetransmissionTimerEnabled
                && (Environment.TickCount - _RetransmissionTimer) > _RetransmissionTimeout)
            {
                if (_RetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    Log ("MAIN _RetransmissionCount = {0}", _RetransmissionCount);

                    // The saved packet's AN bit is refreshed from the current _AckNumber, so a
                    // resend also acknowledges whatever arrived since the first send.
                    if (_AckNumber)
                    {
                        _ReTxBuffer[1] |= (byte) Flags.AN;
                    }
                    else
                    {
                        _ReTxBuffer[1] &= (byte) ~Flags.AN;
                    }

                    // The checksum byte is cleared first because GetHeaderChecksum includes it.
                    // The data checksum stays as it is, since it covers only bytes from index 5,
                    // which the AN change does not touch.
                    _ReTxBuffer[4] = 0;
                    _ReTxBuffer[4] = (byte) ~GetHeaderChecksum (_ReTxBuffer);

                    var length = GetLength (_ReTxBuffer);
                    var longLength = !IsReTxSet (Flags.SO) && length != 0;

                    // A long packet is header, payload and two checksum bytes, so a 10-byte
                    // payload gives 17; short and empty packets are only the 5-byte header.
                    var size = longLength ? length + 5 + 2 : 5;
                    EscapeAndWrite (_ReTxBuffer, size);
                    LogReSent (size);

                    // Backoff doubles and is capped at RTO_UPPER_BOUND: 300 ms becomes 600, then
                    // 1000, and stays there.
                    _RetransmissionTimeout = Math.Min (RTO_UPPER_BOUND, 2 * _RetransmissionTimeout);
                    _RetransmissionTimer = Environment.TickCount;
                    ++_RetransmissionCount;
                }
                else
                {
                    // After MAX_RETRANSMISSION_COUNT (10) unacknowledged resends the link is given
                    // up.
                    _RetransmissionTimerEnabled = false;

                    CloseConnection ("Connection aborted");
                }
            }
            else if (_ReadyToSendFin && _ReadyToSendData)
            {
                Log ("MAIN SendFin");

                _ReadyToSendFin = false;
                SendPacket (Flags.FIN | Flags.ACK, null);
                // FIN|ACK is armed for retransmission by SendPacket; H3 handles the peer's reply
                // in FIN_WAIT.
                _ProtocolState = ProtocolState.FIN_WAIT;
            }
            else if (_MsgQueue != null && _ReadyToSendData)
            {
                Log ("MAIN ProcessMsgQueue");

                ProcessMsgQueue ();
            }
            else if (_ReadyToSendAck)
            {
                Log ("MAIN SendAck");

                SendPacket (Flags.ACK, null);
            }
            else
            {
                return !_ReadyToSendFin && _MsgQueue == null;
            }

            return false;
        }

        /// <summary>
        /// Feeds every byte of this read through a three-state parser that can carry a partial
        /// packet across polls in _RxBuffer and _RxPos. Returns true when the read yields nothing
        /// and false whenever bytes were consumed, even if no packet completed.
        /// </summary>
        private bool ProcessRx ()
        {
            var rxCount = _Stream.Read (_StreamBuffer, 0, _StreamBuffer.Length);

            if (rxCount == 0)
            {
                return true;
            }

            for (var i = 0; i < rxCount; ++i)
            {
                _RxBuffer[_RxPos] = _StreamBuffer[i];

                // While listening and hunting for a frame start, each PRE_CONNECT byte is answered
                // with the version byte GetProtomanVersion expects on the other side, and is not
                // kept.
                if (RxState.DetectSynch == _RxState
                        && ProtocolState.LISTEN == _ProtocolState
                        && PRE_CONNECT == _RxBuffer[_RxPos])
                {
                    _Stream.Write (new byte[1] {(byte) (VersionInfo.CoreVersion | LARGE_PACKETS)}, 0, 1);
                    continue;
                }

                // Unstuffing applies only after the frame start, mirroring EscapeAndWrite: ESCAPE
                // is dropped and the next byte is XORed with ESCAPE_MASK, so 7D 5E becomes 7E and
                // 7D 5D becomes 7D.
                if (RxState.DetectSynch != _RxState)
                {
                    if (_EscapePending)
                    {
                        _RxBuffer[_RxPos] ^= ESCAPE_MASK;
                        _EscapePending = false;
                    }
                    else if (_RxBuffer[_RxPos] == ESCAPE)
                    {
                        _EscapePending = true;
                        continue;
                    }
                }

                ++_RxPos;

                switch (_RxState)
                {
                    case RxState.DetectSynch:
                        // Anything before a SYNCH byte is discarded by keeping _RxPos at 0.
                        if (SYNCH == _RxBuffer[0])
                        {
                            _RxState = RxState.ReceiveHeader;
                        }
                        else
                        {
                            _RxPos = 0;
                        }
                        break;

                    case RxState.ReceiveHeader:
                        if (5 == _RxPos)
                        {
                            // The sender stores the complement of its sum, so an intact header
                            // sums to 0xFF over bytes 1 to 4, stored checksum included.
                            if (0xFF == GetHeaderChecksum (_RxBuffer))
                            {
                                var length = GetLength (_RxBuffer);

                                // Short packets, packets with any of RST, FIN or SYN, and
                                // zero-length ones end at the header, whatever bytes 2 and 3 hold;
                                // in a short packet byte 2 is the payload, not a length.
                                if (IsRxSet (Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || length == 0)
                                {
                                    Log ("MAIN ProcessPacket");
                                    ProcessPacket ();
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else if (length > MAX_LENGTH)
                                {
                                    LogReceivedInvalid (5);
                                    _RxPos = 0;
                                    _RxState = RxState.DetectSynch;
                                }
                                else
                                {
                                    _RxState = RxState.ReceiveData;
                                }
                            }
                            else
                            {
                                LogReceivedInvalid (5);

                                // Look for another synch in the header. If we don't
                                // find one, reset the state and pointers
                                for (var j = 1; j < 5; ++j)
                                {
                                    if (SYNCH == _RxBuffer[j])
                                    {
                                        // Got a synch, move everything from the synch
                                        // to the beginning. This should get us in
                                        // sync so that the log makes sense
                                        for (var k = j; k < 5; ++k)
                                        {
                                            _RxBuffer[k - j] = _RxBuffer[k];
                                        }

                                        // Set code so that the next byte will go in
                                        // the correct position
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
                        // The packet ends after header, payload and two checksum bytes: a 4-byte
                        // payload completes when _RxPos reaches 11.
                        var dataLength = GetLength (_RxBuffer);

                        if (dataLength + 5 + 2 == _RxPos)
                        {
                            // Same complement scheme as the header over 16-bit words: payload plus
                            // stored checksum folds to 0xFFFF when intact.
                            if (0xFFFF == GetDataChecksum (_RxBuffer))
                            {
                                Log ("MAIN ProcessPacket");
                                ProcessPacket ();
                                _RxPos = 0;
                                _RxState = RxState.DetectSynch;
                            }
                            else
                            {
                                LogReceivedInvalid (dataLength + 5 + 2);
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
        /// Builds the packet in _TxBuffer with SN and AN from the current one-bit state, then
        /// stuffs and writes it. No payload gives zero length bytes, a single byte rides in header
        /// byte 2 with SO set, and longer data gets a big-endian length, the data at index 5 and a
        /// two-byte checksum after it. Checksum fields are zeroed before summing and then receive
        /// the complement. For flags 0x40 and no data the header checksum is ~0x40 = 0xBF, and 0x40
        /// + 0xBF = 0xFF.
        /// </summary>
        void SendPacket (Flags flags, byte[]? data)
        {
            var length = (ushort) (data?.Length ?? 0);
            Log ("SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}, length = {2}",
                _ReadyToSendData, _ReadyToSendAck, length);

            _TxBuffer[1] = (byte) flags;
            if (_SeqNumber)
            {
                _TxBuffer[1] |= (byte) Flags.SN;
            }

            if (_AckNumber)
            {
                _TxBuffer[1] |= (byte) Flags.AN;
            }

            _TxBuffer[4] = 0;

            int size;
            if (length == 0)
            {
                _TxBuffer[2] = 0;
                _TxBuffer[3] = 0;
                _TxBuffer[4] = (byte) ~GetHeaderChecksum (_TxBuffer);
                size = 5;
            }
            else if (1 == length)
            {
                _TxBuffer[1] |= (byte) Flags.SO;
                _TxBuffer[2] = data![0];
                _TxBuffer[3] = 0;
                _TxBuffer[4] = (byte) ~GetHeaderChecksum (_TxBuffer);
                size = 5;
            }
            else
            {
                _TxBuffer[2] = (byte) (length >> 8);
                _TxBuffer[3] = (byte) length;
                _TxBuffer[4] = (byte) ~GetHeaderChecksum (_TxBuffer);
                Array.Copy (data!, 0, _TxBuffer, 5, length);
                // These are the two bytes right after the payload, at length + 5 and length + 6;
                // zeroing them keeps the old checksum out of the sum.
                _TxBuffer[(length + 3) + 2] = 0;
                _TxBuffer[(length + 4) + 2] = 0;
                var checksum = (ushort) ~GetDataChecksum (_TxBuffer);
                _TxBuffer[(length + 3) + 2] = (byte) (checksum >> 8);
                _TxBuffer[(length + 4) + 2] = (byte) checksum;
                size = length + 5 + 2;
            }

            LogSent (size);
            EscapeAndWrite (_TxBuffer, size);

            // A packet that uses a sequence slot (short, FIN, SYN or carrying data) blocks further
            // data until acknowledged and is saved for ProcessTx to resend; bare ACK and RST
            // packets are never resent.
            if (IsTxSet (Flags.SO | Flags.FIN | Flags.SYN) || length > 0)
            {
                _ReadyToSendData = false;
                Array.Copy (_TxBuffer, _ReTxBuffer, size);
                _RetransmissionTimer = Environment.TickCount;
                _RetransmissionTimerEnabled = true;
                _RetransmissionCount = 0;
            }

            // A packet carrying ACK also settles a pending acknowledgement, so data and FIN
            // packets piggyback it and no separate bare ACK follows.
            if (IsTxSet (Flags.ACK))
            {
                _ReadyToSendAck = false;
            }
        }

        /// <summary>
        /// Every byte after the first that equals SYNCH, and every ESCAPE, becomes ESCAPE followed
        /// by the byte XORed with ESCAPE_MASK, so a payload byte 0x7E goes out as 7D 5E. Byte 0
        /// stays raw so the receiver finds the frame start, and the frame goes out in one Write.
        /// </summary>
        void EscapeAndWrite (byte[] buffer, int length)
        {
            var txCount = 0;
            for (int i = 0; i < length; ++i)
            {
                var data = buffer[i];
                if ((i > 0 && data == SYNCH) || data == ESCAPE)
                {
                    _EscapedTxBuffer[txCount++] = ESCAPE;
                    data ^= ESCAPE_MASK;
                }
                _EscapedTxBuffer[txCount++] = data;
            }

            _Stream.Write (_EscapedTxBuffer, 0, txCount);
        }

        /// <summary>
        /// Empty messages are discarded without a packet; others go out flagged EOR and ACK. Either
        /// way the slot is cleared, which lets SendMessage accept the next message.
        /// </summary>
        void ProcessMsgQueue ()
        {
            Log ("ProcessMsgQueue");

            if (_MsgQueue!.Length != 0)
            {
                SendPacket (Flags.EOR | Flags.ACK, _MsgQueue);
            }

            _MsgQueue = null;
        }

        /// <summary>
        /// Big-endian value of header bytes 2 and 3; in a short packet byte 2 is payload, so the
        /// result only means a length when SO is clear.
        /// </summary>
        int GetLength (byte[] buffer)
        {
            return ((buffer[2] << 8) & 0xFF00) + buffer[3];
        }

        /// <summary>
        /// Adds header bytes 1 to 4 and folds the carry back once: bytes 0x80 and 0x90 with the
        /// rest zero give 0x110, folded to 0x11.
        /// </summary>
        byte GetHeaderChecksum (byte[] buffer)
        {
            var checksum = (ushort) (buffer[1] + buffer[2] + buffer[3] + buffer[4]);
            checksum = (ushort) ((checksum & 0x00FF) + (checksum >> 8));
            return (byte) checksum;
        }

        /// <summary>
        /// One's-complement sum of big-endian 16-bit words from index 5 through the two checksum
        /// bytes after the payload, folding carries until none remain. For an odd length the
        /// checksum bytes are moved one place right and a zero pad takes their spot, keeping the
        /// checksum word-aligned. With length 3, the payload at 5 to 7 and checksum at 8 and 9
        /// become words (5,6), (7,pad) and (9,10); the bytes are moved back afterwards. The largest
        /// odd payload, 511, reaches index 518, the last slot of a 519-byte buffer.
        /// </summary>
        ushort GetDataChecksum (byte[] buffer)
        {
            var word = (ushort) 0;
            var sum = (uint) 0;
            var length = GetLength (buffer);

            var odd = 1 == length % 2;

            if (odd)
            {
                buffer[length + 5 + 2] = buffer[length + 4 + 2];
                buffer[length + 4 + 2] = buffer[length + 3 + 2];
                buffer[length + 3 + 2] = 0;
                length++;
            }

            for (var i = 5; i < length + 5 + 2; i += 2)
            {
                word = (ushort) (((buffer[i] << 8) & 0xFF00) + buffer[i + 1]);
                sum += (uint) word;
            }

            while ((sum >> 16) != 0)
            {
                sum = (sum & 0x0000FFFF) + (sum >> 16);
            }

            if (odd)
            {
                length--;
                buffer[length + 3 + 2] = buffer[length + 4 + 2];
                buffer[length + 4 + 2] = buffer[length + 5 + 2];
            }

            return (ushort) sum;
        }

        /// <summary>
        /// Dispatches a complete packet by state to an ordered chain of checks; the first check
        /// that returns true consumes the packet and skips the rest. Sequence checks come first,
        /// then resets, unexpected SYN, acknowledgement handling, FIN and state progression, and
        /// finally delivery. In SYN_RECEIVED both H1 and I1 run, so a data packet that acknowledges
        /// the SYN-ACK both completes the open and is delivered.
        /// </summary>
        void ProcessPacket ()
        {
            var length = GetLength (_RxBuffer);
            LogReceived (!IsRxSet (Flags.SO) && length != 0 ? length + 5 + 2 : 5);

            switch (_ProtocolState)
            {
                case ProtocolState.LISTEN:
                    A ();
                    break;

                case ProtocolState.SYN_SENT:
                    B ();
                    break;

                case ProtocolState.SYN_RECEIVED:
                    if (C1 ()) return;
                    if (D1 ()) return;
                    if (E ()) return;
                    if (F1 ()) return;
                    H1 ();
                    I1 ();
                    break;

                case ProtocolState.ESTABLISHED:
                    if (C2 ()) return;
                    if (D2 ()) return;
                    if (E ()) return;
                    if (F2 ()) return;
                    if (H2 ()) return;
                    I1 ();
                    break;

                case ProtocolState.FIN_WAIT:
                    if (C2 ()) return;
                    if (D2 ()) return;
                    if (E ()) return;
                    if (F3 ()) return;
                    H3 ();
                    break;

                case ProtocolState.LAST_ACK:
                    if (C2 ()) return;
                    if (D3 ()) return;
                    if (E ()) return;
                    if (F3 ()) return;
                    H4 ();
                    break;

                case ProtocolState.CLOSING:
                    if (C2 ()) return;
                    if (D3 ()) return;
                    if (E ()) return;
                    if (F3 ()) return;
                    H5 ();
                    break;

                case ProtocolState.TIME_WAIT:
                    if (D3 ()) return;
                    if (E ()) return;
                    if (F3 ()) return;
                    H6 ();
                    break;

                case ProtocolState.CLOSED:
                    G ();
                    break;
            }
        }

        //LISTEN
        //      LISTEN -> SYN_RECEIVED
        void A ()
        {
            Log ("A()");

            if (IsRxSet (Flags.RST))
            {
                // Ignore. Do not respond to RST in this state.
            }
            else if (IsRxSet (Flags.ACK))
            {
                _SeqNumber = IsRxSet (Flags.AN);
                SendPacket (Flags.RST, null);
            }
            else if (IsRxSet (Flags.SYN))
            {
                _SeqNumber = false;
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.ACK | Flags.SYN, null);
                _ProtocolState = ProtocolState.SYN_RECEIVED;
            }
        }

        //SYN-SENT
        //      SYN_SENT -> SYN_SENT
        //      SYN_SENT -> CLOSED
        //      SYN_SENT -> SYN_RECEIVED
        //      SYN_SENT -> ESTABLISHED
        void B ()
        {
            Log ("B()");

            if (IsRxSet (Flags.ACK) && _SeqNumber == IsRxSet (Flags.AN))
            {
                if (!IsRxSet (Flags.RST))
                {
                    _SeqNumber = IsRxSet (Flags.AN);
                    SendPacket (Flags.RST, null);
                }
            }
            else if (IsRxSet (Flags.RST))
            {
                if (IsRxSet (Flags.ACK))
                {
                    _RetransmissionTimerEnabled = false;
                    CloseConnection ("Connection refused");
                }
            }
            else if (IsRxSet (Flags.SYN))
            {
                if (IsRxSet (Flags.ACK))
                {
                    _SeqNumber = IsRxSet (Flags.AN);
                    _AckNumber = !IsRxSet (Flags.SN);
                    _ReadyToSendData = true;
                    _ReadyToSendAck = true;
                    _RetransmissionTimerEnabled = false;
                    _ProtocolState = ProtocolState.ESTABLISHED;
                    _OpenCloseResetEvent.Set ();
                }
                else
                {
                    _SeqNumber = false;
                    _AckNumber = !IsRxSet (Flags.SN);
                    SendPacket (Flags.ACK | Flags.SYN, null);
                    _ProtocolState = ProtocolState.SYN_RECEIVED;
                }
            }
        }

        //SYN-RECEIVED
        bool C1 ()
        {
            Log ("C1()");

            if (_AckNumber == IsRxSet (Flags.SN))
            {
                return false;
            }
            else if (!IsRxSet (Flags.RST | Flags.FIN))
            {
                _SeqNumber = IsRxSet (Flags.AN);
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.ACK, null);
            }

            return true;
        }

        //ESTABLISHED
        //FIN-WAIT
        //LAST_ACK
        //CLOSING
        //      ANY -> CLOSED
        bool C2 ()
        {
            Log ("C2()");

            if (!IsRxSet (Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) && GetLength (_RxBuffer) <= 0)
            {
                return false;
            }
            else if (_AckNumber == IsRxSet (Flags.SN))
            {
                return false;
            }
            else if (IsRxSet (Flags.RST | Flags.FIN))
            {
                return true;
            }
            else if (IsRxSet (Flags.SYN) && !IsRxSet (Flags.ACK))
            {
                _SeqNumber = IsRxSet (Flags.AN);
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.RST | Flags.ACK, null);
                _RetransmissionTimerEnabled = false;
                CloseConnection ("Connection reset");
            }
            else
            {
                _ReadyToSendAck = true;
            }

            return true;
        }

        //SYN-RECEIVED
        //      SYN_RECEIVED -> LISTEN
        //      SYN_RECEIVED -> CLOSED
        bool D1 ()
        {
            Log ("D1()");

            if (!IsRxSet (Flags.RST))
            {
                return false;
            }
            else if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection ("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _ProtocolState = ProtocolState.LISTEN;
            }

            return true;
        }


        //ESTABLISHED
        //      ESTABLISHED -> CLOSED
        //FIN-WAIT
        //      FIN_WAIT -> CLOSED
        bool D2 ()
        {
            Log ("D2()");

            if (!IsRxSet (Flags.RST))
            {
                return false;
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection ("Connection reset");
            }

            return true;
        }

        //TIME_WAIT
        //      TIME_WAIT -> CLOSED
        bool D3 ()
        {
            Log ("D3()");

            if (!IsRxSet (Flags.RST))
            {
                return false;
            }
            else
            {
                CloseConnection ("Connection closed");
            }

            return true;
        }

        //      ANY -> CLOSED
        bool E ()
        {
            Log ("E()");

            if (!IsRxSet (Flags.SYN))
            {
                return false;
            }
            else
            {
                if (IsRxSet (Flags.ACK))
                {
                    _SeqNumber = IsRxSet (Flags.AN);
                }
                else
                {
                    _SeqNumber = false;
                }

                SendPacket (Flags.RST, null);
                CloseConnection ("Connection reset");
            }

            return true;
        }

        //SYN-RECEIVED
        //      SYN_RECEIVED -> LISTEN
        bool F1 ()
        {
            Log ("F1()");

            if (!IsRxSet (Flags.ACK))
            {
                return true;
            }
            else if (!(_SeqNumber == IsRxSet (Flags.AN)))
            {
                return false;
            }
            else if (_ActiveOpen)
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet (Flags.AN);
                SendPacket (Flags.RST, null);
                CloseConnection ("Connection refused");
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet (Flags.AN);
                SendPacket (Flags.RST, null);
                _ProtocolState = ProtocolState.LISTEN;
            }

            return true;
        }

        //ESTABLISHED
        //      ESTABLISHED -> ESTABLISHED
        bool F2 ()
        {
            Log ("F2()");

            if (!IsRxSet (Flags.ACK))
            {
                // Acknowledge Pings
                if (IsRxSet (Flags.SO) && PING == _RxBuffer[2])
                {
                    _AckNumber = !IsRxSet (Flags.SN);
                    _ReadyToSendAck = true;
                }

                return true;
            }
            else if (!(_SeqNumber == IsRxSet (Flags.AN)))
            {
                // Received an ACK for a data packet
                _RetransmissionTimerEnabled = false;

                // Only a first transmission gives a sample, since _RetransmissionTimer restarts on
                // every resend. The estimate keeps 85% of the old value: a smoothed 200 ms and a
                // 100 ms sample give 185. The timeout becomes 1.65 × 185 = 305 ms, clamped to
                // 300–1000 ms and truncated.
                if (_RetransmissionCount == 0)
                {
                    var roundtrip = Environment.TickCount - _RetransmissionTimer;
                    _SmoothedRoundTripTime = (int) (SRTT_SMOOTHING_FACTOR * _SmoothedRoundTripTime +
                        (1.0 - SRTT_SMOOTHING_FACTOR) * roundtrip);
                    _RetransmissionTimeout = (int) Math.Min (RTO_UPPER_BOUND,
                        Math.Max (RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * _SmoothedRoundTripTime));
                }

                _SeqNumber = IsRxSet (Flags.AN);
                _ReadyToSendData = true;
            }

            return false;
        }

        /// <summary>
        /// In the closing states only packets carrying ACK go on to the later checks.
        /// </summary>
        bool F3 ()
        {
            Log ("F3()");

            if (!IsRxSet (Flags.ACK))
            {
                return true;
            }

            return false;
        }

        //CLOSED
        void G ()
        {
            Log ("G()");

            if (IsRxSet (Flags.ACK))
            {
                _SeqNumber = IsRxSet (Flags.AN);
                SendPacket (Flags.RST, null);
            }
            else
            {
                _SeqNumber = false;
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.RST | Flags.ACK, null);
            }
        }

        //SYN-RECEIVED
        //      SYN_RECEIVED -> ESTABLISHED
        void H1 ()
        {
            Log ("H1()");

            _SeqNumber = IsRxSet (Flags.AN);
            _ReadyToSendData = true;
            _ProtocolState = ProtocolState.ESTABLISHED;
            _OpenCloseResetEvent.Set ();
        }

        //ESTABLISHED
        //      ESTABLISHED -> LAST_ACK
        bool H2 ()
        {
            Log ("H2()");

            if (!IsRxSet (Flags.FIN))
            {
                return false;
            }
            else
            {
                _RetransmissionTimerEnabled = false;
                _SeqNumber = IsRxSet (Flags.AN);
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.FIN | Flags.ACK, null);
                _ProtocolState = ProtocolState.LAST_ACK;
                return true;
            }
        }

        /// <summary>
        /// In FIN_WAIT, packets without FIN are consumed with no state change, and a FIN with a
        /// nonzero length field gets RST|ACK and a reset close. A FIN whose AN acknowledges our FIN
        /// starts the wait timer at twice the timeout and enters TIME_WAIT; otherwise both sides
        /// closed at once, giving CLOSING. Both cases ACK the peer's FIN. With a 300 ms timeout,
        /// OnWaitTimeout closes the link 600 ms later.
        /// </summary>
        bool H3 ()
        {
            Log ("H3()");

            if (!IsRxSet (Flags.FIN))
            {
                return true;
            }
            else
            {
                _RetransmissionTimerEnabled = false;


                if (GetLength (_RxBuffer) > 0)
                {
                    _SeqNumber = IsRxSet (Flags.AN);
                    _AckNumber = !IsRxSet (Flags.SN);
                    SendPacket (Flags.RST | Flags.ACK, null);
                    CloseConnection ("Connection reset");
                    return true;
                }

                if (!(_SeqNumber == IsRxSet (Flags.AN)))
                {
                    Log ("    Got the expected AN, starting WaitTimer");
                    _WaitTimer.Change (2 * _RetransmissionTimeout, -1);
                    _ProtocolState = ProtocolState.TIME_WAIT;
                }
                else
                {
                    Log ("    Got the wrong AN, entering CLOSING state");
                    _ProtocolState = ProtocolState.CLOSING;
                }

                _SeqNumber = IsRxSet (Flags.AN);
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.ACK, null);
                return true;
            }
        }

        //LAST_ACK
        //      LAST_ACK -> CLOSED
        bool H4 ()
        {
            Log ("H4()");

            if (!(_SeqNumber == IsRxSet (Flags.AN)))
            {
                _RetransmissionTimerEnabled = false;
                CloseConnection ("Connection closed");
            }

            return true;
        }

        //CLOSING
        //      CLOSING -> TIME_WAIT
        bool H5 ()
        {
            Log ("H5()");

            if (!(_SeqNumber == IsRxSet (Flags.AN)))
            {
                _WaitTimer.Change (2 * _RetransmissionTimeout, -1);
                _ProtocolState = ProtocolState.TIME_WAIT;
            }

            return true;
        }

        //TIME_WAIT
        //      TIME_WAIT -> TIME_WAIT
        bool H6 ()
        {
            Log ("H6()");

            if (!IsRxSet (Flags.ACK))
            {
                return true;
            }
            else if (!IsRxSet (Flags.FIN))
            {
                return true;
            }
            else
            {
                _SeqNumber = IsRxSet (Flags.AN);
                _AckNumber = !IsRxSet (Flags.SN);
                SendPacket (Flags.ACK, null);
                _WaitTimer.Change (2 * _RetransmissionTimeout, -1);
                return true;
            }
        }

        //ESTABLISHED
        //SYN-RECEIVED
        void I1 ()
        {
            Log ("I1()");

            if (IsRxSet (Flags.SO))
            {
                _AckNumber = !IsRxSet (Flags.SN);
                _ReadyToSendAck = true;
                OnMessageReceived (_RxBuffer, 2, 1);
            }
            else
            {
                var length = GetLength (_RxBuffer);
                if (length > 0)
                {
                    _AckNumber = !IsRxSet (Flags.SN);
                    _ReadyToSendAck = true;
                    OnMessageReceived (_RxBuffer, 5, length);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the TIME_WAIT timer expires; _Lock keeps the teardown
        /// from interleaving with packet handling on the link thread.
        /// </summary>
        void OnWaitTimeout (object? state)
        {
            Log ("WaitTimeout()");

            lock (_Lock)
            {
                CloseConnection ("Connection closed");
            }
        }


        /// <summary>
        /// True when any of the given bits is set, not only all of them, which the combined checks
        /// such as SO | FIN | SYN rely on.
        /// </summary>
        bool IsTxSet (Flags flags)
        {
            return (_TxBuffer[1] & (byte) flags) > 0;
        }

        bool IsReTxSet (Flags flags)
        {
            return (_ReTxBuffer[1] & (byte) flags) > 0;
        }

        bool IsRxSet (Flags flags)
        {
            return (_RxBuffer[1] & (byte) flags) > 0;
        }

        void LogSent (int count)
        {
            LogValid ("SENT", _TxBuffer, count);
        }

        void LogReSent (int count)
        {
            LogValid ("RE-SENT", _ReTxBuffer, count);
        }

        void LogReceived (int count)
        {
            LogValid ("RECEIVED", _RxBuffer, count);
        }

        /// <summary>
        /// The [Flags] enum's ToString names every set bit; the hex dump shows the first count
        /// bytes in unescaped form.
        /// </summary>
        void LogValid (string direction, byte[] buffer, int count)
        {
            var flags = (Flags) buffer[1];
            Log ("{0} <CTL={1}> {2}, {3}", direction, flags.ToString (),
                BitConverter.ToString (buffer, 0, count),
                _ProtocolState.ToString ());
        }

        void LogReceivedInvalid (int count)
        {
            Log ("INVALID {0}", BitConverter.ToString (_RxBuffer, 0, count));
        }

        #region Diagnostics

        void Log (string format, params object[] args)
        {
            _Logger?.Log ("Link:" + format, args);
        }
        #endregion

        #region Events

        /// <summary>
        /// The copy is needed because _RxBuffer is overwritten by the next packet, possibly in the
        /// same read.
        /// </summary>
        void OnMessageReceived (byte[] buffer, int offset, int count)
        {
            var message = new byte[count];
            Array.Copy (buffer, offset, message, 0, count);
            MessageReceived?.Invoke (message);
        }
        #endregion

        /// <summary>
        /// Bit layout of header byte 1. SN is the sender's one-bit sequence number and AN the bit
        /// it expects next from the other side.
        /// </summary>
        [Flags]
        enum Flags : byte
        {
            NONE = 0x00,
            /* flags for *_TxBuffer[1], * RxBuffer[1] */
            SO = 0x01,  /* 1 = Short, 0 = Long */
            EOR = 0x02,  /* 1 = EOR, 0 = MidPkt */
            AN = 0x04,  /* ACK Sequence */
            SN = 0x08,  /* Sequence */
            RST = 0x10,  /* Reset Connection */
            FIN = 0x20,  /* Close Connection */
            ACK = 0x40,  /* Acknowldege incoming packet */
            SYN = 0x80  /* Open Connection */
        };

        /// <summary>
        /// Probe byte exchanged before framing; the listener answers with its core version in the
        /// low seven bits and LARGE_PACKETS in the top bit.
        /// </summary>
        const byte PRE_CONNECT = 0xA5;
        const byte LARGE_PACKETS = 0x80;
        const int PRE_CONNECT_RETRIES = 10;
        const int PRE_CONNECT_MATCHES = 3;
        const int PRE_CONNECT_TIMEOUT = 500;

        const int QUICK_CHECK_RETRIES = 5;
        const int QUICK_CHECK_MATCHES = 2;
        const int QUICK_CHECK_TIMEOUT = 100;

        const byte SYNCH = 0x7E;
        const byte ESCAPE = 0x7D;
        const byte ESCAPE_MASK = 0x20;

        const byte PING = 0x07;
        const int PING_INTERVAL = 250;

        const int MAX_RETRANSMISSION_COUNT = 10;

        const double SRTT_SMOOTHING_FACTOR = 0.85;
        const double RTO_DELAY_VARIANCE_FACTOR = 1.65;

        /// <summary>
        /// Bounds in ms on the retransmission timeout; the upper bound is also the starting timeout
        /// and Open's wait for the stream to close.
        /// </summary>
        const int RTO_LOWER_BOUND = 300;
        const int RTO_UPPER_BOUND = 1000;

        const int HALF_DUPLEX_TIMEOUT = 0;

        const int LENGTH_BYTES = 2;

        /// <summary>
        /// Largest payload; adding the 5-byte header and 2 checksum bytes gives MAX_PKT_SIZE, 519.
        /// </summary>
        const int MAX_LENGTH = 512;
        const int MAX_PKT_SIZE = 519;

        Stream _Stream;
        readonly ILogger? _Logger;

        enum ProtocolState
        {
            LISTEN = 0,
            SYN_SENT,
            SYN_RECEIVED,
            ESTABLISHED,
            FIN_WAIT,
            LAST_ACK,
            CLOSING,
            TIME_WAIT,
            CLOSED
        };
        ProtocolState _ProtocolState;

        enum RxState
        {
            DetectSynch = 0,
            ReceiveHeader,
            ReceiveData
        };
        RxState _RxState;

        /// <summary>
        /// Set by B or H1 on reaching ESTABLISHED and by CloseConnection; Open(bool) and Close wait
        /// on it.
        /// </summary>
        AutoResetEvent _OpenCloseResetEvent;
        bool _ActiveOpen;
        /// <summary>
        /// Set only by CloseConnection and cleared by Open(bool); ends the link thread's loop and
        /// turns later CloseConnection calls into no-ops.
        /// </summary>
        bool _Stop;
        Thread? _MainThread;
        /// <summary>
        /// Wakes the link thread; set by stream data, SendMessage, Close, CloseConnection, an
        /// active open, and by Main itself to keep polling.
        /// </summary>
        AutoResetEvent _MainResetEvent;
        object _Lock;

        int _RetransmissionTimer;
        bool _RetransmissionTimerEnabled;
        int _RetransmissionCount;

        /// <summary>
        /// True while no sequenced packet awaits acknowledgement, so a message, FIN or PING may go
        /// out.
        /// </summary>
        bool _ReadyToSendData;
        bool _ReadyToSendAck;
        bool _ReadyToSendFin;

        bool _UserClose;
        Timer _WaitTimer;

        int _SmoothedRoundTripTime;
        int _RetransmissionTimeout;

        int _MainLoopSleepTime_ms;
        byte[]? _MsgQueue;
        byte[] _PingBuffer;

        byte[] _TxBuffer;
        byte[] _ReTxBuffer;
        byte[] _EscapedTxBuffer;
        byte[] _StreamBuffer;

        /// <summary>
        /// True after an ESCAPE byte, so the next byte, possibly from the next read, is unstuffed.
        /// </summary>
        bool _EscapePending;
        byte[] _RxBuffer;
        int _RxPos;

        /// <summary>
        /// _SeqNumber is the SN bit stamped on outgoing packets and advances when an ACK's AN
        /// differs from it. _AckNumber is the SN expected next from the peer, set to the inverse of
        /// each accepted packet's SN, and is stamped as AN.
        /// </summary>
        bool _SeqNumber;
        bool _AckNumber;
    }
}
