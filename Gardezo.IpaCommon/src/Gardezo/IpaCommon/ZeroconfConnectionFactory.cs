/*
 * Discovers hub devices on the local network with a single Zeroconf service lookup. Each device
 * found is reported through ConnectionAdded as a Wi-Fi connection with a WebSocket transport on
 * port 8081. Start launches the lookup on a background task and returns at once.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Wellebex.IpaHub;
using Gardezo.Platform.ProtoMan;
using Zeroconf;

namespace Gardezo.IpaCommon
{
    public class ZeroconfConnectionFactory : IConnectionFactory
    {
        public event ConnectionEventHandler ConnectionAdded;

        public event ConnectionEventHandler ConnectionRemoved;

        public void Start()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Scans for 15 seconds with 2 retries 2000 ms apart, and calls the callback
                    // for each host it resolves.
                    var asGTask = ZeroconfResolver.ResolveAsync("_ipahub-wellebex._tcp.local.",
                        TimeSpan.FromSeconds(15),
                        2, 2000,
                        (host) =>
                        {
                            // The display name is expected to have exactly two space-separated
                            // parts: the first is passed on as the port text and the second as the
                            // serial number. Any other shape, such as a three-word name, is
                            // skipped.
                            string[] service = host.DisplayName.Split(' ');

                            if (service.Length == 2)
                            {
                                string bonjourPort = service[0];
                                string serial_no = service[1];

                                ConnectionAdded?.Invoke(new ConnectionInfo(
                                    ConnectionType.Wifi, host.IPAddress, serial_no, bonjourPort,
                                    new WebSocketClientTransport
                                    {
                                        Host = host.IPAddress,
                                        Port = 8081,
                                    }));
                            }
                        });
                    await asGTask;
                }
                catch (Exception e)
                {
                    // A discovery failure is only written to the console, and the task then ends
                    // without trying again.
                    Console.WriteLine($"[ZeroconfConnectionFactory] Zeroconf Exception: {e}");
                }
            });
        }

        public void Stop()
        {
        }

        public void RemoveConnection(ConnectionInfo connectionInfo)
        {
        }
    }
}
