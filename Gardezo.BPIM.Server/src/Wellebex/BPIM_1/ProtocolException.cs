/*
 * Reports that client and server protocols are incompatible, keeping both protocol names and both
 * versions as read-only properties.
 */
namespace Wellebex.BPIM_1
{
	using System;

	/// <summary />
	public class ProtocolException : Exception
	{
		public string ClientProtocolName { get; private set; }
		public string ServerProtocolName { get; private set; }
		public string ClientProtocolVersion { get; private set; }
		public string ServerProtocolVersion { get; private set; }

		public ProtocolException(string clientProtocolName, string serverProtocolName, string clientProtocolVersion, string serverProtocolVersion)
			: base(string.Format("Client/Server protocols are incompatible ({0} {2}/{1} {3})", clientProtocolName, serverProtocolName, clientProtocolVersion, serverProtocolVersion))
		{
			ClientProtocolName = clientProtocolName;
			ServerProtocolName = serverProtocolName;
			ClientProtocolVersion = clientProtocolVersion;
			ServerProtocolVersion = serverProtocolVersion;
		}
	}
}
