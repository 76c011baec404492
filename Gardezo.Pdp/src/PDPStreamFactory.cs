/*
 * Creates a new PDPStream for each set of connection parameters; starting and stopping discovery
 * do nothing, and removing a discovered device always returns true.
 */
using System;
using Gardezo.Platform.ProtoMan;

namespace Gardezo.Pdp {
	public class PDPStreamFactory : StreamFactory {
		public PDPStreamFactory(string name) : base(name) {
		}

		public override void StartDiscovery() {
		}

		public override void StopDiscovery() {
		}

        public override Boolean RemoveDiscoveredDevice(ConnectionParameters parameters) {
            return true;
        }

		public override Stream Create(ConnectionParameters parameters) {
			return new PDPStream(parameters);
		}
	}
}
