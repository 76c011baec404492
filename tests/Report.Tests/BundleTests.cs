/*
 * Builds report bundles, reopens them and renders site test reports to PDF, then checks the text
 * that pdftotext pulls from each PDF. A bundle is created with Init, filled with Add* calls and
 * written with Serialize before it is reopened or rendered. A reopened Bundle needs its root
 * folder to exist before OpenAsync. Some tests check unit conversions in the printed text, and one
 * checks that reading back does not depend on the machine's decimal separator. SignatureTests
 * checks how a signature that fails verification is reported.
 */
using System.Globalization;
using Gardezo.Report.Version2;
using Gardezo.Report.Version2.Pdf;
using Gardezo.Report.Version2;

namespace Report.Tests;

public class BundleTests
{
    [Fact]
    public async Task BundleWithPimRlAndImage_SurvivesZipAndReopen()
    {
        using var dir = new TempDir();
        var bundle = Fixtures.SiteBundle(dir["a"]);
        // Zipping the bundle and opening it into a different root checks that every file the
        // report points at travels inside the zip.
        bundle.Zip(dir["site.zip"]);

        var reopened = new Bundle(dir["b"]);
        Directory.CreateDirectory(reopened.Root);
        Assert.True(await reopened.OpenAsync(dir["site.zip"]));

        var items = reopened.Report.Items;
        // SiteBundle adds the PIM test, the RL test and the image in that order, and the indices
        // below rely on that order.
        Assert.Equal(3, items.Count);
        var pim = Assert.IsType<Test>(items[0]);
        Assert.Equal(TestType.PIM, reopened.FindState(pim.StateId).TestType);
        // -161.5 is the Y of the maximum point passed to AddPimResult.
        Assert.Equal(-161.5, pim.Results[0].Maximum.Value.Y);
        Assert.Equal(TestType.RL, reopened.FindState(((Test)items[1]).StateId).TestType);
        var image = Assert.IsType<Image>(items[2]);
        Assert.True(File.Exists(Path.Combine(reopened.Root, image.FileName)));
        // The image must exist both at the root and as a thumbnail under THUMBNAIL_DIR.
        Assert.True(File.Exists(Path.Combine(reopened.Root, Bundle.THUMBNAIL_DIR, image.FileName)));
        Assert.True(File.Exists(Path.Combine(reopened.Root, pim.Assets["Plot"])));
        Assert.Equal("Hilltop 7", reopened.Report.Site);
        Assert.NotNull(reopened.FindPlotData(reopened.Report, items[1].ID));
    }

