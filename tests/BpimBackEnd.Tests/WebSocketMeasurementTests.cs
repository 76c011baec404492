/*
 * Drives a time-mode measurement over the WebSocket protocol on the shared back end. The client
 * subscribes to configuration changes, attaches to simulated instrument 3 and takes control with
 * SetMaster. It sets engineering use and Time mode and turns on both transmitters. It then polls
 * every 200 ms until points appear, and checks them through GetMeasurements.
 */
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
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        // The token only bounds the polling delays: if no point ever arrives, Task.Delay throws
        // once 30 seconds have passed and the test fails.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await client.Subscribe("SystemConfigurationChanged");
        Assert.True((bool)(await client.Call("Attach", 3))!);           // SIM iBA-1800A
        // By the time Attach replies, at least one configuration-change event has already been
        // recorded.
        Assert.NotEmpty(client.Events("SystemConfigurationChanged"));
        Assert.True((bool)(await client.Call("SetMaster", true))!);
        Assert.True((bool)(await client.Call("SetUse", "Engineering"))!);
        await client.Call("SetMode", "Time");
        await client.Call("SetTxOn", "Tx1", true);
        await client.Call("SetTxOn", "Tx2", true);

        JsonArray points;
        do
        {
            await Task.Delay(200, cts.Token);
            var poll = (await client.Call("Poll"))!;
            // Every poll must report the instrument this connection is attached to.
            Assert.Equal(3, (int)poll["InstrumentId"]!);
            // Until the first point exists, any missing level gives an empty array, which keeps
            // the loop going.
            points = poll["Measurements"]?["Time"]?["Points"]?["0"]?["Items"]?.AsArray() ?? [];
        } while (points.Count == 0);
        var time = (await client.Call("GetMeasurements"))!["Time"]!;
        Assert.Equal("IM3L", (string)time["Metadata"]!["0"]!["Product"]!);
        // Every time point's Y must lie between -190 and 0 inclusive.
        Assert.All(time["Points"]!["0"]!["Items"]!.AsArray(), p => Assert.InRange((double)p!["Y"]!, -190, 0));
    }
}
