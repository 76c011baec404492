using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gardezo.BpimCommon;

namespace BpimCommon.Tests;

public sealed class ServerTests : IAsyncLifetime
{
    private TestServer m_server = null!;
    private readonly ClientWebSocket m_client = new ClientWebSocket();

    public async Task InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        m_server = new TestServer(port);
        m_server.Configuration.ServerPorts.WebSocketServer = port;
        m_server.Configuration.EnableSimulatedInstruments = true;
        m_server.Configuration.Instruments[1] = new SystemConfiguration.Instrument { Name = "Bench", InstrumentType = InstrumentType.Simulated };
        m_server.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await m_client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), cts.Token);
    }

    public Task DisposeAsync()
    {
        m_client.Dispose();
        m_server.Stop();
        return Task.CompletedTask;
    }

    private Task Send(string json) =>
        m_client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    private async Task<JsonArray> Receive()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[65536];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await m_client.ReceiveAsync(buffer, cts.Token);
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    [Fact]
    public async Task Welcome_then_call_returns_the_system_configuration()
    {
        var welcome = await Receive();
        Assert.Equal(0, (int)welcome[0]!);
        Assert.Equal(16, ((string)welcome[1]!).Length);
        Assert.Equal(["BPIM", "2.2", "1.2.3"], welcome.Skip(2).Select(n => (string)n!));

        await Send("""[1, "c1", "GetSystemConfiguration"]""");
        var reply = await Receive();
        Assert.Equal(2, (int)reply[0]!);
        Assert.Equal("c1", (string)reply[1]!);
        var config = reply[2].Deserialize<SystemConfiguration>()!;
        Assert.Equal(m_server.Configuration.ServerPorts.WebSocketServer, config.ServerPorts.WebSocketServer);
        Assert.Equal(9000, config.ServerPorts.FastCgiServer);
        Assert.True(config.EnableSimulatedInstruments);
        Assert.Equal("Bench", config.Instruments[1].Name);
        Assert.Equal("Simulated", (string)reply[2]!["Instruments"]!["1"]!["InstrumentType"]!);
    }

    [Fact]
    public async Task Unknown_call_gets_a_call_error_with_the_same_id()
    {
        await Receive();
        await Send("""[1, "c2", "NoSuchCall", 1]""");
        var reply = await Receive();
        Assert.Equal(3, (int)reply[0]!);
        Assert.Equal("c2", (string)reply[1]!);
        Assert.Contains("NoSuchCall", (string)reply[3]!);
    }

    [Fact]
    public async Task Subscribed_event_reaches_the_client()
    {
        await Receive();
        await Send("""[4, "NotificationAdded"]""");
        // Messages are handled on separate tasks, so the call is repeated until the
        // subscription has been taken in before it.
        for (int i = 0; i < 20; i++)
        {
            await Send($$"""[1, "n{{i}}", "AddNotification", {"Type": "Alarm", "Title": "Hot", "Summary": "s", "Details": ""}]""");
            var first = await Receive();
            if ((int)first[0]! == 6)
            {
                Assert.Equal("NotificationAdded", (string)first[1]!);
                Assert.Equal("Hot", (string)first[2]!["Title"]!);
                Assert.Equal("Alarm", (string)first[2]!["Type"]!);
                var reply = await Receive();
                Assert.Equal(2, (int)reply[0]!);
                return;
            }
            Assert.Equal(2, (int)first[0]!);
        }
        Assert.Fail("NotificationAdded never arrived");
    }
}
