/*
 * Runs a connection-oriented, acknowledged message link over an ISerialStream. Frames start with
 * 0x7E, are byte-stuffed and checksummed, and are sent stop-and-wait with one-bit sequence and
 * acknowledgement numbers. A dedicated thread (Main) drives the link: on each pass it reads and
 * parses incoming bytes under m_lock and feeds complete packets through a state machine whose
 * states are named like TCP's. It then sends at most one packet (a retransmission, FIN, message
 * fragment or bare ACK) before sleeping on m_mainSignal. Open, Accept and Close block on
 * m_OpenCloseSignal until the handshake or shutdown finishes, SendMessage only queues, and every
 * shutdown path ends in CloseConnection, which raises Closed.
 */
namespace Wellebex.IpaHub
{
	using System;
	using System.Threading;
    using System.Collections.Concurrent;
    using System.IO;

    public class SerialLink
    {
        #region Constants

        /// <summary>
        /// SYNCH starts every frame. Inside a frame, any 0x7E or 0x7D byte is sent as ESCAPE
        /// followed by the byte XORed with ESCAPE_MASK, so 0x7E travels as 0x7D 0x5E and 0x7D as
        /// 0x7D 0x5D.
        /// </summary>
        private const byte SYNCH = 0x7E;
        private const byte ESCAPE = 0x7D;
        private const byte ESCAPE_MASK = 0x20;
        /// <summary>
        /// PING is the single data byte sent, without the ACK flag, when an established link has
        /// nothing to send for PING_INTERVAL ms. The receiver acks it in F2 but never delivers it.
        /// </summary>
        private const byte PING = 0x07;
        private const int PING_INTERVAL = 250;                  // 0.25 sec
        /// <summary>
        /// When a packet has been resent this many times and still isn't acked, ProcessTx aborts
        /// the connection.
        /// </summary>
        private const int MAX_RETRANSMISSION_COUNT = 3;
        /// <summary>
        /// These feed the round-trip estimate in F2: SRTT = 0.85 * SRTT + 0.15 * sample, and RTO =
        /// 1.65 * SRTT clamped to 500..1500 ms.
        /// </summary>
        private const double SRTT_SMOOTHING_FACTOR = 0.85;
        private const double RTO_DELAY_VARIANCE_FACTOR = 1.65;
        private const int RTO_LOWER_BOUND = 500;                // 0.50 sec
        private const int RTO_UPPER_BOUND = 1500;                // 1.50 sec
        private const int LENGTH_BYTES = 2;
        /// <summary>
        /// MAX_LENGTH is the payload limit per packet; longer messages are split. MAX_PKT_SIZE is
        /// 2055: SYNCH, flags, two length bytes, header checksum, up to 2048 payload bytes and two
        /// checksum bytes. For the largest odd payload (2047), GetDataChecksum pads out to index
        /// 2054, which is the last index of the buffer.
        /// </summary>
        private const int MAX_LENGTH = 2048;
        private const int MAX_PKT_SIZE = MAX_LENGTH + 5 + 2;  // +2 for EFCS

        #endregion

        #region Enumerations

        /// <summary>
        /// These are the bits of header byte 1. SN and AN carry the one-bit sequence and
        /// acknowledgement numbers. SO marks a packet whose single data byte sits in header byte 2,
        /// and EOR marks the last fragment of a message. IsTxSet, IsReTxSet and IsRxSet return true
        /// when any of the given bits is set.
        /// </summary>
        [Flags]
        private enum Flags : byte
        {
            NONE = 0x00,
            SO = 0x01,
            EOR = 0x02,
            AN = 0x04,
            SN = 0x08,
            RST = 0x10,
            FIN = 0x20,
            ACK = 0x40,
            SYN = 0x80
        }

        /// <summary>
        /// ProcessPacket picks a different chain of step methods for each of these states.
        /// </summary>
        private enum ProtocolState
        {
            LISTEN,
            SYN_SENT,
            SYN_RECEIVED,
            ESTABLISHED,
            FIN_WAIT,
            LAST_ACK,
            CLOSING,
            TIME_WAIT,
            CLOSED
        }

        /// <summary>
        /// States of the receive parser in ProcessRx: waiting for SYNCH, collecting the 5 header
        /// bytes, then collecting payload plus checksum.
        /// </summary>
        private enum RxState
        {
            DetectSynch,
            ReceiveHeader,
            ReceiveData
        }

        #endregion

        #region Delegates

        /// <summary>
        /// error is false only when the closure followed a call to Close(); Terminate, timeouts,
        /// resets and write failures report true.
        /// </summary>
        public delegate void ClosedEventHandler(string message, bool error);
        /// <summary>
        /// The handler receives a whole message reassembled from its fragments. It runs on the link
        /// thread while m_lock is held, so calling Open, Accept or Close from it throws.
        /// </summary>
        public delegate void MessageReceivedEventhandler(byte[] message);

        #endregion

        #region Events

        public event ClosedEventHandler Closed;
        public event MessageReceivedEventhandler MessageReceived;

        #endregion

        #region Variables

        private ISerialStream m_serialStream;
        private ProtocolState m_protocolState = ProtocolState.CLOSED;
        private bool m_activeOpen;
        private bool m_stop;
        /// <summary>
        /// m_OpenCloseSignal releases a blocked Open, Accept or Close when the handshake completes
        /// or CloseConnection runs. m_mainSignal wakes Main for incoming data, queued messages,
        /// close requests and stop.
        /// </summary>
        private AutoResetEvent m_OpenCloseSignal = new AutoResetEvent(false);
        private AutoResetEvent m_mainSignal = new AutoResetEvent(false);
        private Thread m_mainThread;
        /// <summary>
        /// m_lock serializes protocol state between Main, the wait-timer callback and the public
        /// methods that take it.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// m_retransmissionTimer holds Environment.TickCount at the last (re)send of the sequenced
        /// packet in m_reTxBuffer, and m_retransmissionCount counts resends since the first send.
        /// </summary>
        int m_retransmissionTimer;
        bool m_retransmissionTimerEnabled;
        int m_retransmissionCount;
        /// <summary>
        /// m_readyToSendData is false while a sequenced packet awaits its ack, which gives one
        /// packet in flight. m_readyToSendAck means an ACK is owed to the peer. m_readyToSendFin is
        /// a pending graceful close.
        /// </summary>
        bool m_readyToSendData;
        bool m_readyToSendAck;
        bool m_readyToSendFin;
        bool m_userClose;

