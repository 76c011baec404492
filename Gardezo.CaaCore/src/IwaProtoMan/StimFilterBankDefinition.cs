/*
 * Defines one stimulus filter-bank entry: a kHz frequency range with input and output switch
 * positions, synth power, output channel, amplifier choice, an attenuator byte and an enable flag.
 * Read and Write visit these in the same 15-byte order.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class StimFilterBankDefinition
    {
        /// <summary>
        /// Both range bounds are unsigned 32-bit kHz values; nothing here checks that RangeMin_kHz
        /// is not above RangeMax_kHz.
        /// </summary>
        public uint RangeMin_kHz;
        public uint RangeMax_kHz;
        /// <summary>
        /// Unlike the LO1 entry, both stimulus switches use the eight-way type, and there is no RF
        /// high/low flag.
        /// </summary>
        public FilterBankEightWaySwitch InputSwitchState;
        public FilterBankEightWaySwitch OutputSwitchState;
        public SynthPower Power;
        public SynthOutputChannel OutputChannel;
        public StimSynthAmplifier StimSynthAmp;
        public byte AttenuatorValue;
        public bool Enabled;

        internal StimFilterBankDefinition Read(Core _Core)
        {
            RangeMin_kHz = _Core.ReadUInt32(); //4	4	0	0	
            RangeMax_kHz = _Core.ReadUInt32(); //5	4	4	4	
            InputSwitchState = (FilterBankEightWaySwitch)_Core.ReadByte(); //6	1	8	8	_Core._FilterBankEightWaySwitch_t
            OutputSwitchState = (FilterBankEightWaySwitch)_Core.ReadByte(); //7	1	9	9	_Core._FilterBankEightWaySwitch_t
            // The enum bytes at offsets 10 to 12 are cast without range checks, so undefined
            // values survive as numbers.
            Power = (SynthPower)_Core.ReadByte(); //8	1	10	A	_Core._SynthPower_t
            OutputChannel = (SynthOutputChannel)_Core.ReadByte(); //9	1	11	B	_Core._SynthOutputChannel_t
            StimSynthAmp = (StimSynthAmplifier)_Core.ReadByte(); //10	1	12	C	_Core._StimSynthAmplifier_t
            // The attenuator is a raw byte, 0 to 255, with no unit applied here.
            AttenuatorValue = _Core.ReadByte(); //11	1	13	D	
            Enabled = _Core.ReadBool(); //12	1	14	E	boolean
                                        //totalling 15 bytes
            
            return this;
        }
        /// <summary>
        /// Write takes the fields in the same order as Read, ending with the enable flag at offset
        /// 14.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(RangeMin_kHz); //4	4	0	0	
            _Core.WriteUInt32(RangeMax_kHz); //5	4	4	4	
            _Core.WriteByte((byte)InputSwitchState); //6	1	8	8	_Core._FilterBankEightWaySwitch_t
            _Core.WriteByte((byte)OutputSwitchState); //7	1	9	9	_Core._FilterBankEightWaySwitch_t
            _Core.WriteByte((byte)Power); //8	1	10	A	_Core._SynthPower_t
            _Core.WriteByte((byte)OutputChannel); //9	1	11	B	_Core._SynthOutputChannel_t
            _Core.WriteByte((byte)StimSynthAmp); //10	1	12	C	_Core._StimSynthAmplifier_t
            _Core.WriteByte(AttenuatorValue); //11	1	13	D	
            _Core.WriteBool(Enabled); //12	1	14	E	boolean
                                      //totalling 15 bytes
        }
    }
}
