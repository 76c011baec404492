/*
 * Abstract base for instrument measurement modes. Configure copies every non-null field of a
 * ModeConfiguration onto the instrument's test-equipment or production state, rounding frequencies
 * and steps down to 100 kHz and putting range ends in order, and then calls the subclass's
 * Configure; an exception from that call becomes a failed result. Subclasses publish measurement
 * deltas through OnMeasurement, which merges them into the accumulated m_data under a lock and
 * then raises Measurement. GetData hands out a copy taken under the same lock, so readers never
 * enumerate the live dictionaries.
 */
using System;
using System.Collections.Generic;
using Mirotix;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM
{
    internal abstract class Mode
    {
        protected const double TX_GUARD_BAND_KHZ = 200;

        /// <summary>
        /// Used as the lock object by GetData and OnMeasurement. Reassigning it would make those
        /// two methods lock different objects.
        /// </summary>
        protected MeasurementData m_data;

        /// <summary>
        /// Starts with data flagged Reset, so the first snapshot a caller gets marks a fresh start.
        /// </summary>
        public Mode(ModeID modeID, Instrument instrument)
        {
            this.ModeID = modeID;
            this.Instrument = instrument;
            this.m_data = new MeasurementData(true);
            this.ConfigurationStatus = new ModeConfigurationResult();
        }

        /// <summary>
        /// Raised after the delta has been merged into m_data. Handlers receive the delta, not the
        /// accumulated data.
        /// </summary>
        public event EventHandler<MeasurementEventArgs> Measurement;

        public ModeID ModeID
        {
            get;
            private set;
        }

        protected Instrument Instrument
        {
            get;
            private set;
        }

        public ModeConfigurationResult ConfigurationStatus
        {
            get;
            protected set;
        }

        public double SweepProgress
        {
            get;
            protected set;
        }

        public bool Paused
        {
            get;
            protected set;
        }

        /// <summary>
        /// Configures the mode and all the devices within it that it will use.
        /// </summary>
        /// <param name="m">Mode configuration to apply</param>
        /// <returns>Result showing whether the configuration succeeded, with the error message if it did not.</returns>
        public ModeConfigurationResult Configure(ModeConfiguration m)
        {
            // Override the use setting, if included
            if (m.Use != null)
                this.Instrument.Use = m.Use.Value;

            // local shorthands
            BPIMState bpimState = this.Instrument.Use == Use.TestEquipment ? this.Instrument.State : this.Instrument.ProductionState;
            // Looked up after the Use override above, so they belong to whichever state that
            // override selected.
            BPIMState.TxState tx1 = bpimState.Tx[TransmitterID.Tx1];
            BPIMState.TxState tx2 = bpimState.Tx[TransmitterID.Tx2];

            // Apply the state changes
            if (m.Products != null)
                bpimState.Products = m.Products;
            // Port maps and the product list are replaced by reference as whole objects, not
            // merged.
            if (m.TxPorts != null)
                bpimState.TxPorts = m.TxPorts;
            if (m.RxPorts != null)
                bpimState.RxPorts = m.RxPorts;
            // Merged per port into a new dictionary, so ports the request leaves out keep their
            // old loss. The state then gets a fresh object instead of having the old one changed
            // in place.
            if (m.TestPortCableLosses_dB != null)
            {
                Dictionary<FrontPort, double> cableLosses = new Dictionary<FrontPort, double>(bpimState.TestPortCableLosses_dB);
                foreach (KeyValuePair<FrontPort, double> pair in m.TestPortCableLosses_dB)
                {
                    cableLosses[pair.Key] = pair.Value;
                }
                bpimState.TestPortCableLosses_dB = cableLosses;
            }
            // Rounds down to a multiple of 100 kHz. For example 1805650 becomes 1805600, and a
            // negative value such as -150 becomes -200.
            if (m.Tx1Freq_kHz != null)
                tx1.Frequency_kHz = Math.Floor(m.Tx1Freq_kHz.Value / 100.0) * 100.0;
            if (m.Tx2Freq_kHz != null)
                tx2.Frequency_kHz = Math.Floor(m.Tx2Freq_kHz.Value / 100.0) * 100.0;
            // Power setpoints are stored as given, without rounding or range checks.
            if (m.Tx1Power_dBm != null)
                tx1.PowerSetpoint_dBm = m.Tx1Power_dBm.Value;
            if (m.Tx2Power_dBm != null)
                tx2.PowerSetpoint_dBm = m.Tx2Power_dBm.Value;
            if (m.Samples != null)
                bpimState.Samples = m.Samples.Value;
            if (m.SweepStep_kHz != null)
                bpimState.SweepStep_kHz = Math.Floor(m.SweepStep_kHz.Value / 100.0) * 100.0;
            // Both ends are rounded first and then ordered. For example Start 2000050 and End
            // 1900000 become Range(1900000, 2000000). Equal ends take the else branch and give the
            // same range.
            if (m.Tx1SweepRange_kHz != null)
            {
                double start = Math.Floor(m.Tx1SweepRange_kHz.Start / 100.0) * 100.0;
                double end = Math.Floor(m.Tx1SweepRange_kHz.End / 100.0) * 100.0;
                if (start < end)
                {
                    tx1.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    tx1.SweepRange_kHz = new Range(end, start);
                }
            }
            if (m.Tx2SweepRange_kHz != null)
            {
                double start = Math.Floor(m.Tx2SweepRange_kHz.Start / 100.0) * 100.0;
                double end = Math.Floor(m.Tx2SweepRange_kHz.End / 100.0) * 100.0;
                if (start < end)
                {
                    tx2.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    tx2.SweepRange_kHz = new Range(end, start);
                }
            }
            if (null != m.PeakHold)
            {
                bpimState.PeakHold = m.PeakHold.Value;
            }

            // The receiver range gets the same rounding and ordering as the transmitter ranges.
            if (null != m.RxSweepRange_kHz)
            {
                double start = Math.Floor(m.RxSweepRange_kHz.Start / 100.0) * 100.0;
                double end = Math.Floor(m.RxSweepRange_kHz.End / 100.0) * 100.0;
                if (start < end)
                {
                    bpimState.Rx.SweepRange_kHz = new Range(start, end);
                }
                else
                {
                    bpimState.Rx.SweepRange_kHz = new Range(end, start);
                }
            }
            if (m.RxSweepStep_kHz != null)
            {
                bpimState.Rx.SweepStep_kHz = Math.Floor(m.RxSweepStep_kHz.Value / 100.0) * 100.0;
            }
            // RTF settings are applied field by field. Only the frequency values below are
            // rounded; distance, velocity factor and reference levels are stored as given.
            if (null != m.RTFMaxDistance_m)
            {
                bpimState.RTF.RTFMaxDistance_m = m.RTFMaxDistance_m.Value;
            }
            if (null != m.RTFVelocityFactor)
            {
                bpimState.RTF.RTFVelocityFactor = m.RTFVelocityFactor.Value;
            }
            if (null != m.RTFIMProducts)
            {
                bpimState.RTF.RTFIMProducts = m.RTFIMProducts;
            }
            if (null != m.RTFPerformRLSweep)
            {
                bpimState.RTF.RTFPerformRLSweep = m.RTFPerformRLSweep.Value;
            }
            if (null != m.RTFRLFrequencyRange_kHz)
            {
                double start = Math.Floor(m.RTFRLFrequencyRange_kHz.Start / 100.0) * 100.0;
                double end = Math.Floor(m.RTFRLFrequencyRange_kHz.End / 100.0) * 100.0;
                if (start < end)
                {
                    bpimState.RTF.RTFRLFrequencyRange_kHz = new Range(start, end);
                }
                else
                {
                    bpimState.RTF.RTFRLFrequencyRange_kHz = new Range(end, start);
                }
            }
            if (null != m.RTFFixedToneFrequency_kHz)
            {
                bpimState.RTF.RTFFixedToneFrequency_kHz = Math.Floor(m.RTFFixedToneFrequency_kHz.Value / 100.0) * 100.0;
            }
            if (null != m.RTFSweptFrequencyRange_kHz)
            {
                double start = Math.Floor(m.RTFSweptFrequencyRange_kHz.Start / 100.0) * 100.0;
                double end = Math.Floor(m.RTFSweptFrequencyRange_kHz.End / 100.0) * 100.0;
                if (start < end)
                {
                    bpimState.RTF.RTFSweptFrequencyRange_kHz = new Range(start, end);
                }
                else
                {
                    bpimState.RTF.RTFSweptFrequencyRange_kHz = new Range(end, start);
                }
            }
            if (null != m.RTFPIMReference_dBm)
            {
                bpimState.RTF.RTFPIMReference_dBm = m.RTFPIMReference_dBm.Value;
            }
            if (null != m.RTFRLReference_dB)
            {
                bpimState.RTF.RTFRLReference_dB = m.RTFRLReference_dB.Value;
            }

            ModeConfigurationResult result;
            // All state changes above are already applied at this point and are not undone if the
            // subclass's Configure fails or throws.
            try
            {
                result = Configure();
            }
            catch (Exception e)
            {
                // Turns an exception into an unconfigured result that carries the exception
                // message, while the log gets the full exception text.
                result = new ModeConfigurationResult();
                result.ConfigurationErrorMessage = e.Message;
                result.Configured = false;
                this.Instrument.LogToInstrument(string.Format("Configure Mode {0} Error: {1}", this.Instrument.GetMode(null), e.ToString()));
            }

            // Logged for both successful and failed configuration. The error message is logged
            // only on failure.
            this.Instrument.LogToInstrument("Configure Mode {0} Result - {1}", this.Instrument.GetMode(null), result.Configured);
            if (!result.Configured)
            {                
                this.Instrument.LogToInstrument("Configuration message - {0}", result.ConfigurationErrorMessage);
            }

            return result;
        }

        public abstract void Activate();

        public abstract void Deactivate();

        public abstract void Reset();

        public abstract void ResetPeaks();

        /// <summary>
        /// Default does nothing. Modes that need poll data override it.
        /// </summary>
        public virtual void Update(PollData data, bool active)
        {
        }

        public abstract void Trigger();

        /// <summary>
        /// Starts the phase tracking optimization thread for DTPs
        /// </summary>
        /// <returns>true if the method can execute, or false</returns>
        public abstract bool StartDTPCalibration();

        /// <summary>
        /// Returns a copy made while holding the lock, so the caller can read it while new deltas
        /// keep arriving. The copy still shares MeasurementPoint instances with m_data.
        /// </summary>
        public MeasurementData GetData()
        {
            lock (m_data)
            {
                return new MeasurementData(m_data);
            }
        }

        public abstract void ExportPlotData(string pimUnits);

        public abstract void PauseMeasurements();

        public abstract void ResumeMeasurements();

        /// <summary>
        /// Validates that a mode configuration can be used
        /// </summary>
        /// <param name="m">Mode Configuration</param>
        /// <returns>Result showing if the mode can run with this configuration</returns>
        public abstract ModeConfigurationResult ValidateConfiguration(ModeConfiguration m);

        /// <summary>
        /// Confgures the devices to run in the mode
        /// </summary>
        /// <returns>Result showing if the mode can run with this configuration</returns>
        protected abstract ModeConfigurationResult Configure();

        /// <summary>
        /// Each transmitter is attempted in its own try, so a Tx1 failure does not leave Tx2 on;
        /// failures are only logged.
        /// </summary>
        protected void SetTxOff()
        {
            try
            {
                this.Instrument.SetTxOn(null, TransmitterID.Tx1, false);
            }
            catch (Exception e)
            {
                this.Instrument.LogToInstrument(string.Format("Set Tx Off failed. {0}", e));
            }

            try
            {
                this.Instrument.SetTxOn(null, TransmitterID.Tx2, false);
            }
            catch (Exception e)
            {
                this.Instrument.LogToInstrument(string.Format("Set Tx Off failed. {0}", e));
            }
        }

        protected void OnMeasurement(MeasurementEventArgs e)
        {
            // The merge happens before the event, so a handler that calls GetData already sees
            // this delta.
            lock (m_data)
            {
                m_data.Update(e.Data);
            }

            // Copying the delegate to a local keeps the null check and the call on the same
            // handler list, even if a subscriber leaves in between. The event is raised outside
            // the lock, so handlers do not hold m_data's lock while they run.
            EventHandler<MeasurementEventArgs> handler = this.Measurement;
            if (handler != null)
                handler(this, e);
        }
    }
}