        /// <summary>
        /// Outgoing messages are queued from any thread and drained only by Main. m_rxMessage
        /// accumulates fragments until EOR arrives.
        /// </summary>
        ConcurrentQueue<byte[]> m_txMessageQueue = new ConcurrentQueue<byte[]>();
        private MemoryStream m_rxMessage = new MemoryStream();

        Timer m_waitTimer;
        int m_smoothedRoundTripTime;
        int m_retransmissionTimeout;
        /// <summary>
        /// m_txMessageBuffer is the message currently being fragmented, and m_txMessageIndex is the
        /// offset of its next unsent byte. The buffer is null between messages.
        /// </summary>
        byte[] m_txMessageBuffer;
        int m_txMessageIndex;
        byte[] m_pingBuffer;
        /// <summary>
        /// m_txBuffer holds the last packet built. m_reTxBuffer keeps a copy of the last sequenced
        /// packet for resending. The constructor writes SYNCH into byte 0 of both once, and nothing
        /// else overwrites it.
        /// </summary>
        byte[] m_txBuffer;
        byte[] m_reTxBuffer;
        byte[] m_escapedTxBuffer;
        byte[] m_serialStreamBuffer;
        RxState m_rxState = RxState.DetectSynch;
        bool m_escapePending = false;
        byte[] m_rxBuffer;
        int m_rxIndex = 0;
        /// <summary>
        /// m_seqNumber is the SN bit for our next sequenced packet. m_ackNumber is the SN bit we
        /// expect next from the peer, and it is sent as AN.
        /// </summary>
        bool m_seqNumber;
        bool m_ackNumber;
        bool m_loggingEnabled;

        #endregion

        /// <summary>
        /// Subscribes to the stream's DataReceived event and allocates every buffer once. The wait
        /// timer is created with no due time, so it doesn't fire until H3, H5 or H6 arms it. RTT
        /// estimates start at the upper bound.
        /// </summary>
        public SerialLink(ISerialStream serialStream, bool loggingEnabled)
        {
            m_serialStream = serialStream;
            m_serialStream.DataReceived += OnDataReceived;
            m_waitTimer = new Timer(OnWaitTimeout);
            m_smoothedRoundTripTime = RTO_UPPER_BOUND;
            m_retransmissionTimeout = RTO_UPPER_BOUND;
            m_pingBuffer = new byte[] { PING };
            m_txBuffer = new byte[MAX_PKT_SIZE];
            m_txBuffer[0] = SYNCH;
            m_reTxBuffer = new byte[MAX_PKT_SIZE];
            m_reTxBuffer[0] = SYNCH;
            // This size fits a packet in which every byte after the leading SYNCH needs escaping
            // and so doubles.
            m_escapedTxBuffer = new byte[2 * (MAX_PKT_SIZE - 2) + 4];
            m_serialStreamBuffer = new byte[512];
            m_rxBuffer = new byte[MAX_PKT_SIZE];
            m_loggingEnabled = loggingEnabled;
        }

        #region Event Handlers

        /// <summary>
        /// The handler only wakes Main; the bytes are read later in ProcessRx on the link thread.
        /// </summary>
        private void OnDataReceived(object sender, EventArgs e)
        {
            m_mainSignal.Set();
        }

        #endregion

        #region Open, Close Methods

