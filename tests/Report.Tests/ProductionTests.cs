/*
 * Renders production test reports from the two-step bundle built by ProductionFixtures, and
 * appends runs to a spreadsheet. Every test uses the same formatting arguments: en-GB,
 * Europe/London, 2, then seconds, MHz and metres as display units. The PDF checks go through
 * pdftotext, and the spreadsheet is read back with EPPlus.
 */
using System.Globalization;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.Report.Version2.Pdf;
using Gardezo.Report.Version2.SpreadSheet;
using OfficeOpenXml;

namespace Report.Tests;

public class ProductionTests
{
    static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-GB");

    [Fact]
    public void ProductionTestReport_WritesSummaryOfSteps()
    {
        using var dir = new TempDir();
        var bundle = ProductionFixtures.ProductionBundle(dir["p"]);
        // By default the bundle fails its second step, so the report's verdict is FAIL.
        bundle.GenerateProductionTestReport(0, dir["prod.pdf"], Orientation.Portrait, En, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);

        string text = Fixtures.PdfText(dir["prod.pdf"]);
        Assert.Contains("Production Test Report", text);
        Assert.Contains("DUT-0042", text);
        Assert.Contains("Diplexer-QA", text);
        Assert.Contains("-110.5 dBm", text);   // the peak of both steps
        Assert.Contains("FAIL", text.ToUpperInvariant());
    }

    [Fact]
    public void ProductionTestReport_PrintsToneFrequenciesInMHz()
    {
        using var dir = new TempDir();
        var bundle = ProductionFixtures.ProductionBundle(dir["p"]);
        bundle.GenerateProductionTestReport(0, dir["prod.pdf"], Orientation.Portrait, En, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);

        string text = Fixtures.PdfText(dir["prod.pdf"]);
        // 925000 kHz, the lowest tone of step 1, prints as 925 MHz. The regex allows any amount of
        // spacing between the label and the value.
        Assert.Matches(@"Minimum Frequency \(MHz\)\s+925 MHz", text);
        Assert.Matches(@"Maximum Frequency \(MHz\)\s+960 MHz", text);
        Assert.Contains("905 MHz", text);   // the IM5L frequency of step 2
    }

    [Fact]
    public void ProductionTestReport_Landscape_PrintsEachStep()
    {
        using var dir = new TempDir();
        var bundle = ProductionFixtures.ProductionBundle(dir["p"]);
        bundle.GenerateProductionTestReport(0, dir["prod.pdf"], Orientation.Landscape, En, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);

        string text = Fixtures.PdfText(dir["prod.pdf"]);
        Assert.Contains("Test Step 1", text);
        Assert.Contains("-160.25", text);     // the peak of step 1
        Assert.Contains("Test Step 2", text);
        Assert.Contains("905 MHz", text);     // the IM5L frequency of step 2
    }

    [Fact]
    public void ProductionTestReport_UnsignedCalibration_ShowsInvalidCalibration()
    {
        using var dir = new TempDir();
        var bundle = ProductionFixtures.ProductionBundle(dir["p"]);
        bundle.GenerateProductionTestReport(0, dir["prod.pdf"], Orientation.Portrait, En, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);

        string text = Fixtures.PdfText(dir["prod.pdf"]);
        Assert.Contains("Invalid calibration", text);
        // Neither module carried a signature, so no calibration date may be printed.
        Assert.DoesNotContain("2026-03-04", text);
    }

    [Fact]
    public void ProductionXlsxReport_AppendsOneSummaryRowPerRun()
    {
        using var dir = new TempDir();
        var sf = new StringFormatter(En, "Europe/London", 2, null, Unit.s, Unit.MHz, Unit.m);
        var failed = ProductionFixtures.ProductionBundle(dir["p1"]);
        // The first run is written in dBc: -110.5 dBm against the 43 dBm set point gives -153.5
        // dBc. The second run, in dBm, stays at -110.5 dBm.
        ProductionXlsxReport.CreateOrUpdateProductionXlsxReport(dir["prod.xlsx"], "Diplexer-QA", failed, dir["run1.pdf"], Unit.dBc, sf);
        var passed = ProductionFixtures.ProductionBundle(dir["p2"], secondPasses: true);
        ProductionXlsxReport.CreateOrUpdateProductionXlsxReport(dir["prod.xlsx"], "Diplexer-QA", passed, dir["run2.pdf"], Unit.dBm, sf);

        using var package = new ExcelPackage(new FileInfo(dir["prod.xlsx"]));
        package.Compatibility.IsWorksheets1Based = true;
        var summary = package.Workbook.Worksheets[1];
        Assert.Equal("Test Summary - Diplexer-QA", summary.Cells["A1"].Text);
        // Row 3 holds the first run and row 4 the second, so each call appended exactly one row.
        Assert.Equal("DUT-0042", summary.Cells[3, 1].Text);
        Assert.Equal("-153.5 dBc", summary.Cells[3, 4].Text);
        Assert.Equal("Fail", summary.Cells[3, 5].Text);
        Assert.Equal("-110.5 dBm", summary.Cells[4, 4].Text);
        Assert.Equal("Pass", summary.Cells[4, 5].Text);
        Assert.Equal("run2.pdf", summary.Cells[4, 6].Text);
        // After two runs there are only two sheets: the summary and one details sheet.
        Assert.Equal(2, package.Workbook.Worksheets.Count);
        var details = package.Workbook.Worksheets[2];
        // The lowest tone of step 1 (925000 kHz) and its IM frequency (890000 kHz), both shown in
        // MHz.
        Assert.Equal("925 MHz", details.Cells[4, 9].Text);
        Assert.Equal("890 MHz", details.Cells[4, 16].Text);
    }
}
