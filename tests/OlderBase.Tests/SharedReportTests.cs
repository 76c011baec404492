/*
 * A report model holding one site result is written to disk and read back, then either turned into
 * HTML or checked for version migration. Model supplies the shared result, and each test removes
 * its temporary file or folder afterwards.
 */
using System.Globalization;
using Gardezo.Platform;
using Mirotix.Shared.Report.Original;

namespace OlderBase.Tests;

public class SharedReportTests
{
    private static ReportModel Model()
    {
        var model = new ReportModel { SerialNumber = "IQA-77", InstrumentName = "iQA", Company = "Riggers Ltd", Operator = "A. Tester", Site = "Hilltop 7", Sector = "B" };
        var time = new DateTime(2025, 3, 4, 10, 30, 0, DateTimeKind.Utc);
        model.AddResult(null, -153, 1930000, 1990000, 1870000, 3, new List<string> { "Alpha" }, time, 43, 43, 43.1, 42.9, null, null, -160.2, -158.5, true, new Location(51.5, -0.12, 5, 0), true, true);
        return model;
    }

    [Fact]
    public void SavedSiteReportBecomesLegacyHtmlWithItsLogo()
    {
        string dir = Directory.CreateTempSubdirectory("older-report-").FullName;
        try
        {
            string file = Path.Combine(dir, "site.rpt");
            Model().Write(file);

            var read = new ReportModel(file);
            // The HTML is rendered in dBc for the en-GB culture and the London time zone. Besides
            // returning the markup, generating it leaves the logo in the given folder, as checked
            // below.
            string html = ReportHtmlGenerator.GenerateHtml(read, dir, "dBc", 1, CultureInfo.GetCultureInfo("en-GB"), "Europe/London");

            Assert.Contains("Hilltop 7", html);
            Assert.Contains("-203.2 dBc", html);   // -160.2 dBm against 43.1 / 42.9 dBm carriers
            Assert.True(File.Exists(Path.Combine(dir, "gardezo_logo.png")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Version1ReportInDbcIsConvertedToDbmWhenRead()
    {
        string file = Path.GetTempFileName();
        try
        {
            var model = Model();
            // Marking the file as version 1 with dBc units makes Read migrate it to the latest
            // version in dBm.
            model.Version = 1;
            model.Tests[0].PIMUnits = "dBc";
            model.Tests[0].Results[0].PIM_dBm = -200;
            model.Write(file);

            var read = ReportModel.Read(file);
            Assert.Equal(ReportModel.LATEST_VERSION, read.Version);
            Assert.Equal("dBm", read.Tests[0].PIMUnits);
            // −200 dBc shifted by the 43 dBm carrier level the result was built with gives −157
            // dBm, compared to one decimal place.
            Assert.Equal(-157, read.Tests[0].Results[0].PIM_dBm, 1);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
