/*
 * Drives production tests on simulated instruments over the WebSocket client, and separately
 * checks the report printer fed with hand-built models. The two ProductionTests share the
 * fixture's back end but attach to different instruments (3 and 4), each taking master control
 * before it edits a test. The first builds a one-step timed test, runs it, waits for the
 * TestComplete event, then asks for a report and polls the instrument's report folder until a PDF,
 * an XLSX and a ZIP are all present. ReportPrinterTests prints a swept or a timed item into a
 * temporary folder and reads the CSV back to compare the peak row with the trace.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Gardezo.BpimBackEnd.Production.Reports;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;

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
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Both subscriptions are made before the run starts, so they are in place for the events
        // the run raises.
        foreach (var name in new[] { "TestComplete", "StepResultChanged" })
            await client.Subscribe(name);
        Assert.True((bool)(await client.Call("Attach", 3))!);           // SIM iBA-1800A
        Assert.True((bool)(await client.Call("SetMaster", true))!);
        await client.Call("NewTest", "T1", null);
        await client.Call("NewTestStep", 0, JsonNode.Parse("{\"Mode\":\"Time\",\"Description\":\"Low band\",\"PIMThreshold_dBm\":-50,\"TestDuration_ms\":1000}"));
        await client.Call("DeleteTestStep", 0);                         // the default 10 s step
        // After the default step is deleted, only the 1 s step built above is left; Assert.Single
        // checks that and returns it, so its IsValid flag can be read.
        var steps = (await client.Call("GetProductionState"))!["Test"]!["TestSteps"]!.AsArray();
        Assert.True((bool)Assert.Single(steps)!["IsValid"]!);

        await client.Call("SetTesting", true, false);
        // WaitForEvent allows up to 60 s; element 2 of the event payload holds the outcome, here
        // "Passed".
        Assert.Equal("Passed", (string)(await client.WaitForEvent("TestComplete", within_s: 60))[2]!);
        // Events returns every StepResultChanged received so far, and the last one carries the
        // finished step's result.
        var result = client.Events("StepResultChanged").Last()[2]!["Result"]!;
        Assert.Equal("Complete", (string)result["Status"]!);
        // The step's threshold is -50 dBm, so a passing peak must sit at or below it; -190 is the
        // lower bound the test accepts.
        Assert.InRange((double)result["Peak"]!["Y"]!, -190, -50);

        await client.Call("PrintTestReport", "dBm", "en", false, true);
        // Reports for instrument 3 go into a folder named from its id and model under
        // AppDataPath/Reports.
        string reports = Path.Combine(m_backEnd.AppDataPath, "Reports", "3-iBA-1800A");
        // Files returns an empty array until the printer creates the folder, so the polling loop
        // below does not throw early.
        string[] Files(string pattern) => Directory.Exists(reports) ? Directory.GetFiles(reports, pattern) : [];
        // The loop ends only when all three file types exist; cts cancels the delay after 60 s,
        // which throws and fails the test instead of letting it hang.
        while (Files("*.pdf").Length == 0 || Files("*.xlsx").Length == 0 || Files("*.zip").Length == 0)
            await Task.Delay(100, cts.Token);
        await Task.Delay(500, cts.Token);
        // A PDF file begins with the ASCII bytes "%PDF-", so only the first five bytes are read
        // and checked.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(Files("*.pdf")[0]).AsSpan(0, 5)));
        using var zip = ZipFile.OpenRead(Files("*.zip")[0]);
        Assert.Contains(zip.Entries, e => e.Name == "Report.xml");
        Assert.Empty((await client.Call("GetNotifications"))!.AsArray());
    }

    [Fact]
    public async Task A_test_step_moved_past_the_last_place_goes_last()
    {
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        Assert.True((bool)(await client.Call("Attach", 4))!);           // SIM iBA-1800C
        Assert.True((bool)(await client.Call("SetMaster", true))!);
        await client.Call("NewTest", "T2", null);
        await client.Call("NewTestStep", 0, JsonNode.Parse("{\"Mode\":\"Time\",\"Description\":\"Low band\",\"PIMThreshold_dBm\":-50,\"TestDuration_ms\":1000}"));
        // Ids reads the step ids in their current order, so it can be compared before and after
        // the move.
        async Task<int[]> Ids() => (await client.Call("GetProductionState"))!["Test"]!["TestSteps"]!.AsArray().Select(ts => (int)ts!["Id"]!).ToArray();
        var ids = await Ids();
        // Two steps: the one just added plus the default step that NewTest creates.
        Assert.Equal(2, ids.Length);

        // The target place equals the count, one past the last index; the step still ends up last,
        // so [a, b] becomes [b, a].
        await client.Call("MoveTestStep", ids[0], ids.Length);
        Assert.Equal(new[] { ids[1], ids[0] }, await Ids());
    }
}

/// <summary>
/// The report printed straight from its models, in the carrier-relative PIM unit.
/// </summary>
public class ReportPrinterTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Peak_marker_is_in_the_chosen_pim_unit_like_its_trace(bool swept)
    {
        string reports = Path.Combine(Path.GetTempPath(), "bpim-report-" + Guid.NewGuid().ToString("N"));
        try
        {
            var tx = new Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData>
            {
                [TransmitterID.Tx1] = new(true, 1805000, 43, 43, 25, true),
                [TransmitterID.Tx2] = new(true, 1880000, 43, 43, 25, true),
            };
            // Worked values: swept, 1730 * 1000 = 1730000 kHz, which the report shows as 1730 MHz;
            // timed, 1730 s. Either way the CSV row reads 1730.
            double k = swept ? 1000 : 1;                                // swept X is kHz (shown in MHz), timed X is s
            ReportItemModel item = swept
                ? new PimModeModel { Tx1SweepRange_kHz = new(1805000, 1825000), Tx2SweepRange_kHz = new(1880000, 1880000), RxRanges_kHz = [new(1730000, 1770000)] }
                : new TimeModeModel { Tx1Freq_kHz = 1805000, Tx2Freq_kHz = 1880000, RxFreq_kHz = 1730000 };
            item.Instrument = new InstrumentModel { TransceiverSerialNumber = "1", TransceiverModel = "iBA", TransceiverSoftwareVersions = "" };
            item.StepNumber = 1; item.Product = Product.All[2]; item.TxPortNumber = 1; item.RxPortNumber = 1; item.Band = "1800";
            item.Tx1Power_dBm = 43; item.Tx2Power_dBm = 43; item.PimThreshold_dBm = -100; item.CreatePlot = true; item.Pass = true;
            // The peak equals the middle trace point (1730, -110), so after conversion both must
            // show the same Y.
            item.Peak = new(1730 * k, -110, tx);
            item.MeasurementPoints = [[new(1720 * k, -120), new(1730 * k, -110), new(1740 * k, -115)]];
            // PimUnit is dBc, so both the peak and the trace are printed relative to the carrier
            // rather than in dBm.
            var settings = new SettingsModel { Language = "en", PimUnit = Unit.dBc, ReportPath = reports };

            ReportPrinter.PrintTestReport(settings, new TestModel { TestName = "T", DateUtc = DateTime.UtcNow }, [item], out _);

            string[] csv = File.ReadAllLines(Directory.GetFiles(reports, "*.csv", SearchOption.AllDirectories).Single());
            // The fourth comma-separated field of the Peak row is its Y value; the trace row
            // "1730,<that Y>" must hold the same converted number.
            string peakY = csv.Single(l => l.StartsWith("Peak,")).Split(',')[3];
            Assert.Contains(csv, l => l == "1730," + peakY);
        }
        finally
        {
            // The temporary report folder is deleted recursively even when an assertion fails.
            Directory.Delete(reports, true);
        }
    }
}
