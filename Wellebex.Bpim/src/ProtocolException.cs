namespace Wellebex.Bpim
{
    using System;

    /// <summary>
    /// Contains information about an error that occurs when a client application
    /// connects to an endpoint that uses an incompatible protocol.
    /// </summary>
    public class ProtocolException : Exception
    {
        public string ClientProtocolName { get; private set; }
        public string ServerProtocolName { get; private set; }
        public string ClientProtocolVersion { get; private set; }
        public string ServerProtocolVersion { get; private set; }

        /// <summary>
        /// The text pairs each name with its version, which is not the parameter order. For
        /// example, ("A", "B", "1.0", "2.0") gives "(A 1.0/B 2.0)".
        /// </summary>
        public ProtocolException(string clientProtocolName, string serverProtocolName, string clientProtocolVersion, string serverProtocolVersion) :
            base(string.Format("Client/Server protocols are incompatible ({0} {1}/{2} {3})", clientProtocolName, clientProtocolVersion, serverProtocolName, serverProtocolVersion))
        {
            this.ClientProtocolName = clientProtocolName;
            this.ServerProtocolName = serverProtocolName;
            this.ClientProtocolVersion = clientProtocolVersion;
            this.ServerProtocolVersion = serverProtocolVersion;
        }
    }
}
