using System;
using System.Net;
using System.Net.Sockets;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// A TCP server transport that provides client sessions that communication with RPC calls can be built upon.
    /// </summary>
    public class TcpServerTransport : ServerTransport
    {
        /// <summary>
        /// Initialize a new instance of TcpServerTransport using the specified port.
        /// </summary>
        /// <param name="port">The port to use for incoming connections.</param>
        public TcpServerTransport(int port)
        {
            this.m_port = port;
        }

        /// <summary>
        /// Starts listening for and opening connections.
        /// </summary>
        override public void Start()
        {
            m_listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_listener.Bind(new IPEndPoint(IPAddress.Any, m_port));
            m_listener.Listen(100);
            Accept();
        }

        /// <summary>
        /// Stops listening for incoming connections.
        /// </summary>
        override public void Stop()
        {
            m_listener?.Close();
        }

        /// <summary>
        /// Send a message string to a session.
        /// </summary>
        /// <param name="session">The session to send the message to.</param>
        /// <param name="message">The message string to send (must be a JSON array).</param>
        override public void Send(object session, string message)
        {
            ((TcpSession)session).Send(message);
        }

        /// <summary>
        /// The port that the transport is bound to.
        /// </summary>
        public int BoundPort
        {
            get => (m_listener?.LocalEndPoint as IPEndPoint)?.Port ?? 0;
        }

        private void Accept()
        {
            m_listener.BeginAccept(AcceptCallback, null);
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            Socket socket = null;
            try
            {
                socket = m_listener.EndAccept(ar);
                var session = new TcpSession(socket);
                OnConnected(session);
                session.Disconnected += (s, e) => OnDisconnected(s, e);
                session.MessageReceived += (s, m) => OnMessageReceived(s, m);
                session.Receive();
            }
            catch (ObjectDisposedException) when (socket == null)
            {
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                socket?.Close();
            }
            try
            {
                Accept();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private int m_port;
        private Socket m_listener;
    }
}
