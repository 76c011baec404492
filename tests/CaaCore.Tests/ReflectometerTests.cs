/*
 * Exercises the reflectometer end to end against a simulated analyser: a plain sweep of a fixed
 * load, an open-short-load calibration through a modelled cable, and the status events raised when
 * the reference plane is replaced. Each async test connects, sweeps through the shared SweepAsync
 * helper and disconnects in a finally block, so a failed assertion still releases the simulated
 * connection. The simulated load is a reflection coefficient, and the tests check the swept values
 * against it numerically.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Range = Gardezo.Platform.Range;

namespace CaaCore.Tests;

public class ReflectometerTests
{
    /// <summary>
    /// A lossless kit: Open reflects 1, Short reflects -1, and every other standard is treated as a
    /// perfect match of 0, at any frequency.
    /// </summary>
    sealed class IdealKit : ICalKit<OslStandard>
    {
        public ComplexNumber GetReflectionCoefficient(OslStandard standard, double frequency_kHz) => standard switch
        {
            OslStandard.Open => new(1, 0),
            OslStandard.Short => new(-1, 0),
            _ => new(0, 0),
        };
    }

    /// <summary>
    /// One range from 1,500,000 to 2,500,000 in steps of 500,000, so each sweep yields three
    /// points: 1,500,000, 2,000,000 and 2,500,000.
    /// </summary>
    static readonly List<Range> Band = new() { new Range(1_500_000, 2_500_000, 500_000) };

    /// <summary>
    /// Gathers every emitted result of one high-side sweep into a list once the sequence completes;
    /// WaitAsync turns a sweep that hangs into a TimeoutException after 30 seconds.
    /// </summary>
    static async Task<IList<CaaReflectometer.ReflectometerResult>> SweepAsync(Caa caa) =>
        await caa.Reflectometer.Sweep(false, Band, LoInjectionSide.High, CancellationToken.None)
            .ToList().ToTask().WaitAsync(TimeSpan.FromSeconds(30));

    [Fact]
    public async Task SweepOfAKnownLoadGivesItsReturnLoss()
    {
        // |0.06 + 0.08i| = 0.1, so the return loss is -20·log10(0.1) = 20 dB at every point,
        // checked to one decimal place.
        var sim = new SimulatedAnalyser { Load = new ComplexNumber(0.06, 0.08) };
        var caa = await sim.ConnectAsync();
        try
        {
            var results = await SweepAsync(caa);
            var points = results.SelectMany(r => r.Results).ToList();
            Assert.Equal(new[] { 1_500_000.0, 2_000_000, 2_500_000 }, points.Select(p => p.Key));
            Assert.All(points, p => Assert.Equal(20.0, -20 * Math.Log10(ComplexMath.Mag(p.Value)), 1));
            Assert.True(results.Last().Complete);
            // Without an OSL calibration no field-corrected values are produced.
            Assert.All(results, r => Assert.Empty(r.CalibratedResults));
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }

    [Fact]
    public async Task OpenShortLoadCalibrationMovesTheReferencePlaneToTheCableEnd()
    {
        // A cable between the analyser and the standards: measured = e00 + e01e10 G / (1 - e11 G).
        ComplexNumber e00 = new(0.04, 0.02), e11 = new(-0.05, 0.03), e0110 = new(0.7, -0.4);
        // The error-box model from the comment above, applied to whatever reflection the standard
        // or device under test presents at the cable end.
        ComplexNumber ThroughCable(ComplexNumber g) => e00 + e0110 * g / (1.0 - e11 * g);

        var sim = new SimulatedAnalyser();
        var caa = await sim.ConnectAsync();
        try
        {
            var calibrator = new CaaOslCalibrator(caa);
            var kit = new IdealKit();
            foreach (OslStandard std in Enum.GetValues<OslStandard>())
            {
                sim.Load = ThroughCable(kit.GetReflectionCoefficient(std, 0));
                await calibrator.SetupCalibrationSweepAsync(std, Band, new List<LoInjectionSide> { LoInjectionSide.High });
                var progress = await calibrator.Sweep(CancellationToken.None).ToList().ToTask().WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(1.0, progress.Last().Progress, 6);
            }
            // DefaultIfEmpty lets ToTask finish even if ProcessSweeps emits nothing, since ToTask
            // on an empty sequence faults.
            await calibrator.ProcessSweeps(kit, CancellationToken.None).DefaultIfEmpty().ToTask().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(File.Exists(CaaOslCalibrator.GetFileName(caa)));
            Assert.Equal(3, caa.ReferencePlane.Data[LoInjectionSide.High].Count);

            var dut = new ComplexNumber(0.2, -0.1);
            sim.Load = ThroughCable(dut);
            var corrected = (await SweepAsync(caa)).SelectMany(r => r.CalibratedResults).ToList();
            Assert.Equal(3, corrected.Count);
            Assert.All(corrected, p => Assert.True(ComplexMath.Mag(p.Value - dut) < 0.01, $"{p.Value} at {p.Key} kHz"));
        }
        finally
        {
            await caa.DisconnectAsync();
        }
    }

    [Fact]
    public void ClearingTheReferencePlaneRaisesAnEmptyStatusAndReplacingItRaisesNone()
    {
        var caa = new Gardezo.CaaCore.Iva.Iva(SimulatedAnalyser.NextIdentifier());
        var raised = new List<CalStatus>();
        // Collects the status each event moves to, so the list shows how many events were raised
        // and in what order.
        caa.ReferencePlaneStatusChanged += (s, e) => raised.Add(e.To);

        caa.ReferencePlane = null;
        Assert.Equal(new[] { CalStatus.Empty }, raised);

        // A new plane raises its own status when next validated.
        caa.ReferencePlane = new CaaReferencePlaneData();
        // The list still holds only the single Empty from clearing.
        Assert.Equal(new[] { CalStatus.Empty }, raised);
    }
}
