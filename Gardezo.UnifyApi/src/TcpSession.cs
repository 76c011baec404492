using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Encapsulates a TCP session.
    /// </summary>
    public class TcpSession
    {
        /// <summary>
        /// Initialize a new instance of the TcpSession class using the specified socket.
        /// </summary>
        /// <param name="socket">The underlying TCP socket for the session.</param>
        /// <param name="bufferSize">The size of the receive buffer in bytes.</param>
        public TcpSession(Socket socket, int bufferSize = 1024)
        {
            // Frames on the wire are a 4-byte little-endian payload length followed by that many
            // bytes of UTF-8.
            m_socket = socket;
            m_buffer = new byte[bufferSize];
            // The timer fires once and is re-armed only by SendCallback. Property initializers run
            // before this body, so the first delay is always 1000; a later change to
            // KeepAliveInterval takes effect at the next re-arm.
            m_keepAliveTimer = new Timer(_ => Send(""), null, KeepAliveInterval, Timeout.Infinite);
        }

        /// <summary>
        /// The keep alive interval in milliseconds.
        /// </summary>
        /// <remarks>
        /// When a session remains idle for this amount of time, an empty message will be sent. If the remote end
        /// has an attached Disconnected event handler, it will trigger on IO exception or socket error. Default value
        /// is 1000, corresponding to 1 second.
        /// </remarks>
        public int KeepAliveInterval { get; set; } = 1000;

        /// <summary>
        /// Event handler for socket disconnection.
        /// </summary>
        /// <param name="session">The session that disconnected.</param>
        /// <param name="error">The exception that caused the disconnect, null if the remote peer closed the connection.</param>
        public delegate void DisconnectedEventHandler(Object session, Exception error);

        /// <summary>
        /// A session has been disconnected.
        /// </summary>
        /// <remarks>
        /// An empty message will be sent automatically after an idle time (see KeepAliveInterval).
        /// </remarks>
        public event DisconnectedEventHandler Disconnected;

        /// <summary>
        /// Event handler for message received.
        /// </summary>
        /// <remarks>
        /// The received message string will be valid JSON array, but not necessarily a
        /// valid Gardezo RPC message.
        /// </remarks>
        /// <param name="session">The session that received the message.</param>
        /// <param name="message">The received message string.</param>
        public delegate void MessageReceivedEventHandler(Object session, String message);

        /// <summary>
        /// A message has been received from the remote peer.
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Gets a value indicating whether the socket is connected to the remote peer.
        /// </summary>
        public bool Connected
        {
            get => m_socket.Connected;
        }

        /// <summary>
        /// Closes the socket connection.
        /// </summary>
        public void Close()
        {
            m_socket.Close();
        }

        /// <summary>
        /// Send a message string.
        /// </summary>
        /// <param name="message">The string message to send (should be a JSON array).</param>
        public void Send(string message)
        {
            // The buffer is sized for the worst-case UTF-8 length plus the prefix, and only 4 +
            // payload_length bytes are sent. For example, "[1]" encodes to 3 bytes, giving the
            // prefix 03 00 00 00 and 7 bytes in total.
            byte[] data = new byte[4 + Encoding.UTF8.GetMaxByteCount(message.Length)];
            int payload_length = Encoding.UTF8.GetBytes(message, 0, message.Length, data, 4);
            byte[] length = BitConverter.GetBytes(payload_length);
            // The prefix is little-endian regardless of host byte order, matching the reversal in
            // ReceiveCallback.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(length);
            Array.Copy(length, data, 4);

            try
            {
                // The keep-alive sends an empty string, which goes out as a zero-length frame
                // consisting of the prefix only.
                m_socket.BeginSend(data, 0, 4 + payload_length, SocketFlags.None, SendCallback, null);
            }
            catch (Exception e)
            {
                // socket has already been closed
                Disconnected?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Initiate receive from the remote peer.
        /// </summary>
        public void Receive()
        {
            // The next receive is issued only at the end of ReceiveCallback, so callbacks for one
            // session never overlap.
            m_socket.BeginReceive(m_buffer, 0, m_buffer.Length, SocketFlags.None, ReceiveCallback, null);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                int num_received = m_socket.EndReceive(ar);
                // EndReceive returns 0 only when the peer has shut down the connection. Receiving
                // stops here and is not re-issued.
                if (num_received == 0)
                {
                    // the remote peer closed the connection
                    Disconnected?.Invoke(this, null);
                    return;
                }

                // A single read can hold parts of several frames. m_bytesRemaining counts the
                // bytes still owed to the current prefix or payload.
                int receive_index = 0;
                while (receive_index < num_received)
                {
                    int copy_length = Math.Min(num_received - receive_index, m_bytesRemaining);
                    if (m_receivingMessageLength)
                    {
                        // The prefix can be split across reads. 4 - m_bytesRemaining is the number
                        // of prefix bytes already filled.
                        Array.Copy(m_buffer, receive_index, m_messageLength, 4 - m_bytesRemaining, copy_length);
                        m_bytesRemaining -= copy_length;
                        if (m_bytesRemaining == 0)
                        {
                            if (!BitConverter.IsLittleEndian)
                                Array.Reverse(m_messageLength);
                            m_bytesRemaining = BitConverter.ToInt32(m_messageLength, 0);
                            // A length of zero or less yields no message; the loop keeps reading
                            // prefixes. This is how keep-alive frames are absorbed.
                            if (m_bytesRemaining > 0)
                            {
                                m_receivingMessageLength = false;
                            }
                            else
                            {
                                m_bytesRemaining = 4;
                            }
                        }
                    }
                    else
                    {
                        // The stateful decoder holds a multibyte character that is split across
                        // reads, so m_bytesRemaining counts bytes, not chars.
                        char[] chars = new char[m_decoder.GetCharCount(m_buffer, receive_index, copy_length)];
                        m_decoder.GetChars(m_buffer, receive_index, copy_length, chars, 0);
                        m_message.Append(chars);
                        m_bytesRemaining -= copy_length;
                        if (m_bytesRemaining == 0)
                        {
                            MessageReceived?.Invoke(this, m_message.ToString());
                            m_message.Clear();
                            // Resetting the decoder keeps a partial character from one message out
                            // of the next.
                            m_decoder.Reset();
                            m_bytesRemaining = 4;
                            m_receivingMessageLength = true;
                        }
                    }

                    receive_index += copy_length;
                }

                Receive();
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by a MessageReceived handler, is reported as
                // a disconnect, and receiving stops.
                Disconnected?.Invoke(this, e);
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                m_socket.EndSend(ar);
                // The keep-alive is re-armed after every completed send, so it fires only after
                // KeepAliveInterval ms without a send. Receiving does not delay it.
                m_keepAliveTimer.Change(KeepAliveInterval, Timeout.Infinite);
            }
            catch (Exception e)
            {
                // A failed send ends the keep-alive chain, because the timer is re-armed only on
                // success.
                Disconnected?.Invoke(this, e);
            }
        }

        private Socket m_socket;
        private byte[] m_buffer;
        private Timer m_keepAliveTimer;
        private int m_bytesRemaining = 4;
        private Boolean m_receivingMessageLength = true;
        private byte[] m_messageLength = new byte[4];
        private StringBuilder m_message = new StringBuilder();
        private Decoder m_decoder = Encoding.UTF8.GetDecoder();
    }
}
