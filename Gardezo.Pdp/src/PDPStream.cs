/*
 * Runs a small connection protocol over UDP behind a Stream: each datagram carries a four-byte
 * header (version, segment type, big-endian 16-bit sequence number) and an optional payload. Open
 * sends SYN and waits for an ACK, resending on a timer, while Accept binds a local port and waits
 * for the first SYN; after that, the sender is the only peer that is accepted. A background thread
 * runs Receive, which hands each datagram to ProcessSegment under m_lock, queues DATA payloads in
 * a ring buffer for Read and raises OnDataReceived. A ping timer, restarted by valid traffic from
 * the peer, sends PING when the line goes quiet and closes the stream after repeated silence.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;

namespace Gardezo.Pdp {
	public class PDPStream : Stream {
		/// <summary>
		/// Written as byte 0 of every segment; incoming segments with any other value are logged
		/// and dropped.
		/// </summary>
		const byte	PROTOCOL_VERSION            = 1;
		/// <summary>
		/// Used by both the SYN and PING timers: each timeout comes 500 ms after arming, and after
		/// 9 unanswered resends the next timeout ends the attempt, so a SYN gives up about 10 × 500
		/// = 5000 ms after the first one was sent.
		/// </summary>
		const int	RETRANSMISSION_TIMEOUT_ms   = 500;
		const int	MAX_RETRANSMISSION_COUNT    = 9;

		/// <summary>
		/// Only OPEN lets Read and Write move data; CLOSED is both the starting state and the state
		/// CloseConnection leaves behind.
		/// </summary>
		enum ProtocolState {
			LISTEN		= 0,
			SYN_SENT	= 1,
			OPEN		= 2,
			CLOSED		= 3,
		};

		/// <summary>
		/// Stored in byte 1 of the segment header.
		/// </summary>
		enum SegmentType : byte {
			SYN		= 1,
			ACK		= 2,
			RST		= 3,
			DATA	= 4,
			PING	= 5,
		};

		ConnectionParameters	m_connectionParameters;
		ProtocolState			m_protocolState;

		/// <summary>
		/// Sequence number stamped on the next outgoing segment; it advances after every send of
		/// any type and wraps from 65535 to 0.
		/// </summary>
		ushort				m_txSegNumber;
		/// <summary>
		/// Last sequence number accepted from the peer, seeded from its SYN or ACK on connect and
		/// moved forward by NextSegNumber for DATA and PING.
		/// </summary>
		ushort				m_rxSegNumber;

		UdpClient			m_udpClient;
		IPEndPoint			m_remoteEndPoint;

		/// <summary>
		/// Set when a connection opens or closes so a blocked Open or Accept caller returns; reset
		/// before each attempt starts.
		/// </summary>
		ManualResetEvent	m_openCloseResetEvent;

		Timer				m_synRetransmissionTimer;
		int					m_synRetransmissionCount;

		Timer				m_pingRetransmissionTimer;
		int					m_pingRetransmissionCount;

		Thread				m_ReceiveThread;
		Thread				m_AcceptReceiveThread;

		/// <summary>
		/// Error recorded by the receive thread or the SYN timer and rethrown by Open or Accept on
		/// the caller's thread once the event is set.
		/// </summary>
		Exception				m_exception;

		RingBuffer<byte>
							m_receiveBuffer	= new RingBuffer<byte>();

		/// <summary>
		/// Guards the sequence counters, socket sends and the ring buffer; ProcessSegment holds it
		/// while calling SendSegment, which re-enters it on the same thread.
		/// </summary>
		readonly object		m_lock			= new object();

		public PDPStream(ConnectionParameters connectionParameters) {
			Tag = "PDP";

			m_connectionParameters	= connectionParameters;
			m_protocolState			= ProtocolState.CLOSED;

			m_remoteEndPoint		= new IPEndPoint(IPAddress.None, 0);

			m_openCloseResetEvent	= new ManualResetEvent(false);

			m_synRetransmissionTimer = new Timer(OnSynRetransmissionTimeout);
			m_pingRetransmissionTimer = new Timer(OnPingRetransmissionTimeout);
		}

		/// <summary>
		/// Binds the socket to the configured Host and Port, starts the receive thread in LISTEN
		/// and blocks until a SYN arrives or the connection closes; setup failures close the socket
		/// and rethrow.
		/// </summary>
		public override void Accept() {
			Log("Accept()");

			try {
				IPAddress	ipAddress	= m_connectionParameters.GetIPAddress("Host");
				int			port		= m_connectionParameters.GetInt32("Port");
				m_udpClient				= new UdpClient(new IPEndPoint(ipAddress, port));

				// Stays null until ProcessSegment records the sender of the first SYN.
				m_remoteEndPoint	= null;

				m_protocolState		= ProtocolState.LISTEN;
				Log("State = {0}", m_protocolState);

				m_exception				= null;
				m_openCloseResetEvent.Reset();
				m_AcceptReceiveThread	= new Thread(Receive) { IsBackground = true };
				m_AcceptReceiveThread.Start();
			} catch (Exception ex) {
				Log("[PDPStream] Accept Exception: {0}", ex.ToString());

				m_protocolState		= ProtocolState.CLOSED;
				Log("State = {0}", m_protocolState);

				if (m_udpClient != null) {
					m_udpClient.Close();
				}
				throw;
			}

			m_openCloseResetEvent.WaitOne();

			if (m_exception != null) {
				throw m_exception;
			}
		}
		
		/// <summary>
		/// Sends the first SYN to Host:Port from an unbound socket and blocks until an ACK from
		/// that end point opens the stream, or until an RST, a receive error or exhausted retries
		/// store an exception that is thrown here.
		/// </summary>
		public override void Open() {
			Log("Open()");

			try {
				IPAddress	ipAddress	= m_connectionParameters.GetIPAddress("Host");
				int			port		= m_connectionParameters.GetInt32("Port");
				m_udpClient				= new UdpClient();
				m_remoteEndPoint		= new IPEndPoint(ipAddress, port);
				Log("Remote end point = {0}", m_remoteEndPoint.ToString());

				m_synRetransmissionCount = 0;
				SendSegment(SegmentType.SYN, m_remoteEndPoint);
				m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);

				m_protocolState		= ProtocolState.SYN_SENT;
				Log("State = {0}", m_protocolState);

				m_exception				= null;
				m_openCloseResetEvent.Reset();
				m_ReceiveThread			= new Thread(Receive) { IsBackground = true };
				m_ReceiveThread.Start();
			} catch (Exception ex) {
				Log("Open Exception: {0}", ex.ToString());

				m_synRetransmissionTimer.Change(-1, -1);
				m_protocolState		= ProtocolState.CLOSED;
				Log("State = {0}", m_protocolState);

				if (m_udpClient != null) {
					m_udpClient.Close();
				}
				throw;
			}

			m_openCloseResetEvent.WaitOne();

			if (m_exception != null) {
				throw m_exception;
			}
		}

		public override bool IsOpen() {
			return (m_protocolState == ProtocolState.OPEN);
		}

		/// <summary>
		/// The RST tells the peer to drop its side; it is skipped in LISTEN, where there is no peer
		/// yet, and once CLOSED.
		/// </summary>
		public override void Close() {
			Log("Close()");

			if (m_protocolState == ProtocolState.SYN_SENT || m_protocolState == ProtocolState.OPEN) {
				SendSegment(SegmentType.RST, m_remoteEndPoint);
			}

			CloseConnection();
		}

		/// <summary>
		/// The state check makes this run once per connection, whether reached from Close, a peer
		/// RST, a receive error or the SYN timeout; closing the socket makes the pending Receive
		/// throw so the receive loop exits.
		/// </summary>
		void CloseConnection() {
			Log("CloseConnection()");

			if (m_protocolState != ProtocolState.CLOSED) {
				m_synRetransmissionTimer.Change(-1, -1);
				m_pingRetransmissionTimer.Change(-1, -1);
				m_protocolState = ProtocolState.CLOSED;
				Log("State = {0}", m_protocolState);

				try {
					m_udpClient.Close();
				} catch (Exception ex) {
					Log("[PDPStream] CloseConnection Exception: {0}", ex.ToString());
				}

				m_openCloseResetEvent.Set();
				OnClosed(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Copies out bytes already queued by ProcessSegment; returns 0 when the stream is not
		/// OPEN.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) {
			int bytesRead;

			if (IsOpen()) {
				lock (m_lock) {
					bytesRead = m_receiveBuffer.ReadTo(buffer, offset, count);
				}
			} else {
				return 0;
			}

			return bytesRead;
		}

		/// <summary>
		/// Each call becomes one DATA datagram with no acknowledgement or resend; calls made while
		/// not OPEN are dropped without error.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count) {
			if (IsOpen()) {
				SendSegment(SegmentType.DATA, m_remoteEndPoint, buffer, offset, count);
			}
		}

		void SendSegment(SegmentType segmentType, IPEndPoint endPoint) {
			SendSegment(segmentType, endPoint, null, 0, 0);
		}

		void SendSegment(SegmentType segmentType, IPEndPoint endPoint, byte[] buffer, int offset, int count) {
			lock (m_lock) {
				if (segmentType == SegmentType.SYN || segmentType == SegmentType.ACK || segmentType == SegmentType.RST) {
					Log("Sent {0} ({1}), State = {2}", segmentType, m_txSegNumber, m_protocolState);
				}

				// Example: a DATA segment numbered 258 with 3 payload bytes is 7 bytes long: 1, 4,
				// 1, 2, then the payload.
				byte[] segment = new byte[4 + count];

				segment[0] = PROTOCOL_VERSION;
				segment[1] = (byte) segmentType;
				segment[2] = (byte) (m_txSegNumber >> 8);
				segment[3] = (byte) (m_txSegNumber);

				if (count > 0) {
					Array.Copy(buffer, offset, segment, 4, count);
				}

				// Send failures are only logged, and the sequence number still advances below, so
				// the peer sees a gap.
				try {
					m_udpClient.Send(segment, 4 + count, endPoint);
				} catch (Exception ex) {
					Log("SendSegment Exception: {0}", ex.ToString());
				}

				if (m_txSegNumber == ushort.MaxValue) {
					m_txSegNumber = 0;
				} else {
					++m_txSegNumber;
				}
			}
		}

		/// <summary>
		/// A disposed socket or an argument error ends the loop quietly; any other receive error
		/// closes the connection and, during SYN_SENT, is handed to Open through m_exception.
		/// </summary>
		void Receive() {
			Log("Receive()");
			IPEndPoint	endPoint		= new IPEndPoint(IPAddress.None, 0);
			
			while (true) {
				byte[]	buffer;

				try {
					buffer = m_udpClient.Receive(ref endPoint);
				} catch (ObjectDisposedException ex) {
					Log("Receive - Object Disposed Exception: {0}", ex);
					break;
				} catch (ArgumentException ex) {
					Log("Receive - Argument Exception: {0}", ex);
					break;
				} catch (Exception ex) {
					Log("Receive - Exception: {0}", ex);
					if (m_protocolState == ProtocolState.SYN_SENT) {
						m_exception = ex;
					}
					CloseConnection();
					break;
				}

				bool dataReceived = false;
				lock (m_lock) {
					dataReceived = ProcessSegment(buffer, endPoint);
				}
				// Raised after m_lock is released, so handler code does not hold up senders and
				// timers waiting on the lock.
				if (dataReceived) {
					OnDataReceived(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Returns true only when a DATA segment from the peer added payload bytes to the receive
		/// buffer; segments shorter than 4 bytes or with a foreign version are dropped.
		/// </summary>
		bool ProcessSegment(byte[] buffer, IPEndPoint endPoint) {
			if (buffer.Length >= 4) {
				if (buffer[0] != PROTOCOL_VERSION) {
					Log("Unknown protocol version ({0}) received", buffer[0]);
					return false;
				}

				SegmentType	segType;
				try {
					segType	= (SegmentType) (buffer[1]);
				} catch (InvalidCastException) {
					Log("Unknown seg type ({0}) received", buffer[1]);
					return false;
				}

				ushort segNumber = (ushort) ((buffer[2] << 8) | buffer[3]);
				Log("Received {0} ({1}), State = {2}", segType, segNumber, m_protocolState);

				switch (m_protocolState) {
					case ProtocolState.LISTEN:
						switch (segType) {
							// An RST in LISTEN is ignored rather than answered, so the two ends do
							// not bounce RSTs back and forth.
							case SegmentType.RST: {
								break;
							}

							// The first SYN from any sender opens the connection and fixes that
							// sender as the peer; its sequence number seeds m_rxSegNumber.
							case SegmentType.SYN: {
								m_remoteEndPoint = endPoint;
								Log("Remote end point = {0}", m_remoteEndPoint.ToString());

								m_rxSegNumber = segNumber;
								SendSegment(SegmentType.ACK, endPoint);

								m_protocolState = ProtocolState.OPEN;
								Log("State = {0}", m_protocolState);
								m_openCloseResetEvent.Set();

								m_pingRetransmissionCount = 0;
								m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
								break;
							}
							default: {
								SendSegment(SegmentType.RST, endPoint);
								break;
							}
						}
						break;

					case ProtocolState.SYN_SENT: {
						switch (segType) {
							case SegmentType.RST:
								m_exception = new ConnectionException("Connection refused.");

								Log("Connection refused");
								CloseConnection();
								break;

							// The ACK only counts if it comes from the end point the SYN was sent
							// to; any other sender gets an RST.
							case SegmentType.ACK:
								if (endPoint.Equals(m_remoteEndPoint)) {
									m_synRetransmissionTimer.Change(-1, -1);
									m_rxSegNumber = segNumber;

									m_protocolState = ProtocolState.OPEN;
									Log("State = {0}", m_protocolState);
									m_openCloseResetEvent.Set();

									m_pingRetransmissionCount = 0;
									m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
								} else {
									SendSegment(SegmentType.RST, endPoint);
								}
								break;

							default:
								SendSegment(SegmentType.RST, endPoint);
								break;
						}

						break;
					}

					case ProtocolState.OPEN: {
						switch (segType) {
							case SegmentType.RST:
								if (endPoint.Equals(m_remoteEndPoint)) {
									Log("Connection closed by remote host");
									CloseConnection();
								}
								break;

							// A repeated SYN from the peer is treated as a resend and answered
							// with another ACK.
							case SegmentType.SYN:
								if (endPoint.Equals(m_remoteEndPoint)) {
									SendSegment(SegmentType.ACK, endPoint);
								} else {
									SendSegment(SegmentType.RST, endPoint);
								}
								break;

							// An ACK here answers one of this side's PINGs and only restarts the
							// idle timer.
							case SegmentType.ACK:
								if (endPoint.Equals(m_remoteEndPoint)) {
									Log("Ack received");

									m_pingRetransmissionCount = 0;
									m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
								} else {
									SendSegment(SegmentType.RST, endPoint);
								}
								break;

							case SegmentType.DATA:
								if (endPoint.Equals(m_remoteEndPoint)) {
									// Duplicate and stale segments are dropped without restarting
									// the ping timer.
									if (NextSegNumber(segNumber)) {
										m_pingRetransmissionCount = 0;
										m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);

										if (buffer.Length > 4) {
											m_receiveBuffer.WriteFrom(buffer, 4, buffer.Length - 4);
											return true;
										}
									}
								} else {
									SendSegment(SegmentType.RST, endPoint);
								}
								break;

							case SegmentType.PING:
								if (endPoint.Equals(m_remoteEndPoint)) {
									if (NextSegNumber(segNumber)) {
										Log("Ping received");
										SendSegment(SegmentType.ACK, endPoint);

										m_pingRetransmissionCount = 0;
										m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
									}
								} else {
									SendSegment(SegmentType.RST, endPoint);
								}
								break;

							default:
								SendSegment(SegmentType.RST, endPoint);
								break;
						}
						break;
					}

					case ProtocolState.CLOSED: {
						if (segType != SegmentType.RST) {
							SendSegment(SegmentType.RST, endPoint);
						}
						break;
					}
				}
			} else {
				Log("Too short packet received, length = {0}", buffer.Length);
			}

			return false;
		}

		/// <summary>
		/// Accepts and records segNumber if it is ahead of m_rxSegNumber by up to about half the
		/// 16-bit range, modulo 65536; any other step than +1 is logged as loss. Example: rx 10,
		/// seg 11 is accepted silently; rx 10, seg 13 is accepted with a loss log; rx 65535, seg 0
		/// is accepted across the wrap; rx 10, seg 10 or 9 is rejected.
		/// </summary>
		bool NextSegNumber(ushort segNumber) {
			if ((segNumber > m_rxSegNumber && segNumber - m_rxSegNumber <= short.MaxValue) || (m_rxSegNumber > segNumber && m_rxSegNumber - segNumber > short.MaxValue)) {
				if ((m_rxSegNumber > segNumber && (m_rxSegNumber != ushort.MaxValue || segNumber != 0)) || (segNumber - m_rxSegNumber != 1)) {
					Log("Missing packet(s), m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);
				}

				m_rxSegNumber = segNumber;
				return true;
			} else {
				Log("Duplicate or out-of-order packet, m_rxSegNumber = {0}, segNumber = {1}", m_rxSegNumber, segNumber);
			}
			return false;
		}

		/// <summary>
		/// Runs on a timer thread and does nothing once the state has left SYN_SENT; otherwise it
		/// resends SYN until 9 resends have gone out, then stores a timeout error and closes, which
		/// releases Open to throw it.
		/// </summary>
		void OnSynRetransmissionTimeout(object state) {
			if (m_protocolState == ProtocolState.SYN_SENT) {
				if (m_synRetransmissionCount < MAX_RETRANSMISSION_COUNT) {
					++m_synRetransmissionCount;

					SendSegment(SegmentType.SYN, m_remoteEndPoint);
					m_synRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
				} else {
					m_exception = new ConnectionException("Connection timed out.");
					CloseConnection();
				}
			}
		}

		/// <summary>
		/// Each timeout without valid peer traffic sends a PING; after the 9th unanswered one, the
		/// next timeout calls Close, which also sends an RST.
		/// </summary>
		void OnPingRetransmissionTimeout(object state) {
			if (m_protocolState == ProtocolState.OPEN) {
				if (m_pingRetransmissionCount < MAX_RETRANSMISSION_COUNT) {
					++m_pingRetransmissionCount;

					SendSegment(SegmentType.PING, m_remoteEndPoint);
					Log("Ping {0} sent", m_pingRetransmissionCount);
					m_pingRetransmissionTimer.Change(RETRANSMISSION_TIMEOUT_ms, -1);
				} else {
					Log("Ping timeout, connection closing");
					Close();
				}
			}
		}
	}
}
