using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

/// <summary>
/// AISG and ACE calls through the running back end, over the XML API and the WebSocket protocol,
/// with no AISG modem (the simulated instruments have none) and no ACE accessory attached.
/// </summary>
public class AisgAceTests : IClassFixture<BackEndFixture>
{
    private static readonly XNamespace NS = "http://www.instruments.example";
    private readonly BackEnd m_backEnd;

    public AisgAceTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task Aisg_api_commands_need_an_instrument_and_answer_with_no_modem_node()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string baseUrl = $"http://127.0.0.1:{m_backEnd.WebPort}/api/";
        var token = (string)XDocument.Parse(await http.GetStringAsync(baseUrl + "connect")).Descendants(NS + "Token").Single();
        async Task<XElement> Get(string command) => XDocument.Parse(await http.GetStringAsync($"{baseUrl}{token}/{command}")).Descendants(NS + "Response").Single();
        static string? Error(XElement response) => (string?)response.Element(NS + "Status")?.Element(NS + "Message");

        Assert.Equal("This session is not connected to an instrument", Error(await Get("aisg.scan")));

        Assert.Null(Error(await Get("setmeasband?Integer=2")));   // SIM iBA-0901B
        Assert.Null(Error(await Get("aisg.scan")));
        Assert.Equal("false", (string)(await Get("aisg.getscanning")).Element(NS + "Boolean")!);
        Assert.Empty((await Get("aisg.getdevices")).Descendants(NS + "String"));
        Assert.Equal("Invalid AISG Power Channel selection. valid values are Off, RS485 or RF", Error(await Get("aisg.setmodempower?String=Mains")));
        Assert.Null(Error(await Get("aisg.setmodempower?String=RS485")));
        Assert.Equal("RS485", (string)(await Get("aisg.getmodempower")).Element(NS + "String")!);
        // No node is connected, so the instrument has no AISG info to give and the call fails.
        Assert.Equal("true", (string)(await Get("aisg.getinfo")).Element(NS + "Status")!.Attribute("Error")!);
    }

    [Fact]
    public async Task Aisg_and_ace_websocket_calls_give_the_code_errors_with_no_modem_or_ace()
    {
        using var ws = await WellebexTestClient.Connect(m_backEnd.WebSocketPort);
        await ws.Subscribe("PimPalSweepResult");
        var error = await ws.CallError("GetAISGModemPower");
        Assert.Equal("System.InvalidOperationException", error.Type);
        Assert.EndsWith("is not associated with an instrument", error.Summary);

        Assert.True((bool)(await ws.Call("Attach", "3"))!);   // SIM iBA-1800A
        Assert.True((bool)(await ws.Call("SetMaster", "true"))!);
        Assert.True((bool)(await ws.Call("AISGModemOpened"))!);
        await ws.Call("ScanAISG");
        Assert.False((bool)(await ws.Call("GetScanningAISG"))!);
        Assert.Empty((await ws.Call("GetAISGDevices"))!.AsArray());
        await ws.CallError("GetAISGInfo");   // no node connected: no AISG info

        // The ACE check scans USB through WMI, which exists only on Windows; no ACE is open, and a
        // sweep ends with the mode's own error.
        Assert.Equal("System.PlatformNotSupportedException", (await ws.CallError("CheckConnectedPimPal")).Type);
        Assert.Null(await ws.Call("GetConnectedAceSerialNumber"));
        // Configuration, sweep on the simulated front end's 1800 bands, sweep type 2 (StandardPim).
        await ws.Call("StartPimPalSweep", """
            {"Name":"Test","ProductOrders":[3],"OperatingTemperatureStart_degC":0,"OperatingTemperatureEnd_degC":50,"Bands":[{"Name":"B1800","Points":[]}]},
            {"PimPalBand":"B1800","Port":"Port1","Tx1Band":"1800","Tx2Band":"1800","RxBand":"1800"}, 2
            """);
        var result = await ws.WaitEvent("PimPalSweepResult");
        Assert.Equal("ACE not connected.", (string)result["Error"]!);
    }
}

/// <summary>A client of the back end's WebSocket protocol: calls, errors and subscribed events.</summary>
internal sealed class WellebexTestClient : IDisposable
{
    private readonly ClientWebSocket m_socket = new();
    private readonly CancellationTokenSource m_cts = new(TimeSpan.FromSeconds(30));
    private readonly List<JsonArray> m_events = new();
    private int m_callId;

    public static async Task<WellebexTestClient> Connect(int port)
    {
        var client = new WellebexTestClient();
        await client.m_socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), client.m_cts.Token);
        await client.Receive();   // welcome
        return client;
    }

    public Task Subscribe(string name) => Send($"[4,\"{name}\"]");

    public async Task<JsonNode?> Call(string name, string args = "")
    {
        var reply = await Reply(name, args);
        Assert.True((int)reply[0]! == 2, reply.ToJsonString());
        return reply[2];
    }

    public async Task<(string Type, string Summary)> CallError(string name, string args = "")
    {
        var reply = await Reply(name, args);
        Assert.Equal(3, (int)reply[0]!);
        return ((string)reply[2]!, (string)reply[3]!);
    }

    /// <summary>The payload of the first event of that name received so far or next.</summary>
    public async Task<JsonNode> WaitEvent(string name)
    {
        while (true)
        {
            var found = m_events.FirstOrDefault(e => (string)e[1]! == name);
            if (found != null)
            {
                m_events.Remove(found);
                return found[2]!;
            }
            var message = await Receive();
            if ((int)message[0]! == 6)
                m_events.Add(message);
        }
    }

    private async Task<JsonArray> Reply(string name, string args)
    {
        string id = "c" + ++m_callId;
        await Send($"[1,\"{id}\",\"{name}\"{(args == "" ? "" : "," + args)}]");
        while (true)
        {
            var message = await Receive();
            if ((int)message[0]! == 6)
                m_events.Add(message);
            else if ((string)message[1]! == id)
                return message;
        }
    }

    private Task Send(string json) => m_socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, m_cts.Token);

    private async Task<JsonArray> Receive()
    {
        var buffer = new byte[1 << 20];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await m_socket.ReceiveAsync(buffer, m_cts.Token);
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    public void Dispose()
    {
        m_socket.Dispose();
        m_cts.Dispose();
    }
}
