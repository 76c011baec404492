// Stands in for SuperSocket.SocketBase.Config's ServerConfig: where the WebSocket server listens.
namespace SuperSocket.SocketBase.Config
{
    public class ServerConfig
    {
        /// <summary>"Any" (all IPv4 interfaces), "IPv6Any", or an address such as "127.0.0.1".</summary>
        public string Ip { get; set; } = "Any";
        public int Port { get; set; }
        /// <summary>Largest message, in bytes, that a session may send; a longer one closes the session.</summary>
        public int MaxRequestLength { get; set; } = 65535;
    }
}
