using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

/// <summary>
/// A measurement over the WebSocket protocol on a simulated iBA (needs
/// Configuration/State/000-iBA-*.xml).
/// </summary>
public class WebSocketMeasurementTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public WebSocketMeasurementTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task Attach_master_time_mode_and_tx_on_give_measurements_and_events()
    {
        using var client = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{m_backEnd.WebSocketPort}/"), cts.Token);
        var events = new List<JsonArray>();
        async Task<JsonArray> Receive()
        {
            var buffer = new byte[1 << 20];
            var text = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await client.ReceiveAsync(buffer, cts.Token);
                text.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return JsonNode.Parse(text.ToArray())!.AsArray();
        }
        Task Send(string json) => client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cts.Token);
        int n = 0;
        async Task<JsonNode?> Call(string name, string args = "")
        {
            string id = "c" + ++n;
            await Send($"[1,\"{id}\",\"{name}\"{args}]");
            while (true)
            {
                var message = await Receive();
                if ((int)message[0]! == 6)
                    events.Add(message);
                else if ((string)message[1]! == id)
                {
                    Assert.Equal(2, (int)message[0]!);
                    return message[2];
                }
            }
        }

        await Receive();
        await Send("""[4,"SystemConfigurationChanged"]""");
        Assert.True((bool)(await Call("Attach", ",3"))!);           // SIM iBA-1800A
        Assert.Contains(events, e => (string)e[1]! == "SystemConfigurationChanged");
        Assert.True((bool)(await Call("SetMaster", ",true"))!);
        Assert.True((bool)(await Call("SetUse", ",\"Engineering\""))!);
        await Call("SetMode", ",\"Time\"");
        await Call("SetTxOn", ",\"Tx1\",true");
        await Call("SetTxOn", ",\"Tx2\",true");

        JsonArray points;
        do
        {
            await Task.Delay(200, cts.Token);
            var poll = (await Call("Poll"))!;
            Assert.Equal(3, (int)poll["InstrumentId"]!);
            points = poll["Measurements"]?["Time"]?["Points"]?["0"]?["Items"]?.AsArray() ?? [];
        } while (points.Count == 0);
        var time = (await Call("GetMeasurements"))!["Time"]!;
        Assert.Equal("IM3L", (string)time["Metadata"]!["0"]!["Product"]!);
        Assert.All(time["Points"]!["0"]!["Items"]!.AsArray(), p => Assert.InRange((double)p!["Y"]!, -190, 0));
    }
}
