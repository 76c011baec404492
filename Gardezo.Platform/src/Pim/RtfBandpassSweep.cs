/*
 * Base for sweeps centred on a receive frequency. The range is rebuilt on every read from
 * RxFrequency_kHz and the span, and the step and minimum primary power are fixed when the sweep is
 * constructed.
 */
namespace Gardezo.Platform.Pim;

public abstract class RtfBandpassSweep : Sweep
{
    public RtfBandpassSweep(double span_kHz, double step_kHz, double minPowerPrimary_dBm)
    {
        Span_kHz = span_kHz;
        Step_kHz = step_kHz;
        MinPowerPrimary_dBm = minPowerPrimary_dBm;
    }

    public double Span_kHz { get; }
    public override double Step_kHz { get; }
    public double MinPowerPrimary_dBm { get; }
    /// <summary>
    /// A centre of 900000 kHz with a 200 kHz span gives [899900, 900100].
    /// </summary>
    public override Range Range_kHz => new (RxFrequency_kHz - Span_kHz / 2.0, RxFrequency_kHz + Span_kHz / 2.0);
    public abstract double RxFrequency_kHz { get; }
}
