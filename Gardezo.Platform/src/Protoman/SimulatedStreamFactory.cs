/*
 * Discovery factory for SimulatedStream. StartDiscovery reports, synchronously, each host that a
 * server has registered. It builds a connection string whose Host key the created stream later
 * reads.
 */
namespace Gardezo.Platform.Protoman
{
	public class SimulatedStreamFactory : StreamFactory
	{
		public SimulatedStreamFactory(string name) : base(name)
		{
		}

		//---------------
		// Methods
		//---------------
		public override void StartDiscovery()
		{
			var hosts = SimulatedStream.GetDiscoverableHosts();
			foreach ( var host in hosts )
			{
				var connectionString = string.Format( "Stream={0};Host={1}", Name, host );
				FireDeviceDiscovered( host, DeviceType.Unknown, ConnectionType.Simulation, connectionString );
			}
		}

		public override void StopDiscovery()
		{
		}

		public override bool RemoveDiscoveredDevice( string connectionString )
		{
			// Nothing is stored per device, so there is nothing to remove.
			return true;
		}

		public override Stream Create( string connectionString )
		{
			return new SimulatedStream( connectionString );
		}
	}
}
