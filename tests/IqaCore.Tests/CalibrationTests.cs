/*
 * Round-trips a Calibration through its XML file in a per-test temporary directory and checks what
 * the loading constructor restores, rejects or computes. Each test writes a file with Write and
 * sometimes edits the XML with XmlDocument. It then reads the file back through the constructor
 * that takes a path. xUnit makes a fresh instance per test, so each test gets its own directory,
 * which Dispose deletes.
 */
using System.Xml;
using Gardezo.IqaCore;
using Gardezo.Platform.Pim;

namespace IqaCore.Tests;

public class CalibrationTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("iqacal").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    /// <summary>
    /// Builds a calibration with a null path and a default Configuration, sets serial, offset and
    /// the given signature, and writes it at the latest version with two dates, the second of which
    /// loads back as DueDate. Every call writes the same cal.xml, so a later call replaces the
    /// earlier file.
    /// </summary>
    private string WriteCalibration(string? signature)
    {
        var cal = new Calibration(null, new Configuration()) { SerialNumber = "IQA-0001", Offset_dB = 0.5, Signature = signature };
        var file = Path.Combine(m_dir, "cal.xml");
        cal.Write(file, Calibration.LATEST_VERSION, new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc), new DateTime(2031, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        return file;
    }

    [Fact]
    public void CalibrationFileLoadsBack()
    {
        var cal = new Calibration(WriteCalibration(null), new Configuration());

        Assert.Equal("IQA-0001", cal.SerialNumber);
        Assert.Equal(0.5, cal.Offset_dB);
        // Converting to UTC keeps the comparison independent of whether the loaded date comes back
        // as local or UTC time.
        Assert.Equal(new DateTime(2031, 1, 2, 0, 0, 0, DateTimeKind.Utc), cal.DueDate.ToUniversalTime());
        // Port1 is present after loading although the test never set any port data.
        Assert.True(cal.Port.ContainsKey(FrontPort.Port1));
    }

    [Fact]
    public void UnsignedOrAlteredCalibrationIsRefused()
    {
        // A null signature still loads; it only leaves SignatureIsValid false.
        Assert.False(new Calibration(WriteCalibration(null), new Configuration()).SignatureIsValid);

        // A signature that does not belong to these values (here: any bytes at all) fails too.
        var file = WriteCalibration(Convert.ToBase64String(new byte[128]));
        Assert.False(new Calibration(file, new Configuration()).SignatureIsValid);

        // Moving the due date of a signed-looking file does not make it pass either.
        var doc = new XmlDocument();
        doc.Load(file);
        doc.DocumentElement!.SelectSingleNode("DueDate")!.InnerText = "2040-01-01T00:00:00Z";
        doc.Save(file);
        Assert.False(new Calibration(file, new Configuration()).SignatureIsValid);
    }

    [Fact]
    public void CalibrationOfNewerFormatIsRefused()
    {
        var file = WriteCalibration(null);
        var doc = new XmlDocument();
        doc.Load(file);
        // A Version of 99 must make the loading constructor throw InvalidOperationException
        // instead of parsing the file.
        doc.DocumentElement!.SelectSingleNode("Version")!.InnerText = "99";
        doc.Save(file);

        Assert.Throws<InvalidOperationException>(() => new Calibration(file, new Configuration()));
    }

    [Fact]
    public void RxReadingBelowTheTableFollowsTheFixedSlopeFromTheFirstKeptPoint()
    {
        var cal = new Calibration(null, new Configuration());
        // The first range with a significant slope (at least 2 raw per dB) starts at -70 dBm, index 2.
        cal.Port[FrontPort.Port1].Rx.Data[0]["model"] = new Gardezo.Platform.Collections.XmlSerializableSortedList<double, Calibration.Point[]>
        {
            { 1870000, new[] { new Calibration.Point(0, 100, -90), new Calibration.Point(0, 105, -80), new Calibration.Point(0, 110, -70), new Calibration.Point(0, 140, -60), new Calibration.Point(0, 300, -50) } },
        };
        var file = Path.Combine(m_dir, "rx.xml");
        cal.Write(file, Calibration.LATEST_VERSION, new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc), new DateTime(2031, 1, 2, 0, 0, 0, DateTimeKind.Utc));

        // The raw values rise 5 per 10 dB across the first three points (0.5 per dB, under the
        // threshold) and 30 per 10 dB from -70 to -60 dBm (3 per dB), so -70 dBm is the first kept
        // point. The table passes through Write and the loading constructor, so the assertion
        // covers the calibration as read back.
        var read = new Calibration(file, new Configuration());

        // FixedSlope 10: raw 55 lies 5.5 dB below the point at raw 110, -70 dBm.
        Assert.Equal(-75.5, read.Port[FrontPort.Port1].Rx.GetPower_dBm(1870000, 0, 55)!.Value, 6);
    }
}
