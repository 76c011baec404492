namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// Defines an iVA switch state
    /// </summary>
    public class IvaSwitchState
    {
        /// <summary>
        /// Rx1A Switch
        /// </summary>
        public bool RxSwitch1A;
        /// <summary>
        /// Rx1B Switch
        /// </summary>
        public bool RxSwitch1B;
        /// <summary>
        /// Rx2A Switch
        /// </summary>
        public bool RxSwitch2A;
        /// <summary>
        /// Rx2B Switch
        /// </summary>
        public bool RxSwitch2B;
        /// <summary>
        /// Rx3 Switch
        /// </summary>
        public bool RxSwitch3;

        /// <summary>
        /// Constructs an iVA switch state
        /// </summary>
        /// <param name="rxSwitch1A">Rx1A Switch</param>
        /// <param name="rxSwitch1B">Rx1B Switch</param>
        /// <param name="rxSwitch2A">Rx2A Switch</param>
        /// <param name="rxSwitch2B">Rx2B Switch</param>
        /// <param name="rxSwitch3">Rx3 Switch</param>
        public IvaSwitchState(bool rxSwitch1A, bool rxSwitch1B, bool rxSwitch2A, bool rxSwitch2B, bool rxSwitch3)
        {
            RxSwitch1A = rxSwitch1A;
            RxSwitch1B = rxSwitch1B;
            RxSwitch2A = rxSwitch2A;
            RxSwitch2B = rxSwitch2B;
            RxSwitch3 = rxSwitch3;
        }

        /// <summary>
        /// Copies the protocol switch state field by field; this must stay in step with
        /// ToIvaProtoman.
        /// </summary>
        internal IvaSwitchState(IvaProtoMan.SwitchState state)
        {
            RxSwitch1A = state.RxSwitch1A;
            RxSwitch1B = state.RxSwitch1B;
            RxSwitch2A = state.RxSwitch2A;
            RxSwitch2B = state.RxSwitch2B;
            RxSwitch3 = state.RxSwitch3;
        }

        internal IvaProtoMan.SwitchState ToIvaProtoman()
        {
            return new IvaProtoMan.SwitchState
            {
                RxSwitch1A = RxSwitch1A,
                RxSwitch1B = RxSwitch1B,
                RxSwitch2A = RxSwitch2A,
                RxSwitch2B = RxSwitch2B,
                RxSwitch3 = RxSwitch3
            };
        }
    }
}
