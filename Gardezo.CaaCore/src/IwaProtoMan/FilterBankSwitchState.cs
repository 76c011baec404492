/*
 * Captures the current positions of the filter-bank switches and amplifier selections as seven
 * single bytes. Each enum is cast to and from one byte. The record is the last 7 bytes of
 * DiagnosticsInfo.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class FilterBankSwitchState
    {
        public FilterBankEightWaySwitch StimulusInputSwitch;
        public FilterBankEightWaySwitch StimulusOutputSwitch;
        public FilterBankSixWaySwitch Lo1InputSwitch;
        public FilterBankEightWaySwitch Lo1OutputSwitch;
        public bool Lo1RfHighLowSwitch;
        public StimSynthAmplifier StimSynthAmp;
        public Lo1SynthAmplifier Lo1SynthAmp;

        internal FilterBankSwitchState Read(Core _Core)
        {
            // Casting a byte to an enum does not check that the value names a defined member, so
            // an unknown switch position is kept as its raw number and Write sends it back
            // unchanged.
            StimulusInputSwitch = (FilterBankEightWaySwitch)_Core.ReadByte(); //4	1	0	0	_Core._FilterBankEightWaySwitch_t
            StimulusOutputSwitch = (FilterBankEightWaySwitch)_Core.ReadByte(); //5	1	1	1	_Core._FilterBankEightWaySwitch_t
            // Lo1InputSwitch uses the six-way switch type while the other three switches use the
            // eight-way type, so the types cannot be swapped when fields are reordered.
            Lo1InputSwitch = (FilterBankSixWaySwitch)_Core.ReadByte(); //6	1	2	2	_Core._FilterBankSixWaySwitch_t
            Lo1OutputSwitch = (FilterBankEightWaySwitch)_Core.ReadByte(); //7	1	3	3	_Core._FilterBankEightWaySwitch_t
            Lo1RfHighLowSwitch = _Core.ReadBool(); //8	1	4	4	boolean
            StimSynthAmp = (StimSynthAmplifier)_Core.ReadByte(); //9	1	5	5	_Core._StimSynthAmplifier_t
            Lo1SynthAmp = (Lo1SynthAmplifier)_Core.ReadByte(); //10	1	6	6	_Core._Lo1SynthAmplifier_t
                                                               //totalling 7 bytes

            return this;
        }
        /// <summary>
        /// Write mirrors Read byte for byte; the one boolean, Lo1RfHighLowSwitch, sits at offset 4
        /// between the switch bytes and the amplifier bytes.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteByte((byte)StimulusInputSwitch); //4	1	0	0	_Core._FilterBankEightWaySwitch_t
            _Core.WriteByte((byte)StimulusOutputSwitch); //5	1	1	1	_Core._FilterBankEightWaySwitch_t
            _Core.WriteByte((byte)Lo1InputSwitch); //6	1	2	2	_Core._FilterBankSixWaySwitch_t
            _Core.WriteByte((byte)Lo1OutputSwitch); //7	1	3	3	_Core._FilterBankEightWaySwitch_t
            _Core.WriteBool(Lo1RfHighLowSwitch); //8	1	4	4	boolean
            _Core.WriteByte((byte)StimSynthAmp); //9	1	5	5	_Core._StimSynthAmplifier_t
            _Core.WriteByte((byte)Lo1SynthAmp); //10	1	6	6	_Core._Lo1SynthAmplifier_t
                                                //totalling 7 bytes
        }
    }
}
