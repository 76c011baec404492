// Stand-in for the Zeroconf mDNS library's resolver (not served): browses one service type with
// Makaretu.Dns.Multicast and reports each instance found with its address.
using System.Net;
using Makaretu.Dns;

namespace Zeroconf
{
    public interface IZeroconfHost
    {
        /// <summary>The instance name without the service type, e.g. "8081 SN123".</summary>
        string DisplayName { get; }

        /// <summary>The instance's IPv4 address as text.</summary>
        string IPAddress { get; }
    }

    public static class ZeroconfResolver
    {
        private class Host : IZeroconfHost
        {
            public string DisplayName { get; set; }
            public string IPAddress { get; set; }
        }

        /// <summary>
        /// Sends the PTR query for the service type up to retries times, retryDelayMilliseconds
        /// apart, and gathers answers until scanTime has passed. callback runs once per instance,
        /// as soon as its address is known.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default, int retries = 2, int retryDelayMilliseconds = 2000, Action<IZeroconfHost> callback = null)
        {
            if (scanTime == default)
                scanTime = TimeSpan.FromSeconds(2);
            var service = new DomainName(protocol.TrimEnd('.'));
            var instances = new Dictionary<DomainName, DomainName>();   // instance -> SRV target
            var addresses = new Dictionary<DomainName, IPAddress>();     // host -> address
            var found = new Dictionary<DomainName, Host>();

            using (var mdns = new MulticastService())
            {
                mdns.AnswerReceived += (s, e) =>
                {
                    var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
                    var done = new List<Host>();
                    lock (found)
                    {
                        foreach (var ptr in records.OfType<PTRRecord>().Where(r => r.Name.Equals(service)))
                            if (!instances.ContainsKey(ptr.DomainName))
                                instances[ptr.DomainName] = null;
                        foreach (var srv in records.OfType<SRVRecord>().Where(r => instances.ContainsKey(r.Name)))
                            instances[srv.Name] = srv.Target;
                        foreach (var a in records.OfType<AddressRecord>().Where(r => r.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            addresses[a.Name] = a.Address;

                        foreach (var kv in instances.Where(kv => kv.Value != null && !found.ContainsKey(kv.Key)))
                        {
                            if (!addresses.TryGetValue(kv.Value, out var address))
                                continue;
                            var host = new Host { DisplayName = kv.Key.Labels[0], IPAddress = address.ToString() };
                            found[kv.Key] = host;
                            done.Add(host);
                        }
                    }
                    foreach (var host in done)
                        callback?.Invoke(host);
                };

                mdns.Start();
                var end = DateTime.UtcNow + scanTime;
                for (int i = 0; i < Math.Max(1, retries) && DateTime.UtcNow < end; i++)
                {
                    mdns.SendQuery(service, type: DnsType.PTR);
                    var wait = end - DateTime.UtcNow;
                    await Task.Delay(i + 1 < retries && wait.TotalMilliseconds > retryDelayMilliseconds ? TimeSpan.FromMilliseconds(retryDelayMilliseconds) : wait);
                }
                if (DateTime.UtcNow < end)
                    await Task.Delay(end - DateTime.UtcNow);
                mdns.Stop();
            }

            lock (found)
                return found.Values.ToList<IZeroconfHost>();
        }
    }
}
