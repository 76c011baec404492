using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

/// <summary>
/// The measurement modes over the WebSocket protocol, each test on its own simulated instrument.
/// </summary>
public class ModeWebSocketTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public ModeWebSocketTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>A client in control of one instrument (Attach, SetMaster).</summary>
    private async Task<ModeClient> Control(int instrumentId)
    {
        var client = await ModeClient.Open(m_backEnd.WebSocketPort);
        Assert.True((bool)(await client.Call("Attach", $",{instrumentId}"))!);
        Assert.True((bool)(await client.Call("SetMaster", ",true"))!);
        return client;
    }

    private static JsonArray Points(JsonNode poll) =>
        poll["Measurements"]?["SpectrumMonitor"]?["Points"]?["0"]?["Items"]?.AsArray() ?? [];

    private const string NarrowRxSweep = """,{"RxSweepRange_kHz":{"Start":1720000,"End":1730000},"RxSweepStep_kHz":1000}""";

    [Fact]
    public async Task Spectrum_monitor_in_engineering_use_sweeps_the_rx_range_continuously()
    {
        using var c = await Control(3);                                             // SIM iBA-1800A, Rx 1710-1785 MHz
        Assert.True((bool)(await c.Call("SetUse", ",\"Engineering\""))!);
        // The range is set before the mode starts sweeping: the simulated sweeper lets a running
        // sweep go on when it is stopped and restarted within one of its points.
        await c.Call("Configure", NarrowRxSweep);
        await c.Call("SetMode", ",\"SpectrumMonitor\"");

        var points = new List<double>();
        while (points.Count < 15)                                                   // more than one 11-point sweep
        {
            await Task.Delay(200);
            points.AddRange(Points((await c.Call("Poll"))!).Select(p => (double)p!["X"]!));
        }
        Assert.Equal(Enumerable.Range(0, 15).Select(i => 1720000.0 + 1000 * (i % 11)), points.Take(15));
        var metadata = (await c.Call("GetMeasurements"))!["SpectrumMonitor"]!["Metadata"]!["0"]!;
        Assert.Equal("Spectrum", (string)metadata["Type"]!);
        Assert.Equal(11, (int)metadata["PointCount"]!);
    }

    /// <summary>
    /// In production use the sweep waits for Trigger and stops when finished; a client that only
    /// sets the mode sees no spectrum (the "no measurements after 2 s" seen before).
    /// </summary>
    [Fact]
    public async Task Spectrum_monitor_in_production_use_sweeps_once_per_trigger()
    {
        using var c = await Control(4);                                             // SIM iBA-1800C
        Assert.True((bool)(await c.Call("SetUse", ",\"Production\""))!);
        await c.Call("SetMode", ",\"SpectrumMonitor\"");
        await c.Call("Configure", NarrowRxSweep);                                   // waits for Trigger: no restart
        await Task.Delay(500);
        Assert.Empty(Points((await c.Call("Poll"))!));

        await c.Call("Trigger", ",false,false,false");
        var points = new List<double>();
        bool finished = false;
        while (!finished)
        {
            await Task.Delay(200);
            var poll = (await c.Call("Poll"))!;
            points.AddRange(Points(poll).Select(p => (double)p!["X"]!));
            finished = (bool?)poll["Measurements"]?["SpectrumMonitor"]?["Finished"] == true;
        }
        Assert.Equal(Enumerable.Range(0, 11).Select(i => 1720000.0 + 1000 * i), points);
        await Task.Delay(300);
        Assert.Empty(Points((await c.Call("Poll"))!));                             // no new sweep without a new trigger
    }

    [Fact]
    public async Task Rtf_mode_without_an_rtf_unit_answers_the_codes_own_errors()
    {
        using var c = await Control(7);                                             // SIM iBA-3501D, no RTF in its configuration
        await c.Call("SetMode", ",\"Rtf\"");
        Assert.Equal("Rtf", (string)(await c.Call("GetMode"))!);
        Assert.Equal("RTF is not supported by this instrument.", (string)(await c.Call("Configure", ",{}"))!["ConfigurationErrorMessage"]!);
        Assert.False((bool)(await c.Call("CalibrateDTP"))!);
        var trigger = await c.CallMessage("Trigger", ",false,false,false");
        Assert.Equal(3, (int)trigger[0]!);
        Assert.Equal("Mode must be successfully configured before Trigger can be called. RTF is not supported by this instrument.", (string)trigger[3]!);
        Assert.Contains((await c.Call("GetNotifications"))!.AsArray(),
            n => (string)n!["Details"]! == "RTF Mode needs to be configured correctly before DTP calibration can be performed");
    }

    [Fact]
    public async Task PimPal_mode_without_standards_answers_the_codes_own_error()
    {
        using var c = await Control(6);
        await c.Call("SetMode", ",\"PimPal\"");
        Assert.Equal("Calibration", (string)(await c.Call("Poll"))!["Use"]!);
        await c.Call("StartPimPalStep", ",\"Port1\",\"Load1\"");
        Assert.Contains((await c.Call("GetNotifications"))!.AsArray(),
            n => (string)n!["Title"]! == "ACE Sweep Failed" && (string)n["Summary"]! == "Unable to start this step. ACE mode has not been initialised");
    }
}

/// <summary>A WebSocket client of the Wellebex.Bpim protocol making calls as a client would.</summary>
public sealed class ModeClient : IDisposable
{
    private readonly ClientWebSocket m_client = new();
    private readonly CancellationTokenSource m_cts = new(TimeSpan.FromSeconds(60));
    private int m_calls;

    public static async Task<ModeClient> Open(int port)
    {
        var client = new ModeClient();
        await client.m_client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), client.m_cts.Token);
        await client.Receive();                                                      // welcome
        return client;
    }

    private async Task<JsonArray> Receive()
    {
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await m_client.ReceiveAsync(buffer, m_cts.Token);
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    /// <summary>The reply to a call, [2, id, result] or [3, id, error...]; events in between are skipped.</summary>
    public async Task<JsonArray> CallMessage(string name, string args = "")
    {
        string id = "m" + ++m_calls;
        await m_client.SendAsync(Encoding.UTF8.GetBytes($"[1,\"{id}\",\"{name}\"{args}]"), WebSocketMessageType.Text, true, m_cts.Token);
        while (true)
        {
            var message = await Receive();
            if ((int)message[0]! != 6 && (string)message[1]! == id)
                return message;
        }
    }

    public async Task<JsonNode?> Call(string name, string args = "")
    {
        var reply = await CallMessage(name, args);
        Assert.True((int)reply[0]! == 2, reply.ToJsonString());
        return reply[2];
    }

    public void Dispose()
    {
        m_client.Dispose();
        m_cts.Dispose();
    }
}
