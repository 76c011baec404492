/*
 * Converts synthesizer status reports from the iVA and iWA protocol layers into one public type by
 * casting their fields to shared enums. The iWA report fills every field. The iVA report has no
 * driver, output channel or phase adjustment, so those fields stay at their defaults.
 */
using Gardezo.CaaCore.Enums;
using iVAProtoMan = Gardezo.CaaCore.IvaProtoMan;
using iWAProtoMan = Gardezo.CaaCore.IwaProtoMan;

namespace Gardezo.CaaCore
{
    public class SynthInfo
    {
        public SynthStatus Status;
        public SynthMode Mode;
        public SynthDriver Driver;
        public ulong Frequency_Hz;
        public uint Resolution_Hz;
        public SynthPower Power;
        public SynthAlgorithm Algorithm;
        public SynthOutputChannel OutputChannel;
        public bool Lock;
        public bool PhaseAdjustEn;
        public uint PhaseAdjustValue;

        internal SynthInfo(iVAProtoMan.SynthInfo info)
        {
            // Enum casts do no range check, so a protocol value with no matching member stays as
            // an unnamed enum value.
            Status = (SynthStatus)info.Status;
            Mode = (SynthMode)info.Mode;
            Frequency_Hz = info.Frequency_Hz;
            Resolution_Hz = info.Resolution_Hz;
            Power = (SynthPower)info.Power;
            Algorithm = (SynthAlgorithm)info.Algorithm;
            Lock = info.Lock;
        }

        internal SynthInfo(iWAProtoMan.SynthInfo info)
        {
            Status = (SynthStatus)info.Status;
            Mode = (SynthMode)info.Mode;
            Driver = (SynthDriver)info.Driver;
            Frequency_Hz = info.Frequency_Hz;
            Resolution_Hz = info.Resolution_Hz;
            Power = (SynthPower)info.Power;
            Algorithm = (SynthAlgorithm)info.Algorithm;
            OutputChannel = (SynthOutputChannel)info.OutputChannel;
            Lock = info.Lock;
            PhaseAdjustEn = info.PhaseAdjustEn;
            PhaseAdjustValue = info.PhaseAdjustValue;
        }
    }
}
