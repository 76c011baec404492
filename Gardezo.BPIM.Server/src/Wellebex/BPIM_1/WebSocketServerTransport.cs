/*
 * Implements the transport over a SuperWebSocket server and forwards its connect, close and
 * text-message events to the base events, with the WebSocketSession as the session object.
 */
using System;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using SuperWebSocket;

namespace Wellebex.BPIM_1
{
    public class WebSocketServerTransport : ServerTransport
    {
        private int m_port;
        private int m_maxRequestLength;
        private WebSocketServer m_wss;

        public WebSocketServerTransport(int port, int maxRequestLength = 65535)
        {
            m_port = port;
            m_maxRequestLength = maxRequestLength;
        }

        public override void Start()
        {
            // Each call creates a new server and attaches the handlers before Setup and Start, so
            // sessions that open right after startup still raise events.
            m_wss = new WebSocketServer();

            m_wss.NewSessionConnected += delegate(WebSocketSession session) { OnConnected(session); };
            m_wss.SessionClosed += delegate(WebSocketSession session, CloseReason reason) { OnDisconnected(session); };
            m_wss.NewMessageReceived += delegate(WebSocketSession session, string message) { OnMessageReceived(session, message); };

            // Ip "Any" listens on all interfaces, and MaxRequestLength caps one incoming request,
            // 65535 by default.
            if (!m_wss.Setup(new ServerConfig() { Ip = "Any", Port = m_port, MaxRequestLength = m_maxRequestLength }))
            {
                throw new Exception("Failed to setup WebSocket server.");
            }

            if (!m_wss.Start())
            {
                throw new Exception("Failed to start WebSocket server.");
            }
        }

        public override void Stop()
        {
            // Uses the server created in Start, so Stop must follow a successful Start.
            m_wss.Stop();
        }

        /// <summary>
        /// The session must be a WebSocketSession that this transport raised through its events, or
        /// the cast fails.
        /// </summary>
        public override void Send(object session, string message)
        {
            ((WebSocketSession)session).Send(message);
        }
    }
}
