using Gardezo.CaaCore.IwaProtoMan;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Defines the on/off state of RF switches onboard the iWA.
    /// </summary>
    public class IwaSwitchState
    {
        /// <summary>First switch in signal path</summary>
        public bool Switch1A;
        /// <summary>Second switch in signal path</summary>
        public bool Switch1B;
        /// <summary>Third switch in signal path</summary>
        public bool Switch2A;
        /// <summary>Fourth switch in signal path</summary>
        public bool Switch2B;
        /// <summary>Fifth switch in signal path</summary>
        public bool Switch3_Def;
        /// <summary>Sixth switch in signal path</summary>
        public bool Switch3_Hw;
        /// <summary>Seventh switch in signal path</summary>
        public bool Switch4;
        /// <summary>Eighth switch in signal path</summary>
        public bool Switch5;

        /// <summary>
        /// Sets switch values.
        /// </summary>
        /// <param name="switch1A">Boolean value indicating the switch setting</param>
        /// <param name="switch1B">Boolean value indicating the switch setting</param>
        /// <param name="switch2A">Boolean value indicating the switch setting</param>
        /// <param name="switch2B">Boolean value indicating the switch setting</param>
        /// <param name="switch3">Boolean value indicating the switch setting</param>
        /// <param name="switch4">Boolean value indicating the switch setting</param>
        /// <param name="switch5">Boolean value indicating the switch setting</param>
        public IwaSwitchState(bool switch1A, bool switch1B, bool switch2A, bool switch2B, bool switch3, bool switch4, bool switch5)
        {
            Switch1A = switch1A;
            Switch1B = switch1B;
            Switch2A = switch2A;
            Switch2B = switch2B;
            // The single switch3 argument sets only the default switch-3 flag. Switch3_Hw keeps
            // its default of false.
            Switch3_Def = switch3;
            Switch4 = switch4;
            Switch5 = switch5;   
        }

        /// <summary>
        /// Create IwaSwitchState from SwitchState object.
        /// </summary>
        /// <param name="state">SwitchState structure</param>
        internal IwaSwitchState(SwitchState state)
        {
            Switch1A = state.Switch1A;
            Switch1B = state.Switch1B;
            Switch2A = state.Switch2A;
            Switch2B = state.Switch2B;
            Switch3_Def = state.Switch3_Def;
            Switch3_Hw = state.Switch3_Hw;
            Switch4 = state.Switch4;
            Switch5 = state.Switch5;
        }

        /// <summary>
        /// Create a new SwitchState structure from IwaSwitchState.
        /// </summary>
        /// <returns>SwitchState structure</returns>
        internal SwitchState ToIwaProtoman()
        {
            // This maps the fields one to one with the constructor above, so a round trip keeps
            // every switch.
            var state = new SwitchState();
            state.Switch1A = Switch1A;
            state.Switch1B = Switch1B;
            state.Switch2A = Switch2A;
            state.Switch2B = Switch2B;
            state.Switch3_Def = Switch3_Def;
            state.Switch3_Hw = Switch3_Hw;
            state.Switch4 = Switch4;
            state.Switch5 = Switch5;
            return state;
        }
    }
}
