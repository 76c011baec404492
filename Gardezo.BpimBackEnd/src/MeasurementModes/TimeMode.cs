/*
 * Measures intermodulation (IM) power against time at fixed tone frequencies and publishes each
 * reading as a point in a ring-buffered trace per IM product. Configure checks the engineering or
 * production state, picks the transmit and receive ports, applies spur-avoidance offsets and
 * builds one Measurement per product. With exactly one measurement it runs in single-IM mode,
 * where points arrive through OnPimUpdated while m_measuring is set. With more than one, a
 * MultiSweep is handed to the transceiver sweeper and points arrive through
 * OnTransceiverSweeperResult. Activate subscribes the handlers and Deactivate removes them, and
 * most entry points first re-run themselves on the instrument thread when InvokeRequired is true.
 */
using Gardezo.BpimCommon;
using MeasurementType = Gardezo.BpimCommon.MeasurementType;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Csv;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Units;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimBackEnd.MeasurementModes
{
    internal class TimeMode : Mode
    {
        /// <summary>
        /// Sweep built by Configure when there is more than one measurement; it stays null in
        /// single-IM mode and after a failed configuration. StartSweeping dereferences it only
        /// outside single-IM mode.
        /// </summary>
        private MultiSweep? m_sweep;
        /// <summary>
        /// Tick count of the first point after a Reset or construction, or null before it. Every
        /// point's X value is the seconds elapsed since this tick.
        /// </summary>
        private int? m_startTime_ms;

        /// <summary>
        /// Next write position in each trace's ring, indexed like the product indices in the
        /// metadata. Each new point advances its entry modulo m_samples.
        /// </summary>
        private int[] m_pointIndex;
        /// <summary>
        /// Ring size taken from state.Samples at the last Configure. A later Configure compares it
        /// with the new sample count to decide whether carried-over traces must be resized.
        /// </summary>
        private int m_samples;
        /// <summary>
        /// True when the last Configure produced exactly one measurement. Points then come from
        /// transceiver PIM updates instead of from sweeper results.
        /// </summary>
        private bool m_singleImMode;

        /// <summary>
        /// One-shot timer that ends a single-trigger measurement by calling StopMeasurement when it
        /// fires.
        /// </summary>
        private readonly Timer m_singleTriggerTimer;
        /// <summary>
        /// Gate for OnPimUpdated in single-IM mode: StartSweeping sets it and StopSweeping clears
        /// it.
        /// </summary>
        private bool m_measuring;

        /// <summary>
        /// Set only while SetTonesOn switches the transmitters, so that OnTransmitterStateChanged
        /// ignores the state changes this class causes itself.
        /// </summary>
        private bool m_ignoreTransceiverStateChange;

        public TimeMode(Instrument instrument) : base(ModeId.Time, instrument)
        {
            // The index array stays empty until Configure sizes it to the measurement count.
            m_pointIndex = new int[0];
            // Built with only a callback, the timer does not fire until Change gives it a due time
            // in Trigger.
            m_singleTriggerTimer = new Timer(OnSingleTriggerTimeout);
        }

        public override async Task Activate()
        {
            if (InvokeRequired)
            {
                // The call is re-run on the instrument thread and this invocation returns, so the
                // body below runs once and only on that thread.
                await RunOnInstrumentThread(Activate);
                return;
            }

            Active = true;
            SweepProgress = 0;

            // Clears the remembered tone states that PauseMeasurements saves and
            // ResumeMeasurements restores.
            m_tx1On = false;
            m_tx2On = false;

            Paused = false;

            m_instrument.InstrumentLogger?.LogInfo("Activating Time Mode");

            MeasurementData data = new MeasurementData(true);
            // Publishes a freshly constructed MeasurementData before configuring, so listeners
            // switch to this mode before any traces exist.
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));

            try
            {
                // If either transmitter is in Standby, both are powered and biased through the
                // instrument before the synthesizers are enabled.
                if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Standby || m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Standby)
                {
                    m_instrument.PowerAndBiasTransmitters();
                }

                m_transceiver.EnableSynths(true);
                m_transceiver.RxAttennuatorControlEnabled = true;


                // Hardware preparation failures are logged and activation continues, so Configure
                // below still runs and reports its own result.
                await SetTonesOn(false);
            }
            catch (Exception e)
            {
                 m_instrument.InstrumentLogger?.LogError("[TimeMode.Activate]", e);
            }

            // Sweeper results are handled from here on; Deactivate removes this handler.
            m_transceiver.Sweeper.Result += OnTransceiverSweeperResult;

            // Passing false keeps Configure from starting a sweep; the Reset below starts one when
            // continuous triggering applies.
            ModeConfigurationResult configurationResult = await Configure(false);

            // A failure while m_resettingState is already set raises an error notification, and
            // the reset below is skipped, so a failing reset state cannot start another reset from
            // this method.
            if(!configurationResult.Configured && m_resettingState)
            {
                m_instrument.AddNotification(null, new Notification(NotificationType.Error, "Unable to activate Time Mode", "Invalid Default State File", configurationResult.ConfigurationErrorMessage ?? ""));
            }

            if (!configurationResult.Configured && !m_resettingState)
            {
                // The flag is held true for the whole awaited reset so that a failing activation
                // during that reset takes the notification path above.
                m_instrument.InstrumentLogger?.LogWarning("Resetting State. Failed to configure when activating Time mode.  " + configurationResult.ConfigurationErrorMessage);
                m_resettingState = true;
                await m_instrument.ResetState();
                m_resettingState = false;
            }
            else
            {
                // Runs when configuration succeeded and also when it failed during a reset, in
                // which case Reset publishes data but StartSweeping refuses to sweep because the
                // mode is unconfigured.
                await Reset();
                await ResetPeaks();
            }

            // Removing each handler before adding it keeps exactly one subscription even when
            // Activate runs repeatedly without Deactivate.
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged -= OnTransmitterStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged -= OnTransmitterStateChanged;
            m_transceiver.PimUpdated -= OnPimUpdated;
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged += OnTransmitterStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged += OnTransmitterStateChanged;
            m_transceiver.PimUpdated += OnPimUpdated;
        }

        public override async Task Deactivate()
        {
            // Marshals to the instrument thread like Activate; handlers are removed first so that
            // switching the tones off below does not trigger sweep restarts or point handling.
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(Deactivate);
                return;
            }

            Active = false;

            m_transceiver.PimUpdated -= OnPimUpdated;
            m_transceiver.Sweeper.Result -= OnTransceiverSweeperResult;
            m_transceiver.Tx[TransmitterID.Tx1].StateChanged -= OnTransmitterStateChanged;
            m_transceiver.Tx[TransmitterID.Tx2].StateChanged -= OnTransmitterStateChanged;

            try
            {
                // Re-issues each transmitter's current Frequency_kHz with a zero spur-avoidance
                // offset; failures are logged and the final publication still happens.
                m_transceiver.Tx[TransmitterID.Tx1].SetFrequencyWithSpurAvoidance(m_transceiver.Tx[TransmitterID.Tx1].Frequency_kHz, 0);
                m_transceiver.Tx[TransmitterID.Tx2].SetFrequencyWithSpurAvoidance(m_transceiver.Tx[TransmitterID.Tx2].Frequency_kHz, 0);
                await SetTonesOn(false);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("[TimeMode.Deactivate]", e);
            }

            MeasurementData data = new MeasurementData(true);
            // The final publication keeps the current metadata and sets the peak of every known
            // product to null.
            data.Metadata = m_data.Metadata;
            foreach (Product product in m_data.Peak.Keys)
            {
                data.Peak[product] = null;
            }
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
        }

        public override async Task Reset()
        {
            if (InvokeRequired)
            {
                // Reset stops sweeping, clears the start time and rewinds the traces, then
                // restarts sweeping only in continuous engineering use.
                await RunOnInstrumentThread(Reset);
                return;
            }

            MeasurementData data = new MeasurementData(true);

            StopSweeping(false);
            Paused = false;

            data.Metadata = m_data.Metadata;

            // Clearing the start time makes the next point define time zero, so a fresh trace
            // starts at X = 0 s.
            m_startTime_ms = null;

            if (m_instrument.Use == Use.Engineering)
            {
                // The current peaks are copied into the published data so that Reset keeps them;
                // ResetPeaks is the call that clears them.
                data.Peak = new Dictionary<Product, MeasurementPoint?>(m_data.Peak);
                // Every write position goes back to slot 0, so new points overwrite the traces
                // from their start. This runs only in engineering use.
                for (int m = 0; m < m_pointIndex.Length; m++)
                {
                    m_pointIndex[m] = 0;
                }

                // Restarting only in continuous triggering means a single trigger waits for
                // Trigger to start its sweep.
                if (m_instrument.State.TriggerMode == TriggerMode.Continuous)
                {
                    await StartSweeping();
                }
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
        }

        public override Task ResetPeaks()
        {
            if (InvokeRequired)
            {
                // The marshalled call is not awaited, so a caller off the instrument thread gets a
                // completed task before the peaks are cleared.
                RunOnInstrumentThread(ResetPeaks);
                return Task.CompletedTask;
            }

            MeasurementData data = new MeasurementData(false);

            // Each product already present in m_data gets a null peak; products not in m_data are
            // left out.
            foreach (Product product in m_data.Peak.Keys)
            {
                data.Peak[product] = null;
            }

            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
            return Task.CompletedTask;
        }

        public override async Task Trigger()
        {
            Console.WriteLine("[TimeMode] SetTrigger start. " + DateTime.Now.ToLongTimeString());
            // Trigger itself is not marshalled, and an unconfigured mode throws with the stored
            // configuration error message.
            if (!ConfigurationStatus.Configured)
            {
                throw new InvalidOperationException($"Mode must be successfully configured before Trigger can be called. {ConfigurationStatus.ConfigurationErrorMessage}");
            }

            if (m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Single)
            {
                // A single trigger in engineering use starts from cleared traces and peaks.
                await Reset();
                await ResetPeaks();

                // The timer is armed for the test time plus 500 ms and does not repeat; for
                // SingleTriggerTestTime_s = 10 that is 500 + 10000 = 10500 ms before
                // StopMeasurement runs.
                m_singleTriggerTimer.Change(500 + m_instrument.State.SingleTriggerTestTime_s * 1000, Timeout.Infinite);
            }

            // Waits up to 10000 ms, polling every 100 ms, for both transmitters to report Biased.
            // The int tick subtraction stays correct across the tick counter's wraparound, and
            // sweeping starts even when the wait times out.
            int biasCheckTime = Environment.TickCount;
            while ((!m_transceiver.Tx[TransmitterID.Tx1].Biased || !m_transceiver.Tx[TransmitterID.Tx2].Biased) && Environment.TickCount - biasCheckTime < 10000)
            {
                await Task.Delay(100);
            }

            await StartSweeping();
        }

        public override async Task StopMeasurement()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(StopMeasurement);
                return;
            }

            // Cancelling the single-trigger timer first keeps it from stopping a later
            // measurement.
            m_singleTriggerTimer.Change(Timeout.Infinite, Timeout.Infinite);

            StopSweeping(false);

            try
            {
                // Tone shutdown failures are logged, so the Finished publication below still goes
                // out.
                await SetTonesOn(false);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Error stopping measurement.", e);
            }

            MeasurementData data = new MeasurementData(false) { Finished = true };
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
            
        }

        /// <summary>
        /// Runs on a timer thread. As an async void method it has no caller to report exceptions
        /// to, so they are caught and logged here, and StopMeasurement marshals itself to the
        /// instrument thread.
        /// </summary>
        private async void OnSingleTriggerTimeout(object? state)
        {
            try
            {
                await StopMeasurement();
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Error stopping measurement.", e);
            }
        }

        public override async Task PauseMeasurements()
        {
            if (InvokeRequired)
            {
                 await RunOnInstrumentThread(PauseMeasurements);
                return;
            }

            // Remembers whether each tone was on so that ResumeMeasurements can restore the same
            // pair.
            m_tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            m_tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;
            // Paused is set before SetTonesOn runs, which keeps its restart check from starting a
            // continuous sweep again during the pause.
            Paused = true;
            await SetTonesOn(false);
            StopSweeping(false);
        }

        public override async Task ResumeMeasurements()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(ResumeMeasurements);
                return;
            }

            // Paused is cleared first because StartSweeping and the tone restart path both require
            // it to be false.
            Paused = false;
            // Restores the tone states saved by PauseMeasurements; after Activate these are both
            // false, so a resume without a pause leaves both tones off.
            await m_instrument.SetTxOn(null, m_tx1On, m_tx2On);
            await StartSweeping();
        }

        public override async Task SetTonesOn(bool tonesOn)
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(() => SetTonesOn(tonesOn));
                return;
            }

            // Switching off when both tones are already off returns at once, without stopping
            // sweeps or touching the transmitters.
            if (!tonesOn && !m_transceiver.Tx[TransmitterID.Tx1].On && !m_transceiver.Tx[TransmitterID.Tx2].On)
            {
                return;
            }

            try
            {
                // Sweeping is stopped before the tones change, and the flag keeps
                // OnTransmitterStateChanged from reacting to the switch; finally clears the flag
                // even when SetTxOn throws.
                m_ignoreTransceiverStateChange = true;
                StopSweeping(false);
                await m_instrument.SetTxOn(null, tonesOn, tonesOn);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Set Tx Off failed.", e);
            }
            finally
            {
                m_ignoreTransceiverStateChange = false;
            }

            // The restart check does not depend on tonesOn. It requires a valid configuration and
            // both transmitters out of Standby and Cooling, and then restarts only in continuous
            // engineering use while active and not paused.
            if (ConfigurationStatus.Configured &&
                m_transceiver.Tx[TransmitterID.Tx1].State != TxState.Standby &&
                m_transceiver.Tx[TransmitterID.Tx1].State != TxState.Cooling &&
                m_transceiver.Tx[TransmitterID.Tx2].State != TxState.Standby &&
                m_transceiver.Tx[TransmitterID.Tx2].State != TxState.Cooling)
            {
                if (Active && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
                {
                    await StartSweeping();
                }
            }
        }

        private async void OnTransmitterStateChanged(object? sender, EventArgs<TxState> eventArgs)
        {
            if (InvokeRequired)
            {
                // The call is re-queued on the instrument thread without waiting for it; the
                // checks below then run only there.
                RunOnInstrumentThread(() => OnTransmitterStateChanged(sender, eventArgs));
                return;
            }

            if (m_ignoreTransceiverStateChange)
            {
                return;
            }

            if (!ConfigurationStatus.Configured)
            {
                return;
            }

            // Either transmitter falling into Standby or Cooling stops the sweep with alarm
            // checking; any other state change restarts it in continuous engineering use.
            if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Standby ||
                m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Cooling ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Standby ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Cooling)
            {
                try
                {
                    StopSweeping(true);
                }
                catch (Exception e)
                {
                    m_instrument.InstrumentLogger?.LogError("Failed to stop sweep.", e);
                }
            }
            else if (ConfigurationStatus.Configured && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                // Restart sweeping
                try
                {
                    // Stopping first is needed because StartSweeping returns without action while
                    // the sweeper is still running.
                    StopSweeping(true);
                    await StartSweeping();
                }
                catch (Exception e)
                {
                    m_instrument.InstrumentLogger?.LogError("Failed to restart sweep.", e);
                }
            }
        }

        public override Task ExportPlotData(string pimUnits)
        {
            if (InvokeRequired)
            {
                // The returned task comes from the marshalled call.
                return RunOnInstrumentThread(() => ExportPlotData(pimUnits));
            }

            // The copy is taken on the instrument thread, so the background writer works on a
            // snapshot while new points keep arriving.
            MeasurementData data = new MeasurementData(m_data);

            // The export runs on a background task that is not awaited; the returned task
            // completes before the file exists, and errors in the writer do not reach the caller.
            Task.Run(() =>
            {
                // The report folder sits under My Documents, and its last part is built from the
                // instrument Id and Model so each instrument writes to its own folder.
                string folder = Path.Combine(new string[]
                {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Gardezo",
                "PIM Server",
                "Reports",
                $"{m_instrument.Id}-{m_instrument.Model}"
                });

                Directory.CreateDirectory(folder);

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // Any value other than "dBc" exports in dBm, although the column headers repeat
                // pimUnits as given.
                Unit unit = pimUnits == "dBc" ? Unit.dBc : Unit.dBm;

                List<CsvGroup> pimReportCsv = new();

                CsvGroup instrumentGroup = new CsvGroup();
                instrumentGroup.Items.Add(new CsvProperty { Name = "MeasurementType", Value = "PIM" });
                instrumentGroup.Items.Add(new CsvProperty { Name = "Instrument", Value = m_instrument.Model + " (" + m_instrument.Bpim.Transceiver.SerialNumber + ")" });
                pimReportCsv.Add(instrumentGroup);

                foreach (var kvp in data.Points)
                {
                    // Empty traces are skipped because the header rows read their tone frequencies
                    // from the first point.
                    if (kvp.Value.Items.Count < 1)
                        continue;

                    CsvGroup traceReportGroup = new CsvGroup { Name = $"{data.Metadata[kvp.Key].Product} Trace" };

                    // The IM frequency comes from the product and the first point's tone
                    // frequencies, converted from kHz to MHz; for example, 1805000 kHz is written
                    // as 1805. Invariant culture keeps a period as the decimal separator.
                    traceReportGroup.Items.Add(new CsvProperty { Name = $"IM Frequency (MHz)", Value = (data.Metadata[kvp.Key].Product.GetRxFrequency_kHz(kvp.Value.Items[0].Tx[TransmitterID.Tx1].Frequency_kHz, kvp.Value.Items[0].Tx[TransmitterID.Tx2].Frequency_kHz) / 1000.0).ToString(CultureInfo.InvariantCulture) });
                    traceReportGroup.Items.Add(new CsvProperty { Name = $"F1 (MHz)", Value = (kvp.Value.Items[0].Tx[TransmitterID.Tx1].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture) });
                    traceReportGroup.Items.Add(new CsvProperty { Name = $"F2 (MHz)", Value = (kvp.Value.Items[0].Tx[TransmitterID.Tx2].Frequency_kHz / 1000.0).ToString(CultureInfo.InvariantCulture) });

                    CsvTable peakOutTable = new CsvTable { Name = "Peak" };
                    peakOutTable.Columns.Add("Time (s)");
                    peakOutTable.Columns.Add($"IM Power ({pimUnits})");
                    CsvTable dataOutTable = new CsvTable { Name = "Data" };
                    dataOutTable.Columns.Add("Time (s)");
                    dataOutTable.Columns.Add($"IM Power ({pimUnits})");
                    dataOutTable.Columns.Add("P1 (dBm)");
                    dataOutTable.Columns.Add("P2 (dBm)");

                    // The running peak starts at Y = -1000 so that any real reading replaces it;
                    // if no point exceeds -1000, the Peak table reports time 0 and -1000.
                    PointD peak = new PointD(0, -1000);

                    foreach (MeasurementPoint point in kvp.Value.Items)
                    {
                        // Each stored dBm value is converted to the report unit using the two tone
                        // power set points, while the P1 and P2 columns show the measured
                        // Power_dBm values.
                        double pim = Units.Convert(unit, point.Y, Unit.dBm, point.Tx[TransmitterID.Tx1].PowerSetPoint_dBm, point.Tx[TransmitterID.Tx2].PowerSetPoint_dBm);

                        dataOutTable.Data.Add(new[]
                        {
                            point.X.ToString(CultureInfo.InvariantCulture),
                            pim.ToString(CultureInfo.InvariantCulture),
                            point.Tx[TransmitterID.Tx1].Power_dBm.ToString(CultureInfo.InvariantCulture),
                            point.Tx[TransmitterID.Tx2].Power_dBm.ToString(CultureInfo.InvariantCulture)
                        });

                        // The strict comparison keeps the earliest time when several points share
                        // the highest value.
                        if (pim > peak.Y)
                        {
                            peak.X = point.X;
                            peak.Y = pim;
                        }
                    }

                    peakOutTable.Data.Add(new[]
                    {
                        peak.X.ToString(CultureInfo.InvariantCulture),
                        peak.Y.ToString(CultureInfo.InvariantCulture)
                    });

                    traceReportGroup.Items.Add(peakOutTable);
                    traceReportGroup.Items.Add(dataOutTable);

                    pimReportCsv.Add(traceReportGroup);
                }

                string pimReportCsvText = CsvUtils.Serialize(pimReportCsv);
                // The file name carries the timestamp to the second, so two exports in the same
                // second write to the same file.
                string pimReportFileName = $"PIMvsTime_{timestamp}.csv";
                File.WriteAllText(Path.Combine(folder, pimReportFileName), pimReportCsvText);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the same checks as Configure on a ModeConfiguration and returns the first failure
        /// found. It does not set ports, power, frequencies or ConfigurationStatus, but it does
        /// query the transceiver for spurs and logs any spur offsets it finds.
        /// </summary>
        public override ModeConfigurationResult ValidateConfiguration(ModeConfiguration m)
        {
            ModeConfigurationResult result = new ModeConfigurationResult();

            // First throws on an empty port map; these defaults are replaced when a band matches
            // below.
            FrontPort txPort = m.TxPorts.Values.First();
            FrontPort rxPort = m.RxPorts.Values.First();

            if (m.Tx1Freq_kHz is null || m.Tx2Freq_kHz is null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a frequency value selected";
                return result;
            }

            var txBands = m_instrument.Bpim.FrontEnd.Configuration.TxBands;

            bool tx1FreqValid = false;
            bool tx2FreqValid = false;

            List<Range> tx1Ranges = new List<Range>();
            List<Range> tx2Ranges = new List<Range>();

            List<FrontPort> txPorts = new List<FrontPort>();
            List<FrontPort> rxPorts = new List<FrontPort>();

            // A tone is valid only when its frequency lies in the band whose key matches the port
            // entry's key; bands under other keys that share the port add their ranges but do not
            // validate. For example, with entries B1 to P1 and B3 to P2, tone 1 in B1 and tone 2
            // in B3 give txPorts {P1, P2} and fail, while both tones in B1 give {P1}.
            foreach (KeyValuePair<string, FrontPort> tx in m.TxPorts)
            {
                foreach (var txBand in txBands)
                {
                    if (txBand.Value.Ports.Contains(tx.Value))
                    {
                        tx1Ranges.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
                        tx2Ranges.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]);

                        if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(m.Tx1Freq_kHz.Value))
                        {
                            if (txBand.Key == tx.Key)
                            {
                                tx1FreqValid = true;
                            }

                            if (txBand.Key == tx.Key && !txPorts.Contains(tx.Value))
                            {
                                txPorts.Add(tx.Value);
                                txPort = tx.Value;
                            }
                        }

                        if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(m.Tx2Freq_kHz.Value))
                        {
                            if (txBand.Key == tx.Key)
                            {
                                tx2FreqValid = true;
                            }

                            if (txBand.Key == tx.Key && !txPorts.Contains(tx.Value))
                            {
                                txPorts.Add(tx.Value);
                                txPort = tx.Value;
                            }
                        }
                    }
                }
            }

            // Count != 1 also rejects zero matched ports, so when neither tone lies in a matching
            // band this message appears before the per-tone frequency messages.
            if (txPorts.Count != 1)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                return result;
            }

            //Check that the Tx power is valid
            if (m.Tx1Power_dBm is null || m.Tx2Power_dBm is null)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Both Tone1 and Tone2 need to have a transmit power value selected";
                return result;
            }

            // The cable loss for the transmit port chosen above is required here, whereas
            // Configure inserts 0 for a missing one.
            if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(txPort))
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Tx port";
                return result;
            }

            // Both power ranges come from the first band in the instrument configuration.
            Range txPowerRange = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm;
            Range tx2PowerRange = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm;
            double cableLoss = m.TestPortCableLosses_dB[txPort];

            // The set point plus cable loss must lie in the range; for example, 43 dBm with 0.5 dB
            // loss is checked as 43.5 dBm. The message quotes the larger set point and its tone's
            // range, and Tone 2's when the two are equal.
            if (!(txPowerRange.Contains(m.Tx1Power_dBm.Value + cableLoss) && tx2PowerRange.Contains(m.Tx2Power_dBm.Value + cableLoss)))
            {
                double transmitPower_dBm = m.Tx1Power_dBm > m.Tx2Power_dBm ? m.Tx1Power_dBm.Value : m.Tx2Power_dBm.Value;
                Range powerRange = m.Tx1Power_dBm > m.Tx2Power_dBm ? txPowerRange : tx2PowerRange;
                result.Configured = false;
                result.ConfigurationErrorMessage = $"Transmit power ({transmitPower_dBm}dBm) plus test port cable loss ({cableLoss}dB) is outside the valid range of {powerRange}dBm";
                return result;
            }

            // Every collected Tone 1 range is listed, repeats included, joined by ", " with the
            // trailing separator trimmed.
            if (!tx1FreqValid)
            {
                StringBuilder ranges = new StringBuilder();
                foreach (Range range in tx1Ranges)
                {
                    ranges.Append(range).Append("kHz, ");
                }

                string rangesString = ranges.ToString();
                rangesString = rangesString.TrimEnd([',', ' ']);

                result.Configured = false;
                result.ConfigurationErrorMessage =
                    $"The selected Tone 1 frequency {m.Tx1Freq_kHz} does not fall in the available transmitter bands {rangesString}";
                return result;
            }

            if (!tx2FreqValid)
            {
                StringBuilder ranges = new StringBuilder();
                foreach (Range range in tx2Ranges)
                {
                    ranges.Append(range).Append("kHz, ");
                }

                string rangesString = ranges.ToString();
                rangesString = rangesString.TrimEnd([',', ' ']);

                string errorMessage =
                    $"The selected Tone 2 frequency {m.Tx2Freq_kHz} does not fall in the available transmitter bands {rangesString}";

                result.Configured = false;
                result.ConfigurationErrorMessage = errorMessage;
                return result;
            }


            // The offsets start at zero and are replaced by AvoidSpur's result for each product
            // whose IM frequency hits a spur. The loop stops at the first non-zero result, so if
            // every result is zero the last one assigned stays.
            Dictionary<TransmitterID, double> offset_kHz = new Dictionary<TransmitterID, double>
            {
                {TransmitterID.Tx1, 0 },
                {TransmitterID.Tx2, 0 }
            };

            foreach (Product product in m.Products)
            {
                if (product == null)
                {
                    continue;
                }

                double imFrequency_kHz = product.GetRxFrequency_kHz(m.Tx1Freq_kHz.Value, m.Tx2Freq_kHz.Value);

                if (m_transceiver.IsSpurGenerated(m.Tx1Freq_kHz.Value, m.Tx2Freq_kHz.Value, imFrequency_kHz))
                {
                    offset_kHz = m_transceiver.AvoidSpur(m.Tx1Freq_kHz.Value, m.Tx2Freq_kHz.Value, product);
                    m_instrument.InstrumentLogger?.LogInfo($"[TimeMode.ValidateConfiguration] Spur avoidance required. Tx offsets ({offset_kHz[TransmitterID.Tx1]}, {offset_kHz[TransmitterID.Tx2]})");

                    if (offset_kHz[TransmitterID.Tx1] != 0 || offset_kHz[TransmitterID.Tx2] != 0)
                    {
                        break;
                    }
                }
            }

            // With the offsets applied, each product takes the first Rx band that contains its IM
            // frequency, has a configured Rx port under the same key and lists that port. A spur
            // that remains at that frequency fails the whole validation.
            foreach (Product product in m.Products)
            {
                if (product == null)
                {
                    continue;
                }

                double imFrequency_kHz = product.GetRxFrequency_kHz(m.Tx1Freq_kHz.Value + offset_kHz[TransmitterID.Tx1], m.Tx2Freq_kHz.Value + offset_kHz[TransmitterID.Tx2]);

                foreach (var rxBand in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
                {
                    if (rxBand.Value.FrequencyRange_kHz.Contains(imFrequency_kHz) && m.RxPorts.TryGetValue(rxBand.Key, out FrontPort bandRxPort) && rxBand.Value.Ports.Contains(bandRxPort))
                    {
                        rxPort = bandRxPort;
                        if (!rxPorts.Contains(rxPort))
                        {
                            rxPorts.Add(rxPort);
                        }

                        // Configured becomes true as soon as any product lands in an Rx band;
                        // later checks can still set it back to false.
                        result.Configured = true;
                        if (m_transceiver.IsSpurGenerated(m.Tx1Freq_kHz.Value + offset_kHz[TransmitterID.Tx1], m.Tx2Freq_kHz.Value + offset_kHz[TransmitterID.Tx2], imFrequency_kHz))
                        {
                            result.Configured = false;
                            result.ConfigurationErrorMessage = $"A Spur is generated at {product}. Please change one of the transmitter frequencies by +/- 100kHz";
                            return result;
                        }

                        break;
                    }
                }
            }

            // Products landing on different Rx ports fail, because one measurement uses one
            // receive path.
            if (rxPorts.Count > 1)
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "Only one receive port can be used in a measurement. Please ensure all active receive bands are set to the same port";
                return result;
            }

            // rxPort is the port of the last matched product, or the first configured Rx port when
            // none matched.
            if (m.TestPortCableLosses_dB == null || !m.TestPortCableLosses_dB.ContainsKey(rxPort))
            {
                result.Configured = false;
                result.ConfigurationErrorMessage = "A Test Port cable loss value is required for Rx port";
                return result;
            }

            // Configured is still false only when no product reached an Rx band, and that case
            // gets this message.
            if (!result.Configured)
            {
                result.ConfigurationErrorMessage = "No valid measurements were generated";
            }

            return result;
        }

        protected override async Task<ModeConfigurationResult> Configure(bool startSweeping)
        {
            if (InvokeRequired)
            {
                // Marshals to the instrument thread and returns the marshalled call's result.
                return await RunOnInstrumentThread(() => Configure(startSweeping));
            }

            ModeConfigurationResult configurationResult = new ModeConfigurationResult();
            MeasurementData data = new MeasurementData(true);

            // Configure stops sweeping, validates the state, sets target power, ports, tone and
            // receiver frequencies, then rebuilds the published data and sets ConfigurationStatus
            // on every return path. Stopping first keeps the sweeper from running against the old
            // setup while the hardware changes.
            StopSweeping(false);

            // Engineering use configures from State and production use from ProductionState.
            BpimState state = m_instrument.Use == Use.Engineering ? m_instrument.State : m_instrument.ProductionState;

            // Single-trigger engineering use switches the tones off before reconfiguring;
            // continuous use keeps them as they are.
            if (m_instrument.Use == Use.Engineering && state.TriggerMode == TriggerMode.Single)
            {
                await SetTonesOn(false);
            }

            List<Measurement> measurements = new List<Measurement>();

            BpimState.TxState tx1 = state.Tx[TransmitterID.Tx1];
            BpimState.TxState tx2 = state.Tx[TransmitterID.Tx2];

            FrontPort txPort = state.TxPorts.Values.First();
            FrontPort rxPort = state.RxPorts.Values.First();

            List<FrontPort> txPorts = new List<FrontPort>();
            var txBands = m_instrument.Bpim.FrontEnd.Configuration.TxBands;
            bool tx1FreqValid = false;
            bool tx2FreqValid = false;
            List<Range> tx1Ranges = new List<Range>();
            List<Range> tx2Ranges = new List<Range>();
            // Port matching is the same as in ValidateConfiguration, except that repeated ranges
            // are collected only once for the error messages.
            foreach (KeyValuePair<string, FrontPort> tx in state.TxPorts)
            {
                foreach (var txBand in txBands)
                {
                    if (txBand.Value.Ports.Contains(tx.Value))
                    {
                        if(!tx1Ranges.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]))
                        {
                            tx1Ranges.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1]);
                        }

                        if (!tx2Ranges.Contains(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]))
                        {
                            tx2Ranges.Add(txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2]);
                        }

                        if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx1].Contains(tx1.Frequency_kHz))
                        {
                            if (txBand.Key == tx.Key)
                            {
                                tx1FreqValid = true;
                            }

                            if (txBand.Key == tx.Key && !txPorts.Contains(tx.Value))
                            {
                                txPorts.Add(tx.Value);
                                txPort = tx.Value;
                            }
                        }

                        if (txBand.Value.FrequencyRange_kHz[TransmitterID.Tx2].Contains(tx2.Frequency_kHz))
                        {
                            if (txBand.Key == tx.Key)
                            {
                                tx2FreqValid = true;
                            }

                            if (txBand.Key == tx.Key && !txPorts.Contains(tx.Value))
                            {
                                txPorts.Add(tx.Value);
                                txPort = tx.Value;
                            }
                        }
                    }
                }
            }

            // Only more than one matched port fails here; zero matched ports falls through to the
            // tone frequency checks, which report the ranges.
            if (txPorts.Count > 1)
            {
                configurationResult.Configured = false;
                configurationResult.ConfigurationErrorMessage = "Only one transmit port can be used in a measurement. Please ensure all active transmit bands are set to the same port";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // A missing cable loss is written into the state as 0 dB, so the state object gains an
            // entry for this port.
            if (!state.TestPortCableLosses_dB.ContainsKey(txPort))
            {
                state.TestPortCableLosses_dB[txPort] = 0;
            }

            Range txPowerRange = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm;
            Range tx2PowerRange = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx2.ToString()].PowerRange_dBm;
            // Each tone's set point plus cable loss must lie in its range from the first
            // configured band, and the message quotes the Tone 1 range.
            if (!(txPowerRange.Contains(tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort]) && tx2PowerRange.Contains(tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort])))
            {
                configurationResult.Configured = false;
                double transmitPower_dBm = tx1.PowerSetpoint_dBm > tx2.PowerSetpoint_dBm ? tx1.PowerSetpoint_dBm : tx2.PowerSetpoint_dBm;
                double cableLoss = state.TestPortCableLosses_dB[txPort];
                Range powerRange = m_instrument.InstrumentConfiguration.Bands.FirstOrDefault().Value.Stimulus.Tx[TransmitterID.Tx1.ToString()].PowerRange_dBm;
                configurationResult.ConfigurationErrorMessage = $"Transmit power ({transmitPower_dBm}dBm) plus test port cable loss ({cableLoss}dB) is outside the valid range of {powerRange}dBm";
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // Picks the first calibration bias mode, in list order, whose value is greater than
            // the tone's total power, and otherwise keeps the current mode. With modes 30, 40, 46
            // and 43 dBm, the result is 46; with 47 dBm, no mode qualifies and the current one
            // stays.
            double tx1Power = tx1.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort];
            int bias1 = m_transceiver.Tx[TransmitterID.Tx1].BiasMode;
            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx1].CalibrationBiasModes)
            {
                if (tx1Power < biasMode)
                {
                    bias1 = biasMode;
                    break;
                }
            }

            double tx2Power = tx2.PowerSetpoint_dBm + state.TestPortCableLosses_dB[txPort];
            int bias2 = m_transceiver.Tx[TransmitterID.Tx2].BiasMode;
            foreach (int biasMode in m_transceiver.Tx[TransmitterID.Tx2].CalibrationBiasModes)
            {
                if (tx2Power < biasMode)
                {
                    bias2 = biasMode;
                    break;
                }
            }

            // bias1 and bias2 are used only to decide whether the tones must be off during this
            // configuration; a port switch forces the same.
            bool biasChangeRequired = bias1 != m_transceiver.Tx[TransmitterID.Tx1].BiasMode || bias2 != m_transceiver.Tx[TransmitterID.Tx2].BiasMode;
            bool txPortSwitchRequired = m_instrument.Bpim.TxPort != txPort;
            // The tone states are captured before switching off so that they can be restored at
            // the end.
            bool tx1On = m_transceiver.Tx[TransmitterID.Tx1].On;
            bool tx2On = m_transceiver.Tx[TransmitterID.Tx2].On;

            if (biasChangeRequired || txPortSwitchRequired)
            {
                Console.WriteLine("[TimeMode.Configure] Bias change required.");
                // The tones go off before new power targets and a different port or bias are set.
                await SetTonesOn(false);
            }

            // Target power is set before the frequency checks, so it is applied even when
            // configuration then fails.
            m_transceiver.Tx[TransmitterID.Tx1].SetTargetPower(tx1.PowerSetpoint_dBm, state.TestPortCableLosses_dB[txPort]);
            m_transceiver.Tx[TransmitterID.Tx2].SetTargetPower(tx2.PowerSetpoint_dBm, state.TestPortCableLosses_dB[txPort]);

            // When both tones are invalid, the Tone 2 message set below overwrites this one.
            if (!tx1FreqValid)
            {
                StringBuilder ranges = new StringBuilder();
                foreach (Range range in tx1Ranges)
                {
                    ranges.Append(range).Append("kHz, ");
                }

                string rangesString = ranges.ToString();
                rangesString = rangesString.TrimEnd([',', ' ']);

                configurationResult.ConfigurationErrorMessage =
                    $"The selected Tone 1 frequency {tx1.Frequency_kHz}kHz does not fall in the available transmitter bands {rangesString}";
            }

            if (!tx2FreqValid)
            {
                StringBuilder ranges = new StringBuilder();
                foreach (Range range in tx2Ranges)
                {
                    ranges.Append(range).Append("kHz, ");
                }

                string rangesString = ranges.ToString();
                rangesString = rangesString.TrimEnd([',', ' ']);

                string errorMessage =
                    $"The selected Tone 2 frequency {tx2.Frequency_kHz} does not fall in the available transmitter bands {rangesString}";

                configurationResult.ConfigurationErrorMessage = errorMessage;
            }

            if (!(tx1FreqValid && tx2FreqValid))
            {
                m_sweep = null;
                configurationResult.Configured = false;
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }

            // The tones must be at least 200 kHz apart, measured without spur offsets; for
            // example, 1805000 and 1805150 kHz differ by 150 kHz and fail.
            if (Math.Abs(tx2.Frequency_kHz - tx1.Frequency_kHz) < 200)
            {
                m_sweep = null;
                configurationResult.ConfigurationErrorMessage = $"The frequencies of Tone 1 and Tone 2 cannot be within {200}kHz of each other. Please adjust the Tx frequencies";
                configurationResult.Configured = false;
                ConfigurationStatus = configurationResult;
                return configurationResult;
            }


            Dictionary<TransmitterID, double> offset_kHz = new Dictionary<TransmitterID, double>
            {
                {TransmitterID.Tx1, 0 },
                {TransmitterID.Tx2, 0 }
            };

            // Spur offsets are chosen the same way as in ValidateConfiguration: the first non-zero
            // AvoidSpur result wins.
            foreach (Product product in state.Products)
            {
                if (product == null)
                {
                    continue;
                }

                double imFrequency_kHz = product.GetRxFrequency_kHz(tx1.Frequency_kHz, tx2.Frequency_kHz);

                if (m_transceiver.IsSpurGenerated(tx1.Frequency_kHz, tx2.Frequency_kHz, imFrequency_kHz))
                {

                    offset_kHz = m_transceiver.AvoidSpur(tx1.Frequency_kHz, tx2.Frequency_kHz, product);
                    m_instrument.InstrumentLogger?.LogWarning($"[TimeMode.Configure] Spur avoidance required. Tx offsets ({offset_kHz[TransmitterID.Tx1]}, {offset_kHz[TransmitterID.Tx2]})");

                    if (offset_kHz[TransmitterID.Tx1] != 0 || offset_kHz[TransmitterID.Tx2] != 0)
                    {
                        break;
                    }
                }
            }

            // Each product becomes a Measurement on the first Rx band that contains its shifted IM
            // frequency and is served by the Rx port configured under that band's key. Products
            // that fit no band are left out, and a spur that remains fails the configuration.
            foreach (Product product in state.Products)
            {
                if (product == null)
                {
                    continue;
                }

                double imFrequency_kHz = product.GetRxFrequency_kHz(tx1.Frequency_kHz + offset_kHz[TransmitterID.Tx1], tx2.Frequency_kHz + offset_kHz[TransmitterID.Tx2]);

                foreach (var rxBand in m_instrument.Bpim.FrontEnd.Configuration.RxBands)
                {
                    if (rxBand.Value.FrequencyRange_kHz.Contains(imFrequency_kHz) && state.RxPorts.TryGetValue(rxBand.Key, out rxPort) && rxBand.Value.Ports.Contains(rxPort))
                    {
                        if (m_transceiver.IsSpurGenerated(tx1.Frequency_kHz + offset_kHz[TransmitterID.Tx1], tx2.Frequency_kHz + offset_kHz[TransmitterID.Tx2], imFrequency_kHz))
                        {
                            configurationResult.Configured = false;
                            configurationResult.ConfigurationErrorMessage = $"A spur is generated at {product}. Please change one of the transmitter frequencies by +/- 100kHz";
                            ConfigurationStatus = configurationResult;
                            return configurationResult;
                        }

                        measurements.Add(new Measurement(product, txPort, rxPort, rxBand.Value.Switch));
                        break;
                    }
                }
            }

            // With no measurement, the error lists every Rx band. Ports are still set, using the
            // first Rx band's switch, and the tones are still tuned, so the hardware follows the
            // state even though nothing can be measured.
            if (measurements.Count == 0)
            {
                m_sweep = null;
                configurationResult.Configured = false;

                StringBuilder ranges = new StringBuilder();
                foreach (FrontEndConfiguration.RxBand range in m_instrument.Bpim.FrontEnd.Configuration.RxBands.Values)
                {
                    ranges.Append(range.FrequencyRange_kHz).Append("kHz, ");
                }

                string rangesString = ranges.ToString();
                rangesString = rangesString.TrimEnd([',', ' ']);

                configurationResult.ConfigurationErrorMessage = "No valid Rx frequencies were generated. Please select new Tx frequencies or other IM Products to generate an IM frequency within the Rx Band (" + rangesString + ")";
                ConfigurationStatus = configurationResult;

                m_instrument.Bpim.SetPorts(txPort, rxPort, m_instrument.Bpim.FrontEnd.Configuration.RxBands.First().Value.Switch);

                m_transceiver.Tx[TransmitterID.Tx1].SetFrequencyWithSpurAvoidance(tx1.Frequency_kHz, offset_kHz[TransmitterID.Tx1]);
                m_transceiver.Tx[TransmitterID.Tx2].SetFrequencyWithSpurAvoidance(tx2.Frequency_kHz, offset_kHz[TransmitterID.Tx2]);

                return configurationResult;
            }

            // Every measurement must share the first one's receive port.
            rxPort = measurements[0].RxPort;
            foreach (Measurement measurement in measurements)
            {
                if (measurement.RxPort != rxPort)
                {
                    configurationResult.Configured = false;
                    configurationResult.ConfigurationErrorMessage = "Only one receive port can be used at a time. Please ensure all receive bands are set to the same port";
                    ConfigurationStatus = configurationResult;
                    return configurationResult;
                }
            }

            // A missing receive cable loss defaults to 0 dB in the state, and the value goes to
            // the transceiver.
            if (!state.TestPortCableLosses_dB.ContainsKey(rxPort))
            {
                state.TestPortCableLosses_dB[rxPort] = 0;
            }
            m_transceiver.RxTestPortCableLoss_dB = state.TestPortCableLosses_dB[rxPort];


            var pointIndex = new int[measurements.Count];
            // Count 0 has already returned, so this branch means exactly one measurement, handled
            // through PIM updates without a MultiSweep.
            m_singleImMode = measurements.Count <= 1;
            if (m_singleImMode)
            {
                m_sweep = null;

                // Trace 0 from the previous data is carried over. If the sample count changed, the
                // trace is resized, and writing resumes after its old items when they fit in the
                // new size, otherwise at 0; for example, 50 old items with 100 samples resume at
                // 50, while 100 old items with 60 samples restart at 0.
                if (m_data.Points.TryGetValue(0, out var trace))
                {
                    if (m_samples != state.Samples)
                    {
                        data.Points.Add(0, trace.Resized(state.Samples));
                        pointIndex[0] = trace.Items.Count < state.Samples ? trace.Items.Count : 0;
                    }
                    else
                    {
                        // With an unchanged sample count, the previous trace and the whole
                        // previous index array are reused, so writing continues where it stopped.
                        data.Points.Add(0, trace);
                        pointIndex = m_pointIndex;
                    }
                }
            
                
                // An existing peak for the product is kept, and a null peak is added below only
                // when there was none.
                if(m_data.Peak.TryGetValue(measurements[0].Product, out var point))
                {
                    data.Peak.Add(measurements[0].Product, point);
                }

                data.Metadata.Add(0, new MeasurementMetadata(MeasurementType.PIM, measurements[0].Product, 0));

                if(!data.Peak.ContainsKey(measurements[0].Product))
                {
                    data.Peak.Add(measurements[0].Product, null);
                }

                m_samples = state.Samples;
                m_pointIndex = pointIndex;

                configurationResult.Configured = true;
                ConfigurationStatus = configurationResult;

                // Single-IM mode sets ports from the measurement, tunes both tones with their
                // offsets and tunes the receiver to the product's frequency at those shifted
                // tones.
                m_instrument.Bpim.SetPorts(measurements[0].Tx1Port, measurements[0].RxPort, measurements[0].RxSwitch);

                m_transceiver.Tx[TransmitterID.Tx1].SetFrequencyWithSpurAvoidance(tx1.Frequency_kHz, offset_kHz[TransmitterID.Tx1]);
                m_transceiver.Tx[TransmitterID.Tx2].SetFrequencyWithSpurAvoidance(tx2.Frequency_kHz, offset_kHz[TransmitterID.Tx2]);

                m_transceiver.ReceiverFrequency_kHz = measurements[0].Product.GetRxFrequency_kHz(tx1.Frequency_kHz + offset_kHz[TransmitterID.Tx1], tx2.Frequency_kHz + offset_kHz[TransmitterID.Tx2]);

            }
            else
            {
                // Old traces are matched to the new measurement list through the previous sweep's
                // Measurements, so they follow their measurement when the order changes; previous
                // order A, B and new order B, C give index 0 the old trace 1 and leave index 1
                // empty. After a single-IM configuration m_sweep is null and nothing is carried
                // over.
                if (m_sweep is not null)
                {
                    for (int i = 0; i < measurements.Count; i++)
                    {
                        int index = m_sweep.Measurements.IndexOf(measurements[i]);
                        if (index >= 0 && m_data.Points.TryGetValue(index, out var trace))
                        {
                            if (m_samples != state.Samples)
                            {
                                data.Points.Add(i, trace.Resized(state.Samples));
                                pointIndex[i] = trace.Items.Count < state.Samples ? trace.Items.Count : 0;
                            }
                            else
                            {
                                data.Points.Add(i, trace);
                                // An unchanged sample count keeps the old write position, taken at
                                // the old index.
                                pointIndex[i] = m_pointIndex[index];
                            }
                        }

                        if (m_data.Peak.TryGetValue(measurements[i].Product, out var point))
                        {
                            data.Peak.Add(measurements[i].Product, point);
                        }
                    }
                }

                // Every measurement gets PIM metadata at its list index and a null peak when no
                // earlier peak was kept.
                for (int i = 0; i < measurements.Count; i++)
                {
                    Product product = measurements[i].Product;
                    data.Metadata.Add(i, new MeasurementMetadata(MeasurementType.PIM, product));

                    if (!data.Peak.ContainsKey(product))
                    {
                        data.Peak.Add(product, null);
                    }
                }

                m_samples = state.Samples;
                m_pointIndex = pointIndex;

                // Ports and the receiver frequency follow the first measurement. The sweep gets
                // the shifted tone frequencies and the measurement list, with a last argument of
                // 10 in engineering use and 1 otherwise.
                m_instrument.Bpim.SetPorts(measurements[0].Tx1Port, measurements[0].RxPort, measurements[0].RxSwitch);
             
                m_transceiver.Tx[TransmitterID.Tx1].SetFrequencyWithSpurAvoidance(tx1.Frequency_kHz, offset_kHz[TransmitterID.Tx1]);
                m_transceiver.Tx[TransmitterID.Tx2].SetFrequencyWithSpurAvoidance(tx2.Frequency_kHz, offset_kHz[TransmitterID.Tx2]);
                m_transceiver.ReceiverFrequency_kHz = measurements[0].Product.GetRxFrequency_kHz(tx1.Frequency_kHz + offset_kHz[TransmitterID.Tx1], tx2.Frequency_kHz + offset_kHz[TransmitterID.Tx2]);
                m_sweep = new MultiSweep(tx1.Frequency_kHz + offset_kHz[TransmitterID.Tx1], tx2.Frequency_kHz + offset_kHz[TransmitterID.Tx2], measurements, m_instrument.Use == Use.Engineering ? 10 : 1);

                configurationResult.Configured = true;
                ConfigurationStatus = configurationResult;
            }

            // Restores the tone states captured before the bias or port change.
            if (biasChangeRequired || txPortSwitchRequired)
            {
                Console.WriteLine($"[TimeMode.Configure] Bias or tx port was changed. Tx states ({tx1On}, {tx2On})");
                await m_instrument.SetTxOn(null, tx1On, tx2On);
            }

            // Sweeping starts here only when the caller asked for it and triggering is continuous
            // in engineering use while not paused.
            if (startSweeping && !Paused && m_instrument.Use == Use.Engineering && m_instrument.State.TriggerMode == TriggerMode.Continuous)
            {
                await StartSweeping();
            }

            // Publishes the rebuilt data with carried-over traces, peaks and the new metadata.
            OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
            return configurationResult;
        }

        public override Task<bool> StartDtpCalibration()
        {
            // Time mode refuses DTP calibration with an error notification and a false result.
            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "DTP Calibration Failed", "Unable to perform DTP Calibration", "DTP Calibration cannot be performed while in Time Mode. Switch to RTF Mode first."));
            return Task.FromResult(false);
        }

        private async Task StartSweeping()
        {
            if (InvokeRequired)
            {
                await RunOnInstrumentThread(StartSweeping);
                return;
            }

            // An unconfigured mode raises a notification carrying the stored error message instead
            // of starting.
            if (!ConfigurationStatus.Configured)
            {
                Notification notification = new Notification(NotificationType.Error, "Invalid Configuration", "Unable to perform measurement", ConfigurationStatus.ConfigurationErrorMessage);
                m_instrument.NotificationManager.AddNotification(notification);
                m_instrument.InstrumentLogger?.LogWarning("[TimeMode.StartSweeping] Cannot start sweeping. Mode is not correctly configured.");
                return;
            }

            if (m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Standby ||
                m_transceiver.Tx[TransmitterID.Tx1].State == TxState.Cooling ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Standby ||
                m_transceiver.Tx[TransmitterID.Tx2].State == TxState.Cooling)
            {
                m_instrument.InstrumentLogger?.LogWarning("[TimeMode.StartSweeping] Cannot start sweeping. Transmitters not ready");
                return;
            }

            // Single-IM mode only opens the gate for OnPimUpdated; the interlock and sweeper
            // checks below apply to multi-product sweeps only.
            if (m_singleImMode)
            {
                m_measuring = true;
                return;
            }

            if (m_instrument.InterlockDoorOpen)
            {
                m_instrument.InstrumentLogger?.LogWarning("[PIMMode.StartSweeping] Cannot start sweeping. Interlock door open");
                return;
            }

            // A running sweeper is left alone, so callers that want a restart stop it first.
            if (m_transceiver.Sweeper.Running)
            {
                m_instrument.InstrumentLogger?.LogDebug("[TimeMode.StartSweeping] Cannot start sweeping. Sweeper is already running");
                return;
            }

            try
            {
                // Configured and not in single-IM mode means Configure built m_sweep. A start
                // failure goes through SweepFailed, which switches off the tones and notifies.
                m_transceiver.Sweeper.StartSweep(m_sweep!);
                Paused = false;
            }
            catch (Exception ex)
            {
                await SweepFailed(ex);
            }
        }

        private void StopSweeping(bool checkAlarms)
        {
            if (InvokeRequired)
            {
                RunOnInstrumentThread(() => StopSweeping(checkAlarms));
                return;
            }

            // Clearing the flag also stops single-IM point handling, which has no sweeper to stop.
            m_measuring = false;

            if (m_transceiver.Sweeper.Running)
            {
                m_transceiver.Sweeper.StopSweep(checkAlarms);
            }
        }

        private async void OnTransceiverSweeperResult(object? sender, SweepEventArgs e)
        {
            if (InvokeRequired)
            {
                // The call is re-queued on the instrument thread without waiting for it.
                RunOnInstrumentThread(() => OnTransceiverSweeperResult(sender, e));
                return;
            }

            MultiSweepEventArgs? multiSweepEventArgs = e as MultiSweepEventArgs;

            if (multiSweepEventArgs == null)
            {
                return;
            }

            // Results are dropped in single-IM mode and when their sweep number is not the
            // sweeper's current one, which discards results of a sweep that has been replaced.
            if (m_singleImMode || multiSweepEventArgs.SweepNumber != m_transceiver.Sweeper.SweepNumber)
            {
                return;
            }

            if (multiSweepEventArgs.Exception != null)
            {
                await SweepFailed(multiSweepEventArgs.Exception);
                return;
            }

            // Any receiver error, or a transmitter error on a transmitter that is on, fails the
            // measurement instead of recording the point.
            if (m_instrument.HasRxErrors || (m_transceiver.Tx[TransmitterID.Tx1].On && m_instrument.HasTxErrors(TransmitterID.Tx1)) || (m_transceiver.Tx[TransmitterID.Tx2].On && m_instrument.HasTxErrors(TransmitterID.Tx2)))
            {
                await SweepFailed(new Exception(Strings.T("AlarmsEncountered")));
                return;
            }

            try
            {
                MeasurementData data = new MeasurementData(false);

                int tickCount = Environment.TickCount;

                if (m_startTime_ms == null)
                {
                    m_startTime_ms = tickCount;
                }

                // X is the seconds since the first point; the first result sets m_startTime_ms and
                // so gets X = 0.
                double time_s = (tickCount - m_startTime_ms.Value) / 1000.0;

                int index = multiSweepEventArgs.ProductIndex;
                m_data.Points.TryGetValue(index, out var trace);
                // Once the trace holds m_samples items, the head moves one slot past the current
                // head, wrapping at the end; with 100 samples and head 99 it becomes 0. Before the
                // trace is full the head stays at 0.
                int headIndex = trace is not null && trace.Items.Count == m_samples ? (trace.Head + 1) % m_samples : 0;

                Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData> Tx = new Dictionary<TransmitterID, MeasurementPoint.MeasurementTxData>();
                foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
                {
                    // Each transmitter's record combines the sweep's frequency and power with the
                    // transceiver's current on state, set point, temperature and PowerOk.
                    Tx[id] = new MeasurementPoint.MeasurementTxData(m_transceiver.Tx[id].On, multiSweepEventArgs.TxFrequency_kHz[id], multiSweepEventArgs.TxPower_dBm[id], m_transceiver.Tx[id].DutPowerSetpoint_dBm, m_transceiver.Tx[id].Temperature_degC, m_transceiver.Tx[id].PowerOk);
                }

                MeasurementPoint point = new MeasurementPoint(time_s, Math.Round(multiSweepEventArgs.RxPower_dBm, 2), Tx);

                // The published segment carries one point, the slot it goes to and the ring head.
                data.Points[index] = new Segment<MeasurementPoint>(point, m_pointIndex[index], headIndex);

                Product product = m_data.Metadata[index].Product;

                // The peak is published only when this point beats the peak stored in m_data, or
                // when there is none yet; the lead is always the newest point.
                if (m_data.Peak[product] is null || (point.Y > m_data.Peak[product]!.Y))
                {
                    data.Peak[product] = point;
                }

                data.Lead[product] = point;

                // Advances the write slot modulo the ring size; with 100 samples, slot 99 wraps to
                // 0.
                m_pointIndex[index] = (m_pointIndex[index] + 1) % m_samples;

                // When a pass finishes, engineering use starts the next pass at once, so sweeping
                // continues until it is stopped; production use marks the data Finished instead.
                if (multiSweepEventArgs.Finished)
                {
                    if (m_instrument.Use == Use.Engineering)
                    {
                        await StartSweeping();
                    }
                    else
                    {
                        data.Finished = true;
                    }
                }

                OnMeasurement(new MeasurementEventArgs(ModeID, data, multiSweepEventArgs.SweepNumber, m_productionStepId));
            }
            catch (Exception ex)
            {
                await SweepFailed(ex);
            }
        }

        private async Task SweepFailed(Exception ex)
        {
            if (InvokeRequired)
            {
                // Marshals to the instrument thread; tone shutdown and the notifications are
                // guarded separately so that a failure in one still lets the other run.
                await RunOnInstrumentThread(() => SweepFailed(ex));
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
                // Production use gets a Finished measurement carrying the exception; engineering
                // use is informed only through notifications.
                if (m_instrument.Use != Use.Engineering)
                {
                    MeasurementData data = new MeasurementData(false) { Finished = true };
                    OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId, ex));
                }

                // An open interlock door adds a warning in addition to the error notification.
                if (m_instrument.InterlockDoorOpen)
                {
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Warning, Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message")));
                }

                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Measurement Failed", ex.Message, ex.InnerException?.Message ?? ""));
                
                // Stops with alarm checking after the notifications have been raised.
                StopSweeping(true);
            }
            catch (Exception e)
            {
                m_instrument.InstrumentLogger?.LogError("Sweep failed.", e);
            }
        }

        private async void OnPimUpdated(object? sender, PimUpdatedEventArgs e)
        {
            // Not marshalled: points count only after a successful configuration, in single-IM
            // mode and after StartSweeping has set m_measuring.
            if (ConfigurationStatus.Configured && m_singleImMode && m_measuring)
            {
                MeasurementPoint point = e.MeasurementPoint;

                MeasurementData data = new MeasurementData(false);

                try
                {
                    // Active alarms fail the measurement and return before anything is published.
                    if (m_instrument.HasRxErrors || (m_transceiver.Tx[TransmitterID.Tx1].On && m_instrument.HasTxErrors(TransmitterID.Tx1)) || (m_transceiver.Tx[TransmitterID.Tx2].On && m_instrument.HasTxErrors(TransmitterID.Tx2)))
                    {
                        await SweepFailed(new Exception(Strings.T("AlarmsEncountered")));
                        return;
                    }

                    // Points with either tone's PowerOk false are dropped without publishing
                    // anything.
                    if (!point.Tx[TransmitterID.Tx1].PowerOk || !point.Tx[TransmitterID.Tx2].PowerOk)
                    {
                        return;
                    }

                        // The first accepted point's own tick count sets the start time, so it
                        // gets X = 0.
                        if (m_startTime_ms == null)
                    {
                        m_startTime_ms = e.TickCount;
                    }

                    // X and Y are set on the event's point object itself, not on a copy.
                    point.X = (e.TickCount - m_startTime_ms.Value) / 1000.0;
                    point.Y = Math.Round(point.Y, 2);

                    m_data.Points.TryGetValue(0, out var trace);
                    // The head is computed the same way as for sweeper results: it advances only
                    // once trace 0 holds m_samples items.
                    int headIndex = trace is not null && trace.Items.Count == m_samples ? (trace.Head + 1) % m_samples : 0;

                    data.Points[0] = new Segment<MeasurementPoint>(point, m_pointIndex[0], headIndex);

                    Product product = m_data.Metadata[0].Product;

                    // As with sweeper results, the peak is published only when this point beats
                    // the stored one.
                    if (m_data.Peak[product] is null || (point.Y > m_data.Peak[product]!.Y))
                    {
                        data.Peak[product] = point;
                    }

                    data.Lead[product] = point;
                   
                    // Single-IM mode uses only slot 0, which wraps at m_samples.
                    m_pointIndex[0] = (m_pointIndex[0] + 1) % m_samples;

                    // In production use every accepted point is marked Finished.
                    if (m_instrument.Use == Use.Production)
                    {
                        data.Finished = true;
                    }
                }
                catch (Exception ex)
                {
                    // An error while building the point is logged, and the data built so far is
                    // still published below.
                    m_instrument.InstrumentLogger?.LogError("[TimeMode.OnPimUpdated] Measurement point error.", ex);
                }

                OnMeasurement(new MeasurementEventArgs(ModeID, data, m_transceiver.Sweeper.SweepNumber, m_productionStepId));
            }
        }
    }
}
