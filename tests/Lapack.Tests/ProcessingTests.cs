/*
 * Wires processing stages into chains between Buffer<TraceData> objects, pushes traces in with
 * OnNext and reads the last buffer's Value. Stages are linked by assigning Source, or SourceA and
 * SourceB for binary stages. The assertions straight after OnNext show that a push reaches the
 * sink before OnNext returns.
 */
using Gardezo.Maths.SpectralAnalysis;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Platform.Units;
using Gardezo.SpectralAnalysis.Processing;
using Gardezo.SpectralAnalysis.Processing.Functions;

namespace Lapack.Tests;

/// <summary>
/// The trace-processing pipeline: stages observe an IObservable&lt;TraceData&gt; and publish
/// their result to their own subscribers.
/// </summary>
public class ProcessingTests
{
    /// <summary>
    /// Builds a return-loss trace in MHz and dB whose x values are 100, 101, ... with the given y
    /// values as real parts, an empty second list and both flags true.
    /// </summary>
    private static TraceData Trace(params double[] y) => new(MeasurementType.ReturnLoss, Unit.MHz, Unit.dB,
        new SortedList<double, ComplexNumber>(Enumerable.Range(0, y.Length).ToDictionary(i => 100.0 + i, i => new ComplexNumber(y[i], 0))),
        new SortedList<double, ComplexNumber>(), true, true);

    [Fact]
    public void UnaryOffset_ShiftsEveryPoint()
    {
        var source = new Buffer<TraceData>();
        var offset = new OffsetFunction { Source = source, Offset_dB = 3.0 };
        var sink = new Buffer<TraceData> { Source = offset };

        source.OnNext(Trace(-10, -20));

        // Offset_dB is added to every point: -10 + 3 = -7 and -20 + 3 = -17, with the x values
        // unchanged.
        Assert.Equal(new[] { -7.0, -17.0 }, sink.Value.Points.Values.Select(v => v.Real));
        Assert.Equal(new[] { 100.0, 101.0 }, sink.Value.Points.Keys);
    }

    [Fact]
    public void IvaDistanceToFault_ThroughPeriodogramAndFormat_PeaksAtTheFault()
    {
        // 012's DTF chain for an iVA: periodogram, time-domain cable loss, offset, format to m / dB.
        double[] freq_MHz = Enumerable.Range(0, 51).Select(i => 1700.0 + 2.0 * i).ToArray();
        // One simulated fault at 20 m and -20 dB over 51 points from 1700 to 1800 MHz, velocity
        // factor 1.
        ComplexNumber[] rho = SimulatedSignals.ReflectionCoefficientVsFreq(freq_MHz, new[] { 20.0 }, new[] { -20.0 }, 1.0);
        var input = new Buffer<TraceData>();
        var periodogram = new PeriodogramFunction(DataType.RETURN_LOSS, 1.0) { Window = WindowFunction.HANN, MaxDist_m = 60, Source = input };
        // Cable loss is applied to the periodogram output, followed by an OffsetFunction whose
        // offset is never set.
        var offset = new OffsetFunction { Source = new CableLossFunction { Source = periodogram } };
        var format = new FormatFunction();
        format.SetUnits(Unit.m, Unit.dB);
        format.Source = new Buffer<TraceData> { Source = offset };
        var sink = new Buffer<TraceData> { Source = format };

        // Keys are the MHz values times 1000, matching the kHz unit declared on the trace.
        input.OnNext(new TraceData(MeasurementType.DTF, Unit.kHz, null, new SortedList<double, ComplexNumber>(freq_MHz.Select((f, i) => (f, i)).ToDictionary(p => p.f * 1000, p => rho[p.i])),
            new SortedList<double, ComplexNumber>(), true, true));

        // The point with the largest real value after formatting to m and dB is taken as the fault
        // and must lie within 0.5 m of 20 m.
        var peak = sink.Value.Points.MaxBy(p => p.Value.Real);
        Assert.Equal(20.0, peak.Key, 0.5);
    }

    [Fact]
    public void BinaryAddition_AddsAlignedTraces()
    {
        var a = new Buffer<TraceData>();
        var b = new Buffer<TraceData>();
        var sum = new AdditionFunction { SourceA = a, SourceB = b };
        var sink = new Buffer<TraceData> { Source = sum };

        a.OnNext(Trace(1, 2, 3));
        // With only SourceA fed, the addition publishes nothing.
        Assert.Null(sink.Value);
        b.OnNext(Trace(10, 20, 30));

        // Both traces share the x values 100 to 102, so compatibility is Full and points add
        // pairwise: 1 + 10, 2 + 20, 3 + 30.
        Assert.Equal(BinarySourceCompatibility.Full, sum.SourceCompatibility);
        Assert.Equal(new[] { 11.0, 22.0, 33.0 }, sink.Value.Points.Values.Select(v => v.Real));
    }
}
