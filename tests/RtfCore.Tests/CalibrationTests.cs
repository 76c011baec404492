/*
 * Round-trips a calibration through its binary file and its text dump. Make builds one with
 * entries in each section, Save writes it, and a fresh Calibration reads it back with Open. The
 * copy must compare equal and keep individual values. Another test writes a bzip2 stream whose
 * first four bytes are not accepted as the file type, and expects Open to refuse it.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;

namespace RtfCore.Tests;

public class CalibrationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose removes it along with
    /// everything written into it.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("rtfcal").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    /// <summary>
    /// Sets the dates, the id, the oscillator corrections and the filter offset. It adds two points
    /// each to the primary and reference receiver tables at the powers declared for them, two phase
    /// detector points, one phase offset, and one reflectometer constant on port 1 only.
    /// </summary>
    private static Calibration Make()
    {
        var cal = new Calibration
        {
            CalDate = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            DueDate = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            CalibrationEventId = 42,
            LORefOscCorrection_ppm = 1.5,
            RLRefOscCorrection_ppm = -0.25,
            FilterOffset_kHz = 12.5,
        };
        cal.PriRx.SetPowers(RtfMode.PIM_1, new[] { -100.0, -60.0 });
        cal.PriRx.AddPoint(RtfMode.PIM_1, 1800000, -100.0, 120);
        cal.PriRx.AddPoint(RtfMode.PIM_1, 1800000, -60.0, 520);
        cal.RefRx.SetPowers(new[] { -50.0, -20.0 });
        cal.RefRx.AddPoint(1800000, -50.0, 200);
        cal.RefRx.AddPoint(1800000, -20.0, 800);
        cal.PhaseDet.AddPoint(100, -90);
        cal.PhaseDet.AddPoint(900, 90);
        cal.PhaseOffset.AddPoint(1800000, 3.5);
        cal.Reflectometer[FrontPort.Port1].AddPoint(RtfMode.RL_1, 1800000, Calibration.ReflectometerData.Constant.B, new ComplexNumber(0.1, -0.2));
        return cal;
    }

    [Fact]
    public void SaveThenOpenRestoresTheCalibration()
    {
        var cal = Make();
        var file = cal.Save(Path.Combine(m_dir, "unit.rcf"));

        var read = new Calibration();
        read.Open(file);

        Assert.True(cal.Equals(read));
        Assert.Equal(cal.CalDate, read.CalDate);
        Assert.Equal(cal.DueDate, read.DueDate);
        Assert.Equal(42, read.CalibrationEventId);
        Assert.Equal(12.5, read.FilterOffset_kHz);
        Assert.Equal(new ComplexNumber(0.1, -0.2), read.Reflectometer[FrontPort.Port1].GetPoint(RtfMode.RL_1, 1800000, Calibration.ReflectometerData.Constant.B));
        Assert.Equal(new[] { -100.0, -60.0 }, read.PriRx.GetPowers(RtfMode.PIM_1));
    }

    [Fact]
    public void AFractionalMhzFrequencyComparesAndDumps()
    {
        var cal = Make();
        // 1900500 has a fractional megahertz part, and the dump prints it as 1900.5, so
        // frequencies are divided by 1000 on output.
        cal.PriRx.AddPoint(RtfMode.PIM_1, 1900500, -100.0, 130);
        cal.RefRx.AddPoint(1900500, -50.0, 210);
        var read = new Calibration();
        read.Open(cal.Save(Path.Combine(m_dir, "half.rcf")));
        var file = Path.Combine(m_dir, "half.txt");

        Assert.True(cal.Equals(read));
        read.Dump(file);
        Assert.Contains("PIM_1\t1900.5\t-100\t130", File.ReadAllText(file));
    }

    [Fact]
    public void OpenRefusesAFileOfAnotherType()
    {
        var file = new FileInfo(Path.Combine(m_dir, "other.rcf"));
        using (var s = new Ionic.BZip2.BZip2OutputStream(file.Create()))
        {
            s.Write(BitConverter.GetBytes(0x12345678u), 0, 4);
        }

        var e = Assert.Throws<FileLoadException>(() => new Calibration().Open(file));
        Assert.Equal("Incorrect file type.", e.Message);
    }

    [Fact]
    public void DumpWritesEverySection()
    {
        var file = Path.Combine(m_dir, "dump.txt");

        Make().Dump(file);

        var text = File.ReadAllText(file);
        Assert.Contains("Primary Receiver", text);
        // Port 2 has no reflectometer points in Make, yet its heading still appears in the dump.
        Assert.Contains("Port 2", text);
        Assert.Contains("IF Filter Offset\r\n12.5", text);
    }
}
