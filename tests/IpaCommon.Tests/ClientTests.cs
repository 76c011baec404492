/*
 * Tests the IpaHub Client over a real loopback WebSocket, with HubPeer in the hub's role. HubPeer
 * accepts one TCP connection and answers the HTTP upgrade by hand. It then exchanges JSON arrays
 * whose first element is the message type. The tests check opening with a welcome message, call
 * results and errors matched by call id, event delivery, and refusal of a hub that reports an
 * older minor version.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Wellebex.IpaHub;

namespace IpaCommon.Tests;

/// <summary>A WebSocket peer on 127.0.0.1 playing the hub's side of the protocol.</summary>
public sealed class HubPeer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Port reads back once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
    private WebSocket m_socket;

    public HubPeer() => m_listener.Start();

    public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    public async Task AcceptAsync()
    {
        // A client that never sends its handshake fails the test in seconds, not at the run's end.
        var timeout = new CancellationTokenSource(5000).Token;
        var stream = (await m_listener.AcceptTcpClientAsync(timeout)).GetStream();
        var request = new StringBuilder();
        var buffer = new byte[1];
        // Bytes are read one at a time so that nothing past the blank line ending the request
        // headers is taken from the stream before it becomes a WebSocket.
        while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, timeout) == 1)
            request.Append((char)buffer[0]);
        var key = request.ToString().Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Split(':')[1].Trim();
        // The accept value is the base64 SHA-1 of the client's key joined with the fixed GUID that
        // the WebSocket handshake defines.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        m_socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
    }

    public Task SendAsync(params object[] message) =>
        m_socket.SendAsync(Encoding.UTF8.GetBytes(new JArray(message).ToString()), WebSocketMessageType.Text, true, CancellationToken.None);

    public async Task<JArray> ReceiveAsync()
    {
        var buffer = new byte[65536];
        // A single receive of up to 64 KiB, with a 5 s timeout, is taken as the whole message.
        var result = await m_socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return JArray.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    public void Dispose()
    {
        m_socket?.Dispose();
        m_listener.Stop();
    }
}

public class ClientTests
{
    // "localhost", not "127.0.0.1": the socket engine under WebSocket4Net drops a connect to an IP address that
    // completes at once (about one loopback connect in a hundred here), so it never sends its handshake.
    private const string HubHost = "localhost";

    [Fact]
    public async Task Client_OpensCallsAndReceivesErrorsAndEvents()
    {
        using var hub = new HubPeer();
        var client = new Client(new WebSocketClientTransport { Host = HubHost, Port = hub.Port }) { Timeout_ms = 5000 };
        var tags = new TaskCompletionSource<string>();
        client.TagAdded += tag => tags.TrySetResult(tag);

        // Accepting starts before Open so the listener is ready when the client connects; Open
        // runs on the thread pool because it returns only after the welcome arrives.
        var accepted = hub.AcceptAsync();
        var open = Task.Run(client.Open);
        await accepted;
        // The welcome is type 0, carrying a session id, "IpaHub", a version and the software
        // version; the first and last end up in SessionId and SoftwareVersion.
        await hub.SendAsync(0, "session1", "IpaHub", "2.12.3", "1.0");
        await open;
        Assert.Equal(("session1", "1.0"), (client.SessionId, client.SoftwareVersion));
        // The handler attached before Open shows up as a type 4 message naming TagAdded.
        Assert.Equal(new JArray(4, "TagAdded"), await hub.ReceiveAsync());

        // A call and its result, matched by call id.
        var call = Task.Run(client.GetSerialNumber);
        var request = await hub.ReceiveAsync();
        // A call is type 1 with a call id and the method name; the reply, type 2, echoes that id
        // along with the result.
        Assert.Equal((1, "GetSerialNumber"), ((int)request[0], (string)request[2]));
        await hub.SendAsync(2, (string)request[1], "SN123");
        Assert.Equal("SN123", await call);

        // A call error becomes the client's RemoteException.
        call = Task.Run(client.GetSerialNumber);
        request = await hub.ReceiveAsync();
        // Type 3 carries the call id, an exception type name, the message and details.
        await hub.SendAsync(3, (string)request[1], "System.InvalidOperationException", "not ready", "details");
        var error = await Assert.ThrowsAsync<RemoteException>(() => call);
        Assert.Equal("not ready", error.Message);

        // An event reaches the subscribed handler.
        await hub.SendAsync(6, "TagAdded", "Sector A");
        Assert.Equal("Sector A", await tags.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Client_RejectsOlderMinorProtocol()
    {
        using var hub = new HubPeer();
        var client = new Client(new WebSocketClientTransport { Host = HubHost, Port = hub.Port }) { Timeout_ms = 5000 };
        var accepted = hub.AcceptAsync();
        var open = Task.Run(client.Open);
        await accepted;
        // Version 2.11.9 is refused where 2.12.3 was accepted, and Open fails with
        // ProtocolException.
        await hub.SendAsync(0, "s", "IpaHub", "2.11.9", "1.0");
        await Assert.ThrowsAsync<Wellebex.IpaHub.ProtocolException>(() => open);
    }
}
