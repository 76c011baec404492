/*
 * Holds eleven on/off enable flags, each stored as one boolean byte, and moves them to and from a
 * Core stream. The record is also embedded at the start of InstrumentStateDefinition and after the
 * ADC values in DiagnosticsInfo. Changing its size or field order therefore shifts every later
 * byte in those containing records as well.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class EnableState
    {
        public bool Synth1CE;
        public bool Synth2CE;
        public bool Synth3CE;
        public bool Master5V3En;
        public bool Master3V6En;
        public bool External3V6En;
        public bool Lo1AmpEn_Def;
        public bool Lo1Amp1En_Hw;
        public bool Lo1Amp2En_Hw;
        public bool SpecMonMixerEn;
        public bool FwdRevMixerEn;

        /// <summary>
        /// The flags are read strictly in declaration order; the byte position alone decides which
        /// flag a value lands in, as nothing on the wire names them.
        /// </summary>
        internal EnableState Read(Core _Core)
        {
            Synth1CE = _Core.ReadBool(); //4	1	0	0	boolean
            Synth2CE = _Core.ReadBool(); //5	1	1	1	boolean
            Synth3CE = _Core.ReadBool(); //6	1	2	2	boolean
            Master5V3En = _Core.ReadBool(); //7	1	3	3	boolean
            Master3V6En = _Core.ReadBool(); //8	1	4	4	boolean
            External3V6En = _Core.ReadBool(); //9	1	5	5	boolean
            Lo1AmpEn_Def = _Core.ReadBool(); //10	1	6	6	boolean
            Lo1Amp1En_Hw = _Core.ReadBool(); //11	1	7	7	boolean
            Lo1Amp2En_Hw = _Core.ReadBool(); //12	1	8	8	boolean
            SpecMonMixerEn = _Core.ReadBool(); //13	1	9	9	boolean
            FwdRevMixerEn = _Core.ReadBool(); //14	1	10	A	boolean
                                              //totalling 11 bytes
            return this;
        }
        /// <summary>
        /// Write must list the flags in exactly the order Read uses, or a round trip would swap
        /// flag values without any error.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteBool(Synth1CE); //4	1	0	0	boolean
            _Core.WriteBool(Synth2CE); //5	1	1	1	boolean
            _Core.WriteBool(Synth3CE); //6	1	2	2	boolean
            _Core.WriteBool(Master5V3En); //7	1	3	3	boolean
            _Core.WriteBool(Master3V6En); //8	1	4	4	boolean
            _Core.WriteBool(External3V6En); //9	1	5	5	boolean
            _Core.WriteBool(Lo1AmpEn_Def); //10	1	6	6	boolean
            _Core.WriteBool(Lo1Amp1En_Hw); //11	1	7	7	boolean
            _Core.WriteBool(Lo1Amp2En_Hw); //12	1	8	8	boolean
            _Core.WriteBool(SpecMonMixerEn); //13	1	9	9	boolean
            _Core.WriteBool(FwdRevMixerEn); //14	1	10	A	boolean
                                            //totalling 11 bytes
        }
    }
}
