/*
 * Defines one LO1 filter-bank entry: a frequency range in kHz with the switch, synth power, output
 * channel and amplifier settings for that range, plus an enable flag. Read and Write visit the
 * fields in one fixed 15-byte order. The layout matches StimFilterBankDefinition only in size, not
 * in field placement.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class Lo1FilterBankDefinition
    {
        public uint RangeMin_kHz;
        public uint RangeMax_kHz;
        public FilterBankSixWaySwitch InputSwitchState;
        public FilterBankEightWaySwitch OutputSwitchState;
        public bool RfHighLowSwitchState;
        public SynthPower Power;
        public SynthOutputChannel OutputChannel;
        public Lo1SynthAmplifier Lo1SynthAmp;
        public bool Enabled;

        internal Lo1FilterBankDefinition Read(Core _Core)
        {
            // The range bounds are unsigned 32-bit kHz values, up to about 4.29 THz; nothing here
            // checks that RangeMin_kHz is not above RangeMax_kHz.
            RangeMin_kHz = _Core.ReadUInt32(); //4	4	0	0	
            RangeMax_kHz = _Core.ReadUInt32(); //5	4	4	4	
            InputSwitchState = (FilterBankSixWaySwitch)_Core.ReadByte(); //6	1	8	8	_Core._FilterBankSixWaySwitch_t
            OutputSwitchState = (FilterBankEightWaySwitch)_Core.ReadByte(); //7	1	9	9	_Core._FilterBankEightWaySwitch_t
            // At offset 10 this record holds the RF high/low boolean, while
            // StimFilterBankDefinition holds its Power byte at that offset, so bytes from one type
            // cannot be read as the other.
            RfHighLowSwitchState = _Core.ReadBool(); //8	1	10	A	boolean
            // Enum bytes are cast without checking, so undefined power, channel or amplifier
            // values are kept as raw numbers.
            Power = (SynthPower)_Core.ReadByte(); //9	1	11	B	_Core._SynthPower_t
            OutputChannel = (SynthOutputChannel)_Core.ReadByte(); //10	1	12	C	_Core._SynthOutputChannel_t
            Lo1SynthAmp = (Lo1SynthAmplifier)_Core.ReadByte(); //11	1	13	D	_Core._Lo1SynthAmplifier_t
            Enabled = _Core.ReadBool(); //12	1	14	E	boolean
            //totalling 15 bytes

            return this;
        }
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(RangeMin_kHz); //4	4	0	0	
            _Core.WriteUInt32(RangeMax_kHz); //5	4	4	4	
            _Core.WriteByte((byte)InputSwitchState); //6	1	8	8	_Core._FilterBankSixWaySwitch_t
            _Core.WriteByte((byte)OutputSwitchState); //7	1	9	9	_Core._FilterBankEightWaySwitch_t
            _Core.WriteBool(RfHighLowSwitchState); //8	1	10	A	boolean
            _Core.WriteByte((byte)Power); //9	1	11	B	_Core._SynthPower_t
            _Core.WriteByte((byte)OutputChannel); //10	1	12	C	_Core._SynthOutputChannel_t
            _Core.WriteByte((byte)Lo1SynthAmp); //11	1	13	D	_Core._Lo1SynthAmplifier_t
            _Core.WriteBool(Enabled); //12	1	14	E	boolean
                                      //totalling 15 bytes
        }
    }
}
