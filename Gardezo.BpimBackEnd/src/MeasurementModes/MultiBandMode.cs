using Gardezo.BpimCommon;

namespace Gardezo.BpimBackEnd.MeasurementModes
{

    /// <summary>
    /// Counterpart of Mode for an instrument group. It has no ValidateConfiguration, no DTP
    /// calibration and no thread marshalling.
    /// </summary>
    public abstract class MultiBandMode
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the mode unique identifier.
        /// </summary>
        /// <value>
        /// The mode unique identifier.
        /// </value>
        public ModeId ModeID { get; private set; }

        /// <summary>
        /// Gets or sets the configuration status.
        /// </summary>
        /// <value>
        /// The configuration status.
        /// </value>
        public ModeConfigurationResult ConfigurationStatus { get; protected set; }

        /// <summary>
        /// Gets or sets the sweep progress.
        /// </summary>
        /// <value>
        /// The sweep progress.
        /// </value>
        public double SweepProgress { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="MultiBandMode"/> is paused.
        /// </summary>
        /// <value>
        ///   <c>true</c> if paused; otherwise, <c>false</c>.
        /// </value>
        public bool Paused { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="MultiBandMode"/> is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if active; otherwise, <c>false</c>.
        /// </value>
        public bool Active { get; protected set; }

        #endregion

        #region Abstract Methods
        /// <summary>
        /// Activates this instance.
        /// </summary>
        public abstract Task Activate();

        /// <summary>
        /// Deactivate the mode and stop measurements
        /// </summary>
        public abstract Task Deactivate();

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public abstract Task Reset();

        /// <summary>
        /// Resets the peaks.
        /// </summary>
        public abstract Task ResetPeaks();

        /// <summary>
        /// Triggers this instance.
        /// </summary>
        public abstract Task Trigger();

        /// <summary>
        /// Stops the measurement.
        /// </summary>
        public abstract Task StopMeasurement();

        /// <summary>
        /// Exports the plot data.
        /// </summary>
        /// <param name="pimUnits">The pim units.</param>
        public abstract Task ExportPlotData(string pimUnits);

        /// <summary>
        /// Pauses the measurements.
        /// </summary>
        public abstract Task PauseMeasurements();

        /// <summary>
        /// Resumes the measurements.
        /// </summary>
        public abstract Task ResumeMeasurements();
        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiBandMode"/> class.
        /// </summary>
        /// <param name="modeID">The mode identifier.</param>
        public MultiBandMode(ModeId modeID, InstrumentGroup instrumentGroup)
        {
            ModeID = modeID;
            // The data is created here, but no member of this class reads or updates it
            // afterwards.
            m_instrumentGroup = instrumentGroup; 
            m_data = new MeasurementData(true);
            ConfigurationStatus = new ModeConfigurationResult();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Configures the specified m.
        /// </summary>
        /// <param name="m">The mode configuration.</param>
        public async Task<ModeConfigurationResult> Configure(ModeConfiguration m)
        {
            // The request is ignored, and this returns a new default result without calling the
            // abstract Configure().
            ModeConfigurationResult configResult = new ModeConfigurationResult();

            return configResult;
        }

        #endregion

        #region Protected Methods/Functions

        /// <summary>
        /// Group-level configuration hook. The public Configure(ModeConfiguration) does not call
        /// it.
        /// </summary>
        protected abstract Task<ModeConfigurationResult> Configure();

        #endregion

        #region Protected Members

        protected readonly InstrumentGroup m_instrumentGroup;
#pragma warning disable RCS1213 // Remove unused member declaration.
        protected MeasurementData m_data;
#pragma warning restore RCS1213 // Remove unused member declaration.
        #endregion
    }

}
