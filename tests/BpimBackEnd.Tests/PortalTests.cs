using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

/// <summary>
/// PortalClient: the server's record of a WebSocket connection attached to no instrument (the PIM
/// Portal's view), holding that connection's own notifications. It makes no outgoing HTTP calls and
/// has no address setting.
/// </summary>
public class PortalTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public PortalTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task A_detached_connection_is_a_portal_client_again_and_gets_its_notification_events()
    {
        await using var ws = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await ws.Subscribe("NotificationAdded");
        Assert.True((bool)(await ws.Call("Attach", 1))!);   // SIM iBA-0703A
        await ws.Call("Detach");

        await ws.Call("AddNotification", JsonNode.Parse("""{"Type":"Message","Title":"Back in the portal","Summary":"s","Details":""}"""));
        var added = (await ws.WaitForEvent("NotificationAdded"))[2]!;
        Assert.Equal("Back in the portal", (string)added["Title"]!);
        Assert.Contains((await ws.Call("GetNotifications"))!.AsArray(), n => (string)n!["Title"]! == "Back in the portal");
    }

    [Fact]
    public async Task Instruments_renamed_and_grouped_from_a_portal_connection_are_read_back_after_a_restart()
    {
        string appData = Path.Combine(Path.GetTempPath(), "bpim-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var backEnd = new BackEnd(appData))
            {
                await using var ws = await BpimClient.Connect(backEnd.WebSocketPort);
                await ws.Call("RenameInstrument", 5, "Roof sector A");
                await ws.Call("AddInstrumentGroup", "Mast", "Combined", new[] { 4, 5 });
            }
            using var restarted = new BackEnd(appData);
            await using var client = await BpimClient.Connect(restarted.WebSocketPort);
            var configuration = (await client.Call("GetSystemConfiguration"))!;
            var instruments = configuration["Instruments"]!.AsObject();
            Assert.Equal(7, instruments.Count);
            Assert.Equal("Roof sector A", (string)instruments["5"]!["Name"]!);
            var group = Assert.Single(configuration["InstrumentGroups"]!.AsObject()).Value!;
            Assert.Equal("Mast", (string)group["Name"]!);
            Assert.Equal([4, 5], group["InstrumentIds"]!.AsArray().Select(i => (int)i!));
        }
        finally
        {
            BackEnd.DeleteAppData(appData);
        }
    }
}

/// <summary>
/// A custom-features file whose signing key has been cut out, loaded by the server at its start:
/// the licensed feature stays off for the clients.
/// </summary>
public class LicensedFeatureTests
{
    [Fact]
    public async Task A_feature_file_with_its_key_removed_grants_nothing_to_the_clients()
    {
        using var backEnd = new BackEnd(prepare: dir => new XElement("ServerCustomFeatures",
                new XElement("Version", 1),
                new XElement("CustomFeatureKeys", new XElement("CustomFeature", new XAttribute("Key", "HuaweiPimFinder"))))
            .Save(Path.Combine(dir, "ServerCustomFeatures.xml")));
        await using var ws = await BpimClient.Connect(backEnd.WebSocketPort);
        Assert.False((bool)(await ws.Call("GetSystemConfiguration"))!["CustomFeatures"]!["GalvorioPimFinder"]!);
    }
}
