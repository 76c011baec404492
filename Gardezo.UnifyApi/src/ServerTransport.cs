using System;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// An abstract server transport that provides client sessions that communication with RPC calls can be built upon.
    /// </summary>
    public abstract class ServerTransport
    {
        /// <summary>
        /// Starts listening for and opening sessions.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Stops listening for incoming sessions.
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// Send a message string to a session.
        /// </summary>
        /// <param name="session">The session to send the message to.</param>
        /// <param name="message">The message string to send (must be a JSON array).</param>
        public abstract void Send(object session, string message);

        /// <summary>
        /// Event handler for connected event.
        /// </summary>
        /// <param name="transport">The transport object in which the session connected.</param>
        /// <param name="session">The session that was connected.</param>
        public delegate void ConnectedEventHandler(ServerTransport transport, object session);

        /// <summary>
        /// Event handler for disconnected event.
        /// </summary>
        /// <param name="transport">The transport object in which the session was disconnected.</param>
        /// <param name="session">The session that was disconnected.</param>
        /// <param name="error">The reason for the disconnect, null if disconnected gracefully.</param>
        public delegate void DisconnectedEventHandler(ServerTransport transport, object session, Exception error);

        /// <summary>
        /// Event handler for received messages.
        /// </summary>
        /// <param name="transport">The transport object in which the message was received.</param>
        /// <param name="session">The session the message came from.</param>
        /// <param name="message">The message string received (must be a JSON array).</param>
        public delegate void MessageReceivedEventHandler(ServerTransport transport, object session, string message);

        /// <summary>
        /// A session was connected.
        /// </summary>
        public event ConnectedEventHandler Connected;

        /// <summary>
        /// A session was disconnected.
        /// </summary>
        public event DisconnectedEventHandler Disconnected;

        /// <summary>
        /// A message was received.
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Lets subclasses raise Connected. The null-conditional call makes raising with no
        /// subscriber a no-op.
        /// </summary>
        protected void OnConnected(object session)
        {
            Connected?.Invoke(this, session);
        }

        /// <summary>
        /// A null error marks a graceful disconnect, following the DisconnectedEventHandler
        /// contract.
        /// </summary>
        protected void OnDisconnected(object session, Exception error)
        {
            Disconnected?.Invoke(this, session, error);
        }

        /// <summary>
        /// Handlers run synchronously on the subclass's calling thread, so an exception thrown by a
        /// handler propagates back into the subclass that raised the event.
        /// </summary>
        protected void OnMessageReceived(object session, string message)
        {
            MessageReceived?.Invoke(this, session, message);
        }
    }
}
