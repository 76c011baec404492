/*
 * Records the position of each filter-bank switch and the selected amplifier for the stimulus and
 * LO1 paths, and converts both ways with the protocol-layer FilterBankSwitchState. Switch
 * positions go through the FromIwaProtoman and ToIwaProtoman mappings. The two amplifier
 * selections are plain casts between enum types, so they carry over by numeric value.
 */
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IwaProtoMan;


namespace Gardezo.CaaCore.Iwa
{
    public class IwaFilterBankSwitchState
    {

        public FilterBankEightWaySwitch StimulusInputSwitch;
        public FilterBankEightWaySwitch StimulusOutputSwitch;
        public FilterBankSixWaySwitch Lo1InputSwitch;
        public FilterBankEightWaySwitch Lo1OutputSwitch;
        /// <summary>
        /// This is a single flag rather than a switch enum, and it is copied unchanged in both
        /// directions.
        /// </summary>
        public bool Lo1RfHighLowSwitch;
        public Enums.Lo1SynthAmplifier Lo1SynthAmp;
        public Enums.StimSynthAmplifier StimSynthAmp;
        public IwaFilterBankSwitchState(
            FilterBankEightWaySwitch stimulusInputSwitch,
            FilterBankEightWaySwitch stimulusOutputSwitch,
            Enums.StimSynthAmplifier stimSynthAmp,
            FilterBankSixWaySwitch lo1InputSwitch,
            FilterBankEightWaySwitch lo1OutputSwitch,
            bool lo1RfHighLowSwitch,
            Enums.Lo1SynthAmplifier lo1SynthAmp)
        {
            this.StimulusInputSwitch = stimulusInputSwitch;
            this.StimulusOutputSwitch = stimulusOutputSwitch;
            this.StimSynthAmp = stimSynthAmp;
            this.Lo1InputSwitch = lo1InputSwitch;
            this.Lo1OutputSwitch = lo1OutputSwitch;
            this.Lo1RfHighLowSwitch = lo1RfHighLowSwitch;
            this.Lo1SynthAmp = lo1SynthAmp;
        }
        internal IwaFilterBankSwitchState(FilterBankSwitchState state)
        {
            this.StimulusInputSwitch = state.StimulusInputSwitch.FromIwaProtoman();
            this.StimulusOutputSwitch = state.StimulusOutputSwitch.FromIwaProtoman();
            // This is a numeric cast: whatever value the protocol field holds becomes the
            // same-numbered StimSynthAmplifier value, with no check that a member with that number
            // exists.
            this.StimSynthAmp = (Enums.StimSynthAmplifier)state.StimSynthAmp;
            this.Lo1InputSwitch = state.Lo1InputSwitch.FromIwaProtoman();
            this.Lo1OutputSwitch = state.Lo1OutputSwitch.FromIwaProtoman();
            this.Lo1RfHighLowSwitch = state.Lo1RfHighLowSwitch;
            this.Lo1SynthAmp = (Enums.Lo1SynthAmplifier) state.Lo1SynthAmp;
        }

        /// <summary>
        /// Returns a new protocol object built from the current fields. Its amplifier casts reverse
        /// those in the internal constructor, so a state that is read and written back keeps the
        /// same numbers.
        /// </summary>
        internal FilterBankSwitchState ToIwaProtoman()
        {
            return new FilterBankSwitchState()
            {
                StimulusInputSwitch = this.StimulusInputSwitch.ToIwaProtoman(),
                    StimulusOutputSwitch = this.StimulusOutputSwitch.ToIwaProtoman(),
                    StimSynthAmp = (IwaProtoMan.StimSynthAmplifier)this.StimSynthAmp,
                    Lo1InputSwitch = this.Lo1InputSwitch.ToIwaProtoman(),
                    Lo1OutputSwitch = this.Lo1OutputSwitch.ToIwaProtoman(),
                    Lo1RfHighLowSwitch = this.Lo1RfHighLowSwitch,
                    Lo1SynthAmp = (IwaProtoMan.Lo1SynthAmplifier)this.Lo1SynthAmp
            };
        }
    }
}
