/*
 * Holds the on/off flags for synthesizers, supply rails, LO1 amplifiers and mixers. It converts
 * them field by field to and from the protocol-layer EnableState, so a state read through the
 * internal constructor and written back with ToIwaProtoman keeps every flag.
 */
using Gardezo.CaaCore.IwaProtoMan;

namespace Gardezo.CaaCore.Iwa
{
    public class IwaEnableState
    {
        /// <summary>
        /// This constructor takes a single LO1 amplifier flag and stores it in Lo1AmpEn_Def.
        /// Lo1Amp1En_Hw and Lo1Amp2En_Hw are not set here and keep their default of false, so
        /// ToIwaProtoman sends them as false unless they are assigned afterwards.
        /// </summary>
        public IwaEnableState(bool synth1CE, bool synth2CE, bool synth3CE, bool master5V3En, bool master3V6En, bool external3V6En, bool lo1AmpEn, bool specMonMixerEn, bool fwdRevMixerEn)
        {
            this.Synth1CE = synth1CE;
            this.Synth2CE = synth2CE;
            this.Synth3CE = synth3CE;
            this.Master5V3En = master5V3En;
            this.Master3V6En = master3V6En;
            this.External3V6En = external3V6En;
            this.Lo1AmpEn_Def = lo1AmpEn;
            this.SpecMonMixerEn = specMonMixerEn;
            this.FwdRevMixerEn = fwdRevMixerEn;
        }

        internal IwaEnableState(EnableState state)
        {

            this.Synth1CE = state.Synth1CE;
            this.Synth2CE = state.Synth2CE;
            this.Synth3CE = state.Synth3CE;
            this.Master5V3En = state.Master5V3En;
            this.Master3V6En = state.Master3V6En;
            this.External3V6En = state.External3V6En;
            this.Lo1AmpEn_Def = state.Lo1AmpEn_Def;
            this.Lo1Amp1En_Hw = state.Lo1Amp1En_Hw;
            this.Lo1Amp2En_Hw = state.Lo1Amp2En_Hw;
            this.SpecMonMixerEn = state.SpecMonMixerEn;
            this.FwdRevMixerEn = state.FwdRevMixerEn;
        }

        /// <summary>
        /// Builds a new protocol object on each call, so later changes to this instance do not
        /// reach a state that was already returned.
        /// </summary>
        internal EnableState ToIwaProtoman()
        {
            EnableState state = new EnableState();
            state.Synth1CE = this.Synth1CE;
            state.Synth2CE = this.Synth2CE;
            state.Synth3CE = this.Synth3CE;
            state.Master5V3En = this.Master5V3En;
            state.Master3V6En = this.Master3V6En;
            state.External3V6En = this.External3V6En;
            state.Lo1AmpEn_Def = this.Lo1AmpEn_Def;
            state.Lo1Amp1En_Hw = this.Lo1Amp1En_Hw;
            state.Lo1Amp2En_Hw = this.Lo1Amp2En_Hw;
            state.SpecMonMixerEn = this.SpecMonMixerEn;
            state.FwdRevMixerEn = this.FwdRevMixerEn;


            return state;
        }

        public bool Synth1CE;
        public bool Synth2CE;
        public bool Synth3CE;
        public bool Master5V3En;
        public bool Master3V6En;
        public bool External3V6En;
        /// <summary>
        /// Both constructors set this flag, unlike the two _Hw flags below.
        /// </summary>
        public bool Lo1AmpEn_Def;
        public bool Lo1Amp1En_Hw;
        public bool Lo1Amp2En_Hw;
        public bool SpecMonMixerEn;
        public bool FwdRevMixerEn;
    }
}
