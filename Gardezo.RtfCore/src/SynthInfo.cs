/*
 * Snapshots a synth's state. The frequencies and filter offset come from the Synth object's cached
 * and calculated values, while lock, mode and power come from one polled protocol message.
 */
using Gardezo.RtfCore.Protoman.Rtf;

namespace Gardezo.RtfCore
{
    using Gardezo.RTFCore;

    public class SynthInfo
    {
        internal SynthInfo(Synth synth, Protoman.Rtf.SynthInfo info)
        {
            Frequency_kHz = synth.Frequency_kHz;
            RxFrequency_kHz = synth.RxFrequency_kHz;
            Lock = info.Lock;
            Mode = (SynthMode)info.Mode;
            IFoffset = synth.GetFilterOffsetCorrectionFactor;
            // Turns the protocol power level back into dBm, mirroring Synth.Power_dBm. Any other
            // value throws, so a new level must be added in both places.
            switch (info.Power)
            {
                case OutputPower.Neg4:
                    Power = -4;
                    break;
                case OutputPower.Neg1:
                    Power = -1;
                    break;
                case OutputPower.Pos2:
                    Power = 2;
                    break;
                case OutputPower.Pos5:
                    Power = 5;
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException("Unsupported output power");
            }
        }
        public uint Frequency_kHz;
        public uint RxFrequency_kHz;
        public bool Lock;
        public sbyte Power;
        public SynthMode Mode;
        public double IFoffset;
    }
}
