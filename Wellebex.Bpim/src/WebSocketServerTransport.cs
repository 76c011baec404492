/*
 * Server transport built on a SuperWebSocket server. Start creates the server, forwards its
 * connect, close and message events to the base-class events, then listens on all addresses at the
 * configured port. The sessions handed to those events are WebSocketSession objects, and Send
 * expects one of them back.
 */
using Wellebex.Bpim;
using SuperWebSocket;
using System.Net.WebSockets;

namespace Wellebex.Bpim {
  public class WebSocketServerTransport : ServerTransport {
    int m_port;
    int m_maxRequestLength;
    WebSocketServer m_wss;

    /// <summary>
    /// maxRequestLength defaults to 65535 and is passed on as the server's MaxRequestLength
    /// setting.
    /// </summary>
    public WebSocketServerTransport(int port, int maxRequestLength = 65535) {
      m_port = port;
      m_maxRequestLength = maxRequestLength;
    }

    public override void Start() {
      m_wss = new WebSocketServer();
      m_wss.NewSessionConnected += delegate (WebSocketSession session) {
        OnConnected(session);
      };
      m_wss.SessionClosed += delegate (WebSocketSession session, SuperSocket.SocketBase.CloseReason reason) {
        OnDisconnected(session);
      };
      m_wss.NewMessageReceived += delegate (WebSocketSession session, string message) {
        OnMessageReceived(session, message);
      };
      if (!m_wss.Setup(new SuperSocket.SocketBase.Config.ServerConfig {
        Ip = "Any",
        Port = m_port,
        MaxRequestLength = m_maxRequestLength,
      })) {
        throw new Exception("Failed to setup WebSocket server.");
      }
      if (!m_wss.Start()) {
        throw new Exception("Failed to start WebSocket server.");
      }
    }

    public override void Stop() {
      m_wss.Stop();
    }

    /// <summary>
    /// The cast throws for any session object that did not come from this transport's events.
    /// </summary>
    public override void Send(object session, string message) {
      ((WebSocketSession)(session)).Send(message);
    }
  }

}
