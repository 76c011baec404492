using System.Text.Json.Nodes;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform.Pim;

namespace BpimBackEnd.Tests;

/// <summary>
/// The measurement modes over the WebSocket protocol, each test on its own simulated instrument.
/// </summary>
public class ModeWebSocketTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public ModeWebSocketTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>A client in control of one instrument (Attach, SetMaster).</summary>
    private async Task<BpimClient> Control(int instrumentId)
    {
        var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        Assert.True((bool)(await client.Call("Attach", instrumentId))!);
        Assert.True((bool)(await client.Call("SetMaster", true))!);
        return client;
    }

    private static JsonArray Points(JsonNode poll) =>
        poll["Measurements"]?["SpectrumMonitor"]?["Points"]?["0"]?["Items"]?.AsArray() ?? [];

    private static JsonNode NarrowRxSweep => JsonNode.Parse("""{"RxSweepRange_kHz":{"Start":1720000,"End":1730000},"RxSweepStep_kHz":1000}""")!;

    [Fact]
    public async Task Spectrum_monitor_in_engineering_use_sweeps_the_rx_range_continuously()
    {
        await using var c = await Control(3);                                             // SIM iBA-1800A, Rx 1710-1785 MHz
        Assert.True((bool)(await c.Call("SetUse", "Engineering"))!);
        // The range is set before the mode starts sweeping: the simulated sweeper lets a running
        // sweep go on when it is stopped and restarted within one of its points.
        await c.Call("Configure", NarrowRxSweep);
        await c.Call("SetMode", "SpectrumMonitor");

        // A poll holds the latest point at each of the trace's 11 places, so a poll that a busy
        // machine delays past a whole sweep sees later points in place of earlier ones.
        var points = new List<double>();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (points.Count(x => x == 1720000) < 2)                                 // the sweep starts again
        {
            await Task.Delay(200, deadline.Token);
            points.AddRange(Points((await c.Call("Poll"))!).Select(p => (double)p!["X"]!));
        }
        Assert.Equal(1720000, points[0]);
        Assert.Equal(Enumerable.Range(0, 11).Select(i => 1720000.0 + 1000 * i), points.Distinct().Order());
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
        await using var c = await Control(4);                                             // SIM iBA-1800C
        Assert.True((bool)(await c.Call("SetUse", "Production"))!);
        await c.Call("SetMode", "SpectrumMonitor");
        await c.Call("Configure", NarrowRxSweep);                                   // waits for Trigger: no restart
        await Task.Delay(500);
        Assert.Empty(Points((await c.Call("Poll"))!));

        await c.Call("Trigger", false, false, false);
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
        await using var c = await Control(7);                                             // SIM iBA-3501D, no RTF in its configuration
        await c.Call("SetMode", "Rtf");
        Assert.Equal("Rtf", (string)(await c.Call("GetMode"))!);
        Assert.Equal("RTF is not supported by this instrument.", (string)(await c.Call("Configure", new JsonObject()))!["ConfigurationErrorMessage"]!);
        Assert.False((bool)(await c.Call("CalibrateDTP"))!);
        var trigger = await Assert.ThrowsAsync<BpimCallException>(() => c.Call("Trigger", false, false, false));
        Assert.Equal("Mode must be successfully configured before Trigger can be called. RTF is not supported by this instrument.", trigger.Message);
        Assert.Contains((await c.Call("GetNotifications"))!.AsArray(),
            n => (string)n!["Details"]! == "RTF Mode needs to be configured correctly before DTP calibration can be performed");
    }

    [Fact]
    public async Task PimPal_mode_without_standards_answers_the_codes_own_error()
    {
        await using var c = await Control(6);
        await c.Call("SetMode", "PimPal");
        Assert.Equal("Calibration", (string)(await c.Call("Poll"))!["Use"]!);
        await c.Call("StartPimPalStep", "Port1", "Load1");
        // The step starts on its own task, which raises the notification.
        static bool Failed(JsonNode? n) => (string)n!["Title"]! == "ACE Sweep Failed" && (string)n["Summary"]! == "Unable to start this step. ACE mode has not been initialised";
        JsonArray notifications;
        for (int i = 0; !(notifications = (await c.Call("GetNotifications"))!.AsArray()).Any(Failed) && i < 100; i++)
            await Task.Delay(100);
        Assert.Contains(notifications, Failed);
    }

    [Fact]
    public async Task Stopping_the_PimPal_sweep_outside_PimPal_mode_stops_nothing()
    {
        await using var c = await Control(2);
        Assert.NotEqual("PimPal", (string)(await c.Call("GetMode"))!);
        await c.Call("StopPimPalSweep");                                            // threw NullReferenceException
    }

    [Fact]
    public async Task PimPal_load_steps_collect_residual_pim_results()
    {
        await using var c = await Control(5);
        await c.Call("SetMode", "PimPal");
        // A band with no points fits every band combination, so each port gets its four steps.
        const string configuration = """<CharacterisationConfiguration Name="Test"><ProductOrders><Order>3</Order></ProductOrders><Bands><Band Name="B"><Points /></Band></Bands></CharacterisationConfiguration>""";
        Assert.True((bool)(await c.Call("InitialisePimPalFieldSteps", configuration, "1.0", null!))!);
        // Read in the process: GetPimPalFieldSteps over the protocol sends no reply for steps not
        // yet run (their Current sweep and AllResults throw when serialised).
        var steps = m_backEnd.Server.GetPimPalFieldSteps(c.ConnectionId)[FrontPort.Port1];
        Assert.NotNull(steps[CalStepId.Load1].Results.ResidualPimResults);
        Assert.NotNull(steps[CalStepId.Source1].Results.StandardPimResults);
    }
}
