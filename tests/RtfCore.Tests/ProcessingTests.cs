/*
 * Feeds synthetic sweeps to the processing of an RTF built from a minimal configuration and checks
 * what it derives. It covers the distance to one reflection from return-loss and PIM sweeps, the
 * magnitude and per-frequency powers it keeps, an error result for lists of unequal length, and
 * the IF filter offset from an LO sweep.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.RtfCore;

namespace RtfCore.Tests;

public class ProcessingTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("rtfproc").FullName;
    private readonly RTF m_rtf;

    public ProcessingTests()
    {
        // The flag is static and is cleared before the RTF is created.
        RTF.UsbDetectionEnabled = false;
        var config = Path.Combine(m_dir, "rtf.xml");
        File.WriteAllText(config, "<RTF><Version>1</Version></RTF>");
        m_rtf = new RTF(config, null, null!);
    }

    public void Dispose() => Directory.Delete(m_dir, true);

    /// <summary>
    /// Gives 201 points 2500 apart, from 1700000 to 1700000 + 200 × 2500 = 2200000, in the kHz
    /// units Phase_rad expects.
    /// </summary>
    private static List<double> Freqs() => Enumerable.Range(0, 201).Select(i => 1700000.0 + i * 2500.0).ToList();

    /// <summary>
    /// One reflection 20 m down a cable of velocity factor 0.82: its phase turns with frequency by
    /// the round-trip delay.
    /// </summary>
    private static double Phase_rad(double f_kHz) => -4 * Math.PI * f_kHz * 1000 * 20.0 / (0.82 * 299792458.0);

    [Fact]
    public void RLSweepFindsTheFaultDistance()
    {
        var freqs = Freqs();
        var values = freqs.Select(f => new ComplexNumber(0.3 * Math.Cos(Phase_rad(f)), 0.3 * Math.Sin(Phase_rad(f)))).ToList();

        var result = m_rtf.Reflectometer.ProcessRLSweepResults(freqs, values, null, true);

        // Precision 0 rounds both values to whole metres, so an estimate of about 19.5 to 20.5
        // passes. Amplitude 0.3 gives 20·log10(0.3) ≈ −10.46 dB.
        Assert.Equal(20.0, result.Results[EstimatorResultsType.Periodogram].DistanceToFault_m, 0);
        Assert.Equal(20 * Math.Log10(0.3), result.FrequencyResult.MagnitudeOfFault_logMag, 6);
    }

    [Fact]
    public void PIMSweepFindsTheFaultDistanceAndKeepsThePowers()
    {
        var freqs = Freqs();
        var power = freqs.Select(f => -90.0).ToList();
        var phase = freqs.Select(f => Phase_rad(f) * 180 / Math.PI).ToList();

        var result = m_rtf.Reflectometer.ProcessPIMSweepResults(freqs, power, phase, null, true);

        Assert.Equal(20.0, result.Results[EstimatorResultsType.Periodogram].DistanceToFault_m, 0);
        // Points is keyed by the sweep frequency and holds the power as given, −90 at every point.
        Assert.Equal(-90.0, result.FrequencyResult.Points[freqs[7]]);
    }

    [Fact]
    public void SweepOfUnequalListsGivesAnErrorResult()
    {
        var result = m_rtf.Reflectometer.ProcessPIMSweepResults(Freqs(), new List<double> { -90 }, new List<double> { 0 }, null, false);

        // The mismatch does not throw from the processing call; it surfaces only when Results is
        // read.
        Assert.Throws<ArgumentException>(() => result.Results);
    }

    [Fact]
    public void LOSweepFindsTheIFFilterOffset()
    {
        // An IF filter response centred 300 kHz above the fixed frequency.
        var freqs = Enumerable.Range(0, 81).Select(i => 1000000.0 - 2000 + i * 50.0).ToList();
        // A Gaussian of width 400 kHz rising 1000 above a floor of 100 at 1000300 kHz. The 81
        // points span 998000 to 1002000, so the peak lies inside the sweep.
        var rssi = freqs.Select(f => (double?)(1000 * Math.Exp(-Math.Pow((f - 1000300) / 400.0, 2)) + 100)).ToList();

        // The same readings serve both receivers, so the primary offset of 300 kHz reads as 0.3
        // for the reference offset in MHz.
        var result = m_rtf.FilterAlignment.ProcessLOSweepResults(freqs, rssi, rssi, 1000000);

        Assert.Null(result.FrequencyResult.errorMessage);
        Assert.Equal(300, result.FrequencyResult.PrimaryFilterOffset_Khz!.Value, 0);
        Assert.Equal(0.3, result.FrequencyResult.ReferenceFilterOffset_Mhz!.Value, 2);
    }
}
