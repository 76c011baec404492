/*
 * Runs swept PIM measurements as one instrument mode. Configure turns the evaluation or production
 * state into an ordered list of PIMSweep objects, one or more per selected product, after checking
 * ports, powers and cable losses, and it pushes the power and loss settings to the transceiver.
 * StartSweeping hands the first sweep to the transceiver's sweeper. OnSweepResult, subscribed in
 * Activate and removed in Deactivate, turns each reported point into a small MeasurementData
 * update, tracks per-product peaks and starts the next sweep when one finishes. In Evaluation use
 * the list repeats without end; in Production use each Trigger runs it once and ends with an
 * update marked Finished, while m_lock serialises the sweep list, the indices and reads of m_data
 * across these paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Mirotix.IQACore;
using Mirotix.Platform;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM {
    /// <summary>
    /// Mode for swept PIM. The order of calls matters: Activate subscribes to sweep results and
    /// calls Configure, and Configure must succeed before StartSweeping will run. In Evaluation use
    /// the sweeps restart after every full pass; in Production use they run once per Trigger.
    /// </summary>
    class PIMMode : Mode {
        /// <summary>
        /// Sweeps run one after another in list order, each started only when the previous one
        /// reports Finished. Configure replaces the whole list, even when it then rejects the
        /// configuration; StartSweeping refuses to run in that case because ConfigurationStatus is
        /// false.
        /// </summary>
        List<PIMSweep> m_sweeps = new List<PIMSweep>();
        /// <summary>
        /// Index into m_sweeps of the sweep now running. It is also the key under which
        /// OnSweepResult stores points, matching the metadata index Configure assigns to each
        /// sweep. StartSweeping sets it to 0, and OnSweepResult advances it when a sweep finishes.
        /// </summary>
        int m_sweepIndex;
        /// <summary>
        /// Position of the next stored point within the current sweep's segment. Spur points do not
        /// advance it, so the stored points stay contiguous. It is reset to 0 whenever a new sweep
        /// starts.
        /// </summary>
        int m_pointIndex;
        /// <summary>
        /// Held by Configure, Reset, ResetPeaks, Trigger, pause/resume, export and the result
        /// handler, so that the sweep list, the indices and m_data are not read while another path
        /// changes them. A C# lock is re-entrant on the same thread, so nested calls such as
        /// StartSweeping to ResetPeaks do not deadlock.
        /// </summary>
        object m_lock = new object();
        /// <summary>
        /// Transmitter on-states captured by PauseMeasurements and restored by ResumeMeasurements.
        /// Activate clears both flags, so a resume without a prior pause leaves both transmitters
        /// off.
        /// </summary>
        bool m_tx1On;
        bool m_tx2On;
        /// <summary>
        /// True only while Activate is running Instrument.ResetState after a failed configure.
        /// While it is set, a failed configure in Activate raises an error notification instead of
        /// starting another reset.
        /// </summary>
        bool m_resettingState;

        public PIMMode(Instrument instrument) : base(ModeID.PIM, instrument) {
        }

        public override void Activate() {
            Instrument.LogToInstrument("Activating Swept PIM Mode");

            // Both transmitters are powered and biased if either one is off; if both are already
            // on, this step is skipped.
            if (Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].State == TxState.Off) {
                Instrument.PowerAndBiasTransmitters();
            }

            // The synthesizers are enabled before Configure, which writes transmitter settings and
            // may start a sweep right away.
            Instrument.BPIM.Transceiver.EnableSynths(true);
            // The handler is attached before Configure, so results from a sweep that Configure
            // starts in Evaluation use are already processed.
            Instrument.BPIM.Transceiver.Sweeper.Result += OnSweepResult;
            var result = Configure();
            
            // This path is reached only when configuring fails while the flag is set, that is,
            // during the state reset started below. It reports the bad default state instead of
            // resetting again.
            if (!result.Configured && m_resettingState) {
                Instrument.AddNotification(null, new Notification(NotificationType.Error, "Unable to activate Swept PIM Mode", "Invalid Default State File", $"{result.ConfigurationErrorMessage}"));
            }

            // The first failure resets the instrument state once, with the flag guarding against a
            // second reset during that call.
            if (!result.Configured && !m_resettingState) {
                m_resettingState = true;
                Instrument.LogToInstrument($"Resetting State. Failed to configure when activating PIM mode.  {result.ConfigurationErrorMessage}");
                Instrument.ResetState(null);
                m_resettingState = false;
            }

            // Whatever the configure outcome, activation finishes with progress at zero and
            // transmitters off. Reset then stops sweeping and restarts it in Evaluation use, and
            // ResetPeaks publishes cleared peaks.
            SweepProgress = 0;
            SetTxOff();
            Reset();
			ResetPeaks();
            Paused = false;
            // The saved on-states are cleared so that an old pause does not switch transmitters on
            // after reactivation.
            m_tx1On = false;
            m_tx2On = false;
        }

        public override void Deactivate() {
            // The handler is detached first, so no result that arrives during shutdown is turned
            // into data.
            Instrument.BPIM.Transceiver.Sweeper.Result -= OnSweepResult;
            SetTxOff();
            lock (m_lock) {
                StopSweeping();
            }
        }

        /// <summary>
        /// Starts a fresh data set that keeps the current metadata, so the layout of segments per
        /// sweep survives. In Evaluation use it also keeps a copy of the peaks. The sweep is
        /// stopped under the lock, restarted in Evaluation use, and the new data is published with
        /// the sweeper's current sweep number.
        /// </summary>
        public override void Reset() {
            var md = new MeasurementData(true);

            lock (m_lock) {
                StopSweeping();
                md.Metadata = m_data.Metadata;
                if (Instrument.Use == Use.Evaluation) {
                    // The dictionary is copied, so later changes to m_data.Peak do not alter the
                    // published data.
                    md.Peak = new Dictionary<Product, MeasurementPoint>(m_data.Peak);
                }
            }

            if (Instrument.Use == Use.Evaluation) {
                StartSweeping();
            }
            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
        }

		/// <summary>
		/// Publishes an update in which every product already present in m_data.Peak has a null
		/// peak. When m_data.Peak is empty, it publishes an update with no peaks at all.
		/// </summary>
		public override void ResetPeaks() {
			var md = new MeasurementData(false);

			lock (m_lock) {
				foreach (var kvp in m_data.Peak) {
					md.Peak[kvp.Key] = null;
				}
			}

            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
		}

        /// <summary>
        /// Only Production use may trigger, and only after a successful configure; either failure
        /// throws before any sweep starts. It runs the configured sweeps once, from the first.
        /// </summary>
        public override void Trigger() {
            if (Instrument.Use != Use.Production)
                throw new InvalidOperationException("Mode must be successfully configured for production use before Trigger can be called.");
            if (!ConfigurationStatus.Configured)
                throw new InvalidOperationException($"Mode must be successfully configured for production use before Trigger can be called. {ConfigurationStatus.ConfigurationErrorMessage}");

            lock (m_lock) {
                StartSweeping();
            }
        }

        /// <summary>
        /// The on-states are read before SetTxOff, so ResumeMeasurements can put each transmitter
        /// back as it was.
        /// </summary>
        public override void PauseMeasurements() {
            m_tx1On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On;
            m_tx2On = Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On;
            Console.WriteLine("[PIMMode] PauseMeasurements");
            lock (m_lock) {
                SetTxOff();
                StopSweeping();
            }
            Paused = true;
        }

        /// <summary>
        /// Transmitters are restored before sweeping starts. StartSweeping resets both indices to
        /// 0, so a resume reruns the list from its first sweep rather than continuing where the
        /// pause stopped.
        /// </summary>
        public override void ResumeMeasurements() {
            Console.WriteLine("[PIMMode] ResumeMeasurements");
            lock (m_lock) {
                Instrument.SetTxOn(null, TransmitterID.Tx1, m_tx1On);
                Instrument.SetTxOn(null, TransmitterID.Tx2, m_tx2On);
                StartSweeping();
            }
            Paused = false;
        }

        /// <summary>
        /// Writes one CSV per product into a per-instrument folder under the user's personal
        /// folder, with file names stamped to the second. Any pimUnits value other than "dBc" gives
        /// dBm.
        /// </summary>
        public override void ExportPlotData(string pimUnits) {
            var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Gardezo", "PIM Server", "Reports", $"{Instrument.ID}-{Instrument.BPIM.Model}");
            Directory.CreateDirectory(folderPath);
            var dateTime = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Unit targetUnit;

            if (pimUnits == "dBc") {
                targetUnit = Unit.dBc;
            } else {
                targetUnit = Unit.dBm;
            }

            // Plots are keyed by product name, so the Tx1 and Tx2 sweeps of one F1 product become
            // two traces in the same file.
            var plots = new Dictionary<string, PlotData>();
            lock (m_lock) {
                foreach (var kvp in m_data.Points) {
                    // Each key in m_data.Points is a sweep index, and the metadata at that index
                    // names the product.
                    var prodName = m_data.Metadata[kvp.Key].Product.ToString();
                    
                    PlotData p;

                    // The plot is created before the item count is checked. A product whose
                    // segments hold no points still gets a file, but with no trace.
                    if (!plots.TryGetValue(prodName, out p)) {
                        plots[prodName] = new PlotData();
                    }

                    // X values are stored in thousandths of the point's X, so for example an X of
                    // 1,850,000 becomes 1850.
                    SortedList<double, ComplexNumber> sl = new SortedList<double, ComplexNumber>();

                    if (kvp.Value.Items.Count >= 1) {
                        var peak = new PointD(kvp.Value.Items[0].X, kvp.Value.Items[0].Y);

                        // Points are sorted by X. When an X occurs twice, the first value is kept
                        // and the later one is only logged.
                        foreach (MeasurementPoint point in kvp.Value.Items) {
                            ComplexNumber existingValue;
                            if (sl.TryGetValue(point.X / 1e3, out existingValue)) {
                                Console.WriteLine("Duplicate Swept PIM value: X - {0}, Y - {1}", point.X, existingValue);
                            } else {
                                // Y is converted from dBm to the target unit using both
                                // transmitters' current power setpoints, so a dBc export depends
                                // on the setpoints at export time rather than at measurement time.
                                sl.Add(point.X / 1e3, new ComplexNumber(Units.Convert(targetUnit, point.Y, Unit.dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm), 0d));
                            }

                            // The peak is found on the raw dBm values; its marker is scaled and
                            // converted like the trace when it is made.
                            if (point.Y > peak.Y) {
                                peak.X = point.X;
                                peak.Y = point.Y;
                            }
                        }

                        // The trace is built from the sorted values with an empty second list, and
                        // the transmitter setpoints are passed again for the unit handling.
                        var t = new TraceData(Gardezo.Platform.MeasurementType.PIM, Unit.s, targetUnit, sl, new SortedList<double, ComplexNumber>(), true, true, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm);
                        // The peak marker uses the same X scaling and unit conversion as the
                        // trace, so it lands on the plotted curve.
                        var m = new List<Marker>() { new Marker("Peak") { Type = MarkerType.Arrow, X = peak.X / 1e3, Y = Units.Convert(targetUnit, peak.Y, Unit.dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm, Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm) } };
                        var pm = new List<PowerMeasurement>();

                        plots[prodName].Traces.Add(new Trace(t, m, pm));
                    }
                }

                // Files are written while the lock is still held, so sweep results that arrive
                // during the export wait until it ends.
                foreach (var kvp in plots) {
                    var csv = kvp.Value.ToCsv();
                    var fileName = $"PIMvsFrequency_{dateTime} - {kvp.Key}.csv";
                    File.WriteAllText(Path.Combine(folderPath, fileName), csv);
                }
            }
        }

        /// <summary>
        /// Checks a proposed configuration without touching the transceiver, m_sweeps or
        /// ConfigurationStatus. It returns at the first failed rule. PIMSweep objects are built
        /// only to learn whether their constructor accepts the ranges; they are then discarded.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m) {
            var result = new ModeConfigurationResult();

            // TxPorts must hold at least one entry, because First throws on an empty sequence.
            // Every other entry must be the same port.
            var usedTxPort = m.TxPorts.Values.First();
            foreach (var port in m.TxPorts.Values) {
                if (port != usedTxPort) {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    return result;
                }
            }

            // Both tone powers are required here because they are cast to double below.
            if (m.Tx1Power_dBm == null || m.Tx2Power_dBm == null) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a transmit power value selected";
                return result;
            }

            // A cable loss must exist for the Tx port; this method does not fill in a default,
            // unlike Configure.
            if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(usedTxPort)) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Tx port";
                return result;
            }

            // Each tone power plus the Tx cable loss must lie in the power range of the first
            // configured band. For example, 43 dBm with 0.5 dB loss requires 43.5 dBm to be in
            // range. The message shows the larger of the two powers and only the Tx1 range.
            if (!Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((double)m.Tx1Power_dBm + m.TestPortCableLosses_dB[usedTxPort]) || !Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((double)m.Tx2Power_dBm + m.TestPortCableLosses_dB[usedTxPort])) {
                result.Configured = false;
                result.ConfigurationErrorMessage = $"Transmit power ({(m.Tx1Power_dBm > m.Tx2Power_dBm ? m.Tx1Power_dBm : m.Tx2Power_dBm)}dBm) plus test port cable loss ({m.TestPortCableLosses_dB[usedTxPort]}dB) is outside the valid range of {Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm}dBm";
                return result;
            }

            // rxPorts collects the receive port of every product for which at least one sweep
            // could be built.
            var usedRxPort = m.RxPorts.Values.First();
            var rxPorts = new List<FrontPort>();
            foreach (var port in m.RxPorts.Values) {
                if (port != usedRxPort) {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                    return result;
                }
            }

            if (m.Tx1SweepRange_kHz == null) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Tx1 sweep range has not been set";
                return result;
            }

            if (m.Tx2SweepRange_kHz == null) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Tx2 sweep range has not been set";
                return result;
            }

            if (m.SweepStep_kHz == null) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Sweep frequency step size has not been set";
                return result;
            }

            // Null product slots are skipped. A product is checked on every receive band whose
            // assigned port is one of that band's ports.
            foreach (var prod in m.Products) {
                if (prod != null) {
                    foreach (var kvp in Instrument.BPIM.FrontEnd.Configuration.RxBands) {
                        if (m.RxPorts.TryGetValue(kvp.Key, out usedRxPort)) {
                            if (kvp.Value.Ports.Contains(usedRxPort)) {
                                // F1 yields two sweeps. The first sweeps Tx1 with Tx2 held at its
                                // range end, and it ends at the lower of the two range ends. The
                                // second sweeps Tx2 with Tx1 held at its range start. For example,
                                // Tx1 and Tx2 both at 1930–1990 give a Tx1 sweep of 1930–1990
                                // against 1990, and a Tx2 sweep of 1930–1990 against 1930.
                                if (prod.Type == ProductType.F1) {
                                    try {
                                        if (m.Tx2SweepRange_kHz.End >= m.Tx1SweepRange_kHz.Start) {
                                            PIMSweep pimSweep1 = new PIMSweep(TransmitterID.Tx1,
                                                                              new Measurement(prod,
                                                                                              usedTxPort, usedRxPort, kvp.Value.Switch),
                                                                              Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                              m.Tx2SweepRange_kHz.End,
                                                                              new Range(m.Tx1SweepRange_kHz.Start, Math.Min(m.Tx1SweepRange_kHz.End, m.Tx2SweepRange_kHz.End)),
                                                                              prod.GetRxFrequencyStep_kHz(TransmitterID.Tx1, (double)m.SweepStep_kHz),
                                                                              kvp.Value.FrequencyRange_kHz);
                                            result.Configured = true;
                                            if (!rxPorts.Contains(usedRxPort)) {
                                                rxPorts.Add(usedRxPort);
                                            }
                                        }
                                    } catch (Exception) {
                                    }

                                    try {
                                        if (m.Tx1SweepRange_kHz.Start <= m.Tx2SweepRange_kHz.End) {
                                            PIMSweep pimSweep2 = new PIMSweep(TransmitterID.Tx2,
                                                                              new Measurement(prod,
                                                                                              usedTxPort, usedRxPort, kvp.Value.Switch),
                                                                              Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                              m.Tx1SweepRange_kHz.Start,
                                                                              new Range(Math.Max(m.Tx2SweepRange_kHz.Start, m.Tx1SweepRange_kHz.Start), m.Tx2SweepRange_kHz.End),
                                                                              prod.GetRxFrequencyStep_kHz(TransmitterID.Tx2, (double)m.SweepStep_kHz),
                                                                              kvp.Value.FrequencyRange_kHz);
                                            result.Configured = true;
                                            if (!rxPorts.Contains(usedRxPort)) {
                                                rxPorts.Add(usedRxPort);
                                            }
                                        }
                                    } catch (Exception) {
                                    }
                                } else if (prod.Type == ProductType.F1H) {
                                    try {
                                        PIMSweep pimSweep1 = new PIMSweep(TransmitterID.Tx1,
                                                                          new Measurement(prod,
                                                                                          usedTxPort, usedRxPort, kvp.Value.Switch),
                                                                          Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                          m.Tx2SweepRange_kHz.End,
                                                                          m.Tx1SweepRange_kHz,
                                                                          prod.GetRxFrequencyStep_kHz(TransmitterID.Tx1, (double)m.SweepStep_kHz),
                                                                          kvp.Value.FrequencyRange_kHz);
                                        result.Configured = true;
                                        if (!rxPorts.Contains(usedRxPort)) {
                                            rxPorts.Add(usedRxPort);
                                        }
                                    } catch (Exception) {
                                    }
                                } else if (prod.Type == ProductType.F2H) {
                                    try {
                                        PIMSweep pimSweep2 = new PIMSweep(TransmitterID.Tx2,
                                                                          new Measurement(prod,
                                                                                          usedTxPort, usedRxPort, kvp.Value.Switch),
                                                                          Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                          m.Tx1SweepRange_kHz.Start,
                                                                          m.Tx2SweepRange_kHz,
                                                                          prod.GetRxFrequencyStep_kHz(TransmitterID.Tx2, (double)m.SweepStep_kHz),
                                                                          kvp.Value.FrequencyRange_kHz);
                                        result.Configured = true;
                                        if (!rxPorts.Contains(usedRxPort)) {
                                            rxPorts.Add(usedRxPort);
                                        }
                                    } catch (Exception) {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // An empty list, meaning no sweep could be built for any product on any band, also
            // fails here.
            if (rxPorts.Count != 1) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                return result;
            }

            // The receive port needs a cable loss as well. Like the Tx check, no default is
            // supplied here.
            if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(usedRxPort)) {
                result.Configured = false;
                result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Rx port";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Turns the active state into the sweep list and pushes settings to the transceiver. On
        /// every failure it stores the result in ConfigurationStatus and returns without
        /// publishing. On success it publishes metadata for each sweep, then starts sweeping in
        /// Evaluation use or sets the ports in Production use.
        /// </summary>
        protected override ModeConfigurationResult Configure() {
            var result = new ModeConfigurationResult();
            var md = new MeasurementData(true);

            lock (m_lock) {
                // Evaluation and Production use keep separate states. Every later read in this
                // method comes from the one chosen here.
                var state = Instrument.Use == Use.Evaluation ? Instrument.State : Instrument.ProductionState;
                
                // The sweeper is stopped before anything changes, so no running sweep uses a
                // half-updated list or transmitter setting.
                StopSweeping();
                BPIMState.TxState tx1 = state.Tx[TransmitterID.Tx1];
                BPIMState.TxState tx2 = state.Tx[TransmitterID.Tx2];
                List<PIMSweep> pimSweeps = new List<PIMSweep>();

                // Only the first Tx and Rx port entries are used to build sweeps; the loop below
                // checks whether other bands actually in use point elsewhere.
                var txPort = state.TxPorts.Values.First();
                var rxPort = state.RxPorts.Values.First();
                var txBands = Instrument.BPIM.FrontEnd.Configuration.TxBands;

                var usedTxPorts = new List<FrontPort>();
                // A Tx band counts as used when either tone's sweep range overlaps that band's
                // range for the same tone. Only the ports of used bands are compared, so an unused
                // band set to another port does not fail the configuration.
                foreach (var kvp in txBands) {
                    var usedTx1 = kvp.Value.FrequencyRange_kHz[TransmitterID.Tx1].Intersect(tx1.SweepRange_kHz);
                    var  usedTx2 = kvp.Value.FrequencyRange_kHz[TransmitterID.Tx2].Intersect(tx2.SweepRange_kHz);
                    if (!usedTx1.IsEmpty || !usedTx2.IsEmpty) {
                        foreach (var tx in state.TxPorts) {
                            if (kvp.Key == tx.Key) {
                                if (!usedTxPorts.Contains(tx.Value)) {
                                    usedTxPorts.Add(tx.Value);
                                }
                            }
                        }
                    }
                }

                if (usedTxPorts.Count > 1) {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    ConfigurationStatus = result;
                    return result;
                }

                // A missing Tx cable loss is written into the state as 0, so the change persists
                // after this call.
                if (!state.TestPortCableLosses_dB.TryGetValue(txPort, out double txLoss)) {
                    state.TestPortCableLosses_dB[txPort] = 0;
                }

                // Each tone setpoint plus the Tx cable loss must lie in the first band's power
                // range before any hardware setting changes.
                if (!Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((double)tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]) || !Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((double)tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])) {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = $"Transmit power ({(tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm)}dBm) plus test port cable loss ({state.TestPortCableLosses_dB[txPort]}dB) is outside the valid range of {Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm}dBm";
                    ConfigurationStatus = result;
                    return result;
                }

                // The order of the two assignments depends on whether the new setpoint fits the
                // range with the loss already on the transmitter. If it fits, the setpoint goes
                // first; otherwise the loss changes first. This keeps the first assignment from
                // pairing the new setpoint with the old loss when that pair is out of range.
                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains((double)tx1.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB)) {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                } else {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerSetpoint_dBm = tx1.PowerSetpoint_dBm;
                }

                // Same ordering rule for Tx2, again using the Tx port's cable loss.
                if (Instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains((double)tx2.PowerSetpoint_dBm + Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB)) {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                } else {
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].TestPortCableLoss_dB = state.TestPortCableLosses_dB[txPort];
                    Instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerSetpoint_dBm = tx2.PowerSetpoint_dBm;
                }

                // A range whose start equals its end is a fixed tone. F1 builds its Tx1 sweep when
                // Tx1 sweeps or when both tones are fixed, and its Tx2 sweep only when Tx2 sweeps.
                // For example, with Tx1 fixed at 1930 and Tx2 at 1930–1990, only the Tx2 sweep is
                // built.
                var tx1SwpRng = tx1.SweepRange_kHz.Start != tx1.SweepRange_kHz.End;
                var tx2SwpRng = tx2.SweepRange_kHz.Start != tx2.SweepRange_kHz.End;
                var tx1And2FixedRange = tx1.SweepRange_kHz.Start == tx1.SweepRange_kHz.End && tx2.SweepRange_kHz.Start == tx2.SweepRange_kHz.End;

                // Null product slots are skipped. Sweeps are built for each product on each
                // receive band whose assigned port belongs to that band.
                foreach (Product prod in state.Products) {
                    if (prod != null) {
                        Console.WriteLine("PRODUCT: {0}", prod);
                        foreach (var kvp in Instrument.BPIM.FrontEnd.Configuration.RxBands) {
                            Console.WriteLine("RX BAND: {0}. {1}", kvp.Key, kvp.Value.FrequencyRange_kHz);
                            if (state.RxPorts.TryGetValue(kvp.Key, out FrontPort port)) {
                                if (kvp.Value.Ports.Contains(port)) {
                                    if (prod.Type == ProductType.F1) {
                                        // The Tx1 sweep needs Tx2's range end at or above Tx1's
                                        // range start.
                                        if (tx2.SweepRange_kHz.End >= tx1.SweepRange_kHz.Start && (tx1SwpRng || tx1And2FixedRange)) {
                                            double tx1Step = prod.GetRxFrequencyStep_kHz(TransmitterID.Tx1, (double)state.SweepStep_kHz);
                                            // endOfBand is the Tx2 frequency held during the Tx1
                                            // sweeps, and it also caps their end. If 0 remains, no
                                            // segment starting above 0 yields a sweep.
                                            double endOfBand = 0;
                                            var validTx1Segments = new List<Range>();
                                            // The Tx1 sweep range is split into one segment per Tx
                                            // band on the chosen port, keeping only each band's
                                            // overlap with the range.
                                            foreach (var kvpTx in txBands) {
                                                if (kvpTx.Value.Ports.Contains(txPort)) {
                                                    Range validTx1Range = kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx1].Intersect(tx1.SweepRange_kHz);
                                                    if (!validTx1Range.IsEmpty) {
                                                        Console.WriteLine("TX1 Sweep - TX BAND: {0}. {1}. Tx Range: {2}", kvpTx.Key, kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx1], validTx1Range);
                                                        validTx1Segments.Add(validTx1Range);
                                                    }
                                                    // When a band contains Tx2's range end, that end is
                                                    // used. Otherwise the end of the Tx2 range of a band
                                                    // lying below it is used, unless the exact end was
                                                    // already found. For example, bands with Tx2 ranges
                                                    // 1930–1990 and 2110–2155 and a Tx2 end of 2000 give
                                                    // 1990.
                                                    if (kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.SweepRange_kHz.End)) {
                                                        endOfBand = tx2.SweepRange_kHz.End;
                                                    } else if (endOfBand != tx2.SweepRange_kHz.End && tx2.SweepRange_kHz.End > kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx2].End) {
                                                        endOfBand = kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx2].End;
                                                    }
                                                }
                                            }
                                            // Segments starting above endOfBand are dropped. The
                                            // others end at the lower of their own end and
                                            // endOfBand.
                                            foreach (var validSegment in validTx1Segments) {
                                                if (endOfBand >= validSegment.Start) {
                                                    Range tx1Range = new Range(validSegment.Start, Math.Min(validSegment.End, endOfBand));
                                                    try {
                                                        var pimSweep1 = new PIMSweep(TransmitterID.Tx1,
                                                                                    new Measurement(prod, txPort, port, kvp.Value.Switch),
                                                                                    Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                                    endOfBand,
                                                                                    tx1Range,
                                                                                    tx1Step,
                                                                                    kvp.Value.FrequencyRange_kHz);
                                                        // Each sweep has the guard band applied before it is
                                                        // kept.
                                                        pimSweep1.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                                        Console.WriteLine("F1 PIMSweep: {0}", pimSweep1);
                                                        pimSweeps.Add(pimSweep1);
                                                    } catch (Exception) {
                                                    }
                                                }
                                            }
                                        }

                                        // The Tx2 sweep mirrors the Tx1 case. Tx1 is held low and
                                        // each Tx2 segment starts no lower than that held
                                        // frequency.
                                        if (tx1.SweepRange_kHz.Start <= tx2.SweepRange_kHz.End && tx2SwpRng) {
                                            double tx2Step = prod.GetRxFrequencyStep_kHz(TransmitterID.Tx2, (double)state.SweepStep_kHz);
                                            // earliestFreqInBand is the Tx1 range start when a
                                            // band contains it. Otherwise it is the start of the
                                            // Tx1 range of a band lying above that start, unless
                                            // the exact start was already found.
                                            double earliestFreqInBand = 0;
                                            var validTx2Segments = new List<Range>();
                                            foreach(var kvpTx in txBands) {
                                                if (kvpTx.Value.Ports.Contains(txPort)) {
                                                    Range validTx2Range = kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx2].Intersect(tx2.SweepRange_kHz);
                                                    if (!validTx2Range.IsEmpty) {
                                                        Console.WriteLine("TX2 Sweep - TX BAND: {0}. {1}. Tx Range: {2}", kvpTx.Key, kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx2].ToString(), validTx2Range);
                                                        validTx2Segments.Add(validTx2Range);
                                                    }
                                                    if (kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.SweepRange_kHz.Start)) {
                                                        earliestFreqInBand = tx1.SweepRange_kHz.Start;
                                                    } else if (earliestFreqInBand != tx1.SweepRange_kHz.Start && tx1.SweepRange_kHz.Start < kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start) {
                                                        earliestFreqInBand = kvpTx.Value.FrequencyRange_kHz[TransmitterID.Tx1].Start;
                                                    }
                                                }
                                            }
                                            foreach (Range validSegment in validTx2Segments) {
                                                // Segments ending below the held Tx1 frequency are
                                                // dropped.
                                                if (earliestFreqInBand <= validSegment.End) {
                                                    Range tx2Range = new Range(Math.Max(validSegment.Start, earliestFreqInBand), validSegment.End);
                                                    try {
                                                        var pimSweep2 = new PIMSweep(TransmitterID.Tx2,
                                                                                    new Measurement(prod, txPort, port, kvp.Value.Switch),
                                                                                    Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                                    earliestFreqInBand,
                                                                                    tx2Range,
                                                                                    tx2Step,
                                                                                    kvp.Value.FrequencyRange_kHz);
                                                        pimSweep2.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                                        Console.WriteLine("F2 PIMSweep: {0}", pimSweep2);
                                                        pimSweeps.Add(pimSweep2);
                                                    } catch (Exception) {
                                                    }
                                                }
                                            }
                                        }
                                    } else if (prod.Type == ProductType.F1H) {
                                        // F1H and F2H use the full tone range as one sweep,
                                        // without splitting it by band. A constructor failure is
                                        // logged, not fatal.
                                        try {
                                            double tx1HStep = prod.GetRxFrequencyStep_kHz(TransmitterID.Tx1, (double)state.SweepStep_kHz);
                                            var pimSweep1 = new PIMSweep(TransmitterID.Tx1,
                                                                         new Measurement(prod, txPort, port, kvp.Value.Switch),
                                                                         Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                         tx2.SweepRange_kHz.End,
                                                                         tx1.SweepRange_kHz,
                                                                         tx1HStep,
                                                                         kvp.Value.FrequencyRange_kHz);
                                            pimSweep1.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                            Console.WriteLine("F1H PIMSweep: {0}", pimSweep1);
                                            pimSweeps.Add(pimSweep1);
                                        } catch (Exception ex) {
                                            Console.WriteLine("Error creating F1H PIMSweep: {0}", ex);
                                        }
                                    } else if (prod.Type == ProductType.F2H) {
                                        try {
                                            double tx2HStep = prod.GetRxFrequencyStep_kHz(TransmitterID.Tx2, (double)state.SweepStep_kHz);
                                            var pimSweep2 = new PIMSweep(TransmitterID.Tx2,
                                                                         new Measurement(prod, txPort, port, kvp.Value.Switch),
                                                                         Instrument.BPIM.Transceiver.Configuration.Synth.FrequencyResolution_kHz,
                                                                         tx1.SweepRange_kHz.Start,
                                                                         tx2.SweepRange_kHz,
                                                                         tx2HStep,
                                                                         kvp.Value.FrequencyRange_kHz);
                                            pimSweep2.AvoidTxCollisions(TX_GUARD_BAND_KHZ);
                                            Console.WriteLine("F2H PIMSweep: {0}", pimSweep2);
                                            pimSweeps.Add(pimSweep2);
                                        } catch (Exception ex) {
                                            Console.WriteLine("Error creating F2H PIMSweep: {0}", ex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The list is stored before the checks below, so it may hold sweeps from a
                // rejected configuration, which StartSweeping then refuses to run.
                m_sweeps = pimSweeps;

                // Zero sweeps fails here, so on success m_sweeps[0] always exists for
                // StartSweeping and SetPorts.
                if (pimSweeps.Count == 0) {
                    result.Configured = false;
                    result.ConfigurationErrorMessage = "No valid sweeps were generated. Please select a new sweep range or other IM Products";
                    ConfigurationStatus = result;
                    return result;
                }

                // Every built sweep must use the same Tx port and the same Rx port as the first
                // sweep.
                txPort = m_sweeps[0].Measurement.Tx1Port;
                foreach (PIMSweep pimSweep1 in m_sweeps) {
                    if (pimSweep1.Measurement.Tx1Port != txPort) {
                        result.Configured = false;
                        result.ConfigurationErrorMessage = "Only one transmit port can be used at a time. Please ensure all transmit bands are set to the same port";
                        ConfigurationStatus = result;
                        return result;
                    }
                }

                rxPort = m_sweeps[0].Measurement.RxPort;
                foreach (PIMSweep pimSweep1 in m_sweeps) {
                    if (pimSweep1.Measurement.RxPort != rxPort) {
                        result.Configured = false;
                        result.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                        ConfigurationStatus = result;
                        return result;
                    }
                }

                // A missing Rx cable loss is stored in the state as 0, then applied to the
                // transceiver.
                if (!state.TestPortCableLosses_dB.TryGetValue(rxPort, out double rxLoss)) {
                    state.TestPortCableLosses_dB[rxPort] = 0;
                }

                Instrument.BPIM.Transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];

                // Configured is set before StartSweeping, because StartSweeping checks it and
                // refuses to run otherwise.
                result.Configured = true;
                ConfigurationStatus = result;

                // Metadata index i matches m_sweepIndex in OnSweepResult, so each segment of
                // points maps to its sweep. Peaks are keyed by product, so an F1 product's Tx1 and
                // Tx2 sweeps share one peak.
                for (int i = 0; i < m_sweeps.Count; i++) {
                    Product prod = m_sweeps[i].Measurement.Product;
                    md.Metadata[i] = new MeasurementMetadata(MeasurementType.PIM, prod, m_sweeps[i].PointCount, false, m_sweeps[i].RxRange_kHz, m_sweeps[i].TxSweepID, m_sweeps[i].TxStep_kHz);
                    md.Peak[prod] = null;
                }

                // Evaluation use starts sweeping at once. Production use only routes the ports and
                // waits for Trigger.
                if (Instrument.Use == Use.Evaluation) {
                    StartSweeping();
                } else {
                    Instrument.BPIM.SetPorts(m_sweeps[0].Measurement.Tx1Port, m_sweeps[0].Measurement.RxPort, m_sweeps[0].Measurement.RxSwitch);
                }
            }

            // Metadata is published outside the lock, and only on success.
            OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, null));
            return result;
        }

        /// <summary>
        /// Always refuses and notifies; this mode never performs DTP calibration.
        /// </summary>
        public override bool StartDTPCalibration() {
            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "DTP Calibration Failed", "Unable to perform DTP Calibration", "DTP Calibration cannot be performed while in Swept PIM Mode. Switch to RTF Mode first."));
            return false;
        }

        /// <summary>
        /// Starts the sweep list from its first sweep. It does nothing, apart from logging and
        /// notifying, when the mode is not configured or the sweeper is already running.
        /// </summary>
        void StartSweeping() {
            if (!ConfigurationStatus.Configured) {
                Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage));
                Instrument.LogToInstrument("[PIMMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
                return;
            }

            if (Instrument.BPIM.Transceiver.Sweeper.Running) {
                Instrument.LogToInstrument("[PIMMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }

            try {
                var state = Instrument.Use == Use.Evaluation ? Instrument.State : Instrument.ProductionState;
                
                
                // Without peak hold, peaks are cleared at the start of every full pass.
                if (!state.PeakHold) {
                    ResetPeaks();
                }

                SweepProgress = 0;
                m_sweepIndex = 0;
                m_pointIndex = 0;
                Instrument.LogToInstrument("[PIMMode.StartSweeping] {0} - {1}", m_sweepIndex, m_sweeps[m_sweepIndex]);
                Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                Paused = false;
            } catch (Exception ex) {
                SweepFailed(ex);
            }
        }

        void StopSweeping() {
            Instrument.BPIM.Transceiver.Sweeper.StopSweep();
        }

        /// <summary>
        /// Handles one reported point. It stores the point unless it is a spur, updates the
        /// product's peak and lead, and on a finished sweep starts the next one or completes the
        /// pass. The update is published once at the end, and also before a sweep change.
        /// </summary>
        void OnSweepResult(object sender, SweepEventArgs e) {
            var args = e as PIMSweepEventArgs;
            if (args == null) {
                Instrument.LogToInstrument($"[PIMMode.OnSweepResult] PIM Sweep result is null");
                return;
            }

            // A sweeper error ends the run through SweepFailed, and no data is stored.
            if (args.Exception != null) {
                SweepFailed(args.Exception);
                return;
            }

            try {
                SweepProgress = args.Progress;
                var md = new MeasurementData(false);

                lock (m_lock) {
                    // A result whose sweep number differs from the sweeper's current one comes
                    // from a stopped sweep and is dropped without publishing.
                    if (args.SweepNumber != Instrument.BPIM.Transceiver.Sweeper.SweepNumber) {
                        Instrument.LogToInstrument($"[PIMMode.OnSweepResult] PIM Sweep result {args.SweepNumber} does not match expected sweep number {Instrument.BPIM.Transceiver.Sweeper.SweepNumber}");
                        return;
                    }

                    // The Tx1 and Tx2 frequencies are passed as the two transmit arguments.
                    bool isSpur = Instrument.BPIM.Transceiver.IsSpurGenerated(args.TxFrequency_kHz[TransmitterID.Tx1], args.TxFrequency_kHz[TransmitterID.Tx2], args.RxFrequency_kHz);

                    // Spur points are logged only. They leave no data, and m_pointIndex is not
                    // advanced.
                    if (!isSpur) {
                        var txData = new Dictionary<TransmitterID, MeasurementPoint.TxData>();
                        foreach (TransmitterID tx in Enum.GetValues(typeof(TransmitterID))) {
                            txData[tx] = new MeasurementPoint.TxData(Instrument.BPIM.Transceiver.Tx[tx].On,
                                                                     args.TxFrequency_kHz[tx],
                                                                     args.TxPower_dBm[tx],
                                                                     Instrument.BPIM.Transceiver.Tx[tx].Temperature_degC);
                        }

                        // The receive power is rounded to two decimals. Each transmitter's
                        // on-state and temperature are read from the transceiver when the result
                        // arrives.
                        var p = new MeasurementPoint(args.RxFrequency_kHz, Math.Round(args.RxPower_dBm, 2), txData);
                        // The point goes into segment m_sweepIndex at position m_pointIndex.
                        md.Points.Add(m_sweepIndex, new Segment<MeasurementPoint>(p, m_pointIndex, 0));

                        Product prod = m_sweeps[m_sweepIndex].Measurement.Product;

                        // The stored peak is replaced when none exists yet or this point is
                        // higher. The comparison uses m_data, so it needs m_data.Peak to already
                        // hold this product.
                        if (m_data.Peak[prod] == null || p.Y > m_data.Peak[prod].Y) {
                            md.Peak[prod] = p;
                        }

                        // Lead always holds the latest point of the product, including points
                        // below the peak.
                        md.Lead[prod] = p;
                    } else {
                        Instrument.LogToInstrument("[PIMMode.OnSweepResult] Spur Detected. Sweep number {0}. Progress {1}", args.SweepNumber, args.Progress);
                    }

                    if (args.Finished) {
                        // After the last sweep, Evaluation use publishes and restarts the list.
                        // Production use marks the update Finished, which is published below.
                        if (m_sweepIndex == m_sweeps.Count - 1) {
                            if (Instrument.Use == Use.Evaluation) {
                                OnMeasurement(new MeasurementEventArgs(ModeID, md, args.SweepNumber, null));
                                StartSweeping();
                            } else {
                                md.Finished = true;
                            }
                        } else {
                            // The current update is published before moving on, because the next
                            // sweep's points use a new segment index.
                            OnMeasurement(new MeasurementEventArgs(ModeID, md, args.SweepNumber, null));
                            m_sweepIndex++;
                            m_pointIndex = 0;
                            try {
                                Instrument.LogToInstrument("[PIMMode.StartSweeping] {0} - {1}", m_sweepIndex, m_sweeps[m_sweepIndex]);
                                // The next sweep is started directly, without StartSweeping, so
                                // peaks and progress are not reset between sweeps of one pass.
                                Instrument.BPIM.Transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                            } catch (Exception ex) {
                                SweepFailed(ex);
                            }
                        }
                    } else {
                        if (!isSpur) {
                            m_pointIndex++;
                        }
                    }
                }
                // The update is published only while the sweeper still has this sweep number, so
                // the update is skipped when the Evaluation restart above has moved the sweeper to
                // a new sweep number.
                if (args.SweepNumber == Instrument.BPIM.Transceiver.Sweeper.SweepNumber) {
                    OnMeasurement(new MeasurementEventArgs(ModeID, md, args.SweepNumber, null));
                }

            } catch (ConnectionException ex) {
                SweepFailed(ex);
            }
        }

        /// <summary>
        /// Turns transmitters off, ignoring a connection failure while doing so. In non-Evaluation
        /// use it publishes a Finished update that carries the exception, so a waiting run sees its
        /// end. It then logs the error and notifies with the inner exception's message, or an empty
        /// string.
        /// </summary>
        void SweepFailed(Exception ex) {
            try {
                SetTxOff();
            } catch (ConnectionException ) {
            }

            if (Instrument.Use != Use.Evaluation) {
                var md = new MeasurementData(false);
                md.Finished = true;
                Console.WriteLine("[PIMMode.SweepFailed] Calling OnMeasurement. Sweep number - {0}", Instrument.BPIM.Transceiver.Sweeper.SweepNumber);
                OnMeasurement(new MeasurementEventArgs(ModeID, md, Instrument.BPIM.Transceiver.Sweeper.SweepNumber, ex));
            }

            string exception = ex.InnerException == null ? "" : ex.InnerException.Message;
            Instrument.LogToInstrument("{0}. {1}", ex, exception);
            Instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Sweep Failed", ex.Message, exception));
        }
    }
}