    [Fact]
    public async Task PowerMeasurement_ReadBackOnCommaDecimalMachine_KeepsItsValue()
    {
        using var dir = new TempDir();
        var bundle = new Bundle(dir["a"]);
        bundle.Init();
        var cw = new PowerMeasurement(PowerMeasurementType.CW, Gardezo.Platform.Units.Unit.dBm);
        bundle.AddRxResult(bundle.Report, "SN2002", "IVA-100", "FW 1.0", null, null, null, new Gardezo.Platform.Range(1930000, 1935000), null, 100,
            null, null, null, null, Fixtures.Time, null, new List<string>(), null, new Gardezo.Platform.PointD(1932, -98), Gardezo.Platform.Units.Unit.dBm,
            new List<Tuple<PowerMeasurement, double>> { Tuple.Create(cw, -43.5) });
        // The bundle is written under the test run's own culture and read back below under a
        // culture whose decimal separator is a comma.
        bundle.Serialize();

        var saved = CultureInfo.CurrentCulture;
        // The culture switch must not change the -43.5 that is read back. The finally block
        // restores the culture so that later tests are unaffected.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var reopened = new Bundle(dir["a"]);
            Assert.True(await reopened.DeserializeAsync());
            Assert.Equal(-43.5, Assert.IsType<Test>(reopened.Report.Items.Single()).PowerMeasurementResults.Single());
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void SiteTestReport_WritesPdfWithResults()
    {
        using var dir = new TempDir();
        var bundle = Fixtures.SiteBundle(dir["a"]);
        bundle.GenerateSiteTestReport(0, dir["site.pdf"], Orientation.Portrait, null, new FormatOptions());

        string text = Fixtures.PdfText(dir["site.pdf"]);
        Assert.Contains("Site Test Report", text);
        Assert.Contains("Hilltop 7", text);
        Assert.Contains("SN1001", text);
    }

    [Fact]
    public void SiteTestReport_OfPhotosOnly_PrintsTheirComments()
    {
        using var dir = new TempDir();
        var bundle = new Bundle(dir["a"]);
        bundle.Init();
        // This report holds no test results, only two images, and it must still print each image's
        // comment.
        bundle.AddImage(bundle.Report, Fixtures.Png(), "png", null, Fixtures.Time, "Mast base", new List<string>());
        bundle.AddImage(bundle.Report, Fixtures.Png(), "png", null, Fixtures.Time.AddMinutes(1), "Feeder entry", new List<string>());
        bundle.GenerateSiteTestReport(0, dir["site.pdf"], Orientation.Portrait, null, new FormatOptions());

        string text = Fixtures.PdfText(dir["site.pdf"]);
        Assert.Contains("Mast base", text);
        Assert.Contains("Feeder entry", text);
    }

    [Fact]
    public void SiteTestReport_PrintsDtfRangeInKilometresAndSpectrumStepInKilohertz()
    {
        using var dir = new TempDir();
        var bundle = new Bundle(dir["a"]);
        bundle.Init();
        bundle.AddDtfResult(bundle.Report, "SN2002", "IVA-100", "FW 1.0", null, null, null, null, null, null, null, null,
            new Gardezo.Platform.Range(1700000, 1800000), 201, 30, 0.82, "HANN", null, null, null, null,
            null, Fixtures.Time, null, new List<string>(), null, new Gardezo.Platform.PointD(12, -20), Gardezo.Platform.Units.Unit.dB);
        bundle.AddRxResult(bundle.Report, "SN2002", "IVA-100", "FW 1.0", null, null, null, new Gardezo.Platform.Range(1930000, 1935000), null, 100,
            Fixtures.PlotModel("Rx"), null, null, null, Fixtures.Time, null, new List<string>(), null, new Gardezo.Platform.PointD(1932, -98), Gardezo.Platform.Units.Unit.dBm);
        bundle.GenerateSiteTestReport(0, dir["site.pdf"], Orientation.Portrait, null, new FormatOptions());

        string text = Fixtures.PdfText(dir["site.pdf"]);
        // The 30 passed after the 201 points is expected as 0.03 kilometre, that is, metres shown
        // in kilometres. The Rx step of 100 is expected to print as 100 kHz.
        Assert.Contains("0.03 kilometre", text);
        Assert.Contains("100 kHz", text);
    }

    [Fact]
    public void SiteTestReport_PrintsDtfCableLossPerFoot()
    {
        using var dir = new TempDir();
        var bundle = new Bundle(dir["a"]);
        bundle.Init();
        // The 0.5 passed after "HANN" is a loss per metre. 0.5 × 0.3048 = 0.1524, which prints to
        // two places as 0.15 dB/ft.
        bundle.AddDtfResult(bundle.Report, "SN2002", "IVA-100", "FW 1.0", null, null, null, null, null, null, null, null,
            new Gardezo.Platform.Range(1700000, 1800000), 201, 30, 0.82, "HANN", 0.5, null, null, null,
            null, Fixtures.Time, null, new List<string>(), null, new Gardezo.Platform.PointD(12, -20), Gardezo.Platform.Units.Unit.dB);
        bundle.GenerateSiteTestReport(0, dir["site.pdf"], Orientation.Portrait, null, new FormatOptions());

        string text = Fixtures.PdfText(dir["site.pdf"]);
        Assert.Contains("0.15 dB/ft", text);   // 0.5 dB/m
    }
}

public class SignatureTests
{
    [Fact]
    public void SiteTestReport_IpaWithSignatureThatDoesNotVerify_ShowsInvalidCalibration()
    {
        using var dir = new TempDir();
        // A 128-byte value, base64-encoded, is given as the calibration signature of both results.
        // Because it does not verify, the report must print Invalid calibration and leave out the
        // calibration date.
        string forged = Convert.ToBase64String(new byte[128]);
        var bundle = Fixtures.SiteBundle(dir["a"], forged);
        bundle.GenerateSiteTestReport(0, dir["site.pdf"], Orientation.Portrait, null, new FormatOptions());

        string text = Fixtures.PdfText(dir["site.pdf"]);
        Assert.Contains("Invalid calibration", text);
        Assert.DoesNotContain("2026-03-04", text);
    }
}
