/*
 * Writes bundles in the Version1 format and checks that Bundle.DeserializeAsync upgrades them into
 * tests. The upgrade asks for consent through the callback passed to DeserializeAsync, and
 * declining leaves no reports. A time-mode test point becomes a PIM test, and a swept plot becomes
 * a SweptPIM test whose peak and plot data come from the plot's traces.
 */
using Gardezo.Platform;
using Plot = Gardezo.Report.Version1.Plotting.Plot;
using PlotTrace = Gardezo.Report.Version1.Plotting.PlotTrace;
using Gardezo.Report.Version2;
using V1 = Gardezo.Report.Version1;

namespace Report.Tests;

public class UpgradeTests
{
    static readonly DateTime Time = new DateTime(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A Version1 bundle: a time-mode test point and a swept-PIM plot with its CSV.</summary>
    static void WriteVersion1Bundle(string dir)
    {
        var bundle = new V1.ReportBundle(dir);
        var report = bundle.Reports[0];
        report.Site = "Old Mast";
        // Product 3 is expected to upgrade to the product named IM3L.
        var time = new V1.State { PIMThreshold_dBm = -150, Tx1Frequency_kHz = 1930000, Tx2Frequency_kHz = 1990000, IMFrequency_kHz = 1870000, Product = 3, Band = "PCS", PowerSetpoint1_dBm = 43, PowerSetpoint2_dBm = 43, Tx1Enabled = true, Tx2Enabled = true };
        // Of the values -155 and -152, -152 becomes the maximum. It is below the -150 limit, so
        // the result passes.
        bundle.AddTestPoint(report, "IQA-77", "iQA", "3.1", "2025-01-01", time, "Time", new List<string> { "Alpha" }, null, Time, null, 43, 43, true, -155, -152, null, null);

        var swept = new V1.State { PIMThreshold_dBm = -158, Tx1FrequencyRange_kHz = new Gardezo.Platform.Range(1930000, 1950000), Tx2FrequencyRange_kHz = new Gardezo.Platform.Range(1990000, 1990000), Product = 3, Band = "PCS", PowerSetpoint1_dBm = 43, PowerSetpoint2_dBm = 43, Tx1Enabled = true, Tx2Enabled = true };
        var plot = new Plot();
        var trace = new PlotTrace { Title = "PIM", XAxis = "Frequency (MHz)", YAxis = "PIM (dBm)" };
        for (int i = 0; i < 5; i++)
            trace.Points.Add(new PointD(1850 + i, -160 + i));
        plot.Traces.Add(trace);
        bundle.AddPlot(report, "IQA-77", "iQA", "3.1", "2025-01-01", swept, "PIM", new List<string>(), null, Time.AddMinutes(5), "sweep", new byte[] { 0x89, 0x50, 0x4E, 0x47 }, plot);
        // SaveBackup writes the Version1 bundle to disk, where the Bundle reader picks it up.
        bundle.SaveBackup();
    }

    [Fact]
    public async Task Version1Bundle_IsUpgradedToTests()
    {
        using var dir = new TempDir();
        WriteVersion1Bundle(dir["v1"]);

        var bundle = new Bundle(dir["v1"]);
        bool asked = false;
        // The callback must be called, and answering true lets the upgrade go ahead.
        Assert.True(await bundle.DeserializeAsync(() => { asked = true; return Task.FromResult(true); }));
        Assert.True(asked);

        Assert.Equal("Old Mast", bundle.Report.Site);
        var timeTest = Assert.IsType<Test>(bundle.Report.Items[0]);
        var timeState = bundle.FindState(timeTest.StateId);
        Assert.Equal(TestType.PIM, timeState.TestType);
        Assert.Equal("IM3L", timeState.Product.Name);
        Assert.Equal(-152, timeTest.Results[0].Maximum.Value.Y);
        Assert.True(timeTest.Results[0].Pass);

        var sweptTest = Assert.IsType<Test>(bundle.Report.Items[1]);
        var sweptState = bundle.FindState(sweptTest.StateId);
        Assert.Equal(TestType.SweptPIM, sweptState.TestType);
        Assert.Equal(-156, sweptTest.Results[0].Maximum.Value.Y);    // the peak of the legacy CSV
        Assert.False(sweptTest.Results[0].Pass);                     // above the -158 dBm limit
        var data = bundle.FindPlotData(bundle.Report, sweptTest.ID);
        var points = data.Traces.Single().Data.Points;
        Assert.Equal(5, points.Count);
        Assert.Equal(1850, points.Keys[0]);
        // The X unit is expected to be MHz, which matches the trace's axis title.
        Assert.Equal(Gardezo.Platform.Units.Unit.MHz, data.Traces[0].Data.XUnit);
    }

    [Fact]
    public async Task Version1Plot_WithTracesOfDifferentLengths_KeepsItsData()
    {
        using var dir = new TempDir();
        var v1 = new V1.ReportBundle(dir["v1"]);
        var swept = new V1.State { PIMThreshold_dBm = -158, Tx1FrequencyRange_kHz = new Gardezo.Platform.Range(1930000, 1950000), Tx2FrequencyRange_kHz = new Gardezo.Platform.Range(1990000, 1990000), Product = 3, Band = "PCS", PowerSetpoint1_dBm = 43, PowerSetpoint2_dBm = 43, Tx1Enabled = true, Tx2Enabled = true };
        var plot = new Plot();
        var longTrace = new PlotTrace { Title = "PIM", XAxis = "Frequency (MHz)", YAxis = "PIM (dBm)" };
        var shortTrace = new PlotTrace { Title = "PIM 2", XAxis = "Frequency (MHz)", YAxis = "PIM (dBm)" };
        for (int i = 0; i < 5; i++)
            longTrace.Points.Add(new PointD(1850 + i, -160 + i));
        // The short trace's points, -165 and -164, stay below the long trace's -156, so the peak
        // comes from the long trace. Both traces must keep their own lengths.
        for (int i = 0; i < 2; i++)
            shortTrace.Points.Add(new PointD(1850 + i, -165 + i));
        plot.Traces.Add(longTrace);
        plot.Traces.Add(shortTrace);
        v1.AddPlot(v1.Reports[0], "IQA-77", "iQA", "3.1", "2025-01-01", swept, "PIM", new List<string>(), null, Time, "sweep", new byte[] { 0x89, 0x50, 0x4E, 0x47 }, plot);
        v1.SaveBackup();

        var bundle = new Bundle(dir["v1"]);
        // Without a callback, DeserializeAsync is still expected to upgrade the bundle and return
        // true.
        Assert.True(await bundle.DeserializeAsync());
        var test = Assert.IsType<Test>(bundle.Report.Items.Single());
        Assert.Equal(-156, test.Results[0].Maximum.Value.Y);   // the peak of the longer trace
        var data = bundle.FindPlotData(bundle.Report, test.ID);
        Assert.Equal(new[] { 5, 2 }, data.Traces.Select(t => t.Data.Points.Count));
    }

    [Fact]
    public async Task Version1Bundle_DeclinedUpgrade_LeavesBundleEmpty()
    {
        using var dir = new TempDir();
        WriteVersion1Bundle(dir["v1"]);

        var bundle = new Bundle(dir["v1"]);
        // Declining makes DeserializeAsync return false and load nothing.
        Assert.False(await bundle.DeserializeAsync(() => Task.FromResult(false)));
        Assert.Empty(bundle.Reports);
    }
}