        /// <summary>
        /// Passive open: waits for the peer's SYN. These public calls block on a signal that Main
        /// itself sets, so calling them from Main would deadlock; that is why they throw instead.
        /// </summary>
        public void Accept()
        {
            if (m_mainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Accept() from the SerialLink main thread.");
            m_serialStream.Open();
            Open(false);
        }

        /// <summary>
        /// Active open: sends SYN and blocks until SYN+ACK or failure.
        /// </summary>
        public void Open()
        {
            if (m_mainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Open() from the SerialLink main thread.");
            m_serialStream.Open();
            Open(true);
        }

        /// <summary>
        /// Resets the per-connection flags, starts a fresh Main thread and then blocks until the
        /// link is established or closed.
        /// </summary>
        private void Open(bool activeOpen)
        {
            m_userClose = false;
            m_activeOpen = activeOpen;
            m_stop = false;
            // Clears any leftover set from an earlier CloseConnection, which would otherwise
            // release the WaitOne below at once.
            m_OpenCloseSignal.Reset();

            m_mainThread = new Thread(Main);
            m_mainThread.Name = "SerialLinkThread";
            m_mainThread.Start();

            if (activeOpen)
            {
                // The SYN is sent and the state set under the lock, so Main can't process the
                // reply until the state is SYN_SENT.
                lock (m_lock)
                {
                    SendPacket(Flags.SYN);
                    m_protocolState = ProtocolState.SYN_SENT;
                    m_mainSignal.Set();
                }
            }
            else
            {
                m_protocolState = ProtocolState.LISTEN;
            }

            // Returns after either success or closure, so callers must check IsOpen() to tell the
            // two apart.
            m_OpenCloseSignal.WaitOne();
        }

        public bool IsOpen()
        {
            lock (m_lock)
            {
                return m_protocolState == ProtocolState.ESTABLISHED;
            }
        }

        /// <summary>
        /// Graceful close when established, otherwise an immediate abort. Either way it then joins
        /// the link thread.
        /// </summary>
        public void Close()
        {
            if (m_mainThread == Thread.CurrentThread)
                throw new InvalidOperationException("Do not call Close() from the SerialLink main thread");
            m_userClose = true;

            if (IsOpen())
            {
                lock (m_lock)
                {
                    // ProcessTx sends the FIN only once no data packet is outstanding. The FIN
                    // check comes before the message queue, so queued messages not yet started are
                    // not sent after this point.
                    m_readyToSendFin = true;
                    m_mainSignal.Set();
                }
                // Released by CloseConnection, after the FIN exchange and TIME_WAIT, a reset, or
                // retransmission failure.
                m_OpenCloseSignal.WaitOne();
            }
            else
            {
                CloseConnection("Connection aborted");
            }

            Log("Joining Main Thread");
            // Main exits its loop once CloseConnection has set m_stop and signalled it.
            if (m_mainThread != null)
                m_mainThread.Join();
            m_mainThread = null;
        }

        /// <summary>
        /// Closes without any FIN exchange. The Closed error flag is true unless Close() set
        /// m_userClose.
        /// </summary>
        public void Terminate(string message)
        {
            CloseConnection(message);
        }

        /// <summary>
        /// Tears the connection down at most once per Open: m_stop guards it, and only Open(bool)
        /// clears that flag.
        /// </summary>
        private void CloseConnection(string message)
        {
            if (!m_stop)
            {
                Log("CloseConnection()");
                m_protocolState = ProtocolState.CLOSED;
                // RTT estimates go back to the 1500 ms start, so the next connection begins
                // conservatively.
                m_smoothedRoundTripTime = RTO_UPPER_BOUND;
                m_retransmissionTimeout = RTO_UPPER_BOUND;
                m_readyToSendFin = false;
                m_readyToSendData = false;
                m_stop = true;
                // Wakes Main so its loop sees m_stop and exits.
                m_mainSignal.Set();
                m_serialStream.Close();
                m_OpenCloseSignal.Set();
                // Example: a peer RST during normal use calls Closed("Connection reset", true);
                // Close() on a link that is not established calls Closed("Connection aborted",
                // false).
                if (Closed != null)
                    Closed(message, !m_userClose);
            }
        }

        #endregion

        #region Transmit Methods

        /// <summary>
        /// The array is queued by reference and copied into packets only as Main sends it, so
        /// changes made to it before then are transmitted.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            m_txMessageQueue.Enqueue(message);
            m_mainSignal.Set();
        }

        #endregion

        #region Main


        /// <summary>
        /// Link thread. Each pass runs receive then transmit under the lock, then picks a wait: the
        /// rest of the retransmission timeout, the ping interval when idle and connected, or
        /// indefinitely.
        /// </summary>
        private void Main()
        {
            Log("Main()");

            while (!m_stop)
            {
                // Yields the processor so a pass that re-signals itself doesn't monopolise it.
                Thread.Sleep(0);
                lock (m_lock)
                {
                    bool noDataReceived = ProcessRx();
                    bool txIdle = ProcessTx();
                    // If bytes arrived or something was sent, the signal is set again so the next
                    // WaitOne returns at once and the loop polls again.
                    if (!txIdle || !noDataReceived)
                        m_mainSignal.Set();
                }
                if (m_retransmissionTimerEnabled)
                {
                    // Example: RTO 1000 ms and the packet was sent 300 ms ago, so it waits up to
                    // 700 ms. A value of zero or less skips the wait so ProcessTx resends.
                    int timeToWait = m_retransmissionTimeout - (Environment.TickCount - m_retransmissionTimer);
                    if (timeToWait > 0)
                        m_mainSignal.WaitOne(timeToWait, true);
                }
                else if (m_readyToSendData)
                {
                    // Nothing happened for 250 ms on an established idle link. The ping is sent as
                    // a sequenced packet, so a silent peer leads to retransmissions and finally an
                    // abort.
                    bool signalled = m_mainSignal.WaitOne(PING_INTERVAL, true);
                    if (!signalled)
                    {
                        lock (m_lock)
                        {
                            SendPacket(Flags.NONE, m_pingBuffer, 0, (ushort)m_pingBuffer.Length);
                        }
                    }
                }
                else
                {
                    // Disconnected or waiting on the handshake: sleep until data arrives or a call
                    // signals.
                    m_mainSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// Sends at most one packet per call, in priority order: timed-out retransmission, FIN,
        /// next message fragment, bare ACK. Returns true only when nothing is left to send.
        /// </summary>
        private bool ProcessTx()
        {
            if (m_retransmissionTimerEnabled &&
                Environment.TickCount - m_retransmissionTimer > m_retransmissionTimeout)
            {
                if (m_retransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    Log("MAIN _RetransmissionCount = {0}", m_retransmissionCount);

                    // The stored copy gets the current AN bit, because packets received since the
                    // first send may have moved m_ackNumber. Byte 1 isn't covered by the data
                    // checksum, so only the header checksum is recomputed.
                    if (m_ackNumber)
                        m_reTxBuffer[1] |= (byte)Flags.AN;
                    else
                        m_reTxBuffer[1] &= (byte)~Flags.AN;

                    // The checksum byte is zeroed first so the old value isn't included in the new
                    // sum.
                    m_reTxBuffer[4] = 0;
                    m_reTxBuffer[4] = (byte)~GetHeaderChecksum(m_reTxBuffer);
                    int length = GetLength(m_reTxBuffer);
                    // SO and header-only packets are 5 bytes; others are length + 7, for example
                    // 100 payload bytes give 107.
                    int count = IsReTxSet(Flags.SO) || length == 0 ? 5 : length + 5 + 2;
                    EscapeAndWrite(m_reTxBuffer, count);
                    LogReSent(count);
                    // Exponential backoff with a ceiling: 500 becomes 1000, then 1500 and stays
                    // there.
                    m_retransmissionTimeout = Math.Min(RTO_UPPER_BOUND, 2 * m_retransmissionTimeout);
                    m_retransmissionTimer = Environment.TickCount;
                    ++m_retransmissionCount;
                }
                else
                {
                    // MAX_RETRANSMISSION_COUNT resends have failed: the timer stops and the link
                    // aborts.
                    m_retransmissionTimerEnabled = false;
                    CloseConnection("Connection aborted");
                }
            }
            else if (m_readyToSendFin && m_readyToSendData)
            {
                // Only reached when no data packet is outstanding. The FIN is sequenced, so it is
                // retransmitted until acked.
                Log("MAIN SendFin");
                m_readyToSendFin = false;
                SendPacket(Flags.FIN | Flags.ACK);
                m_protocolState = ProtocolState.FIN_WAIT;
            }
            else if ((m_txMessageQueue.Count > 0 || m_txMessageBuffer != null) && m_readyToSendData)
            {
                // Sends one fragment; SendPacket then clears m_readyToSendData until the peer acks
                // it.
                Log("MAIN ProcessMsgQueue");
                ProcessMessageQueue();
            }
            else if (m_readyToSendAck)
            {
                // A standalone ACK is sent only when nothing else could carry it. Data and FIN
                // packets also carry the ACK flag and clear this.
                Log("MAIN SendAck");
                SendPacket(Flags.ACK);
            }
            else
            {
                // True when nothing is pending. While a FIN or message data waits behind an
                // unacked packet this is false, so Main keeps re-signalling itself.
                return !m_readyToSendFin && m_txMessageQueue.Count == 0 && m_txMessageBuffer == null;
            }
            return false;
        }

        /// <summary>
        /// Returns true when Read gave no bytes. Otherwise it runs every byte through the framing
        /// parser and calls ProcessPacket for each valid packet, possibly several per read.
        /// </summary>
        private bool ProcessRx()
        {
            int count = m_serialStream.Read(m_serialStreamBuffer, 0, m_serialStreamBuffer.Length);

            if (count == 0)
            {
                return true;
            }

            int i = 0;

            while (i < count)
            {
                // The byte is stored before unescaping. An ESCAPE byte doesn't advance m_rxIndex,
                // so the next byte overwrites it and is XORed with the mask.
                m_rxBuffer[m_rxIndex] = m_serialStreamBuffer[i];

                // Escapes are decoded only inside a frame; while hunting for SYNCH, raw bytes are
                // compared as they are.
                if (m_rxState != RxState.DetectSynch)
                {
                    if (m_escapePending)
                    {
                        m_rxBuffer[m_rxIndex] ^= ESCAPE_MASK;
                        m_escapePending = false;
                    }
                    else if (m_rxBuffer[m_rxIndex] == ESCAPE)
                    {
                        m_escapePending = true;
                        ++i;
                        continue;
                    }
                }

                ++m_rxIndex;
                int length;

                switch (m_rxState)
                {
                    case RxState.DetectSynch:
                        // Only index 0 is used in this state: non-SYNCH bytes are discarded by
                        // resetting the index.
                        if (m_rxBuffer[0] == SYNCH)
                        {
                            m_rxState = RxState.ReceiveHeader;
                        }
                        else
                        {
                            m_rxIndex = 0;
                        }
                        break;

                    case RxState.ReceiveHeader:
                        if (m_rxIndex == 5)
                        {
                            // The sender stores the complement of the sum in byte 4, so a correct
                            // header sums to 0xFF here.
                            if (GetHeaderChecksum(m_rxBuffer) == 0xFF)
                            {
                                length = GetLength(m_rxBuffer);
                                // SO, RST, FIN and SYN packets, and packets with a zero length
                                // field, end after the header. For SO, bytes 2-3 are not a length
                                // anyway.
                                if (IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) || length == 0)
                                {
                                    Log("MAIN ProcessPacket");
                                    ProcessPacket();
                                    m_rxIndex = 0;
                                    m_rxState = RxState.DetectSynch;
                                }
                                else if (length > MAX_LENGTH)
                                {
                                    // A length above 2048 would overflow m_rxBuffer, so the frame
                                    // is dropped and the search for SYNCH starts again.
                                    LogReceivedInvalid(5);
                                    m_rxIndex = 0;
                                    m_rxState = RxState.DetectSynch;
                                }
                                else
                                {
                                    m_rxState = RxState.ReceiveData;
                                }
                            }
                            else
                            {
                                LogReceivedInvalid(5);

                                // The header failed its check. If a SYNCH appears in bytes 1-4,
                                // parsing restarts from it instead of losing those bytes.
                                bool synchFound = false;
                                for (int j = 1; j < 5; ++j)
                                {
                                    if (m_rxBuffer[j] == SYNCH)
                                    {
                                        // Found SYNCH in partial packet, preserve possible beginning of packet
                                        for (int k = j; k < 5; ++k)
                                            m_rxBuffer[k - j] = m_rxBuffer[k];
                                        // Example: SYNCH at j = 3 moves bytes 3 and 4 to 0 and 1,
                                        // leaving m_rxIndex at 2, still in ReceiveHeader.
                                        m_rxIndex = 5 - j;
                                        synchFound = true;
                                        break;
                                    }
                                }

                                if (!synchFound)
                                {
                                    m_rxIndex = 0;
                                    m_rxState = RxState.DetectSynch;
                                }
                            }
                        }
                        break;

                    case RxState.ReceiveData:
                        length = GetLength(m_rxBuffer);
                        // A frame is complete after 5 header bytes, the payload and 2 checksum
                        // bytes; for example, a length of 10 finishes at index 17.
                        if (m_rxIndex == length + 5 + 2)
                        {
                            // The checksum words include the transmitted complement, so valid data
                            // folds to 0xFFFF.
                            if (GetDataChecksum(m_rxBuffer) == 0xFFFF)
                            {
                                Log("MAIN ProcessPacket");
                                ProcessPacket();
                                m_rxIndex = 0;
                                m_rxState = RxState.DetectSynch;
                            }
                            else
                            {
                                LogReceivedInvalid(length + 5 + 2);
                                m_rxIndex = 0;
                                m_rxState = RxState.DetectSynch;
                            }
                        }
                        break;
                }

                ++i;
            }

            return false;
        }

        /// <summary>
        /// Sends a header-only packet with the given control flags.
        /// </summary>
        private void SendPacket(Flags flags)
        {
            SendPacket(flags, null, 0, 0);
        }

        /// <summary>
        /// Builds the packet in m_txBuffer with the current SN and AN bits, escapes and writes it.
        /// If it consumes a sequence number, a copy is kept for retransmission.
        /// </summary>
        private void SendPacket(Flags flags, byte[] buffer, int index, ushort length)
        {
            Log("SendPacket: _ReadyToSendData = {0}, _ReadyToSendAck = {1}, length = {2}",
                m_readyToSendData, m_readyToSendAck, length);

            m_txBuffer[1] = (byte)flags;

            if (m_seqNumber)
                m_txBuffer[1] |= (byte)Flags.SN;
            if (m_ackNumber)
                m_txBuffer[1] |= (byte)Flags.AN;

            // The header checksum byte must be zero while the sum is taken.
            m_txBuffer[4] = 0;

            int count;

            // There are three layouts: header only (5 bytes); one byte carried in header byte 2
            // with SO set (5 bytes); or a big-endian length, payload at offset 5 and a two-byte
            // data checksum.
            if (length == 0)
            {
                m_txBuffer[2] = 0;
                m_txBuffer[3] = 0;
                m_txBuffer[4] = (byte)~GetHeaderChecksum(m_txBuffer);
                count = 5;
            }
            else if (length == 1)
            {
                m_txBuffer[1] |= (byte)Flags.SO;
                m_txBuffer[2] = buffer[index];
                m_txBuffer[3] = 0;
                m_txBuffer[4] = (byte)~GetHeaderChecksum(m_txBuffer);
                count = 5;
            }
            else
            {
                // Example: length 300 is stored as 0x01 0x2C.
                m_txBuffer[2] = (byte)((length & 0xFF00) >> 8);
                m_txBuffer[3] = (byte)(length & 0xFF);
                m_txBuffer[4] = (byte)~GetHeaderChecksum(m_txBuffer);
                Array.Copy(buffer, index, m_txBuffer, 5, length);
                // The checksum slots are zeroed before summing, then filled with the complement so
                // the receiver's sum over them comes to 0xFFFF.
                m_txBuffer[length + 3 + 2] = 0;
                m_txBuffer[length + 4 + 2] = 0;
                ushort checksum = (ushort)~GetDataChecksum(m_txBuffer);
                m_txBuffer[length + 3 + 2] = (byte)((checksum & 0xFF00) >> 8);
                m_txBuffer[length + 4 + 2] = (byte)(checksum & 0xFF);
                count = length + 5 + 2;
            }

            LogSent(count);
            EscapeAndWrite(m_txBuffer, count);

            // SYN, FIN, SO and payload packets need an ack. They block further data, replace the
            // retransmission copy and restart the timer with a count of 0. Bare ACK and RST
            // packets are never retransmitted.
            if (IsTxSet(Flags.SO | Flags.FIN | Flags.SYN) || length > 0)
            {
                m_readyToSendData = false;
                Array.Copy(m_txBuffer, m_reTxBuffer, count);
                m_retransmissionTimer = Environment.TickCount;
                m_retransmissionTimerEnabled = true;
                m_retransmissionCount = 0;
             }

            // Any packet with ACK set carries the current AN, so the owed ACK counts as delivered.
            if (IsTxSet(Flags.ACK))
                m_readyToSendAck = false;
        }
        
        /// <summary>
        /// Byte-stuffs length bytes of buffer into m_escapedTxBuffer and writes them in one call. A
        /// write exception closes the link with the exception's message.
        /// </summary>
        private void EscapeAndWrite(byte[] buffer, int length)
        {
            int j = 0;

            for (int i = 0; i < length; i++)
            {
                byte b = buffer[i];
                // Only the leading SYNCH is sent raw, so a 0x7E on the wire always marks a frame
                // start.
                if ((i > 0 && b == SYNCH) || b == ESCAPE)
                {
                    m_escapedTxBuffer[j++] = ESCAPE;
                    b ^= ESCAPE_MASK;
                }
                m_escapedTxBuffer[j++] = b;
            }
            
            try
            {
                m_serialStream.Write(m_escapedTxBuffer, 0, j);
            }
            catch (Exception e)
            {
                m_retransmissionTimerEnabled = false;
                CloseConnection(e.Message);
            }
        }

        /// <summary>
        /// Continues the current message or takes the next from the queue, sending at most 2048
        /// bytes. Example: 5000 bytes go out as 2048, 2048, then 904 with EOR. A final piece of 1
        /// byte goes out as an SO packet.
        /// </summary>
        private void ProcessMessageQueue()
        {
            Log("ProcessMessageQueue");
            if (m_txMessageBuffer != null || m_txMessageQueue.TryDequeue(out m_txMessageBuffer))
            {
                int length = m_txMessageBuffer.Length - m_txMessageIndex;
                if (length <= MAX_LENGTH)
                {
                    // An empty message becomes a header-only EOR packet: SendPacket doesn't track
                    // it for retransmission, and I1 delivers nothing for a length of 0.
                    SendPacket(Flags.EOR | Flags.ACK, m_txMessageBuffer, m_txMessageIndex, (ushort)length);
                    m_txMessageBuffer = null;
                    m_txMessageIndex = 0;
                }
                else
                {
                    SendPacket(Flags.ACK, m_txMessageBuffer, m_txMessageIndex, MAX_LENGTH);
                    m_txMessageIndex += MAX_LENGTH;
                }
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Reads the big-endian 16-bit length from header bytes 2-3.
        /// </summary>
        private int GetLength(byte[] buffer)
        {
            return ((buffer[2] << 8) & 0x0000FF00) + (buffer[3] & 0x000000FF);
        }

        /// <summary>
        /// Sums bytes 1-4 and folds the high byte in once. Example: flags 0x42 with length 0x0003
        /// and a zeroed checksum sum to 0x45; the sender stores 0xBA, and the receiver then sums to
        /// 0xFF.
        /// </summary>
        private byte GetHeaderChecksum(byte[] buffer)
        {
            ushort sum = (ushort)(buffer[1] + buffer[2] + buffer[3] + buffer[4]);
            sum = (ushort)((sum & 0x00FF) + ((sum & 0xFF00) >> 8));
            return (byte)sum;
        }

        /// <summary>
        /// Ones'-complement sum of big-endian 16-bit words from offset 5 through the two checksum
        /// bytes, with the carries folded back into 16 bits.
        /// </summary>
        private ushort GetDataChecksum(byte[] buffer)
        {
            ushort data = 0;
            uint sum = 0;

            int length = GetLength(buffer);
            bool oddLength = (length % 2) == 1;

            // For an odd payload, the checksum bytes shift right one place and a zero pad takes
            // their old first slot, so the checksum stays word-aligned. For example, with length 3
            // the bytes at 8-9 move to 9-10 and 8 becomes 0.
            if (oddLength)
            {
                buffer[length + 5 + 2] = buffer[length + 4 + 2];
                buffer[length + 4 + 2] = buffer[length + 3 + 2];
                buffer[length + 3 + 2] = 0;
                ++length;
            }

            for (int i = 5; i < length + 5 + 2; i += 2)
            {
                data = (ushort)(((buffer[i] << 8) & 0x0000FF00) + (buffer[i + 1] & 0x000000FF));
                sum = sum + (uint)data;
            }

            // End-around carry: 0x1FFFE folds to 0xFFFF.
            while ((sum >> 16) != 0)
                sum = (sum & (uint)0x0000FFFF) + (sum >> 16);

            // Moves the checksum bytes back to their real positions so the buffer is left as it
            // was for sending or logging.
            if (oddLength)
            {
                --length;
                buffer[length + 3 + 2] = buffer[length + 4 + 2];
                buffer[length + 4 + 2] = buffer[length + 5 + 2];
            }

            return (ushort)sum;
        }
        #endregion

        #region Protocol State Machine

        /// <summary>
        /// Runs the steps for the current state in order. A step that returns true has fully
        /// handled, or deliberately dropped, the packet, and the rest are skipped.
        /// </summary>
        private void ProcessPacket()
        {
            // SO packets are logged as 5 bytes, because their bytes 2-3 hold data, not a length.
            LogReceived(IsRxSet(Flags.SO) || GetLength(m_rxBuffer) == 0 ? 5 : GetLength(m_rxBuffer) + 5 + 2);

            switch (m_protocolState)
            {
                case ProtocolState.LISTEN:
                    A();
                    break;

                case ProtocolState.SYN_SENT:
                    B();
                    break;

                case ProtocolState.SYN_RECEIVED:
                    if (C1()) return;
                    if (D1()) return;
                    if (E()) return;
                    if (F1()) return;
                    H1();
                    I1();
                    break;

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

                case ProtocolState.CLOSED:
                    G();
                    break;
            }
        }

        /// <summary>
        /// LISTEN: a SYN is answered with SYN+ACK (seq 0, expecting the peer's next SN) and moves
        /// to SYN_RECEIVED. A stray ACK gets an RST numbered from its AN, and an RST is ignored.
        /// </summary>
        private void A()
        {
            Log("A()");

            if (IsRxSet(Flags.RST))
            {
            }
            else if (IsRxSet(Flags.ACK))
            {
                m_seqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST);
            }
            else if (IsRxSet(Flags.SYN))
            {
                m_seqNumber = false;
                m_ackNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.SYN | Flags.ACK);
                m_protocolState = ProtocolState.SYN_RECEIVED;
            }
        }

        /// <summary>
        /// SYN_SENT: an ACK that doesn't acknowledge our SYN (AN still equals our SN) gets an RST.
        /// An RST+ACK refuses the connection. A SYN+ACK establishes it and leaves an ACK owed. A
        /// bare SYN (simultaneous open) is answered with SYN+ACK.
        /// </summary>
        private void B()
        {
            Log("B()");

            if (IsRxSet(Flags.ACK))
            {
                if (m_seqNumber == IsRxSet(Flags.AN))
                {
                    if (!IsRxSet(Flags.RST))
                    {
                        m_seqNumber = IsRxSet(Flags.AN);
                        SendPacket(Flags.RST);
                    }
                    return;
                }
            }

            if (IsRxSet(Flags.RST))
            {
                if (IsRxSet(Flags.ACK))
                {
                    m_retransmissionTimerEnabled = false;
                    CloseConnection("Connection refused");
                }
            }
            else if (IsRxSet(Flags.SYN))
            {
                if (IsRxSet(Flags.ACK))
                {
                    m_seqNumber = IsRxSet(Flags.AN);
                    m_ackNumber = !IsRxSet(Flags.SN);
                    m_readyToSendData = true;
                    m_readyToSendAck = true;
                    m_retransmissionTimerEnabled = false;
                    m_protocolState = ProtocolState.ESTABLISHED;
                    // Releases the caller blocked in Open().
                    m_OpenCloseSignal.Set();
                }
                else
                {
                    m_seqNumber = false;
                    m_ackNumber = !IsRxSet(Flags.SN);
                    SendPacket(Flags.SYN | Flags.ACK);
                    m_protocolState = ProtocolState.SYN_RECEIVED;
                }
            }
        }

        /// <summary>
        /// In SYN_RECEIVED, a packet whose SN isn't the expected one is a duplicate. Unless it is
        /// an RST or FIN, both numbers are resynchronised and it is re-acked; it is consumed either
        /// way.
        /// </summary>
        private bool C1()
        {
            Log("C1()");

            if (m_ackNumber == IsRxSet(Flags.SN))
            {
                return false;
            }
            else
            {
                if (!IsRxSet(Flags.RST | Flags.FIN))
                {
                    m_seqNumber = IsRxSet(Flags.AN);
                    m_ackNumber = !IsRxSet(Flags.SN);
                    SendPacket(Flags.ACK);
                }
            }
            return true;
        }

        /// <summary>
        /// In synchronised states, checks sequenced packets for duplicates. The peer likely missed
        /// our ack, so a duplicate triggers a re-ack, except a duplicate bare SYN, which resets the
        /// link.
        /// </summary>
        private bool C2()
        {
            Log("C2()");

            // Header-only packets with no control flag are pure acks without a sequence number, so
            // they skip the duplicate check.
            if (!IsRxSet(Flags.SO | Flags.RST | Flags.FIN | Flags.SYN) && GetLength(m_rxBuffer) == 0) 
                return false;

            if (m_ackNumber == IsRxSet(Flags.SN))
                return false;

            if (IsRxSet(Flags.RST | Flags.FIN))
                return true;

            if (IsRxSet(Flags.SYN) && !IsRxSet(Flags.ACK))
            {
                m_seqNumber = IsRxSet(Flags.AN);
                m_ackNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK);
                m_retransmissionTimerEnabled = false;
                CloseConnection("Connection reset");
            }
            else
            {
                m_readyToSendAck = true;
            }
            return true;
        }

        /// <summary>
        /// RST during SYN_RECEIVED: an active opener gives up, a passive one returns to LISTEN.
        /// </summary>
        private bool D1()
        {
            Log("D1()");

            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            if (m_activeOpen)
            {
                m_retransmissionTimerEnabled = false;
                CloseConnection("Connection refused");
            }
            else
            {
                m_retransmissionTimerEnabled = false;
                m_protocolState = ProtocolState.LISTEN;
            }

            return true;
        }

        /// <summary>
        /// RST while established or closing aborts with "Connection reset".
        /// </summary>
        private bool D2()
        {
            Log("D2()");

            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            m_retransmissionTimerEnabled = false;
            CloseConnection("Connection reset");
            return true;
        }

        /// <summary>
        /// RST in the closing states just finishes the close.
        /// </summary>
        private bool D3()
        {
            Log("D3()");

            if (!IsRxSet(Flags.RST))
            {
                return false;
            }

            CloseConnection("Connection closed");
            return true;
        }

        /// <summary>
        /// A SYN on a synchronised connection is answered with RST and closes the link.
        /// </summary>
        private bool E()
        {
            Log("E()");

            if (!IsRxSet(Flags.SYN))
            {
                return false;
            }
            else
            {
                if (IsRxSet(Flags.ACK))
                {
                    m_seqNumber = IsRxSet(Flags.AN);
                }
                else
                {
                    m_seqNumber = false;
                }
                SendPacket(Flags.RST);
                CloseConnection("Connection reset");
            }
            return true;
        }

        /// <summary>
        /// SYN_RECEIVED: a packet without ACK is dropped. One whose AN acknowledges our SYN+ACK
        /// lets H1 run. Anything else is answered with RST and, as in D1, refuses or returns to
        /// LISTEN.
        /// </summary>
        private bool F1()
        {
            Log("F1()");

            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }

            if (m_seqNumber != IsRxSet(Flags.AN))
            {
                return false;
            }

            if (m_activeOpen)
            {
                m_retransmissionTimerEnabled = false;
                m_seqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST);
                CloseConnection("Connection refused");
            }
            else
            {
                m_retransmissionTimerEnabled = false;
                m_seqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST);
                m_protocolState = ProtocolState.LISTEN;
            }

