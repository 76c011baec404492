using Gardezo.CaaCore.Calibration;

namespace Gardezo.CaaCore.Iwa.Calibration
{
    /// <summary>
    /// Class holding iWA calibration data.
    /// </summary>
    public partial class IwaFactoryCalibration : CaaFactoryCalibration
    {

        /// File version where factory cal data files were updated with:
        /// Regen before cal values (and a few other mods)
        internal const int VERSION_7 = 7;

        /// File version where factory cal data files were updated with:
        /// Receiver bandwidth values
        internal const int VERSION_8 = 8;

        /// File version where factory cal data files were updated with:
        /// Reference plane
        internal const int VERSION_9 = 9;

        /// <summary>
        /// Create an empty IwaCalibration object.
        /// </summary>
        public IwaFactoryCalibration()
        {
            // Every section starts out non-null, so code reading sections of an empty calibration
            // object can dereference them.
            ReversePowerData = new IwaReversePowerData();
            ForwardPowerData = new IwaForwardPowerData();
            PhaseData = new IwaPhaseData();
            ReferencePlaneData = new CaaReferencePlaneData();
        }

        /// <summary>
        /// Unique ID of factory calibration files. Used for validation on desrialization.
        /// </summary>
        protected override uint FileId => 538980368u;

        /// <summary>
        /// Minimum supported serialized factory cal file version.
        /// </summary>
        protected override int MinimumSupportedVersion => VERSION_7;

        /// <summary>
        /// Latest serialized factory cal file version.
        /// </summary>
        protected override int LatestVersion => VERSION_9;

        /// <summary>
        /// True if the cal object is valid for use (necessary sections are populated).
        /// </summary>
        public override bool IsValid
        {
            get
            {
                // Reference Plane is optional
                return ReversePowerData.IsValid;
            }
        }

        /// <summary>
        /// Container for reverse power calibration data.
        /// </summary>
        public IwaReversePowerData ReversePowerData { get; set; }


        /// <summary>
        /// Container for forward power calibration data.
        /// </summary>
        public IwaForwardPowerData ForwardPowerData { get; set; }

        /// <summary>
        /// Container for phase calibration data.
        /// </summary>
        public IwaPhaseData PhaseData { get; set; }

        /// <summary>
        /// Container for reference plane data.
        /// </summary>
        public CaaReferencePlaneData ReferencePlaneData { get; set; }

    }
}
