using System;
using System.Collections.Generic;
using Mirotix.Platform.ProtoMan;

namespace ProtoMan.IQA_4
{
	/// <summary>
	/// Registry of the stream factories that connection strings name ("Stream=ftusb;..."), and
	/// maker of the clients over the streams they create.
	/// </summary>
	public static class ProtoManFactory
	{
		private static readonly Dictionary<string, IStreamFactory> s_factories = new Dictionary<string, IStreamFactory>();

		public static void AddStreamFactory(IStreamFactory factory)
		{
			lock (s_factories) {
				s_factories[factory.Name] = factory;
			}
		}

		public static Client CreateClient(string connectionString, Logger logger)
		{
			var parameters = new ConnectionParameters(connectionString);
			string name = parameters.GetString("Stream", false, null);
			IStreamFactory factory;
			lock (s_factories) {
				if (!s_factories.TryGetValue(name, out factory)) {
					throw new ConnectionException(string.Format("No stream factory named '{0}'.", name));
				}
			}
			return new Client(factory.Create(parameters), parameters.GetBoolean("Debug", true, false), logger);
		}
	}
}
