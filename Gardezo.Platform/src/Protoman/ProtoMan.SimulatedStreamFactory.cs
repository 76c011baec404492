/*
 * Discovery reports every host with a waiting server as a simulated device of Unknown type. Create
 * later turns the reported connection string into a SimulatedStream.
 */
namespace Gardezo.Platform.ProtoMan
{
    public class SimulatedStreamFactory : StreamFactory
    {
        public SimulatedStreamFactory(string name = "simulated") : base(name) { }

        public override void StartDiscovery()
        {
            var deviceHosts = SimulatedStream.GetDiscoverableHosts();
            foreach (var host in deviceHosts)
            {
                // With the default name and host "dev1", this yields "Stream=simulated;Host=dev1".
                // A host containing ';' or '=' does not survive ConnectionParameters parsing.
                var connectionString = string.Format("Stream={0};Host={1}", Name, host);
                FireDeviceDiscovered(host, DeviceType.Unknown, ConnectionType.Simulation, connectionString);
            }
        }

        public override void StopDiscovery()
        {
        }

        public override bool RemoveDiscoveredDevice(ConnectionParameters parameters)
        {
            return true;
        }

        public override Stream Create(ConnectionParameters parameters)
        {
            return new SimulatedStream(parameters);
        }
    }
}
