/*
 * Bandpass sweep whose centre receive frequency is given directly rather than derived from
 * transmit tones.
 */
namespace Gardezo.Platform.Pim;

public class RtfRlBandpassSweep : RtfBandpassSweep
{
    public RtfRlBandpassSweep(double rxFrequency_kHz, double span_kHz, double step_kHz, double minPowerPrimary_dBm)
        : base(span_kHz, step_kHz, minPowerPrimary_dBm)
    {
        // Fixed at construction; Range_kHz in the base class is derived from it.
        RxFrequency_kHz = rxFrequency_kHz;
    }

    public override double RxFrequency_kHz { get; }
    
    public override string ToString()
    {
        return $"RtfRlBandpassSweep(RxFrequency_kHz:{this.RxFrequency_kHz}, Span_kHz:{this.Span_kHz}, Step_kHz:{this.Step_kHz}, Range_kHz:{this.Range_kHz}, " +
               $"MinPowerPrimary_dBm:{MinPowerPrimary_dBm})";
    }
}
