/*
 * Checks the distance estimators on simulated sweeps. Rl builds a noisy reflection coefficient per
 * frequency for chosen faults, and each estimator's GetRangeProfile must place the strongest fault
 * at its distance and level. DistanceCalculator gets the same data as RtfSweepPoint records
 * holding PIM and return-loss magnitude and phase, and its profiles are checked after trimming to
 * a maximum distance. A last test recovers known polynomial coefficients by least squares.
 */
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Lapack.Tests;

/// <summary>
/// Distance profiles of simulated sweeps: 1700-1800 MHz in 2 MHz steps, velocity factor 1, so
/// the native resolution is 1.5 m and the unambiguous range 75 m.
/// </summary>
public class SpectralAnalysisTests
{
    private const double Vf = 1.0;
    private const double Zo = 50.0;

    /// <summary>
    /// 51 frequencies from 1,700,000 to 1,800,000 kHz in steps of 2000 kHz.
    /// </summary>
    private static List<double> Freq_kHz() => Enumerable.Range(0, 51).Select(i => (1700.0 + 2.0 * i) * 1000.0).ToList();

    private static List<ComplexNumber> Rl(double[] dist_m, double[] rl_dB)
    {
        double[] freq_MHz = Freq_kHz().Select(f => f / 1000.0).ToArray();
        ComplexNumber[] rho = SimulatedSignals.ReflectionCoefficientVsFreq(freq_MHz, dist_m, rl_dB, Vf);
        // Noise is drawn per point and divided by the square root of Zo before it is added to each
        // reflection coefficient.
        ComplexNumber[] noise = SimulatedSignals.AWGNComplex(-80, Zo, rho.Length, 1);
        return rho.Select((r, i) => r + noise[i] / Math.Sqrt(Zo)).ToList();
    }

    [Fact]
    public void Periodogram_PeakAtSimulatedDistance()
    {
        var estimator = new PeriodogramEstimator(DataType.RETURN_LOSS, Vf);
        PeriodogramEstimatorResults r = estimator.GetRangeProfile(Freq_kHz(), Rl(new[] { 20.0 }, new[] { -20.0 }));
        Assert.Equal(20.0, r.DistanceToFault_m, 0.1);
        Assert.Equal(-20.0, r.MagnitudeOfFault_logMag, 0.5);
    }

    [Fact]
    public void ModifiedCovariance_PeakAtSimulatedDistance()
    {
        var estimator = new ModifiedCovarianceEstimator(DataType.RETURN_LOSS, Vf);
        ModifiedCovarianceEstimatorResults r = estimator.GetRangeProfile(Freq_kHz(), Rl(new[] { 20.0 }, new[] { -20.0 }));
        Assert.Equal(20.0, r.DistanceToFault_m, 0.1);
        Assert.Equal(-20.0, r.MagnitudeOfFault_logMag, 0.5);
    }

    [Fact]
    public void Prony_ResolvesTwoFaults()
    {
        var estimator = new PronyEstimator(DataType.RETURN_LOSS, Vf);
        // Faults at 20 m (-20 dB) and 45 m (-30 dB), both inside the 75 m range. DistanceToFault
        // reports the stronger one, and the weaker one must still appear among Peaks within 0.1 m
        // and 0.5 dB.
        PronyEstimatorResults r = estimator.GetRangeProfile(Freq_kHz(), Rl(new[] { 20.0, 45.0 }, new[] { -20.0, -30.0 }));
        Assert.Equal(2, r.NumFaults);
        Assert.Equal(20.0, r.DistanceToFault_m, 0.1);
        Assert.Equal(-20.0, r.MagnitudeOfFault_logMag, 0.5);
        Assert.Contains(r.Peaks, p => Math.Abs(p.Key - 45.0) < 0.1 && Math.Abs(p.Value + 30.0) < 0.5);
    }

    [Fact]
    public void DistanceCalculator_PimAndRlResultsTrimmedToRange()
    {
        List<double> freq = Freq_kHz();
        double[] freq_MHz = freq.Select(f => f / 1000.0).ToArray();
        ComplexNumber[] pim = SimulatedSignals.PIMVsFreq(freq_MHz, new[] { 20.0 }, new[] { -100.0 }, Zo, Vf);
        List<ComplexNumber> rl = Rl(new[] { 20.0 }, new[] { -20.0 });
        // Each point carries PIM and return loss as log-magnitude plus phase, with phases turned
        // from radians to degrees by 180/pi.
        var sweep = freq.Select((f, i) => new RtfSweepPoint
        {
            Frequency_kHz = f,
            PrimaryPower_dBm = EstimatorUtils.ToLogMag(DataType.PIM, Zo, pim[i]),
            Phase_deg = ComplexMath.Phase(pim[i]) * 180.0 / Math.PI,
            RefCoMagnitude_dB = EstimatorUtils.ToLogMag(DataType.RETURN_LOSS, Zo, rl[i]),
            RefCoPhase_deg = ComplexMath.Phase(rl[i]) * 180.0 / Math.PI,
        }).ToList();

        // 30.0 is the distance limit: every profile must end at or below 30 m while the 20 m fault
        // stays inside it.
        var (pimPer, pimMcov) = DistanceCalculator.CalculatePimDistanceResults(sweep, 30.0, Vf);
        var (rlPer, rlMcov) = DistanceCalculator.CalculateRlDistanceResults(sweep, 30.0, Vf);

        // Periodogram and modified-covariance profiles for both PIM and RL must each peak within
        // 0.3 m of 20 m and within 1 dB of the simulated level.
        foreach (var (profile, level) in new[] { (pimPer, -100.0), (pimMcov, -100.0), (rlPer, -20.0), (rlMcov, -20.0) })
        {
            Assert.NotNull(profile);
            Assert.True(profile.Keys.Last() <= 30.0);
            var peak = profile.MaxBy(p => p.Value);
            Assert.Equal(20.0, peak.Key, 0.3);
            Assert.Equal(level, peak.Value, 1.0);
        }
        // An empty sweep throws ArgumentException; this call leaves out the velocity factor and
        // uses the method's default.
        Assert.Throws<ArgumentException>(() => DistanceCalculator.CalculatePimDistanceResults(new List<RtfSweepPoint>(), 30.0));
    }

    [Fact]
    public void LeastSquaresPolyFit_RecoversQuadratic()
    {
        // y = 1 + 2x + 3x^2 at x = -1, 0, 1, 2
        var points = new[] { -1.0, 0.0, 1.0, 2.0 }
            .Select(x => new LeastSquaresPolyFit.FilterRejection { FreqOffset_kHz = x, Rejection = 1 + 2 * x + 3 * x * x })
            .ToArray();
        // The four points lie exactly on the quadratic, so least squares recovers it to 10 places,
        // lowest power first: 1, 2, 3.
        double[] poly = new LeastSquaresPolyFit().CalculateLeastSquaresPolyFit(points);
        Assert.Equal(1.0, poly[0], 10);
        Assert.Equal(2.0, poly[1], 10);
        Assert.Equal(3.0, poly[2], 10);
        // With only the first two points the fit throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new LeastSquaresPolyFit().CalculateLeastSquaresPolyFit(points.Take(2).ToArray()));
    }
}
