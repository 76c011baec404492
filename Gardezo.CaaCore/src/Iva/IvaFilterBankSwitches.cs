/*
 * Holds the two externally controllable preselector filter-bank switch positions and converts them
 * to and from the protocol FilterBankSwitches type. IvaFilterBankDefinition uses it for a band's
 * switch configuration, and IvaDiagnosticsInfo uses it for the reported switch state.
 */
using Gardezo.CaaCore.IvaProtoMan;

namespace Gardezo.CaaCore.Iva
{
    public class IvaFilterBankSwitches
    {
        public bool FiltBankSwitchA;
        public bool FiltBankSwitchB;

        // Only used for testing
        public IvaFilterBankSwitches(bool filtBankSwitchA, bool filtBankSwitchB)
        {
            this.FiltBankSwitchA = filtBankSwitchA;
            this.FiltBankSwitchB = filtBankSwitchB;
        }

        internal IvaFilterBankSwitches(FilterBankSwitches state)
        {
            this.FiltBankSwitchA = state.FiltBankSwitchA;
            this.FiltBankSwitchB = state.FiltBankSwitchB;
        }

        internal FilterBankSwitches ToIvaProtoman()
        {
            // Each call returns a new protocol object that does not depend on this instance.
            FilterBankSwitches switches = new FilterBankSwitches();

            switches.FiltBankSwitchA = this.FiltBankSwitchA;
            switches.FiltBankSwitchB = this.FiltBankSwitchB;

            return switches;
        }
    }
}