            return true;
        }

        /// <summary>
        /// A packet without ACK is dropped unless it is a ping, which is acked. An ACK whose AN
        /// differs from our SN acknowledges the outstanding packet, which frees the sender and may
        /// update the RTT estimate. Returns false so H2 and I1 still run.
        /// </summary>
        private bool F2()
        {
            Log("F2()");

            if (!IsRxSet(Flags.ACK))
            {
                if (IsRxSet(Flags.SO) && m_rxBuffer[2] == PING)
                {
                    m_ackNumber = !IsRxSet(Flags.SN);
                    m_readyToSendAck = true;
                }
                return true;
            }

            if (m_seqNumber != IsRxSet(Flags.AN))
            {
                m_retransmissionTimerEnabled = false;
                // Only first-try acks are timed, so a sample can't belong to the wrong
                // transmission. Example: SRTT 400 and elapsed 200 give 370, and RTO = 1.65 * 370 =
                // 610 ms.
                if (m_retransmissionCount == 0)
                {
                    int elapsed = Environment.TickCount - m_retransmissionTimer;
                    m_smoothedRoundTripTime = (int)(SRTT_SMOOTHING_FACTOR * m_smoothedRoundTripTime +
                        (1.0 - SRTT_SMOOTHING_FACTOR) * elapsed);
                    m_retransmissionTimeout = (int)Math.Min(RTO_UPPER_BOUND,
                        Math.Max(RTO_LOWER_BOUND, RTO_DELAY_VARIANCE_FACTOR * m_smoothedRoundTripTime));
                }
                m_seqNumber = IsRxSet(Flags.AN);
                m_readyToSendData = true;
            }
            return false;
        }

