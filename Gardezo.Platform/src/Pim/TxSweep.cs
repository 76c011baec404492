/*
 * Transmit sweep for one transmitter over a frequency range with a fixed step, exposed to the base
 * Sweep through Range_kHz and Step_kHz.
 */
namespace Gardezo.Platform.Pim;

public class TxSweep : Sweep
{
    public TxSweep(TransmitterID txSweepID, Range txRange_kHz, double txStep_kHz)
    {
        TxSweepID = txSweepID;
        TxRange_kHz = txRange_kHz;
        TxStep_kHz = txStep_kHz;
    }

    public TransmitterID TxSweepID { get; }
    public Range TxRange_kHz { get; }
    public double TxStep_kHz { get; }
    public override Range Range_kHz => TxRange_kHz;
    public override double Step_kHz => TxStep_kHz;
    
    public override string ToString()
    {
        return $"TxSweep(TxRange_kHz:{this.TxRange_kHz}, TxStep_kHz:{this.TxStep_kHz})";
    }
}
