using System.Collections.Generic;

namespace Gardezo.BPIM.FrontEnd
{
    #region Interfaces...

    /// <summary>
    /// Contract for the front-end port and switch routing of one instrument, identified by its
    /// serial number.
    /// </summary>
    public interface IFrontEnd
    {
        string SerialNumber { get; }

        bool OptionD { get; }

        bool OptionB { get; }

        bool OptionF { get; }

        int CustomOption { get; }

        FrontEndConfiguration Configuration { get; }

        FrontEndCalibration Calibration { get; }

        Mirotix.Platform.PIM.FrontPort TxPort { get; set; }

        Mirotix.Platform.PIM.FrontPort RxPort { get; set; }

        bool RFOn { get; set; }

        Mirotix.Platform.PIM.RxSwitch RxSwitch { get; set; }

        /// <summary>
        /// Maps each receive switch to the front port it currently routes to; it is read-only, so
        /// routing changes go through RxSwitch and the port setters.
        /// </summary>
        Dictionary<Mirotix.Platform.PIM.RxSwitch, Mirotix.Platform.PIM.FrontPort> RxSwitchState { get; }
    }

    #endregion

}
