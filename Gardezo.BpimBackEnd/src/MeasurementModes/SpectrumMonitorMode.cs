/*
 * Runs a receive sweep that monitors the spectrum on the instrument. Configure checks the two-tone
 * transmit settings and builds one RxSweep for each receive band that overlaps the requested
 * range. StartSweeping launches the first segment on the transceiver's Sweeper.
 * OnTransceiverSweeperResult turns each result into a MeasurementPoint, moves to the next segment
 * when one finishes, and starts the set again in continuous trigger mode. Activate subscribes to
 * sweeper results and transmitter state changes, and Deactivate removes those subscriptions. Entry
 * points re-dispatch themselves to the instrument thread when InvokeRequired, and failures go
 * through SweepFailed, which turns tones off, posts notifications and stops the sweeper.
 */
using Gardezo.Platform;
using Gardezo.Platform.Csv;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gardezo.BpimCommon;
using MeasurementType = Gardezo.BpimCommon.MeasurementType;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.IqaCore;
using Gardezo.Report;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimBackEnd.MeasurementModes
{
    /// <summary>
    /// Holds the sweep list and the sweep cursor across asynchronous sweeper callbacks. The
    /// inherited base Mode supplies m_instrument, m_transceiver, m_data, ConfigurationStatus and
    /// the thread-dispatch helpers used throughout.
    /// </summary>
    internal class SpectrumMonitorMode : Mode
    {
        #region Private Fields
        /// <summary>
        /// Sweep segments built by Configure, one for each receive band whose overlap with the
        /// requested range gives more than one point. The whole list is replaced on each Configure
        /// that gets past the port, power and tone checks, and it is indexed by m_sweepIndex.
        /// </summary>
        private List<RxSweep> m_sweeps = [];
        /// <summary>
        /// Index into m_sweeps of the segment now running. StartSweeping resets it to 0, and
        /// OnTransceiverSweeperResult increments it when a segment that is not the last one
        /// finishes. It is also the key under which points are added to MeasurementData.Points.
        /// </summary>
        private int m_sweepIndex;
        /// <summary>
        /// Position of the next plotted point within the current segment. Spur results do not
        /// advance it, so the indices count only the points that were actually emitted.
        /// </summary>
        private int m_pointIndex;
        /// <summary>
        /// Set while SetTonesOn switches the transmitters. While it is set,
        /// OnTransceiverStateChanged ignores the state changes this mode causes itself, instead of
        /// stopping or restarting the sweep in the middle of the switch.
        /// </summary>
        private bool m_ignoreTransceiverStateChange;

        #endregion

        /// <summary>
        /// Registers the mode under ModeId.SpectrumMonitor. No hardware is touched until Activate
        /// runs.
        /// </summary>
        public SpectrumMonitorMode(Instrument instrument) : base(ModeId.SpectrumMonitor, instrument)
        {
        }

        #region Public Members

        /// <summary>
        /// Brings the mode live in this order: clear the display, prepare the transceiver, hook
        /// sweeper results, configure without sweeping, then either reset the instrument state or
        /// reset the mode and its peaks. Transmitter state changes are hooked last.
        /// </summary>
        public override async Task Activate()
        {
            // Re-enters itself on the instrument thread and returns, so the rest of the body only
            // runs there. The same pattern is used by the other entry points below.
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Activate);
                return;
            }

            Active = true;
            SweepProgress = 0;
            Paused = false;
            // Clears the remembered transmitter states that ResumeMeasurements restores. A pause
            // left over from an earlier activation therefore cannot turn tones back on.
            m_tx1On = false;
            m_tx2On = false;
            m_instrument.InstrumentLogger?.LogInfo("Activating Spectrum Mode");

            // As in Deactivate, an empty MeasurementData(true) event goes out first, so the
            // display is cleared before this mode sends any data.
            var data = new MeasurementData(true);
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));

            try
            {
                // Engineering use works from the editable State and any other use from
                // ProductionState. The same choice is repeated throughout the mode.
                var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
                m_transceiver.EnableRxSynths(true);
                // Low-noise monitoring listens with the transmitters shut down. Otherwise a
                // transmitter found Off triggers PowerAndBiasTransmitters, and the transmit
                // synthesizers are enabled as well as the receive ones.
                if (state.LowNoiseSpectrumMonitor)
                {
                    m_instrument.ShutDownTransmitters();
                }
                else
                {
                    if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off)
                    {
                        m_instrument.PowerAndBiasTransmitters();
                    }

                    m_transceiver.EnableSynths(true);
                }
                m_transceiver.RxAttennuatorControlEnabled = true;
                // Tones start off in either case. Sweeping only begins later, through Reset in
                // continuous engineering use or through Trigger.
                await SetTonesOn(false);

            }
            catch (Exception e)
            {
                // Errors while preparing the hardware are only logged. Activation still goes on to
                // subscribe and configure.
                m_instrument.InstrumentLogger?.LogError("[SpectrumMonitorMode.Activate]", e);
            }

            // Subscribed before Configure and Reset, so a sweep that Reset starts already has its
            // results handled.
            m_transceiver.Sweeper.Result += OnTransceiverSweeperResult;

            var configurationStatus = await Configure(false);
            // m_resettingState is true only while the ResetState call below is in progress. A
            // failure at that point means the reset state itself would not configure, so an error
            // notification is posted instead of starting another reset.
            if (!configurationStatus.Configured && m_resettingState)
            {
                m_instrument.AddNotification(null,
                    new Notification(NotificationType.Error, "Error while activating Spectrum Monitor Mode", "Invalid Default State File",
                        configurationStatus.ConfigurationErrorMessage));
            }

            // On a first failure the state is reset once, with the flag held around the call. In
            // every other case, configured or already resetting, Reset and ResetPeaks run.
            if (!configurationStatus.Configured && !m_resettingState)
            {
                m_instrument.InstrumentLogger?.LogWarning($"Resetting State. Failed to configure when activating Spectrum mode.  {configurationStatus.ConfigurationErrorMessage}");
                m_resettingState = true;
                await m_instrument.ResetState(null);
                m_resettingState = false;
            }
            else
            {
                await Reset();
                await ResetPeaks();
            }

            // Removing the handler before adding it keeps at most one subscription per
            // transmitter, even if Activate runs twice without a Deactivate in between.
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged -= OnTransceiverStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged -= OnTransceiverStateChanged;
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged += OnTransceiverStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged += OnTransceiverStateChanged;
        }

        /// <summary>
        /// Removes the subscriptions before stopping, so no late sweep result or transmitter change
        /// can restart a sweep after Active is cleared. It then stops the measurement and sends a
        /// clearing event.
        /// </summary>
        public override async Task Deactivate()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Deactivate);
                return;
            }

            Active = false;

            m_transceiver.Sweeper.Result -= OnTransceiverSweeperResult;
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged -= OnTransceiverStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged -= OnTransceiverStateChanged;

            // Send a message to clear the display
            var data = new MeasurementData(true);
            try
            {
                // Failures in StopMeasurement are logged, and the clearing event below is still
                // sent.
                await StopMeasurement();
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("[SpectrumMode.Deactivate]", e);
            }

            // The current metadata is carried over and every known product peak is set to null.
            // Listeners keep the segment layout but drop all product peaks.
            data.Metadata = m_data.Metadata;
            foreach (var product in m_data.Peak.Keys)
            {
                data.Peak[product] = null;
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
        }

        /// <summary>
        /// Stops any running sweep, clears Paused and sends the current metadata again as a
        /// clearing event. In engineering use the event also carries a copy of the product peaks,
        /// and in continuous engineering use the sweep is restarted before the event is sent.
        /// </summary>
        public override async Task Reset()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Reset);
                return;
            }

            var data = new MeasurementData(true);

            StopSweeping(false);
            Paused = false;

            data.Metadata = m_data.Metadata;
            if (m_instrument.Use == Use.Engineering)
            {
                // The new Dictionary copies the entries, so later changes to m_data.Peak do not
                // alter the data this event carries.
                data.Peak = new Dictionary<Product, MeasurementPoint?>(m_data.Peak);
            }

            if (m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));
        }

        /// <summary>
        /// Sets every product peak in the event to null and clears m_data.SpectrumPeak. The next
        /// non-spur point then becomes the spectrum peak in OnTransceiverSweeperResult.
        /// </summary>
        public override Task ResetPeaks()
        {
            if (InvokeRequired)
            {
                // The dispatched call is not awaited. This method returns a completed task while
                // the peak reset runs on the instrument thread.
                RunOnInstrumentThread(ResetPeaks);
                return Task.CompletedTask;
            }

            var data = new MeasurementData(false);

            foreach (var product in m_data.Peak.Keys)
            {
                data.Peak[product] = null;
            }

            m_data.SpectrumPeak = null;
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts a measurement after a successful Configure and throws InvalidOperationException
        /// otherwise. It does not dispatch itself; StartSweeping does that.
        /// </summary>
        public override async Task Trigger()
        {
            if (!ConfigurationStatus.Configured)
            {
                throw new InvalidOperationException("Mode must be successfully configured for production use before Trigger can be called. " +
                                                    ConfigurationStatus.ConfigurationErrorMessage);
            }

            // Polls every 100 ms until both transmitters report Biased or 10000 ms of TickCount
            // have passed, and then starts sweeping either way. StartSweeping's own
            // transmitter-state check decides whether the sweep proceeds. Subtracting two int
            // TickCount values keeps the elapsed time correct when the counter wraps.
            int biasCheckTime = Environment.TickCount;
            while ((!m_transceiver.Tx[TransmitterID.Tx1].Biased || !m_transceiver.Tx[TransmitterID.Tx2].Biased) &&
                   Environment.TickCount - biasCheckTime < 10000)
            {
                await Task.Delay(100);
            }
            
            await StartSweeping();
        }

        /// <summary>
        /// Stops the sweeper without alarm checks and then turns tones off. SetTonesOn(false)
        /// returns early if both transmitters are already off.
        /// </summary>
        public override async Task StopMeasurement()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(StopMeasurement);
                return;
            }

            StopSweeping(false);
            await SetTonesOn(false);
        }

        /// <summary>
        /// Records whether each transmitter was on before turning tones off, so ResumeMeasurements
        /// can restore those exact states. The recording must happen before SetTonesOn changes
        /// them.
        /// </summary>
        public override async Task PauseMeasurements()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(PauseMeasurements);
                return;
            }

            m_tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            m_tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;
            Paused = true;
            await SetTonesOn(false);
            StopSweeping(false);
        }

        /// <summary>
        /// Restores the recorded transmitter states, except in low-noise mode where the
        /// transmitters stay off. Sweeping restarts only in engineering use, and Paused is cleared
        /// last.
        /// </summary>
        public override async Task ResumeMeasurements()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(ResumeMeasurements);
                return;
            }

            var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;

            if (!state.LowNoiseSpectrumMonitor)
            {
                await m_instrument.SetTxOn(null, m_tx1On, m_tx2On);
            }

            if (m_instrument.Use == Use.Engineering)
            {
                await StartSweeping();
            }

            Paused = false;
        }

        /// <summary>
        /// Switches both transmitters on or off together through the instrument, stopping the sweep
        /// first and muting state-change handling meanwhile. Afterwards it may restart a continuous
        /// engineering sweep, under the conditions below.
        /// </summary>
        public override async Task SetTonesOn(bool tonesOn)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(()=>SetTonesOn(tonesOn));
                return;
            }

            // Turning off is skipped when neither transmitter is on, which avoids a needless stop
            // and Tx command. Turning on always goes ahead.
            if (!tonesOn && !m_transceiver.Tx[TransmitterID.Tx1].On && !m_transceiver.Tx[TransmitterID.Tx2].On)
            {
                return;
            }

            try
            {
                // The flag is set before stopping and cleared in finally, so a switch that throws
                // still restores normal handling of transmitter state changes.
                m_ignoreTransceiverStateChange = true;
                StopSweeping(false);
                await m_instrument.SetTxOn(null, tonesOn, tonesOn);
            }
            catch (Exception e)
            {
                // Switch failures are logged and not rethrown, and the restart checks below still
                // run.
                m_instrument.InstrumentLogger?.LogError("Set Tx " + (tonesOn ? "on" : "off") + " failed.", e);
            }
            finally
            {
                m_ignoreTransceiverStateChange = false;
            }

            var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;

            // Outside low-noise mode, no sweep is restarted if either transmitter is Off or in
            // TxError. Low-noise mode skips this check because Activate shuts the transmitters
            // down.
            if (!state.LowNoiseSpectrumMonitor)
            {
                if ((m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.TxError) ||
                    (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.TxError))
                {
                    return;
                }
            }

            // Example: SetTonesOn(false) in continuous engineering use leaves the transmitters
            // Off, so outside low-noise mode the check above has already returned and turning
            // tones off never restarts sweeping here.
            if (ConfigurationStatus.Configured && Active && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }
        }

        /// <summary>
        /// Writes a CSV report of the current spectrum trace into a folder for this instrument
        /// under My Documents. The file is built on a thread-pool task, and this method returns
        /// before it is written.
        /// </summary>
        public override Task ExportPlotData(string pimUnits)
        {
            if (InvokeRequired)
            {
                return RunOnInstrumentThread(() => ExportPlotData(pimUnits));
            }

            // A new MeasurementData is built from m_data on the instrument thread before the
            // background task reads it.
            var data = new MeasurementData(m_data);
            Task.Run(() =>
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gardezo", "PIM Server", "Reports",
                    $"{m_instrument.Id}-{m_instrument.Model}");
                Directory.CreateDirectory(folder);
                // A local timestamp to the second names the file, so two exports in the same
                // second produce the same file name.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Any unit string other than "dBc" exports as dBm.
                var unit = pimUnits == "dBc" ? Unit.dBc : Unit.dBm;

                var groups = new List<CsvGroup>();
                var header = new CsvGroup();
                header.Items.Add(new CsvProperty { Name = "MeasurementType", Value = "Spectrum" });
                header.Items.Add(new CsvProperty { Name = "Instrument", Value = m_instrument.Model + " (" + m_transceiver.SerialNumber + ")" });
                groups.Add(header);

                // Each segment with at least one point gets its own CsvGroup, and empty segments
                // are skipped.
                foreach (var segment in data.Points)
                {
                    if (segment.Value.Items.Count < 1)
                    {
                        continue;
                    }

                    var first = segment.Value.Items[0];
                    var group = new CsvGroup { Name = "Spectrum Trace" };
                    // Tone settings come from the segment's first point and are written only if
                    // either tone was on at that point.
                    if (first.Tx[TransmitterID.Tx1].On || first.Tx[TransmitterID.Tx2].On)
                    {
                        group.Items.Add(new CsvProperty { Name = "F1 (MHz)", Value = (first.Tx[TransmitterID.Tx1].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture) });
                        group.Items.Add(new CsvProperty { Name = "F2 (MHz)", Value = (first.Tx[TransmitterID.Tx2].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture) });
                        group.Items.Add(new CsvProperty { Name = "P1 (dBm)", Value = first.Tx[TransmitterID.Tx1].PowerSetPoint_dBm.ToString(CultureInfo.InvariantCulture) });
                        group.Items.Add(new CsvProperty { Name = "P2 (dBm)", Value = first.Tx[TransmitterID.Tx2].PowerSetPoint_dBm.ToString(CultureInfo.InvariantCulture) });
                    }

                    var peakTable = new CsvTable { Name = "Peak" };
                    peakTable.Columns.Add("Frequency (MHz)");
                    peakTable.Columns.Add("Power (" + pimUnits + ")");
                    var dataTable = new CsvTable { Name = "Data" };
                    dataTable.Columns.Add("Frequency (MHz)");
                    dataTable.Columns.Add("Power (" + pimUnits + ")");

                    // The running peak starts at -1000, and ties keep the earlier point because
                    // the comparison is strict. Example: points at 1000000, 1001000 and 1002000
                    // kHz with converted powers -90, -85 and -85 give the peak row 1001, -85.
                    var peak = new PointD(0, -1000);
                    foreach (var point in segment.Value.Items)
                    {
                        // Units.Convert gets both tone power setpoints of the point, which a dBc
                        // result needs as its carrier reference.
                        double power = Units.Convert(unit, point.Y, Unit.dBm, point.Tx[TransmitterID.Tx1].PowerSetPoint_dBm,
                            point.Tx[TransmitterID.Tx2].PowerSetPoint_dBm);
                        if (power > peak.Y)
                        {
                            peak.X = point.X;
                            peak.Y = power;
                        }

                        // Frequencies are held in kHz and written in MHz, using the invariant
                        // culture so the decimal separator does not depend on the locale.
                        dataTable.Data.Add(new[] { (point.X / 1000.0).ToString(CultureInfo.InvariantCulture), power.ToString(CultureInfo.InvariantCulture) });
                    }

                    peakTable.Data.Add(new[] { (peak.X / 1000.0).ToString(CultureInfo.InvariantCulture), peak.Y.ToString(CultureInfo.InvariantCulture) });
                    group.Items.Add(peakTable);
                    group.Items.Add(dataTable);
                    groups.Add(group);
                }

                var csv = CsvUtils.Serialize(groups);
                var fileName = "Spectrum_" + timestamp + ".csv";
                // File.WriteAllText replaces any existing file with the same name.
                File.WriteAllText(Path.Combine(folder, fileName), csv);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks a proposed configuration without touching the hardware. All Tx ports must match,
        /// all Rx ports must match, a step and a non-empty range must be set, and some receive band
        /// must overlap the range. Example: a range of 700000 to 710000 kHz against a band of
        /// 698000 to 716000 kHz passes.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
        {
            var modeConfigurationResult = new ModeConfigurationResult();

            // Every port is compared with the first one, and the first different value fails at
            // once.
            var port = m.TxPorts.Values.First();
            foreach (var p in m.TxPorts.Values)
            {
                if (p != port)
                {
                    modeConfigurationResult.Configured = false;
                    modeConfigurationResult.ConfigurationErrorMessage =
                        "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                    return modeConfigurationResult;
                }
            }

            var rxport = m.RxPorts.Values.First();
            foreach (var p in m.RxPorts.Values)
            {
                if (p != rxport)
                {
                    modeConfigurationResult.Configured = false;
                    modeConfigurationResult.ConfigurationErrorMessage =
                        "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                    return modeConfigurationResult;
                }
            }

            if (!m.RxSweepStep_kHz.HasValue)
            {
                modeConfigurationResult.Configured = false;
                modeConfigurationResult.ConfigurationErrorMessage = "Rx Sweep frequency step size has not been set";
                return modeConfigurationResult;
            }

            if (m.RxSweepRange_kHz.IsEmpty)
            {
                modeConfigurationResult.Configured = false;
                modeConfigurationResult.ConfigurationErrorMessage = "Rx Sweep frequency range has not been set";
                return modeConfigurationResult;
            }

            // Returns Configured true at the first overlapping band. Unlike Configure, it does not
            // check that the overlap gives more than one sweep point.
            foreach (var rxBand in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
            {
                var intersection = rxBand.Value.FrequencyRange_kHz.Intersect(m.RxSweepRange_kHz);
                if (!intersection.IsEmpty)
                {
                    modeConfigurationResult.Configured = true;
                    return modeConfigurationResult;
                }
            }

            modeConfigurationResult.Configured = false;
            modeConfigurationResult.ConfigurationErrorMessage = "No valid measurements were generated";

            return modeConfigurationResult;
        }

        /// <summary>
        /// Builds one RxSweep per receive band that overlaps the requested range and applies the
        /// transmit settings. It returns at the first failure, storing the result in
        /// ConfigurationStatus. On success m_sweeps is replaced. Failures before the sweeps.Count
        /// check leave the previous sweeps in place.
        /// </summary>
        protected override async Task<ModeConfigurationResult> Configure(bool startSweeping)
        {
            if (InvokeRequired)
            {
                return await RunOnInstrumentThread(()=>Configure(startSweeping));
            }

            var configurationResult = new ModeConfigurationResult { Configured = true };

            // Collects one metadata entry per sweep, keyed by sweep index. It is sent at the end
            // only when configuration succeeds.
            var measurementData = new MeasurementData(true);

            var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;

            // The sweeper is stopped before the ports, power and frequencies below change.
            StopSweeping(false);

            if (m_instrument.Use == Use.Engineering && state.TriggerMode == TriggerMode.Single)
            {
                // Burst mode -> turn off tones until Trigger is called
                await SetTonesOn(false);
            }

            // Create sweeps for segments
            var tx1 = state.Tx[TransmitterID.Tx1];
            var tx2 = state.Tx[TransmitterID.Tx2];
            // The first configured ports are the defaults. txPort may be replaced below by the
            // port whose band holds a tone frequency.
            var txPort = state.TxPorts.Values.First();
            var rxPort = state.RxPorts.Values.First();

            var sweeps = new List<RxSweep>();
            var rxSwitchStates = new List<RxSwitch>();
            // An empty receive range is written back into the state as the first receive band's
            // full range, so the default stays in State or ProductionState.
            if (state.Rx.SweepRange_kHz.IsEmpty)
            {
                Console.WriteLine("[SpectrumMonitorMode.Configure] RX SweepRange is empty, using default.");
                state.Rx.SweepRange_kHz = new Range(m_instrument.Bpim.FrontEnd.Configuration.RxBands.First().Value.FrequencyRange_kHz);
            }

            foreach (var rxBand in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
            {
                var intersection = rxBand.Value.FrequencyRange_kHz.Intersect(state.Rx.SweepRange_kHz);
                if (!intersection.IsEmpty)
                {
                    var sweep = new RxSweep(intersection, state.Rx.SweepStep_kHz);
                    
                    // Only overlaps that give more than one point become sweeps. Each sweep's band
                    // switch is stored at the same index in rxSwitchStates.
                    if (sweep.PointCount > 1)
                    {
                        sweeps.Add(sweep);
                        rxSwitchStates.Add(rxBand.Value.Switch);
                    }
                }
            }

            var txPorts = new List<FrontPort>();
            var txBands = m_instrument.Bpim.FrontEnd.Configuration.TxBands;
            
            bool tx1FreqValid = false;
            bool tx2FreqValid = false;
            var tx1Ranges = new List<Range>();
            var tx2Ranges = new List<Range>();
            // Every transmit band offered on a configured port adds its Tx1 and Tx2 ranges to the
            // error text. A tone counts as valid only when the band with the same key as the port
            // entry holds its frequency, and that port then becomes txPort.
            foreach (var portKv in state.TxPorts)
            {
                foreach(var bandKv in txBands)
                {
                    if(bandKv.Value.Ports.Contains(portKv.Value))
                    {
                        tx1Ranges.Add(bandKv.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
                        tx2Ranges.Add(bandKv.Value.FrequencyRange_kHz[TransmitterID.Tx2]);
                        if(bandKv.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.Frequency_kHz))
                        {
                            if(bandKv.Key == portKv.Key)
                            {
                                tx1FreqValid = true;
                            }
                            // txPorts collects the distinct ports that hold a valid tone. More
                            // than one means the tones would need different ports.
                            if (bandKv.Key == portKv.Key && !txPorts.Contains(portKv.Value))
                            {
                                txPorts.Add(portKv.Value);
                                txPort = portKv.Value;
                            }
                        }
                        if ( bandKv.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.Frequency_kHz))
                        {
                            if (bandKv.Key == portKv.Key)
                            {
                                tx2FreqValid = true;
                            }
                            if (bandKv.Key == portKv.Key && !txPorts.Contains(portKv.Value))
                            {
                                txPorts.Add(portKv.Value);
                                txPort = portKv.Value;
                            }
                        }

                    }
                }
            }

            if (txPorts.Count > 1)
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage =
                    "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // Power limits come from the first configured band's stimulus. Setpoint plus the Tx
            // port's cable loss must lie within each tone's range. Example: a 43 dBm setpoint with
            // 0.5 dB of loss is checked as 43.5 dBm.
            var band = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
            var txMap = band.Value.Stimulus.Tx;
            if (!txMap[TransmitterID.Tx1.ToString()].PowerRange_dBm.Contains(tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]) || !txMap[TransmitterID.Tx2.ToString()].PowerRange_dBm.Contains(tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]))
            {
                // The message reports the higher of the two setpoints and only Tx1's power range.
                var powerSetpoint = tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm;
                var cableLoss = state.TestPortCableLosses_dB[txPort];

                var band2 = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault();
                var txMap2 = band2.Value.Stimulus.Tx;              
                var powerRange = txMap2[TransmitterID.Tx1.ToString()].PowerRange_dBm;
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage =
                    $"Transmit power ({powerSetpoint}dBm) plus test port cable loss ({cableLoss}dB) is outside the valid range of {powerRange}dBm";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // Picks the first calibration bias mode, in the order listed, whose value is above
            // setpoint plus cable loss, and keeps the current mode if none is. Example: modes 30,
            // 40 and 46 with 43 + 0.5 = 43.5 select 46.
            int tx1BiasModeRequired = m_transceiver.Tx[TransmitterID.Tx1].BiasMode;
            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx1].CalibrationBiasModes)
            {
                if (tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort] < biasMode)
                {
                    tx1BiasModeRequired = biasMode;
                    break;
                }
            }


            int tx2BiasModeRequired = m_transceiver.Tx[TransmitterID.Tx2].BiasMode;
            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx2].CalibrationBiasModes)
            {
                if (tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort] < biasMode)
                {
                    tx2BiasModeRequired = biasMode;
                    break;
                }
            }

            bool biasChangeRequired = tx1BiasModeRequired != m_transceiver.Tx[TransmitterID.Tx1].BiasMode ||
                                       tx2BiasModeRequired != m_transceiver.Tx[TransmitterID.Tx2].BiasMode;

            // A Tx port different from the one the instrument now uses also forces the tones off
            // around the switch below.
            bool txPortSwitchRequired = m_instrument.Bpim.TxPort != txPort;

            // remember whether or not we're transmitting to restore after a change in bias and/or port selection
            var tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            var tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;

            // If bias change or TxPort switch required, PIM generation may occur during switch, so turn off tones until after the switch
            if ((biasChangeRequired | txPortSwitchRequired) && !state.LowNoiseSpectrumMonitor)
            {
                Console.WriteLine("[SpectrumMode.Configure] Bias change required.");
                await SetTonesOn(false);
            }
            // Set Tx target power
            m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(tx1.PowerSetpoint_dBm,
                state.TestPortCableLosses_dB[txPort]);
            m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(tx2.PowerSetpoint_dBm,
                state.TestPortCableLosses_dB[txPort]);

            // Target power has already been applied here, so a frequency failure below leaves the
            // new power settings in place.
            if (!tx1FreqValid)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var range in tx1Ranges)
                    sb.Append(range).Append("kHz, ");
                string combined = sb.ToString();
                combined = combined.TrimEnd(',', ' '); // remove trailing comma and space
                configurationResult.ConfigurationErrorMessage = $"The selected Tone 1 frequency {tx1.Frequency_kHz}kHz does not fall in the available transmitter bands {combined}";
            }

            // When both tones are invalid, Tone 2's message overwrites Tone 1's.
            if (!tx2FreqValid)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var range in tx2Ranges)
                    sb.Append(range).Append("kHz, ");
                string combined = sb.ToString();
                combined = combined.TrimEnd(',', ' '); // remove trailing comma and space
                configurationResult.ConfigurationErrorMessage = $"The selected Tone 2 frequency {tx2.Frequency_kHz} does not fall in the available transmitter bands {combined}";
            }

            if (!tx1FreqValid | !tx2FreqValid)
            {
                configurationResult.Configured = false;
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // Example: tones at 1805000 and 1805150 kHz are 150 kHz apart and are rejected, while
            // tones exactly 200 kHz apart pass.
            if (Math.Abs(tx2.Frequency_kHz - tx1.Frequency_kHz) < 200)
            {

                configurationResult.ConfigurationErrorMessage = "The frequencies of Tone 1 and Tone 2 cannot be within 200kHz of each other. Please adjust the Tx frequencies";
                configurationResult.Configured = false;
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }
            
            // The spur check applies only outside low-noise mode, where tones are transmitted.
            if (!state.LowNoiseSpectrumMonitor && m_transceiver.IsSpurGenerated(tx1.Frequency_kHz, tx2.Frequency_kHz, 0))
            {
                configurationResult.ConfigurationErrorMessage = "The frequencies of Tone 1 and Tone 2 are generating a spur. Please adjust the Tx frequencies";
                configurationResult.Configured = false;
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }
            
            // Receiver cable loss uses the first configured Rx port, the same port that is passed
            // to SetPorts.
            m_transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];

            //set the ports
            if(rxSwitchStates.Count > 0)
            {
                // Only the first sweep's band switch is applied. With no sweeps, the ports are
                // left unchanged.
                m_instrument.Bpim.SetPorts(txPort, rxPort, rxSwitchStates.First());
            }

            if (!state.LowNoiseSpectrumMonitor)
            {
                // Set Tx Frequencies
                m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz = tx1.Frequency_kHz;
                m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz = tx2.Frequency_kHz;

                // Restore status of transmitters if bias was changed
                if (biasChangeRequired | txPortSwitchRequired)
                {
                    Console.WriteLine($"[SpectrumMode.Configure] Bias was changed. Tx states ({tx1On}, {tx2On})");
                    await m_instrument.SetTxOn(null, tx1On, tx2On);
                }
            }

            // m_sweeps is replaced even when the new list is empty, so a failed count check below
            // leaves no sweeps from the previous configuration.
            m_sweeps = sweeps;

            if (sweeps.Count == 0)
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = "No valid Spectrum Monitor sweeps were generated. Please select a new sweep range or frequency step size";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            configurationResult.Configured = true;
            ConfigurationStatus = configurationResult;
            for (int i = 0; i < m_sweeps.Count; i++)
            {
                // Metadata index i matches the key that OnTransceiverSweeperResult uses for
                // segment i's points.
                measurementData.Metadata[i] = new MeasurementMetadata(MeasurementType.Spectrum, null,
                    m_sweeps[i].PointCount, false, m_sweeps[i].RxRange_kHz);
            }

            // Clears the stored peak so peak comparisons start afresh for the new sweep ranges.
            m_data.SpectrumPeak = null;

            // The receiver frequency is moved only when it lies outside the first sweep's range.
            if (!m_sweeps[0].Range_kHz.Contains(m_transceiver.ReceiverFrequency_kHz))
            {
                // Set to start of first sweep
                m_transceiver.ReceiverFrequency_kHz = m_sweeps[0].Range_kHz.Start;
            }

            // Sweeping starts here only in continuous engineering use, when startSweeping is set
            // and the mode is not paused. Activate passes false.
            if ((true && startSweeping && Paused == false && m_instrument.Use == Use.Engineering && state.TriggerMode == TriggerMode.Continuous))
            {
                await StartSweeping();
            }

            // The metadata event is sent after any sweep start, telling listeners the point count
            // and receive range of each segment.
            OnMeasurement(new MeasurementEventArgs(ModeID, measurementData, m_transceiver.Sweeper.SweepNumber));
            return configurationResult;
        }

        /// <summary>
        /// Always refuses with an error notification and returns false; no calibration is attempted
        /// in this mode.
        /// </summary>
        public override Task<bool> StartDtpCalibration()
        {
            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error,
                "DTP Calibration Failed", "Unable to perform DTP Calibration",
                "DTP Calibration cannot be performed while in Spectrum Monitor Mode. Switch to RTF Mode first."));

            return Task.FromResult(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks the configuration, that the sweeper is idle and, outside low-noise mode, that the
        /// transmitters are usable. It then reapplies each non-Off transmitter's frequency and
        /// power from the state, clears peaks unless peak hold is on, and starts segment 0.
        /// </summary>
        private async Task StartSweeping()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(StartSweeping);
                return;
            }
            if (!ConfigurationStatus.Configured)
            {
                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error,
                    "Invalid Configuration", "Unable to perform measurement",
                    ConfigurationStatus.ConfigurationErrorMessage));
                Console.WriteLine("[SpectrumMonitorMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
                return;
            }

            // A sweeper that is already running is left alone, so repeated restarts from events do
            // not stack sweeps.
            if (m_transceiver.Sweeper.Running)
            {
                Console.WriteLine("[SpectrumMonitorMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }

            var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
            if (!state.LowNoiseSpectrumMonitor)
            {
                if ((m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.TxError) ||
                    (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.TxError))
                {
                    m_instrument.InstrumentLogger?.LogWarning("[SpectrumMode.StartSweeping] Cannot start sweeping. Transmitters not ready");

                    return;
                }
            }
            

            try
            {
                foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
                {
                    if (m_transceiver.Tx[txID].State != TxState.Off)
                    {
                        // Frequency and power are read from the state at every start, so changes
                        // to the state since Configure take effect on the next sweep.
                        m_transceiver.Tx[txID].Frequency_kHz = state.Tx[txID].Frequency_kHz;
                        m_transceiver.Tx[txID].SetTargetPower(state.Tx[txID].PowerSetpoint_dBm, state.TestPortCableLosses_dB[state.TxPorts.Values.First()]);
                    }
                }

                if (!state.PeakHold)
                {
                    await ResetPeaks();
                }

                SweepProgress = 0;
                // Both cursors reset before the first segment starts, so its results are keyed as
                // segment 0 from point 0.
                m_sweepIndex = 0;
                m_pointIndex = 0;
                m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);


                Paused = false;

            }
            catch (Exception e)
            {
                // Any failure while preparing or starting goes through SweepFailed.
                await SweepFailed(e);
            }
        }

        /// <summary>
        /// checkAlarms is passed on to the sweeper. User stops pass false, while failure and
        /// state-change paths pass true.
        /// </summary>
        private void StopSweeping(bool checkAlarms)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(()=>StopSweeping(checkAlarms));
                return;
            }
            m_transceiver.Sweeper.StopSweep(checkAlarms);
        }

        /// <summary>
        /// Handles transmitter state changes that SetTonesOn did not cause. Outside low-noise mode,
        /// a transmitter going Off or into TxError stops the sweep with alarm checks. Otherwise a
        /// continuous engineering sweep restarts, and errors are caught here because the handler is
        /// async void.
        /// </summary>
        private async void OnTransceiverStateChanged(object? sender, EventArgs<TxState> eventArgs)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => OnTransceiverStateChanged(sender, eventArgs));
                return;
            }

            if (m_ignoreTransceiverStateChange)
            {
                return;
            }

            var state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;
            if (!state.LowNoiseSpectrumMonitor)
            {
                if ((m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.TxError) ||
                    (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Off) || (m_transceiver.Tx[TransmitterID.Tx2].State == TxState.TxError))
                {
                    try
                    {
                        StopSweeping(true);
                    }
                    catch (Exception e)
                    {
                        m_instrument.InstrumentLogger?.LogError("Failed to stop sweep.", e);
                    }

                    return;
                }
            }

            // A stop followed by a start resets the segment and point cursors in StartSweeping, so
            // a trace in progress begins again from segment 0.
            if (ConfigurationStatus.Configured && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                try
                {
                    StopSweeping(true);
                    await StartSweeping();
                }
                catch (Exception e)
                {
                    m_instrument.InstrumentLogger?.LogError("Failed to restart sweep.", e);
                }
            }
        }

        /// <summary>
        /// Handles each sweeper result. It checks the result, records one point unless its
        /// frequency is a spur, and when a segment ends it either starts the next segment, restarts
        /// the whole set in continuous engineering use, or marks the data finished.
        /// </summary>
        private async void OnTransceiverSweeperResult(object? sender, SweepEventArgs e)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(()=>OnTransceiverSweeperResult(sender, e));
                return;
            }
            if (!(e is RxSweepEventArgs result))
            {
                Console.WriteLine("[SpectrumMonitorMode.OnSweepResult] Sweep result is null");
                return;
            }

            if (result.Exception != null)
            {
                await SweepFailed(result.Exception);
                return;
            }

            // Receiver errors, or errors on a transmitter that is on, end the sweep through
            // SweepFailed.
            if (m_instrument.HasRxErrors || (m_transceiver.Tx[TransmitterID.Tx1].On && m_instrument.HasTxErrors(TransmitterID.Tx1)) || (m_transceiver.Tx[TransmitterID.Tx2].On && m_instrument.HasTxErrors(TransmitterID.Tx2)))
            {
                await SweepFailed(new Exception(Strings.T("AlarmsEncountered")));
                return;
            }

            try
            {
                SweepProgress = result.Progress;
                Console.WriteLine($"SpectrumMode.OnSweepResult - Progress: {SweepProgress}");
                // Generate a new MeasurementData object to pass to the chart
                var data = new MeasurementData(false);



                // Results whose sweep number differs from the sweeper's current one are dropped
                // without emitting anything.
                if (result.SweepNumber != m_transceiver.Sweeper.SweepNumber)
                {
                    Console.WriteLine($"[SpectrumMonitorMode.OnSweepResult] Sweep result {result.SweepNumber} does not match expected sweep number {m_transceiver.Sweeper.SweepNumber}");
                    return;
                }

                bool pointIsSpur = m_transceiver.IsSpurGenerated(result.RxFrequency_kHz);
                
                if (!pointIsSpur) // Only update chart data if a spur was not generated
                {
                    // Create spectrum data
                    var txData = new Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData>();
                    foreach (TransmitterID txID in Enum.GetValues(typeof(TransmitterID)))
                    {
                        txData[txID] = new(m_transceiver.Tx[txID].On,
                                                    m_transceiver.Tx[txID].Frequency_kHz,
                                                    (m_transceiver.Tx[txID].DutPower_dBm ?? m_transceiver.Tx[txID].DutPowerSetpoint_dBm),
                                                    m_transceiver.Tx[txID].DutPowerSetpoint_dBm,
                                                    m_transceiver.Tx[txID].Temperature_degC, m_transceiver.Tx[txID].PowerOk);
                    }

                    // Power is rounded to two decimals; for example, -87.4567 dBm becomes -87.46.
                    var measurementPoint = new MeasurementPoint(result.RxFrequency_kHz, Math.Round(result.RxPower_dBm, 2),
                        txData);

                    // Each event carries a segment with one point at m_pointIndex, stored under
                    // the key m_sweepIndex.
                    var segment = new Segment<MeasurementPoint>(measurementPoint, m_pointIndex, 0);
                    data.Points.Add(m_sweepIndex, segment);
                    m_pointIndex++;

                    // data.SpectrumPeak is set only when no stored peak exists or this point is
                    // higher than m_data.SpectrumPeak. Otherwise it stays unset in this event.
                    if (m_data.SpectrumPeak == null || measurementPoint.Y > m_data.SpectrumPeak.Y)
                    {
                        data.SpectrumPeak = measurementPoint;
                    }

                    data.SpectrumLead = measurementPoint;
                }
                else
                {
                    Console.WriteLine($"[PIMMode.OnSweepResult] Spur Detected. Sweep number {result.SweepNumber}. Progress {result.Progress}");
                }

                if (result.Finished)
                {
                    // Example: with three sweeps, finishing index 0 or 1 starts the next segment,
                    // and finishing index 2 ends the pass.
                    if (m_sweepIndex == m_sweeps.Count - 1) // This is the last sweep segment
                    {
                        // All sweeps have been completed. Emit a finished measurement event
                        if (m_instrument.Use == Use.Engineering)
                        {
                            if (m_instrument.State.TriggerMode == TriggerMode.Continuous)
                            {
                                // Make a new data object to send to the chart. Don't need to send metadata in subsequent measurements
                                OnMeasurement(new MeasurementEventArgs(ModeID, data, result.SweepNumber));

                                // Start a new sweep
                                await StartSweeping();
                                return;
                            }

                            // Single trigger in engineering use, or any other use: the pass ends
                            // with Finished set, and the event is sent at the bottom only if this
                            // last point was not a spur.
                            data.Finished = true;

                            // Turn off Tx power
                            await SetTonesOn(false);
                        }
                        else
                        {
                            data.Finished = true;
                        }
                    }
                    else // This wasn't the last sweep segment. Start the next one
                    {
                        // The segment's final data goes out before the cursor advances, whether or
                        // not it was a spur, because the return below skips the emit at the
                        // bottom.
                        OnMeasurement(new MeasurementEventArgs(ModeID, data, result.SweepNumber));
                        m_sweepIndex++;
                        m_pointIndex = 0;
                        try
                        {
                            m_transceiver.Sweeper.StartSweep(m_sweeps[m_sweepIndex]);
                        }
                        catch (Exception ex)
                        {
                            await SweepFailed(ex);
                        }

                        return;
                    }
                }

                // Spur results emit nothing here. For other results, the sweep number is compared
                // again after the awaited calls above.
                if (!pointIsSpur && result.SweepNumber == m_transceiver.Sweeper.SweepNumber)
                {
                    OnMeasurement(new MeasurementEventArgs(ModeID, data, result.SweepNumber));
                }
            }
            catch (Exception ex)
            {
                await SweepFailed(ex);
            }
        }

        /// <summary>
        /// Turns tones off, and outside engineering use sends a finished event that carries the
        /// exception. It then warns about an open interlock door, posts the error and stops the
        /// sweeper with alarm checks. Errors in each stage are logged rather than rethrown.
        /// </summary>
        private async Task SweepFailed(Exception ex)
        {
            if(InvokeRequired)
            {
                await RunOnInstrumentThread(()=>SweepFailed(ex));
                return;
            }
            try
            {
                await SetTonesOn(false);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Sweep failed.", e);
            }

            try
            {
                if (m_instrument.Use != Use.Engineering)
                {
                    var data = new MeasurementData(false) { Finished = true };
                    Console.WriteLine($"[SpectrumMonitorMode.SweepFailed] Calling OnMeasurement. Sweep number - {m_transceiver.Sweeper.SweepNumber}");
                    OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, null,
                        ex));
                }

                if (m_instrument.InterlockDoorOpen)
                {
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning,
                        Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message"), ""));
                }

                // The inner exception's message, if there is one, becomes the notification detail;
                // otherwise the detail is empty.
                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error,
                    "Sweep Failed", ex.Message, ex.InnerException?.Message ?? ""));

                StopSweeping(true);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Sweep failed.", e);
            }
        }

        #endregion

    }
}
