/*
 * Defines the contract between the message layer and a network transport. A subclass implements
 * Start, Stop and Send, and it reports activity by calling the protected On methods, which raise
 * the matching events. The session object is opaque here: a subclass hands it out through the
 * events and expects the same object back in Send.
 */
namespace Wellebex.BPIM_1
{
    public abstract class ServerTransport
    {
        public delegate void ConnectedEventHandler(object session);
        public delegate void DisconnectedEventHandler(object session);
        public delegate void MessageReceivedEventHandler(object session, string message);

        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event MessageReceivedEventHandler MessageReceived;

        protected void OnConnected(object session)
        {
            // The null check keeps an event with no subscribers from throwing.
            if (Connected != null)
            {
                Connected(session);
            }
        }

        protected void OnDisconnected(object session)
        {
            if (Disconnected != null)
            {
                Disconnected(session);
            }
        }

        protected void OnMessageReceived(object session, string message)
        {
            if (MessageReceived != null)
            {
                MessageReceived(session, message);
            }
        }

        public abstract void Start();
        public abstract void Stop();
        public abstract void Send(object session, string message);
    }
}
