using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

/// <summary>
/// A production test run by the Runner on a simulated iBA over the WebSocket protocol, then its
/// report printed (needs Configuration/State/000-iBA-*.xml).
/// </summary>
public class ProductionTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public ProductionTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    [Fact]
    public async Task New_test_runs_its_step_and_prints_pdf_xlsx_and_zip()
    {
        using var client = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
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
        foreach (var name in new[] { "TestComplete", "StepResultChanged" })
            await Send($"[4,\"{name}\"]");
        Assert.True((bool)(await Call("Attach", ",3"))!);           // SIM iBA-1800A
        Assert.True((bool)(await Call("SetMaster", ",true"))!);
        await Call("NewTest", ",\"T1\",null");
        await Call("NewTestStep", ",0,{\"Mode\":\"Time\",\"Description\":\"Low band\",\"PIMThreshold_dBm\":-50,\"TestDuration_ms\":1000}");
        await Call("DeleteTestStep", ",0");                         // the default 10 s step
        var steps = (await Call("GetProductionState"))!["Test"]!["TestSteps"]!.AsArray();
        Assert.True((bool)Assert.Single(steps)!["IsValid"]!);

        await Call("SetTesting", ",true,false");
        while (!events.Any(e => (string)e[1]! == "TestComplete"))
            events.Add(await Receive());
        Assert.Equal("Passed", (string)events.Last()[2]!);
        var result = events.Last(e => (string)e[1]! == "StepResultChanged")[2]!["Result"]!;
        Assert.Equal("Complete", (string)result["Status"]!);
        Assert.InRange((double)result["Peak"]!["Y"]!, -190, -50);

        await Call("PrintTestReport", ",\"dBm\",\"en\",false,true");
        string reports = Path.Combine(m_backEnd.AppDataPath, "Reports", "3-iBA-1800A");
        string[] Files(string pattern) => Directory.Exists(reports) ? Directory.GetFiles(reports, pattern) : [];
        while (Files("*.pdf").Length == 0 || Files("*.xlsx").Length == 0 || Files("*.zip").Length == 0)
            await Task.Delay(100, cts.Token);
        await Task.Delay(500, cts.Token);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(Files("*.pdf")[0]).AsSpan(0, 5)));
        using var zip = ZipFile.OpenRead(Files("*.zip")[0]);
        Assert.Contains(zip.Entries, e => e.Name == "Report.xml");
        Assert.Empty((await Call("GetNotifications"))!.AsArray());
    }
}
