/*
 * Exercises the earlier report format: a ReportModel written to XML and read back, conversion of
 * version 1 files stored in dBc, rejection of bytes that are not a report, and HTML generation.
 * Model adds two results with the same settings, and Read groups them into one test.
 */
using System.Globalization;
using Gardezo.Platform;
using Gardezo.Report.Original;

namespace Report.Tests;

public class OriginalTests
{
    static ReportModel Model()
    {
        var model = new ReportModel { SerialNumber = "IQA-77", InstrumentName = "iQA", SoftwareVersion = "3.1", CalibrationDueDate = "2026-01-01", Company = "Riggers Ltd", Operator = "A. Tester", Site = "Hilltop 7", Sector = "B" };
        var time = new DateTime(2025, 3, 4, 10, 30, 0, DateTimeKind.Utc);
        // First result: PIM -160.2, peak -158.5, carriers 43.1 and 42.9 dBm, with a location. The
        // second result has no location.
        model.AddResult(null, -153, 1930000, 1990000, 1870000, 3, new List<string> { "Alpha" }, time, 43, 43, 43.1, 42.9, null, null, -160.2, -158.5, true, new Location(51.5, -0.12, 5, 0), true, true);
        model.AddResult(null, -153, 1930000, 1990000, 1870000, 3, new List<string> { "Beta" }, time.AddMinutes(1), 43, 43, 43, 43, null, null, -140, -139, false, null, true, true);
        return model;
    }

    [Fact]
    public void ReportModel_XmlRoundTrip_KeepsTestsAndResults()
    {
        using var dir = new TempDir();
        Model().Write(dir["site.rpt"]);

        var read = ReportModel.Read(dir["site.rpt"]);
        Assert.Equal("Hilltop 7", read.Site);
        var test = Assert.Single(read.Tests);   // same settings: one test, two results
        Assert.Equal(2, test.Results.Count);
        Assert.Equal(-158.5, test.Results[0].PIMPeak_dBm);
        Assert.Equal(51.5, test.Results[0].Location.Latitude);
        Assert.Equal(DateTimeKind.Utc, test.Results[1].Time.Kind);
    }

    [Fact]
    public void ReportModel_Version1InDbc_IsConvertedToDbm()
    {
        var model = Model();
        model.Version = 1;
        model.Tests[0].PIMUnits = "dBc";
        model.Tests[0].PIMThreshold_dBm = -153;   // dBc against the 43 dBm carriers
        model.Tests[0].Results[0].PIM_dBm = -200;
        var stream = new MemoryStream();
        model.Write(stream);
        stream.Position = 0;

        // Reading adds the 43 dBm carrier level: -153 + 43 = -110 for the threshold and -200 + 43
        // = -157 for the result. The version is raised to LATEST_VERSION and the units become dBm.
        var read = ReportModel.Read(stream);
        Assert.Equal(ReportModel.LATEST_VERSION, read.Version);
        Assert.Equal("dBm", read.Tests[0].PIMUnits);
        Assert.Equal(-110, read.Tests[0].PIMThreshold_dBm, 1);
        Assert.Equal(-157, read.Tests[0].Results[0].PIM_dBm, 1);
    }

    [Fact]
    public void ReportModel_UnreadableFile_IsRejected()
    {
        var stream = new MemoryStream(new byte[] { 1, 2, 3, 4, 5 });
        // Read reports the failure as an AggregateException that holds a FormatException among its
        // inner exceptions.
        var ex = Assert.Throws<AggregateException>(() => ReportModel.Read(stream));
        Assert.Contains(ex.InnerExceptions, e => e is FormatException);
    }

    [Fact]
    public void ReportHtmlGenerator_WritesSiteTestsAndLogo()
    {
        using var dir = new TempDir();
        string html = ReportHtmlGenerator.GenerateHtml(Model(), dir.Path, "dBc", 1, CultureInfo.GetCultureInfo("en-GB"), "Europe/London");

        Assert.Contains("Site Test Report", html);
        Assert.Contains("Hilltop 7", html);
        Assert.Contains("IM3 Frequency", html);
        Assert.Contains("-203.2 dBc", html);   // -160.2 dBm against 43.1 / 42.9 dBm carriers
        // The logo is written next to the HTML, in the folder passed to GenerateHtml.
        Assert.True(File.Exists(Path.Combine(dir.Path, "gardezo_logo.png")));
    }
}
