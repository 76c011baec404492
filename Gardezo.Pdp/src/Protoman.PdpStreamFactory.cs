/*
 * Creates a new PdpStream for each connection string. Discovery start and stop do nothing, and
 * RemoveDiscoveredDevice always reports true.
 */
using Gardezo.Platform.Protoman;

namespace Gardezo.Pdp
{
    public class PdpStreamFactory : StreamFactory
    {
        public PdpStreamFactory(string name) : base(name)
        { }

        public override void StartDiscovery()
        { }

        public override void StopDiscovery()
        { }

        public override bool RemoveDiscoveredDevice(string connectionString)
        { 
            return true;
        }

        public override Stream Create(string connectionString)
        { 
            return new PdpStream(connectionString);
        }
    }
}
