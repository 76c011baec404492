/*
 * Drives the back end's XML API over HTTP on loopback, against one back end shared by the class
 * through BackEndFixture. Each test calls connect to get a session token, then sends commands as
 * the path segment after the token, with typed query arguments such as String=, Integer= and
 * Double=. It reads the XML reply, whose Status element carries an Error attribute and a Message.
 * The tests cover the token and the analyzer list, the version, error replies, instrument
 * definitions, an empty reply and a rejected sweep.
 */
using System.Xml.Linq;

namespace BpimBackEnd.Tests;

/// <summary>
/// The XML API over HTTP: the web server passes /api to the back end's FastCGI server.
/// </summary>
public class ApiTests : IClassFixture<BackEndFixture>
{
    /// <summary>
    /// Every element of the replies is in this namespace, so each lookup qualifies the element name
    /// with it.
    /// </summary>
    private static readonly XNamespace NS = "http://www.instruments.example";
    /// <summary>
    /// The simulated analyzers' serial numbers in the order the API lists them; both connect and
    /// getanalyzers are compared against this exact sequence.
    /// </summary>
    private static readonly string[] SimSerials = ["SIM_0703A", "SIM_0901B", "SIM_1800A", "SIM_1800C", "SIM_1800F", "SIM_1921B", "SIM_3501D"];
    private readonly BackEnd m_backEnd;

    public ApiTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>
    /// Uses a new HttpClient for each request, with a 20-second limit.
    /// </summary>
    private async Task<XDocument> Get(string path)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        return XDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{m_backEnd.WebPort}/api/{path}"));
    }

    /// <summary>
    /// Needs no token itself; each call opens a new session and returns the text of its single
    /// Token element.
    /// </summary>
    private async Task<string> Connect() => (string)(await Get("connect")).Descendants(NS + "Token").Single();

    [Fact]
    public async Task Connect_returns_a_token_and_the_simulated_analyzers()
    {
        var doc = await Get("connect");
        // The token is expected to be exactly 16 characters long.
        Assert.Equal(16, ((string)doc.Descendants(NS + "Token").Single()).Length);
        Assert.Equal(SimSerials, doc.Descendants(NS + "Analyzer").Select(a => (string)a.Attribute("SerialNumber")!));
    }

    [Fact]
    public async Task Getversion_and_getanalyzers_answer_a_session()
    {
        string token = await Connect();
        var version = await Get($"{token}/getversion");
        Assert.Equal(m_backEnd.Server.SoftwareVersion, (string)version.Descendants(NS + "Response").Single().Element(NS + "String")!);

        var analyzers = await Get($"{token}/getanalyzers");
        var list = analyzers.Descendants(NS + "Analyzer").ToList();
        Assert.Equal(SimSerials, list.Select(a => (string)a.Attribute("SerialNumber")!));
        Assert.All(list, a => Assert.Equal("Available", (string)a.Attribute("InstrumentState")!));
        Assert.Empty(analyzers.Descendants(NS + "Status"));
    }

    [Fact]
    public async Task Bad_token_and_unknown_command_get_the_api_error()
    {
        // A token the server never issued gets an error Status whose message starts with "Invalid
        // token".
        var badToken = (await Get("notatoken000000/getversion")).Descendants(NS + "Status").Single();
        Assert.Equal("true", (string)badToken.Attribute("Error")!);
        Assert.StartsWith("Invalid token", (string)badToken.Element(NS + "Message")!);

        string token = await Connect();
        var unknown = (await Get($"{token}/nosuchcommand")).Descendants(NS + "Status").Single();
        Assert.Equal("true", (string)unknown.Attribute("Error")!);
        Assert.Equal("Command named 'nosuchcommand' does not exist", (string)unknown.Element(NS + "Message")!);
    }

    [Fact]
    public async Task Getinstrumentdef_answers_every_simulated_instrument_by_id_and_by_name_before_it_starts()
    {
        string token = await Connect();
        // Each instrument is asked for twice: by numeric id and by its URL-escaped name. Both
        // answers must carry that instrument's transceiver serial number and no error message.
        foreach (var (id, instrument) in m_backEnd.Server.SystemConfiguration.Instruments)
        {
            foreach (string input in new[] { $"Integer={id}", $"String={Uri.EscapeDataString(instrument.Name)}" })
            {
                var response = (await Get($"{token}/getinstrumentdef?{input}")).Descendants(NS + "Response").Single();
                Assert.Null((string?)response.Element(NS + "Status")?.Element(NS + "Message"));
                Assert.Equal(instrument.TransceiverSerialNumber, (string)response.Descendants(NS + "SerialNumber").Single());
            }
        }
    }

    [Fact]
    public async Task A_request_the_handler_writes_nothing_for_is_answered()
    {
        string token = await Connect();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Requests the token with no command after it; the server is expected to answer 204 No
        // Content rather than leave the request hanging.
        var response = await http.GetAsync($"http://127.0.0.1:{m_backEnd.WebPort}/api/{token}");
        Assert.Equal(System.Net.HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task Setmodesweeptx_answers_the_error_of_a_sweep_the_instrument_rejects()
    {
        string token = await Connect();
        // Selects measurement band 5 for the session; an empty set of Status elements means no
        // error.
        Assert.Empty((await Get($"{token}/setmeasband?Integer=5")).Descendants(NS + "Status"));
        // Tx1 from 100 MHz and Tx2 up to 100 MHz: no sweep falls inside the front end's bands.
        var status = (await Get($"{token}/setmodesweeptx?Double=1&Double=100&Double=100")).Descendants(NS + "Status").Single();
        Assert.StartsWith("No valid sweeps were generated", (string)status.Element(NS + "Message")!);
        await Get($"{token}/setexit");
    }
}

/// <summary>
/// xUnit creates one fixture for each test class that declares IClassFixture, so all tests in that
/// class share this back end, and Dispose runs after the class's last test.
/// </summary>
public sealed class BackEndFixture : IDisposable
{
    public BackEnd BackEnd { get; } = new();
    public void Dispose() => BackEnd.Dispose();
}
