/*
 * Talks to the WebSocket server with a raw ClientWebSocket to check its message framing. Every
 * message is a JSON array whose first element is a type code: 0 for the welcome the server sends
 * on connect, 1 for a call and 2 for a reply. A reply echoes the call's id as its second element
 * and carries the result as its third.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

public class WebSocketTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public WebSocketTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>
    /// Reads one whole message, appending each frame from a 64 KiB buffer until EndOfMessage, then
    /// parses it as a JSON array; a receive still pending after 20 seconds is cancelled.
    /// </summary>
    private static async Task<JsonArray> Receive(ClientWebSocket client)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await client.ReceiveAsync(buffer, cts.Token);
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    [Fact]
    public async Task Welcome_then_GetSystemConfiguration_lists_the_simulated_instruments()
    {
        using var client = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{m_backEnd.WebSocketPort}/"), cts.Token);

        var welcome = await Receive(client);
        Assert.Equal(0, (int)welcome[0]!);
        // From index 2 onward the welcome names the protocol, its version and the server's
        // software version; element 1 is not checked.
        Assert.Equal(["BPIM", "2.2", m_backEnd.Server.SoftwareVersion], welcome.Skip(2).Select(n => (string)n!));

        // The call is sent as one text frame shaped [1, id, method], with the id c1 chosen by the
        // client.
        await client.SendAsync(Encoding.UTF8.GetBytes("""[1, "c1", "GetSystemConfiguration"]"""), WebSocketMessageType.Text, true, cts.Token);
        var reply = await Receive(client);
        Assert.Equal(2, (int)reply[0]!);
        Assert.Equal("c1", (string)reply[1]!);
        var config = reply[2]!;
        // The configuration reports the FastCGI port this back end actually listens on.
        Assert.Equal(m_backEnd.FastCgiPort, (int)config["ServerPorts"]!["FastCgiServer"]!);
        var instruments = config["Instruments"]!.AsObject().Select(p => p.Value!).ToList();
        // The simulated setup lists seven instruments, each of type Simulated.
        Assert.Equal(7, instruments.Count);
        Assert.All(instruments, i => Assert.Equal("Simulated", (string)i["InstrumentType"]!));
        Assert.Contains(instruments, i => (string)i["TransceiverSerialNumber"]! == "SIM_1800A");
    }
}
