// Stands in for SuperSocket.SocketBase's CloseReason: why a WebSocket session ended.
namespace SuperSocket.SocketBase
{
    public enum CloseReason
    {
        Unknown,
        ServerShutdown,
        ClientClosing,
        ProtocolError,
        SocketError,
    }
}
