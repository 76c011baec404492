/*
 * Runs the RTF measurement mode. It checks that a supported ranger unit is connected and powered,
 * then builds one distance-to-PIM (DTP) sweep for each selected intermodulation product from the
 * instrument state, and drives those sweeps through the transceiver's sweeper. Trigger can run a
 * return-loss (RL) sweep first; once the ranger reports that sweep stopped, the DTP sweeps run one
 * after another, each result handler starting the next. Results go out through OnMeasurement keyed
 * by segment: 0 for return loss, and 1 onward for each DTP sweep in m_sweeps order. m_sweepIndex,
 * SweepState and the transmitter and synth power are shared by the event handlers, and m_lock
 * guards configuration, reset and result handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Mirotix.IQACore;
using static Mirotix.IQACore.Ranger;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Gardezo.RtfCore;
using Gardezo.BPIM.Transceiver;
using Gardezo.BPIM.FrontEnd;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace Gardezo.BPIM
{
    /// <summary>
    /// The instrument calls the public entry points (Activate, Trigger, StartDTPCalibration,
    /// ExportPlotData, Reset). Hardware callbacks arrive through the handlers subscribed in
    /// Activate. Configure must have succeeded before Trigger or a DTP calibration can do anything:
    /// Trigger throws otherwise, and StartDTPCalibration returns false.
    /// </summary>
    internal class RTFMode : Mode
    {
        /// <summary>
        /// Fraction of the configured maximum distance treated as an alias zone at the far end. A
        /// fault found beyond the maximum minus 1% is reported at distance 0. With RTFMaxDistance_m
        /// = 100, the cut-off is 100 - 1 = 99 m, so a fault at 99.5 m is published as 0 m.
        /// </summary>
        private const double ALIAS_WINDOW = 0.01; //1% of range
        /// <summary>
        /// DTP sweeps built by Configure, in product order. A sweep's position plus one is the
        /// segment key used for its metadata and results. m_sweepIndex walks through this list
        /// during both a measurement run and a calibration run.
        /// </summary>
        private List<DTPSweep> m_sweeps = new List<DTPSweep>();
        /// <summary>
        /// Latest DTP estimator results keyed by track kind, rebuilt for each result in
        /// OnDTPResult. Enhanced and Prony are left null when the estimator did not supply them or
        /// they were rejected as too far from the standard track.
        /// </summary>
        private Dictionary<RtfResultsType, IEstimatorResults> m_pimResults = new Dictionary<RtfResultsType, IEstimatorResults>();
        /// <summary>
        /// Latest return-loss estimator results keyed by track kind, rebuilt for each result in
        /// OnRangerRLResult with the same null rules as the DTP results.
        /// </summary>
        private Dictionary<RtfResultsType, IEstimatorResults> m_rlResults = new Dictionary<RtfResultsType, IEstimatorResults>();

        private Dictionary<int, List<IndexPointD>> m_points = new Dictionary<int, List<IndexPointD>>();  
        /// <summary>
        /// Index into m_sweeps of the sweep currently measuring or calibrating. It is set to 0 at
        /// each start and advanced by OnDTPResult and OnDTPCalibrationResult; CopySweeperLog reads
        /// it to name log files.
        /// </summary>
        private int m_sweepIndex;
        /// <summary>
        /// Configure sets this to true and clears it again when a hardware check fails (instrument
        /// type, ranger model support, ranger power state). Activate therefore resets state only
        /// when the hardware is usable but the settings are not.
        /// </summary>
        private bool m_rtfAvailable;
        /// <summary>
        /// True only while Activate is inside Instrument.ResetState. If Activate runs again during
        /// that call and Configure fails, an error notification is posted instead of a second
        /// reset.
        /// </summary>
        private bool m_resettingState;
              
        /// <summary>
        /// Serialises sweep start and stop, sweep-list rebuilds and reads of m_data between the
        /// public calls and the hardware callbacks.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Phase currently running (Idle, RL, DTP or Calibration). StopSweeping uses it to choose
        /// between stopping the ranger's RL sweep and stopping the DTP sweeper.
        /// </summary>
        public RTFSweepState SweepState { get; private set; }

        /// <summary>
        /// False when any configured sweep still needs a DTP calibration within the ranger model's
        /// DTPCalDuration_hrs. Configure computes it, StartSweeping clears it when a sweep turns
        /// out to need calibration, and it is set again once every calibration sweep succeeds.
        /// </summary>
        public bool RTFCalibrated { get; private set; }

        public RTFMode(Instrument instrument) : base(ModeID.RTF, instrument)
        {
        }

        /// <summary>
        /// Prepares the mode for use. It powers and biases the transmitters if either one is off,
        /// subscribes to the sweeper and ranger events, and configures from the current state. It
        /// then returns to an idle display with zero progress and no peaks.
        /// </summary>
        public override void Activate()
        {
            Instrument.LogToInstrument(string.Format("Activating RTF Mode"));

            if ((Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].State == TxState.Off) || (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].State == TxState.Off))
            {
                Instrument.PowerAndBiasTransmitters();
            }

            // Cleared before Configure so a value from an earlier activation cannot trigger the
            // state reset below.
            m_rtfAvailable = false;

            // Listen for sweep and progress events
            Instrument.BPIM.Transceiver.Sweeper.Result += OnSweepResult;
            Instrument.BPIM.Transceiver.Sweeper.DTPResult += OnDTPResult;
            Instrument.BPIM.Transceiver.Sweeper.DTPCalibrationResult += OnDTPCalibrationResult;
            Instrument.BPIM.Transceiver.RangerRLResult += OnRangerRLResult;
            Instrument.BPIM.Transceiver.RangerRLProgress += OnRangerRLProgress;
            Instrument.BPIM.Transceiver.RangerRLStopped += OnRangerRLStopped;

            ModeConfigurationResult result = Configure();

            // Configure failing while a state reset is already in progress means the default state
            // file itself does not configure, so the failure is only reported.
            if (!result.Configured && m_resettingState)
            {
                Instrument.AddNotification(null, new Notification(NotificationType.Error, "Unable to activate RTF Mode", "Invalid Default State File", string.Format("{0}", result.ConfigurationErrorMessage)));
            }

            // The hardware is usable but the settings failed, so the instrument state is reset
            // once; the flag marks that reset so a nested activation does not start another.
            if (!result.Configured && m_rtfAvailable && !m_resettingState)
            {
                m_resettingState = true;
                Instrument.LogToInstrument(string.Format("Resetting State. Failed to configure when activating RTF mode. {0}", result.ConfigurationErrorMessage));
                Instrument.ResetState(null);
                m_resettingState = false;
            }

            // Progress and state are zeroed before Reset and ResetPeaks publish their empty
            // measurements, so listeners see an idle mode after activation.
            SweepProgress = 0;
            SweepState = RTFSweepState.Idle;
            Reset();
            ResetPeaks();
            Paused = false;
        }

        /// <summary>
        /// Unsubscribes the sweeper and ranger result and stop handlers, then, under the lock,
        /// turns the transmitters off and stops whichever sweep SweepState says is running.
        /// </summary>
        public override void Deactivate()
        {
            Instrument.LogToInstrument(string.Format("Deactivating RTF Mode"));
            Instrument.BPIM.Transceiver.Sweeper.Result -= OnSweepResult;
            Instrument.BPIM.Transceiver.Sweeper.DTPResult -= OnDTPResult;
            Instrument.BPIM.Transceiver.Sweeper.DTPCalibrationResult -= OnDTPCalibrationResult;
            Instrument.BPIM.Transceiver.RangerRLResult -= OnRangerRLResult;
            Instrument.BPIM.Transceiver.RangerRLStopped -= OnRangerRLStopped;

            lock (m_lock)
            {
                SetTxOff();
                StopSweeping();
            }
        }
        
        /// <summary>
        /// Stops all output (transmitters, sweeps, then synths) and publishes a MeasurementData
        /// created with true that carries the current metadata. For Lab use, a copy of the existing
        /// peaks is included; for other uses no peaks are attached.
        /// </summary>
        public override void Reset()
        {
            Instrument.LogToInstrument("[RTF Mode] Reset");

            MeasurementData outData = new MeasurementData(true);

            lock (m_lock)
            {
                SetTxOff();
                StopSweeping();
                Instrument.BPIM.Transceiver.EnableSynths(false);

                // Metadata and peaks are read from m_data under the lock so a result handler
                // cannot change them midway.
                outData.Metadata = m_data.Metadata;
                if (Instrument.Use == InstrumentUse.Lab)
                {
                    outData.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);
                }
            }

            // Published after the lock is released, so listeners do not run while m_lock is held.
            OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
        }

        /// <summary>
        /// Publishes a measurement holding a null peak for every product key present in
        /// m_data.Peak, and a null RL peak. Traces and metadata are not included.
        /// </summary>
        public override void ResetPeaks()
        {
            Instrument.LogToInstrument("[RTF Mode] Reset Peaks");

            MeasurementData outData = new MeasurementData(false);
            
            lock (m_lock)
            {
                foreach (KeyValuePair<Product, MeasurementPoint> p in m_data.Peak)
                {
                    outData.Peak[p.Key] = null;
                }

                outData.PeakRL = null;
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
        }

        /// <summary>
        /// Starts a measurement run after clearing the previous data and peaks. An unconfigured
        /// mode throws InvalidOperationException carrying the stored configuration error. With
        /// RTFPerformRLSweep set, the RL sweep runs first and the DTP sweeps follow from
        /// OnRangerRLStopped; otherwise the DTP sweeps start at once.
        /// </summary>
        public override void Trigger()
        {
            Instrument.LogToInstrument("[RTF Mode] Trigger");

            if (!ConfigurationStatus.Configured)
            {
                throw new InvalidOperationException(string.Format("Mode must be successfully configured before Trigger can be called. {0}", ConfigurationStatus.ConfigurationErrorMessage));
            }

            Reset();
            ResetPeaks();

            // Lab instruments read the editable State and others the ProductionState; the same
            // choice is repeated wherever RTF settings are read in this class.
            BPIMState state = Instrument.Use == InstrumentUse.Lab ? Instrument.State : Instrument.ProductionState;

            lock (m_lock)
            {
                if (state.RTF.RTFPerformRLSweep)
                {
                    StartRLSweep();
                }
                else
                {
                    StartSweeping();
                }
            }
        }
     
        /// <summary>
        /// No-op in this mode; a running sweep keeps going.
        /// </summary>
        public override void PauseMeasurements()
        {
        }

        /// <summary>
        /// No-op in this mode.
        /// </summary>
        public override void ResumeMeasurements()
        {
        }

        /// <summary>
        /// Writes the data held in m_data to CSV files under the user's Personal folder. There is
        /// one file per PIM product and one per other measurement type (the RL trace), each named
        /// DTP_&lt;timestamp&gt; - &lt;key&gt;.csv. A pimUnits of "dBc" converts PIM values to dBc
        /// using both transmitter setpoints; any other value keeps dBm. RL values are written
        /// unchanged in dB.
        /// </summary>
        public override void ExportPlotData(string pimUnits)
        {
            Instrument.LogToInstrument("[RTF Mode] Exporting data to CSV file");
            string outDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Gardezo", "PIM Server", "Reports", string.Format("{0}-{1}", Instrument.ID, Instrument.BPIM.Model));
            // CreateDirectory succeeds when the folder already exists, so repeated exports share
            // it.
            Directory.CreateDirectory(outDir);
            string baseOutputFilename = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Unit unit = (pimUnits == "dBc") ? Unit.dBc : Unit.dBm;
            Dictionary<string, PlotData> plotData = new Dictionary<string, PlotData>();
            lock(m_lock)
            {
                foreach (KeyValuePair<int,Segment<MeasurementPoint>> segment in m_data.Points)
                {
                    if(m_data.Metadata[segment.Key].Type == MeasurementType.PIM)
                    {
                        string product = m_data.Metadata[segment.Key].Product.ToString();
                        // Segments with the same product add further traces to one PlotData, so
                        // they end up in a single file.
                        if (!plotData.TryGetValue(product, out PlotData pd))
                        {
                            plotData[product] = new PlotData();
                        }
                        SortedList<double, ComplexNumber> complexData = new SortedList<double, ComplexNumber>();
                        foreach (MeasurementPoint point in segment.Value.Items)
                        {
                            // Points are keyed by X in a SortedList, so a repeated X keeps the
                            // first Y, and the repeat is only reported on the console. For
                            // example, X values 10, 20 and 20 yield two entries.
                            if (complexData.TryGetValue(point.X, out ComplexNumber cn))
                            {
                                Console.WriteLine("Duplicate DTP value: X - {0}, Y - {1}", point.X, cn);

                            }
                            else
                            {
                                // Each value is converted from dBm into the chosen unit using the
                                // current Tx1 and Tx2 setpoints; the imaginary part is always 0.
                                complexData.Add(point.X, new ComplexNumber(Units.Convert(unit, point.Y, Unit.dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm), 0));
                            }
                        }
                        TraceData traceDataDTP = new TraceData(Gardezo.Platform.MeasurementType.DTP, Unit.Hz, unit, complexData, new SortedList<double, ComplexNumber>(), true, true, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm, null, null);
                        List<Marker> markers = new List<Marker>();
                        List<PowerMeasurement> powerMeasurements = new List<PowerMeasurement>();
                        plotData[product].Traces.Add(new Trace(traceDataDTP, markers, powerMeasurements));
                    }
                    else
                    {
                        // Non-PIM segments are grouped under their type name, so the RL segment at
                        // key 0 goes into a file named after MeasurementType.RL.
                        string RL = m_data.Metadata[segment.Key].Type.ToString();
                        if (!plotData.TryGetValue(RL, out PlotData pd))
                        {
                            plotData[RL] = new PlotData();
                        }
                        SortedList<double, ComplexNumber> complexData = new SortedList<double, ComplexNumber>();
                        foreach (MeasurementPoint point in segment.Value.Items)
                        {
                            if (complexData.TryGetValue(point.X, out ComplexNumber cn))
                            {
                                Console.WriteLine("Duplicate RL value: X - {0}, Y - {1}", point.X, cn);
                            }
                            else
                            {
                                complexData.Add(point.X, new ComplexNumber(point.Y, 0));
                            }
                        }
                        TraceData traceData = new TraceData(Gardezo.Platform.MeasurementType.ReturnLoss, Unit.Hz, Unit.dB, complexData, new SortedList<double, ComplexNumber>(), true, true, null, null, null, null);
                        List<Marker> markers = new List<Marker>();
                        List<PowerMeasurement> powerMeasurements = new List<PowerMeasurement>();
                        plotData[RL].Traces.Add(new Trace(traceData, markers, powerMeasurements));
                    }
                }

                // Each PlotData becomes one CSV file, written while m_lock is still held.
                foreach (KeyValuePair<string, PlotData> productPlotData in plotData)
                {
                    string format = productPlotData.Value.ToCsv();
                    string baseCurrentFilename = string.Format("DTP_{0} - {1}.csv", baseOutputFilename, productPlotData.Key);
                    File.WriteAllText(Path.Combine(outDir, baseCurrentFilename), format);
                }
            }
        }

        /// <summary>
        /// Checks a proposed ModeConfiguration without applying it. Checks run in order and the
        /// first failure returns with its message. The configuration passes as soon as one DTPSweep
        /// can be constructed for an IM product on a matching receive band. Only when no sweep can
        /// be built is the RL frequency range consulted; if RL is not requested either, the result
        /// is a failure.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
        {
            ModeConfigurationResult rtn = new ModeConfigurationResult();

            TransceiverConfiguration config = Instrument.BPIM.Transceiver.Configuration;
            // Benchtop instruments, and configurations listing no RTF models, cannot run this mode
            // at all.
            if (Instrument.InstrumentType == InstrumentType.Benchtop
                || ((Configuration)config).RTF.Count == 0)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "RTF is not supported by this instrument.";
                return rtn;
            }

            if (Instrument.BPIM.Transceiver.RangerModel == null)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "No RTF is currently connected to the instrument.";
                return rtn;
            }

            if (!((Configuration)config).RTF.Keys.Contains(Instrument.BPIM.Transceiver.RangerModel))
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = string.Format("The connected RTF is not supported by this instrument. This instrument supports {0}", ((Configuration)config).RTF.Keys.ToString());
                return rtn;
            }

            // Verify all Tx Ports are the same
            FrontPort port = (m.TxPorts.Values).First();
            foreach (FrontPort p in m.TxPorts.Values)
            {
                if (p != port)
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = "Only one transmit port can be used at a time. Please ensure all transmit bands are set to the same port";
                    return rtn;
                }
            }

            // Verify all Rx Ports are the same
            FrontPort rxPort = m.RxPorts.Values.First();
            foreach (FrontPort p in m.RxPorts.Values)
            {
                if (p != rxPort)
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                    return rtn;
                }
            }

            // The single transmit port and the single receive port must be the same port.
            if (port != rxPort)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "Invalid port configuration. The Transmitter and Receiver must be on the same port for RTF measurements.";
                return rtn;
            }
            // The velocity factor must lie in the interval (0, 1]: 1 is accepted, 0 is not.
            if (m.RTFVelocityFactor == null || m.RTFVelocityFactor <= 0 || m.RTFVelocityFactor > 1)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "A value between 0 and 1 is required for Velocity Factor";
                return rtn;
            }

            // Zero is an accepted maximum distance; CalculateMaxDistance_m later raises any small
            // value to 120 m for the sweep itself.
            if (m.RTFMaxDistance_m == null || m.RTFMaxDistance_m < 0)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "Max Distance is required";
                return rtn;
            }

            if (m.Tx1Power_dBm == null || m.Tx2Power_dBm == null)
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "Tx Power Setpoint is required";
                return rtn;
            }

            // A cable loss must be present for both ports; after the checks above, they are the
            // same port.
            if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(rxPort) || !m.TestPortCableLosses_dB.ContainsKey(port))
            {
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "TestPort Cable Loss is required";
                return rtn;
            }

            double tx1 = ((double)m.Tx1Power_dBm);
            double tx2 = ((double)m.Tx2Power_dBm);

            // The cable loss is added to each requested power, and the sum must fit the Tx power
            // range of the first configured band. With a range of 30 to 46 dBm, 43 dBm plus 2 dB
            // gives 45 and passes, while 46 plus 2 gives 48 and fails.
            double tx1PowerSetpoint_dBm = tx1 + m.TestPortCableLosses_dB[port];
            double tx2PowerSetpoint_dBm = tx2 + m.TestPortCableLosses_dB[port];
                        
            if (!Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1PowerSetpoint_dBm) ||
                !Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2PowerSetpoint_dBm))
            {
                rtn.Configured = false;
                // The message quotes only the Tx1 range, even when it is Tx2 that failed.
                rtn.ConfigurationErrorMessage = string.Format("Transmit power plus test port cable loss must be within the range {0}dBm", Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm);
                return rtn;
            }

            // DTP sweeps are attempted only when both the fixed tone and the swept range are
            // given.
            if (m.RTFFixedToneFrequency_kHz != null && m.RTFSweptFrequencyRange_kHz != null)
            {
                foreach (Product p in m.Products)
                {
                    if (p != null)
                    {
                        // Check against active bands
                        foreach (KeyValuePair<string, FrontEndConfiguration.RxBand> kvp in Instrument.BPIM.FrontEnd.Configuration.RxBands)
                        {
                            // Only receive bands listed in m.RxPorts are considered, and of those
                            // only bands whose ports include that port, and only IM products.
                            if (m.RxPorts.TryGetValue(kvp.Key, out rxPort))
                            {
                                if (kvp.Value.Ports.Contains(rxPort) && p.Type == ProductType.IM)
                                {
                                    // Constructing a DTPSweep is the test here: if the constructor
                                    // accepts the settings for either tone arrangement, the
                                    // configuration is marked valid.
                                    try
                                    {

                                        Dictionary<TransmitterID, double> rows = new Dictionary<TransmitterID, double>()
                                    {
                                        {TransmitterID.Tx1, tx1PowerSetpoint_dBm},
                                        {TransmitterID.Tx2, tx2PowerSetpoint_dBm},
                                    };

                                        // Create DTP Sweep
                                        if ((double)m.RTFFixedToneFrequency_kHz <= m.RTFSweptFrequencyRange_kHz.Start)
                                        {

                                            Range sweepRange_kHz = new Range(m.RTFSweptFrequencyRange_kHz.Start, m.RTFSweptFrequencyRange_kHz.End);
                                            DTPSweep dtpSweep = new DTPSweep(TransmitterID.Tx2, new Measurement(p, port, rxPort, kvp.Value.Switch), ((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].DTPSweepResolution_kHz, (double)m.RTFFixedToneFrequency_kHz, sweepRange_kHz, kvp.Value.FrequencyRange_kHz, (double)m.RTFVelocityFactor, CalculateMaxDistance_m((double)m.RTFMaxDistance_m), rows) { InterpolatePeaks = Instrument.CustomFeatures.GalvorioPimFinder, CalculateProny = Instrument.CustomFeatures.GalvorioPimFinder };
                                            rtn.Configured = true;
                                            return rtn;
                                        }
                                        else if ((double)m.RTFFixedToneFrequency_kHz >= m.RTFSweptFrequencyRange_kHz.End)
                                        {
                                            Range sweepRange_kHz = new Range(m.RTFSweptFrequencyRange_kHz.Start, m.RTFSweptFrequencyRange_kHz.End);
                                            DTPSweep dtpSweep = new DTPSweep(TransmitterID.Tx1, new Measurement(p, port, rxPort, kvp.Value.Switch), ((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].DTPSweepResolution_kHz, (double)m.RTFFixedToneFrequency_kHz, sweepRange_kHz, kvp.Value.FrequencyRange_kHz, (double)m.RTFVelocityFactor, CalculateMaxDistance_m((double)m.RTFMaxDistance_m), rows) { InterpolatePeaks = Instrument.CustomFeatures.GalvorioPimFinder, CalculateProny = Instrument.CustomFeatures.GalvorioPimFinder };
                                            rtn.Configured = true;
                                            return rtn;
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        // A constructor failure is logged, and the search carries
                                        // on with the next band or product.
                                        Instrument.LogToInstrument("[RTFMode] Error validating configuration: ", e);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // RL-only configurations are judged by whether the RL range lies inside the ranger's
            // transmit frequency range.
            if (m.RTFPerformRLSweep != null && (bool)m.RTFPerformRLSweep)
            {
                if (!Instrument.InstrumentConfiguration.Rtf.TxFrequencyRange_kHz.Contains(m.RTFRLFrequencyRange_kHz))
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = string.Format("RL Sweep frequency range ({0}kHz) is invalid. Valid sweeps are within the range ({1}kHz)", m.RTFRLFrequencyRange_kHz, Instrument.InstrumentConfiguration.Rtf.TxFrequencyRange_kHz);
                    return rtn;
                }
                else
                {
                    rtn.Configured = true;
                    return rtn;
                }
            }

            // Reached when no DTP sweep could be built and RL is not requested.
            rtn.Configured = false;
            rtn.ConfigurationErrorMessage = "No valid RTF measurements generated with this configuration";
            return rtn;
        }
        /// <summary>
        /// Applies the current state to the hardware and rebuilds m_sweeps. Hardware checks come
        /// first and clear m_rtfAvailable. Later checks run under m_lock after stopping any sweep.
        /// On success, it writes the Tx setpoints and cable losses, builds a DTPSweep for each IM
        /// product the connected ranger model supports, publishes metadata for segment 0 (RL) and
        /// for each sweep, sets the ports and stores the result in ConfigurationStatus. Each
        /// failure also stores its result there before returning.
        /// </summary>
        protected override ModeConfigurationResult Configure()
        {
            ModeConfigurationResult rtn = new ModeConfigurationResult();
            rtn.Configured = true;

            TransceiverConfiguration config = Instrument.BPIM.Transceiver.Configuration;
         
            m_rtfAvailable = true;
            if (Instrument.InstrumentType == InstrumentType.Benchtop
                || ((Configuration)config).RTF.Count == 0)
            {
                m_rtfAvailable = false;
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "RTF is not supported by this instrument.";
                ConfigurationStatus = rtn;
                return rtn;
            }

            if (Instrument.BPIM.Transceiver.RangerModel == null)
            {
                m_rtfAvailable = false;
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = "No RTF is currently connected to the instrument.";
                ConfigurationStatus = rtn;
                return rtn;
            }

            if (!((Configuration)config).RTF.Keys.Contains(Instrument.BPIM.Transceiver.RangerModel))
            {
                m_rtfAvailable = false;
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = string.Format("The connected RTF is not supported by this instrument. This instrument supports {0}", ((Configuration)config).RTF.Keys.ToString());
                ConfigurationStatus = rtn;
                return rtn;
            }

            // The ranger must report PowerOn; any other state makes the mode unavailable until a
            // later Configure.
            if (Instrument.BPIM.Transceiver.RangerStatus != Ranger.State.PowerOn) 
            {
                m_rtfAvailable = false;
                rtn.Configured = false;
                rtn.ConfigurationErrorMessage = string.Format("RTF is not in PowerOn State. Current state is {0}", Instrument.BPIM.Transceiver.RangerStatus);
                ConfigurationStatus = rtn;
                return rtn;

            }

            MeasurementData outData = new MeasurementData(true);

            lock (m_lock)
            {
                // Any running sweep is stopped before the sweep list and transmitter settings are
                // replaced.
                StopSweeping();
                
                // Grab state
                BPIMState state = Instrument.Use == InstrumentUse.Lab ? Instrument.State : Instrument.ProductionState;

                BPIMState.TxState tx1 = state.Tx[TransmitterID.Tx1];
                BPIMState.TxState tx2 = state.Tx[TransmitterID.Tx2];
                BPIMState.RTFState rtf = state.RTF;

                // The RL range is checked even when RL sweeps are turned off in the state.
                if (!Instrument.InstrumentConfiguration.Rtf.TxFrequencyRange_kHz.Contains(rtf.RTFRLFrequencyRange_kHz))
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = string.Format("RL Sweep frequency range ({0}kHz) is invalid. Valid sweeps are within the range ({1}kHz)", rtf.RTFRLFrequencyRange_kHz, Instrument.InstrumentConfiguration.Rtf.TxFrequencyRange_kHz);
                    ConfigurationStatus = rtn;
                    return rtn;
                }

                // F1 may equal either end of the swept range but may not lie strictly between
                // them. For example, F1 = 100 with a sweep of 100 to 150 passes, while F1 = 120
                // fails.
                if (rtf.RTFFixedToneFrequency_kHz > rtf.RTFSweptFrequencyRange_kHz.Start && rtf.RTFFixedToneFrequency_kHz < rtf.RTFSweptFrequencyRange_kHz.End)
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = string.Format("F1({0}) may not be within the F2 sweep range ({1})", rtf.RTFFixedToneFrequency_kHz, rtf.RTFSweptFrequencyRange_kHz);
                    ConfigurationStatus = rtn;
                    return rtn;
                }

                List<Measurement> measurements = new List<Measurement>();
                List <DTPSweep> sweeps = new List<DTPSweep>();

                // Verify all Tx Ports are the same
                FrontPort txPort = state.TxPorts.Values.First();

                FrontPort rxPort = state.RxPorts.Values.First();
                // The receive switch comes from the first receive band in the front-end
                // configuration, and every sweep built below uses it.
                KeyValuePair<string, FrontEndConfiguration.RxBand> rxBand = Instrument.BPIM.FrontEnd.Configuration.RxBands.First();
                
                RxSwitch rxSwitch = rxBand.Value.Switch;

                foreach (FrontPort p in state.TxPorts.Values)
                {
                    if (p != txPort)
                    {
                        rtn.Configured = false;
                        rtn.ConfigurationErrorMessage = "Invalid port configuration. Only one transmit port can be used at a time. Please ensure all transmit bands are set to the same port";
                        ConfigurationStatus = rtn;
                        return rtn;
                    }
                }

                if (txPort != rxPort)
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = "Invalid port configuration. The Transmitter and Receiver must be on the same port for RTF measurements.";
                    ConfigurationStatus = rtn;
                    return rtn;
                }

                // A missing cable loss is written into the state as 0 dB so that later lookups by
                // port succeed; this changes the stored state.
                if (!state.TestPortCableLosses_dB.TryGetValue(txPort, out double txCableLoss))
                {
                    state.TestPortCableLosses_dB[txPort] = 0;
                }

                // Setpoint plus cable loss must fit each transmitter's power range from the first
                // band. With a 30 to 46 dBm range, a 45 dBm setpoint and a 2 dB loss give 47 and
                // fail. The message reports the larger of the two setpoints.
                if (!Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]) ||
                    !Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])) 
                {
                    rtn.Configured = false;
                    double tx  = (tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ) ? tx1.PowerSetpoint_dBm: tx2.PowerSetpoint_dBm;
                    rtn.ConfigurationErrorMessage = string.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm", tx, state.TestPortCableLosses_dB[txPort], Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm);
                    ConfigurationStatus = rtn;
                    return rtn;

                }

                // The order of the two writes depends on one test: does the new setpoint, plus the
                // cable loss the transmitter currently holds, fit the range? If so, the setpoint
                // is written first; otherwise the new loss is written first.
                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB))
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                }
                else
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                }

                // Same ordering rule for Tx2.
                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB))
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                }
                else
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                }

                // The receive-side cable loss also defaults to 0 dB when missing, before it is
                // passed to the transceiver.
                if (!state.TestPortCableLosses_dB.TryGetValue(rxPort, out double rxCableLoss))
                {
                    state.TestPortCableLosses_dB[rxPort] = 0;
                }

                Instrument.BPIM.Transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];

                Range monitorPortRange_kHz;
                // DTP sweeps are bounded by the receive monitor port range; an empty range means
                // the instrument cannot run RTF.
                if (!((Configuration)config).Rx.MonitorPortRange_kHz.IsEmpty)
                {
                    monitorPortRange_kHz = ((Configuration)config).Rx.MonitorPortRange_kHz;
                }
                else
                {
                    rtn.Configured = false;
                    rtn.ConfigurationErrorMessage = "Invalid Monitor Port Range. This instrument is not configured to support RTF";
                    ConfigurationStatus = rtn;
                    return rtn;
                }

                // Loop through all products supported by both instrument and RTF and generate sweeps
                foreach (Product p in rtf.RTFIMProducts)
                {
                    if (p != null)
                    {
                        if (!((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].Products.Contains(p.Name))
                        {
                            Instrument.LogToInstrument(string.Format("The connected RTF ({0}) does not support {1}", Instrument.BPIM.Transceiver.RangerModel, p.Name));
                            continue;
                        }
                        if (p.Type == ProductType.IM)
                        {
                            try
                            {

                                // Power per transmitter passed to the sweep is the setpoint plus
                                // the test port cable loss, matching the check above.
                                Dictionary<TransmitterID, double> rows = new Dictionary<TransmitterID, double>()
                                            {
                                                {TransmitterID.Tx1, tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort] },
                                                {TransmitterID.Tx2, tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort] },
                                            };

                                // Create DTP Sweep
                                if (rtf.RTFFixedToneFrequency_kHz <= rtf.RTFSweptFrequencyRange_kHz.Start)
                                {

                                    Range sweepRange_kHz = new Range(rtf.RTFSweptFrequencyRange_kHz.Start, rtf.RTFSweptFrequencyRange_kHz.End);
                                    Dictionary<TransmitterID, Range> sweepRanges_kHz = new Dictionary<TransmitterID, Range>()
                                    {
                                        {TransmitterID.Tx1, new Range(rtf.RTFFixedToneFrequency_kHz, rtf.RTFFixedToneFrequency_kHz)},
                                        {TransmitterID.Tx2, new Range(sweepRange_kHz)},
                                    };

                                    // Tx2 sweeps across the range while Tx1 holds the fixed tone.
                                    // Resolution comes from the ranger model's configuration, and
                                    // distance from CalculateMaxDistance_m.
                                    DTPSweep dtpSweepF2 = new DTPSweep(TransmitterID.Tx2, new Measurement(p, txPort, rxPort, rxSwitch), ((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].DTPSweepResolution_kHz, rtf.RTFFixedToneFrequency_kHz, sweepRange_kHz, monitorPortRange_kHz, rtf.RTFVelocityFactor, CalculateMaxDistance_m(rtf.RTFMaxDistance_m), rows) { InterpolatePeaks = Instrument.CustomFeatures.GalvorioPimFinder, CalculateProny = Instrument.CustomFeatures.GalvorioPimFinder };
                                    Instrument.LogToInstrument(string.Format("Created F2 DTPSweep: {0}", dtpSweepF2));
                                    // Each sweep uses 64 hardware averages.
                                    dtpSweepF2.HardwareAveraging = 64;
                                    sweeps.Add(dtpSweepF2);
                                }
                                // Create DTP Sweep - F1 Sweep
                                else if (rtf.RTFFixedToneFrequency_kHz >= rtf.RTFSweptFrequencyRange_kHz.End)
                                {
                                    Range sweepRange_kHz = new Range(rtf.RTFSweptFrequencyRange_kHz.Start, rtf.RTFSweptFrequencyRange_kHz.End);
                                    Dictionary<TransmitterID, Range> sweepRanges_kHz = new Dictionary<TransmitterID, Range>()
                                    {
                                        {TransmitterID.Tx1, new Range(sweepRange_kHz)},
                                        {TransmitterID.Tx2, new Range(rtf.RTFFixedToneFrequency_kHz, rtf.RTFFixedToneFrequency_kHz)}
                                    };

                                    // Mirror case: Tx1 sweeps while Tx2 holds the fixed tone.
                                    DTPSweep dtpSweepF1 = new DTPSweep(TransmitterID.Tx1, new Measurement(p, txPort, rxPort, rxSwitch), ((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].DTPSweepResolution_kHz, rtf.RTFFixedToneFrequency_kHz, sweepRange_kHz, monitorPortRange_kHz, rtf.RTFVelocityFactor, CalculateMaxDistance_m(rtf.RTFMaxDistance_m), rows) { InterpolatePeaks = Instrument.CustomFeatures.GalvorioPimFinder, CalculateProny = Instrument.CustomFeatures.GalvorioPimFinder };
                                    Instrument.LogToInstrument(string.Format("Created F1 DTPSweep: {0}", dtpSweepF1));
                                    dtpSweepF1.HardwareAveraging = 64;
                                    sweeps.Add(dtpSweepF1);
                                }
                                else
                                {
                                    Instrument.LogToInstrument("Error creating DTPSweep: Fixed Tone ({0}) may not be within the sweep range ({1})", rtf.RTFFixedToneFrequency_kHz, rtf.RTFSweptFrequencyRange_kHz);
                                }
                            }
                            catch (PIMSweep.RxRangeException e)
                            {
                                Instrument.LogToInstrument(string.Format("Error creating F2 DTPSweep: {0}", e));
                            }
                        }
                    }
                }

                // The new list replaces the old one and the run restarts from the first sweep.
                m_sweeps = sweeps;
                m_sweepIndex = 0;

                if (m_sweeps.Count > 0)
                {
                    FrontPort firstRxPort = m_sweeps[0].Measurement.RxPort;

                    // Verify all Rx Ports are the same
                    foreach (DTPSweep sweep in m_sweeps)
                    {
                        if (sweep.Measurement.RxPort != firstRxPort)
                        {
                            rtn.Configured = false;
                            rtn.ConfigurationErrorMessage = "Invalid port configuration. Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                            ConfigurationStatus = rtn;
                            return rtn;
                        }

                        // Sweeps with more than 200 points get a notice that enhanced data will be
                        // unavailable for that product; the sweep itself still runs.
                        if (sweep.PointCount > 200)
                        {
                            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "Enhanced Data Unavailable", "Distance to PIM Enhanced Data Unavailable", string.Format("Enhanced data will be unavailable for {0} with the current settings. Reduce max distance or sweep range if enhanced data is required", sweep.Measurement.Product.Name)));
                        }
                    }
                }

                // RTFCalibrated starts true, and the loop below clears it if any sweep needs
                // calibration within the configured duration.
                rtn.Configured = true;
                RTFCalibrated = true;

                // Update measurement data metadata
                outData.Metadata[0] = new MeasurementMetadata(MeasurementType.RL, null, 1, false, new Range(0, state.RTF.RTFMaxDistance_m), null, null);
                for (int i = 0; i < m_sweeps.Count; i++)
                {
                    Product p = m_sweeps[i].Measurement.Product;
                    outData.Metadata[i + 1] = new MeasurementMetadata(MeasurementType.PIM, p, m_sweeps[i].PointCount, false, new Range(0, state.RTF.RTFMaxDistance_m), m_sweeps[i].TxSweepID, m_sweeps[i].TxStep_kHz);
                    
                    if(Instrument.BPIM.Transceiver.Sweeper.DtpCalibration.CalibrationRequired(m_sweeps[i], ((Configuration)config).RTF[Instrument.BPIM.Transceiver.RangerModel].DTPCalDuration_hrs))
                    {
                        RTFCalibrated = false;
                    }

                }

                // When sweeps exist, the ports and switch are taken from the first sweep;
                // otherwise the state ports chosen above are applied.
                if (m_sweeps.Count > 0)
                {
                    txPort = m_sweeps[0].Measurement.Tx1Port;
                    rxPort = m_sweeps[0].Measurement.RxPort;
                    rxSwitch = m_sweeps[0].Measurement.RxSwitch;
                }

                Instrument.BPIM.SetPorts(txPort, rxPort, rxSwitch);
            }

            // Metadata is published after the lock is released, and only then is the result stored
            // as the configuration status.
            OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
            ConfigurationStatus = rtn;

            return rtn;
        }

        /// <summary>
        /// Starts the ranger's return-loss sweep from the RTF settings. Synths are disabled first,
        /// and the distance passes through CalculateMaxDistance_m (50 m becomes 120 m). Progress
        /// then arrives through OnRangerRLProgress, and the DTP sweeps start from
        /// OnRangerRLStopped.
        /// </summary>
        private void StartRLSweep()
        {
            Instrument.BPIM.Transceiver.EnableSynths(false);

            BPIMState state = Instrument.Use == InstrumentUse.Lab ? Instrument.State : Instrument.ProductionState;

            Range sweepRange_kHz = state.RTF.RTFRLFrequencyRange_kHz;
            double maxDistance_m = CalculateMaxDistance_m(state.RTF.RTFMaxDistance_m);
            double velocityFactor = state.RTF.RTFVelocityFactor;

            SweepProgress = 0;
            SweepState = RTFSweepState.RL;
            m_sweepIndex = 0;
            Instrument.BPIM.Transceiver.StartRLSweep(sweepRange_kHz, maxDistance_m, velocityFactor, true, false, true, Instrument.CustomFeatures.GalvorioPimFinder, Instrument.CustomFeatures.GalvorioPimFinder);
        }

        /// <summary>
        /// Marks the mode idle before asking the transceiver to stop the RL sweep.
        /// </summary>
        private void StopRLSweep()
        {
            SweepState = RTFSweepState.Idle;
            Instrument.BPIM.Transceiver.StopRLSweep();
        }

        /// <summary>
        /// Starts the first DTP sweep; later sweeps are started by OnDTPResult. It returns quietly
        /// when there are no sweeps, and reports and returns when the mode is unconfigured or the
        /// sweeper is busy. If any sweep needs a DTP calibration, the run fails through SweepFailed
        /// before any hardware is powered.
        /// </summary>
        private void StartSweeping()
        {
            if (m_sweeps.Count < 1)
            {
                return;
            }

            if (!ConfigurationStatus.Configured)
            {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage));
                Instrument.LogToInstrument(string.Format("[RTFMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured. {0}", ConfigurationStatus.ConfigurationErrorMessage));
                return;
            }

            if (Instrument.BPIM.Transceiver.Sweeper.Running)
            {
                Instrument.LogToInstrument("[RTFMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }
            
            string rangerModel = Instrument.BPIM.Transceiver.RangerModel;

            foreach(DTPSweep s in m_sweeps)
            {
                if(Instrument.BPIM.Transceiver.Sweeper.DtpCalibration.CalibrationRequired(s, ((Configuration)Instrument.BPIM.Transceiver.Configuration).RTF[rangerModel].DTPCalDuration_hrs))
                {
                    RTFCalibrated = false;
                    SweepFailed(new Exception("DTP Calibration required for this sweep"));
                    return;
                }
            }

            // Synths get 20 ms after enabling. Calibration is then attached, both transmitters are
            // switched on, and 200 ms more passes before the sweep starts. OnDTPResult and
            // StartDTPCalibration use the same sequence.
            Instrument.BPIM.Transceiver.EnableSynths(true);
            Thread.Sleep(20);

            try
            {
                m_sweepIndex = 0;
                SweepState = RTFSweepState.DTP;
                SweepProgress = 0;

                // The stored DTP calibration for this sweep is attached before the sweep starts.
                m_sweeps[m_sweepIndex].Calibration = Instrument.BPIM.Transceiver.Sweeper.DtpCalibration.GetSweepCalibration(m_sweeps[m_sweepIndex], ((Configuration)Instrument.BPIM.Transceiver.Configuration).RTF[rangerModel].DTPCalDuration_hrs);
                Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx1, true);
                Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx2, true);

                Thread.Sleep(200);

                Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
            }
            catch (Exception e)
            {
                SweepFailed(e);
            }
        }

        /// <summary>
        /// Stops whichever phase SweepState names. An RL sweep is stopped at the ranger only,
        /// leaving transmitters and synths as they are. Otherwise the DTP sweeper is stopped, the
        /// transmitters are turned off, the synths are disabled 20 ms later and the mode becomes
        /// idle. Reset, Deactivate and Configure call it while holding m_lock.
        /// </summary>
        public void StopSweeping()
        {
            Instrument.LogToInstrument(string.Format("[RTFMode] Stop sweeping. SweepState: {0}", SweepState));

            if (SweepState == RTFSweepState.RL)
            {
                StopRLSweep();
            }
            else
            {
                Instrument.BPIM.Transceiver.Sweeper.StopSweep();
                SetTxOff();
                Thread.Sleep(20);
                Instrument.BPIM.Transceiver.EnableSynths(false);
                SweepState = RTFSweepState.Idle;
            }
        }

        /// <summary>
        /// Turns a ranger RL result into segment 0. The standard track is the periodogram. The
        /// enhanced track is the modified covariance result, kept only when its fault magnitude is
        /// within 10 dB of the standard one; Prony results are kept under the same rule. The peak
        /// comes from the enhanced track when it was kept, otherwise from the standard track. Any
        /// exception ends the run through SweepFailed.
        /// </summary>
        private void OnRangerRLResult(Reflectometer reflectometer, Reflectometer.ReflectometerResult rlResult)
        {
            BPIMState state = Instrument.Use == InstrumentUse.Lab ? Instrument.State : Instrument.ProductionState;

            bool isEnhanced = true;
            try
            {
                // An empty or missing result set is ignored without ending or failing the run.
                if (rlResult.Results == null || rlResult.Results.Count == 0)
                {
                    return;
                }

                // Reset results
                m_rlResults[RtfResultsType.Standard] = rlResult.Results[EstimatorResultsType.Periodogram];
                m_rlResults[RtfResultsType.Enhanced] = null;
                m_rlResults[RtfResultsType.Prony] = null;

                // Hack alert:
                // If the two processing results differ by more than 10dB, then something went wrong with the processing
                // ignore the enhanced track for this data. "ModifiedCovariance" should really be "Enhanced", but for backwards compatibility, it can't be changed
                if (rlResult.Results.ContainsKey(EstimatorResultsType.ModifiedCovariance))
                {
                    // The offset must be strictly below 10 dB. For example, a standard magnitude
                    // of -20 and an enhanced one of -27 differ by 7 and are kept, while -35
                    // differs by 15 and is rejected with a notification.
                    double rlOffset = Math.Abs(rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - rlResult.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag);
                    if (rlOffset < 10)
                    {
                        m_rlResults[RtfResultsType.Enhanced] = rlResult.Results[EstimatorResultsType.ModifiedCovariance];
                    }
                    else
                    {
                        Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "Enhanced trace unavailable", "Return Loss enhanced data is unavailable for this measurement", string.Format("Enhanced result and standard result differ by {0}dB", rlOffset)));
                        Instrument.LogToInstrument(string.Format("[RTF Mode - OnRangerRLResult] Magnitude of ModifiedCovarience Error {0}. Standard - ", rlOffset) + string.Format("{0}, Modified Covariance - ", rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag) + string.Format("{0}", rlResult.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag));
                    }
                }

                // Prony results are considered only when the GalvorioPimFinder feature is on.
                if (Instrument.CustomFeatures.GalvorioPimFinder && rlResult.Results.ContainsKey(EstimatorResultsType.Prony))
                {
                    double rlOffset = Math.Abs(rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - rlResult.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag);
                    if (rlOffset < 10)
                    {
                        m_rlResults[RtfResultsType.Prony] = rlResult.Results[EstimatorResultsType.Prony];
                    }
                    else
                    {
                        Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "Enhanced trace unavailable", "Return Loss enhanced data is unavailable for this measurement", string.Format("Enhanced mode 2 result and standard result differ by {0}dB", rlOffset)));
                        Instrument.LogToInstrument(string.Format("[RTF Mode - OnRangerRLResult] Magnitude of Prony Error {0}. Standard - ", rlOffset) + string.Format("{0}, Prony - ", rlResult.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag) + string.Format("{0}", rlResult.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag));
                    }
                }

                MeasurementData outData = new MeasurementData(false);

                // Update peak data
                IEstimatorResults results = m_rlResults[RtfResultsType.Enhanced];
                // Without an accepted enhanced result, the peak comes from the standard result and
                // the metadata is marked as not enhanced.
                if (results == null)
                {
                    results = m_rlResults[RtfResultsType.Standard];
                    isEnhanced = false;
                }

                // Create peak - BPIM RL behavior
                double distance = results.DistanceToFault_m;
                // Faults inside the alias window at the far end are reported at 0 m. For example,
                // with a 200 m maximum, anything beyond 198 m becomes 0.
                double rangerMax = (state.RTF.RTFMaxDistance_m - (state.RTF.RTFMaxDistance_m * ALIAS_WINDOW));
                if (distance > rangerMax)
                {
                    distance = 0;
                }
                double magnitude = results.MagnitudeOfFault_logMag;

                Instrument.LogToInstrument("RTF RL Result: distance={0}, magnitude={1} ({2})", distance, magnitude, isEnhanced ? "Enhanced" : "Standard");

                // Set metadata
                Dictionary<TransmitterID, MeasurementPoint.TxData> txDataCollection = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
                // Every point carries the current on state, frequency, setpoint and temperature of
                // both transmitters.
                txDataCollection.Add(TransmitterID.Tx1, new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Temperature_degC));
                txDataCollection.Add(TransmitterID.Tx2, new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Temperature_degC));

                // Save S11 track
                List<MeasurementPoint> points = new List<MeasurementPoint>();
                // The main S11 trace always comes from the standard result, whichever result
                // supplied the peak.
                foreach (KeyValuePair<double, double> kvp in m_rlResults[RtfResultsType.Standard].Points)
                {
                    points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                }
                Segment<MeasurementPoint> s11 = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                outData.Points.Add(0, s11);

                // Create peak
                MeasurementPoint peak = new MeasurementPoint(distance, magnitude, txDataCollection);
                outData.PeakRL = peak;

                // Create Enhanced track if results are not null
                if (m_rlResults[RtfResultsType.Enhanced] != null)
                {
                    points = new List<MeasurementPoint>();
                    foreach (KeyValuePair<double, double> kvp in m_rlResults[RtfResultsType.Enhanced].Points)
                    {
                        points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                    }
                    s11 = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                    outData.EnhancedPoints.Add(0, s11);

                    // Create peak points for discrete peaks based on min threshold
                    points = new List<MeasurementPoint>();
                    // Discrete peaks are taken from the enhanced result against the RL reference
                    // level in the state.
                    foreach (KeyValuePair<double, double> kvp in m_rlResults[RtfResultsType.Enhanced].GetPeaks(state.RTF.RTFRLReference_dB))
                    {
                        points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                    }
                    s11 = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                    outData.PeakPoints.Add(0, s11);
                }

                // Create Prony track if results are not null
                if (Instrument.CustomFeatures.GalvorioPimFinder && m_rlResults[RtfResultsType.Prony] != null)
                {
                    points = new List<MeasurementPoint>();
                    foreach (KeyValuePair<double, double> kvp in m_rlResults[RtfResultsType.Prony].Points)
                    {
                        points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                    }
                    s11 = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                    outData.PronyPoints.Add(0, s11);
                }

                // The point count is that of the S11 track, not of the peak or Prony list built
                // after it.
                outData.Metadata[0] = new MeasurementMetadata(MeasurementType.RL, null, outData.Points[0].Items.Count, isEnhanced, new Range(0, state.RTF.RTFMaxDistance_m), null, null);

                // An RL result ends the run only when no DTP sweeps are configured; otherwise
                // OnRangerRLStopped goes on to StartSweeping.
                outData.Finished = false;
                if (m_sweeps.Count == 0)
                {
                    outData.Finished = true;
                }

                OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
            }
            catch (Exception e)
            {
                SweepFailed(e);
                return;
            }
        }

        /// <summary>
        /// Copies the ranger's percentage into SweepProgress while the RL sweep runs.
        /// </summary>
        private void OnRangerRLProgress(Reflectometer reflectometer, Reflectometer.ReflectometerProgress progress)
        {
            Console.WriteLine("[RTFMode] OnRangerRLProgress {0}", progress.PercentComplete);
            SweepProgress = progress.PercentComplete;
        }

        /// <summary>
        /// Called when the ranger's RL sweep ends, whether cancelled or not. It marks the mode
        /// idle, copies the RL log if logging is on, then starts the DTP sweeps; StartSweeping
        /// returns at once when there are none.
        /// </summary>
        private void OnRangerRLStopped(object sender, StoppedEventArgs e)
        {
            Instrument.LogToInstrument("[RTFMode] OnRangerRLStopped. Cancelled = {0}", e.Canceled);

            SweepState = RTFSweepState.Idle;
            CopyReflectometerLog();
            StartSweeping();
        }

        /// <summary>
        /// Handles intermediate sweeper events. Args that are not PIM sweep args are ignored, an
        /// exception fails the run, and otherwise only SweepProgress is updated; final DTP data
        /// arrives through OnDTPResult.
        /// </summary>
        private void OnSweepResult(object sender, SweepEventArgs e)
        {
            PIMSweepEventArgs pimSweepEventArgs = e as PIMSweepEventArgs;
            if (pimSweepEventArgs == null)
            {
                return;
            }

            if (pimSweepEventArgs.Exception != null)
            {
                SweepFailed(pimSweepEventArgs.Exception);
            }
            else
            {
                Console.WriteLine("[RTF OnSweepResult] Sweep Number - {0}, Progress - {1}, Finished - {2}", pimSweepEventArgs.SweepNumber, pimSweepEventArgs.Progress, pimSweepEventArgs.Finished);

                SweepProgress = pimSweepEventArgs.Progress;
            }
        }

        
        /// <summary>
        /// Handles a finished DTP sweep. It turns off the hardware, drops results from stale sweeps
        /// and builds the PIM tracks for segment m_sweepIndex + 1, applying the same 10 dB
        /// acceptance as the RL handler. It then either finishes the run or advances m_sweepIndex
        /// and starts the next sweep. The measurement is published after the lock is released.
        /// </summary>
        private void OnDTPResult(object sender, DTPSweepEventArgs e)
        {
            // The log is copied before m_sweepIndex changes, so the file is named after the
            // product of the sweep that just finished.
            CopySweeperLog(false);

            if (e == null)
            {
                return;
            }

            if (e.Exception != null)
            {
                SweepFailed(e.Exception);
                return;
            }
            
            BPIMState state = Instrument.Use == InstrumentUse.Lab ? Instrument.State : Instrument.ProductionState;



            Instrument.LogToInstrument("[OnDTPResult] Sweep finished - {0}", e.SweepNumber);
            try
            {
                MeasurementData outData = new MeasurementData(false);

                lock (m_lock)
                {
                    try
                    {
                        // Transmitters and synths are turned off after every sweep, even one that
                        // is followed by another; a lost connection while doing so is ignored.
                        SetTxOff();
                        Thread.Sleep(20);
                        Instrument.BPIM.Transceiver.EnableSynths(false);
                    }
                    catch (ConnectionException) { /* ignore */ }

                    // The sweeper's SweepNumber has already moved past the sweep that produced
                    // this result, so a current result equals SweepNumber - 1. For example, result
                    // 7 with the counter at 8 is used, while result 6 is dropped and nothing is
                    // published.
                    if (e.SweepNumber != Instrument.BPIM.Transceiver.Sweeper.SweepNumber - 1)
                    {
                        //Can ignore an old sweep that was stopped
                        return;
                    }

                    Product p = m_sweeps[m_sweepIndex].Measurement.Product;

                    bool isEnhanced = true;
                    // Update peak data
                    m_pimResults[RtfResultsType.Standard] = e.Results[EstimatorResultsType.Periodogram];
                    m_pimResults[RtfResultsType.Enhanced] = null;
                    m_pimResults[RtfResultsType.Prony] = null;

                    // Hack alert:
                    // If the two processing results differ by more than 10dB, then something went wrong with the processing
                    // ignore the enhanced track for this data. "ModifiedCovariance" should really be "Enhanced", but for backwards compatibility, it can't be changed
                    if (e.Results.ContainsKey(EstimatorResultsType.ModifiedCovariance))
                    {
                        // Here a difference of exactly 10 dB is still accepted (<=), whereas the
                        // RL handler requires strictly less than 10.
                        double rlOffset = Math.Abs(e.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - e.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag);
                        if (rlOffset <= 10)
                        {
                            m_pimResults[RtfResultsType.Enhanced] = e.Results[EstimatorResultsType.ModifiedCovariance];
                        }
                        else
                        {
                            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "Enhanced trace unavailable", string.Format("{0} enhanced data is unavailable for this measurement", p.Name) , string.Format("Enhanced result and standard result differ by {0}dB", rlOffset)));
                            Instrument.LogToInstrument(string.Format("[RTF Mode - OnDTPResult] Magnitude of ModifiedCovarience Error {0}. Standard - ", rlOffset) + string.Format("{0}, Modified Covariance - ", e.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag) + string.Format("{0}", e.Results[EstimatorResultsType.ModifiedCovariance].MagnitudeOfFault_logMag));
                        }
                    }

                    // Prony results are used only with the GalvorioPimFinder feature and only
                    // within 10 dB of the standard magnitude.
                    if (Instrument.CustomFeatures.GalvorioPimFinder && e.Results.ContainsKey(EstimatorResultsType.Prony))
                    {
                        double rlOffset = Math.Abs(e.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag - e.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag);
                        if (rlOffset <= 10)
                        {
                            m_pimResults[RtfResultsType.Prony] = e.Results[EstimatorResultsType.Prony];
                        }
                        else
                        {
                            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "Enhanced trace unavailable", string.Format("{0} enhanced data is unavailable for this measurement", p.Name), string.Format("Enhanced mode 2 result and standard result differ by {0}dB", rlOffset)));
                            Instrument.LogToInstrument(string.Format("[RTF Mode - OnDTPResult] Magnitude of Prony Error {0}.Standard - ", rlOffset) + string.Format("{0}, Prony - ", e.Results[EstimatorResultsType.Periodogram].MagnitudeOfFault_logMag) + string.Format("{0}", e.Results[EstimatorResultsType.Prony].MagnitudeOfFault_logMag));
                        }
                    }

                    // The peak comes from the enhanced result when it was accepted, otherwise from
                    // the standard result, and isEnhanced records which one.
                    IEstimatorResults results = m_pimResults[RtfResultsType.Enhanced];
                    if (results == null)
                    {
                        results = m_pimResults[RtfResultsType.Standard];
                        isEnhanced = false;
                    }

                    // Create peak - BPIM PIM behavior
                    double distance = results.DistanceToFault_m;
                    // Same alias cut-off as for RL: with a 100 m maximum, a fault beyond 99 m is
                    // reported at 0.
                    double rangerMax = (state.RTF.RTFMaxDistance_m - (state.RTF.RTFMaxDistance_m * ALIAS_WINDOW));
                    if (distance > rangerMax)
                    {
                        distance = 0;
                    }
                    double magnitude_dBm = results.MagnitudeOfFault_logMag;

                    Instrument.LogToInstrument("RTF DTP Result: distance={0}, magnitude={1} ({2})", distance, magnitude_dBm, isEnhanced ? "Enhanced" : "Standard");

                    // Set metadata
                    Dictionary<TransmitterID, MeasurementPoint.TxData> txDataCollection = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
                    txDataCollection.Add(TransmitterID.Tx1, new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Temperature_degC));
                    txDataCollection.Add(TransmitterID.Tx2, new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Temperature_degC));

                    // Save PIM track
                    List<MeasurementPoint> points = new List<MeasurementPoint>();
                    MeasurementPoint peak = new MeasurementPoint(distance, magnitude_dBm, txDataCollection);
                    // The main PIM trace always uses the standard result's points.
                    foreach (KeyValuePair<double, double> kvp in m_pimResults[RtfResultsType.Standard].Points)
                    {
                        points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                    }
                    Segment<MeasurementPoint> dtp = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                    outData.Points.Add(m_sweepIndex + 1, dtp);
                    // The peak is stored under the sweep's product, so each product keeps its own
                    // peak across sweeps.
                    outData.Peak[p] = peak;

                    // Create Enhanced track if results are not null
                    if (m_pimResults[RtfResultsType.Enhanced] != null)
                    {
                        points = new List<MeasurementPoint>();
                        foreach (KeyValuePair<double, double> kvp in m_pimResults[RtfResultsType.Enhanced].Points)
                        {
                            points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                        }
                        dtp = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                        outData.EnhancedPoints.Add(m_sweepIndex + 1, dtp);

                        // Create peak points for discrete peaks based on min threshold
                        points = new List<MeasurementPoint>();
                        // Discrete peaks are taken from the enhanced result against the PIM
                        // reference level in the state.
                        foreach (KeyValuePair<double, double> kvp in m_pimResults[RtfResultsType.Enhanced].GetPeaks(state.RTF.RTFPIMReference_dBm))
                        {
                            points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                        }
                        dtp = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                        outData.PeakPoints.Add(m_sweepIndex + 1, dtp);
                    }

                    // Create Prony track if results are not null
                    if (Instrument.CustomFeatures.GalvorioPimFinder && m_pimResults[RtfResultsType.Prony] != null)
                    {
                        points = new List<MeasurementPoint>();
                        foreach (KeyValuePair<double, double> kvp in m_pimResults[RtfResultsType.Prony].Points)
                        {
                            points.Add(new MeasurementPoint(kvp.Key, kvp.Value, txDataCollection));
                        }
                        dtp = new Segment<MeasurementPoint>(points, 0, points.Count - 1, 0);
                        outData.PronyPoints.Add(m_sweepIndex + 1, dtp);
                    }


                    // The point count is that of the PIM track, not of the peak or Prony list
                    // built after it.
                    outData.Metadata[m_sweepIndex + 1] = new MeasurementMetadata(MeasurementType.PIM, p, outData.Points[m_sweepIndex + 1].Items.Count, isEnhanced, new Range(0, state.RTF.RTFMaxDistance_m), m_sweeps[m_sweepIndex].TxSweepID, m_sweeps[m_sweepIndex].TxStep_kHz);
                    // The last sweep marks the data finished and the mode idle. Otherwise the next
                    // sweep is powered up with the same 20 ms and 200 ms waits as StartSweeping,
                    // and its own result arrives here again.
                    if (m_sweepIndex == m_sweeps.Count - 1)
                    {
                        outData.Finished = true;
                        SweepState = RTFSweepState.Idle;
                    }
                    else
                    {
                        m_sweepIndex++;
                        try 
                        {
                            Instrument.BPIM.Transceiver.EnableSynths(true);
                            Thread.Sleep(20);

                            string rangerModel = Instrument.BPIM.Transceiver.RangerModel;
                            m_sweeps[m_sweepIndex].Calibration = Instrument.BPIM.Transceiver.Sweeper.DtpCalibration.GetSweepCalibration(m_sweeps[m_sweepIndex], ((Configuration)Instrument.BPIM.Transceiver.Configuration).RTF[rangerModel].DTPCalDuration_hrs);
                            Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx1, true);
                            Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx2, true);

                            Thread.Sleep(200);

                            Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                        }
                        catch (Exception ex)
                        {
                            // A failure starting the next sweep fails the run, but the data
                            // already gathered for this sweep is still published below.
                            SweepFailed(ex);
                        }
                    }
                    
                }

                OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
            }
            catch (Exception ex)
            {
                // Errors while building the result, including a missing periodogram entry, end the
                // run through SweepFailed.
                SweepFailed(ex);
            }
        }

        /// <summary>
        /// Ends a run after any error. The hardware is turned off (connection errors ignored), and
        /// a finished MeasurementData carrying the exception is published. A notification then
        /// shows the exception message, with the inner exception's message (or empty text) as its
        /// detail.
        /// </summary>
        private void SweepFailed(Exception ex)
        {
            Instrument.LogToInstrument(string.Format("[RTFMode] Sweep Failed - {0}", ex.ToString()));
            
            try
            {
                SetTxOff();
                Thread.Sleep(20);
                Instrument.BPIM.Transceiver.EnableSynths(false);
            }
            catch (ConnectionException) { /* ignore */ }

            MeasurementData outData = new MeasurementData(false);
            outData.Finished = true;
            OnMeasurement(new MeasurementEventArgs(ModeID, outData, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, ex));


            string description = ex.InnerException == null ? "" : ex.InnerException.Message;
            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "RTF Sweep Failed", ex.Message, description));
            SweepState = RTFSweepState.Idle;
        }

        /// <summary>
        /// Begins calibrating every configured sweep in turn. It returns false with a notification
        /// when the mode is unconfigured, while the sweeper runs, or when there are no sweeps.
        /// Otherwise it powers the synths and transmitters with the same 20 ms and 200 ms waits as
        /// a measurement and starts calibrating the first sweep; OnDTPCalibrationResult chains the
        /// rest.
        /// </summary>
        public override bool StartDTPCalibration()
        {
            if (!ConfigurationStatus.Configured)
            {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "DTP Calibration Error", "Unable to perform DTP Calibration", "RTF Mode needs to be configured correctly before DTP calibration can be performed"));
                return false;
            }

            if (Instrument.BPIM.Transceiver.Sweeper.Running)
            {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "DTP Calibration Error", "Unable to perform DTP Calibration", "DTP calibration cannot be performed while a sweep is in progress"));
                return false;
            }

            if (m_sweeps.Count < 1)
            {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Message, "DTP Calibration Error", "Unable to perform DTP Calibration", "No valid IM products selected for calibration"));
                return false;
            }

            Instrument.BPIM.Transceiver.EnableSynths(true);
            Thread.Sleep(20);

            Instrument.LogToInstrument("Starting DTP Calibration - Sweep 1 of {0}", m_sweeps.Count);

            m_sweepIndex = 0;
            SweepState = RTFSweepState.Calibration;
            SweepProgress = 0;
            Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx1, true);
            Instrument.SetTxOn(null, Gardezo.Platform.Pim.TransmitterID.Tx2, true);

            Thread.Sleep(200);

            Instrument.BPIM.Transceiver.Sweeper.StartDTPCalibration(m_sweeps[m_sweepIndex]);
            return true;
        }

        /// <summary>
        /// Advances the calibration chain. On error, it notifies, turns the hardware off and
        /// abandons the remaining sweeps, leaving RTFCalibrated unchanged. Between sweeps the
        /// transmitters stay on; after the last one, the hardware goes off and RTFCalibrated is
        /// set. With three sweeps, for example, results for indices 0 and 1 start "Sweep 2 of 3"
        /// and "Sweep 3 of 3", and the third result completes the run.
        /// </summary>
        private void OnDTPCalibrationResult(object sender, DTPCalibrationEventArgs e)
        {
            // The log copy happens before m_sweepIndex is advanced, so it names the product whose
            // calibration just finished.
            CopySweeperLog(true);

            if (e.Exception != null)
            {
                string description = e.Exception.InnerException == null ? "" : e.Exception.InnerException.Message;
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "DTP Calibration Failed", e.Exception.Message, description));
                Instrument.LogToInstrument(string.Format("DTP Calibration Failed. {0}", e.Exception.ToString()));
                
                try
                {
                    SetTxOff();
                    Thread.Sleep(20);
                    Instrument.BPIM.Transceiver.EnableSynths(false);
                }
                catch (ConnectionException) { /* ignore */ }

                m_sweepIndex = 0;
                SweepState = RTFSweepState.Idle;
                return;
            }

            m_sweepIndex++;
            if (m_sweepIndex < m_sweeps.Count)
            {
                Instrument.LogToInstrument("Starting DTP Calibration - Sweep {0} of {1}", m_sweepIndex + 1, m_sweeps.Count);
                Instrument.BPIM.Transceiver.Sweeper.StartDTPCalibration(m_sweeps[m_sweepIndex]);
                return;
            }

            try
            {
                SetTxOff();
                Thread.Sleep(20);
                Instrument.BPIM.Transceiver.EnableSynths(false);
            }
            catch (ConnectionException) { /* ignore */ }

            m_sweepIndex = 0;
            RTFCalibrated = true;
            SweepState = RTFSweepState.Idle;
        }

        /// <summary>
        /// Adds a 20 m margin to the requested distance, with a floor of 120 m. For example, 50 m
        /// gives max(70, 120) = 120 m, and 150 m gives 170 m.
        /// </summary>
        private double CalculateMaxDistance_m(double range_m)
        {
            return Math.Max(range_m + 20, 120);
        }

        /// <summary>
        /// When RTF sweep logging is on, copies the sweeper's log file into its own folder under a
        /// new name carrying the product and a timestamp, with _Calibration_ added for calibration
        /// runs. Any copy error is swallowed so that logging never interrupts a sweep.
        /// </summary>
        private void CopySweeperLog(bool calibrationSweep)
        {
            if (Instrument.RTFSweepLoggingEnabled)
            {
                // Wait for file to be written
                Thread.Sleep(100);

                // Reads m_sweeps[m_sweepIndex], so callers invoke this before advancing the index.
                string product = m_sweeps[m_sweepIndex].Measurement.Product.Name;

                string outDir = Path.GetDirectoryName(Instrument.BPIM.Transceiver.Sweeper.LogFileName);
                string outFileName;

                if (calibrationSweep)
                {
                    outFileName = Path.GetFileNameWithoutExtension(Instrument.BPIM.Transceiver.Sweeper.LogFileName) + "_Calibration_" + product + "_" + DateTimeFilename.Now + ".txt";
                }
                else
                {
                    outFileName = Path.GetFileNameWithoutExtension(Instrument.BPIM.Transceiver.Sweeper.LogFileName) + "_" + product + "_" + DateTimeFilename.Now + ".txt";
                }
                
                try
                {
                    File.Copy(Instrument.BPIM.Transceiver.Sweeper.LogFileName, Path.Combine(outDir, outFileName));
                    Instrument.LogToInstrument(string.Format("Copying DTP log file from {0} to {1}", Instrument.BPIM.Transceiver.Sweeper.LogFileName, Path.Combine(outDir, outFileName)));
                }
                catch { }
            }
        }

        /// <summary>
        /// When RTF sweep logging is on, copies the ranger's RL log into its own folder with a
        /// timestamp added to the name; any copy error is swallowed.
        /// </summary>
        private void CopyReflectometerLog()
        {
            if (Instrument.RTFSweepLoggingEnabled)
            {
                string outDir = Path.GetDirectoryName(Instrument.BPIM.Transceiver.RLLogFileName);

                string outFileName = Path.GetFileNameWithoutExtension(Instrument.BPIM.Transceiver.RLLogFileName) + "_" + DateTimeFilename.Now + ".txt";

                try
                {
                    File.Copy(Instrument.BPIM.Transceiver.RLLogFileName, Path.Combine(outDir, outFileName));
                    
                    Instrument.LogToInstrument(string.Format("Copying RL log file from {0} to {1}", Instrument.BPIM.Transceiver.RLLogFileName, Path.Combine(outDir, outFileName)));
                }
                catch
                {
                }
            }
        }
    }
}
