/*
 * Holds the on or off state of five relays, Sw1 to Sw5, which the constructor sets together and
 * the properties can change one at a time.
 */
using Gardezo.Platform;

namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class TxSwitchModuleRelays
    {
        public bool Sw1 { get; set; }
        public bool Sw2 { get; set; }
        public bool Sw3 { get; set; }
        public bool Sw4 { get; set; }
        public bool Sw5 { get; set; }

        public TxSwitchModuleRelays(bool sw1, bool sw2, bool sw3, bool sw4, bool sw5)
        {
            Sw1 = sw1;
            Sw2 = sw2;
            Sw3 = sw3;
            Sw4 = sw4;
            Sw5 = sw5;
        }
    }
}
