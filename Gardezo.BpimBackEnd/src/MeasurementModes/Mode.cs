/*
 * Serves as the abstract base for single-instrument measurement modes, tying each subclass to one
 * Instrument, its transceiver and one accumulated MeasurementData. Configure(ModeConfiguration)
 * copies only the fields the request sets into a BpimState (engineering or production, chosen by
 * Use). It rounds frequencies down to 100 kHz and puts each range in ascending order. It then
 * calls the subclass hook Configure(true), and turns the tones off when that fails. OnMeasurement
 * and GetData both move to the instrument thread before they touch m_data. Measurement listeners
 * are raised only after m_data has taken in the new data.
 */
namespace Gardezo.BpimBackEnd.MeasurementModes
{
    using Gardezo.BpimCommon;
    using Gardezo.BpimCore.Transceiver;
    using Gardezo.Platform.Pim;
    using Range = Gardezo.Platform.Range;

    public abstract class Mode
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
        /// Gets or sets a value indicating whether this <see cref="Mode"/> is paused.
        /// </summary>
        /// <value>
        ///   <c>true</c> if paused; otherwise, <c>false</c>.
        /// </value>
        public bool Paused { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Mode"/> is active.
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
        /// Starts the DTP calibration. (Production Only)
        /// </summary>
        public abstract Task<bool> StartDtpCalibration();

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

        /// <summary>
        /// Validates the configuration.
        /// </summary>
        /// <param name="m">The configuration</param>
        public abstract ModeConfigurationResult ValidateConfiguration(ModeConfiguration m);

        #endregion

        #region Protected Constants
        protected const double TX_GUARD_BAND_KHZ = 200.0; // Noise bands are sweep range +/- 200kHz
        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="Mode"/> class.
        /// </summary>
        /// <param name="modeID">The mode identifier.</param>
        public Mode(ModeId modeID, Instrument instrument)
        {
            ModeID = modeID;
            m_instrument = instrument;
            // The transceiver is read once here and kept in a readonly field for the life of the
            // mode, so instrument and instrument.Bpim must be non-null at construction.
            m_transceiver = instrument.Bpim.Transceiver;
            m_data = new MeasurementData(true);
            // Starts with a default result, so ConfigurationStatus is not null before anything
            // sets it.
            ConfigurationStatus = new ModeConfigurationResult();
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when measurement is ready for user.
        /// </summary>
        public event EventHandler<MeasurementEventArgs> Measurement;

        /// <summary>
        /// Gets a value indicating whether [invoke required].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [invoke required]; otherwise, <c>false</c>.
        /// </value>
        protected bool InvokeRequired => m_instrument.InvokeRequired;

        /// <summary>
        /// Runs on instrument thread.
        /// </summary>
        /// <param name="action">The action.</param>
        protected void RunOnInstrumentThread(Action action)
        {
            m_instrument.RunOnInstrumentThread(action);
        }

        /// <summary>
        /// Blocks on the instrument's own thread marshalling and returns the function's result.
        /// GetData and SetTonesOn use it to call themselves again on that thread.
        /// </summary>
        public T RunOnInstrumentThread<T>(Func<T> function)
        {
            return m_instrument.RunOnInstrumentThread(function);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Configures the specified m.
        /// </summary>
        /// <param name="m">The mode configuration.</param>
        public async Task<ModeConfigurationResult> Configure(ModeConfiguration m)
        {
            // Use is applied before the state is picked below, so a request that switches Use
            // configures the newly selected state.
            if (m.Use.HasValue)
            {
                m_instrument.Use = m.Use.Value;
            }

            // Engineering use edits the instrument's State and any other use edits
            // ProductionState. Every later assignment in this method writes into the state chosen
            // here.
            BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
            BpimState.TxState tx1State = state.Tx[TransmitterID.Tx1];
            BpimState.TxState tx2State = state.Tx[TransmitterID.Tx2];

            // Assigned on every call rather than only when present, so each request replaces the
            // stored step id.
            m_productionStepId = m.ProductionStepId;

            // For every optional field in this method, null means keep the current state value.
            // Lists are copied into a new List, so later edits to the request's list do not reach
            // the state.
            if (m.Products != null)
            {
                state.Products = new List<Product>(m.Products);
            }

            if (m.PimLocator != null)
            {
                state.PimLocator = m.PimLocator.Value;
            }

            // RTF mode stores its ports in its own Rtf fields and leaves TxPorts and RxPorts
            // untouched.
            if (ModeID == ModeId.Rtf)
            {
                // A locator keeps separate tx and rx ports, each taken from the first value of its
                // dictionary. An empty dictionary yields default(FrontPort).
                if (state.PimLocator)
                {
                    // Locator only has, at most, 1 tx/rx port. Choose first in list.
                    if (m.TxPorts != null)
                    {
                        state.Rtf.RtfTxPort = m.TxPorts.Values.FirstOrDefault();
                    }

                    if (m.RxPorts != null)
                    {
                        state.Rtf.RtfRxPort = m.RxPorts.Values.FirstOrDefault();
                    }
                }
                else
                {
                    if (m.TxPorts != null && m.RxPorts != null)
                    {
                        FrontPort txPort = m.TxPorts.Values.FirstOrDefault();
                        FrontPort rxPort = m.RxPorts.Values.FirstOrDefault();

                        // RTF only has one port so if one port has changed use that
                        if (txPort != state.Rtf.RtfPort)
                        {
                            state.Rtf.RtfPort = txPort;
                        }
                        else if (rxPort != state.Rtf.RtfPort)
                        {
                            state.Rtf.RtfPort = rxPort;
                        }
                    }
                    else if (m.TxPorts != null)
                    {
                        state.Rtf.RtfPort = m.TxPorts.Values.FirstOrDefault();
                    }
                    else if (m.RxPorts != null)
                    {
                        state.Rtf.RtfPort = m.RxPorts.Values.FirstOrDefault();
                    }
                }
            }
            else
            {
                // Other modes replace the whole port maps with new dictionaries instead of merging
                // them.
                if (m.TxPorts != null)
                {
                    state.TxPorts = new Dictionary<string, FrontPort>(m.TxPorts);
                }

                if (m.RxPorts != null)
                {
                    state.RxPorts = new Dictionary<string, FrontPort>(m.RxPorts);
                }
            }

            if (m.TestPortCableLosses_dB != null)
            {
                // Merges by port: the entries in the state are kept and only the ports in the
                // request are overwritten. State {P1:1.0, P2:2.0} plus request {P2:2.5} gives
                // {P1:1.0, P2:2.5}. The new dictionary is swapped in whole.
                Dictionary<FrontPort, double> cables = new(state.TestPortCableLosses_dB);
                foreach (var (port, loss) in m.TestPortCableLosses_dB)
                {
                    cables[port] = loss;
                }

                state.TestPortCableLosses_dB = cables;
            }

            if (m.Tx1Freq_kHz != null)
            {
                // Floor(x/100)*100 rounds down to a multiple of 100 kHz: 1930150.7 becomes
                // 1930100. A negative value moves away from zero: -150 becomes -200.
                tx1State.Frequency_kHz = Math.Floor(m.Tx1Freq_kHz.Value / 100) * 100;
            }

            if (m.Tx2Freq_kHz != null)
            {
                tx2State.Frequency_kHz = Math.Floor(m.Tx2Freq_kHz.Value / 100) * 100;
            }

            if (m.TxPowersLinked != null)
            {
                state.TxPowersLinked = m.TxPowersLinked.Value;
            }

            if (m.Tx1Power_dBm != null)
            {
                tx1State.PowerSetpoint_dBm = m.Tx1Power_dBm.Value;
            }

            if (m.Tx2Power_dBm != null)
            {
                tx2State.PowerSetpoint_dBm = m.Tx2Power_dBm.Value;
            }

            // Runs after both powers are set, so in engineering use Tx2 always ends up equal to
            // Tx1, even when the request gave its own Tx2 power. It also runs when linking was
            // already on and only Tx1 changed. In any other use, linking is not applied here.
            if (state.TxPowersLinked == true && m_instrument.Use == Use.Engineering)
            {
                tx2State.PowerSetpoint_dBm = tx1State.PowerSetpoint_dBm;
            }

            if (m.Samples != null)
            {
                state.Samples = m.Samples.Value;
            }

            if (m.TxSweepStep_kHz != null)
            {
                // A step below 100 kHz rounds down to 0; for example, 50 becomes 0.
                state.TxSweepStep_kHz = Math.Floor(m.TxSweepStep_kHz.Value / 100) * 100;
            }

            if (m.Tx1SweepRange_kHz != null)
            {
                double start = Math.Floor(m.Tx1SweepRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.Tx1SweepRange_kHz.End / 100) * 100;
                // Both ends are floored first and then ordered so that Start is not above End.
                // Start 2000150 and End 1990080 become 2000100 and 1990000, giving Range(1990000,
                // 2000100). Ends that become equal after rounding take the else branch and give
                // the same range.
                if (start < end)
                {
                    tx1State.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    tx1State.SweepRange_kHz = new Range(end, start);
                }
            }

            if (m.Tx2SweepRange_kHz != null)
            {
                double start = Math.Floor(m.Tx2SweepRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.Tx2SweepRange_kHz.End / 100) * 100;
                if (start < end)
                {
                    tx2State.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    tx2State.SweepRange_kHz = new Range(end, start);
                }
            }

            if (m.PeakHold != null)
            {
                state.PeakHold = m.PeakHold.Value;
            }

            if (m.TriggerMode != null)
            {
                state.TriggerMode = m.TriggerMode.Value;
            }

            if (m.SingleTriggerTestTime_s != null)
            {
                state.SingleTriggerTestTime_s = m.SingleTriggerTestTime_s.Value;
            }

            // The receive range follows the same floor-then-order rule as the transmit ranges.
            if (m.RxSweepRange_kHz != null)
            {
                double start = Math.Floor(m.RxSweepRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.RxSweepRange_kHz.End / 100) * 100;
                if (start < end)
                {
                    state.Rx.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    state.Rx.SweepRange_kHz = new Range(end, start);
                }
            }

            if (m.RxSweepStep_kHz != null)
            {
                state.Rx.SweepStep_kHz = Math.Floor(m.RxSweepStep_kHz.Value / 100) * 100;
            }

            if (m.RtfMaxDistance_m != null)
            {
                state.Rtf.RtfMaxDistance_m = m.RtfMaxDistance_m.Value;
            }

            if (m.RtfVelocityFactor != null)
            {
                state.Rtf.RtfVelocityFactor = m.RtfVelocityFactor.Value;
            }

            if (m.RtfImProducts != null)
            {
                state.Rtf.RtfImProducts = new List<Product>(m.RtfImProducts);
            }

            if (m.RtfPerformReturnLossSweep != null)
            {
                state.Rtf.RtfPerformReturnLossSweep = m.RtfPerformReturnLossSweep.Value;
            }

            // The three RTF frequency ranges below also floor both ends and put them in ascending
            // order.
            if (m.RtfRlFrequencyRange_kHz != null)
            {
                double start = Math.Floor(m.RtfRlFrequencyRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.RtfRlFrequencyRange_kHz.End / 100) * 100;
                if (start < end)
                {
                    state.Rtf.RtfRlFrequencyRange_kHz = new Range(start, end);
                }
                else
                {
                    state.Rtf.RtfRlFrequencyRange_kHz = new Range(end, start);
                }
            }

            if (m.RtfTx1FrequencyRange_kHz != null)
            {
                double start = Math.Floor(m.RtfTx1FrequencyRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.RtfTx1FrequencyRange_kHz.End / 100) * 100;
                if (start < end)
                {
                    state.Rtf.RtfTx1FrequencyRange_kHz = new Range(start, end);
                }
                else
                {
                    state.Rtf.RtfTx1FrequencyRange_kHz = new Range(end, start);
                }
            }

            if (m.RtfTx2FrequencyRange_kHz != null)
            {
                double start = Math.Floor(m.RtfTx2FrequencyRange_kHz.Start / 100) * 100;
                double end = Math.Floor(m.RtfTx2FrequencyRange_kHz.End / 100) * 100;
                if (start < end)
                {
                    state.Rtf.RtfTx2FrequencyRange_kHz = new Range(start, end);
                }
                else
                {
                    state.Rtf.RtfTx2FrequencyRange_kHz = new Range(end, start);
                }
            }

            if (m.RtfPimReference_dBm != null)
            {
                state.Rtf.RtfPimReference_dBm = m.RtfPimReference_dBm.Value;
            }

            if (m.RtfRlReference_dB != null)
            {
                state.Rtf.RtfRlReference_dB = m.RtfRlReference_dB.Value;
            }

            ModeConfigurationResult configResult;
            try
            {
                // The subclass applies the updated state and starts sweeping. Any exception is
                // turned into an unconfigured result, so this method always returns a result
                // instead of throwing from the hook.
                configResult = await Configure(true);
            }
            catch (Exception ex)
            {
                configResult = new ModeConfigurationResult
                {
                    ConfigurationErrorMessage = ex.Message
                };
                if (ex.InnerException != null)
                {
                    // Only one level of inner exception is added, formatted as outer message, then
                    // ": ", then the inner message.
                    configResult.ConfigurationErrorMessage = ex.Message + ": " + ex.InnerException.Message;
                }
                configResult.Configured = false;
                // Logging is optional: with no InstrumentLogger, each log call in this method is
                // skipped.
                m_instrument.InstrumentLogger?.LogError($"Configure Mode {m_instrument.GetMode()} Error.", ex);
            }

            m_instrument.InstrumentLogger?.LogInfo($"Configure Mode {m_instrument.GetMode()} Result - {configResult.Configured}");
            // Both a result returned with Configured false and a caught exception end here.
            // SetTonesOn logs a failure of SetTxOn instead of rethrowing it.
            if (configResult.Configured == false)
            {
                m_instrument.InstrumentLogger?.LogWarning("Configuration message - " + configResult.ConfigurationErrorMessage);
                await SetTonesOn(false);
            }

            // ConfigurationStatus is not updated here, and the result goes back only to the
            // caller.
            return configResult;
        }

        public MeasurementData GetData()
        {
            // Called from another thread, it repeats itself through the instrument thread and
            // returns that call's result, so m_data is read there and not alongside OnMeasurement.
            if (InvokeRequired)
            {
                return RunOnInstrumentThread<MeasurementData>(() =>
                {
                    return GetData();
                });
            }

            // Returns a new MeasurementData built from m_data instead of the field, so the caller
            // does not hold the object that OnMeasurement keeps updating.
            return new MeasurementData(m_data);
        }

        public virtual async Task SetTonesOn(bool tonesOn)
        {
            if (InvokeRequired)
            {
                // The inner call returns a Task that is awaited here, so the caller waits until
                // the switch on the instrument thread has finished.
                await RunOnInstrumentThread<Task>(() =>
                {
                    return SetTonesOn(tonesOn);
                });
                return;
            }

            try
            {
                // Both transmitters get the same on or off value.
                await m_instrument.SetTxOn(null, tonesOn, tonesOn);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Set Tx Off failed.", e);
            }
        }

        #endregion

        #region Protected Methods/Functions

        /// <summary>
        /// Subclass hook that applies the current state. The public Configure passes true, which
        /// asks it to start sweeping as well.
        /// </summary>
        protected abstract Task<ModeConfigurationResult> Configure(bool startSweeping);

        /// <summary>
        /// Called when [measurement].
        /// </summary>
        /// <param name="e">The <see cref="Gardezo.BpimCommon.MeasurementEventArgs"/> instance containing the event data.</param>
        protected void OnMeasurement(MeasurementEventArgs e)
        {
            // Raised from another thread, the event is moved to the instrument thread, so every
            // handler runs there.
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() =>
                {
                    OnMeasurement(e);
                });
                return;
            }

            // m_data is updated before listeners run, so a handler that calls GetData already sees
            // this measurement.
            m_data.Update(e.Data);
            Measurement?.Invoke(this, e);
        }

        #endregion

        #region Protected Members

        protected readonly Instrument m_instrument;
        protected readonly ITransceiver m_transceiver;
        protected MeasurementData m_data;
        protected bool m_tx1On;
        protected bool m_tx2On;
        protected bool m_resettingState;
        /// <summary>
        /// Holds the production step id from the latest Configure request.
        /// </summary>
        protected int? m_productionStepId;

        #endregion
    }

}
