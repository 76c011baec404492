/*
 * Discovers devices on the local IPv4 network with a text protocol over UDP broadcast on one port.
 * A query is "Q;" plus a serial number or "*", and an answer is "A;" plus the serial, optionally
 * followed by ";key=value" fields with URI-escaped values. Each Finder instance starts a
 * background loop that answers matching queries when it has a serial number and raises Found for
 * every answer it hears. Announce broadcasts the instance's answer unprompted. The static Find and
 * FindAll send one query from each local IPv4 address and read answers until a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;

namespace Gardezo.IpaCommon
{
    public class Finder
    {
        public delegate void FoundEventHandler(IPAddress address, Dictionary<string, string> fields);

        /// <summary>
        /// Used both as the local bind port and as the broadcast destination port, so queries and
        /// answers all travel on it.
        /// </summary>
        const int PORT = 13579;
        /// <summary>
        /// Initial back-off in ms for socket creation in Run, doubled per retry; Find also
        /// multiplies by it to turn ms into the microseconds Socket.Select expects.
        /// </summary>
        const int WAIT_TIME = 1000; // 1 seconds
        /// <summary>
        /// With three attempts, Run waits 1000 ms after the first failure and 2000 ms after the
        /// second, and gives up after the third without waiting.
        /// </summary>
        const int RETRY_COUNT = 3;

        /// <summary>
        /// Both stay null without a serial number. m_v2Response is set only when fields are given,
        /// and it starts with the v1 text.
        /// </summary>
        byte[] m_v1Response;
        byte[] m_v2Response;

        static IPEndPoint m_broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, PORT);

        public event FoundEventHandler Found;

        public Finder() : this(null, null, IPAddress.Any)
        {
        }

        public Finder(string serialNumber) : this(serialNumber, null, IPAddress.Any)
        {
        }
        
        public Finder(string serialNumber, Dictionary<string, string> fields) : this(serialNumber, fields, IPAddress.Any)
        {
        }

        public Finder(string serialNumber, Dictionary<string, string> fields, IPAddress localIpAddress)
        {
            if (!string.IsNullOrEmpty(serialNumber))
            {
                // Version 1.0 response.
                var response = new StringBuilder("A;" + serialNumber);
                m_v1Response = Encoding.UTF8.GetBytes(response.ToString());

                // Version 2.0 response.
                m_v2Response = null;
                if (fields != null && fields.Count > 0)
                {
                    foreach (var kvp in fields)
                        response.Append(";" + kvp.Key + "=" + Uri.EscapeDataString(kvp.Value));
                    m_v2Response = Encoding.UTF8.GetBytes(response.ToString());
                }
            }

            // The loop runs on the thread pool and returns only if socket creation fails, so the
            // constructor does not block.
            Task.Run(() => Run(serialNumber, localIpAddress));
        }
        
        public void Announce()
        {
            // Prefers the field-bearing answer. A fresh socket is bound on each local IPv4
            // address, used for one send and closed.
            var response = m_v2Response != null ? m_v2Response : m_v1Response;
            var sockets = CreateBroadcastSockets();
            foreach (var socket in sockets)
            {
                socket.SendTo(response, m_broadcastEndPoint);
                socket.Close();
            }
        }

        void Run(string serialNumber, IPAddress localIpAddress)
        {
            if (!string.IsNullOrEmpty(serialNumber))
                Console.WriteLine($"Finder: Starting responder for '{serialNumber}' on {localIpAddress}.");
            else
                Console.WriteLine($"Finder: Starting listener on {localIpAddress}.");

            // Placeholder only; each ReceiveFrom overwrites it with the sender of the datagram
            // just read.
            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            Socket socket = null;

            // Create the broadcast socket, retrying with increasing back-off times if there's a failure.
            //
            int waitTime = WAIT_TIME;
            int retryCount = 0;
            // Trace with all attempts failing: retryCount goes 1 (sleep 1000), 2 (sleep 2000), 3,
            // and then the loop exits with socket null and the failure is logged.
            while (socket == null && retryCount < RETRY_COUNT)
            {
                try
                {
                    socket = CreateBroadcastSocket(localIpAddress);
                }
                catch (Exception e)
                {
                    socket = null;
                    retryCount++;
                    if (retryCount < RETRY_COUNT)
                    {
                        Console.WriteLine($"Finder: Failed to start due to '{e}'. Waiting for {waitTime}ms.");
                        System.Threading.Thread.Sleep(waitTime);
                        waitTime *= 2;
                    }
                }
            }
            if (socket == null)
            {
                Console.WriteLine($"Finder: Failed to start after {retryCount} attempts. Terminating.");
                return;
            }

            // Handle requests.
            //
            var buffer = new byte[1024];
            // This loop never ends; an exception from one datagram is logged and the next receive
            // proceeds.
            while (true)
            {
                try
                {
                    // Wait for a request.
                    var n = socket.ReceiveFrom(buffer, ref remoteEndPoint);
                    var str = Encoding.UTF8.GetString(buffer, 0, n);

                    var segments = str.Split(';');
                    // A query must have exactly two segments and name this serial or "*". With a
                    // null serial only "*" matches, but both answers are null, so nothing is sent.
                    // When both answers exist, both are sent and the querier hears the device
                    // twice.
                    if (segments.Length == 2 && segments[0] == "Q" && (segments[1] == serialNumber || segments[1] == "*"))
                    {
                        if (m_v1Response != null)
                            socket.SendTo(m_v1Response, remoteEndPoint);
                        if (m_v2Response != null)
                            socket.SendTo(m_v2Response, remoteEndPoint);
                    }
                    else if (segments.Length >= 2 && segments[0] == "A")
                    {
						var address = ((IPEndPoint)remoteEndPoint).Address;
						// Parsing example: "A;123;Model=X%201" gives {SerialNumber: "123", Model:
						// "X 1"}. Segments without exactly one '=' are dropped, and a repeated key
						// keeps its last value.
						var fields = new Dictionary<string, string> { ["SerialNumber"] = segments[1] };
						for (var i = 2; i < segments.Length; i++)
						{
							var keyValue = segments[i].Split('=');
							if (keyValue.Length == 2)
								fields[keyValue[0]] = Uri.UnescapeDataString(keyValue[1]);
						}
						Found?.Invoke(address, fields);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Finder: An error occurred: {e}");
                }
            }
        }

        /// <summary>
        /// Sends a UDP broadcast packet on each available network interface, and waits for the
        /// device with the given serial number to respond.  Returns null if no
        /// response arrives before the timeout.
        /// </summary>
        public static IPAddress Find(string serialNumber, int timeout_ms)
        {
            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            // Only answers whose serial exactly equals this one end the search; the wildcard is
            // not used here.
            var outBuffer = Encoding.UTF8.GetBytes("Q;" + serialNumber);
            var inBuffer = new byte[1024];

            var sockets = CreateBroadcastSockets();
            try
            {
                foreach (var socket in sockets)
                    socket.SendTo(outBuffer, m_broadcastEndPoint);

                // The remaining time is recomputed from Environment.TickCount each pass, so the
                // loop stops once the deadline passes even if stray datagrams keep arriving.
                var endTime = Environment.TickCount + timeout_ms;
                while ((timeout_ms = endTime - Environment.TickCount) > 0)
                {
                    // Socket.Select removes non-readable sockets from the list it gets, so each
                    // pass needs a fresh copy of the full set.
                    var workingSockets = new List<Socket>(sockets);
                    Socket.Select(workingSockets, null, null, timeout_ms * WAIT_TIME);
                    foreach (var socket in workingSockets)
                        if (socket.Available > 0)
                        {
                            var n = socket.ReceiveFrom(inBuffer, ref remoteEndPoint);
                            var str = Encoding.UTF8.GetString(inBuffer, 0, n);

                            var segments = str.Split(';');
                            // The first matching answer returns at once, and the finally block
                            // closes every socket on that path, on timeout and on exceptions.
                            if (segments.Length >= 2 && segments[0] == "A" && segments[1] == serialNumber)
                                return ((IPEndPoint)remoteEndPoint).Address;
                        }
                }

                return null;
            }
            finally
            {
                foreach (var socket in sockets)
                    socket.Close();
            }
        }

        /// <summary>
        /// Sends a UDP broadcast packet on each available network interface, and collects the
        /// responses of all devices until the timeout, keyed by their address.
        /// </summary>
        public static Dictionary<IPAddress, Dictionary<string, string>> FindAll(double timeout_ms)
        {
            var results = new Dictionary<IPAddress, Dictionary<string, string>>();
            FindAll((address, fields) =>
            {
                // One device may answer twice, once with the v1 text and once with the v2 text.
                // The fields are merged per address, with later values overwriting earlier ones.
                if (results.TryGetValue(address, out var fields2))
                {
                    foreach (var kvp in fields)
                        fields2[kvp.Key] = kvp.Value;
				}
                else
	                results[address] = fields;
			}, timeout_ms);
            return results;
        }

        /// <summary>
        /// Sends a UDP broadcast packet on each available network interface, and passes each
        /// response received before the timeout to the callback.
        /// </summary>
        public static void FindAll(Action<IPAddress, Dictionary<string, string>> callback, double timeout_ms)
        {
            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
            var outBuffer = Encoding.UTF8.GetBytes("Q;*");
            var inBuffer = new byte[1024];

            var sockets = CreateBroadcastSockets();
            foreach (var socket in sockets)
                socket.SendTo(outBuffer, m_broadcastEndPoint);

            // Uses a DateTime deadline and reuses timeout_ms as the remaining time, converted to
            // microseconds for Select.
            var endTime = DateTime.Now.AddMilliseconds(timeout_ms);
            while ((timeout_ms = (endTime - DateTime.Now).TotalMilliseconds) > 0)
            {
                var workingSockets = new List<Socket>(sockets);
                Socket.Select(workingSockets, null, null, (int)(timeout_ms * 1000));
                foreach (var socket in workingSockets)
                    if (socket.Available > 0)
                    {
						// A bad or unreadable datagram is ignored so that collection continues
						// until the deadline.
						try
						{
							var n = socket.ReceiveFrom(inBuffer, ref remoteEndPoint);
                        	var str = Encoding.UTF8.GetString(inBuffer, 0, n);

	                        var segments = str.Split(';');
	                        if (segments.Length >= 2 && segments[0] == "A")
	                        {
		                        var address = ((IPEndPoint)remoteEndPoint).Address;
								var fields = new Dictionary<string, string> { ["SerialNumber"] = segments[1] };
								for (var i = 2; i < segments.Length; i++)
								{
									var keyValue = segments[i].Split('=');
									if (keyValue.Length == 2)
										fields[keyValue[0]] = Uri.UnescapeDataString(keyValue[1]);
								}
								// The callback runs on the caller's thread for each answer, and
								// repeated answers from one address are passed on repeatedly.
								callback(address, fields);
							}
						}
						catch {}
                    }
            }

            foreach (var socket in sockets)
				socket.Close();
        }

        static List<Socket> CreateBroadcastSockets()
        {
            var sockets = new List<Socket>();
            // Only IPv4 addresses of the host name get a socket. Each socket binds the same port
            // on its own address, and a bind failure propagates to the caller.
            foreach (var ipAddress in Dns.GetHostAddresses(Dns.GetHostName()))
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    sockets.Add(CreateBroadcastSocket(ipAddress));
            return sockets;
		}

        static Socket CreateBroadcastSocket(IPAddress localIpAddress)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            // Broadcast must be enabled before sending to the broadcast address is allowed.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            // Binding the shared port makes answers sent back to the query's source port arrive on
            // this socket.
            socket.Bind(new IPEndPoint(localIpAddress, m_broadcastEndPoint.Port));
            return socket;
        }
    }
}
