/*
 * Shared helpers for the report tests: a disposable temporary folder, small plot models and plot
 * data, a site bundle and a production bundle filled through the same Add* calls the programs use,
 * a PNG drawn with SkiaSharp, and PDF text extraction through the pdftotext tool. Each bundle is
 * initialised, filled and serialized before it is returned, so callers can reopen or render it
 * straight away.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using OxyPlot;
using OxyPlot.Series;
using Range = Gardezo.Platform.Range;
using MeasurementType = Gardezo.Platform.MeasurementType;

namespace Report.Tests;

/// <summary>A temp folder per test, and a bundle filled the way the programs fill one.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps tests that run in parallel in separate folders.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "report-tests-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    /// <summary>
    /// dir["x"] only builds a path inside the folder; it does not create the file or a subfolder.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        // A read-only file would make the recursive Directory.Delete throw, so every file's
        // attributes are reset first.
        foreach (var f in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Path, true);
    }
}

public static class Fixtures
{
    public static readonly DateTime Time = new DateTime(2025, 3, 4, 10, 30, 0, DateTimeKind.Utc);

    public static PlotModel PlotModel(string title)
    {
        var model = new PlotModel { Title = title };
        var series = new LineSeries();
        // Twenty points with X from 0 to 19 and Y swinging about -120 within ±10.
        for (int i = 0; i < 20; i++)
            series.Points.Add(new DataPoint(i, -120 + 10 * Math.Sin(i / 3.0)));
        model.Series.Add(series);
        return model;
    }

    public static PlotData PlotData(MeasurementType type, Unit xUnit, Unit yUnit, double x0, double y0)
    {
        var points = new SortedList<double, ComplexNumber>();
        // Ten points, with X rising by 1 from x0 and Y falling by 1 from y0. For the PIM trace, x0
        // 0 and y0 -160 give (0, -160) through (9, -169).
        for (int i = 0; i < 10; i++)
            points.Add(x0 + i, new ComplexNumber(y0 - i, 0));
        var data = new PlotData();
        data.Traces.Add(new Trace(new TraceData(type, xUnit, yUnit, points, new SortedList<double, ComplexNumber>(), true, true), null, null));
        return data;
    }

    /// <summary>A PIM result, an RL result and an image from an "iPA" site test set.</summary>
    public static Bundle SiteBundle(string root, string signature = null)
    {
        var bundle = new Bundle(root);
        bundle.Init();
        var report = bundle.Report;
        report.Site = "Hilltop 7";
        report.Operator = "A. Tester";

        // The maximum point (3, -161.5) is what a reopened bundle reports as this result's peak.
        // The signature is passed to both the PIM and the RL results.
        bundle.AddPimResult(report, "SN1001", "IPA-1900", "FW 1.2", Time.AddYears(1), Time, signature,
            1930000, 1990000, 43, 43, "PCS", Product.ByName("IM3L"), 1870000, "Port 1", "Port 1", -153,
            PlotModel("PIM"), PlotData(MeasurementType.PIM, Unit.s, Unit.dBm, 0, -160), null, Time, "Sector A", new List<string> { "Alpha" },
            43.1, 42.9, new PointD(3, -161.5), Unit.dBm, true);

        bundle.AddRlResult(report, "SN1001", "IPA-1900", "FW 1.2", Time.AddYears(1), Time, signature,
            new Range(1800, 2000), 201, PlotModel("RL"), PlotData(MeasurementType.ReturnLoss, Unit.MHz, Unit.dB, 1800, -15), null,
            null, Time.AddMinutes(5), null, new List<string> { "Feeder" }, TimeSpan.FromHours(2), new PointD(1850, -15), Unit.dB);

        bundle.AddImage(report, Fixtures.Png(), "png", new Location(51.5, -0.12, 5, 0), Time.AddMinutes(10), "Antenna", new List<string> { "Photo" });
        bundle.Serialize();
        return bundle;
    }

    public static byte[] Png()
    {
        // A 64 by 48 bitmap filled with one colour, encoded as PNG at quality 100.
        using var bmp = new SkiaSharp.SKBitmap(64, 48);
        bmp.Erase(SkiaSharp.SKColors.SteelBlue);
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        return img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Text of a PDF, through poppler's pdftotext.</summary>
    public static string PdfText(string pdf)
    {
        // -layout keeps columns side by side, which the production tests' regexes rely on. The
        // trailing "-" sends the text to standard output. pdftotext must be on the path.
        var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", $"-layout \"{pdf}\" -") { RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(psi)!;
        string text = p.StandardOutput.ReadToEnd();
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child process while the test waits on it.
        p.WaitForExit();
        return text;
    }
}

public static class ProductionFixtures
{
    /// <summary>A production test of a DUT: two PIM steps from a BPIM (front end + transceiver).</summary>
    public static Bundle ProductionBundle(string root, bool secondPasses = false)
    {
        var bundle = new Bundle(root);
        bundle.Init();
        var report = bundle.Report;
        report.ReportType = Gardezo.Report.Version2.Pdf.ReportType.ProductionTestReport;
        report.Operator = "Test Engineer";
        report.TestName = "Diplexer-QA";
        report.DUTModel = "DPX-900";
        report.DUTSerialNumber = "DUT-0042";
        report.Date = Fixtures.Time;
        // secondPasses sets both the overall verdict and the second step's pass flag.
        report.TestPassed = secondPasses;
        // -110.5 equals the maximum Y of step 2, the higher of the two steps.
        report.PeakPim_dBm = -110.5;
        report.PeakPimPowerSetPoint_dBm = 43;

        // No signature is given for either module, and the production report shows that as invalid
        // calibration.
        bundle.AddBpimPimResult(report, "FE-7", "BPIM-FE (FE)", "1.0", Fixtures.Time.AddYears(1), Fixtures.Time, null,
            "TX-9", "BPIM-TX (TX)", "2.0", Fixtures.Time.AddYears(1), Fixtures.Time, null,
            925000, 960000, 43, 43, "900", Product.ByName("IM3L"), 890000, "Port 1", "Port 1", -153,
            null, null, null, Fixtures.Time, "Test Step 1", null, 43, 43, new PointD(2, -160.25), Unit.dBm, true);
        bundle.AddBpimPimResult(report, "FE-7", "BPIM-FE (FE)", "1.0", Fixtures.Time.AddYears(1), Fixtures.Time, null,
            "TX-9", "BPIM-TX (TX)", "2.0", Fixtures.Time.AddYears(1), Fixtures.Time, null,
            930000, 955000, 40, 40, "900", Product.ByName("IM5L"), 905000, "Port 1", "Port 1", -153,
            null, null, null, Fixtures.Time.AddMinutes(1), "Test Step 2", null, 40, 40, new PointD(2, -110.5), Unit.dBm, secondPasses);
        bundle.Serialize();
        return bundle;
    }
}
