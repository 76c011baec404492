/*
 * Abstract base for a client transport that carries string messages. Subclasses implement Open,
 * Close, Send and IsConnected, and call the protected On helpers to raise Connected, Disconnected
 * and MessageReceived.
 */
namespace Wellebex.IpaHub
{
    public abstract class ClientTransport
    {
        public abstract void Open();

        public abstract void Close();

        public abstract bool IsConnected { get; }

        public delegate void ConnectedEventHandler();

        public event ConnectedEventHandler Connected;

        public delegate void DisconnectedEventHandler();

        public event DisconnectedEventHandler Disconnected;

        public delegate void MessageReceivedEventHandler(string message);

        public event MessageReceivedEventHandler MessageReceived;

        public abstract void Send(string message);

        /// <summary>
        /// Each raise helper uses a null-conditional invoke, so raising an event with no
        /// subscribers does nothing.
        /// </summary>
        protected void OnConnected()
        {
            Connected?.Invoke();
        }

        protected void OnDisconnected()
        {
            Disconnected?.Invoke();
        }

        protected void OnMessageReceived(string message)
        {
            MessageReceived?.Invoke(message);
        }
    }
}
