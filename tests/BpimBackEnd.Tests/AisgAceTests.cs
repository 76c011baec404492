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
        await using var ws = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await ws.Subscribe("PimPalSweepResult");
        var error = await Assert.ThrowsAsync<BpimCallException>(() => ws.Call("GetAISGModemPower"));
        Assert.Equal("System.InvalidOperationException", error.Type);
        Assert.EndsWith("is not associated with an instrument", error.Message);

        Assert.True((bool)(await ws.Call("Attach", 3))!);   // SIM iBA-1800A
        Assert.True((bool)(await ws.Call("SetMaster", true))!);
        Assert.True((bool)(await ws.Call("AISGModemOpened"))!);
        await ws.Call("ScanAISG");
        Assert.False((bool)(await ws.Call("GetScanningAISG"))!);
        Assert.Empty((await ws.Call("GetAISGDevices"))!.AsArray());
        await Assert.ThrowsAsync<BpimCallException>(() => ws.Call("GetAISGInfo"));   // no node connected: no AISG info

        // The ACE check scans USB through WMI, which exists only on Windows; no ACE is open, and a
        // sweep ends with the mode's own error.
        Assert.Equal("System.PlatformNotSupportedException", (await Assert.ThrowsAsync<BpimCallException>(() => ws.Call("CheckConnectedPimPal"))).Type);
        Assert.Null(await ws.Call("GetConnectedAceSerialNumber"));
        // Configuration, sweep on the simulated front end's 1800 bands, sweep type 2 (StandardPim).
        await ws.Call("StartPimPalSweep",
            JsonNode.Parse("""{"Name":"Test","ProductOrders":[3],"OperatingTemperatureStart_degC":0,"OperatingTemperatureEnd_degC":50,"Bands":[{"Name":"B1800","Points":[]}]}"""),
            JsonNode.Parse("""{"PimPalBand":"B1800","Port":"Port1","Tx1Band":"1800","Tx2Band":"1800","RxBand":"1800"}"""), 2);
        var result = (await ws.WaitForEvent("PimPalSweepResult"))[2]!;
        Assert.Equal("ACE not connected.", (string)result["Error"]!);
    }
}
