namespace Wellebex.Bpim
{
    using System;

    /// <summary>
    /// Represents unhanded exceptions that occur on a remote endpoint which need to be transfered to te client based on the Bpim protocol.
    /// So remote/unhanded exceptions are automatically wrapped into <see cref="RemoteException"/> instances when a server detects a remote exception.
    /// Once wrapped, the message is send to the client based on the Bpim Protocol.
    /// If thrown it's expected that there is a generic exception handle provided at the client side
    /// The <see cref="Type"/> property represents the type name of the remote exception to be used as key in Bpim message transfer.
    /// </summary>
    public class RemoteException : Exception
    {
        /// <summary>
        /// The client uses this short type name as the key to choose its handler. It is not a .NET
        /// type name.
        /// </summary>
        public string Type { get; private set; }
        public string Details { get; private set; }

        /// <summary>
        /// Constructs a new bpim remote exception instance
        /// </summary>
        /// <param name="type">is shortly notated type of remote exception to be handled at client side e.g. key</param>
        /// <param name="summary">contains summary of what happens at remote server</param>
        /// <param name="details">contains the details of the full stack trace</param>
        public RemoteException(string type, string summary, string details)
            : base(summary)
        {
            this.Type = type;
            // Details carries the remote stack trace as text. The local StackTrace only shows
            // where this wrapper was thrown on the client.
            this.Details = details;
        }

        public override string ToString()
        {
            // base.ToString() shows only the local trace, so the remote details are appended after
            // it for logging.
            return base.ToString() + "\nDetails: " + Details;
        }
    }
}
