/*
 * Abstract server transport that reports connections, disconnections and incoming text messages
 * through events, and sends text to a session. Subclasses raise these events through the protected
 * On methods. The session object is opaque at this level and is passed back unchanged to Send, so
 * each subclass decides its concrete type.
 */
using Wellebex.Bpim;
using SuperWebSocket;
using System.Net.WebSockets;

namespace Wellebex.Bpim {
  public abstract class ServerTransport {
    public delegate void ConnectedEventHandler(ServerTransport transport, object session);
    public delegate void DisconnectedEventHandler(ServerTransport transport, object session);
    public delegate void MessageReceivedEventHandler(ServerTransport transport, object session, string message);

    public event ConnectedEventHandler? Connected;
    public event DisconnectedEventHandler? Disconnected;
    public event MessageReceivedEventHandler? MessageReceived;

    protected void OnConnected(object session) {
      Connected?.Invoke(this, session);
    }

    protected void OnDisconnected(object session) {
      Disconnected?.Invoke(this, session);
    }

    protected void OnMessageReceived(object session, string message) {
      MessageReceived?.Invoke(this, session, message);
    }

    public abstract void Send(object session, string message);
    public abstract void Start();
    public abstract void Stop();
  }

}
