/*
 * Runs the instrument's receive-only spectrum sweep: it turns the requested receive range into one
 * sweep per overlapping receive band, drives the transceiver's sweeper through them in turn, and
 * publishes each received point as measurement data. Configure validates ports, transmit power and
 * tone frequencies, programs the hardware and builds m_sweeps and per-sweep metadata before any
 * sweep can start. OnSweepResult is the sweeper's event handler; it advances through m_sweeps,
 * then loops forever in development use or marks the data finished after one pass in production
 * use, where Trigger starts each pass. Sweep indexes, m_sweeps and the mode's measurement data are
 * shared between caller threads and the sweeper callback under m_lock.
 */
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Mirotix.Platform.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Mirotix.IQACore;
using Mirotix.Platform.Plots;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Development use restarts sweeping automatically after configuration, reset and resume, while
    /// production use sweeps only once per Trigger call.
    /// </summary>
    class SpectrumMonitorMode : Mode
    {
        /// <summary>
        /// Position of the running sweep in m_sweeps; it is also the key under which points are
        /// published, matching the metadata index written by Configure.
        /// </summary>
        int m_sweepIndex = 0;
        /// <summary>
        /// Position of the next accepted point within the current sweep; spur points that are
        /// dropped do not advance it.
        /// </summary>
        int m_pointIndex;
        /// <summary>
        /// Transmitter on-states captured by PauseMeasurements so ResumeMeasurements can restore
        /// them.
        /// </summary>
        bool m_tx1On;
        bool m_tx2On;
        /// <summary>
        /// Built by Configure with one entry per receive band that overlaps the sweep range;
        /// StartSweeping indexes it from 0, so it must be non-empty whenever the configuration
        /// reports success.
        /// </summary>
        List<RxSweep> m_sweeps = new List<RxSweep>();
        /// <summary>
        /// Guards m_sweeps, both indexes and the measurement data against the sweeper callback;
        /// Monitor locks are reentrant, so methods that lock again (such as ResetPeaks from
        /// StartSweeping) do not deadlock.
        /// </summary>
        object m_lock = new object();

        public SpectrumMonitorMode(Instrument instrument)
            : base(ModeID.SpectrumMonitor, instrument)
        {
        }

        public override void Activate()
        {
            // Subscribed here and removed in Deactivate, so results only reach this mode while it
            // is active.
            Instrument.BPIM.Transceiver.Sweeper.Result += OnSweepResult;


            // Development use reads the interactive state, any other use reads the production
            // state; the same choice is repeated in each method that needs the settings.
            BPIMState state = Instrument.Use == Use.Development ? Instrument.State : Instrument.ProductionState;
            Instrument.BPIM.Transceiver.EnableRxSynths(true);
            //activate
            if (state.LowNoiseSpectrumMonitor)
            {
                // Low-noise monitoring keeps the transmitters shut down so only the receive path
                // is active.
                Instrument.ShutDownTransmitters();

            }
            else
            {

                // If either transmitter is off, both are powered and biased before their
                // synthesisers are enabled.
                if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].State == TxState.Off)
                {
                    Instrument.PowerAndBiasTransmitters();
                }

                Instrument.BPIM.Transceiver.EnableSynths(true);
            }

            // Configure also stops any sweep and, in development use, starts a new one; a failed
            // configuration resets the instrument state instead of leaving the mode half set up.
            if (!Configure().Configured)
            {
                Console.WriteLine("Resetting State. Failed to configure when activating PIM mode");
                Instrument.ResetState(null);
            }

            SweepProgress = 0;

            SetTxOff();
            // Reset stops the sweep started by Configure and restarts it in development use, so
            // the active mode begins from sweep 0 with fresh data.
            Reset();
            ResetPeaks();
            Paused = false;
            m_tx1On = false;
            m_tx2On = false;
        }

        public override void Deactivate()
        {
            Instrument.BPIM.Transceiver.Sweeper.Result -= OnSweepResult;
            SetTxOff();
            lock (m_lock)
            {
                StopSweeping();
            }
        }

        public override void Reset()
        {
            // The true argument presumably requests a full replacement of the published data; only
            // metadata, and in development use the peaks, are carried over into it.
            MeasurementData md = new MeasurementData(true);
            lock (m_lock)
            {
                StopSweeping();
                md.Metadata = m_data.Metadata;
                if (Instrument.Use == Use.Development)
                {
                    // Peaks are copied into a new dictionary so later changes to the mode's data
                    // do not alter what was published.
                    md.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);
                }
            }
            if (Instrument.Use == Use.Development)
            {
                // Production use does not restart here; a new pass waits for Trigger.
                StartSweeping();
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
        }

        public override void ResetPeaks()
        {
            // Publishes a partial update in which every known product peak is set to null, telling
            // listeners to clear their peak values.
            MeasurementData md = new MeasurementData(false);
            lock (m_lock)
            {
                foreach (KeyValuePair<Product, MeasurementPoint> peak in m_data.Peak)
                {
                    md.Peak[peak.Key] = null;
                }
                // Clearing the stored spectrum peak makes the next accepted point in OnSweepResult
                // become the new peak.
                m_data.SpectrumPeak = null;
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
        }

        public override void Trigger()
        {
            // Both checks must pass: production use, and a successful configuration whose error
            // text is added to the exception message otherwise.
            if (Instrument.Use != Use.Production) throw new InvalidOperationException("Mode must be successfully configured for production use before Trigger can be called.");
            if (!ConfigurationStatus.Configured) throw new InvalidOperationException(string.Format("Mode must be successfully configured for production use before Trigger can be called. {0}", ConfigurationStatus.ConfigurationErrorMessage));

            lock (m_lock)
            {
                StartSweeping();
            }
        }

        public override void PauseMeasurements()
        {
            // On-states are captured before SetTxOff runs below, otherwise the saved values would
            // always be off.
            m_tx1On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On;
            m_tx2On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On;
            Console.WriteLine("[SpectrumMode] PauseMeasurements");
            lock (m_lock)
            {
                SetTxOff();
                StopSweeping();
            }
            Paused = true;
        }

        public override void ResumeMeasurements()
        {
            BPIMState state = Instrument.Use == Use.Development ? Instrument.State : Instrument.ProductionState;

            Console.WriteLine("[SpectrumMode] ResumeMeasurements");
            lock (m_lock)
            {
                // In low-noise monitoring the transmitters stay off, so the saved states are not
                // restored.
                if (!state.LowNoiseSpectrumMonitor)
                {
                    Instrument.SetTxOn(null, TransmitterID.Tx1, m_tx1On);
                    Instrument.SetTxOn(null, TransmitterID.Tx2, m_tx2On);
                }

                // Production use only leaves the paused state; sweeping resumes with the next
                // Trigger.
                if (Instrument.Use == Use.Development)
                {
                    StartSweeping();
                }
            }
            Paused = false;
        }

        public override void ExportPlotData(string pimUnits)
        {
            // Reports go under the user's personal folder in a subfolder named from the instrument
            // ID and model; CreateDirectory does nothing if it already exists.
            string reportPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Gardezo", "PIM Server", "Reports", String.Format("{0}-{1}", Instrument.ID, Instrument.BPIM.Model));
            Directory.CreateDirectory(reportPath);

            // The file name has one-second resolution, and WriteAllText overwrites, so two exports
            // within the same second keep only the later file.
            string fileSuffix = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            Unit unit;
            // Only the exact string "dBc" selects dBc; any other value, including null, exports in
            // dBm.
            if (pimUnits == "dBc")
            {
                unit = Unit.dBc;
            }
            else
            {
                unit = Unit.dBm;
            }

            PlotData pd = new PlotData();

            lock (m_lock)
            {
                // Each published segment, keyed by sweep index, becomes one trace; segments with
                // no items produce no trace.
                foreach (KeyValuePair<int, Segment<MeasurementPoint>> segment in m_data.Points)
                {
                    SortedList<double, ComplexNumber> points = new SortedList<double, ComplexNumber>();
                    if (segment.Value.Items.Count >= 1)
                    {
                        PointD peak = new PointD(segment.Value.Items[0].X, segment.Value.Items[0].Y);
                        foreach (MeasurementPoint mp in segment.Value.Items)
                        {
                            ComplexNumber testPoint;
                            // X is divided by 1000 to give the MHz axis of the trace, e.g.
                            // 1,850,000 kHz becomes 1850 MHz; a second point at the same MHz value
                            // is logged and left out.
                            if (points.TryGetValue(mp.X / 1000, out testPoint))
                            {
                                Console.WriteLine("Duplicate Spectrum Monitor value: X - {0}, Y - {1}", mp.X, testPoint);
                            }
                            else
                            {
                                // Y is converted from dBm to the chosen unit with both transmitter
                                // power setpoints passed as references for the conversion.
                                points.Add(mp.X / 1000, new ComplexNumber(Units.Convert(unit, mp.Y, Unit.dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm), 0));
                            }
                            // The peak search starts from the first item and compares the stored,
                            // unconverted values, keeping the first point of any tie.
                            if (mp.Y > peak.Y)
                            {
                                peak.X = mp.X;
                                peak.Y = mp.Y;
                            }
                        }
                        TraceData spectrum = new TraceData(Gardezo.Platform.MeasurementType.Spectrum, Unit.MHz, unit, points, new SortedList<double, ComplexNumber>(), true, true, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm);
                        List<Marker> spectrumMarkers = new List<Marker>() { new Marker("Peak") { Type = MarkerType.Max, X = peak.X, Y = peak.Y } };
                        List<PowerMeasurement> powers = new List<PowerMeasurement>();                        
                        pd.Traces.Add(new Trace(spectrum, spectrumMarkers, powers));
                    }
                }

                // The CSV is built and written while still holding m_lock, so no sweep result can
                // change the data mid-export.
                string csv = pd.ToCsv();
                string fileName = String.Format("Spectrum_{0}.csv", fileSuffix);
                File.WriteAllText(System.IO.Path.Combine(reportPath, fileName), csv);
            }
        }
        /// <summary>
        /// Checks a proposed configuration without touching hardware; the first failing rule sets
        /// the error message and returns, so only one problem is reported at a time.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
        {
            ModeConfigurationResult result = new ModeConfigurationResult();

            //only one tx port allowed
            FrontPort firstTxPort = m.TxPorts.Values.First();
            foreach (FrontPort testPort in m.TxPorts.Values)
            {
                if (testPort != firstTxPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    return result;
                }
            }

            //only one rx port allowed
            FrontPort firstRxPort = m.RxPorts.Values.First();
            foreach (FrontPort testPort in m.RxPorts.Values)
            {
                if (testPort != firstRxPort)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                    return result;
                }
            }

            // A missing step is reported before the range, so a configuration missing both reports
            // only the step.
            if (m.RxSweepStep_kHz == null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Rx Sweep frequency step size has not been set";
                return result;
            }
            else if (m.RxSweepRange_kHz.IsEmpty)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Rx Sweep frequency range has not been set";
                return result;
            }

            // Succeeds as soon as any receive band overlaps the sweep range, e.g. a band of
            // 1,710,000 to 1,785,000 kHz and a range of 1,700,000 to 1,720,000 kHz overlap, so
            // sweeps can be generated.
            foreach (KeyValuePair<string, FrontEnd.FrontEndConfiguration.RxBand> rxBand in Instrument.BPIM.FrontEnd.Configuration.RxBands)
            {
                if (!rxBand.Value.FrequencyRange_kHz.Intersect(m.RxSweepRange_kHz).IsEmpty)
                {
                    result.Configured = true;
                    return result;
                }
            }

            result.Configured = false;
            result.ConfigurationErrorMessage = "No valid measurements were generated";
            return result;
        }

        /// <summary>
        /// Each failure path stores the result in ConfigurationStatus before returning, because
        /// StartSweeping and Trigger read that status rather than the return value.
        /// </summary>
        protected override ModeConfigurationResult Configure()
        {
            ModeConfigurationResult result = new ModeConfigurationResult();
            result.Configured = true;
            MeasurementData md = new MeasurementData(true);

            lock (m_lock)
            {
                BPIMState state = Instrument.Use == Use.Development ? Instrument.State : Instrument.ProductionState;

                // The sweeper is stopped before the hardware and m_sweeps are changed, so no
                // running sweep uses a half-built configuration.
                StopSweeping();

                BPIMState.TxState tx1 = state.Tx[TransmitterID.Tx1];
                BPIMState.TxState tx2 = state.Tx[TransmitterID.Tx2];
                // Both port choices default to the first configured entry; usedPort may be
                // replaced below by the port that carries a tone.
                FrontPort usedPort = state.TxPorts.Values.First();
                FrontPort usedRxPort = state.RxPorts.Values.First();
                List<RxSweep> sweeps = new List<RxSweep>();
                List<RxSwitch> rxSwitches = new List<RxSwitch>();

                //If the range is not set use the default values
                if (state.Rx.SweepRange_kHz.IsEmpty)
                {
                    Console.WriteLine("[SpectrumMonitorMode.Configure] RX SweepRange is empty, using default.");
                    KeyValuePair<string, FrontEnd.FrontEndConfiguration.RxBand> defaultRxBand = Instrument.BPIM.FrontEnd.Configuration.RxBands.First();
                    state.Rx.SweepRange_kHz = new Range(defaultRxBand.Value.FrequencyRange_kHz);
                }

                foreach (KeyValuePair<string, FrontEnd.FrontEndConfiguration.RxBand> rxBand in Instrument.BPIM.FrontEnd.Configuration.RxBands)
                {
                    Range intersection = rxBand.Value.FrequencyRange_kHz.Intersect(state.Rx.SweepRange_kHz);
                    if (!intersection.IsEmpty)
                    {
                        // Each overlapping band yields one sweep over only the overlap, and its
                        // switch is stored at the same index in rxSwitches.
                        RxSweep rxSweep = new RxSweep(intersection, state.Rx.SweepStep_kHz);
                        sweeps.Add(rxSweep);
                        rxSwitches.Add(rxBand.Value.Switch);
                    }
                }

                List<FrontPort> validPorts = new List<FrontPort>();
                Dictionary<string, FrontEnd.FrontEndConfiguration.TxBand> txBands = Instrument.BPIM.FrontEnd.Configuration.TxBands;
                bool tone1found = false;
                bool tone2found = false;
                List<Range> tone1Bands = new List<Range>();
                List<Range> tone2Bands = new List<Range>();

                // TxPorts is keyed by band name: a tone counts as found only when the band sharing
                // the port's key contains that tone's frequency, while every band reachable from
                // the port contributes its ranges to the error text.
                foreach (KeyValuePair<string, FrontPort> port in state.TxPorts)
                {
                    foreach (KeyValuePair<string, FrontEnd.FrontEndConfiguration.TxBand> band in txBands)
                    {

                        if (band.Value.Ports.Contains(port.Value))
                        {
                            tone1Bands.Add(band.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
                            tone2Bands.Add(band.Value.FrequencyRange_kHz[TransmitterID.Tx2]);

                            if (band.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.Frequency_kHz))
                            {
                                if (band.Key == port.Key) tone1found = true;

                                if (band.Key == port.Key && !validPorts.Contains(port.Value))
                                {
                                    // Each port carrying a tone is recorded once; usedPort ends as
                                    // the last one found.
                                    validPorts.Add(port.Value);
                                    usedPort = port.Value;
                                }
                            }
                            if (band.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.Frequency_kHz))
                            {
                                if (band.Key == port.Key) tone2found = true;
                                if (band.Key == port.Key && !validPorts.Contains(port.Value))
                                {
                                    validPorts.Add(port.Value);
                                    usedPort = port.Value;
                                }
                            }
                        }
                    }
                }

                // Two different ports carrying tones break the single transmit port rule.
                if (validPorts.Count > 1)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    ConfigurationStatus = result;
                    return result;
                }

                // Setpoint plus cable loss of the chosen port must lie inside the first instrument
                // band's power range for each tone, e.g. 43 dBm plus 0.5 dB gives 43.5 dBm,
                // accepted for a range of 20 to 46 dBm.
                if (!Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[usedPort])
                    || !Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[usedPort]))
                {
                    result.Configured = false;
                    // The message shows the higher of the two setpoints and the Tone 1 range, even
                    // when only Tone 2 is out of range.
                    double maxLevel = tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm;
                    result.ConfigurationErrorMessage = String.Format("Transmit power ({0}dBm) plus test port cable loss ({1}dB) is outside the valid range of {2}dBm",
                        maxLevel,
                        state.TestPortCableLosses_dB[usedPort],
                        Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm); ;
                    ConfigurationStatus = result;
                    return result;
                }
                //Set the test port cable losses to be the same to prevent adjusting power when assigning the port cables losses
                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB))
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[usedPort];
                }
                else
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[usedPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                }

                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB))
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[usedPort];
                }

                else
                {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[usedPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                }

                // The band list is joined with ", " and the trailing separator trimmed; when both
                // tones are missing, the Tone 2 message assigned below replaces this one.
                if (!tone1found)
                {

                    StringBuilder sb = new StringBuilder();
                    foreach (Range range in tone1Bands)
                    {
                        sb.Append(range.ToString()).Append("kHz, ");
                    }
                    string bands = sb.ToString();
                    bands = bands.TrimEnd(',', ' ');
                    bands = bands.TrimEnd(',', ' ');
                    result.ConfigurationErrorMessage = string.Format("The selected Tone 1 frequency {0}kHz does not fall in the available transmitter bands {1}", tx1.Frequency_kHz, bands);

                }

                if (!tone2found)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Range range in tone2Bands)
                    {
                        sb.Append(range.ToString()).Append("kHz, ");
                    }
                    string bands = sb.ToString();
                    bands = bands.TrimEnd(',', ' ');
                    bands = bands.TrimEnd(',', ' ');
                    result.ConfigurationErrorMessage = string.Format("The selected Tone 2 frequency {0} does not fall in the available transmitter bands {1}", tx2.Frequency_kHz, bands);
                }
                // Configuration stops here, before any port, loss or frequency is applied to the
                // receiver.
                if (!tone1found || !tone2found)
                {
                    result.Configured = false;
                    ConfigurationStatus = result;
                    return result;
                }
                // The tones must be at least 200 kHz apart, e.g. 1,930,000 and 1,930,150 kHz
                // differ by 150 kHz and are rejected.
                if (Math.Abs(tx2.Frequency_kHz - tx1.Frequency_kHz) < 200)
                {
                    result.ConfigurationErrorMessage = String.Format("The frequencies of Tone 1 and Tone 2 cannot be within {0}kHz of each other. Please adjust the Tx frequencies", 200);
                    result.Configured = false;
                    ConfigurationStatus = result;
                    return result;
                }

                Instrument.BPIM.Transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[usedRxPort];
                if (rxSwitches.Count > 0)
                {
                    // Only the first overlapping band's switch is applied, since ports are set
                    // once for the whole mode.
                    Instrument.BPIM.SetPorts(usedPort, usedRxPort, rxSwitches[0]);
                }
                if (!state.LowNoiseSpectrumMonitor)
                {
                    // Frequencies are written only when they differ, avoiding needless retuning;
                    // in low-noise monitoring the transmitters are left untuned.
                    if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz != tx1.Frequency_kHz)
                    {
                        Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = tx1.Frequency_kHz;
                    }

                    if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz != tx2.Frequency_kHz)
                    {
                        Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = tx2.Frequency_kHz;
                    }
                }

                // m_sweeps is replaced before the empty check, so a failed configuration leaves it
                // empty.
                m_sweeps = sweeps;
                if (sweeps.Count == 0)
                {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "No valid Spectrum Monitor sweeps were generated. Please select a new sweep range";
                    ConfigurationStatus = result;
                    return result;
                }

                result.Configured = true;
                // Status is stored before StartSweeping below, which refuses to start unless it
                // reports success.
                ConfigurationStatus = result;

                for (int i = 0; i < m_sweeps.Count; i++)
                {
                    // Metadata index i matches the sweep index used as the Points key in
                    // OnSweepResult, giving each sweep's point count and range.
                    md.Metadata[i] = new MeasurementMetadata(MeasurementType.Spectrum, null, m_sweeps[i].PointCount, false, m_sweeps[i].RxRange_kHz,null,null);
                }

                m_data.SpectrumPeak = null;
                if (Instrument.Use == Use.Development)
                {
                    StartSweeping();
                }
            }

            // The metadata is published outside the lock, and only when configuration succeeds.
            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
            return result;
        }
        /// <summary>
        /// Always refuses and returns false, with an error notification telling the user to switch
        /// modes.
        /// </summary>
        public override bool StartDTPCalibration()
        {
            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "DTP Calibration Failed", "Unable to perform DTP Calibration", "DTP Calibration cannot be performed while in Spectrum Monitor Mode. Switch to RTF Mode first."));
            return false;
        }
        /// <summary>
        /// Callers normally hold m_lock; the checks below return early with a log line rather than
        /// throwing.
        /// </summary>
        private void StartSweeping()
        {
            if (!ConfigurationStatus.Configured)
            {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage));
                Console.WriteLine("[SpectrumMonitorMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
                return;
            }

            if (Instrument.BPIM.Transceiver.Sweeper.Running)
            {
                Console.WriteLine("[SpectrumMonitorMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }

            try
            {
                //update tx params from desired state if tx are on and state doesn't match desired state
                BPIMState state = Instrument.Use == Use.Development ? Instrument.State : Instrument.ProductionState;
                // Only transmitters that are not off are brought back toward the desired state
                // before the sweep.
                foreach (TransmitterID tx in Enum.GetValues(typeof(TransmitterID)))
                {
                    if (Instrument.BPIM.Transceiver.Tx[tx].State != TxState.Off)
                    {
                        if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].Frequency_kHz != state.Tx[TransmitterID.Tx1].Frequency_kHz)
                        {
                            Instrument.BPIM.Transceiver.Tx[tx].Frequency_kHz = state.Tx[tx].Frequency_kHz;
                        }
                        if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].Frequency_kHz != state.Tx[TransmitterID.Tx2].Frequency_kHz)
                        {
                            Instrument.BPIM.Transceiver.Tx[tx].PowerSetpoint_dBm = state.Tx[tx].PowerSetpoint_dBm;
                        }
                    }
                }
                // Without peak hold the peaks are cleared at the start of every pass; with it they
                // carry over between passes.
                if (!state.PeakHold)
                {
                    ResetPeaks();
                }
                SweepProgress = 0;

                m_sweepIndex = 0;
                m_pointIndex = 0;
                // Every pass starts from the first sweep and point; m_sweeps is non-empty because
                // the configured check above passed.
                Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                Paused = false;
            }
            catch (Exception ex)
            {
                // Any start failure turns the transmitters off and reports through SweepFailed
                // instead of propagating.
                SweepFailed(ex);
            }
        }
        private void StopSweeping()
        {
            Instrument.BPIM.Transceiver.Sweeper.StopSweep();
        }

        /// <summary>
        /// Runs on the sweeper's callback for each received point, so all shared state is touched
        /// under m_lock.
        /// </summary>
        private void OnSweepResult(object sender, SweepEventArgs e)
        {
            RxSweepEventArgs sd = e as RxSweepEventArgs;

            // Results of any other event type are ignored.
            if (sd == null)
            {
                Console.WriteLine("[SpectrumMonitorMode.OnSweepResult] Sweep result is null");
                return;
            }
            if (sd.Exception != null)
            {
                SweepFailed(sd.Exception);
                return;
            }
            try
            {
                SweepProgress = sd.Progress;
                Console.WriteLine("SpectrumMode.OnSweepResult - Progress: {0}", SweepProgress);

                MeasurementData md = new MeasurementData(false);
                lock (m_lock)
                {
                    // A result whose sweep number differs from the sweeper's current one comes
                    // from a stopped or replaced sweep and is dropped.
                    if (sd.SweepNumber != Instrument.BPIM.Transceiver.Sweeper.SweepNumber)
                    {
                        Console.WriteLine("[SpectrumMonitorMode.OnSweepResult] Sweep result {0} does not match expected sweep number {1}", sd.SweepNumber, Instrument.BPIM.Transceiver.Sweeper.SweepNumber);
                        return;
                    }
                    else
                    {
                        bool spurDetected = Instrument.BPIM.Transceiver.IsSpurGenerated(sd.RxFrequency_kHz);
                        bool bothTxOn = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On && Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On;

                        // A point where a spur is predicted while both transmitters are on is
                        // dropped; with either transmitter off the point is kept.
                        if (!(spurDetected && bothTxOn))
                        {
                            Dictionary<TransmitterID, MeasurementPoint.TxData> txs = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
                            foreach (TransmitterID tx in Enum.GetValues(typeof(Gardezo.Platform.Pim.TransmitterID)))
                            {
                                // Measured transmitter power is used when available, otherwise the
                                // setpoint.
                                double power_dBm = Instrument.BPIM.Transceiver.Tx[tx].Power_dBm != null ? (double)Instrument.BPIM.Transceiver.Tx[tx].Power_dBm : Instrument.BPIM.Transceiver.Tx[tx].PowerSetpoint_dBm;
                                txs[tx] = new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[tx].On, Instrument.BPIM.Transceiver.Tx[tx].Frequency_kHz, power_dBm, Instrument.BPIM.Transceiver.Tx[tx].Temperature_degC);
                            }

                            // Received power is rounded to two decimals, e.g. -112.347 dBm becomes
                            // -112.35.
                            MeasurementPoint point = new MeasurementPoint(sd.RxFrequency_kHz, Math.Round(sd.RxPower_dBm, 2), txs);
                            md.Points.Add(m_sweepIndex, new Segment<MeasurementPoint>(point, m_pointIndex, 0));
                            // Only points above the stored spectrum peak are sent as a new peak;
                            // the lead point is always the latest accepted one.
                            if (m_data.SpectrumPeak == null || point.Y > m_data.SpectrumPeak.Y)
                            {
                                md.SpectrumPeak = point;
                            }
                            md.SpectrumLead = point;
                        }
                        else
                        {
                            Console.WriteLine("[PIMMode.OnSweepResult] Spur Detected. Sweep number {0}. Progress {1}", sd.SweepNumber, sd.Progress);
                        }

                        if (sd.Finished)
                        {
                            // The final sweep of a pass either loops to a new pass in development
                            // use or marks the data finished in production use.
                            if (m_sweepIndex == m_sweeps.Count - 1)
                            {
                                if (Instrument.Use == Use.Development)
                                {
                                    //sweep finished, send measurement and start another sweep
                                    OnMeasurement(new MeasurementEventArgs(ModeID, md, sd.SweepNumber, null));

                                    // finished all sweeps - start again at the first
                                    StartSweeping();
                                }
                                else
                                {
                                    // The finished flag is published by the OnMeasurement call
                                    // after the lock, ending a production pass.
                                    md.Finished = true;
                                }
                            }
                            else
                            {
                                //sweep finished, send measurement and start another sweep
                                OnMeasurement(new MeasurementEventArgs(ModeID, md, sd.SweepNumber, null));

                                //move to the next sweep
                                ++m_sweepIndex;
                                // The point index restarts so the next sweep's points begin at
                                // position 0 of its own segment.
                                m_pointIndex = 0;
                                // start the next sweep
                                try
                                {
                                    Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                                }
                                catch (Exception ex)
                                {
                                    SweepFailed(ex);
                                }
                            }
                        }
                        else if (!(spurDetected && bothTxOn))
                        // sweep continues
                        {
                            // Advanced only for accepted points that do not finish the sweep, so a
                            // dropped spur point's index is reused.
                            ++m_pointIndex;
                        }
                    }
                }

                // Publishes the data if the sweep number is still current after the lock is
                // released.
                if (sd.SweepNumber == Instrument.BPIM.Transceiver.Sweeper.SweepNumber)
                {
                    OnMeasurement(new MeasurementEventArgs(ModeID, md, sd.SweepNumber, null));
                }
            }
            catch (ConnectionException ex)
            {
                SweepFailed(ex);
            }
        }

        private void SweepFailed(Exception ex)
        {
            try
            {
                // Connection errors while turning transmitters off are ignored so the failure is
                // still reported below.
                SetTxOff();
            }
            catch (ConnectionException) { }

            // In production use a finished measurement carrying the exception is published, so
            // whoever triggered the pass sees it end.
            if (Instrument.Use != Use.Development)
            {
                MeasurementData md = new MeasurementData(false);
                md.Finished = true;
                Console.WriteLine("[SpectrumMonitorMode.SweepFailed] Calling OnMeasurement. Sweep number - {0}", Instrument.BPIM.Transceiver.Sweeper.SweepNumber);
                OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, ex));
            }
            // The notification detail uses the inner exception's message, or an empty string when
            // there is none.
            string innerMessage = ex.InnerException == null ? "" : ex.InnerException.Message;
            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Sweep Failed", ex.Message, innerMessage));
        }
    }
}
