using System.Collections.Generic;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore.FrontEnd
{
    /// <summary>
    /// The state of an instrument's front end: its options, configuration, calibration and the
    /// current port and Rx switch selection.
    /// </summary>
    public interface IFrontEnd
    {
        /// <summary>
        /// The serialnumber of the testset to which this FE is attached. 
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Whether the instrument is a hi-power instrument or not.
        /// </summary>
        public bool OptionD { get; }

        /// <summary>
        /// Whether the instrument supports internal loop test or not.
        /// </summary>
        public bool OptionB { get; }

        /// <summary>
        /// Whether the instrument has option 10 i.e. 3nd reverse receiver
        /// </summary>
        public bool OptionF { get; }

        /// <summary>
        /// Product option based customer specific code
        /// </summary>
        public int CustomOption { get; }
        
        /// <summary>
        /// Configurable fields of the FrontEnd.
        /// </summary>
        public FrontEndConfiguration Configuration { get; }

        /// <summary>
        /// Stores instrument frontend calibration data which will be stored in a different subfolder. 
        /// </summary>
        public FrontEndCalibration Calibration { get; set; } 

        /// <summary>
        /// Indicates which port (if any) will be used for transmitting.
        /// </summary>
        public FrontPort TxPort { get; set; }
        
        /// <summary>
        /// Indicates which port (if any) will be used for receiving.
        /// </summary>
        public FrontPort RxPort { get; set; }
        
        /// <summary>
        /// Indicates whether RF connections are connected (i.e. True) or PA Mute switches are engaged (i.e. False)
        /// </summary>
        public bool RfOn { get; set; }

        /// <summary>
        /// The current RxSwitch setting
        /// </summary>
        public RxSwitch RxSwitch { get; set; }

        /// <summary>
        /// The last setting for each RxSwitch.
        /// </summary>
        public Dictionary<RxSwitch, FrontPort> RxSwitchState { get; }
    }
}
