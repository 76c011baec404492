/*
 * Keeps a PDP stream open to an event server at a given address and port (9998 unless another is
 * given), gathers the bytes it sends and raises each complete message as an event. ConnectToServer
 * opens the stream and starts a background thread. The stream's DataReceived handler only sets an
 * AutoResetEvent, and the thread reads until a read returns nothing, then decodes the gathered
 * bytes as one message. CloseConnection stops that thread through m_stop and the same event, and
 * closes the stream. ClientStatus follows these calls and the stream's Closed event.
 */
using Gardezo.Platform;
using Gardezo.Pdp;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Gardezo.BpimCore.Transceiver
{
    public class IqaEventClient
    {
        public event EventHandler<Platform.EventArgs<IqaEventArgs>> OnEventDataReceived;

        /// <summary>
        /// A new client reports CLOSED, the first member and so the default, which lets
        /// IqaTransceiver.Start treat a fresh client as ready to connect.
        /// </summary>
        public enum ProtoManClientState
        {
            CLOSED,
            WAITING,
            RESTARTING,
            CONNECTED
        }

        private IPAddress m_ipAddress;
        private uint m_port;
        private Platform.Protoman.Stream m_clientStream;
        private const uint m_defaultPort = 9998;
        /// <summary>
        /// Running total since the last CloseConnection; ConnectToServer does not reset it.
        /// </summary>
        private int m_clientBytesReceived;
        private ProtoManClientState m_clientStatus;

        /// <summary>
        /// Read by the main thread at the top of each loop pass; it is always set before the event
        /// is signalled so the woken thread sees it.
        /// </summary>
        private bool m_stop;
        private Thread m_mainThread;
        /// <summary>
        /// Each Set releases one WaitOne. It is set by incoming data, by the thread itself when
        /// more may be waiting, and by close or restart.
        /// </summary>
        private readonly AutoResetEvent m_mainResetEvent;
        /// <summary>
        /// Write offset into m_receiveBuffer, equal to the number of bytes gathered for the current
        /// message.
        /// </summary>
        private int m_rxPos;
        private readonly LevelledLogger m_logger;

        private readonly byte[] m_sendBuffer = new byte[1024];
        /// <summary>
        /// Its 1024-byte length bounds one message: the byte after the data must still be zero for
        /// the message to count as complete.
        /// </summary>
        private readonly byte[] m_receiveBuffer = new byte[1024];
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ipAddress">IP address of PIM to event.</param>
        /// <param name="logger"></param>
        public IqaEventClient(string ipAddress, LevelledLogger logger = null) : this(ipAddress, m_defaultPort, logger)
        {
        }
        
        public IqaEventClient(string ipAddress, uint ipPort, LevelledLogger logger = null)
        {
            // Enabled is forced on for whichever logger ends up in use, including one passed in.
            m_logger = logger ?? new LevelledLogger();
            m_logger.Enabled = true;

            // IPAddress.Parse throws FormatException on text that is not an address, so a bad
            // address fails construction here.
            m_ipAddress = IPAddress.Parse(ipAddress);
            m_port = ipPort;
            m_logger.LogInfo($"[IQAEventClient] ProtoManEventClient Created. IP - {m_ipAddress}, Port - {m_port}");
            m_mainResetEvent = new AutoResetEvent(false);
        }

        public IPAddress IpAddress
        {
            get => m_ipAddress;
            set => m_ipAddress = value;
        }

        public uint IpPort
        {
            get => m_port;
            set => m_port = value;
        }

        public ProtoManClientState ClientStatus { get => m_clientStatus; }

        public int ClientBytesReceived { get => m_clientBytesReceived; }

        /// <summary>
        /// Connect to the IQA Event Server. 
        /// </summary>
        public void ConnectToServer()
        {
            try
            {
                // On reconnect the old thread is stopped and joined first, so it has left its loop
                // before the stream and m_rxPos are replaced.
                if (m_mainThread != null && m_mainThread.IsAlive)
                {
                    m_stop = true;
                    m_mainResetEvent.Set();
                    m_mainThread.Join();
                }
                // Handlers are attached before Open so no data or close event from the new
                // connection is missed.
                m_clientStream = new PdpStream($"Host={m_ipAddress};Port={m_port}");
                m_clientStream.Closed += OnServerClosed;
                m_clientStream.DataReceived += OnServerDataReceived;
                m_stop = false;
                m_rxPos = 0;
                m_clientStream.Open();
                // If Open leaves the stream closed, no thread starts and ClientStatus keeps its
                // old value; exceptions are only logged, so callers learn the outcome from
                // ClientStatus.
                if (m_clientStream.IsOpen())
                {
                    m_mainThread = new Thread(MainThread)
                    {
                        Name = "IQAEventClientMainThread",
                        IsBackground = true
                    };
                    m_mainThread.Start();
                    m_logger.LogInfo("[IQAEventClient] ProtoManEventClient Started");
                    if (m_clientStream.IsOpen())
                    {
                        m_logger.LogInfo("[IQAEventClient] ProtoManEventClient connection established");
                        m_clientStatus = ProtoManClientState.CONNECTED;
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.LogError("[IQAEventClient] Error starting event client.", e);
            }
        }

        /// <summary>
        /// Check if the event server is enabled.
        /// </summary>
        /// <returns>boolean stating whether the event server is enabled</returns>
        public bool IsEventServerEnabled()
        {
            try
            {
                // Probes with a separate, short-lived connection that is closed at once; any
                // failure to connect is logged and reported as false.
                var tempClientStream = new PdpStream($"Host={m_ipAddress};Port={m_port}");
                tempClientStream.Open();
                if (tempClientStream.IsOpen())
                {
                    tempClientStream.Close();
                    return true;
                }
            }
            catch (Exception e)
            {
                m_logger.LogError("[IQAEventClient] Event client connection exception.", e);
            }

            return false;
        }

        /// <summary>
        /// Only marks the status; IqaTransceiver.Start uses CLOSED to decide to reconnect.
        /// </summary>
        private void OnServerClosed(object sender, System.EventArgs e)
        {
            m_logger.LogInfo($"[IQAEventClient] ProtoManEventClient connection CLOSED");
            m_clientStatus = ProtoManClientState.CLOSED;
        }

        /// <summary>
        /// Close the connection, fully stopping the main thread and closing the stream.
        /// </summary>
        public void CloseConnection()
        {
            // The thread is signalled but not joined here, so it may still finish its current pass
            // after this returns.
            m_logger.LogInfo("[IQAEventClient] Closing ProtoManEventClient");
            m_stop = true;
            m_mainResetEvent.Set();
            if (m_clientStream != null && m_clientStream.IsOpen())
            {
                m_clientStream.Close();
            }
            m_clientBytesReceived = 0;
            m_clientStatus = ProtoManClientState.CLOSED;
        }

        /// <summary>
        /// No reading happens on the stream's callback; all reads run on the main thread.
        /// </summary>
        private void OnServerDataReceived(object sender, System.EventArgs e)
        {
            // Signal the main loop to process the client.
            m_mainResetEvent.Set();
        }

        private void MainThread()
        {
            m_logger.LogInfo("[IQAEventClient] Entering Main thread");
            while (!m_stop)
            {
                try
                {
                    // False means bytes were read, so another pass runs at once; true means the
                    // read was empty and the thread waits for the next signal.
                    if (!ProcessClient())
                    {
                        // More work to do. Signal to release the next loop immediately.
                        m_mainResetEvent.Set();
                    }
                }
                catch (Exception e)
                {
                    m_logger.LogError("Error in IQA Event Client.", e);
                }

                m_mainResetEvent.WaitOne();
            }
            m_logger.LogInfo("[IQAEventClient] Exiting Main thread");
        }

        private bool ProcessClient()
        {
            // Reads only into the free tail of the buffer, so a message split across several reads
            // is joined in place.
            int bytesRead = m_clientStream.Read(m_receiveBuffer, m_rxPos, m_receiveBuffer.Length - m_rxPos);
            if (bytesRead > 0) 
            {
                m_clientBytesReceived += bytesRead;
                m_rxPos += bytesRead;
                // A full buffer is handed on at once because no room remains for further reads.
                if (m_rxPos == m_receiveBuffer.Length)
                {
                    ProcessPacket();
                    Array.Clear(m_receiveBuffer, 0, m_receiveBuffer.Length);
                    m_rxPos = 0;
                }

                return false;
            }

            // An empty read with bytes already gathered marks the end of a message.
            if (m_rxPos > 0) 
            {
                ProcessPacket();
                Array.Clear(m_receiveBuffer, 0, m_receiveBuffer.Length);
                m_rxPos = 0;
            }
            return true;
        }
        
        private void ProcessPacket()
        {
            // A buffer filled to all 1024 bytes fails this check, so it is logged as incomplete
            // and dropped; the caller clears it either way.
            if (m_rxPos >= m_receiveBuffer.Length || m_receiveBuffer[m_rxPos] != 0x00)
            {
                m_logger.LogWarning("[IQAEventClient] Incomplete packet received. " + Encoding.ASCII.GetString(m_receiveBuffer));
                return;
            }

            // The whole buffer is decoded and any run of trailing '#' and NUL characters removed;
            // "abc#" followed by zeros gives "abc".
            string message = Encoding.ASCII.GetString(m_receiveBuffer).TrimEnd('#', '\0');
            m_logger.LogDebug("[IQAEventClient] Packet received: " + message);
            
            // Raised on the main thread, so handlers run there and delay the next read.
            OnEventDataReceived?.Invoke(this, new Platform.EventArgs<IqaEventArgs>(new IqaEventArgs(message, m_ipAddress)));
        }

        /// <summary>
        /// Writes only while the stream is open; any exception is logged, not thrown.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            try
            {
                if(m_clientStream.IsOpen())
                    m_clientStream.Write(message, 0 , message.Length);
            }
            catch(Exception e)
            {
                m_logger.LogError("[IQAEventClient] SendMessage Exception." , e);
            }
        }
    }
}
