/*
 * Adapts a serial link to the ClientTransport contract. Outgoing strings are encoded as UTF-8
 * bytes, incoming bytes are decoded back to strings, and link closure raises Disconnected.
 */
using System.Text;

namespace Wellebex.IpaHub
{
    public class SerialClientTransport : ClientTransport
    {
        private readonly ISerialStream m_serialStream;
        private readonly bool m_loggingEnabled;

        private SerialLink m_serialLink;

        public SerialClientTransport(ISerialStream serialStream, bool loggingEnabled)
        {
            m_serialStream = serialStream;
            m_loggingEnabled = loggingEnabled;
        }

        public override void Open()
        {
            // Handlers are detached from any previous link before it is replaced, so the old link
            // no longer raises events into this transport.
            if (m_serialLink != null)
            {
                m_serialLink.Closed -= OnClosed;
                m_serialLink.MessageReceived -= OnMessageReceived;
            }

            m_serialLink = new SerialLink(m_serialStream, m_loggingEnabled);
            m_serialLink.Closed += OnClosed;
            m_serialLink.MessageReceived += OnMessageReceived;
            m_serialLink.Open();

            // Connected is raised as soon as the link's Open call returns.
            OnConnected();
        }

        public override void Close()
        {
            // Before the first Open, Close and Send do nothing, and IsConnected reports false.
            m_serialLink?.Close();
        }

        public override bool IsConnected => m_serialLink?.IsOpen() ?? false;

        public override void Send(string message)
        {
            m_serialLink?.SendMessage(Encoding.UTF8.GetBytes(message));
        }

        void OnMessageReceived(byte[] message)
        {
            OnMessageReceived(Encoding.UTF8.GetString(message));
        }

        /// <summary>
        /// Disconnected is raised whatever the close message or error flag is.
        /// </summary>
        void OnClosed(string message, bool error)
        {
            OnDisconnected();
        }
    }
}
