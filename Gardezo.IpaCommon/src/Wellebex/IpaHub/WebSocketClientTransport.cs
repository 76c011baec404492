using WebSocket4Net;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// <para>
    /// Implements the <see cref="Wellebex.IpaHub.ClientTransport" /> for WAMP transmission over WebSockets.
    /// </para>
    /// </summary>
    public class WebSocketClientTransport : ClientTransport
    {
        /// <summary>
        /// The underlying WebSocket
        /// </summary>
        private WebSocket m_socket;

        /// <summary>
        /// Initializes a new instance of the <see cref="Wellebex.IpaHub.WebSocketClientTransport" /> class.
        /// </summary>
        public WebSocketClientTransport()
        {
            
        }

        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>
        /// The host.
        /// </value>
        public string Host { get; set; }
        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        public int Port { get; set; }
        
        /// <summary>
        /// Opens this instance.
        /// </summary>
        public override void Open()
        {
            // Port 0 is treated as unset, so Host and Port must both be assigned before Open.
            if (string.IsNullOrEmpty(this.Host) || this.Port == default(int))
            {
                throw new TransportException($"Invalid Host:Port ({this.Host}:{this.Port})");
            }

            // Each Open builds a new socket with an empty subprotocol string; the handlers are
            // attached to that new socket.
            this.m_socket = new WebSocket(string.Format("ws://{0}:{1}", this.Host, this.Port), "");            
            this.m_socket.Opened += (s, e) => this.OnConnected();
            this.m_socket.Closed += (s, e) => this.OnDisconnected();
            this.m_socket.MessageReceived += (s, e) => this.OnMessageReceived(e.Message);
            // WebSocket4Net connects asynchronously, so IsConnected can still be false when this
            // returns; OnConnected signals when the link is actually up.
            this.m_socket.Open();
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close()
        {
            // Requires a prior Open, because m_socket stays null until then.
            this.m_socket.Close();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public override bool IsConnected
        {
            get
            {
                return this.m_socket != null && this.m_socket.State == WebSocketState.Open;
            }
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public override void Send(string message)
        {
            // Sends text frames only; it requires an open socket, and IsConnected can be checked
            // first.
            this.m_socket.Send(message);
        }
    }
}
