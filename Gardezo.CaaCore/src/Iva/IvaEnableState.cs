/*
 * Mirrors the instrument's hardware enable flags (synthesizer chip enables, supply rails, relay,
 * amplifiers and down-converter) as plain public bools. The internal constructor copies each flag
 * from a protocol EnableState, and ToIvaProtoman builds a protocol object from the same ten
 * fields, so the two directions round-trip field for field.
 */
using Gardezo.CaaCore.IvaProtoMan;
using Gardezo.CaaCore.Enums;

namespace Gardezo.CaaCore.Iva
{
    public class IvaEnableState
    {
        public bool Synth1CE;
        public bool Synth2CE;
        public bool Master5V3En;
        public bool Master3V6En;
        public bool External3V6En;
        public bool RelayEn;
        public bool DownConvEN;
        public bool RxLNA_EN;
        public bool SixPortLNA_EN;
        public bool DriverAmp_EN;

        // Only used for testing
        public IvaEnableState(
            bool synth1CE,
            bool synth2CE,
            bool master5V3En,
            bool master3V6En,
            bool external3V6En,
            bool relayEn,
            bool downConvEN,
            bool rxLNA_EN,
            bool sixPortLNA_EN,
            bool driverAmp_EN
        )
        {
            this.Synth1CE = synth1CE;
            this.Synth2CE = synth2CE;
            this.Master5V3En = master5V3En;
            this.Master3V6En = master3V6En;
            this.External3V6En = external3V6En;
            this.RelayEn = relayEn;
            this.DownConvEN = downConvEN;
            this.RxLNA_EN = rxLNA_EN;
            this.SixPortLNA_EN = sixPortLNA_EN;
            this.DriverAmp_EN = driverAmp_EN;
        }

        /// <summary>
        /// Reads the protocol message one field at a time. A flag added to EnableState must also be
        /// added here, in the test constructor and in ToIvaProtoman, or it is dropped in one
        /// direction.
        /// </summary>
        internal IvaEnableState(EnableState state)
        {
            this.Synth1CE = state.Synth1CE;
            this.Synth2CE = state.Synth2CE;
            this.Master5V3En = state.Master5V3En;
            this.Master3V6En = state.Master3V6En;
            this.External3V6En = state.External3V6En;
            this.RelayEn = state.RelayEn;
            this.DownConvEN = state.DownConvEN;
            this.RxLNA_EN = state.RxLNA_EN;
            this.SixPortLNA_EN = state.SixPortLNA_EN;
            this.DriverAmp_EN = state.DriverAmp_EN;
        }

        internal EnableState ToIvaProtoman()
        {
            // A new protocol object is built on each call, so later edits to this instance do not
            // change a message that was already returned.
            EnableState state = new EnableState();

            state.Synth1CE = this.Synth1CE;
            state.Synth2CE = this.Synth2CE;
            state.Master5V3En = this.Master5V3En;
            state.Master3V6En = this.Master3V6En;
            state.External3V6En = this.External3V6En;
            state.RelayEn = this.RelayEn;
            state.DownConvEN = this.DownConvEN;
            state.RxLNA_EN = this.RxLNA_EN;
            state.SixPortLNA_EN = this.SixPortLNA_EN;
            state.DriverAmp_EN = this.DriverAmp_EN;

            return state;
        }
    }
}
