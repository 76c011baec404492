/*
 * Runs a connection-oriented byte stream over UDP, where each datagram carries a 4-byte header
 * (protocol version, segment type, big-endian 16-bit segment number) followed by any payload.
 * Accept binds a local endpoint and waits for a SYN, while Open sends a SYN to the remote host and
 * resends it on a timer until an ACK arrives. Both calls block on a shared reset event until a
 * background Receive thread moves the state to OPEN or CLOSED. Once open, DATA segments that pass
 * NextSegNumber are appended to a circular buffer that Read drains. A ping timer sends PING
 * segments after 500 ms without valid inbound traffic and closes the connection when too many go
 * unanswered.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;
using NLog;

namespace Gardezo.Pdp
{
    public sealed class PdpStream : Stream
    {
        /// <summary>
        /// Parsed for "Host" and "Port" each time it is used: in Accept it names the local address
        /// to bind, in Open the remote host to connect to.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// LISTEN is entered only by Accept and SYN_SENT only by Open. OPEN follows a completed
        /// handshake, and CLOSED is the initial state and the state after any close.
        /// </summary>
        private enum ProtocolState { LISTEN, SYN_SENT, OPEN, CLOSED }
        private ProtocolState _protocolState;
        
        private const byte PROTOCOL_VERSION = 1;
        /// <summary>
        /// Header byte 1 carries these values, so SYN is 1, ACK 2, RST 3, DATA 4 and PING 5.
        /// </summary>
        private enum SegmentType : byte { SYN = 1, ACK, RST, DATA, PING}
        /// <summary>
        /// One counter for all outgoing segments of every type, so DATA and PING numbers interleave
        /// in a single sequence that the peer checks with its own NextSegNumber.
        /// </summary>
        private ushort _txSegNumber;
        /// <summary>
        /// Seeded from the handshake SYN or ACK, then advanced only by NextSegNumber when a newer
        /// DATA or PING arrives.
        /// </summary>
        private ushort _rxSegNumber;
        
        private UdpClient _udpClient;
        /// <summary>
        /// Set by Open, or learned from the source of the first SYN after Accept. In SYN_SENT and
        /// OPEN, non-RST segments from any other endpoint are answered with RST.
        /// </summary>
        private IPEndPoint _remoteEndPoint;

        /// <summary>
        /// Set when the handshake reaches OPEN and in CloseConnection, which releases whichever of
        /// Accept or Open is blocked.
        /// </summary>
        private readonly ManualResetEvent _openCloseResetEvent;

        /// <summary>
        /// With 9 retries, a silent peer costs 10 timer firings of 500 ms, so 5 s pass before the
        /// SYN or ping budget is exhausted.
        /// </summary>
        private const int RETRANSMISSION_TIMEOUT_ms = 500;
        private const int MAX_RETRANSMISSION_COUNT = 9;
        
        private readonly System.Threading.Timer _synRetransmissionTimer;
        /// <summary>
        /// Reset to 0 by Open, so each connection attempt gets the full retry budget.
        /// </summary>
        private int _synRetransmissionCount;
        private readonly System.Threading.Timer _pingRetransmissionTimer;
        /// <summary>
        /// Reset to 0 by every valid inbound ACK, DATA or PING, so only consecutive unanswered
        /// pings count toward the limit.
        /// </summary>
        private int _pingRetransmissionCount;

        private Thread _receiveThread;
        private Thread _acceptReceiveThread;

        /// <summary>
        /// Set by the receive path or the SYN timer before CloseConnection runs. Accept and Open
        /// clear it before waiting and rethrow it after waking.
        /// </summary>
        private Exception _exception;

        private const int READ_BUFFER_SIZE = 2048;
        /// <summary>
        /// Filled by the receive thread and drained by Read, both under _lock.
        /// </summary>
        private readonly CircularBuffer<byte> _rxBuffer = new CircularBuffer<byte>(READ_BUFFER_SIZE);
        
        /// <summary>
        /// Serializes segment sending, which also advances _txSegNumber, with segment processing
        /// and buffer reads.
        /// </summary>
        private readonly Lock _lock = new();
        private static readonly Logger _logger = LogManager.GetLogger("PdpStream");
        
        /// <summary>
        /// Only stores the connection string. No socket exists until Accept or Open, and both
        /// timers start disarmed.
        /// </summary>
        public PdpStream(string connectionString)
        {
            _connectionString = connectionString;
            
            _protocolState = ProtocolState.CLOSED;
            
            _remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            _openCloseResetEvent = new ManualResetEvent(false);
            _synRetransmissionTimer = new System.Threading.Timer(OnSynRetransmissionTimeout);
            _pingRetransmissionTimer = new System.Threading.Timer(OnPingRetransmissionTimeout);
        }
        
        #region Methods which implement the Stream base class.
        /// <summary>
        /// The remote endpoint is cleared so that the first SYN's source becomes the peer. The call
        /// then blocks until a handshake completes or the connection closes.
        /// </summary>
        public override void Accept()
        {
            _logger.Debug("Accept()");
            try
            {
                var ipAddress = _connectionString.GetIPAddress("Host", null);
                var port = _connectionString.GetInt32("Port", 0);
                var localEndPoint = new IPEndPoint(ipAddress, port);
            
                _udpClient = new UdpClient(localEndPoint);

                _remoteEndPoint = null;

                _protocolState = ProtocolState.LISTEN;
                _logger.Debug("State = {state}", _protocolState);

                _exception = null;
                // The event is reset before the receive thread starts, so a Set from a fast
                // handshake cannot be wiped out afterwards.
                _openCloseResetEvent.Reset();

                _acceptReceiveThread = new Thread(Receive) {IsBackground = true};
                _acceptReceiveThread.Start();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Accept error");
                // Setup failures such as a bad address or a failed bind leave the state CLOSED and
                // rethrow before any waiting.
                _protocolState = ProtocolState.CLOSED;
                _logger.Debug("State = {state}", _protocolState);
                _udpClient?.Close();
                throw;
            }

            // Only the SYN_SENT paths set _exception. A close while listening therefore returns
            // from Accept without throwing, and IsOpen then reports false.
            _openCloseResetEvent.WaitOne();

            if (_exception != null)
            {
                throw _exception;
            }
        }

        /// <summary>
        /// The client is created unbound, so the first Send binds it to an ephemeral local port,
        /// and Receive later listens on that port.
        /// </summary>
        public override void Open()
        {
            _logger.Debug("Open()");
            try
            {
                var ipAddress = _connectionString.GetIPAddress("Host", null);
                var port = _connectionString.GetInt32("Port", 0);
                
                _udpClient = new UdpClient();

                _remoteEndPoint = new IPEndPoint(ipAddress, port);
                _logger.Debug("Remote end point = {remoteEndPoint}", _remoteEndPoint);

                _synRetransmissionCount = 0;
                SendSegment(SegmentType.SYN, _remoteEndPoint);
                // The timer is one-shot. OnSynRetransmissionTimeout re-arms it for each resend.
                _synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);

                _protocolState = ProtocolState.SYN_SENT;
                _logger.Debug("State = {state}", _protocolState);

                _exception = null;
                _openCloseResetEvent.Reset();

                _receiveThread = new Thread(Receive) {IsBackground = true};
                _receiveThread.Start();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Open error");
                _synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _protocolState = ProtocolState.CLOSED;
                _logger.Debug("State = {state}", _protocolState);
                _udpClient?.Close();
                throw;
            }

            // Wakes on an ACK from the remote (OPEN), a RST (refused), an exhausted retry budget
            // (timed out) or a receive error. Each of the last three sets _exception first, so
            // Open throws.
            _openCloseResetEvent.WaitOne();

            if (_exception != null)
            {
                throw _exception;
            }
        }

        public override bool IsOpen()
        {
            return _protocolState == ProtocolState.OPEN;
        }

        /// <summary>
        /// A RST is sent only when a peer is known, that is during the handshake or while open. A
        /// listening stream just closes.
        /// </summary>
        public override void Close()
        {
            _logger.Debug("Close()");
            
            if (_protocolState is ProtocolState.SYN_SENT or ProtocolState.OPEN)
            {
                SendSegment(SegmentType.RST, _remoteEndPoint);
            }
            
            CloseConnection();
        }

        /// <summary>
        /// The CLOSED guard makes repeated calls from the user, the timers or the receive thread
        /// harmless. Closing the socket makes the blocked Receive call fail, which ends the receive
        /// thread.
        /// </summary>
        private void CloseConnection()
        {
            _logger.Debug("CloseConnection()");
            
            if (_protocolState != ProtocolState.CLOSED)
            {
                _synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _pingRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                
                _protocolState = ProtocolState.CLOSED;
                _logger.Debug("State = {state}", _protocolState);
            
                try
                {
                    _udpClient.Close();
                }
                catch (Exception e)
                {
                    _logger.Error(e, "CloseConnection error");
                }
            
                _openCloseResetEvent.Set();
                OnClosed(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does not block. It returns what is buffered up to count: with 300 bytes buffered and
        /// count 1024 it copies 300 and returns 300. It returns 0 when nothing is buffered or the
        /// stream is not open.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
            {
                using (_lock.EnterScope())
                {
                    var len = Math.Min(count, _rxBuffer.Count);
                    _rxBuffer.Read(buffer, offset, len);
                    return len;
                }
            }

            return 0;
        }

        /// <summary>
        /// Each call becomes one DATA datagram carrying the whole range. Writes on a stream that is
        /// not open are dropped without error.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
            {
                SendSegment(SegmentType.DATA, _remoteEndPoint, buffer, offset, count);
            }
        }
        #endregion
        
        #region Methods which implement the (Upd) communication with the remote host.
        /// <summary>
        /// Control segments carry only the 4-byte header.
        /// </summary>
        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint)
        {
            SendSegment(segmentType, endPoint, null, 0, 0);
        }
        
        /// <summary>
        /// Send failures are logged, not thrown, and the segment number still advances, so callers
        /// never see a failed send.
        /// </summary>
        private void SendSegment(SegmentType segmentType, IPEndPoint endPoint, byte[] buffer, int offset, int count)
        {
            using (_lock.EnterScope())
            {
                if (segmentType is SegmentType.SYN or SegmentType.ACK or SegmentType.RST)
                {
                    _logger.Trace("Sent {segmentType} ({segNumber}), State = {state}", segmentType, _txSegNumber, _protocolState);
                }
                
                var packet = new byte [4 + count];
                packet[0] = PROTOCOL_VERSION;
                packet[1] = (byte)segmentType;
                // Big-endian: segment number 0x1234 is written as bytes 0x12, 0x34.
                packet[2] = (byte)(_txSegNumber >> 8);
                packet[3] = (byte)(_txSegNumber & 0xFF);

                if (count > 0)
                {
                    Array.Copy(buffer, offset, packet, 4, count);
                }

                try
                {
                    _udpClient.Send(packet, 4 + count, endPoint);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "SendSegment error");
                }
                
                // Wraps 65535 back to 0, which NextSegNumber's modular comparison on the receiving
                // side treats as the next number.
                if (_txSegNumber == UInt16.MaxValue)
                {
                    _txSegNumber = 0;
                }
                else
                {
                    _txSegNumber++;
                }
            }
        }
        
        /// <summary>
        /// Each Accept or Open starts one such loop. endPoint is overwritten with the sender of
        /// every datagram, and the loop ends only when the socket fails.
        /// </summary>
        private void Receive()
        {
            _logger.Debug("Receive()");
            
            var endPoint = new IPEndPoint(IPAddress.None, 0); 
            
            while (true)
            {
                byte[] buffer;
                
                try
                {
                    buffer = _udpClient.Receive(ref endPoint);
                }
                catch (ObjectDisposedException e) 
                {
                    _logger.Error(e, "Receive error: connection disposed");
                    break;
                }
                catch (ArgumentException e)
                {
                    _logger.Error(e, "Receive error: invalid argument");
                    break;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Receive error");
                    // Any other socket error ends the connection and wakes a blocked Accept or
                    // Open; a blocked Open rethrows it.
                    if (_protocolState == ProtocolState.SYN_SENT)
                    {
                        _exception = e;
                    }
                    CloseConnection();
                    break;
                }
                
                var isData = false;

                using (_lock.EnterScope())
                {
                    // Processing runs under the lock, but DataReceived is raised after it is
                    // released, so handlers do not run while it is held.
                    isData = ProcessSegment(buffer, endPoint);
                }

                if (isData)
                {
                    OnDataReceived(EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
        /// The caller holds _lock. It returns true only when DATA payload was appended to
        /// _rxBuffer, and dispatches first on the protocol state, then on the segment type.
        /// </summary>
        private bool ProcessSegment(byte[] buffer, IPEndPoint endPoint)
        {
            if (buffer.Length >= 4)
            {
                // Protocol version check
                var protocolVersion = buffer[0];
                if (protocolVersion != PROTOCOL_VERSION)
                {
                    _logger.Warn("Unknown protocol version ({protocolVersion}) received", protocolVersion);
                    return false;
                }

                // Segment type check
                SegmentType segType;
                
                try
                {
                    segType = (SegmentType)buffer[1];
                }
                catch (InvalidCastException)
                {
                    _logger.Error("Unknown seg type ({segType}) received", buffer[1]);
                    return false;
                }
                
                // Protocol state, segment type case
                var segNumber = (ushort)((buffer[2] << 8) + buffer[3]);
                
                _logger.Trace("Received {segType} ({segNumber}), State = {state}", segType, segNumber, _protocolState);

                switch (_protocolState)
                {
                    case ProtocolState.LISTEN:
                        switch (segType)
                        {
                            // The sender becomes the peer and the incoming number seeds the
                            // receive sequence. The ACK completes the handshake and the ping
                            // watchdog starts.
                            case SegmentType.SYN:
                                _remoteEndPoint = endPoint;
                                _logger.Debug("Remote end point = {remoteEndPoint}", _remoteEndPoint);
                                _rxSegNumber = segNumber;
                                SendSegment(SegmentType.ACK, endPoint);

                                _protocolState = ProtocolState.OPEN;
                                _logger.Debug("State = {state}", _protocolState);
                                _openCloseResetEvent.Set();
                                _pingRetransmissionCount = 0;
                                _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                break;
                            
                            // Not answering RST with RST, here and in CLOSED, keeps two ends from
                            // bouncing resets back and forth.
                            case SegmentType.RST:
                                // Ignore the reset segment, just keep listening ...
                                break;
                            
                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;
                    
                    case ProtocolState.SYN_SENT:
                        switch (segType)
                        {
                            // An ACK from the host that Open targeted completes the handshake and
                            // stops the SYN retries.
                            case SegmentType.ACK:
                                // Accept data when the ack from the remote fits
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    _synRetransmissionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    
                                    _rxSegNumber = segNumber;
                                    
                                    _protocolState = ProtocolState.OPEN;
                                    _logger.Debug("State = {state}", _protocolState);
                                    _openCloseResetEvent.Set();
                                    _pingRetransmissionCount = 0;
                                    _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;

                            case SegmentType.RST:
                                // Open wakes and throws this exception.
                                _exception = new ConnectionException("Connection refused.");
                                _logger.Debug("Connection refused");
                                CloseConnection();
                                break;
                            
                            default:
                                SendSegment(SegmentType.RST, endPoint);
                                break;
                        }
                        break;
                    
                    case ProtocolState.OPEN:
                        switch (segType)
                        {
                            case SegmentType.RST:
                                // Close the connection if rst segment is received
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    _logger.Debug("Connection closed by remote host");
                                    CloseConnection();
                                }
                                break;
                     
                            // A repeated SYN from the peer means it has not yet seen our ACK, so
                            // the ACK is sent again.
                            case SegmentType.SYN:
                                // Acknowledge the SYN (SYN-ACK)
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    SendSegment(SegmentType.ACK, endPoint);
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            
                            // An ACK only answers a ping, so it just restarts the watchdog.
                            case SegmentType.ACK:
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    _logger.Trace("Ack received");
                                    _pingRetransmissionCount = 0;
                                    _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                }
                                else
                                {
                                    SendSegment(SegmentType.RST, endPoint);
                                }
                                break;
                            
                            case SegmentType.DATA:
                                // Accept data when the connection is open
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    // Stale or duplicate numbers are dropped silently. A newer
                                    // DATA with no payload still restarts the watchdog but returns
                                    // false.
                                    if (NextSegNumber(segNumber))
                                    {
                                        // Speaker sends data very often. No need to use acknowledge the segment.
                                        _pingRetransmissionCount = 0;
                                        _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                                    
                                        // Only forward data if there is data
                                        if (buffer.Length > 4)
                                        {
                                            _rxBuffer.Write(buffer, 4, buffer.Length - 4);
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
                                // Accept ping when the connection is open
                                if (endPoint.Equals(_remoteEndPoint))
                                {
                                    // Only a newer PING is acknowledged. A replayed one gets no
                                    // ACK.
                                    if (NextSegNumber(segNumber))
                                    {
                                        _logger.Trace("Ping received");
                                        // Acknowledge the ping if incoming ping number fits
                                        SendSegment(SegmentType.ACK, endPoint);
                                        _pingRetransmissionCount = 0;
                                        _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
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
                    
                    case ProtocolState.CLOSED:
                        // Any segment other than RST is answered with a RST.
                        if (segType != SegmentType.RST)
                        {
                            SendSegment(SegmentType.RST, endPoint);
                        }
                        break;
                }
            }
            else
            {
                // Datagrams shorter than the header are dropped.
                _logger.Warn("Too short packet received, length = {length}", buffer.Length);
            }
            
            return false;
        }

        /// <summary>
        /// Treats a number as newer when it is 1 to 32767 ahead of _rxSegNumber modulo 65536.
        /// Example: rx 100, seg 101 is accepted silently; seg 100 is a duplicate. Rx 65535, seg 0
        /// is accepted silently. Rx 65530, seg 3 is accepted with a missing-packet warning, because
        /// the gap is 9 rather than 1.
        /// </summary>
        private bool NextSegNumber(ushort segNumber)
        {
            // 16 bit sequence number unsigned overflow happens in every 12 min. if sample rate is 90 packets per seconds.
            //
            // sequence number range
            // |<-------------------------------------------->|
            // |<-- dup/out-of-order packets -->|<-incoming->|<-- ->|
            // -----------------------------------------------------------------------------------------------------
            // 0                    |rxSegNumber                   |                              |         65535
            //                      |segNumber
            //
            
            if (((segNumber > _rxSegNumber) && ((segNumber - _rxSegNumber) <= 32767)) ||
                ((_rxSegNumber > segNumber) && ((_rxSegNumber - segNumber) > 32767)))
            {
                if ((((_rxSegNumber > segNumber) && ((_rxSegNumber != UInt16.MaxValue) || (segNumber != 0))) ||
                     ((segNumber > _rxSegNumber) && ((segNumber - _rxSegNumber) != 1))))
                {
                    _logger.Warn("Missing packet(s), rxSegNumber = {rxSegNumber}, segNumber = {segNumber}", _rxSegNumber, segNumber);
                }
                
                _rxSegNumber = segNumber;
                
                return true;
            }

            _logger.Warn("Duplicate or out-of-order packet, rxSegNumber = {rxSegNumber}, segNumber = {segNumber}", _rxSegNumber, segNumber);
            
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and does nothing once the state has left SYN_SENT. Example:
        /// the first firing resends with the count at 1, and the tenth firing finds the count at 9
        /// and times out.
        /// </summary>
        private void OnSynRetransmissionTimeout(object state)
        {
            // Retransmit SYN segments until reply was received
            if (_protocolState == ProtocolState.SYN_SENT)
            {
                if (_synRetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    _synRetransmissionCount++;
                    SendSegment(SegmentType.SYN, _remoteEndPoint);
                    _synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                }
                else
                {
                    _exception = new ConnectionException("Connection timed out.");
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// On exhaustion it calls Close rather than CloseConnection, so the peer also receives a
        /// RST.
        /// </summary>
        private void OnPingRetransmissionTimeout(object state)
        {
            // Retransmit pings until acknowledge was received
            if (_protocolState == ProtocolState.OPEN)
            {
                if (_pingRetransmissionCount < MAX_RETRANSMISSION_COUNT)
                {
                    _pingRetransmissionCount++;
                    SendSegment(SegmentType.PING, _remoteEndPoint);
                    _logger.Trace("Ping {pingCount} sent", _pingRetransmissionCount);
                    _pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, Timeout.Infinite);
                }
                else
                {
                    _logger.Warn("Ping timeout, connection closing");
                    Close();
                }
            }
        }
        #endregion
    }
}
