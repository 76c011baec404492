/*
 * Implements a connection-oriented stream over UDP in which every datagram starts with a four-byte
 * header (protocol version, segment type, 16-bit segment number) followed by any payload. Open
 * sends SYN and retries on a timer until an ACK arrives, while Accept binds a local port and waits
 * for the first SYN, which it answers with ACK. Both then run Receive on a background thread, and
 * Receive hands each datagram to ProcessSegment, a state machine over LISTEN, SYN_SENT, OPEN and
 * CLOSED. Once open, a ping timer sends PING after silence and closes the link after repeated
 * misses. CloseConnection stops the timers, closes the socket and releases any caller blocked in
 * Open or Accept.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Mirotix.Platform;
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    public class PDPStream : Mirotix.Platform.ProtoMan.Stream
    {
        #region Enumerated Constants

        /// <summary>
        /// Connection lifecycle: only OPEN lets Read and Write move data, and CLOSED is both the
        /// starting and the final state.
        /// </summary>
        private enum ProtocolState
        {
            LISTEN,
            SYN_SENT,
            OPEN,
            CLOSED
        }

        /// <summary>
        /// These values are written as the second header byte and compared raw on receipt, so both
        /// peers must use the same values.
        /// </summary>
        private enum SegmentType : byte
        {
            SYN = 0x01, // Synchronise
            ACK = 0x02, // Acknowledge
            RST = 0x03, // Reset
            DATA = 0x04, // Data
            PING = 0x05 // Ping
        }

        #endregion

        #region PDPStream: Constants

        /// <summary>
        /// Written as the first header byte; received datagrams carrying any other value are
        /// dropped.
        /// </summary>
        private const byte PROTOCOL_VERSION = 0x01;

        /// <summary>
        /// Period in milliseconds shared by the SYN retry timer and the ping timer.
        /// </summary>
        private const int RETRANSMISSION_TIMEOUT_ms = 500;

        /// <summary>
        /// Counts retries after the first attempt. At 500 ms per round, Open gives up after ten
        /// SYNs over about five seconds, and an open link closes after about five seconds in which
        /// nothing is accepted from the peer.
        /// </summary>
        private const int MAX_RETRANSMISSION_COUNT = 9;

        #endregion

        #region PDPStream: Members

        private ConnectionParameters m_connectionParameters;

        private ProtocolState m_protocolState;

        /// <summary>
        /// Number stamped on the next outgoing segment of any type; it wraps from 65535 to 0 and is
        /// read and advanced under m_lock.
        /// </summary>
        private ushort m_txSegNumber;

        /// <summary>
        /// Last segment number accepted from the peer; it is seeded from the peer's SYN or ACK and
        /// then advanced by NextSegNumber.
        /// </summary>
        private ushort m_rxSegNumber;

        private UdpClient m_udpClient;

        /// <summary>
        /// Peer address; it is null while listening until a SYN arrives, and segments from any
        /// other sender are answered with RST.
        /// </summary>
        private IPEndPoint m_remoteEndPoint;

        /// <summary>
        /// Manual-reset event that Open and Accept wait on; it is set when the connection reaches
        /// OPEN or when CloseConnection runs, and reset before each new attempt.
        /// </summary>
        private ManualResetEvent m_openCloseResetEvent;

        private Timer m_synRetransmissionTimer;

        /// <summary>
        /// Number of SYN retries sent so far during the current Open.
        /// </summary>
        private int m_synRetransmissionCount;

        private Timer m_pingRetransmissionTimer;

        /// <summary>
        /// Consecutive pings sent without hearing from the peer; reaching OPEN or accepting any
        /// ACK, DATA or PING from the peer sets it back to zero.
        /// </summary>
        private int m_pingRetransmissionCount;

        /// <summary>
        /// Received payload bytes waiting for Read; the receive thread fills it and Read drains it,
        /// both under m_lock.
        /// </summary>
        private Gardezo.Platform.RingBuffer<byte> m_receiveBuffer = new Gardezo.Platform.RingBuffer<byte>();

        private Thread m_ReceiveThread;

        private Thread m_AcceptReceiveThread;

        /// <summary>
        /// Guards the send counter, the receive buffer and segment processing, so that timers, the
        /// receive thread and callers do not interleave them.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Failure recorded by a timer or by the receive thread, which the caller blocked in Open
        /// or Accept rethrows once released.
        /// </summary>
        private Exception m_exception;

        #endregion

        #region PDPStream: Constructors

        /// <summary>
        /// Starts in CLOSED with both timers created but not scheduled; no socket exists until Open
        /// or Accept is called.
        /// </summary>
        public PDPStream(ConnectionParameters connectionParameters)
        {
            Tag = "PDP";

            m_connectionParameters = connectionParameters;

            m_protocolState = ProtocolState.CLOSED;

            m_remoteEndPoint = new IPEndPoint(IPAddress.None, 0);

            m_openCloseResetEvent = new ManualResetEvent(false);

            m_synRetransmissionTimer = new Timer(OnSynRetransmissionTimeout);

            m_pingRetransmissionTimer = new Timer(OnPingRetransmissionTimeout);
        }

        #endregion

        #region Stream Members

        #region Accept Members

        /// <summary>
        /// Server side: binds to the configured Host and Port, enters LISTEN and blocks until a SYN
        /// opens the connection or the stream closes. If binding or starting the thread fails, the
        /// state goes back to CLOSED, the socket is closed and the exception propagates.
        /// </summary>
        public override void Accept()
        {
            Log("Accept()");

            try
            {
                IPAddress ipAddress = m_connectionParameters.GetIPAddress("Host", false, null);

                Int32 port = m_connectionParameters.GetInt32("Port", false, 0);

                m_udpClient = new UdpClient(new IPEndPoint(ipAddress, port));
                
                // Cleared so that whoever sends the first SYN becomes the peer.
                m_remoteEndPoint = null;

                m_protocolState = ProtocolState.LISTEN;

                Log("State = {0}", m_protocolState);

                m_exception =  null; // reset exception

                // Reset before the receive thread starts, so a SYN that arrives immediately still
                // leaves the event set for the wait below.
                m_openCloseResetEvent.Reset();

                m_AcceptReceiveThread = new Thread(Receive);
                m_AcceptReceiveThread.IsBackground = true;
                m_AcceptReceiveThread.Start();
            }
            catch (Exception ex)
            {
                Log("[PDPStream] Accept Exception: {0}", ex.ToString());

                m_protocolState = ProtocolState.CLOSED;

                Log("State = {0}", m_protocolState);

                if (m_udpClient != null)
                {
                    m_udpClient.Close();
                }

                throw;
            }

            // block until connection open or close event
            m_openCloseResetEvent.WaitOne();

            // Non-null only if the receive thread hit a socket error and closed the stream,
            // meaning the wait ended in failure rather than with a connection.
            if (m_exception != null)
            {
                throw m_exception;
            }
        }

        #endregion

        #region Open Members

        /// <summary>
        /// Client side: sends SYN to the configured Host and Port, then blocks until one of three
        /// things happens. An ACK from that address opens the connection; a RST refuses it; or the
        /// retries run out. In the last two cases the recorded ConnectionException is rethrown.
        /// </summary>
        public override void Open()
        {
            Log("Open()");

            try
            {
                IPAddress ipAddress = m_connectionParameters.GetIPAddress("Host", false, null);

                Int32 port = m_connectionParameters.GetInt32("Port", false, 0);

                // The socket is left unbound; SYN is sent before the receive thread starts, so the
                // socket already has a local port when Receive begins.
                m_udpClient = new UdpClient();

                m_remoteEndPoint = new IPEndPoint(ipAddress, port);

                Log("Remote end point = {0}", m_remoteEndPoint.ToString());

                m_synRetransmissionCount = 0;

                SendSegment(SegmentType.SYN, m_remoteEndPoint);

                // One-shot timer; OnSynRetransmissionTimeout rearms it for each retry.
                m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);

                m_protocolState = ProtocolState.SYN_SENT;

                Log("State = {0}", m_protocolState);

                m_exception = null; // reset exception

                m_openCloseResetEvent.Reset();

                m_ReceiveThread = new Thread(Receive);
                m_ReceiveThread.IsBackground = true;
                m_ReceiveThread.Start();
            }
            catch (Exception ex)
            {
                Log("Open Exception: {0}", ex.ToString());

                // Cancels any scheduled retry so that no further SYN is attempted after this
                // failure.
                m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                m_protocolState = ProtocolState.CLOSED;

                Log("State = {0}", m_protocolState);

                if (m_udpClient != null)
                {
                    m_udpClient.Close();
                }

                throw;
            }

            // block until connection open event
            m_openCloseResetEvent.WaitOne();

            if (m_exception != null)
            {
                throw m_exception;
            }
        }

        #endregion

        #region IsOpen Members

        public override bool IsOpen()
        {
            return m_protocolState == ProtocolState.OPEN;
        }

        #endregion

        #region Close Members

        /// <summary>
        /// RST tells the peer to drop its side, and it is sent only in states where a peer address
        /// is known; from LISTEN or CLOSED nothing is sent.
        /// </summary>
        public override void Close()
        {
            Log("Close()");

            if (m_protocolState == ProtocolState.SYN_SENT || m_protocolState == ProtocolState.OPEN)
            {
                SendSegment(SegmentType.RST, m_remoteEndPoint);
            }

            CloseConnection();
        }

        /// <summary>
        /// Returns without effect once CLOSED, so the later of several calls from Close, the timers
        /// and the receive thread does nothing.
        /// </summary>
        private void CloseConnection()
        {
            Log("CloseConnection()");

            if (m_protocolState != ProtocolState.CLOSED)
            {
                m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                m_pingRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                m_protocolState = ProtocolState.CLOSED;

                Log("State = {0}", m_protocolState);

                try
                {
                    // Closing the socket makes the blocked Receive call on the receive thread
                    // throw, which ends that thread's loop.
                    m_udpClient.Close();
                }
                catch (Exception ex)
                {
                    Log("[PDPStream] CloseConnection Exception: {0}", ex.ToString());
                }

                // Releases any caller still blocked in Open or Accept; that caller rethrows
                // m_exception if one was recorded.
                m_openCloseResetEvent.Set();

                // Now invoke OnClosed
                OnClosed(EventArgs.Empty);
            }
        }

        #endregion

        #region Read Members

        /// <summary>
        /// Returns the count ReadTo reports from the buffered payload. It returns 0 whenever the
        /// stream is not OPEN, so bytes still buffered at close are not read.
        /// </summary>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            Int32 bytesRead;

            if (IsOpen())
            {
                lock (m_lock)
                {
                    bytesRead = m_receiveBuffer.ReadTo(buffer, offset, count);
                }

                return (bytesRead);
            }
            else
            {
                return (0);
            }
        }

        #endregion

        #region Write Members

        /// <summary>
        /// Sends the whole range as a single DATA datagram, with no acknowledgement or
        /// retransmission; when the stream is not OPEN, the bytes are silently dropped.
        /// </summary>
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            if (IsOpen())
            {
                SendSegment(SegmentType.DATA, m_remoteEndPoint, buffer, offset, count);
            }
        }

        #endregion

        #endregion

        #region Protocol Members

        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint)
        {
            SendSegment(segmentType, endPoint, null, 0, 0);
        }

        /// <summary>
        /// Builds the header plus payload. For example, a DATA segment numbered 0x0102 with 3
        /// payload bytes becomes 7 bytes: 0x01, 0x04, 0x01, 0x02, then the payload. Send failures
        /// are only logged.
        /// </summary>
        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint, Byte[] buffer, Int32 offset, Int32 count)
        {
            lock (m_lock)
            {
                if (segmentType == SegmentType.SYN || segmentType == SegmentType.ACK || segmentType == SegmentType.RST)
                {
                    Log("Sent {0} ({1}), State = {2}", segmentType, m_txSegNumber, m_protocolState);
                }

                Byte[] sendBuffer = new Byte[4 + count];

                // protocol version
                sendBuffer[0] = PROTOCOL_VERSION;

                // seg type
                sendBuffer[1] = (Byte)segmentType;

                // seg number
                sendBuffer[2] = (Byte)((Int32)m_txSegNumber >> 8);

                sendBuffer[3] = (Byte)m_txSegNumber;

                if (count > 0)
                {
                    Array.Copy(buffer, offset, sendBuffer, 4, count);
                }

                try
                {
                    m_udpClient.Send(sendBuffer, 4 + count, endPoint);
                }
                catch (Exception ex)
                {
                    Log("SendSegment Exception: {0}", ex.ToString());
                }

                // Every segment type, including ACK, RST and PING, uses up a number, even when
                // Send failed; after 65535 the next number is 0.
                if (m_txSegNumber == UInt16.MaxValue)
                {
                    m_txSegNumber = 0x0000;
                }
                else
                {
                    m_txSegNumber++;
                }
            }
        }

        /// <summary>
        /// Runs on the background thread started by Open or Accept until the socket is closed or
        /// fails.
        /// </summary>
        private void Receive()
        {
            Log("Receive()");

            IPEndPoint endPoint = new IPEndPoint(IPAddress.None, 0);

            while (true)
            {
                Byte[] buffer;

                try
                {
                    // endPoint is overwritten with each datagram's sender, which ProcessSegment
                    // compares against the peer.
                    buffer = m_udpClient.Receive(ref endPoint);
                }
                catch (ObjectDisposedException ex)
                {
                    // Disposal means the socket was already closed by CloseConnection or by a
                    // failed start, so the loop just exits.
                    Log("Receive - Object Disposed Exception: {0}", ex);
                    break;
                }
                catch (ArgumentException ex)
                {
                    Log("Receive - Argument Exception: {0}", ex);
                    break;
                }
                catch (Exception ex)
                {
                    Log("Receive - Exception: {0}", ex);
                    // Any other socket error is kept so that a blocked Open or Accept can rethrow
                    // it.
                    m_exception = ex;
                    CloseConnection();
                    break;
                }

                Boolean dataWasWritten = false;

                lock (m_lock)
                {
                    dataWasWritten = ProcessSegment(buffer, endPoint);
                }

                // Raised only when payload was buffered, and after m_lock is released, so a slow
                // handler does not hold up senders.
                if (dataWasWritten)
                {
                    OnDataReceived(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Applies one datagram to the state machine and returns true only when DATA payload was
        /// appended to m_receiveBuffer. Datagrams shorter than four bytes or with another version
        /// are dropped. In each state, unexpected segments and segments from anyone other than the
        /// peer are answered with RST, but an RST is never answered with RST.
        /// </summary>
        private Boolean ProcessSegment(Byte[] buffer, IPEndPoint endPoint)
        {
            if (buffer.Length >= 4)
            {
                if (buffer[0] != PROTOCOL_VERSION)
                {
                    Log("Unknown protocol version ({0}) received", buffer[0]);
                    return false;
                }

                SegmentType segmentType;

                try
                {
                    segmentType = (SegmentType)buffer[1];
                }
                catch (InvalidCastException)
                {
                    Log("Unknown seg type ({0}) received", buffer[1]);
                    return false;
                }

                // Big-endian: bytes 0x01, 0x02 give 258.
                UInt16 segNumber = (UInt16)((UInt16)(buffer[2] << 8) | (UInt16)buffer[3]);

                Log("Received {0} ({1}), State = {2}", segmentType, segNumber, m_protocolState);

                switch (m_protocolState)
                {
                    case ProtocolState.LISTEN:
                        switch (segmentType)
                        {
                            case SegmentType.SYN:
                                // The first SYN's sender becomes the only peer accepted from now
                                // on.
                                m_remoteEndPoint = endPoint;
                                Log("Remote end point = {0}", m_remoteEndPoint.ToString());

                                // Seeding with the SYN's number makes the peer's following number
                                // the expected successor.
                                m_rxSegNumber = segNumber;

                                SendSegment(SegmentType.ACK, endPoint);

                                m_protocolState = ProtocolState.OPEN;

                                Log("State = {0}", m_protocolState);

                                m_openCloseResetEvent.Set();

                                m_pingRetransmissionCount = 0;

                                // Starts the liveness check: a PING goes out after 500 ms without
                                // accepted traffic.
                                m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                break;
                            case SegmentType.RST:
                                break;
                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    case ProtocolState.SYN_SENT:
                        if (segmentType == SegmentType.ACK)
                        {
                            // Only an ACK from the address the SYN was sent to completes the open;
                            // any other sender gets RST.
                            if (endPoint.Equals(m_remoteEndPoint))
                            {
                                m_synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                                m_rxSegNumber = segNumber;

                                m_protocolState = ProtocolState.OPEN;

                                Log("State = {0}", m_protocolState);

                                m_openCloseResetEvent.Set();

                                m_pingRetransmissionCount = 0;

                                m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                            }
                            else
                            {
                                SendSegment(SegmentType.RST, endPoint);
                            }
                        }
                        else if (segmentType == SegmentType.RST)
                        {
                            // Recorded before closing, so that Open, released by CloseConnection,
                            // rethrows it.
                            m_exception = new ConnectionException("Connection refused.");

                            Log("Connection refused");

                            CloseConnection();
                        }
                        else
                        {
                            SendSegment(SegmentType.RST, endPoint);
                        }
                        break;

                    case ProtocolState.OPEN:
                        switch (segmentType)
                        {
                            // A repeated SYN from the peer is acknowledged again without changing
                            // the state or the sequence tracking.
                            case SegmentType.SYN:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    SendSegment(SegmentType.ACK, endPoint);
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            // ACKs, including replies to our pings, only refresh liveness; they
                            // get no sequence check.
                            case SegmentType.ACK:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    Log("Ack received");

                                    m_pingRetransmissionCount = 0;

                                    m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            case SegmentType.RST:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    Log("Connection closed by remote host");

                                    CloseConnection();
                                }
                                break;
                            case SegmentType.DATA:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    // Stale or duplicate numbers are dropped without refreshing
                                    // liveness or buffering the payload.
                                    if (NextSegNumber(segNumber))
                                    {
                                        m_pingRetransmissionCount = 0;

                                        m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);

                                        // An empty DATA segment still counts as traffic, but
                                        // returns false, so no data event fires.
                                        if (buffer.Length > 4)
                                        {
                                            m_receiveBuffer.WriteFrom(buffer, 4, buffer.Length - 4);

                                            return true;
                                        }
                                    }
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            case SegmentType.PING:
                                if (endPoint.Equals(m_remoteEndPoint))
                                {
                                    if (NextSegNumber(segNumber))
                                    {
                                        Log("Ping received");

                                        // This ACK is what resets the peer's ping counter when it
                                        // handles ACKs the same way.
                                        SendSegment(SegmentType.ACK, endPoint);

                                        m_pingRetransmissionCount = 0;

                                        m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                    }
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;

                    // Nothing is open, so every segment except RST is refused.
                    case ProtocolState.CLOSED:
                        if (segmentType != SegmentType.RST)
                        {
                            SendSegment(SegmentType.RST, endPoint);
                        }
                        break;
                }
            }
            else
            {
                Log("Too short packet received, length = {0}", buffer.Length);
            }

            return false;
        }

        /// <summary>
        /// Accepts a number that is ahead of m_rxSegNumber by 1 to 32767 modulo 65536 and stores
        /// it; gaps are only logged. For example, with m_rxSegNumber at 65535, 0 is accepted
        /// silently; with 10, 12 is accepted with a missing-packet log, while 10 or 9 is rejected
        /// as duplicate or out of order.
        /// </summary>
        private Boolean NextSegNumber(UInt16 segNumber)
        {
            if (((segNumber > m_rxSegNumber) && ((segNumber - m_rxSegNumber) <= 0x7FFF)) ||
                ((m_rxSegNumber > segNumber) && ((m_rxSegNumber - segNumber) > 0x7FFF)))
            {
                if ((m_rxSegNumber > segNumber && !(m_rxSegNumber == UInt16.MaxValue && segNumber == 0)) ||
                    (m_rxSegNumber < segNumber && (segNumber - m_rxSegNumber) != 1))
                {
                    Log("Missing packet(s), m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);
                }

                m_rxSegNumber = segNumber;

                return true;
            }
            else
            {
                Log("Duplicate or out-of-order packet, m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);

                return false;
            }
        }

        /// <summary>
        /// Timer callback: resends SYN until MAX_RETRANSMISSION_COUNT retries have been sent, then
        /// records a timeout and closes, which releases Open to throw it. The state check ignores a
        /// tick that fires after the ACK or after a close.
        /// </summary>
        private void OnSynRetransmissionTimeout(Object state)
        {
            // Guard: state changed?
            if (m_protocolState != ProtocolState.SYN_SENT)
            {
                return;
            }

            if (m_synRetransmissionCount < MAX_RETRANSMISSION_COUNT)
            {
                m_synRetransmissionCount++;

                SendSegment(SegmentType.SYN, m_remoteEndPoint);

                m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
            }
            else
            {
                m_exception = new ConnectionException("Connection timed out.");

                CloseConnection();
            }
        }

        /// <summary>
        /// Each tick without accepted traffic sends one PING; the tenth consecutive tick goes
        /// through Close, which also sends RST to the peer.
        /// </summary>
        private void OnPingRetransmissionTimeout(Object state)
        {
            // Guard: state changed?
            if (m_protocolState != ProtocolState.OPEN)
            {
                return;
            }

            if (m_pingRetransmissionCount < MAX_RETRANSMISSION_COUNT)
            {
                m_pingRetransmissionCount++;

                SendSegment(SegmentType.PING, m_remoteEndPoint);

                Log("Ping {0} sent", m_pingRetransmissionCount);

                m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
            }
            else
            {
                Log("Ping timeout, connection closing");
                Close();
            }
        }

        #endregion
    }
}
