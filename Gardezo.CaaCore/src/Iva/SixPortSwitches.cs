/*
 * Holds three six-port switch states as settable fields and copies them to and from the
 * IvaProtoMan protocol form.
 */
namespace Gardezo.CaaCore.Iva
{
    public class SixPortSwitches
    {
        #region -- Data --
        public bool SPRSwitch1;
        public bool SPRSwitch2;
        public bool SPRSwitch3;
        #endregion

        #region -- Constructors --
        public SixPortSwitches(bool sprSwitch1, bool sprSwitch2, bool sprSwitch3)
        {
            SPRSwitch1 = sprSwitch1;
            SPRSwitch2 = sprSwitch2;
            SPRSwitch3 = sprSwitch3;
        }

        /// <summary>
        /// Copies the three flags from the protocol state.
        /// </summary>
        internal SixPortSwitches(IvaProtoMan.SixPortSwitches state)
        {
            SPRSwitch1 = state.SPRSwitch1;
            SPRSwitch2 = state.SPRSwitch2;
            SPRSwitch3 = state.SPRSwitch3;
        }

        /// <summary>
        /// Returns a new protocol object on each call, so changing it does not change these fields.
        /// </summary>
        internal IvaProtoMan.SixPortSwitches ToIvaProtoman()
        {
            return new IvaProtoMan.SixPortSwitches()
            {
                SPRSwitch1 = SPRSwitch1,
                SPRSwitch2 = SPRSwitch2,
                SPRSwitch3 = SPRSwitch3
            };
        }
        #endregion
    }
}
