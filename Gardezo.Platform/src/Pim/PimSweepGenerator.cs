/*
 * Plans PIM sweeps for a product. It builds four candidate sweeps, each holding one transmitter at
 * an edge of its band while the other sweeps its band. Each candidate's receive range is clipped
 * to the allowed Rx range and its points are counted against a minimum. The outcomes are merged
 * into combined validity flags, the overall Rx span, and the list of fully valid sweeps.
 */
namespace Gardezo.Platform.Pim;

public static class PimSweepGenerator
{
    public static (PimSweepValidity, Range RxRange_kHz, List<PimSweep>) GenerateSweeps(Product product, Range tx1Range_kHz, Range tx2Range_kHz, Range rxRange_kHz, double rxStep_kHz, double frequencyResolution_kHz, int minPointCount)
    {
        // Each tuple is (swept transmitter, fixed frequency of the other transmitter, swept
        // transmitter's range). The fixed tone is placed at the end and then at the start of the
        // other range.
        var pimSweeps = new[]
        {
            (TransmitterID.Tx1, tx2Range_kHz.End  , tx1Range_kHz),
            (TransmitterID.Tx1, tx2Range_kHz.Start, tx1Range_kHz),
            (TransmitterID.Tx2, tx1Range_kHz.End  , tx2Range_kHz),
            (TransmitterID.Tx2, tx1Range_kHz.Start, tx2Range_kHz),
        }.Select(s => GenerateSweep(product, s.Item1, s.Item2, s.Item3, rxRange_kHz, rxStep_kHz, frequencyResolution_kHz, minPointCount))
         .ToList();

        // Validity flags from all four candidates are OR-ed together, so the result can report
        // several outcomes at once.
        var validity = PimSweepValidity.Unknown;
        var rxRange = Range.Empty;
        foreach (var (sweepValidity, sweep) in pimSweeps)
        {
            validity |= sweepValidity;
            // Sweeps with too few points still widen the reported Rx range, even though they are
            // left out of the returned list.
            if (sweep is not null && sweepValidity is PimSweepValidity.Valid or PimSweepValidity.NotEnoughPoints)
                rxRange = rxRange.Combine(sweep.RxRange_kHz);
        }
        // Only candidates marked Valid with a sweep are returned, in the order of the candidate
        // table.
        return (validity, rxRange, [.. pimSweeps.Where(x => x is { Item1: PimSweepValidity.Valid, Item2: not null }).Select(x => x.Item2)]);
    }

    private static (PimSweepValidity, PimSweep) GenerateSweep(Product product, TransmitterID sweptTone, double txFixed_kHz, Range txRange_kHz, Range rxRange_kHz, double rxStep_kHz, double frequencyResolution_kHz, int minPointCount)
    {
        // The sweep is first built from the transmit range, and its RxRange_kHz is then
        // intersected with the allowed Rx range.
        var sweep = new PimSweep(sweptTone, new Measurement(product, FrontPort.Port1, FrontPort.Port1, RxSwitch.None), frequencyResolution_kHz, txFixed_kHz, txRange_kHz, rxStep_kHz, null);
        var rxStart_kHz = Math.Max(sweep.RxRange_kHz.Start, rxRange_kHz.Start);
        var rxEnd_kHz = Math.Min(sweep.RxRange_kHz.End, rxRange_kHz.End);

        // An empty intersection means this Tx setup never lands inside the allowed Rx band.
        if (rxStart_kHz > rxEnd_kHz)
            return (PimSweepValidity.RxFrequencyRangeOutOfRange, null);

        // The clipped sweep is rebuilt from the intersected Rx range rather than the Tx range.
        var clippedSweep = new PimSweep(sweptTone, sweep.Measurement, frequencyResolution_kHz, txFixed_kHz, new Range(rxStart_kHz, rxEnd_kHz), rxStep_kHz);
        // For example, Rx 1000 to 1100 kHz with a 10 kHz step gives 1 + 10 = 11 points. Abs keeps
        // the count positive for descending ranges.
        var pointCount = 1 + (int)Math.Abs((rxEnd_kHz - rxStart_kHz) / rxStep_kHz);

        if (pointCount < minPointCount)
            return (PimSweepValidity.NotEnoughPoints, clippedSweep);

        return (PimSweepValidity.Valid, clippedSweep);
    }

    /// <summary>
    /// An empty accumulator takes the other range as it is. Otherwise the result is the hull of
    /// both, gaps included: [10,20] combined with [30,40] gives [10,40].
    /// </summary>
    private static Range Combine(this Range range, Range other)
    {
        if (range.IsEmpty)
            return other;
        return new Range(Math.Min(range.Start, other.Start), Math.Max(range.End, other.End));
    }
}
