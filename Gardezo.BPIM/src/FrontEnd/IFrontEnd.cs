/*
 * Declares what a front end exposes. Identity, option flags, configuration and calibration are
 * read-only. The transmit and receive ports, the RF state and the receive switch can be set.
 */
using System.Collections.Generic;

namespace Gardezo.BPIM.FrontEnd
{
    #region Interfaces...

    public interface IFrontEnd
    {
        string SerialNumber { get; }

        bool OptionD { get; }

        bool OptionB { get; }

        bool OptionF { get; }

        int CustomOption { get; }

        FrontEndConfiguration Configuration { get; }

        FrontEndCalibration Calibration { get; }

        Gardezo.Platform.Pim.FrontPort TxPort { get; set; }

        Gardezo.Platform.Pim.FrontPort RxPort { get; set; }

        bool RFOn { get; set; }

        Gardezo.Platform.Pim.RxSwitch RxSwitch { get; set; }

        /// <summary>
        /// The map is keyed by receive switch, so it holds at most one port per switch. Only the
        /// reference is read-only: callers can still change its entries.
        /// </summary>
        Dictionary<Gardezo.Platform.Pim.RxSwitch, Gardezo.Platform.Pim.FrontPort> RxSwitchState { get; }
    }

    #endregion

}
