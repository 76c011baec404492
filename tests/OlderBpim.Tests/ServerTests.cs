/*
 * Talks to one running older server that the fixture shares with every test in the class. Over the
 * WebSocket it reads the welcome array and makes one call; over FastCGI it gets a token and calls
 * two API actions; over HTTP it checks that /api reaches the FastCGI side. CustomFeatureTests
 * build their own server object over a fresh app-data folder to check the supervisor password and
 * an unsigned features file.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Gardezo.BPIM;

namespace OlderBpim.Tests;

public class ServerTests : IClassFixture<OlderServerFixture>
{
    /// <summary>
    /// XML namespace of the elements in the API's replies.
    /// </summary>
    private static readonly XNamespace NS = "http://www.pim-api.example";
    private readonly OlderServer m_server;

    public ServerTests(OlderServerFixture fixture) => m_server = fixture.Server;

    private static async Task<JsonArray> Receive(ClientWebSocket client, CancellationToken token)
    {
        // Frames are appended until EndOfMessage, so a message longer than the 64 KiB buffer still
        // parses as one JSON array.
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await client.ReceiveAsync(buffer, token);
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    [Fact]
    public async Task Welcome_then_GetSystemConfiguration_over_the_web_socket()
    {
        using var client = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{m_server.WebSocketPort}/"), cts.Token);

        var welcome = await Receive(client, cts.Token);
        // Type 0 marks the welcome. Element 1 is skipped, and elements 2 onward must be the
        // product name, 2.1 and the server's software version.
        Assert.Equal(0, (int)welcome[0]!);
        Assert.Equal(["BPIM", "2.1", m_server.Server.SoftwareVersion], welcome.Skip(2).Select(n => (string)n!));

        await client.SendAsync(Encoding.UTF8.GetBytes("""[1, "c1", "GetSystemConfiguration"]"""), WebSocketMessageType.Text, true, cts.Token);
        var reply = await Receive(client, cts.Token);
        // A call is sent as [1, id, action], and the reply comes back as [2, id, result], with the
        // result at index 2.
        Assert.Equal(2, (int)reply[0]!);
        Assert.Equal("c1", (string)reply[1]!);
        Assert.Equal(m_server.FastCgiPort, (int)reply[2]!["Ports"]!["FastCgiServer"]!);
        Assert.Equal(m_server.WebSocketPort, (int)reply[2]!["Ports"]!["WebSocketServer"]!);
        Assert.False((bool)reply[2]!["CustomFeatures"]!["GalvorioPimFinder"]!);
    }

    private XDocument Api(string pathInfo)
    {
        string reply = FastCgiClient.Get(m_server.FastCgiPort, "/api", pathInfo);
        Assert.StartsWith("Content-Type: application/xml", reply);
        // The FastCGI output starts with its header lines, so the XML is taken from the first '<'.
        return XDocument.Parse(reply.Substring(reply.IndexOf('<')));
    }

    [Fact]
    public void Getversion_and_getanalyzers_over_the_FastCGI_api()
    {
        string token = (string)Api("/connect").Descendants(NS + "Token").Single();
        // Each later call carries the 16-character token from /connect in its path.
        Assert.Equal(16, token.Length);

        var version = Api($"/{token}/getversion").Descendants(NS + "Response").Single();
        Assert.Equal("getversion", (string)version.Attribute("Action")!);
        Assert.Equal(m_server.Server.SoftwareVersion, (string)version.Element(NS + "String")!);

        // No instrument is connected here: the list is empty and the command succeeds.
        var analyzers = Api($"/{token}/getanalyzers").Descendants(NS + "Response").Single();
        Assert.Empty(analyzers.Descendants(NS + "Analyzer"));
        Assert.Empty(analyzers.Descendants(NS + "Status"));

        // An unknown token still gets an XML reply, whose Status reports an invalid token.
        var badToken = Api("/notatoken000000/getversion").Descendants(NS + "Status").Single();
        Assert.Contains("Invalid token", badToken.ToString());
    }

    [Fact]
    public async Task The_web_server_passes_api_requests_to_the_FastCGI_server()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Goes through the web port instead; the body is the XML alone, so it is parsed without
        // stripping any headers.
        var doc = XDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{m_server.WebPort}/api/connect"));
        Assert.Equal(16, ((string)doc.Descendants(NS + "Token").Single()).Length);
    }
}

public class CustomFeatureTests
{
    [Fact]
    public void The_supervisor_password_refuses_any_other()
    {
        string appData = Path.Combine(Path.GetTempPath(), "older-bpim-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(appData);
        try
        {
            var configuration = new BPIMServer(appData, null, new Gardezo.Platform.Logger()).SystemConfiguration;
            // With no password saved yet, both a wrong one and null are refused.
            Assert.False(configuration.CheckSupervisorPassword("not the password"));
            Assert.False(configuration.CheckSupervisorPassword(null));

            Assert.True(configuration.SaveSupervisorPassword("s3cret"));
            Assert.True(configuration.CheckSupervisorPassword("s3cret"));
            // The check is case-sensitive.
            Assert.False(configuration.CheckSupervisorPassword("S3cret"));
        }
        finally
        {
            // Clears attributes such as read-only on the files the server wrote, which would
            // otherwise make the recursive delete fail.
            foreach (var f in Directory.GetFiles(appData))
                File.SetAttributes(f, FileAttributes.Normal);
            try { Directory.Delete(appData, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [Fact]
    public void An_unsigned_custom_features_file_grants_nothing()
    {
        string appData = Path.Combine(Path.GetTempPath(), "older-bpim-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(appData);
        try
        {
            string file = Path.Combine(appData, "ServerCustomFeatures.xml");
            File.WriteAllText(file, """
                <ServerCustomFeatures>
                  <Version>1</Version>
                  <CustomFeatureKeys>
                    <CustomFeature Key="GalvorioPimFinder" />
                  </CustomFeatureKeys>
                </ServerCustomFeatures>
                """);

            // A features file without a signature makes the constructor throw.
            Assert.ThrowsAny<Exception>(() => new ServerCustomFeatures(file));

            var server = new BPIMServer(appData, null, new Gardezo.Platform.Logger());
            // A server still constructs over the same folder, and the feature stays off.
            Assert.False(server.SystemConfiguration.CustomFeatures.GalvorioPimFinder);
        }
        finally
        {
            try { Directory.Delete(appData, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
