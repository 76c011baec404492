/*
 * Drives instruments and instrument groups on the simulated back end through the WebSocket client
 * and the XML API. Most tests share the fixture's back end, so changes they make to names, groups,
 * locks and masters remain for later tests in the class. Tests that need a fresh state or change
 * settings build their own BackEnd and dispose it. One test runs a small HTTP listener on loopback
 * as a device at an address that has no instrument file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Gardezo.BpimCommon;

namespace BpimBackEnd.Tests;

/// <summary>
/// Instruments and instrument groups as clients drive them: the WebSocket protocol (and the XML
/// API where the job is an API command) on the simulated instruments.
/// </summary>
public class InstrumentTests : IClassFixture<BackEndFixture>
{
    private static readonly XNamespace NS = "http://www.instruments.example";
    /// <summary>
    /// The message the server gives when a connection that is not master makes a controlling call.
    /// </summary>
    private const string ControlError = "Non-controlling client cannot perform this operation";
    private readonly BackEnd m_backEnd;

    public InstrumentTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>
    /// Connects on every call, so each command runs in a new session and session state set by one
    /// command is not there for the next.
    /// </summary>
    private static async Task<XElement> Api(BackEnd backEnd, string command)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string Url(string path) => $"http://127.0.0.1:{backEnd.WebPort}/api/{path}";
        var token = (string)XDocument.Parse(await http.GetStringAsync(Url("connect"))).Descendants(NS + "Token").Single();
        return XDocument.Parse(await http.GetStringAsync(Url($"{token}/{command}"))).Descendants(NS + "Response").Single();
    }

    /// <summary>
    /// Null when the Response has no Status or the Status has no Message, which the tests take as
    /// success.
    /// </summary>
    private static string? ApiError(XElement response) => (string?)response.Element(NS + "Status")?.Element(NS + "Message");

    [Fact]
    public void Instrument_whose_transceiver_reports_no_power_is_listed_as_NoPower()
    {
        // Its own back end, since the test sets module statuses directly in the configuration.
        using var backEnd = new BackEnd();
        var configuration = backEnd.Server.SystemConfiguration;
        // The first instrument whose transceiver and front end both exist in the configuration, so
        // both statuses can be set.
        var instrument = configuration.Instruments.Values.First(i =>
            configuration.Transceivers.ContainsKey(i.TransceiverSerialNumber) && configuration.FrontEnds.ContainsKey(i.FrontEndDeviceId));
        // The transceiver without power, the front end available.
        configuration.Transceivers[instrument.TransceiverSerialNumber].Status = ModuleStatus.NoPower;
        configuration.FrontEnds[instrument.FrontEndDeviceId].Status = ModuleStatus.Available;

        // Asks the server to reevaluate statuses; the instrument must come out NoPower from its
        // transceiver even though the front end is Available.
        backEnd.Server.InstrumentStatusChanged();

        Assert.Equal(ModuleStatus.NoPower, instrument.Status);
    }

    [Fact]
    public async Task Group_over_the_websocket_is_added_renamed_changed_attached_polled_and_removed()
    {
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        async Task<JsonObject> Groups() => (await client.Call("GetSystemConfiguration"))!["InstrumentGroups"]!.AsObject();

        // A multi-band group with three ids is refused, and the next assertion shows no group was
        // added.
        var error = await Assert.ThrowsAsync<BpimCallException>(() => client.Call("AddInstrumentGroup", "Bad", "MultiBand", new[] { 1, 2, 4 }));
        Assert.Equal("A multi-band instrument group must have exactly two instruments.", error.Message);
        Assert.Empty(await Groups());

        Assert.Equal("Line A", (string)(await client.Call("AddInstrumentGroup", "Line A", "Combined", new[] { 1, 2 }))!["Name"]!);
        // The group's id is its key in InstrumentGroups, and later calls use it.
        int id = int.Parse(Assert.Single(await Groups()).Key);
        await client.Call("RenameInstrumentGroup", id, "Line B");
        await client.Call("AddInstrumentToGroup", id, 4);
        await client.Call("RemoveInstrumentFromGroup", id, 1);
        var group = (await Groups())[id.ToString()]!;
        Assert.Equal("Line B", (string)group["Name"]!);
        // Starting from {1, 2}, adding 4 and removing 1 leaves [2, 4], in that order.
        Assert.Equal([2, 4], group["InstrumentIds"]!.AsArray().Select(i => (int)i!));

        // Attach takes the group id here; renaming while attached takes effect, as the group
        // configuration read back shows.
        Assert.True((bool)(await client.Call("Attach", id))!);
        await client.Call("RenameInstrumentGroup", id, "Line C");
        var configuration = (await client.Call("GetInstrumentGroupConfiguration"))!;
        Assert.Equal("Line C", (string)configuration["Name"]!);
        // Members are object keys; ordering them makes the check independent of key order.
        Assert.Equal(["2", "4"], configuration["Instruments"]!.AsObject().Select(p => p.Key).Order());
        var poll = (await client.Call("GroupPoll"))!;
        // The connection that attached first is master of the group, the group is locked, and each
        // member instrument reports the same master.
        Assert.Equal(client.ConnectionId, (string)poll["Master"]!);
        Assert.True((bool)poll["Locked"]!);
        Assert.Equal(["2", "4"], poll["InstrumentPollData"]!.AsObject().Select(p => p.Key).Order());
        Assert.All(poll["InstrumentPollData"]!.AsObject(), p => Assert.Equal(client.ConnectionId, (string)p.Value!["Master"]!));
        await using (var other = await BpimClient.Connect(m_backEnd.WebSocketPort))
        {
            // A second connection may attach, but SetMaster returns false while the first holds
            // the lock, and the master stays unchanged.
            Assert.True((bool)(await other.Call("Attach", id))!);
            Assert.False((bool)(await other.Call("SetMaster", true))!);
            Assert.Equal(client.ConnectionId, (string)(await other.Call("GroupPoll"))!["Master"]!);
            await other.Call("Detach");
        }

        // Removal is refused while a connection is attached; after Detach the group has no master,
        // and removal succeeds.
        error = await Assert.ThrowsAsync<BpimCallException>(() => client.Call("RemoveInstrumentGroup", id));
        Assert.Equal($"Cannot remove instrument group {id} (Line C) while it is in use.", error.Message);
        await client.Call("Detach");
        Assert.Null((await client.Call("GroupPoll"))!["Master"]);
        await client.Call("RemoveInstrumentGroup", id);
        Assert.Empty(await Groups());
    }

    [Fact]
    public async Task Startinstruments_starts_every_simulated_instrument()
    {
        // Its own back end: the other tests here attach and detach instruments.
        using var backEnd = new BackEnd();
        // After startinstruments over the API, all seven listed analyzers must report InUse.
        Assert.Null(ApiError(await Api(backEnd, "startinstruments")));
        var analyzers = (await Api(backEnd, "getanalyzers")).Descendants(NS + "Analyzer").ToList();
        Assert.Equal(7, analyzers.Count);
        Assert.All(analyzers, a => Assert.Equal("InUse", (string)a.Attribute("InstrumentState")!));
    }

    [Fact]
    public async Task Addiqa_at_an_address_with_no_iqa_file_adds_no_instrument_and_removeiqa_removes_by_serial()
    {
        // A web server at the iQA's address that has no Instrument.xml and notes what it is asked.
        int port = ClosedPort();
        string address = $"127.0.0.1:{port}";
        using var iqa = new HttpListener();
        iqa.Prefixes.Add($"http://{address}/");
        iqa.Start();
        var asked = new List<string>();
        // The background loop answers every request with 404 and records its path; it ends when
        // disposal closes the listener and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var context = await iqa.GetContextAsync();
                    lock (asked) asked.Add(context.Request.Url!.AbsolutePath);
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        });
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        int before = m_backEnd.Server.SystemConfiguration.Instruments.Count;

        // The XML API's addiqa takes the instrument path, the IPv4 and the IPv6 address.
        Assert.Null(ApiError(await Api(m_backEnd, $"addiqa?String=Roof&String={address}&String=")));
        // One addiqa call is expected to request /Instrument.xml exactly twice.
        lock (asked) Assert.Equal(["/Instrument.xml", "/Instrument.xml"], asked);
        // With no instrument file at the address, the model comes back as an empty string.
        Assert.Equal("", (string)(await client.Call("GetIqaModel", address))!);
        // AddIqa returns an object with no Name or TransceiverSerialNumber, meaning no instrument
        // was created.
        var added = (await client.Call("AddIqa", address, "iQA-1800", "Roof"))!;
        Assert.Null(added["Name"]);
        Assert.Null(added["TransceiverSerialNumber"]);
        await client.Call("RemoveIqa", address);

        // removeiqa takes a serial number: the iQA saved under that serial is removed.
        string saved = Path.Combine(m_backEnd.AppDataPath, "iQA", "Instruments", $"Instrument_{address}.xml");
        // Writes a saved iQA file named after the address and holding serial IQ0001, so that
        // removeiqa by that serial has a file to delete.
        File.WriteAllText(saved, "<Instrument><SerialNumber>IQ0001</SerialNumber></Instrument>");
        Assert.Null(ApiError(await Api(m_backEnd, "removeiqa?String=IQ0001")));
        Assert.False(File.Exists(saved));

        // The instrument count is back where it began, and no transceiver of type Iqa remains.
        Assert.Equal(before, m_backEnd.Server.SystemConfiguration.Instruments.Count);
        Assert.DoesNotContain(m_backEnd.Server.SystemConfiguration.Transceivers.Values, t => t.InstrumentType == Gardezo.BpimCommon.InstrumentType.Iqa);
    }

    [Fact]
    public async Task Renameinstrument_renames_by_id_or_serial_and_refuses_an_unknown_instrument()
    {
        var instruments = m_backEnd.Server.SystemConfiguration.Instruments;
        // Finds the id of SIM_3501D so that the rename by serial can be checked through the
        // id-keyed dictionary.
        int bySerial = instruments.Single(i => i.Value.TransceiverSerialNumber == "SIM_3501D").Key;

        // renameinstrument takes either an Integer id or a String serial, followed by the new
        // name.
        Assert.Null(ApiError(await Api(m_backEnd, "renameinstrument?Integer=6&String=Bench%206")));
        Assert.Null(ApiError(await Api(m_backEnd, "renameinstrument?String=SIM_3501D&String=Mast")));
        Assert.Equal("Bench 6", instruments[6].Name);
        Assert.Equal("Mast", instruments[bySerial].Name);

        // An unknown id and an unknown serial give different messages, each naming the field that
        // was used.
        Assert.Equal("Unable to rename instrument. The instrument with ID 99 was not found",
            ApiError(await Api(m_backEnd, "renameinstrument?Integer=99&String=Nobody")));
        Assert.Equal("Unable to rename instrument. The instrument with SerialNumber SIM_NONE was not found",
            ApiError(await Api(m_backEnd, "renameinstrument?String=SIM_NONE&String=Nobody")));
    }

    [Fact]
    public async Task One_connection_is_master_the_other_is_refused_until_unlockallinstruments()
    {
        await using var first = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await using var second = await BpimClient.Connect(m_backEnd.WebSocketPort);
        // Both connections attach to instrument 5; the first to attach is master, and the
        // instrument is locked.
        Assert.True((bool)(await first.Call("Attach", 5))!);
        Assert.True((bool)(await second.Call("Attach", 5))!);

        var poll = (await second.Call("Poll"))!;
        Assert.Equal(first.ConnectionId, (string)poll["Master"]!);
        Assert.True((bool)poll["Locked"]!);
        Assert.False((bool)(await second.Call("SetMaster", true))!);
        // Controlling calls from the connection that is not master fail with ControlError.
        Assert.Equal(ControlError, (await Assert.ThrowsAsync<BpimCallException>(() => second.Call("SetTonesOn", false))).Message);
        Assert.Equal(ControlError, (await Assert.ThrowsAsync<BpimCallException>(() => second.Call("SetLocked", false))).Message);

        // unlockallinstruments clears the lock, after which the second connection can take master
        // and the first loses control.
        Assert.Null(ApiError(await Api(m_backEnd, "unlockallinstruments")));
        Assert.False((bool)(await second.Call("Poll"))!["Locked"]!);
        Assert.True((bool)(await second.Call("SetMaster", true))!);
        Assert.Equal(second.ConnectionId, (string)(await first.Call("Poll"))!["Master"]!);
        Assert.Equal(ControlError, (await Assert.ThrowsAsync<BpimCallException>(() => first.Call("SetTonesOn", false))).Message);

        // Releasing control leaves no master; the first connection may then take it.
        Assert.False((bool)(await second.Call("SetMaster", false))!);
        Assert.Null((await first.Call("Poll"))!["Master"]);
        Assert.True((bool)(await first.Call("SetMaster", true))!);
    }

    [Fact]
    public async Task Tones_left_on_past_the_tx_on_timeout_are_switched_off_with_a_notification()
    {
        // Its own back end, since the test changes TxTimeout_s.
        using var backEnd = new BackEnd();
        // The API accepts 10 s at least (SettingsTests); the instrument reads the setting each
        // time a tone goes on, so a shorter value keeps this test short.
        backEnd.Server.SystemConfigurationManager.TxTimeout_s = 2;
        await using var client = await BpimClient.Connect(backEnd.WebSocketPort);
        // Subscribes before any tone goes on, so the timeout notification cannot arrive unseen.
        await client.Subscribe("NotificationAdded");
        Assert.True((bool)(await client.Call("Attach", 3))!);
        // Engineering use and Time mode are set before SetTxOn, and Poll confirms Tx1 is on.
        Assert.True((bool)(await client.Call("SetUse", "Engineering"))!);
        await client.Call("SetMode", "Time");
        await client.Call("SetTxOn", "Tx1", true);
        Assert.True((bool)(await client.Call("Poll"))!["Tx"]!["Tx1"]!["On"]!);

        // Waits up to the default 15 s for a NotificationAdded event whose payload at index 2 has
        // the title "Tx On Time out".
        var notification = (await client.WaitForEvent("NotificationAdded", e => (string)e[2]!["Title"]! == "Tx On Time out"))[2]!;
        Assert.Equal("The transmitters have been switched off", (string)notification["Summary"]!);
        JsonNode tx1;
        // Tx1 may still read on when the event arrives, so Poll is repeated every 100 ms; the wait
        // is bounded only by the client's 60-second token.
        do
        {
            await Task.Delay(100);
            tx1 = (await client.Call("Poll"))!["Tx"]!["Tx1"]!;
        } while ((bool)tx1["On"]!);
        // The timeout notification also appears in the list GetNotifications returns.
        Assert.Contains((await client.Call("GetNotifications"))!.AsArray(), n => (string)n!["Title"]! == "Tx On Time out");
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; the listener stops at once, leaving the port
    /// free for the test's own HttpListener.
    /// </summary>
    private static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
