/*
 * Base for instrument front ends: it holds the port, switch and option state that callers read and
 * set, and leaves the hardware-facing port and power properties to subclasses. It also gives
 * subclasses a logger wrapper and band lookups that fill in defaults in the shared Configuration.
 */
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore.FrontEnd
{
    public abstract class AbstractFrontEnd : IFrontEnd
    {
        #region Private Members
        protected ILogger m_logger;
        #endregion

        #region Properties
        public string SerialNumber { get; set; }

        public bool OptionD { get; protected set; }

        public bool OptionB { get; protected set; }

        public bool OptionF { get; protected set; }

        public int CustomOption { get; protected set; }

        public FrontEndConfiguration Configuration { get; set; }

        public FrontEndCalibration Calibration { get; set; }

        public RxSwitch RxSwitch { get; set; }

        public Dictionary<RxSwitch, FrontPort> RxSwitchState { get; protected set; }

        public abstract FrontPort TxPort { get; set; }

        public abstract FrontPort RxPort { get; set; }

        public abstract bool RtfPowerOn { get; set; }

        public abstract bool RfOn { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Does nothing when no logger was supplied, so subclasses can log without checking first.
        /// </summary>
        protected void Log(string format, params object[] args)
        {
            if (m_logger != null)
            {
                m_logger.Log(format, args);
            }
        }

        /// <summary>
        /// Returns the named band from Configuration, or creates a default one (Port1 on the
        /// rear-port switch) and stores it, so later calls with the same name get that same object;
        /// Configuration must be set before this is called.
        /// </summary>
        protected FrontEndConfiguration.RxBand GetRxBand(string name)
        {
            FrontEndConfiguration.RxBand band;
            if (!Configuration.RxBands.TryGetValue(name, out band))
            {
                band = new FrontEndConfiguration.RxBand();
                band.Ports.Add(FrontPort.Port1);
                band.Switch = RxSwitch.RearPort;
                Configuration.RxBands.Add(name, band);
            }
            return band;
        }

        /// <summary>
        /// Same lookup-or-create as GetRxBand, but the default TX band lists only Port1 and sets no
        /// switch.
        /// </summary>
        protected FrontEndConfiguration.TxBand GetTxBand(string name)
        {
            FrontEndConfiguration.TxBand band;
            if (!Configuration.TxBands.TryGetValue(name, out band))
            {
                band = new FrontEndConfiguration.TxBand();
                band.Ports.Add(FrontPort.Port1);
                Configuration.TxBands.Add(name, band);
            }
            return band;
        }
        #endregion
    }
}
