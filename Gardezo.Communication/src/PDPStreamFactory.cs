/*
 * Registers PDPStream under a factory name, "pdp" by default; Create returns a new, unopened
 * stream for the given parameters.
 */
using Mirotix.Platform.ProtoMan;

namespace Gardezo.Communication
{
    public class PDPStreamFactory : AbstractStreamFactory
    {
        public PDPStreamFactory(string name = DEFAULT_NAME)
            : base(name)
        {
            // nop
        }

        /// <summary>
        /// Discovery only toggles the inherited flag; no peers are searched for.
        /// </summary>
        public override void StartDiscovery()
        {
            Discovering = true;
        }

        public override void StopDiscovery()
        {
            Discovering = false;
        }
        
        public override Mirotix.Platform.ProtoMan.Stream Create(ConnectionParameters parameters)
        {
            return new PDPStream(parameters);
        }

        public const string DEFAULT_NAME = "pdp";
    }
}
