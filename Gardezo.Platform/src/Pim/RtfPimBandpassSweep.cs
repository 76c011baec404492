/*
 * Bandpass sweep centred on the mixing product of two fixed transmit tones. The centre comes from
 * the measurement's product, and the span and step come from the base class.
 */
namespace Gardezo.Platform.Pim;

public class RtfPimBandpassSweep(Measurement measurement, double tx1Frequency_kHz, double tx2Frequency_kHz, double txPower_dBm, double span_kHz, double step_kHz, double minPowerPrimary_dBm)
    : RtfBandpassSweep(span_kHz, step_kHz, minPowerPrimary_dBm)
{
    public Measurement Measurement { get; } = measurement;
    public double Tx1Frequency_kHz { get; } = tx1Frequency_kHz;
    public double Tx2Frequency_kHz { get; } = tx2Frequency_kHz;
    public double TxPower_dBm { get; } = txPower_dBm;
    /// <summary>
    /// The centre is computed once, at construction. IM3L with tones 935000 and 960000 gives
    /// 910000, so a 100 kHz span covers [909950, 910050].
    /// </summary>
    public override double RxFrequency_kHz { get; } = measurement.Product.GetRxFrequency_kHz(tx1Frequency_kHz, tx2Frequency_kHz);

    public override string ToString()
    {
        return $"RtfPimBandpassSweep(Measurement:{this.Measurement}, Tx1Frequency_kHz:{this.Tx1Frequency_kHz}, Tx2Frequency_kHz:{this.Tx2Frequency_kHz}, TxPower_dBm:{this.TxPower_dBm}, " +
                                   $"RxFrequency_kHz:{this.RxFrequency_kHz}, Span_kHz:{this.Span_kHz}, Step_kHz:{this.Step_kHz}, Range_kHz:{this.Range_kHz}, " +
                                   $"MinPowerPrimary_dBm:{MinPowerPrimary_dBm})";
    }
}
