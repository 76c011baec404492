/*
 * Describes one device found by a connection factory: its connection type, endpoint, identifier,
 * model and the client transport used to reach it, all set by the constructor.
 */
using Wellebex.IpaHub;
using Gardezo.Platform.ProtoMan;
using System;

namespace Gardezo.IpaCommon
{
	public class ConnectionInfo
	{
		public ConnectionType Type { get; set; }
		public string Endpoint { get; set; }
		public String Identifier { get; set; }
		public String Model { get; set; }
		public ClientTransport Transport { get; set; }

		public ConnectionInfo(ConnectionType type, string endpoint, string identifier, string model, ClientTransport transport)
		{
			Type = type;
			Endpoint = endpoint;
			Identifier = identifier;
			Model = model;
			Transport = transport;
		}
	}
}
