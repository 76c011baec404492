/*
 * Signals that the client and server protocols are incompatible, keeping both protocol names and
 * versions as properties.
 */
using System;

namespace Gardezo.UnifyApi
{
    public class ProtocolException : Exception
    {
        /// <summary>
        /// For example, client "A" "2" and server "B" "3" give a message ending in "(A 2/B 3)".
        /// </summary>
        public ProtocolException(string clientProtocolName, string clientProtocolVersion,
            string serverProtocolName, string serverProtocolVersion)
            : base(string.Format("Client/Server protocols are incompatible ({0} {1}/{2} {3})",
                clientProtocolName, clientProtocolVersion, serverProtocolName, serverProtocolVersion))
        {
            ClientProtocolName = clientProtocolName;
            ClientProtocolVersion = clientProtocolVersion;
            ServerProtocolName = serverProtocolName;
            ServerProtocolVersion = serverProtocolVersion;
        }

        public string ClientProtocolName { get; private set; }
        public string ClientProtocolVersion { get; private set; }
        public string ServerProtocolName { get; private set; }
        public string ServerProtocolVersion { get; private set; }
    }
}