        /// <summary>
        /// Drops packets without ACK in the closing states.
        /// </summary>
        private bool F3()
        {
            Log("F3()");

            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// CLOSED: every packet is refused. An ACK gets an RST numbered from its AN; anything else
        /// gets RST+ACK acknowledging its SN.
        /// </summary>
        private void G()
        {
            Log("G()");

            if (IsRxSet(Flags.ACK))
            {
                m_seqNumber = IsRxSet(Flags.AN);
                SendPacket(Flags.RST);
            }
            else
            {
                m_seqNumber = false;
                m_ackNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK);
            }
        }

        /// <summary>
        /// The ACK for our SYN+ACK arrived: the link is established, data may flow, and the blocked
        /// Open or Accept returns.
        /// </summary>
        private void H1()
        {
            Log("H1()");

            m_seqNumber = IsRxSet(Flags.AN);
            m_readyToSendData = true;
            m_protocolState = ProtocolState.ESTABLISHED;
            m_OpenCloseSignal.Set();
        }

        /// <summary>
        /// The peer started closing: FIN+ACK goes back as a sequenced packet, and LAST_ACK waits
        /// for its ack.
        /// </summary>
        private bool H2()
        {
            Log("H2()");

            if (!IsRxSet(Flags.FIN))
            {
                return false;
            }

            m_retransmissionTimerEnabled = false;
            m_seqNumber = IsRxSet(Flags.AN);
            m_ackNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.FIN | Flags.ACK);
            m_protocolState = ProtocolState.LAST_ACK;

