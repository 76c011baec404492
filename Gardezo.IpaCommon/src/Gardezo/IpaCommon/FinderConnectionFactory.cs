/*
 * Turns Finder discoveries into ConnectionAdded events. Start launches a background loop that
 * sends a wildcard query and collects answers for 10 seconds, round after round. It also creates a
 * Finder whose Found event feeds the same handler. Each device heard is reported as a network
 * connection through a WebSocket transport to port 8081 at its address.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Wellebex.IpaHub;
using Gardezo.Platform.ProtoMan;

namespace Gardezo.IpaCommon
{
	public class FinderConnectionFactory : IConnectionFactory
	{
		public event ConnectionEventHandler ConnectionAdded;
		public event ConnectionEventHandler ConnectionRemoved;

		public void Start()
		{
			Task.Run(async () =>
			{
				var finder = new Finder();
				finder.Found += OnFound;
				while (true)
				{
					try
					{
						// A normal return starts the next round at once, so a device is reported
						// again on every round; only after an exception does the loop pause 10
						// seconds.
						Finder.FindAll(OnFound, 10000);
					}
					catch (Exception e)
					{
						Console.WriteLine($"[FinderConnectionFactory] Finder Exception: {e}");
						await Task.Delay(10000);
					}
				}
			});
		}

		public void Stop()
		{

		}

		public void RemoveConnection(ConnectionInfo connectionInfo)
		{

		}

		private void OnFound(IPAddress address, System.Collections.Generic.Dictionary<string, string> fields)
		{
			var endpoint = address.ToString();
			// TryGetValue leaves identifier or model null when the answer lacks that field;
			// SerialNumber is always present in answers parsed by Finder.
			fields.TryGetValue("SerialNumber", out var identifier);
			fields.TryGetValue("Model", out var model);
			ConnectionAdded?.Invoke(new ConnectionInfo(ConnectionType.Network, endpoint, identifier, model,
				new WebSocketClientTransport
				{
					Host = endpoint,
					Port = 8081
				}));
		}
	}
}
