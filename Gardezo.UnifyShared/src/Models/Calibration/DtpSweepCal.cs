using System;
using System.Collections.Generic;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Represents the calibration for a specific DTP band, port pair combination
    /// </summary>
    public class DtpSweepCal : Cal
    {
        #region Members

        private CalStatus? m_calStatus;

        #endregion

        #region Constructors

        /// <summary>
        /// The base port list is empty, so CalibrationModel never files this cal under a
        /// CalCollection. Port holds its port instead.
        /// </summary>
        public DtpSweepCal(DtpCal dtpCal, PortModel port, RTFPimometerProps props) : base(CalibrationType.DTPSweep, new List<PortModel>())
        {
            DTPCal = dtpCal;
            Port = port;
            // Props is the identity used by CalibrationModel to share sweep cals between traces
            // with equal props.
            Props = props;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Nothing is subscribed here. The parent DtpCal owns the RTF subscription.
        /// </summary>
        public override void Dispose()
        {
            // Nothing to dispose
        }

        #endregion

        #region Properties

        /// <summary>
        /// The DTP cal that contains this DTP sweep cal
        /// </summary>
        public DtpCal DTPCal { get; private set; }


        /// <summary>
        /// Port for the DTP sweep cal
        /// </summary>
        public PortModel Port { get; private set; }

        /// <summary>
        /// Props describing the band, port pair combination for the DTP sweep cal
        /// </summary>
        public RTFPimometerProps Props { get; private set; }

        /// <summary>
        /// DTP sweep Cals have no date
        /// </summary>
        public override DateTime? Date => null;

        /// <summary>
        /// DTP sweep Cals have no due date
        /// </summary>
        public override DateTime? DueDate => null;

        /// <summary>
        /// Status of this individual sweep Cal
        /// </summary>
        public override CalStatus? Status => m_calStatus;

        /// <summary>
        /// Localization key identifying status of this cal
        /// </summary>
        public override string CalStatusString => "DTPMode_ZERO";

        /// <summary>
        /// The calibration keys for the DTP sweep cal retrieved from the RTF
        /// </summary>
        public List<int> CalibrationKeys { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Set the status of this calibration and notify consumers
        /// </summary>
        public void SetStatus(CalStatus? calStatus)
        {
            // Unchanged values raise nothing, so repeated updates do not spam
            // OnCalPropertyChanged.
            if (m_calStatus != calStatus)
            {
                m_calStatus = calStatus;
                RaisePropertyChanged("Status");
            }
        }

        #endregion
    }
}
