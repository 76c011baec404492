/*
 * Reports one synthesiser's status, mode, driver, algorithm, frequency and resolution, power,
 * output channel, lock flag and phase adjustment, and serialises them in a packed 24-byte order.
 * Mode uses the same SynthMode enum as the per-synth mode bytes in InstrumentStateDefinition.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class SynthInfo
    {
        public SynthStatus Status;
        public SynthMode Mode;
        public SynthDriver Driver;
        public SynthAlgorithm Algorithm;
        public ulong Frequency_Hz;
        public uint Resolution_Hz;
        public SynthPower Power;
        public SynthOutputChannel OutputChannel;
        public bool Lock;
        public bool PhaseAdjustEn;
        public uint PhaseAdjustValue;

        internal SynthInfo Read(Core _Core)
        {
            // The four leading enum bytes are cast without checking, so unknown codes pass through
            // as raw numbers.
            Status = (SynthStatus)_Core.ReadByte(); //4	1	0	0	_Core._SynthStatus_t
            Mode = (SynthMode)_Core.ReadByte(); //5	1	1	1	_Core._InstrumentSynthMode_t
            Driver = (SynthDriver)_Core.ReadByte(); //6	1	2	2	_Core._SynthDriver_t
            Algorithm = (SynthAlgorithm)_Core.ReadByte(); //7	1	3	3	_Core._SynthFreqAlgorithm_t
            // The frequency is a 64-bit Hz value at offset 4, right after the four enum bytes.
            // Resolution_Hz follows as a 32-bit value at 12.
            Frequency_Hz = _Core.ReadUInt64(); //8	8	4	4	Hz
            Resolution_Hz = _Core.ReadUInt32(); //9	4	12	C	Hz
            Power = (SynthPower)_Core.ReadByte(); //10	1	16	10	_Core._SynthPower_t
            OutputChannel = (SynthOutputChannel)_Core.ReadByte(); //11	1	17	11	_Core._SynthOutputChannel_t
            Lock = _Core.ReadBool(); //12	1	18	12	boolean
            PhaseAdjustEn = _Core.ReadBool(); //13	1	19	13	boolean
            // The value is in hundredths of a degree, so 4500 means 45.00 degrees; it is unsigned,
            // so negative angles cannot be carried.
            PhaseAdjustValue = _Core.ReadUInt32(); //14	4	20	14	degrees/100
                                                   //totalling 24 bytes
            return this;
        }
        /// <summary>
        /// Write emits the fields in Read's order, so a Read followed by a Write gives back the
        /// same 24 bytes.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteByte((byte)Status); //4	1	0	0	_Core._SynthStatus_t
            _Core.WriteByte((byte)Mode); //5	1	1	1	_Core._InstrumentSynthMode_t
            _Core.WriteByte((byte)Driver); //6	1	2	2	_Core._SynthDriver_t
            _Core.WriteByte((byte)Algorithm); //7	1	3	3	_Core._SynthFreqAlgorithm_t
            _Core.WriteUInt64(Frequency_Hz); //8	8	4	4	Hz
            _Core.WriteUInt32(Resolution_Hz); //9	4	12	C	Hz
            _Core.WriteByte((byte)Power); //10	1	16	10	_Core._SynthPower_t
            _Core.WriteByte((byte)OutputChannel); //11	1	17	11	_Core._SynthOutputChannel_t
            _Core.WriteBool(Lock); //12	1	18	12	boolean
            _Core.WriteBool(PhaseAdjustEn); //13	1	19	13	boolean
            _Core.WriteUInt32(PhaseAdjustValue); //14	4	20	14	degrees/100
                                                 //totalling 24 bytes
        }
    }
}