            return true;
        }

        /// <summary>
        /// FIN_WAIT: ignores packets without FIN. A FIN carrying a length causes a reset. Otherwise
        /// the FIN is acked and the state moves to TIME_WAIT if our FIN was acknowledged, or to
        /// CLOSING if not.
        /// </summary>
        private bool H3()
        {
            Log("H3()");

            if (!IsRxSet(Flags.FIN))
            {
                return true;
            }

            m_retransmissionTimerEnabled = false;

            if (GetLength(m_rxBuffer) > 0)
            {
                m_seqNumber = IsRxSet(Flags.AN);
                m_ackNumber = !IsRxSet(Flags.SN);
                SendPacket(Flags.RST | Flags.ACK);
                CloseConnection("Conection reset");
                return true;
            }

            if (m_seqNumber != IsRxSet(Flags.AN))
            {
                Log("    Got the expected AN, starting WaitTimer");
                // The close finishes when the wait timer fires after twice the current RTO, for
                // example 3000 ms at the 1500 ms ceiling.
                m_waitTimer.Change(2 * m_retransmissionTimeout, Timeout.Infinite);
                m_protocolState = ProtocolState.TIME_WAIT;
            }
            else
            {
                Log("    Got the wrong AN, entering CLOSING state");
                m_protocolState = ProtocolState.CLOSING;
            }
            m_seqNumber = IsRxSet(Flags.AN);
            m_ackNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.ACK);
            return true;
        }

        /// <summary>
        /// LAST_ACK: once our FIN is acknowledged the close completes; other packets are ignored.
        /// </summary>
        private bool H4()
        {
            Log("H4()");

            if (m_seqNumber != IsRxSet(Flags.AN))
            {
                m_retransmissionTimerEnabled = false;
                CloseConnection("Connection closed");
            }

            return true;
        }
        
        /// <summary>
        /// CLOSING: the ack of our FIN moves to TIME_WAIT and arms the wait timer.
        /// </summary>
        private bool H5()
        {
            Log("H5()");

            if (m_seqNumber != IsRxSet(Flags.AN))
            {
                m_waitTimer.Change(2 * m_retransmissionTimeout, Timeout.Infinite);
                m_protocolState = ProtocolState.TIME_WAIT;
            }

            return true;
        }

        /// <summary>
        /// TIME_WAIT: a repeated FIN+ACK means our ACK was lost, so it is re-acked and the wait
        /// timer restarted.
        /// </summary>
        private bool H6()
        {
            Log("H6()");

            if (!IsRxSet(Flags.ACK))
            {
                return true;
            }
            if (!IsRxSet(Flags.FIN))
            {
                return true;
            }

            m_seqNumber = IsRxSet(Flags.AN);
            m_ackNumber = !IsRxSet(Flags.SN);
            SendPacket(Flags.ACK);
            m_waitTimer.Change(2 * m_retransmissionTimeout, Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// Delivers payload from an in-sequence packet, either the one header byte of an SO packet
        /// or length bytes at offset 5, and marks an ACK as owed. Header-only packets deliver
        /// nothing.
        /// </summary>
        private void I1()
        {
            Log("I1()");

            if (IsRxSet(Flags.SO))
            {
                m_ackNumber = !IsRxSet(Flags.SN);
                m_readyToSendAck = true;
                OnPacketReceived(m_rxBuffer, 2, 1);
            }
            else
            {
                int length = GetLength(m_rxBuffer);
                if (length > 0)
                {
                    m_ackNumber = !IsRxSet(Flags.SN);
                    m_readyToSendAck = true;
                    OnPacketReceived(m_rxBuffer, 5, length);
                }
            }
        }

        /// <summary>
        /// Appends the fragment. On EOR it raises a copy of the whole message and empties the
        /// stream for the next one.
        /// </summary>
        private void OnPacketReceived(byte[] buffer, int offset, int count)
        {
            m_rxMessage.Write(buffer, offset, count);
            if (IsRxSet(Flags.EOR))
            {
                if (MessageReceived != null)
                    MessageReceived(m_rxMessage.ToArray());
                m_rxMessage.SetLength(0);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the TIME_WAIT timer expires. It takes the lock because
        /// CloseConnection changes state that Main also uses.
        /// </summary>
        private void OnWaitTimeout(object state)
        {
            Log("WaitTimeout()");

            lock (m_lock)
            {
                CloseConnection("Connection closed");
            }
        }


        private bool IsTxSet(Flags flags)
        {
            return (m_txBuffer[1] & (byte)flags) > 0;
        }

        private bool IsReTxSet(Flags flags)
        {
            return (m_reTxBuffer[1] & (byte)flags) > 0;
        }

        private bool IsRxSet(Flags flags)
        {
            return (m_rxBuffer[1] & (byte)flags) > 0;
        }


        private void LogSent(int count)
        {
            LogValid("SENT", m_txBuffer, count);
        }

        private void LogReSent(int count)
        {
            LogValid("RE-SENT", m_reTxBuffer, count);
        }

        private void LogReceived(int count)
        {
            LogValid("RECEIVED", m_rxBuffer, count);
        }

        /// <summary>
        /// Logs direction, decoded flags, a hex dump of count bytes and the current state.
        /// </summary>
        private void LogValid(string direction, byte[] buffer, int count)
        {
            if (m_loggingEnabled)
            {
                Flags flags = (Flags)buffer[1];
                Log("{0} <CTL={1}> {2}, {3}", direction, flags.ToString(), BitConverter.ToString(buffer, 0, count), m_protocolState.ToString());
            }
        }

        private void LogReceivedInvalid(int count)
        {
            if (m_loggingEnabled)
                Log("INVALID {0}", BitConverter.ToString(m_rxBuffer, 0, count));
        }

        /// <summary>
        /// Writes to the console with a "SerialLink:" prefix, and only when logging was enabled in
        /// the constructor.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_loggingEnabled)
                Console.WriteLine("SerialLink:" + format, args);
        }
        #endregion
    }
}
