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

        Assert.Equal(new[] { -7.0, -17.0 }, sink.Value.Points.Values.Select(v => v.Real));
        Assert.Equal(new[] { 100.0, 101.0 }, sink.Value.Points.Keys);
    }

    [Fact]
    public void BinaryAddition_AddsAlignedTraces()
    {
        var a = new Buffer<TraceData>();
        var b = new Buffer<TraceData>();
        var sum = new AdditionFunction { SourceA = a, SourceB = b };
        var sink = new Buffer<TraceData> { Source = sum };

        a.OnNext(Trace(1, 2, 3));
        Assert.Null(sink.Value);
        b.OnNext(Trace(10, 20, 30));

        Assert.Equal(BinarySourceCompatibility.Full, sum.SourceCompatibility);
        Assert.Equal(new[] { 11.0, 22.0, 33.0 }, sink.Value.Points.Values.Select(v => v.Real));
    }
}
